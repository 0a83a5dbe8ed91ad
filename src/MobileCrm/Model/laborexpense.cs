/*
 * Labor expense lines for an appointment are read from the offline store by two fetch queries that
 * differ only in how many filters they add, and each returned line exposes its attributes through
 * typed properties over the entity's indexer. AppointmentName builds a display label from the job
 * number and appointment id unless the transaction type marks the line as unbilled.
 * laborexpensetype is a separate plain pair of a name and a number, with no storage behind it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI;
using MobileCrm.Util;

namespace MobileCrm.Model
{
    /// <summary>
    /// Offline entity for labor expense lines recorded against an appointment.
    /// </summary>
    public class laborexpense : DynamicEntity
    {
    	/// <summary>
    	/// The same entity name is also written out as literals in both fetches and in the
    	/// constructor, so renaming it means changing all of them together.
    	/// </summary>
    	public new const string EntityName = "laborexpense";
        /// <summary>
        /// Returns every labor line for the appointment, for any employee and cost type, with no
        /// ordering.
        /// </summary>
        public static List<laborexpense> GetAllLaborExpenseForAppointment(Guid appointmentId)
        {
            var fetch = new Fetch("laborexpense");
            fetch.Entity.AddAttributes();
            // The stored appointment reference is compared with a bare Guid, so callers pass the
            // appointment's id, not an IReference.
            fetch.Entity.Filter.Where("appointmentid", appointmentId);
            return DynamicRepository.ExecuteFetch<laborexpense>(fetch).ToList();
        }

        /// <summary>
        /// Narrows the lines to one employee and one cost type on the appointment; all three
        /// filters must match. An empty list means nothing was recorded for that combination.
        /// </summary>
        public static List<laborexpense> GetEmployeeLaborExpensesForAppointment(Guid appointmentId, Guid employeeId,
            int laborCostType)
        {
            var fetch = new Fetch("laborexpense");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("appointmentid", appointmentId);
            fetch.Entity.Filter.Where("employeeid", employeeId);
            // laborCostType is a plain int, so this query has no way to ask for lines whose
            // costtype is unset.
            fetch.Entity.Filter.Where("costtype", laborCostType);
            return DynamicRepository.ExecuteFetch<laborexpense>(fetch).ToList();
        }

        /// <summary>
        /// Display label for the appointment, such as job number "J100" with appointment "0001"
        /// giving "J100 : 0001". Unbilled lines show an empty string. A null transaction type is
        /// not Unbilled, so it still gets a label.
        /// </summary>
        public string AppointmentName
        {
            // The label is rebuilt on every read and nothing is cached, so changing
            // transactiontype, gpjobnumber or gpappointmentid changes it at once.
            get
            {
                // A null job number or appointment id is concatenated as empty text, which can
                // leave a label such as " : 0001".
                return transactiontype != TransactionType.Unbilled
                    ? gpjobnumber + " : " + gpappointmentid
                    : String.Empty;
            }
        }

        /// <summary>
        /// The attribute only hides the constructor from editor completion; it stays public and
        /// callable, and the name passed to the base must stay equal to EntityName.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public laborexpense() : base("laborexpense")
        {
        }

        /// <summary>
        /// Each property reads and writes the attribute of the same name through the base indexer,
        /// and the getter's cast throws if the stored value has another type.
        /// </summary>
        public IReference appointmentid
        {
            get { return (IReference)this["appointmentid"]; }
            set { this["appointmentid"] = value; }
        }

        public decimal? cost
        {
            get { return (decimal?)this["cost"]; }
            set { this["cost"] = value; }
        }

        public string costcodealias
        {
            get { return (string)this["costcodealias"]; }
            set { this["costcodealias"] = value; }
        }

        public IReference costcodeid
        {
            get { return (IReference)this["costcodeid"]; }
            set { this["costcodeid"] = value; }
        }

        /// <summary>
        /// This is the attribute GetEmployeeLaborExpensesForAppointment filters on through its
        /// costtype condition.
        /// </summary>
        public int? costtype
        {
            get { return (int?)this["costtype"]; }
            set { this["costtype"] = value; }
        }

        public IReference createdby
        {
            get { return (IReference)this["createdby"]; }
            set { this["createdby"] = value; }
        }

        public DateTime? createdon
        {
            get { return (DateTime?)this["createdon"]; }
            set { this["createdon"] = value; }
        }

        public string description
        {
            get { return (string)this["description"]; }
            set { this["description"] = value; }
        }

        public IReference employeeid
        {
            get { return (IReference)this["employeeid"]; }
            set { this["employeeid"] = value; }
        }

        public IReference equipmentid
        {
            get { return (IReference)this["equipmentid"]; }
            set { this["equipmentid"] = value; }
        }

        /// <summary>
        /// Together with gpjobnumber, this value is the second half of AppointmentName, after the "
        /// : " separator.
        /// </summary>
        public string gpappointmentid
        {
            get { return (string)this["gpappointmentid"]; }
            set { this["gpappointmentid"] = value; }
        }

        public string gpequipmentid
        {
            get { return (string)this["gpequipmentid"]; }
            set { this["gpequipmentid"] = value; }
        }

        public string gpjobnumber
        {
            get { return (string)this["gpjobnumber"]; }
            set { this["gpjobnumber"] = value; }
        }

        public DateTime? gptimein
        {
            get { return (DateTime?)this["gptimein"]; }
            set { this["gptimein"] = value; }
        }

        public DateTime? gptimeout
        {
            get { return (DateTime?)this["gptimeout"]; }
            set { this["gptimeout"] = value; }
        }

        public decimal? hoursunits
        {
            get { return (decimal?)this["hoursunits"]; }
            set { this["hoursunits"] = value; }
        }

        /// <summary>
        /// Unlike the nullable properties, this getter unboxes to a plain Guid, so it throws if the
        /// attribute holds null.
        /// </summary>
        public Guid id
        {
            get { return (Guid)this["id"]; }
            set { this["id"] = value; }
        }

        /// <summary>
        /// The getter unboxes to a plain bool, so a missing value throws instead of reading as
        /// false.
        /// </summary>
        public bool isprocessed
        {
            get { return (bool)this["isprocessed"]; }
            set { this["isprocessed"] = value; }
        }

        public IReference jobcostcodeid
        {
            get { return (IReference)this["jobcostcodeid"]; }
            set { this["jobcostcodeid"] = value; }
        }

        public IReference modifiedby
        {
            get { return (IReference)this["modifiedby"]; }
            set { this["modifiedby"] = value; }
        }

        public DateTime? modifiedon
        {
            get { return (DateTime?)this["modifiedon"]; }
            set { this["modifiedon"] = value; }
        }

        public string name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        public IReference ownerid
        {
            get { return (IReference)this["ownerid"]; }
            set { this["ownerid"] = value; }
        }

        public IReference paycodeid
        {
            get { return (IReference)this["paycodeid"]; }
            set { this["paycodeid"] = value; }
        }

        public decimal? quantity
        {
            get { return (decimal?)this["quantity"]; }
            set { this["quantity"] = value; }
        }

        public DateTime? transactiondate
        {
            get { return (DateTime?)this["transactiondate"]; }
            set { this["transactiondate"] = value; }
        }

        /// <summary>
        /// AppointmentName compares this string with TransactionType.Unbilled; any other value,
        /// null included, produces a label.
        /// </summary>
        public string transactiontype
        {
            get { return (string)this["transactiontype"]; }
            set { this["transactiontype"] = value; }
        }

        public string userdefine1
        {
            get { return (string)this["userdefine1"]; }
            set { this["userdefine1"] = value; }
        }

        public IReference workcrewid
        {
            get { return (IReference)this["workcrewid"]; }
            set { this["workcrewid"] = value; }
        }
    }

    /// <summary>
    /// Plain holder pairing a labor expense type's display name with its numeric type; it is not
    /// stored as an entity.
    /// </summary>
    public class laborexpensetype
    {
        /// <summary>
        /// Neither field is set by a constructor, so a new instance has a null name and type 0
        /// until both setters run.
        /// </summary>
        private string _name;
        private int _type;

        public string name
        {
            get { return _name; }
            set { _name = value; }
        }


        public int type
        {
            get { return _type; }
            set { _type = value; }
        }
    }
}
