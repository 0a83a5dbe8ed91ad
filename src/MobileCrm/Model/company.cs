using System;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	#region Entities

	#region company

	/// <summary>
	/// Custom entity to be able to setup multiple companies.
	/// </summary>
	public class company : MobileCrm.Data.DynamicEntity
	{
		#region Constructors

		/// <summary>
		/// The constructor binds this class to the "company" entity name. That string must match
		/// the stored entity name.
		/// </summary>
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public company() : base ("company")
		{
		}

		#endregion
		
		#region Properties

		/// <summary>
		/// This is nullable, so a company without a code reads as null, not 0.
		/// </summary>
		public System.Nullable<System.Int32> code
		{
			get { return (System.Nullable<System.Int32>)base["code"]; }
			set 
			{
				base["code"] = value;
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

		public System.String description
		{
			get { return (System.String)base["description"]; }
			set 
			{
				base["description"] = value;
			}
		}

		/// <summary>
		/// Unique identifier for entity instances
		/// </summary>
		public System.Guid id
		{
			// The unboxing cast throws if the record has no id yet.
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
