using System;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	#region Entities

	#region contract

	/// <summary>
	/// Contract header. Contacts and equipment point back to it through their contractid
	/// references, and they also repeat its GP contract, customer and location numbers as strings.
	/// </summary>
	public class contract : MobileCrm.Data.DynamicEntity
	{
		#region Constructors

		/// <summary>
		/// The base constructor string "contract" must equal the stored entity name.
		/// </summary>
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public contract() : base ("contract")
		{
		}

		#endregion
		
		#region Properties

		public System.String contracttype
		{
			get { return (System.String)base["contracttype"]; }
			set 
			{
				base["contracttype"] = value;
			}
		}

		/// <summary>
		/// Unique identifier of the user who created the record.
		/// </summary>
		public MobileCrm.Data.IReference createdby
		{
			get { return (MobileCrm.Data.IReference)base["createdby"]; }
			set 
			{
				base["createdby"] = value;
			}
		}

		/// <summary>
		/// Date and time when the record was created. 
		/// </summary>
		public System.Nullable<System.DateTime> createdon
		{
			get { return (System.Nullable<System.DateTime>)base["createdon"]; }
			set 
			{
				base["createdon"] = value;   
			}
		}

		/// <summary>
		/// End Date
		/// </summary>
		public System.Nullable<System.DateTime> enddate
		{
			// Nothing here enforces that enddate falls on or after startdate. Either date may also
			// be null.
			get { return (System.Nullable<System.DateTime>)base["enddate"]; }
			set 
			{
				base["enddate"] = value;   
			}
		}

		/// <summary>
		/// GP Contract Number
		/// </summary>
		public System.String gpcontractnumber
		{
			get { return (System.String)base["gpcontractnumber"]; }
			set 
			{
				base["gpcontractnumber"] = value;
			}
		}

		/// <summary>
		/// GP Customer Number
		/// </summary>
		public System.String gpcustomernumber
		{
			get { return (System.String)base["gpcustomernumber"]; }
			set 
			{
				base["gpcustomernumber"] = value;
			}
		}

		/// <summary>
		/// GP Location Number
		/// </summary>
		public System.String gplocationnumber
		{
			get { return (System.String)base["gplocationnumber"]; }
			set 
			{
				base["gplocationnumber"] = value;
			}
		}

		/// <summary>
		/// GP Sequence Number (Same as Equipment Number)
		/// </summary>
		public System.Nullable<System.Int32> gpsequencenumber
		{
			// Per its own summary, this holds the same value as the equipment number. Keep the two
			// in step.
			get { return (System.Nullable<System.Int32>)base["gpsequencenumber"]; }
			set 
			{
				base["gpsequencenumber"] = value;
			}
		}

		/// <summary>
		/// Unique identifier for entity instances
		/// </summary>
		public System.Guid id
		{
			// The cast to the non-nullable Guid throws on an unset id.
			get { return (System.Guid)base["id"]; }
			set 
			{
				base["id"] = value;
			}
		}

		/// <summary>
		/// Location GUID
		/// </summary>
		public MobileCrm.Data.IReference locationid
		{
			get { return (MobileCrm.Data.IReference)base["locationid"]; }
			set 
			{
				base["locationid"] = value;
			}
		}

		/// <summary>
		/// Unique identifier of the user who modified the record.
		/// </summary>
		public MobileCrm.Data.IReference modifiedby
		{
			get { return (MobileCrm.Data.IReference)base["modifiedby"]; }
			set 
			{
				base["modifiedby"] = value;
			}
		}

		/// <summary>
		/// Date and time when the record was modified. 
		/// </summary>
		public System.Nullable<System.DateTime> modifiedon
		{
			get { return (System.Nullable<System.DateTime>)base["modifiedon"]; }
			set 
			{
				base["modifiedon"] = value;   
			}
		}

		public System.String name
		{
			get { return (System.String)base["name"]; }
			set 
			{
				base["name"] = value;
			}
		}

		/// <summary>
		/// Start date
		/// </summary>
		public System.Nullable<System.DateTime> startdate
		{
			// This is nullable, so an open-ended or undated contract reads as null.
			get { return (System.Nullable<System.DateTime>)base["startdate"]; }
			set 
			{
				base["startdate"] = value;   
			}
		}

		#endregion
	}

	#endregion

	#endregion

}
