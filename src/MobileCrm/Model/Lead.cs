/*
 * Wraps a lead record held by the DynamicEntity base as typed properties. Each getter casts the
 * value stored under its lowercase attribute name, and each setter writes the value back through
 * the same indexer. When a first, middle or last name changes, the full name is rebuilt before the
 * base change handling runs, so the composed name stays in step with its parts.
 */
using System;
using System.ComponentModel;
using MobileCrm.Data;
using IReference = MobileCrm.Data.IReference;
using MobileCrm.Model;

namespace MobileCrm.Model
{
	public class Lead : DynamicEntity
	{
		#region Dynamic properties

		public string Address1_City
		{
			get { return (string)this["address1_city"]; }
			set { this["address1_city"] = value; }
		}

		public string Address1_Country
		{
			get { return (string)this["address1_country"]; }
			set { this["address1_country"] = value; }
		}

		/// <summary>
		/// The cast unboxes, so the stored value must be a boxed double or null. A boxed float or
		/// decimal under this key throws InvalidCastException instead of converting.
		/// </summary>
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

		public string CompanyName
		{
			get { return (string)this["companyname"]; }
			set { this["companyname"] = value; }
		}

		public DateTime? CreatedOn
		{
			get { return (DateTime?)this["createdon"]; }
			set { this["createdon"] = value; }
		}

		/// <summary>
		/// Reference attributes hold IReference objects. The getter returns the reference the
		/// indexer holds, or null.
		/// </summary>
		public IReference CustomerId
		{
			get { return (IReference)this["customerid"]; }
			set { this["customerid"] = value; }
		}

		public string EMailAddress1
		{
			get { return (string)this["emailaddress1"]; }
			set { this["emailaddress1"] = value; }
		}

		public Decimal? EstimatedAmount
		{
			get { return (Decimal?)this["estimatedamount"]; }
			set { this["estimatedamount"] = value; }
		}

		public DateTime? EstimatedCloseDate
		{
			get { return (DateTime?)this["estimatedclosedate"]; }
			set { this["estimatedclosedate"] = value; }
		}

		public string FirstName
		{
			get { return (string)this["firstname"]; }
			set { this["firstname"] = value; }
		}

		public string FullName
		{
			get { return (string)this["fullname"]; }
			set { this["fullname"] = value; }
		}

		public string LastName
		{
			get { return (string)this["lastname"]; }
			set { this["lastname"] = value; }
		}

		/// <summary>
		/// Non-nullable value types are unboxed directly, so reading LeadId throws
		/// NullReferenceException when the stored value is null. The enum properties
		/// LeadQualityCode, LeadSourceCode and StatusCode behave the same way.
		/// </summary>
		public Guid LeadId
		{
			get { return (Guid)this["leadid"]; }
			set { this["leadid"] = value; }
		}

		public LeadQuality LeadQualityCode
		{
			get { return (LeadQuality)this["leadqualitycode"]; }
			set { this["leadqualitycode"] = value; }
		}

		public LeadSource LeadSourceCode
		{
			get { return (LeadSource)this["leadsourcecode"]; }
			set { this["leadsourcecode"] = value; }
		}

		public string MobilePhone
		{
			get { return (string)this["mobilephone"]; }
			set { this["mobilephone"] = value; }
		}

		public DateTime? ModifiedOn
		{
			get { return (DateTime?)this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}

		public IReference OwnerId
		{
			get { return (IReference)this["ownerid"]; }
			set { this["ownerid"] = value; }
		}

		public LeadStatus StatusCode
		{
			get { return (LeadStatus)this["statuscode"]; }
			set { this["statuscode"] = value; }
		}

		public string Subject
		{
			get { return (string)this["subject"]; }
			set { this["subject"] = value; }
		}

		public string Telephone1
		{
			get { return (string)this["telephone1"]; }
			set { this["telephone1"] = value; }
		}
		#endregion

		/// <summary>
		/// Runs for every attribute change, but only the three name parts trigger recomputation.
		/// middlename has no typed property here, so it reaches this path only through the string
		/// indexer.
		/// </summary>
		protected override void OnDynamicPropertyChanged(string propertyName)
		{
			if (propertyName == "lastname" || propertyName == "firstname" || propertyName == "middlename")
			{
				// Metadata.MakeFullName builds the name from the parts currently stored on this
				// entity, including the one just changed.
				string fullName = Metadata.MakeFullName(this);

				// The result is written to whichever field the entity metadata names as primary,
				// using TrySetValue. The recomputed name is therefore in place before
				// base.OnDynamicPropertyChanged reports the original name-part change.
				TrySetValue(Meta.PrimaryFieldName, fullName);
			}

			base.OnDynamicPropertyChanged(propertyName);
		}

		/// <summary>
		/// Constructor for dynamic object. Should never be used for other purpouses.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public Lead()
			: base("lead")
		{
		}
	}
}
