using System;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	#region Entities

	#region costelement

	/// <summary>
	/// Custom entity to be able to setup cost elements. (IE: Equipment, Labor, Materials, etc...)
	/// </summary>
	public class costelement : MobileCrm.Data.DynamicEntity
	{
		#region Constructors

		/// <summary>
		/// The constructor string "costelement" must match the stored entity name.
		/// </summary>
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public costelement() : base ("costelement")
		{
		}

		#endregion
		
		#region Properties

		/// <summary>
		/// A nullable code reads as null when missing. Change order lines refer to cost elements
		/// both by reference and through their own gpcostelement number.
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
			// Unboxing to Guid throws if the field is null, so give the record an id before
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
		/// The string cast returns null when no name is stored.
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
