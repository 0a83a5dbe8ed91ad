/*
 * Wraps the "refrigeranttype" entity with typed accessors over the DynamicEntity indexer, plus one
 * static lookup that finds a type by its gptypeid through a Fetch run by DynamicRepository.
 */
using System;
using System.Linq;
using System.ComponentModel;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using System.Linq.Expressions;

namespace MobileCrm.Model
{
    public class refrigeranttype : DynamicEntity
    {
        /// <summary>
        /// Get a single refrigerant type by it's GP type id
        /// </summary>
        public static refrigeranttype GetRefrigerantTypeByGpTypeId(int? typeId)
        {
            // Requests every attribute and filters on gptypeid equal to typeId; the result is the
            // first matching row, or null when nothing matches.
            Fetch fetch = new Fetch("refrigeranttype");
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Where("gptypeid", typeId);
            return DynamicRepository.ExecuteFetch<refrigeranttype>(fetch).FirstOrDefault();
        }

        /// <summary>
        /// Passes the entity name "refrigeranttype" so the indexer reads and writes that entity's
        /// values.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public refrigeranttype() : base("refrigeranttype")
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

        /// <summary>
        /// Matched by GetRefrigerantTypeByGpTypeId; nullable, as is that lookup's argument.
        /// </summary>
        public int? gptypeid
        {
            get { return (int?)base["gptypeid"]; }
            set { base["gptypeid"] = value; }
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

        public int? sequencenumber
        {
            get { return (int?)base["sequencenumber"]; }
            set { base["sequencenumber"] = value; }
        }

        public string typeofrefrigerant
        {
            get { return (string)base["typeofrefrigerant"]; }
            set { base["typeofrefrigerant"] = value; }
        }

        /// <summary>
        /// A plain string here, not a reference to another record like the IReference
        /// unitofmeasureid on purchaseorderdetail.
        /// </summary>
        public string unitofmeasure
        {
            get { return (string)base["unitofmeasure"]; }
            set { base["unitofmeasure"] = value; }
        }
    }
}
