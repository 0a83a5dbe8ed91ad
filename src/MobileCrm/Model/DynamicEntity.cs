/*
 * Defines three typed entities over DynamicEntity: a sales literature item, an account and an
 * annotation. Each passes its logical entity name to the base constructor, and each property reads
 * or writes a lowercase string-keyed slot through the indexer. Each class overrides
 * OnDynamicPropertyChanged to keep dependent fields in step when a key field changes, then calls
 * the base so the inherited handling still runs after those updates. Getters cast the stored
 * object directly, so a slot holding the wrong type, or null for a non-nullable type, throws on
 * read.
 */
using System;
using System.ComponentModel;
using MobileCrm.Data;

namespace MobileCrm.Model
{
    /// <summary>
    /// Has no typed properties of its own; all access goes through the inherited string-keyed
    /// indexer with the "salesliteratureitem" entity name.
    /// </summary>
    public class SalesLiteratureItem : DynamicEntity
    {
        protected override void OnDynamicPropertyChanged(string propertyName)
        {
            if (propertyName == "documentbody")
            {
                // Only a null body resets filesize to 0 and clears filename and mimetype. Setting
                // a non-null body leaves those three fields as they were, so callers must set them
                // alongside the new content.
                if (this["documentbody"] == null)
                {
                    TrySetValue("filesize", 0);
                    TrySetValue("filename", null);
                    TrySetValue("mimetype", null);
                }
            }
            // Runs after the dependent fields are updated, so the base handling sees the entity
            // already in its adjusted state.
            base.OnDynamicPropertyChanged(propertyName);
        }

        public SalesLiteratureItem()
            : base("salesliteratureitem")
        {
        }
    }
    /// <summary>
    /// Typed view over the "account" entity. Its one rule ties the default price level to the
    /// transaction currency.
    /// </summary>
    public class Account : DynamicEntity
    {
        protected override void OnDynamicPropertyChanged(string propertyName)
        {
            if (propertyName == "transactioncurrencyid")
            {
                // Any change to transactioncurrencyid clears defaultpricelevelid, including
                // setting the currency to null or to another currency. A price level must
                // therefore be assigned after the currency, or it is wiped.
                TrySetValue("defaultpricelevelid", null);
            }
            base.OnDynamicPropertyChanged(propertyName);
        }
        /// <summary>
        /// Hidden from editor completion only. The constructor stays public and callable.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Account()
            : base("account")
        {
        }

        public Guid AccountId
        {
            // Unboxing to Guid throws NullReferenceException when the slot holds null, for example
            // on an account whose id has not been set yet.
            get { return (Guid)this["accountid"]; }
            set { this["accountid"] = value; }
        }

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
        /// Nullable casts like this return null for an empty slot instead of throwing, unlike the
        /// Guid and enum properties.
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

        public DateTime? CreatedOn
        {
            get { return (DateTime?)this["createdon"]; }
            set { this["createdon"] = value; }
        }

        public IReference DefaultPriceLevelId
        {
            get { return (IReference)this["defaultpricelevelid"]; }
            set { this["defaultpricelevelid"] = value; }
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

        public DateTime? ModifiedOn
        {
            get { return (DateTime?)this["modifiedon"]; }
            set { this["modifiedon"] = value; }
        }

        public string Name
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        public IReference OwnerId
        {
            get { return (IReference)this["ownerid"]; }
            set { this["ownerid"] = value; }
        }

        public AccountStatus StatusCode
        {
            // The stored value is read as an int and then converted, so a slot holding 1 yields
            // (AccountStatus)1. A null slot throws on read.
            get { return (AccountStatus)(int)this["statuscode"]; }
            set { this["statuscode"] = value; }
        }

        public string Telephone1
        {
            get { return (string)this["telephone1"]; }
            set { this["telephone1"] = value; }
        }

        public IReference TransactionCurrencyId
        {
            get { return (IReference)this["transactioncurrencyid"]; }
            set { this["transactioncurrencyid"] = value; }
        }

        public string WebSiteURL
        {
            get { return (string)this["websiteurl"]; }
            set { this["websiteurl"] = value; }
        }
    }
    /// <summary>
    /// Typed view over "annotation". The change hook derives objecttypecode from objectid and keeps
    /// the document fields consistent with documentbody.
    /// </summary>
    public class Annotation : DynamicEntity
    {
        protected override void OnDynamicPropertyChanged(string propertyName)
        {
            if (propertyName == "objectid")
            {
                // The type code follows the reference: a reference whose EntityName is "account"
                // stores "account", and clearing objectid stores null.
                var objectId = ObjectId;
                var entityName = objectId != null ? objectId.EntityName : null;
                TrySetValue("objecttypecode", entityName);
            }
            else if (propertyName == "documentbody")
            {
                // A null body resets size to 0, clears name and MIME type, and marks the note as
                // not a document. Any non-null body, including an empty string, sets IsDocument to
                // true.
                if (DocumentBody == null)
                {
                    FileSize = 0;
                    FileName = null;
                    MimeType = null;
                    IsDocument = false;
                }
                else
                    IsDocument = true;
            }
            base.OnDynamicPropertyChanged(propertyName);
        }
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Annotation()
            : base("annotation")
        {
        }

        public Guid AnnotationId
        {
            get { return (Guid)this["annotationid"]; }
            set { this["annotationid"] = value; }
        }

        public DateTime? CreatedOn
        {
            get { return (DateTime?)this["createdon"]; }
            set { this["createdon"] = value; }
        }

        public string DocumentBody
        {
            get { return (string)this["documentbody"]; }
            set { this["documentbody"] = value; }
        }

        public string FileName
        {
            get { return (string)this["filename"]; }
            set { this["filename"] = value; }
        }

        public int? FileSize
        {
            get { return (int?)this["filesize"]; }
            set { this["filesize"] = value; }
        }

        public bool IsDocument
        {
            // Throws if isdocument has never been set. Assigning documentbody sets it either way.
            get { return (bool)this["isdocument"]; }
            set { this["isdocument"] = value; }
        }

        public string MimeType
        {
            get { return (string)this["mimetype"]; }
            set { this["mimetype"] = value; }
        }

        public DateTime? ModifiedOn
        {
            get { return (DateTime?)this["modifiedon"]; }
            set { this["modifiedon"] = value; }
        }

        public string NoteText
        {
            get { return (string)this["notetext"]; }
            set { this["notetext"] = value; }
        }

        public IReference ObjectId
        {
            get { return (IReference)this["objectid"]; }
            set { this["objectid"] = value; }
        }

        public string ObjectTypeCode
        {
            get { return (string)this["objecttypecode"]; }
            set { this["objecttypecode"] = value; }
        }

        public IReference OwnerId
        {
            get { return (IReference)this["ownerid"]; }
            set { this["ownerid"] = value; }
        }

        public string Subject
        {
            get { return (string)this["subject"]; }
            set { this["subject"] = value; }
        }
    }
}
