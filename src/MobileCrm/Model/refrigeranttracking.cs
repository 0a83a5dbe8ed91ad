using System;
using System.ComponentModel;
using Renvaren.Data;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	/// <summary>
	/// Represents entity <see cref="refrigeranttracking"/>.
	/// </summary>
	public class refrigeranttracking : DynamicEntity
	{
		public new const string EntityName = "refrigeranttracking";
		/// <summary>
		/// Default constructor
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
		public refrigeranttracking() : base("refrigeranttracking") {}
			
		
		/// <summary>
		/// Unique identifier for Refrigerant Action Codes associated with Refrigerant Tracking.
		/// </summary>
		public IReference actioncodeid
		{
			get { return (IReference)this["actioncodeid"];}
			set { this["actioncodeid"] = value;}
		}
		
		/// <summary>
		/// Pounds Added.
		/// </summary>
		public decimal? added
		{
			// Each pound quantity is a separate nullable decimal; null means not entered, which
			// differs from 0.
			get { return (decimal?)this["added"];}
			set { this["added"] = value;}
		}
		
		/// <summary>
		/// Asset Tag Number.
		/// </summary>
		public string assettagnumber
		{
			get { return (string)this["assettagnumber"];}
			set { this["assettagnumber"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for Refrigerant Circuit Codes associated with Refrigerant Tracking.
		/// </summary>
		public IReference circuitcodeid
		{
			get { return (IReference)this["circuitcodeid"];}
			set { this["circuitcodeid"] = value;}
		}
		
		/// <summary>
		/// Add any comments.
		/// </summary>
		public string comments
		{
			get { return (string)this["comments"];}
			set { this["comments"] = value;}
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
		/// Date and Time the record was created.
		/// </summary>
		public System.DateTime? createddatetime
		{
			get { return (System.DateTime?)this["createddatetime"];}
			// Kept separate from createdon; the two timestamps are not synchronised here.
			set { this["createddatetime"] = value;}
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
		/// Technician ID that created the record.
		/// </summary>
		public string createdtechnicianid
		{
			get { return (string)this["createdtechnicianid"];}
			set { this["createdtechnicianid"] = value;}
		}
		
		/// <summary>
		/// Current Leak Rate %.
		/// </summary>
		public decimal? currentleakrate
		{
			get { return (decimal?)this["currentleakrate"];}
			// Stored as entered; no calculation from the pound fields happens in this class.
			set { this["currentleakrate"] = value;}
		}
		
		/// <summary>
		/// Cylinder Number.
		/// </summary>
		public string cylindernumber
		{
			get { return (string)this["cylindernumber"];}
			set { this["cylindernumber"] = value;}
		}
		
		/// <summary>
		/// Pounds Disposed.
		/// </summary>
		public decimal? disposed
		{
			get { return (decimal?)this["disposed"];}
			// Like added, null is distinct from zero pounds.
			set { this["disposed"] = value;}
		}
		
		/// <summary>
		/// Refrigerant application performed by.
		/// </summary>
		public IReference employeeid
		{
			get { return (IReference)this["employeeid"];}
			set { this["employeeid"] = value;}
		}
		
		/// <summary>
		/// EPA Certification.
		/// </summary>
		public string epacertification
		{
			get { return (string)this["epacertification"];}
			set { this["epacertification"] = value;}
		}
		
		/// <summary>
		/// Percent EPA Leak Rate Max.
		/// </summary>
		public decimal? epaleakratemaxpercent
		{
			get { return (decimal?)this["epaleakratemaxpercent"];}
			// Holds its own copy of the limit; it is not read from the equipment type here.
			set { this["epaleakratemaxpercent"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for the equipment associated with the service call.
		/// </summary>
		public IReference equipmentid
		{
			get { return (IReference)this["equipmentid"];}
			set { this["equipmentid"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for Refrigerant Fault Codes associated with Refrigerant Tracking.
		/// </summary>
		public IReference faultcodeid
		{
			get { return (IReference)this["faultcodeid"];}
			set { this["faultcodeid"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for Refrigerant Codes associated with Refrigerant Tracking.
		/// </summary>
		public IReference followupleaktestcodeid
		{
			get { return (IReference)this["followupleaktestcodeid"];}
			// Both leak test code fields point at refrigerant code records; nothing here checks
			// the referenced code type.
			set { this["followupleaktestcodeid"] = value;}
		}
		
		/// <summary>
		/// Date the followup leak test was performed.
		/// </summary>
		public System.DateTime? followupleaktestdate
		{
			get { return (System.DateTime?)this["followupleaktestdate"];}
			set { this["followupleaktestdate"] = value;}
		}
		
		/// <summary>
		/// Followup Leak Test Method.
		/// </summary>
		public string followupleaktestmethod
		{
			get { return (string)this["followupleaktestmethod"];}
			set { this["followupleaktestmethod"] = value;}
		}
		
		/// <summary>
		/// Void.
		/// </summary>
		public bool gpvoid
		{
			get { return (bool)this["gpvoid"];}
			// Non-nullable bool; a null field throws on read, and this applies to every bool flag
			// in this class.
			set { this["gpvoid"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for entity instances
		/// </summary>
		public Guid id
		{
			get { return (Guid)this["id"];}
			// The Guid cast throws when the id is unset.
			set { this["id"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for Refrigerant Codes associated with Refrigerant Tracking.
		/// </summary>
		public IReference initialleaktestcodeid
		{
			get { return (IReference)this["initialleaktestcodeid"];}
			set { this["initialleaktestcodeid"] = value;}
		}
		
		/// <summary>
		/// Date the initial leak test was performed.
		/// </summary>
		public System.DateTime? initialleaktestdate
		{
			get { return (System.DateTime?)this["initialleaktestdate"];}
			set { this["initialleaktestdate"] = value;}
		}
		
		/// <summary>
		/// Initial Leak Test Method.
		/// </summary>
		public string initialleaktestmethod
		{
			get { return (string)this["initialleaktestmethod"];}
			set { this["initialleaktestmethod"] = value;}
		}
		
		/// <summary>
		/// History Flag.
		/// </summary>
		public bool ishistory
		{
			get { return (bool)this["ishistory"];}
			// Throws on read if unset, like the other bool flags.
			set { this["ishistory"] = value;}
		}
		
		/// <summary>
		/// Information about whether processing of the entity is complete.
		/// </summary>
		public bool isprocessed
		{
			get { return (bool)this["isprocessed"];}
			set { this["isprocessed"] = value;}
		}
		
		/// <summary>
		/// Leak Found.
		/// </summary>
		public bool leakfound
		{
			get { return (bool)this["leakfound"];}
			// leakfound, leakrepaired and repairattempted are independent; nothing here keeps them
			// consistent with each other.
			set { this["leakfound"] = value;}
		}
		
		/// <summary>
		/// Leak Repaired.
		/// </summary>
		public bool leakrepaired
		{
			get { return (bool)this["leakrepaired"];}
			set { this["leakrepaired"] = value;}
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
		/// Date and Time the record was modified.
		/// </summary>
		public System.DateTime? modifieddatetime
		{
			get { return (System.DateTime?)this["modifieddatetime"];}
			// Independent of modifiedon; updating one does not touch the other.
			set { this["modifieddatetime"] = value;}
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
		/// Technician ID that modified the record.
		/// </summary>
		public string modifiedtechnicianid
		{
			get { return (string)this["modifiedtechnicianid"];}
			set { this["modifiedtechnicianid"] = value;}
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
		/// Net Lbs Added.
		/// </summary>
		public decimal? netadded
		{
			get { return (decimal?)this["netadded"];}
			// Stored, not derived: setting added or recovered does not update this value.
			set { this["netadded"] = value;}
		}
		
		/// <summary>
		/// Optimal Charge.
		/// </summary>
		public decimal? optimalcharge
		{
			get { return (decimal?)this["optimalcharge"];}
			// Nullable decimal with no range check.
			set { this["optimalcharge"] = value;}
		}
		
		/// <summary>
		/// Pounds Recharged.
		/// </summary>
		public decimal? recharged
		{
			get { return (decimal?)this["recharged"];}
			set { this["recharged"] = value;}
		}
		
		/// <summary>
		/// Pounds Recovered.
		/// </summary>
		public decimal? recovered
		{
			get { return (decimal?)this["recovered"];}
			set { this["recovered"] = value;}
		}
		
		/// <summary>
		/// Pounds Recycled.
		/// </summary>
		public decimal? recycled
		{
			get { return (decimal?)this["recycled"];}
			set { this["recycled"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for Refrigerant Equipment Types associated with Refrigerant Tracking.
		/// </summary>
		public IReference refrigerantequipmenttypeid
		{
			get { return (IReference)this["refrigerantequipmenttypeid"];}
			set { this["refrigerantequipmenttypeid"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for Refrigerant Leak Location associated with Refrigerant Tracking.
		/// </summary>
		public IReference refrigerantleaklocationid
		{
			get { return (IReference)this["refrigerantleaklocationid"];}
			// The location and sub-location are set separately, so a sub-location is not checked
			// against its parent location here.
			set { this["refrigerantleaklocationid"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for Refrigerant Leak Sub Location associated with Refrigerant Tracking.
		/// </summary>
		public IReference refrigerantleaksublocationid
		{
			get { return (IReference)this["refrigerantleaksublocationid"];}
			set { this["refrigerantleaksublocationid"] = value;}
		}
		
		/// <summary>
		/// Refrigerant Supplied By.
		/// </summary>
		public string refrigerantsuppliedby
		{
			get { return (string)this["refrigerantsuppliedby"];}
			set { this["refrigerantsuppliedby"] = value;}
		}
		
		/// <summary>
		/// Refrigerant Transfer.
		/// </summary>
		public bool refrigeranttransfer
		{
			get { return (bool)this["refrigeranttransfer"];}
			// Throws when read if the field is null.
			set { this["refrigeranttransfer"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for Refrigerant Type associated with Refrigerant Tracking.
		/// </summary>
		public IReference refrigeranttypeid
		{
			get { return (IReference)this["refrigeranttypeid"];}
			set { this["refrigeranttypeid"] = value;}
		}
		
		/// <summary>
		/// Pounds Released.
		/// </summary>
		public decimal? released
		{
			get { return (decimal?)this["released"];}
			set { this["released"] = value;}
		}
		
		/// <summary>
		/// Repair Attempted.
		/// </summary>
		public bool repairattempted
		{
			get { return (bool)this["repairattempted"];}
			// Same null rule as the other bool flags.
			set { this["repairattempted"] = value;}
		}
		
		/// <summary>
		/// Reference number of the client.
		/// </summary>
		public string rtreferenceid
		{
			get { return (string)this["rtreferenceid"];}
			// A free-text string with no format check.
			set { this["rtreferenceid"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for the refrigerant service call associated with the service call.
		/// </summary>
		public IReference servicecallid
		{
			get { return (IReference)this["servicecallid"];}
			set { this["servicecallid"] = value;}
		}
		
		/// <summary>
		/// Date and time the service call was performed.
		/// </summary>
		public System.DateTime? servicedatetime
		{
			get { return (System.DateTime?)this["servicedatetime"];}
			// Stored as given; no time zone conversion is done here.
			set { this["servicedatetime"] = value;}
		}
		
		/// <summary>
		/// Store Number.
		/// </summary>
		public string storenumber
		{
			get { return (string)this["storenumber"];}
			set { this["storenumber"] = value;}
		}
		
		/// <summary>
		/// System Type.
		/// </summary>
		public string systemtype
		{
			get { return (string)this["systemtype"];}
			set { this["systemtype"] = value;}
		}
		
		/// <summary>
		/// Third Party Confirmation.
		/// </summary>
		public string thirdpartyconfirmation
		{
			get { return (string)this["thirdpartyconfirmation"];}
			// Plain string; null and empty are both accepted.
			set { this["thirdpartyconfirmation"] = value;}
		}

	}
}
