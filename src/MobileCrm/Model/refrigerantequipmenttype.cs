using System;
using System.ComponentModel;
using Renvaren.Data;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	/// <summary>
	/// Represents entity <see cref="refrigerantequipmenttype"/>.
	/// </summary>
	public class refrigerantequipmenttype : DynamicEntity
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
		public refrigerantequipmenttype() : base("refrigerantequipmenttype") {}
			
		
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
		/// Percent EPA Leak Rate Max.
		/// </summary>
		public decimal? epaleakratemaxpercent
		{
			// Stored as a decimal percentage; no bound such as 0 to 100 is enforced here.
			get { return (decimal?)this["epaleakratemaxpercent"];}
			set { this["epaleakratemaxpercent"] = value;}
		}
		
		/// <summary>
		/// EPA Leak Test Interval.
		/// </summary>
		public int? epaleaktestinterval
		{
			// Integer interval with no unit or range checked in this accessor.
			get { return (int?)this["epaleaktestinterval"];}
			set { this["epaleaktestinterval"] = value;}
		}
		
		/// <summary>
		/// Refrigerant Equipment Type from Great Plains.
		/// </summary>
		public int? gprefrigerantequipmenttype
		{
			get { return (int?)this["gprefrigerantequipmenttype"];}
			// Nullable int; the getter returns null when unset.
			set { this["gprefrigerantequipmenttype"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for entity instances
		/// </summary>
		public Guid id
		{
			get { return (Guid)this["id"];}
			// Reading before an id is assigned throws, since Guid is not nullable.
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
			// Null is accepted and stored as is.
			set { this["name"] = value;}
		}

	}
}
