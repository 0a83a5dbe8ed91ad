using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Model;

namespace MobileCrm.Controllers.Activity
{
	/// <summary>
	/// Activity list rows that may be e-mails or appointments: the values of the "email_party"/"appointment_party"
	/// links mark a locally kept record (renvaren_islocal) as external with its mail-server id, and the source and
	/// the "gmail" unread flag are made readable under their own names. Placeholders (null) and the source's
	/// async events pass through.
	/// </summary>
	public class EmailEnumerable : AsyncWrappedEnumerable<ActivityListItem>
	{
		static readonly string[] Links = { "email_party", "appointment_party" };

		public EmailEnumerable(IEnumerable<ActivityListItem> source) : base(source) { }

		public override IEnumerator<ActivityListItem> GetEnumerator()
		{
			foreach (var item in m_internal)
			{
				if (item != null)
					Mark(item);
				yield return item;
			}
		}

		static void Mark(ActivityListItem item)
		{
			foreach (var alias in Links)
			{
				object value;
				if (!item.TryGetValue(alias + ".renvaren_islocal", out value))
					continue;
				if (value is bool && (bool)value)
					item.IsExternal = true;
				var id = item.TryGetValue<string>(alias + ".renvaren_externalid") ?? item.TryGetValue<string>(alias + ".renvaren_emailid");
				if (id != null)
					item.ExternalId = id;
				Expose(item, "renvaren_source", item.TryGetValue<object>(alias + ".renvaren_source"));
			}
			Expose(item, "renvaren_unread", item.TryGetValue<object>("gmail.renvaren_unread"));
		}

		static void Expose(ActivityListItem item, string name, object value)
		{
			int index;
			if (value != null && !item.TryGetPropertyIndex(name, out index))
				item.AddCustomProperty(name, value);
		}
	}
}
