using System;
using System.Linq;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	#region Entities

	#region cardname

	/// <summary>
	/// Custom entity to be able to Choose from predefined campaign Card names.		
	/// </summary>
	public class cardname : MobileCrm.Data.DynamicEntity
	{
		#region Constructors

		/// <summary>
		/// The "cardname" key given to the base must match the entity name used in sync. A
		/// different string would bind this class to another record type.
		/// </summary>
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public cardname() : base ("cardname")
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
			// The cast to the non-nullable Guid throws when no id has been stored yet.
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
		/// This returns null rather than an empty string when the field is unset.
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
