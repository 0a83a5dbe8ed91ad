/*
 * Maps the paycode entity to typed properties over the DynamicEntity indexer, and looks up one pay
 * code record by its GP pay code id together with its GP employee id.
 */
using System;
using System.ComponentModel;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.Model
{
    /// <summary>
    /// Each record carries both a GP pay code id and a GP employee id, and the lookup below needs
    /// both of them.
    /// </summary>
    public class paycode : DynamicEntity
    {
        /// <summary>
        /// Both filters must match. Returns the first matching record, or null when none matches.
        /// The pay code id comes first and the employee id second, so callers must not swap them.
        /// </summary>
        public static paycode GetPayCodeByGPEmployeeAndPayCodeId(string payCodeId, string gpEmployeeId)
        {
            var fetch = new Fetch("paycode");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("gppaycodeid", payCodeId);
            fetch.Entity.Filter.Where("gpemployeeid", gpEmployeeId);
            return DynamicRepository.ExecuteFetch<paycode>(fetch).FirstOrDefault();
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public paycode() : base("paycode")
        {
        }

        /// <summary>
        /// Each property below wraps the attribute of the same name through the indexer and casts
        /// it to the property type.
        /// </summary>
        public int? billtype
        {
            get { return (int?)this["billtype"]; }
            set { this["billtype"] = value; }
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

        public string gpemployeeid
        {
            get { return (string)this["gpemployeeid"]; }
            set { this["gpemployeeid"] = value; }
        }

        public string gppaycodeid
        {
            get { return (string)this["gppaycodeid"]; }
            set { this["gppaycodeid"] = value; }
        }

        public Guid id
        {
            get { return (Guid)this["id"]; }
            set { this["id"] = value; }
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

        public int? paycodetype
        {
            get { return (int?)this["paycodetype"]; }
            set { this["paycodetype"] = value; }
        }
    }
}
