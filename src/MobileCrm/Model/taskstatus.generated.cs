/*
 * Wraps a taskstatus record in typed properties over DynamicEntity and adds static lookups.
 * GetTaskCompleteStatus and GetTaskOpenStatus each read a status name from a setup option and pass
 * it to GetTaskStatusByName. That method fetches taskstatus records whose name attribute equals
 * the given value and returns the first one, or null when none match.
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
	public class taskstatus : DynamicEntity
	{
		/// <summary>
		/// Builds a fetch with a single equality filter on name. When several records match,
		/// FirstOrDefault keeps only the first one returned, and this method sets no ordering.
		/// </summary>
		public static taskstatus GetTaskStatusByName(string name)
		{
			var fetch = new Fetch("taskstatus");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("name", name);
			return DynamicRepository.ExecuteFetch<taskstatus>(fetch).FirstOrDefault();
		}

        public static taskstatus GetTaskCompleteStatus()
        {
            // Passes the literal "COMPLETE" as the fallback for the DefaultTaskCompletionStatus
            // option. GetTaskOpenStatus does the same with DefaultTaskStatus and "OPEN".
            var statusName = SetupOptionLookup.GetSetupOptionValue<string>("DefaultTaskCompletionStatus", "COMPLETE");
            return GetTaskStatusByName(statusName);
        }

        public static taskstatus GetTaskOpenStatus()
        {
            var statusName = SetupOptionLookup.GetSetupOptionValue<string>("DefaultTaskStatus", "OPEN");
            return GetTaskStatusByName(statusName);
        }

		[EditorBrowsable(EditorBrowsableState.Never)]
		public taskstatus() : base("taskstatus")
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

		public string description
		{
			get { return (string)base["description"]; }
			set { base["description"] = value; }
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
