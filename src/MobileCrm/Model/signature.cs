/*
 * Wraps the signature record as a dynamic entity and gathers static lookups for signature types,
 * attribute types and mappings, each built as a Fetch and run through DynamicRepository. IsChecked
 * ties them together: it resolves the record's signature type by id and asks SignatureUtils
 * whether the linked appointment holds a valid signature of that type's name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Util;

namespace MobileCrm.Model
{
	public class signature : DynamicEntity
	{
		/// <summary>
		/// Returns a check mark when the record is loaded, has both an appointment and a signature
		/// type, and SignatureUtils reports a valid signature; otherwise it returns an empty
		/// string. IsLoaded is tested first, so an unloaded record triggers no fetch, while each
		/// read on a loaded record runs a signature type query.
		/// </summary>
		public string IsChecked
		{
			get
			{
				if (appointmentid != null && signaturetypeid != null)
				{
					if (!IsLoaded || !SignatureUtils.HasValidSignature(appointmentid.Id, GetSignatureType(signaturetypeid.Id).name))
						return string.Empty;
					return "✓";
				}
				return string.Empty;
			}
		}

		/// <summary>
		/// Only mappings that have both an attribute type and a signature type set are returned.
		/// </summary>
		public static IEnumerable<signaturemapping> GetSignatureMappings()
		{
			var typeFetch = new Fetch("signaturemapping");
			typeFetch.Entity.AddAttributes(); //Sync all specified fields for the current dataset
			typeFetch.Entity.Filter.Where("signatureattributetypeid", "not-null", null);
			typeFetch.Entity.Filter.Where("signaturetypeid", "not-null", null);
			return DynamicRepository.ExecuteFetch<signaturemapping>(typeFetch, false);
		}

		public static IEnumerable<signaturetype> GetSignatureTypes()
		{
			var typeFetch = new Fetch("signaturetype");
			typeFetch.Entity.AddAttributes(); //Sync all specified fields for the current dataset
			return DynamicRepository.ExecuteFetch<signaturetype>(typeFetch, false);
		}

		public static IEnumerable<signatureattributetype> GetSignatureAttributeTypes()
		{
			var typeFetch = new Fetch("signatureattributetype");
			typeFetch.Entity.AddAttributes(); //Sync all specified fields for the current dataset
			return DynamicRepository.ExecuteFetch<signatureattributetype>(typeFetch, false);
		}

		/// <summary>
		/// These single-record lookups return null when nothing matches, and the first row in
		/// repository order when several rows match.
		/// </summary>
		public static signaturetype GetSignatureType(Guid id)
		{
			var fetch = new Fetch("signaturetype");
			fetch.Entity.AddAttributes(); //Sync all specified fields for the current dataset
			fetch.Entity.Filter.Where("id", id);
			return DynamicRepository.ExecuteFetch<signaturetype>(fetch, false).FirstOrDefault();
		}

		public static signaturetype GetSignatureTypeByName(string name)
		{
			var fetch = new Fetch("signaturetype");
			fetch.Entity.AddAttributes(); //Sync all specified fields for the current dataset
			fetch.Entity.Filter.Where("name", name);
			return DynamicRepository.ExecuteFetch<signaturetype>(fetch, false).FirstOrDefault();
		}

		public static signatureattributetype GetSignatureAttributeTypeByName(string name)
		{
			var fetch = new Fetch("signatureattributetype");
			fetch.Entity.AddAttributes(); //Sync all specified fields for the current dataset
			fetch.Entity.Filter.Where("name", name);
			return DynamicRepository.ExecuteFetch<signatureattributetype>(fetch, false).FirstOrDefault();
		}

		public static signatureattributetype GetSignatureAttributeTypeById(Guid typeId)
		{
			var fetch = new Fetch("signatureattributetype");
			fetch.Entity.AddAttributes(); //Sync all specified fields for the current dataset
			fetch.Entity.Filter.Where("id", typeId);
			return DynamicRepository.ExecuteFetch<signatureattributetype>(fetch, false).FirstOrDefault();
		}


		/// <summary>
		/// Hidden from editor completion; passes the logical name to the base.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public signature()
			: base("signature")
		{
		}

		public IReference appointmentid { get { return (IReference)this["appointmentid"]; } set { this["appointmentid"] = value; } }
		public IReference createdby { get { return (IReference)this["createdby"]; } set { this["createdby"] = value; } }
		public DateTime? createdon { get { return (DateTime? )this["createdon"]; } set { this["createdon"] = value; } }
		public string gpsignatureid { get { return (string)this["gpsignatureid"]; } set { this["gpsignatureid"] = value; } }
		/// <summary>
		/// id unboxes to Guid, so reading it throws when the attribute holds null.
		/// </summary>
		public Guid id { get { return (Guid)this["id"]; } set { this["id"] = value; } }
		public IReference modifiedby { get { return (IReference)this["modifiedby"]; } set { this["modifiedby"] = value; } }
		public DateTime? modifiedon { get { return (DateTime? )this["modifiedon"]; } set { this["modifiedon"] = value; } }
		public string name { get { return (string)this["name"]; } set { this["name"] = value; } }
		public string signaturefile { get { return (string)this["signaturefile"]; } set { this["signaturefile"] = value; } }
		public IReference signaturetypeid { get { return (IReference)this["signaturetypeid"]; } set { this["signaturetypeid"] = value; } }
	}
}
