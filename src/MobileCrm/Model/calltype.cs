using System;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	#region Entities

	#region calltype

	/// <summary>
	/// Typed view over a dynamic record of the "calltype" entity. Every property reads and writes
	/// the base indexer by field name, so each key string must match the synced field name exactly.
	/// </summary>
	public class calltype : MobileCrm.Data.DynamicEntity
	{
		public new const string EntityName = "calltype";
		#region Constructors

		/// <summary>
		/// The entity name passed to the base constructor selects the record type. The attribute
		/// hides this constructor from IntelliSense but does not stop calls to it.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public calltype() : base ("calltype")
		{
		}

		#endregion
		
		#region Properties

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
		/// Free format description
		/// </summary>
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
			// Unboxing to a non-nullable Guid throws if the field holds null, so set id before
			// reading it.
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
		/// A cast to string gives null for an empty field instead of throwing.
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
