/*
 * Wraps a dynamic record of entity type "contact" in typed properties, each reading and writing
 * one lowercase key through the inherited indexer. When a first, middle or last name changes, the
 * change hook rebuilds the record's primary field from Metadata.MakeFullName before the base
 * notification runs, so the display name follows its parts.
 */
namespace MobileCrm.Model
{
	public class Contact : MobileCrm.Data.DynamicEntity
	{
		/// <summary>
		/// Handles every dynamic property change, but only the three name keys trigger the rebuild;
		/// middlename is matched by key even though no typed property here exposes it.
		/// </summary>
		protected override void OnDynamicPropertyChanged(string propertyName)
		{
			if (propertyName == "lastname" || propertyName == "firstname" || propertyName == "middlename")
				TrySetValue(Meta.PrimaryFieldName, MobileCrm.Data.Metadata.MakeFullName(this));
			base.OnDynamicPropertyChanged(propertyName);
		}

		/// <summary>
		/// Hidden from editor completion; passes "contact" to the base as the entity name that all
		/// keys below belong to.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public Contact()
			: base("contact")
		{
		}

		public string Address1_City
		{
			// If the indexer returns null, string and nullable getters such as this one yield null
			// rather than throwing.
			get { return (string)this["address1_city"]; }
			set { this["address1_city"] = value; }
		}

		public string Address1_Country
		{
			get { return (string)this["address1_country"]; }
			set { this["address1_country"] = value; }
		}

		public double? Address1_Latitude
		{
			get { return (double?)this["address1_latitude"]; }
			set { this["address1_latitude"] = value; }
		}

		public string Address1_Line1
		{
			get { return (string)this["address1_line1"]; }
			set { this["address1_line1"] = value; }
		}

		public string Address1_Line2
		{
			get { return (string)this["address1_line2"]; }
			set { this["address1_line2"] = value; }
		}

		public string Address1_Line3
		{
			get { return (string)this["address1_line3"]; }
			set { this["address1_line3"] = value; }
		}

		public double? Address1_Longitude
		{
			get { return (double?)this["address1_longitude"]; }
			set { this["address1_longitude"] = value; }
		}

		public string Address1_PostalCode
		{
			get { return (string)this["address1_postalcode"]; }
			set { this["address1_postalcode"] = value; }
		}

		public string Address1_StateOrProvince
		{
			get { return (string)this["address1_stateorprovince"]; }
			set { this["address1_stateorprovince"] = value; }
		}

		public System.Guid ContactId
		{
			// Unboxes to a non-nullable Guid, so the value stored under "contactid" must be a
			// boxed Guid when read.
			get { return (System.Guid)this["contactid"]; }
			set { this["contactid"] = value; }
		}

		public System.DateTime? CreatedOn
		{
			get { return (System.DateTime?)this["createdon"]; }
			set { this["createdon"] = value; }
		}

		public string EMailAddress1
		{
			get { return (string)this["emailaddress1"]; }
			set { this["emailaddress1"] = value; }
		}

		public string Fax
		{
			get { return (string)this["fax"]; }
			set { this["fax"] = value; }
		}

		public string FirstName
		{
			get { return (string)this["firstname"]; }
			set { this["firstname"] = value; }
		}

		/// <summary>
		/// Writing this directly skips the rebuild above, which fires only for the three name keys.
		/// </summary>
		public string FullName
		{
			get { return (string)this["fullname"]; }
			set { this["fullname"] = value; }
		}

		public string JobTitle
		{
			get { return (string)this["jobtitle"]; }
			set { this["jobtitle"] = value; }
		}

		public string LastName
		{
			get { return (string)this["lastname"]; }
			set { this["lastname"] = value; }
		}

		public string MobilePhone
		{
			get { return (string)this["mobilephone"]; }
			set { this["mobilephone"] = value; }
		}

		public System.DateTime? ModifiedOn
		{
			get { return (System.DateTime?)this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}

		public MobileCrm.Data.IReference OwnerId
		{
			get { return (MobileCrm.Data.IReference)this["ownerid"]; }
			set { this["ownerid"] = value; }
		}

		public MobileCrm.Data.IReference ParentCustomerId
		{
			get { return (MobileCrm.Data.IReference)this["parentcustomerid"]; }
			set { this["parentcustomerid"] = value; }
		}

		public MobileCrm.Model.ContactStatus StatusCode
		{
			get { return (MobileCrm.Model.ContactStatus)this["statuscode"]; }
			set { this["statuscode"] = value; }
		}

		public string Telephone1
		{
			get { return (string)this["telephone1"]; }
			set { this["telephone1"] = value; }
		}
	}
}
