/*
 * Wraps the "report" entity and offers static queries that find reports either by appointmentid or
 * by objectid. Each query is built as a Fetch over all attributes and run through
 * DynamicRepository. The appointment lookups and the objectid lookups filter different attributes,
 * so a report linked through one is not found through the other unless both are set. Status, name
 * and email filters narrow the objectid queries, and AllReportsHaveEmails turns an is-null query
 * into a yes/no answer.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using System.Linq.Expressions;
using MobileCrm.Util;

namespace MobileCrm.Model
{
    public class report : DynamicEntity
    {
        /// <summary>
        /// Return a specific appointment's field invoice report
        /// </summary>
        public static report GetFieldInvoiceReport(Guid appointmentId)
        {
            Fetch fetch = new Fetch("report");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("appointmentid", appointmentId);
            // Matches the name exactly as the literal "Field Invoice Report". With several matches
            // the first returned is used, and null comes back when there is none.
            fetch.Entity.Filter.Where("name","Field Invoice Report");
            return DynamicRepository.ExecuteFetch<report>(fetch).FirstOrDefault();
        }

        /// <summary>
        /// Return all of the associated reports for an appointment
        /// </summary>
        public static IEnumerable<report> GetAppointmentReports(Guid appointmentId)
        {
            // Unlike GetFieldInvoiceReport, returns every report for the appointment regardless of
            // name.
            Fetch fetch = new Fetch("report");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("appointmentid", appointmentId);
            return DynamicRepository.ExecuteFetch<report>(fetch);
        }

        /// <summary>
        /// Get the reports of an entity by status ("Ready To Print", "Printed", "Needs Approval"), optionally by report name
        /// </summary>
        public static IEnumerable<report> GetReportWithStatus(Guid entityId, string status, string reportName = "")
        {
            Fetch fetch = new Fetch("report");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("objectid", entityId);
            // A null, empty or whitespace reportName, including the default "", leaves name
            // unfiltered. Otherwise name must match as well as objectid and status.
            if (!String.IsNullOrWhiteSpace(reportName))
            {
                fetch.Entity.Filter.Where("name", reportName);   
            }
            fetch.Entity.Filter.Where("status", status);
            return DynamicRepository.ExecuteFetch<report>(fetch);
        }

        /// <summary>
        /// Returns all the reports associated with an Entity. Object being "objectid"
        /// </summary>
        public static IEnumerable<report> GetReportByObjectId(Guid entityId)
        {
            // Same objectid filter as GetReportWithStatus, without the name or status conditions.
            Fetch fetch = new Fetch("report");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("objectid", entityId);
            return DynamicRepository.ExecuteFetch<report>(fetch);
        }

        /// <summary>
        /// Returns whether or not all the reports of an entity have emails
        /// </summary>
        public static bool AllReportsHaveEmails(Guid entityId)
        {
            // Looks for reports of the entity whose email is null and returns true when there are
            // none; an entity with no reports at all also yields true.
            Fetch fetch = new Fetch("report");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("objectid", entityId);
            fetch.Entity.Filter.WhereIsNull("email", null);
            return !DynamicRepository.ExecuteFetch<report>(fetch).Any();
        }

        /// <summary>
        /// Passes "report" to the base so the indexer reads and writes that entity's values.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public report() : base("report")
        {
        }

        public IReference appointmentid
        {
            get { return (IReference)base["appointmentid"]; }
            set { base["appointmentid"] = value; }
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

        public string customername
        {
            get { return (string)base["customername"]; }
            set { base["customername"] = value; }
        }

        public string customersignature
        {
            get { return (string)base["customersignature"]; }
            set { base["customersignature"] = value; }
        }

        public string email
        {
            get { return (string)base["email"]; }
            set { base["email"] = value; }
        }

        public string errormessage
        {
            get { return (string)base["errormessage"]; }
            set { base["errormessage"] = value; }
        }

        public string gptechnicianid
        {
            get { return (string)base["gptechnicianid"]; }
            set { base["gptechnicianid"] = value; }
        }

        public Guid id
        {
            get { return (Guid)base["id"]; }
            set { base["id"] = value; }
        }

        /// <summary>
        /// Unboxed to a non-nullable bool, so a value must be present when this getter runs.
        /// </summary>
        public bool ispreview
        {
            get { return (bool)base["ispreview"]; }
            set { base["ispreview"] = value; }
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

        /// <summary>
        /// Filtered by GetReportWithStatus, GetReportByObjectId and AllReportsHaveEmails, while the
        /// appointment lookups use appointmentid instead.
        /// </summary>
        public IReference objectid
        {
            get { return (IReference)base["objectid"]; }
            set { base["objectid"] = value; }
        }

        public IReference ownerid
        {
            get { return (IReference)base["ownerid"]; }
            set { base["ownerid"] = value; }
        }

        /// <summary>
        /// Compared by GetReportWithStatus against the caller's status string exactly as given.
        /// </summary>
        public string status
        {
            get { return (string)base["status"]; }
            set { base["status"] = value; }
        }

        public string technicianname
        {
            get { return (string)base["technicianname"]; }
            set { base["technicianname"] = value; }
        }

        public string techniciansignature
        {
            get { return (string)base["techniciansignature"]; }
            set { base["techniciansignature"] = value; }
        }
    }
}
