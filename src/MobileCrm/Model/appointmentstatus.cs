/*
 * Appointment status records, looked up by name through three static helpers that each build a
 * Fetch on appointmentstatus, uppercase the given name before filtering, and run it through
 * DynamicRepository. They differ in what they return: the id with Guid.Empty when nothing matches,
 * the first record as an IReference, or the record with id and name loaded. Other properties wrap
 * the base indexer by key.
 */
using System;
using System.Linq;
using System.ComponentModel;

using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;

namespace MobileCrm.Model
{
	public class appointmentstatus : DynamicEntity
	{
		public static Guid GetAppointmentStatusIdByName(string status)
		{
            var fetch = new Fetch("appointmentstatus");
            fetch.Entity.AddAttribute("id", false);
            // Uppercasing with the current culture makes "complete" match a stored "COMPLETE"; a
            // null status throws before any query runs.
            fetch.Entity.Filter.Where("name", status.ToUpper());

			var statuses = DynamicRepository.ExecuteFetch<appointmentstatus>(fetch, false);
			return statuses.FirstOrDefault() == null ? Guid.Empty : statuses.FirstOrDefault().id;
		}

        public static MobileCrm.Data.IReference GetAppointmentStatusReference(string status)
		{
			var fetch = new Fetch("appointmentstatus");
			fetch.Entity.AddAttribute("id", false);
            fetch.Entity.Filter.Where("name", status.ToUpper());

			var statuses = DynamicRepository.ExecuteFetch<appointmentstatus>(fetch, false);
			// The matched record itself is returned as the reference; null when no status has that
			// name.
			return statuses.FirstOrDefault();
		}

        public static appointmentstatus GetAppointmentStatusByName(string status)
        {
            var fetch = new Fetch("appointmentstatus");
            fetch.Entity.AddAttribute("id", false);
            fetch.Entity.AddAttribute("name", false);
            fetch.Entity.Filter.Where("name", status.ToUpper());

            var statuses = DynamicRepository.ExecuteFetch<appointmentstatus>(fetch, false);
            return statuses.FirstOrDefault();
        }


		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public appointmentstatus() : base("appointmentstatus")
		{
		}

		public MobileCrm.Data.IReference createdby
		{
			get { return (MobileCrm.Data.IReference)this["createdby"]; }
			set { this["createdby"] = value; }
		}

		public DateTime? createdon
		{
			get { return (System.DateTime?)this["createdon"]; }
			set { this["createdon"] = value; }
		}

		public Guid id
		{
			get { return (System.Guid)this["id"]; }
			set { this["id"] = value; }
		}

		public MobileCrm.Data.IReference modifiedby
		{
			get { return (MobileCrm.Data.IReference)this["modifiedby"]; }
			set { this["modifiedby"] = value; }
		}

		public DateTime? modifiedon
		{
			get { return (System.DateTime?)this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}

		public string name
		{
			get { return (System.String)this["name"]; }
			set { this["name"] = value; }
		}

    }
}
