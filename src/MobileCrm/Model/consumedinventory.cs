/*
 * Consumed inventory records, where most properties read and write the base indexer by key with a
 * cast to the declared type. The noninventory and itemType values are the exception: they live in
 * plain instance fields and are not read or written through the indexer, keeping false and 0 until
 * assigned. The appointment helpers find these records by appointmentid.
 */
using System;
using System.ComponentModel;

using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;

namespace MobileCrm.Model
{
	public class consumedinventory : DynamicEntity
	{
		/// <summary>
		/// Hides the base EntityName with the same string passed to the base constructor.
		/// </summary>
		public new const string EntityName = "consumedinventory";
		/// <summary>
		/// Backing field outside the keyed attribute store; the value exists only on this instance.
		/// </summary>
		private bool _noninventory;
		private int _itemType;

		public bool noninventory
		{
			get
			{
				return _noninventory;
			}
			set
			{
				_noninventory = value;
			}
		}

		/// <summary>
		/// Also kept only in a field rather than under an indexer key, defaulting to 0.
		/// </summary>
		public int itemType { get {return _itemType;} set { _itemType = value; } }



		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public consumedinventory() : base("consumedinventory")
		{
		}

		public MobileCrm.Data.IReference appointmentid
		{
			get { return (MobileCrm.Data.IReference)this["appointmentid"]; }
			set { this["appointmentid"] = value; }
		}

		public MobileCrm.Data.IReference costcodeid
		{
			get { return (MobileCrm.Data.IReference)this["costcodeid"]; }
			set { this["costcodeid"] = value; }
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

		public MobileCrm.Data.IReference employeeid
		{
			get { return (MobileCrm.Data.IReference)this["employeeid"]; }
			set { this["employeeid"] = value; }
		}

		public MobileCrm.Data.IReference equipmentid
		{
			get { return (MobileCrm.Data.IReference)this["equipmentid"]; }
			set { this["equipmentid"] = value; }
		}

		public string gptechnicianid
		{
			get { return (System.String)this["gptechnicianid"]; }
			set { this["gptechnicianid"] = value; }
		}

		public Guid id
		{
			// Unboxing to a non-nullable Guid throws when no id is stored.
			get { return (System.Guid)this["id"]; }
			set { this["id"] = value; }
		}

		public bool isprocessed
		{
			// Unboxing to a non-nullable Boolean throws when isprocessed holds no value, unlike
			// the nullable properties here.
			get { return (System.Boolean)this["isprocessed"]; }
			set { this["isprocessed"] = value; }
		}

		public string itemdescription
		{
			get { return (System.String)this["itemdescription"]; }
			set { this["itemdescription"] = value; }
		}

		public string itemnumber
		{
			get { return (System.String)this["itemnumber"]; }
			set { this["itemnumber"] = value; }
		}

		public MobileCrm.Data.IReference jobcostcodeid
		{
			get { return (MobileCrm.Data.IReference)this["jobcostcodeid"]; }
			set { this["jobcostcodeid"] = value; }
		}

		public string jobnumber
		{
			get { return (System.String)this["jobnumber"]; }
			set { this["jobnumber"] = value; }
		}

		public decimal? listprice
		{
			get { return (System.Decimal?)this["listprice"]; }
			set { this["listprice"] = value; }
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

		/// <summary>
		/// Stored as a nullable integer and returned without mapping to any enum.
		/// </summary>
		public int? productindicator
		{
			get { return (System.Int32?)this["productindicator"]; }
			set { this["productindicator"] = value; }
		}

		/// <summary>
		/// Quantity and the prices are nullable decimals, so a missing value reads as null rather
		/// than zero.
		/// </summary>
		public decimal? quantity
		{
			get { return (System.Decimal?)this["quantity"]; }
			set { this["quantity"] = value; }
		}

		public MobileCrm.Data.IReference siteinventoryid
		{
			get { return (MobileCrm.Data.IReference)this["siteinventoryid"]; }
			set { this["siteinventoryid"] = value; }
		}

		public DateTime? transactiondate
		{
			get { return (System.DateTime?)this["transactiondate"]; }
			set { this["transactiondate"] = value; }
		}

		public decimal? unitcost
		{
			get { return (System.Decimal?)this["unitcost"]; }
			set { this["unitcost"] = value; }
		}

		public MobileCrm.Data.IReference unitofmeasureid
		{
			get { return (MobileCrm.Data.IReference)this["unitofmeasureid"]; }
			set { this["unitofmeasureid"] = value; }
		}
    }
}
