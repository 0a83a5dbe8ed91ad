/*
 * Holds one CRM 2011 entity as a map from attribute name to value. Add converts values into wire
 * wrappers and Enumerate converts them back to plain values. Option sets map to OptionSetValue,
 * money to CrmMoney, party lists to lists of activityparty entities, and multi-select strings to
 * OptionSetValue lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renvaren.Common;

namespace MobileCrm.Data.WebService.Crm2011
{
	public class CrmEntity2011 : Dictionary<string, object>, ICrmWritableEntity
	{
        public string LogicalName { get; private set; }

        public CrmEntity2011(string entityName) : base(30)
		{
			LogicalName = entityName;
		}

		/// <summary>
		/// value must be boxed as the exact type its case casts to (int, decimal,
		/// IList&lt;IReference&gt; or string), or the cast throws InvalidCastException. Null is
		/// stored unconverted, and the indexer replaces an existing attribute rather than throwing.
		/// </summary>
		public void Add(string name, CrmType type, object value)
		{
			if (value != null)
			{
				switch (type)
				{
				case CrmType.Picklist:
				case CrmType.State:
				case CrmType.Status:
                    value = new OptionSetValue((int)value);
					break;
				case CrmType.Money:
                    value = new CrmMoney((decimal)value);
					break;
				case CrmType.PartyList:
					var list = new List<CrmEntity2011>();
					foreach (IReference party in (IList<IReference>)value)
					{
						var cemParty = new CrmEntity2011("activityparty");
						ActivityParty activityParty = party as ActivityParty;
						// A direct party gets no partyid, so it carries only addressused, if that
						// is set.
						bool directReference = false;
						if (activityParty != null)
						{
							directReference = activityParty.IsDirectParty;
							if (!String.IsNullOrEmpty(activityParty.AddressUsed))
								cemParty.Add("addressused", activityParty.AddressUsed);
						}
						if (!directReference)
							cemParty.Add("partyid", party);
						list.Add(cemParty);
					}
					value = list;
					break;
				case CrmType.MultiSelectPicklist:
					// "1;;3" becomes OptionSetValues 1 and 3: empty parts are dropped, and a
					// non-integer part throws FormatException.
					value = ((string)value).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => new OptionSetValue(Int32.Parse(p))).ToList();
					break;
				}
			}
			base[name] = value;
		}

		/// <summary>
		/// Lazily yields each attribute with its Add conversion undone. A party entity with partyid
		/// yields that reference, and one with only addressused yields a new Reference with a fresh
		/// random Guid. A party entity with neither is dropped. A multi-select list is joined back
		/// with semicolons, so "1;;3" comes back as "1;3".
		/// </summary>
		public IEnumerable<KeyValuePair<string, object>> Enumerate()
		{
			foreach (var kvp in this)
			{
				var value = kvp.Value;
				var optionValue = value as OptionSetValue;
				if (optionValue != null)
					value = optionValue.Value;
				else
				{
					var crmMoney = value as CrmMoney;
					if (crmMoney != null)
					    value = crmMoney.Value;
					else
					{
					    var cem = value as List<CrmEntity2011>;
					    if (cem != null)
					    {
					        var list = new List<IReference>();
					        foreach (var ce in cem)
					        {
					            object partyValue;
					            if (ce.TryGetValue("partyid", out partyValue))
					                list.Add((IReference) partyValue);
					            else if (ce.TryGetValue("addressused", out partyValue))
					                list.Add(new Reference(Guid.NewGuid(), null, (string) partyValue, false));
					        }
					        value = list;
					    }
					    else
					    {
					        var options = value as List<OptionSetValue>;
					        if (options != null)
					            value = String.Join(";", options.Select(o => o.Value.ToString()).ToArray());
					    }
					}
				}
				yield return new KeyValuePair<string, object>(kvp.Key, value);
			}
		}

		public void SetLoadedVersion(string name, object value)
		{
		}

		public Dictionary<string, object> ExtendedStatusInfo { get; set; }
	}
}
