using MobileCrm;
using MobileCrm.Data;
using System;
using System.ComponentModel;

namespace MobileCrm.Model
{
	/// <summary>
    /// <para>Entity equipment</para>
	/// </summary>
	public partial class equipment: DynamicEntity
	{
		public new const string EntityName = "equipment";
		public const string gpequipmentidSN = "gpequipmentid";
		public const string locationidSN = "locationid";
		/// <summary>
		/// The base constructor fixes the entity name to equipment, which EquipmentExist fetches
		/// by.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public equipment() : base("equipment")
		{
		}

        /// <summary>
        /// <para>Crm Schema Name: barcode</para>
        /// </summary>
		public string barcode
		{
			get { return (string)base["barcode"]; }
			set { base["barcode"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: buildingid</para>
        /// </summary>
		public IReference buildingid
		{
			get { return (IReference)base["buildingid"]; }
			set { base["buildingid"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: buildingroom</para>
        /// </summary>
		public string buildingroom
		{
			get { return (string)base["buildingroom"]; }
			set { base["buildingroom"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: createdby</para>
        /// </summary>
		public IReference createdby
		{
			get { return (IReference)base["createdby"]; }
			set { base["createdby"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: createdon</para>
        /// </summary>
		public DateTime? createdon
		{
			get { return (DateTime?)base["createdon"]; }
			set { base["createdon"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: equipmentdescription2</para>
        /// </summary>
		public string equipmentdescription2
		{
			get { return (string)base["equipmentdescription2"]; }
			set { base["equipmentdescription2"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: equipmenttypeid</para>
        /// </summary>
		public IReference equipmenttypeid
		{
			get { return (IReference)base["equipmenttypeid"]; }
			set { base["equipmenttypeid"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: extendedwarrantyexpiration</para>
        /// </summary>
		public DateTime? extendedwarrantyexpiration
		{
			get { return (DateTime?)base["extendedwarrantyexpiration"]; }
			set { base["extendedwarrantyexpiration"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: extendedwarrantytypeid</para>
        /// </summary>
		public IReference extendedwarrantytypeid
		{
			get { return (IReference)base["extendedwarrantytypeid"]; }
			set { base["extendedwarrantytypeid"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: gpcustomernumber</para>
        /// </summary>
		public string gpcustomernumber
		{
			// One of the three keys EquipmentExist matches together with gplocationnumber and
			// gpequipmentid.
			get { return (string)base["gpcustomernumber"]; }
			set { base["gpcustomernumber"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: gpequipmentid</para>
        /// </summary>
		public string gpequipmentid
		{
			// Compared as an exact string in EquipmentExist, alongside customer and location
			// numbers.
			get { return (string)base["gpequipmentid"]; }
			set { base["gpequipmentid"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: gplocationnumber</para>
        /// </summary>
		public string gplocationnumber
		{
			// Third key in EquipmentExist; differing text here makes an otherwise identical
			// equipment count as absent.
			get { return (string)base["gplocationnumber"]; }
			set { base["gplocationnumber"] = value; }
		}

		/// <summary>
		/// <para>Crm Schema Name: gpmasterequipmentnumber</para>
		/// </summary>
		public string gpmasterequipmentnumber
		{
			get { return (string)base["gpmasterequipmentnumber"]; }
			set { base["gpmasterequipmentnumber"] = value; }
		}

		/// <summary>
        /// <para>Crm Schema Name: gpsublocationid</para>
        /// </summary>
		public string gpsublocationid
		{
			get { return (string)base["gpsublocationid"]; }
			set { base["gpsublocationid"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: id</para>
        /// </summary>
		public Guid id
		{
			// Non-nullable Guid; reading it before it is set throws, and GetTasksForEquipment
			// filters on this value.
			get { return (Guid)base["id"]; }
			set { base["id"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: installationbyid</para>
        /// </summary>
		public IReference installationbyid
		{
			get { return (IReference)base["installationbyid"]; }
			set { base["installationbyid"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: installationdate</para>
        /// </summary>
		public DateTime? installationdate
		{
			get { return (DateTime?)base["installationdate"]; }
			set { base["installationdate"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: isprocessed</para>
        /// </summary>
		public bool isprocessed
		{
			// Cast to plain bool, so reading it while unset throws instead of returning false.
			get { return (bool)base["isprocessed"]; }
			set { base["isprocessed"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: latitude</para>
        /// </summary>
		public double? latitude
		{
			// Nullable, so a missing coordinate stays null rather than reading as zero, which is a
			// real position.
			get { return (double?)base["latitude"]; }
			set { base["latitude"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: locationid</para>
        /// </summary>
		public IReference locationid
		{
			get { return (IReference)base["locationid"]; }
			set { base["locationid"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: longitude</para>
        /// </summary>
		public double? longitude
		{
			get { return (double?)base["longitude"]; }
			set { base["longitude"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: manufacturerid</para>
        /// </summary>
		public IReference manufacturerid
		{
			get { return (IReference)base["manufacturerid"]; }
			set { base["manufacturerid"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: modelnumber</para>
        /// </summary>
		public string modelnumber
		{
			get { return (string)base["modelnumber"]; }
			set { base["modelnumber"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: modifiedby</para>
        /// </summary>
		public IReference modifiedby
		{
			get { return (IReference)base["modifiedby"]; }
			set { base["modifiedby"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: modifiedon</para>
        /// </summary>
		public DateTime? modifiedon
		{
			get { return (DateTime?)base["modifiedon"]; }
			set { base["modifiedon"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: name</para>
        /// </summary>
		public string name
		{
			get { return (string)base["name"]; }
			set { base["name"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: optimalcharge</para>
        /// </summary>
		public decimal? optimalcharge
		{
			// Nullable decimal, so an unknown charge is null rather than zero.
			get { return (decimal?)base["optimalcharge"]; }
			set { base["optimalcharge"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: refrigerantequipmenttypeid</para>
        /// </summary>
		public IReference refrigerantequipmenttypeid
		{
			get { return (IReference)base["refrigerantequipmenttypeid"]; }
			set { base["refrigerantequipmenttypeid"] = value; }
		}

		/// <summary>
		/// <para>Crm Schema Name: refrigeranttypeid</para>
		/// </summary>
		public int? refrigeranttypeid
		{
			// Stored as a nullable int, unlike the other id fields which are references.
			get { return (int?)base["refrigeranttypeid"]; }
			set { base["refrigeranttypeid"] = value; }
		}

		/// <summary>
		/// <para>Crm Schema Name: serialnumber</para>
		/// </summary>
		public string serialnumber
		{
			get { return (string)base["serialnumber"]; }
			set { base["serialnumber"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: servicelevel</para>
        /// </summary>
		public string servicelevel
		{
			get { return (string)base["servicelevel"]; }
			set { base["servicelevel"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: sublocationid</para>
        /// </summary>
		public IReference sublocationid
		{
			get { return (IReference)base["sublocationid"]; }
			set { base["sublocationid"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: warrantyexpiration</para>
        /// </summary>
		public DateTime? warrantyexpiration
		{
			get { return (DateTime?)base["warrantyexpiration"]; }
			set { base["warrantyexpiration"] = value; }
		}
	}
}
