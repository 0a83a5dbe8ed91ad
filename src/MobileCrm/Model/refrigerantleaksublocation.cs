using System;
using System.ComponentModel;
using Renvaren.Data;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	/// <summary>
	/// Represents entity <see cref="refrigerantleaksublocation"/>.
	/// </summary>
	public class refrigerantleaksublocation : DynamicEntity
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
		public refrigerantleaksublocation() : base("refrigerantleaksublocation") {}
			
		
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
		/// Leak ID from Great Plains.
		/// </summary>
		public int? gpleakid
		{
			get { return (int?)this["gpleakid"];}
			// Nullable int; a boxed long or other type fails the cast.
			set { this["gpleakid"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for entity instances
		/// </summary>
		public Guid id
		{
			get { return (Guid)this["id"];}
			// Throws if the id field is null.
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
		/// Unique identifier for refrigerant leak location associated with refrigerant leak sub.
		/// </summary>
		public IReference refrigerantleaklocationid
		{
			get { return (IReference)this["refrigerantleaklocationid"];}
			// Parent location link; null leaves the sub-location unattached.
			set { this["refrigerantleaklocationid"] = value;}
		}
		
		/// <summary>
		/// Number to sequence actions.
		/// </summary>
		public int? sequencenumber
		{
			get { return (int?)this["sequencenumber"];}
			// Not checked against sibling sub-locations, so duplicates can exist.
			set { this["sequencenumber"] = value;}
		}

	}
}
