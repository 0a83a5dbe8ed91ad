/*
 * Wraps a unitofmeasure record in typed properties over DynamicEntity and adds static lookups.
 * GetDefaultUnitOfMeasure reads a unit name from the DefaultUnitOfMeasure setup option and hands
 * it to GetUnitOfMeasureByName. That method fetches unitofmeasure records filtered on name
 * equality and returns the first match, or null when none match.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Util;

namespace MobileCrm.Model
{
	public class unitofmeasure : DynamicEntity
	{
		public static unitofmeasure GetUnitOfMeasureByName(string name)
		{
			var fetch = new Fetch("unitofmeasure");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("name", name);
			return DynamicRepository.ExecuteFetch<unitofmeasure>(fetch).FirstOrDefault();
		}

        public static unitofmeasure GetDefaultUnitOfMeasure()
        {
            // The fallback passed here is an empty string, not a unit name. Whatever string comes
            // back goes to the name filter unchecked, so callers must handle a null result.
            var uomName = SetupOptionLookup.GetSetupOptionValue<string>("DefaultUnitOfMeasure", "");
            return GetUnitOfMeasureByName(uomName);
        }

		[EditorBrowsable(EditorBrowsableState.Never)]
		public unitofmeasure() : base("unitofmeasure")
		{
		}

		public IReference createdby
		{
			get { return (IReference)base["createdby"]; }
			set { base["createdby"] = value; }
		}

		public DateTime? createdon
		{
			get { return (DateTime?)base["createdon"]; }
			set { base["createdon"] = value; }
		}

		public Guid id
		{
			get { return (Guid)base["id"]; }
			set { base["id"] = value; }
		}

		public IReference modifiedby
		{
			get { return (IReference)base["modifiedby"]; }
			set { base["modifiedby"] = value; }
		}

		public DateTime? modifiedon
		{
			get { return (DateTime?)base["modifiedon"]; }
			set { base["modifiedon"] = value; }
		}

		public string name
		{
			get { return (string)base["name"]; }
			set { base["name"] = value; }
		}
	}
}
