using System;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	#region Entities

	#region contractcontact

	/// <summary>
	/// Contact row for a contract. It links to its contract through contractid and keeps the GP
	/// contract, customer and location numbers as text copies that are not checked against the
	/// linked record.
	/// </summary>
	public class contractcontact : MobileCrm.Data.DynamicEntity
	{
		#region Constructors

		/// <summary>
		/// The "contractcontact" key passed to the base selects the entity type and must match the
		/// synced name.
		/// </summary>
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public contractcontact() : base ("contractcontact")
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
		/// GP Contact Name
		/// </summary>
		public System.String gpcontactname
		{
			// These GP contact fields are free strings with no format check here, and each reads
			// as null when unset.
			get { return (System.String)base["gpcontactname"]; }
			set 
			{
				base["gpcontactname"] = value;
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
		/// GP Email
		/// </summary>
		public System.String gpemail
		{
			get { return (System.String)base["gpemail"]; }
			set 
			{
				base["gpemail"] = value;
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
		/// GP Phone
		/// </summary>
		public System.String gpphone
		{
			get { return (System.String)base["gpphone"]; }
			set 
			{
				base["gpphone"] = value;
			}
		}

		/// <summary>
		/// Unique identifier for entity instances
		/// </summary>
		public System.Guid id
		{
			// Reading this throws when no id is stored, because the target type is a non-nullable
			// Guid.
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
