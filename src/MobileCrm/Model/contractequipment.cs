using System;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	#region Entities

	#region contractequipment

	/// <summary>
	/// Equipment row for a contract. It links a contract and an equipment record by reference and
	/// repeats their GP keys as plain values that nothing here keeps in sync.
	/// </summary>
	public class contractequipment : MobileCrm.Data.DynamicEntity
	{
		#region Constructors

		/// <summary>
		/// The base must receive exactly "contractequipment" to bind to the stored entity.
		/// </summary>
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public contractequipment() : base ("contractequipment")
		{
		}

		#endregion
		
		#region Properties

		/// <summary>
		/// Contract GUID
		/// </summary>
		public MobileCrm.Data.IReference contractid
		{
			get { return (MobileCrm.Data.IReference)base["contractid"]; }
			set 
			{
				base["contractid"] = value;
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
		/// Equipment GUID
		/// </summary>
		public MobileCrm.Data.IReference equipmentid
		{
			get { return (MobileCrm.Data.IReference)base["equipmentid"]; }
			set 
			{
				base["equipmentid"] = value;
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
		/// GP Equipment Id
		/// </summary>
		public System.String gpequipmentid
		{
			get { return (System.String)base["gpequipmentid"]; }
			set 
			{
				base["gpequipmentid"] = value;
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
		/// GP Sequence Number
		/// </summary>
		public System.Nullable<System.Int32> gpsequencenumber
		{
			// Nullable, so a row with no sequence number reads as null rather than 0.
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
			// The non-nullable Guid unboxing throws on a null id.
			get { return (System.Guid)base["id"]; }
			set 
			{
				base["id"] = value;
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

		/// <summary>
		/// Returns null, not an empty string, when the name is unset.
		/// </summary>
		public System.String name
		{
			get { return (System.String)base["name"]; }
			set 
			{
				base["name"] = value;
			}
		}

		#endregion
	}

	#endregion

	#endregion

}
