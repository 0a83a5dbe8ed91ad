using System;
using System.Linq;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	#region Entities

	#region extendedwarrantytype

	/// <summary>
	/// Custom entity to be able to Choose from predefined Extened Warranty Types.		
	/// </summary>
	public class extendedwarrantytype : MobileCrm.Data.DynamicEntity
	{
		#region Constructors

		/// <summary>
		/// The "extendedwarrantytype" argument is the stored entity key and must match it exactly.
		/// </summary>
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public extendedwarrantytype() : base ("extendedwarrantytype")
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
			// Throws on read when no id has been stored, because the target type cannot hold null.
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
		/// Extended Warranty Type Name
		/// </summary>
		public System.String name
		{
			// Reads back as null when no name has been set.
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
