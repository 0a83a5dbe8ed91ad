using System;
using System.ComponentModel;
using Renvaren.Data;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	/// <summary>
	/// Represents entity <see cref="refrigerantcode"/>.
	/// </summary>
	public class refrigerantcode : DynamicEntity
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
		public refrigerantcode() : base("refrigerantcode") {}
			
		
		/// <summary>
		/// Code Type (Action, Circuit, Fault, Test).
		/// </summary>
		public int? codetype
		{
			// Holds the code type as an int; a boxed value of another numeric type fails the cast.
			get { return (int?)this["codetype"];}
			set { this["codetype"] = value;}
		}
		
		/// <summary>
		/// Shows who created the record.
		/// </summary>
		public IReference createdby
		{
			get { return (IReference)this["createdby"];}
			set { this["createdby"] = value;}
		}
		
		/// <summary>
		/// Shows the date and time when the record was created. The date and time are displayed in the time zone selected in Microsoft Dynamics 365 options.
		/// </summary>
		public System.DateTime? createdon
		{
			get { return (System.DateTime?)this["createdon"];}
			set { this["createdon"] = value;}
		}
		
		/// <summary>
		/// Code ID from Great Plains.
		/// </summary>
		public int? gpcodeid
		{
			get { return (int?)this["gpcodeid"];}
			// Nullable int; null means the field is unset.
			set { this["gpcodeid"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for entity instances
		/// </summary>
		public Guid id
		{
			get { return (Guid)this["id"];}
			// The non-nullable cast throws when the id is unset.
			set { this["id"] = value;}
		}
		
		/// <summary>
		/// Shows who last updated the record.
		/// </summary>
		public IReference modifiedby
		{
			get { return (IReference)this["modifiedby"];}
			set { this["modifiedby"] = value;}
		}
		
		/// <summary>
		/// Shows the date and time when the record was modified. The date and time are displayed in the time zone selected in Microsoft Dynamics 365 options.
		/// </summary>
		public System.DateTime? modifiedon
		{
			get { return (System.DateTime?)this["modifiedon"];}
			set { this["modifiedon"] = value;}
		}
		
		/// <summary>
		/// Name.
		/// </summary>
		public string name
		{
			get { return (string)this["name"];}
			set { this["name"] = value;}
		}
		
		/// <summary>
		/// Number to sequence actions.
		/// </summary>
		public int? sequencenumber
		{
			get { return (int?)this["sequencenumber"];}
			// Ordering value only; duplicates and gaps are not checked here.
			set { this["sequencenumber"] = value;}
		}

	}
}
