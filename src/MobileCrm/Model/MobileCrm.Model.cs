/*
 * Typed wrappers over a dictionary-style entity. Each class passes a fixed entity name to the
 * DynamicEntity base constructor. Its properties read from the base indexer under a string key and
 * cast the result, and write back under the same key. No class declares fields of its own, so all
 * state lives in the base entity's attribute storage, and a getter works only when the stored
 * object's runtime type matches its cast. Reference attributes are typed as IReference, timestamps
 * as nullable DateTime and record keys as Guid. Three classes also expose their entity name as a
 * constant equal to their constructor argument.
 */
using System;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	/// <summary>
	/// Wraps the "servicecallhistory" entity. Links to other records are IReference properties,
	/// free text is string, and dates are nullable DateTime. Like every class here, it adds no
	/// behaviour beyond keyed casts.
	/// </summary>
	public class servicecallhistory : MobileCrm.Data.DynamicEntity
	{
		/// <summary>
		/// Holds the same literal the constructor passes to the base, so code can name this entity
		/// without constructing one. The two literals must stay identical, or lookups by constant
		/// and instances would disagree. The new modifier hides any EntityName inherited from
		/// DynamicEntity.
		/// </summary>
		public new const string EntityName = "servicecallhistory";
		/// <summary>
		/// EditorBrowsableState.Never only hides this constructor from completion lists in other
		/// assemblies; it stays public and callable. The base call is what binds the instance to
		/// the "servicecallhistory" entity name.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public servicecallhistory() : base("servicecallhistory") {}
		public MobileCrm.Data.IReference callresolutionid
		{
			// The cast to IReference is a reference conversion. A null stored value comes back as
			// null, while a stored object of any other type throws InvalidCastException.
			get { return (MobileCrm.Data.IReference) this["callresolutionid"]; }
			// The setter hands the value straight to the base indexer and does no checking of its
			// own; a null reference is passed through as null.
			set { this["callresolutionid"] = value; }
		}
		public MobileCrm.Data.IReference calltypeid
		{
			get { return (MobileCrm.Data.IReference) this["calltypeid"]; }
			set { this["calltypeid"] = value; }
		}
		public System.DateTime? completiondate
		{
			// The cast to DateTime? yields null when the stored value is null. It unboxes a stored
			// DateTime, but throws InvalidCastException for any other type, such as a string date.
			get { return (System.DateTime?) this["completiondate"]; }
			// Assigning a DateTime? boxes it. A null nullable becomes a null reference, and a set
			// one becomes a plain boxed DateTime. The getter's cast accepts both forms.
			set { this["completiondate"] = value; }
		}
		public MobileCrm.Data.IReference contractid
		{
			get { return (MobileCrm.Data.IReference) this["contractid"]; }
			set { this["contractid"] = value; }
		}
		public MobileCrm.Data.IReference createdby
		{
			get { return (MobileCrm.Data.IReference) this["createdby"]; }
			set { this["createdby"] = value; }
		}
		public System.DateTime? createdon
		{
			get { return (System.DateTime?) this["createdon"]; }
			set { this["createdon"] = value; }
		}
		public System.DateTime? dateofcall
		{
			get { return (System.DateTime?) this["dateofcall"]; }
			set { this["dateofcall"] = value; }
		}
		public string description
		{
			// Casting to string returns null for a stored null and throws InvalidCastException for
			// a non-string value. No ToString conversion is attempted.
			get { return (string) this["description"]; }
			set { this["description"] = value; }
		}
		public string descriptionnote
		{
			get { return (string) this["descriptionnote"]; }
			set { this["descriptionnote"] = value; }
		}
		public MobileCrm.Data.IReference employeeid
		{
			get { return (MobileCrm.Data.IReference) this["employeeid"]; }
			set { this["employeeid"] = value; }
		}
		public MobileCrm.Data.IReference equipmentid
		{
			get { return (MobileCrm.Data.IReference) this["equipmentid"]; }
			set { this["equipmentid"] = value; }
		}
		public string gpservicecallid
		{
			get { return (string) this["gpservicecallid"]; }
			set { this["gpservicecallid"] = value; }
		}
		/// <summary>
		/// The record key is read under "id" in this class and in every class below except
		/// systemuser_role.
		/// </summary>
		public Guid id
		{
			// Guid is a non-nullable value type, so unboxing a null stored value throws
			// NullReferenceException rather than returning a default. Reading id on an entity
			// whose id was never stored fails here.
			get { return (Guid) this["id"]; }
			set { this["id"] = value; }
		}
		public MobileCrm.Data.IReference locationid
		{
			get { return (MobileCrm.Data.IReference) this["locationid"]; }
			set { this["locationid"] = value; }
		}
		public MobileCrm.Data.IReference modifiedby
		{
			get { return (MobileCrm.Data.IReference) this["modifiedby"]; }
			set { this["modifiedby"] = value; }
		}
		public System.DateTime? modifiedon
		{
			get { return (System.DateTime?) this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}
		public string name
		{
			get { return (string) this["name"]; }
			set { this["name"] = value; }
		}
		public MobileCrm.Data.IReference problemtypeid
		{
			get { return (MobileCrm.Data.IReference) this["problemtypeid"]; }
			set { this["problemtypeid"] = value; }
		}
		public string resolutionnote
		{
			get { return (string) this["resolutionnote"]; }
			set { this["resolutionnote"] = value; }
		}
		/// <summary>
		/// Typed as IReference, unlike gpservicecallid above, which is a plain string. The two keys
		/// are independent, and setting one does not touch the other.
		/// </summary>
		public MobileCrm.Data.IReference servicecallid
		{
			get { return (MobileCrm.Data.IReference) this["servicecallid"]; }
			set { this["servicecallid"] = value; }
		}
	}
	/// <summary>
	/// Wraps the "setupoption" entity. It declares no EntityName constant, so code that needs this
	/// entity name has to repeat the literal passed to the base constructor.
	/// </summary>
	public class setupoption : MobileCrm.Data.DynamicEntity
	{
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public setupoption() : base("setupoption") {}
		public MobileCrm.Data.IReference createdby
		{
			get { return (MobileCrm.Data.IReference) this["createdby"]; }
			set { this["createdby"] = value; }
		}
		public System.DateTime? createdon
		{
			get { return (System.DateTime?) this["createdon"]; }
			set { this["createdon"] = value; }
		}
		public Guid id
		{
			get { return (Guid) this["id"]; }
			set { this["id"] = value; }
		}
		public MobileCrm.Data.IReference modifiedby
		{
			get { return (MobileCrm.Data.IReference) this["modifiedby"]; }
			set { this["modifiedby"] = value; }
		}
		public System.DateTime? modifiedon
		{
			get { return (System.DateTime?) this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}
		public string name
		{
			get { return (string) this["name"]; }
			set { this["name"] = value; }
		}
		/// <summary>
		/// The getter does no parsing. A value stored as a number or flag throws
		/// InvalidCastException here, so typed interpretation of the option is left to callers
		/// working on the returned string.
		/// </summary>
		public string optionvalue
		{
			get { return (string) this["optionvalue"]; }
			set { this["optionvalue"] = value; }
		}
	}
	/// <summary>
	/// Wraps the "signatureattribute" entity. It links to a signature and to a signature attribute
	/// type through two IReference properties, and carries its own string value.
	/// </summary>
	public class signatureattribute : MobileCrm.Data.DynamicEntity
	{
		/// <summary>
		/// EditorBrowsableAttribute is the same attribute as EditorBrowsable in the classes above,
		/// because the Attribute suffix is optional in C#. Both spellings hide the constructor the
		/// same way.
		/// </summary>
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public signatureattribute() : base("signatureattribute") {}
		public MobileCrm.Data.IReference createdby
		{
			get { return (MobileCrm.Data.IReference) this["createdby"]; }
			set { this["createdby"] = value; }
		}
		public System.DateTime? createdon
		{
			get { return (System.DateTime?) this["createdon"]; }
			set { this["createdon"] = value; }
		}
		public string gpsignatureattributeid
		{
			get { return (string) this["gpsignatureattributeid"]; }
			set { this["gpsignatureattributeid"] = value; }
		}
		public Guid id
		{
			get { return (Guid) this["id"]; }
			set { this["id"] = value; }
		}
		public MobileCrm.Data.IReference modifiedby
		{
			get { return (MobileCrm.Data.IReference) this["modifiedby"]; }
			set { this["modifiedby"] = value; }
		}
		public System.DateTime? modifiedon
		{
			get { return (System.DateTime?) this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}
		public string name
		{
			get { return (string) this["name"]; }
			set { this["name"] = value; }
		}
		/// <summary>
		/// Uses the key "signatureattributetypeid", the same string signaturemapping uses for its
		/// reference of the same name.
		/// </summary>
		public MobileCrm.Data.IReference signatureattributetypeid
		{
			get { return (MobileCrm.Data.IReference) this["signatureattributetypeid"]; }
			set { this["signatureattributetypeid"] = value; }
		}
		public MobileCrm.Data.IReference signatureid
		{
			get { return (MobileCrm.Data.IReference) this["signatureid"]; }
			set { this["signatureid"] = value; }
		}
		public string value
		{
			// A property named value needs no escaping in the getter, since value is only a
			// contextual keyword inside setters.
			get { return (string) this["value"]; }
			// Inside this setter, the keyword value is the incoming argument, not the property. So
			// this line stores the assigned string under the key "value" and does not read the
			// property back or recurse.
			set { this["value"] = value; }
		}
	}
	/// <summary>
	/// Wraps the "signatureattributetype" entity. It has only the common audit fields, a name, an
	/// id and one string identifier, with no references of its own to other entities.
	/// </summary>
	public class signatureattributetype : MobileCrm.Data.DynamicEntity
	{
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public signatureattributetype() : base("signatureattributetype") {}
		public MobileCrm.Data.IReference createdby
		{
			get { return (MobileCrm.Data.IReference) this["createdby"]; }
			set { this["createdby"] = value; }
		}
		public System.DateTime? createdon
		{
			get { return (System.DateTime?) this["createdon"]; }
			set { this["createdon"] = value; }
		}
		public string gpsignatureattributetypeid
		{
			get { return (string) this["gpsignatureattributetypeid"]; }
			set { this["gpsignatureattributetypeid"] = value; }
		}
		public Guid id
		{
			get { return (Guid) this["id"]; }
			set { this["id"] = value; }
		}
		public MobileCrm.Data.IReference modifiedby
		{
			get { return (MobileCrm.Data.IReference) this["modifiedby"]; }
			set { this["modifiedby"] = value; }
		}
		public System.DateTime? modifiedon
		{
			get { return (System.DateTime?) this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}
		public string name
		{
			get { return (string) this["name"]; }
			set { this["name"] = value; }
		}
	}
	/// <summary>
	/// Wraps the "signaturemapping" entity, which pairs a signature type with a signature attribute
	/// type through two IReference properties. It has no value field.
	/// </summary>
	public class signaturemapping : MobileCrm.Data.DynamicEntity
	{
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public signaturemapping() : base("signaturemapping") {}
		public MobileCrm.Data.IReference createdby
		{
			get { return (MobileCrm.Data.IReference) this["createdby"]; }
			set { this["createdby"] = value; }
		}
		public System.DateTime? createdon
		{
			get { return (System.DateTime?) this["createdon"]; }
			set { this["createdon"] = value; }
		}
		public string gpsignaturemappingid
		{
			get { return (string) this["gpsignaturemappingid"]; }
			set { this["gpsignaturemappingid"] = value; }
		}
		public Guid id
		{
			get { return (Guid) this["id"]; }
			set { this["id"] = value; }
		}
		public MobileCrm.Data.IReference modifiedby
		{
			get { return (MobileCrm.Data.IReference) this["modifiedby"]; }
			set { this["modifiedby"] = value; }
		}
		public System.DateTime? modifiedon
		{
			get { return (System.DateTime?) this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}
		public string name
		{
			get { return (string) this["name"]; }
			set { this["name"] = value; }
		}
		public MobileCrm.Data.IReference signatureattributetypeid
		{
			get { return (MobileCrm.Data.IReference) this["signatureattributetypeid"]; }
			set { this["signatureattributetypeid"] = value; }
		}
		public MobileCrm.Data.IReference signaturetypeid
		{
			get { return (MobileCrm.Data.IReference) this["signaturetypeid"]; }
			set { this["signaturetypeid"] = value; }
		}
	}
	/// <summary>
	/// Wraps the "signaturetype" entity. Its members mirror signatureattributetype, with a
	/// different string identifier key.
	/// </summary>
	public class signaturetype : MobileCrm.Data.DynamicEntity
	{
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public signaturetype() : base("signaturetype") {}
		public MobileCrm.Data.IReference createdby
		{
			get { return (MobileCrm.Data.IReference) this["createdby"]; }
			set { this["createdby"] = value; }
		}
		public System.DateTime? createdon
		{
			get { return (System.DateTime?) this["createdon"]; }
			set { this["createdon"] = value; }
		}
		public string gpsignaturetypeid
		{
			get { return (string) this["gpsignaturetypeid"]; }
			set { this["gpsignaturetypeid"] = value; }
		}
		public Guid id
		{
			get { return (Guid) this["id"]; }
			set { this["id"] = value; }
		}
		public MobileCrm.Data.IReference modifiedby
		{
			get { return (MobileCrm.Data.IReference) this["modifiedby"]; }
			set { this["modifiedby"] = value; }
		}
		public System.DateTime? modifiedon
		{
			get { return (System.DateTime?) this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}
		public string name
		{
			get { return (string) this["name"]; }
			set { this["name"] = value; }
		}
	}
	/// <summary>
	/// Wraps the "sublocation" entity. It holds a locationid reference alongside separate string
	/// fields for customer and location numbers. These are read and written under distinct keys,
	/// and nothing here keeps them consistent with each other.
	/// </summary>
	public class sublocation : MobileCrm.Data.DynamicEntity
	{
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public sublocation() : base("sublocation") {}
		/// <summary>
		/// A plain string. Any barcode format checks would have to happen outside this accessor,
		/// which stores whatever string it is given.
		/// </summary>
		public string barcode
		{
			get { return (string) this["barcode"]; }
			set { this["barcode"] = value; }
		}
		public MobileCrm.Data.IReference createdby
		{
			get { return (MobileCrm.Data.IReference) this["createdby"]; }
			set { this["createdby"] = value; }
		}
		public System.DateTime? createdon
		{
			get { return (System.DateTime?) this["createdon"]; }
			set { this["createdon"] = value; }
		}
		public string description
		{
			get { return (string) this["description"]; }
			set { this["description"] = value; }
		}
		public string gpcustomernumber
		{
			get { return (string) this["gpcustomernumber"]; }
			set { this["gpcustomernumber"] = value; }
		}
		public string gplocationnumber
		{
			get { return (string) this["gplocationnumber"]; }
			set { this["gplocationnumber"] = value; }
		}
		public string gpsublocationid
		{
			get { return (string) this["gpsublocationid"]; }
			set { this["gpsublocationid"] = value; }
		}
		public Guid id
		{
			get { return (Guid) this["id"]; }
			set { this["id"] = value; }
		}
		public MobileCrm.Data.IReference locationid
		{
			get { return (MobileCrm.Data.IReference) this["locationid"]; }
			set { this["locationid"] = value; }
		}
		public MobileCrm.Data.IReference modifiedby
		{
			get { return (MobileCrm.Data.IReference) this["modifiedby"]; }
			set { this["modifiedby"] = value; }
		}
		public System.DateTime? modifiedon
		{
			get { return (System.DateTime?) this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}
		public string name
		{
			get { return (string) this["name"]; }
			set { this["name"] = value; }
		}
	}
	/// <summary>
	/// Wraps the "subtask" entity. It mixes IReference links to a task, task status and equipment
	/// with string and integer identifier fields read under their own keys.
	/// </summary>
	public class subtask : MobileCrm.Data.DynamicEntity
	{
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public subtask() : base("subtask") {}
		public System.DateTime? completiondate
		{
			get { return (System.DateTime?) this["completiondate"]; }
			set { this["completiondate"] = value; }
		}
		public MobileCrm.Data.IReference createdby
		{
			get { return (MobileCrm.Data.IReference) this["createdby"]; }
			set { this["createdby"] = value; }
		}
		public System.DateTime? createdon
		{
			get { return (System.DateTime?) this["createdon"]; }
			set { this["createdon"] = value; }
		}
		public string description
		{
			get { return (string) this["description"]; }
			set { this["description"] = value; }
		}
		public MobileCrm.Data.IReference equipmentid
		{
			get { return (MobileCrm.Data.IReference) this["equipmentid"]; }
			set { this["equipmentid"] = value; }
		}
		/// <summary>
		/// A decimal number of hours that may be absent.
		/// </summary>
		public decimal? estimatehours
		{
			// Unboxing to decimal? succeeds only for a stored null or a boxed decimal. For
			// example, 2.5 stored as a double throws InvalidCastException instead of converting,
			// so writers must store decimals.
			get { return (decimal?) this["estimatehours"]; }
			set { this["estimatehours"] = value; }
		}
		public string gpequipmentid
		{
			get { return (string) this["gpequipmentid"]; }
			set { this["gpequipmentid"] = value; }
		}
		public string gpservicecallid
		{
			get { return (string) this["gpservicecallid"]; }
			set { this["gpservicecallid"] = value; }
		}
		public string gpsublocationid
		{
			get { return (string) this["gpsublocationid"]; }
			set { this["gpsublocationid"] = value; }
		}
		public string gpsubtaskcode
		{
			get { return (string) this["gpsubtaskcode"]; }
			set { this["gpsubtaskcode"] = value; }
		}
		public int? gpsubtasklinenumber
		{
			// Unboxing to int? needs a boxed int or null. A stored int 3 reads as 3, while a
			// stored long 3 or short 3 throws InvalidCastException.
			get { return (int?) this["gpsubtasklinenumber"]; }
			set { this["gpsubtasklinenumber"] = value; }
		}
		public string gptaskcode
		{
			get { return (string) this["gptaskcode"]; }
			set { this["gptaskcode"] = value; }
		}
		public int? gptasklinenumber
		{
			// Same exact-type rule as gpsubtasklinenumber: only a boxed int or null can be read
			// back through this cast.
			get { return (int?) this["gptasklinenumber"]; }
			set { this["gptasklinenumber"] = value; }
		}
		public string gptasklistid
		{
			get { return (string) this["gptasklistid"]; }
			set { this["gptasklistid"] = value; }
		}
		public Guid id
		{
			get { return (Guid) this["id"]; }
			set { this["id"] = value; }
		}
		public MobileCrm.Data.IReference modifiedby
		{
			get { return (MobileCrm.Data.IReference) this["modifiedby"]; }
			set { this["modifiedby"] = value; }
		}
		public System.DateTime? modifiedon
		{
			get { return (System.DateTime?) this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}
		public string name
		{
			get { return (string) this["name"]; }
			set { this["name"] = value; }
		}
		/// <summary>
		/// A reference to the parent task record, stored under "taskid"; the string task codes
		/// above are separate keys.
		/// </summary>
		public MobileCrm.Data.IReference taskid
		{
			get { return (MobileCrm.Data.IReference) this["taskid"]; }
			set { this["taskid"] = value; }
		}
		public MobileCrm.Data.IReference taskstatusid
		{
			get { return (MobileCrm.Data.IReference) this["taskstatusid"]; }
			set { this["taskstatusid"] = value; }
		}
	}
	/// <summary>
	/// Wraps the "systemuser" entity and, like servicecallhistory, exposes its entity name as a
	/// constant.
	/// </summary>
	public class systemuser : MobileCrm.Data.DynamicEntity
	{
		/// <summary>
		/// Must equal the literal passed to the base constructor below, since callers can use
		/// either one to identify the same entity.
		/// </summary>
		public new const string EntityName = "systemuser";
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public systemuser() : base("systemuser") {}
		public MobileCrm.Data.IReference createdby
		{
			get { return (MobileCrm.Data.IReference) this["createdby"]; }
			set { this["createdby"] = value; }
		}
		public System.DateTime? createdon
		{
			get { return (System.DateTime?) this["createdon"]; }
			set { this["createdon"] = value; }
		}
		/// <summary>
		/// The first and last names and the name property use three separate keys. Setting
		/// firstname or lastname does not update name here.
		/// </summary>
		public string firstname
		{
			get { return (string) this["firstname"]; }
			set { this["firstname"] = value; }
		}
		public string gpemployeeid
		{
			get { return (string) this["gpemployeeid"]; }
			set { this["gpemployeeid"] = value; }
		}
		public string gptechnicianid
		{
			get { return (string) this["gptechnicianid"]; }
			set { this["gptechnicianid"] = value; }
		}
		public Guid id
		{
			get { return (Guid) this["id"]; }
			set { this["id"] = value; }
		}
		/// <summary>
		/// Stored and returned as a raw string, with no format checking in this accessor.
		/// </summary>
		public string internalemailaddress
		{
			get { return (string) this["internalemailaddress"]; }
			set { this["internalemailaddress"] = value; }
		}
		public string lastname
		{
			get { return (string) this["lastname"]; }
			set { this["lastname"] = value; }
		}
		public MobileCrm.Data.IReference modifiedby
		{
			get { return (MobileCrm.Data.IReference) this["modifiedby"]; }
			set { this["modifiedby"] = value; }
		}
		public System.DateTime? modifiedon
		{
			get { return (System.DateTime?) this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}
		public string name
		{
			get { return (string) this["name"]; }
			set { this["name"] = value; }
		}
	}
	/// <summary>
	/// Wraps the "systemuser_role" entity. It is the only class here with neither an id nor audit
	/// properties: it carries exactly two IReference properties, one to a role and one to a system
	/// user.
	/// </summary>
	public class systemuser_role : MobileCrm.Data.DynamicEntity
	{
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public systemuser_role() : base("systemuser_role") {}
		public MobileCrm.Data.IReference roleid
		{
			get { return (MobileCrm.Data.IReference) this["roleid"]; }
			set { this["roleid"] = value; }
		}
		public MobileCrm.Data.IReference systemuserid
		{
			get { return (MobileCrm.Data.IReference) this["systemuserid"]; }
			set { this["systemuserid"] = value; }
		}
	}
	/// <summary>
	/// Wraps the "tasklist" entity. Task codes, line numbers and list identifiers are strings and
	/// nullable ints rather than references.
	/// </summary>
	public class tasklist : MobileCrm.Data.DynamicEntity
	{
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public tasklist() : base("tasklist") {}
		public MobileCrm.Data.IReference createdby
		{
			get { return (MobileCrm.Data.IReference) this["createdby"]; }
			set { this["createdby"] = value; }
		}
		public System.DateTime? createdon
		{
			get { return (System.DateTime?) this["createdon"]; }
			set { this["createdon"] = value; }
		}
		public string description
		{
			get { return (string) this["description"]; }
			set { this["description"] = value; }
		}
		public string gptaskcode
		{
			get { return (string) this["gptaskcode"]; }
			set { this["gptaskcode"] = value; }
		}
		/// <summary>
		/// Same exact-type unboxing rule as the other int? properties: a stored value of another
		/// numeric type throws rather than converting.
		/// </summary>
		public int? gptasklinenumber
		{
			get { return (int?) this["gptasklinenumber"]; }
			set { this["gptasklinenumber"] = value; }
		}
		public string gptasklistid
		{
			get { return (string) this["gptasklistid"]; }
			set { this["gptasklistid"] = value; }
		}
		public Guid id
		{
			get { return (Guid) this["id"]; }
			set { this["id"] = value; }
		}
		public MobileCrm.Data.IReference modifiedby
		{
			get { return (MobileCrm.Data.IReference) this["modifiedby"]; }
			set { this["modifiedby"] = value; }
		}
		public System.DateTime? modifiedon
		{
			get { return (System.DateTime?) this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}
		public string name
		{
			get { return (string) this["name"]; }
			set { this["name"] = value; }
		}
		/// <summary>
		/// A string stored as given. This class does not build or parse any hierarchy from it.
		/// </summary>
		public string taskhierarchy
		{
			get { return (string) this["taskhierarchy"]; }
			set { this["taskhierarchy"] = value; }
		}
	}
	/// <summary>
	/// Wraps the "taskmaterial" entity. It has the widest mix of value types in the file: strings,
	/// nullable ints and decimals, a non-nullable bool, an enum status, and several IReference
	/// links.
	/// </summary>
	public class taskmaterial : MobileCrm.Data.DynamicEntity
	{
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public taskmaterial() : base("taskmaterial") {}
		public MobileCrm.Data.IReference createdby
		{
			get { return (MobileCrm.Data.IReference) this["createdby"]; }
			set { this["createdby"] = value; }
		}
		public System.DateTime? createdon
		{
			get { return (System.DateTime?) this["createdon"]; }
			set { this["createdon"] = value; }
		}
		public MobileCrm.Data.IReference equipmentid
		{
			get { return (MobileCrm.Data.IReference) this["equipmentid"]; }
			set { this["equipmentid"] = value; }
		}
		public string gpequipmentid
		{
			get { return (string) this["gpequipmentid"]; }
			set { this["gpequipmentid"] = value; }
		}
		public string gpservicecallid
		{
			get { return (string) this["gpservicecallid"]; }
			set { this["gpservicecallid"] = value; }
		}
		public string gpsublocationid
		{
			get { return (string) this["gpsublocationid"]; }
			set { this["gpsublocationid"] = value; }
		}
		public string gptaskcode
		{
			get { return (string) this["gptaskcode"]; }
			set { this["gptaskcode"] = value; }
		}
		public int? gptasklinenumber
		{
			get { return (int?) this["gptasklinenumber"]; }
			set { this["gptasklinenumber"] = value; }
		}
		public string gptasklistid
		{
			get { return (string) this["gptasklistid"]; }
			set { this["gptasklistid"] = value; }
		}
		public Guid id
		{
			get { return (Guid) this["id"]; }
			set { this["id"] = value; }
		}
		/// <summary>
		/// One of the two non-nullable, non-Guid properties in these classes, alongside StatusCode.
		/// </summary>
		public bool isrequired
		{
			// bool is not nullable, so this unboxing throws NullReferenceException when the stored
			// value is null, and InvalidCastException for a stored int such as 1.
			get { return (bool) this["isrequired"]; }
			set { this["isrequired"] = value; }
		}
		public string itemdescription
		{
			get { return (string) this["itemdescription"]; }
			set { this["itemdescription"] = value; }
		}
		public string itemnumber
		{
			get { return (string) this["itemnumber"]; }
			set { this["itemnumber"] = value; }
		}
		public MobileCrm.Data.IReference modifiedby
		{
			get { return (MobileCrm.Data.IReference) this["modifiedby"]; }
			set { this["modifiedby"] = value; }
		}
		public System.DateTime? modifiedon
		{
			get { return (System.DateTime?) this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}
		public string name
		{
			get { return (string) this["name"]; }
			set { this["name"] = value; }
		}
		/// <summary>
		/// Typed int? rather than bool despite holding a per-item attribute. A stored bool
		/// therefore throws InvalidCastException here, and writers must store an int or null.
		/// </summary>
		public int? noninventory
		{
			get { return (int?) this["noninventory"]; }
			set { this["noninventory"] = value; }
		}
		/// <summary>
		/// A decimal? like estimatehours. A quantity such as 4 must be stored as a boxed decimal,
		/// since a boxed int 4 throws on this unboxing cast.
		/// </summary>
		public decimal? quantity
		{
			get { return (decimal?) this["quantity"]; }
			set { this["quantity"] = value; }
		}
		public int? recordlevel
		{
			get { return (int?) this["recordlevel"]; }
			set { this["recordlevel"] = value; }
		}
		public MobileCrm.Data.IReference servicecallid
		{
			get { return (MobileCrm.Data.IReference) this["servicecallid"]; }
			set { this["servicecallid"] = value; }
		}
		/// <summary>
		/// This is the only property here whose name differs from its key: it reads and writes the
		/// lowercase "statuscode". Code addressing attributes by string must use the key, not the
		/// property name.
		/// </summary>
		public taskmaterialStatus StatusCode
		{
			// The enum type is not nullable, so a null stored value makes this unboxing cast throw
			// NullReferenceException instead of yielding a default status.
			get { return (taskmaterialStatus) this["statuscode"]; }
			// The setter boxes the enum value itself, which the getter's cast reads back.
			set { this["statuscode"] = value; }
		}
		public string taskhierarchy
		{
			get { return (string) this["taskhierarchy"]; }
			set { this["taskhierarchy"] = value; }
		}
		public MobileCrm.Data.IReference taskid
		{
			get { return (MobileCrm.Data.IReference) this["taskid"]; }
			set { this["taskid"] = value; }
		}
		public MobileCrm.Data.IReference unitofmeasureid
		{
			get { return (MobileCrm.Data.IReference) this["unitofmeasureid"]; }
			set { this["unitofmeasureid"] = value; }
		}
	}
	/// <summary>
	/// Wraps the "taskresponselistvalue" entity, the third class with an EntityName constant. It
	/// holds a response string and a sequence number.
	/// </summary>
	public class taskresponselistvalue : MobileCrm.Data.DynamicEntity
	{
		/// <summary>
		/// Must match the base constructor argument below, as with the other EntityName constants.
		/// </summary>
		public new const string EntityName = "taskresponselistvalue";
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public taskresponselistvalue() : base("taskresponselistvalue") {}
		public MobileCrm.Data.IReference createdby
		{
			get { return (MobileCrm.Data.IReference) this["createdby"]; }
			set { this["createdby"] = value; }
		}
		public System.DateTime? createdon
		{
			get { return (System.DateTime?) this["createdon"]; }
			set { this["createdon"] = value; }
		}
		public Guid id
		{
			get { return (Guid) this["id"]; }
			set { this["id"] = value; }
		}
		public MobileCrm.Data.IReference modifiedby
		{
			get { return (MobileCrm.Data.IReference) this["modifiedby"]; }
			set { this["modifiedby"] = value; }
		}
		public System.DateTime? modifiedon
		{
			get { return (System.DateTime?) this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}
		public string name
		{
			get { return (string) this["name"]; }
			set { this["name"] = value; }
		}
		public string responsevalue
		{
			get { return (string) this["responsevalue"]; }
			set { this["responsevalue"] = value; }
		}
		/// <summary>
		/// A nullable sequence number. When it is null, callers ordering values by it need their
		/// own rule for unnumbered entries.
		/// </summary>
		public int? seqnumber
		{
			// Only a boxed int or null unboxes here; a sequence number stored as a long throws
			// InvalidCastException.
			get { return (int?) this["seqnumber"]; }
			set { this["seqnumber"] = value; }
		}
	}
	/// <summary>
	/// Wraps the "tasktrouble" entity. It has the common audit fields, an id, a name and a
	/// description, and no references to other entities.
	/// </summary>
	public class tasktrouble : MobileCrm.Data.DynamicEntity
	{
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public tasktrouble() : base("tasktrouble") {}
		public MobileCrm.Data.IReference createdby
		{
			get { return (MobileCrm.Data.IReference) this["createdby"]; }
			set { this["createdby"] = value; }
		}
		public System.DateTime? createdon
		{
			get { return (System.DateTime?) this["createdon"]; }
			set { this["createdon"] = value; }
		}
		public string description
		{
			get { return (string) this["description"]; }
			set { this["description"] = value; }
		}
		public Guid id
		{
			// As in every other class with an id, a null stored key makes this Guid unboxing throw
			// rather than return a value.
			get { return (Guid) this["id"]; }
			set { this["id"] = value; }
		}
		public MobileCrm.Data.IReference modifiedby
		{
			get { return (MobileCrm.Data.IReference) this["modifiedby"]; }
			set { this["modifiedby"] = value; }
		}
		public System.DateTime? modifiedon
		{
			get { return (System.DateTime?) this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}
		public string name
		{
			get { return (string) this["name"]; }
			set { this["name"] = value; }
		}
	}
}
