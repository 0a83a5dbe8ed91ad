using System;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	#region Entities

	#region equipmenttype

	/// <summary>
	/// Lookup record for equipment types. The base constructor string fixes which entity it maps
	/// to.
	/// </summary>
	public class equipmenttype : MobileCrm.Data.DynamicEntity
	{
		#region Constructors

		/// <summary>
		/// "equipmenttype" must match the entity name used in storage and sync.
		/// </summary>
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public equipmenttype() : base ("equipmenttype")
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
		/// Unique identifier for entity instances
		/// </summary>
		public System.Guid id
		{
			// The cast to the non-nullable Guid throws if the id is unset.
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
