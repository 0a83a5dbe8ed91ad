using System;
using System.Linq;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	#region Entities

	#region contactroletype

	/// <summary>
	/// Custom entity to be able to Choose from predefined Contact Role Types.		
	/// </summary>
	public class contactroletype : MobileCrm.Data.DynamicEntity
	{
		#region Constructors

		/// <summary>
		/// The "contactroletype" entity name given to the base must match the synced entity.
		/// </summary>
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public contactroletype() : base ("contactroletype")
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
			// Reading this throws if no id has been stored, because Guid cannot take null.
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
		/// The cast to string yields null, never an exception, for a missing value.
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
