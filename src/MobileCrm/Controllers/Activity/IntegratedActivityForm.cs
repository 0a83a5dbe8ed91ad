using System;
using System.Collections.Generic;
using MobileCrm.Data;

namespace MobileCrm.Controllers.Activity
{
	/// <summary>
	/// Form of an activity that is also kept in an integrated mail or calendar account (e-mail,
	/// appointment): its HTML body goes to the description, and a new record created from another
	/// one (a reply, a forward) marks that original record once saved.
	/// </summary>
	public class IntegratedActivityForm<T> : ActivityForm<T> where T : DynamicEntity
	{
		private bool m_wasNew;

		protected override void Load(Dictionary<string, object> options)
		{
			m_wasNew = EntityInstance != null && EntityInstance.IsNew;
			base.Load(options);
		}

		/// <summary>
		/// Stores the text of the HTML body editor in the description.
		/// </summary>
		protected virtual void SaveHtmlBody(object text)
		{
			EntityInstance.TrySetValue("description", text as string);
		}

		/// <summary>
		/// Called once a new record has been saved, to mark the record it was created from.
		/// </summary>
		protected virtual void MarkOriginalRecord()
		{
		}

		protected override void OnSaveCompleted()
		{
			base.OnSaveCompleted();
			if (m_wasNew)
			{
				m_wasNew = false;
				MarkOriginalRecord();
			}
		}
	}
}
