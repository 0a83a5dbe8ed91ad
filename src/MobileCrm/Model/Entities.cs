/*
 * Defines typed wrappers over MobileCrm.Data.DynamicEntity, one class per entity, each passing its
 * entity name string to the base constructor. Every property is a thin pair of accessors over the
 * base indexer: the getter reads this[key] and casts it to the declared type, and the setter
 * writes the value back under the same key. The classes keep no fields of their own, so all state
 * lives in the base entity's store. A typed property and an indexer call with the same key string
 * read and write the same slot. No call order is needed beyond constructing the object.
 */
namespace MobileCrm.Model
{
	/// <summary>
	/// Typed view of a "jobsafetytasklisttemplate" record. It holds a task's identity and GP keys
	/// (gptaskcode, gptasklinenumber, gptasklisttype, tasklistid), audit fields, and several
	/// response slots of different types: bool, string, three decimals and free text. Nothing in
	/// this class links responsetype to which response slot is filled. Each response property is
	/// read and written on its own, so a caller that needs such a rule has to apply it itself.
	/// </summary>
	public class jobsafetytasklisttemplate : MobileCrm.Data.DynamicEntity
	{
		
		/// <summary>
		/// Passes the literal entity name to DynamicEntity, so the base knows which entity this
		/// instance represents before any property is touched. EditorBrowsableState.Advanced hides
		/// this constructor from IntelliSense when advanced members are filtered, but it stays
		/// fully callable.
		/// </summary>
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public jobsafetytasklisttemplate() : 
				base("jobsafetytasklisttemplate")
		{
		}
		
		/// <summary>
		/// Setting null, or a bool? with no value, boxes to a null reference, so the slot ends up
		/// holding null. Reading it back casts null to bool? and yields null, not false. Example:
		/// booleanresponse = true stores a boxed true, and the getter returns true.
		/// </summary>
		public System.Nullable<bool> booleanresponse
		{
			get
			{
				return (System.Nullable<bool>)this["booleanresponse"];
			}
			set
			{
				this["booleanresponse"] = value;
			}
		}

		public System.Nullable<System.DateTime> completiondate
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["completiondate"];
			}
			set
			{
				this["completiondate"] = value;
			}
		}

		public MobileCrm.Data.IReference createdby
		{
			get
			{
				return (MobileCrm.Data.IReference)this["createdby"];
			}
			set
			{
				this["createdby"] = value;
			}
		}

		public System.Nullable<System.DateTime> createdon
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["createdon"];
			}
			set
			{
				this["createdon"] = value;
			}
		}

		public string dropdownresponse
		{
			get
			{
				return (string)this["dropdownresponse"];
			}
			set
			{
				this["dropdownresponse"] = value;
			}
		}

		/// <summary>
		/// Unboxing needs the exact boxed type. If the slot holds a boxed decimal such as 1.5m, the
		/// getter returns 1.5m. If some other path stored a boxed int or double under
		/// "estimatedhours", the cast to decimal? throws InvalidCastException instead of converting
		/// the number.
		/// </summary>
		public System.Nullable<decimal> estimatedhours
		{
			get
			{
				return (System.Nullable<decimal>)this["estimatedhours"];
			}
			set
			{
				this["estimatedhours"] = value;
			}
		}

		public string gptaskcode
		{
			get
			{
				return (string)this["gptaskcode"];
			}
			set
			{
				this["gptaskcode"] = value;
			}
		}

		/// <summary>
		/// Stored and read as int?. A value put in this slot through the indexer as a long or a
		/// string, for example "3", makes the getter throw InvalidCastException. The typed setter
		/// always stores a boxed int or null.
		/// </summary>
		public System.Nullable<int> gptasklinenumber
		{
			get
			{
				return (System.Nullable<int>)this["gptasklinenumber"];
			}
			set
			{
				this["gptasklinenumber"] = value;
			}
		}

		public string gptasklisttype
		{
			get
			{
				return (string)this["gptasklisttype"];
			}
			set
			{
				this["gptasklisttype"] = value;
			}
		}

		/// <summary>
		/// Guid is a non-nullable value type. If the slot holds null, the unboxing cast throws
		/// NullReferenceException rather than returning Guid.Empty. Read id only once the slot is
		/// known to hold a Guid.
		/// </summary>
		public System.Guid id
		{
			get
			{
				return (System.Guid)this["id"];
			}
			set
			{
				this["id"] = value;
			}
		}

		public MobileCrm.Data.IReference modifiedby
		{
			get
			{
				return (MobileCrm.Data.IReference)this["modifiedby"];
			}
			set
			{
				this["modifiedby"] = value;
			}
		}

		public System.Nullable<System.DateTime> modifiedon
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["modifiedon"];
			}
			set
			{
				this["modifiedon"] = value;
			}
		}

		public string name
		{
			get
			{
				return (string)this["name"];
			}
			set
			{
				this["name"] = value;
			}
		}

		public System.Nullable<decimal> numericresponse1
		{
			get
			{
				return (System.Nullable<decimal>)this["numericresponse1"];
			}
			set
			{
				this["numericresponse1"] = value;
			}
		}

		public System.Nullable<decimal> numericresponse2
		{
			get
			{
				return (System.Nullable<decimal>)this["numericresponse2"];
			}
			set
			{
				this["numericresponse2"] = value;
			}
		}

		public System.Nullable<decimal> numericresponse3
		{
			get
			{
				return (System.Nullable<decimal>)this["numericresponse3"];
			}
			set
			{
				this["numericresponse3"] = value;
			}
		}

		/// <summary>
		/// Same rule as the other int? slots: null reads back as null, a boxed int reads back as
		/// that int, and any other boxed type throws on read.
		/// </summary>
		public System.Nullable<int> recordtype
		{
			get
			{
				return (System.Nullable<int>)this["recordtype"];
			}
			set
			{
				this["recordtype"] = value;
			}
		}

		public string responselabel
		{
			get
			{
				return (string)this["responselabel"];
			}
			set
			{
				this["responselabel"] = value;
			}
		}

		/// <summary>
		/// Unlike tasklistid, this slot is typed as string. Assigning one property never fills the
		/// other, because they use different keys and different types.
		/// </summary>
		public string responselistid
		{
			get
			{
				return (string)this["responselistid"];
			}
			set
			{
				this["responselistid"] = value;
			}
		}

		/// <summary>
		/// Read as int?. This class does not check the number against any set of allowed values, so
		/// any int the caller sets is stored as is.
		/// </summary>
		public System.Nullable<int> responsetype
		{
			get
			{
				return (System.Nullable<int>)this["responsetype"];
			}
			set
			{
				this["responsetype"] = value;
			}
		}

		public string taskdescription
		{
			get
			{
				return (string)this["taskdescription"];
			}
			set
			{
				this["taskdescription"] = value;
			}
		}

		/// <summary>
		/// Integer key stored under "tasklistid", separate from the string responselistid and from
		/// the Guid id.
		/// </summary>
		public System.Nullable<int> tasklistid
		{
			get
			{
				return (System.Nullable<int>)this["tasklistid"];
			}
			set
			{
				this["tasklistid"] = value;
			}
		}

		/// <summary>
		/// Held as an IReference rather than a plain value. A null slot reads back as null. A slot
		/// holding an object that does not implement IReference throws InvalidCastException on
		/// read.
		/// </summary>
		public MobileCrm.Data.IReference taskstatusid
		{
			get
			{
				return (MobileCrm.Data.IReference)this["taskstatusid"];
			}
			set
			{
				this["taskstatusid"] = value;
			}
		}

		public string textresponse
		{
			get
			{
				return (string)this["textresponse"];
			}
			set
			{
				this["textresponse"] = value;
			}
		}
	}
}
namespace MobileCrm.Model
{
	/// <summary>
	/// Typed view of a "location" record: address parts, GP customer and location numbers, a
	/// customer reference, map coordinates, sales and pricing fields, and audit fields. It follows
	/// the same get-cast and set-store pattern as the other classes. It is the only class shown
	/// that also exposes its entity name as a constant.
	/// </summary>
	public class location : MobileCrm.Data.DynamicEntity
	{
		/// <summary>
		/// `new` hides an inherited member named EntityName, so code typed as location sees this
		/// constant. Code typed as DynamicEntity sees the base member instead. Its value matches
		/// the literal passed to the base constructor just below, and the two must be kept equal if
		/// either is changed.
		/// </summary>
		public new const string EntityName = "location";
		
		/// <summary>
		/// Passes the same literal as EntityName to DynamicEntity. EditorBrowsableState.Advanced
		/// only affects IntelliSense listing, not whether the constructor can be called.
		/// </summary>
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public location() : 
				base("location")
		{
		}
		
		public string address1
		{
			get
			{
				return (string)this["address1"];
			}
			set
			{
				this["address1"] = value;
			}
		}

		public string address2
		{
			get
			{
				return (string)this["address2"];
			}
			set
			{
				this["address2"] = value;
			}
		}

		public string affiliate
		{
			get
			{
				return (string)this["affiliate"];
			}
			set
			{
				this["affiliate"] = value;
			}
		}

		public string branch
		{
			get
			{
				return (string)this["branch"];
			}
			set
			{
				this["branch"] = value;
			}
		}

		public string city
		{
			get
			{
				return (string)this["city"];
			}
			set
			{
				this["city"] = value;
			}
		}

		public MobileCrm.Data.IReference createdby
		{
			get
			{
				return (MobileCrm.Data.IReference)this["createdby"];
			}
			set
			{
				this["createdby"] = value;
			}
		}

		public System.Nullable<System.DateTime> createdon
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["createdon"];
			}
			set
			{
				this["createdon"] = value;
			}
		}

		/// <summary>
		/// Reference to the owning customer, held as an IReference. gpcustomernumber below is a
		/// separate string slot, and this class never keeps the two in step.
		/// </summary>
		public MobileCrm.Data.IReference customerid
		{
			get
			{
				return (MobileCrm.Data.IReference)this["customerid"];
			}
			set
			{
				this["customerid"] = value;
			}
		}

		public string gpcustomernumber
		{
			get
			{
				return (string)this["gpcustomernumber"];
			}
			set
			{
				this["gpcustomernumber"] = value;
			}
		}

		public string gplocationnumber
		{
			get
			{
				return (string)this["gplocationnumber"];
			}
			set
			{
				this["gplocationnumber"] = value;
			}
		}

		public System.Guid id
		{
			get
			{
				return (System.Guid)this["id"];
			}
			set
			{
				this["id"] = value;
			}
		}

		public string laborgroup
		{
			get
			{
				return (string)this["laborgroup"];
			}
			set
			{
				this["laborgroup"] = value;
			}
		}

		/// <summary>
		/// latitude and longitude are separate double? slots. Setting one leaves the other
		/// untouched, and this class does no range check on either value. Example: latitude = 45.5
		/// stores a boxed double. A boxed decimal stored here through the indexer would make the
		/// getter throw InvalidCastException.
		/// </summary>
		public System.Nullable<double> latitude
		{
			get
			{
				return (System.Nullable<double>)this["latitude"];
			}
			set
			{
				this["latitude"] = value;
			}
		}

		public string locationname
		{
			get
			{
				return (string)this["locationname"];
			}
			set
			{
				this["locationname"] = value;
			}
		}

		public System.Nullable<double> longitude
		{
			get
			{
				return (System.Nullable<double>)this["longitude"];
			}
			set
			{
				this["longitude"] = value;
			}
		}

		public MobileCrm.Data.IReference modifiedby
		{
			get
			{
				return (MobileCrm.Data.IReference)this["modifiedby"];
			}
			set
			{
				this["modifiedby"] = value;
			}
		}

		public System.Nullable<System.DateTime> modifiedon
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["modifiedon"];
			}
			set
			{
				this["modifiedon"] = value;
			}
		}

		public string name
		{
			get
			{
				return (string)this["name"];
			}
			set
			{
				this["name"] = value;
			}
		}

		public string pricingmatrix
		{
			get
			{
				return (string)this["pricingmatrix"];
			}
			set
			{
				this["pricingmatrix"] = value;
			}
		}

		/// <summary>
		/// Typed as plain bool, unlike the nullable fields around it. If the slot holds null, for
		/// example on a record whose value was never set, the unboxing cast throws
		/// NullReferenceException instead of returning false.
		/// </summary>
		public bool purchaseorderrequired
		{
			get
			{
				return (bool)this["purchaseorderrequired"];
			}
			set
			{
				this["purchaseorderrequired"] = value;
			}
		}

		public string region
		{
			get
			{
				return (string)this["region"];
			}
			set
			{
				this["region"] = value;
			}
		}

		public string salespersonnumber
		{
			get
			{
				return (string)this["salespersonnumber"];
			}
			set
			{
				this["salespersonnumber"] = value;
			}
		}

		public string state
		{
			get
			{
				return (string)this["state"];
			}
			set
			{
				this["state"] = value;
			}
		}

		public string zip
		{
			get
			{
				return (string)this["zip"];
			}
			set
			{
				this["zip"] = value;
			}
		}
	}
}
namespace MobileCrm.Model
{
	/// <summary>
	/// Typed view of a "locationcontact" record. It links a contact to a location through the
	/// locationid reference and carries GP contact details (id, name, role, type, email, phone and
	/// phone id) plus audit fields. Every property uses the shared indexer pattern.
	/// </summary>
	public class locationcontact : MobileCrm.Data.DynamicEntity
	{
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public locationcontact() : 
				base("locationcontact")
		{
		}
		
		public MobileCrm.Data.IReference createdby
		{
			get
			{
				return (MobileCrm.Data.IReference)this["createdby"];
			}
			set
			{
				this["createdby"] = value;
			}
		}

		public System.Nullable<System.DateTime> createdon
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["createdon"];
			}
			set
			{
				this["createdon"] = value;
			}
		}

		/// <summary>
		/// gpcontactid and gpphoneid are int? slots, while the other gp* fields in this class are
		/// strings. A value set through the indexer must be a boxed int, or the getter throws
		/// InvalidCastException.
		/// </summary>
		public System.Nullable<int> gpcontactid
		{
			get
			{
				return (System.Nullable<int>)this["gpcontactid"];
			}
			set
			{
				this["gpcontactid"] = value;
			}
		}

		public string gpcontactname
		{
			get
			{
				return (string)this["gpcontactname"];
			}
			set
			{
				this["gpcontactname"] = value;
			}
		}

		public string gpcontactphonetype
		{
			get
			{
				return (string)this["gpcontactphonetype"];
			}
			set
			{
				this["gpcontactphonetype"] = value;
			}
		}

		public string gpcontactroletype
		{
			get
			{
				return (string)this["gpcontactroletype"];
			}
			set
			{
				this["gpcontactroletype"] = value;
			}
		}

		public string gpcontacttype
		{
			get
			{
				return (string)this["gpcontacttype"];
			}
			set
			{
				this["gpcontacttype"] = value;
			}
		}

		public string gpcustomernumber
		{
			get
			{
				return (string)this["gpcustomernumber"];
			}
			set
			{
				this["gpcustomernumber"] = value;
			}
		}

		public string gpemail
		{
			get
			{
				return (string)this["gpemail"];
			}
			set
			{
				this["gpemail"] = value;
			}
		}

		public string gplocationnumber
		{
			get
			{
				return (string)this["gplocationnumber"];
			}
			set
			{
				this["gplocationnumber"] = value;
			}
		}

		public string gpphone
		{
			get
			{
				return (string)this["gpphone"];
			}
			set
			{
				this["gpphone"] = value;
			}
		}

		public System.Nullable<int> gpphoneid
		{
			get
			{
				return (System.Nullable<int>)this["gpphoneid"];
			}
			set
			{
				this["gpphoneid"] = value;
			}
		}

		public System.Guid id
		{
			get
			{
				return (System.Guid)this["id"];
			}
			set
			{
				this["id"] = value;
			}
		}

		/// <summary>
		/// Reference to the parent location, held as an IReference. gplocationnumber is a separate
		/// string slot that this class never derives from or syncs with locationid.
		/// </summary>
		public MobileCrm.Data.IReference locationid
		{
			get
			{
				return (MobileCrm.Data.IReference)this["locationid"];
			}
			set
			{
				this["locationid"] = value;
			}
		}

		public MobileCrm.Data.IReference modifiedby
		{
			get
			{
				return (MobileCrm.Data.IReference)this["modifiedby"];
			}
			set
			{
				this["modifiedby"] = value;
			}
		}

		public System.Nullable<System.DateTime> modifiedon
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["modifiedon"];
			}
			set
			{
				this["modifiedon"] = value;
			}
		}

		public string name
		{
			get
			{
				return (string)this["name"];
			}
			set
			{
				this["name"] = value;
			}
		}
	}
}
namespace MobileCrm.Model
{
	/// <summary>
	/// Typed view of a "manufacturer" record with only name, description, id and audit fields. Each
	/// property reads and writes its own indexer slot.
	/// </summary>
	public class manufacturer : MobileCrm.Data.DynamicEntity
	{
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public manufacturer() : 
				base("manufacturer")
		{
		}
		
		public MobileCrm.Data.IReference createdby
		{
			get
			{
				return (MobileCrm.Data.IReference)this["createdby"];
			}
			set
			{
				this["createdby"] = value;
			}
		}

		public System.Nullable<System.DateTime> createdon
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["createdon"];
			}
			set
			{
				this["createdon"] = value;
			}
		}

		public string description
		{
			get
			{
				return (string)this["description"];
			}
			set
			{
				this["description"] = value;
			}
		}

		public System.Guid id
		{
			get
			{
				return (System.Guid)this["id"];
			}
			set
			{
				this["id"] = value;
			}
		}

		public MobileCrm.Data.IReference modifiedby
		{
			get
			{
				return (MobileCrm.Data.IReference)this["modifiedby"];
			}
			set
			{
				this["modifiedby"] = value;
			}
		}

		public System.Nullable<System.DateTime> modifiedon
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["modifiedon"];
			}
			set
			{
				this["modifiedon"] = value;
			}
		}

		public string name
		{
			get
			{
				return (string)this["name"];
			}
			set
			{
				this["name"] = value;
			}
		}
	}
}
namespace MobileCrm.Model
{
	/// <summary>
	/// Typed view of a "measurecode" record. It has the same seven properties as manufacturer and
	/// position, each mapped to an indexer slot of the same name.
	/// </summary>
	public class measurecode : MobileCrm.Data.DynamicEntity
	{
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public measurecode() : 
				base("measurecode")
		{
		}
		
		public MobileCrm.Data.IReference createdby
		{
			get
			{
				return (MobileCrm.Data.IReference)this["createdby"];
			}
			set
			{
				this["createdby"] = value;
			}
		}

		public System.Nullable<System.DateTime> createdon
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["createdon"];
			}
			set
			{
				this["createdon"] = value;
			}
		}

		public string description
		{
			get
			{
				return (string)this["description"];
			}
			set
			{
				this["description"] = value;
			}
		}

		public System.Guid id
		{
			get
			{
				return (System.Guid)this["id"];
			}
			set
			{
				this["id"] = value;
			}
		}

		public MobileCrm.Data.IReference modifiedby
		{
			get
			{
				return (MobileCrm.Data.IReference)this["modifiedby"];
			}
			set
			{
				this["modifiedby"] = value;
			}
		}

		public System.Nullable<System.DateTime> modifiedon
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["modifiedon"];
			}
			set
			{
				this["modifiedon"] = value;
			}
		}

		public string name
		{
			get
			{
				return (string)this["name"];
			}
			set
			{
				this["name"] = value;
			}
		}
	}
}
namespace MobileCrm.Model
{
	/// <summary>
	/// Typed view of a "meterreading" record. An equipment reference, GP keys, a reading date and
	/// technician id sit alongside 25 numbered equipmentmeter slots of mixed types: 1–5 int?, 6–15
	/// decimal?, 16–20 string, 21–23 DateTime?, and 24–25 decimal?. Because each slot's type is
	/// fixed by its property, a value written through the indexer must match that type, or the
	/// getter throws.
	/// </summary>
	public class meterreading : MobileCrm.Data.DynamicEntity
	{
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public meterreading() : 
				base("meterreading")
		{
		}
		
		public MobileCrm.Data.IReference createdby
		{
			get
			{
				return (MobileCrm.Data.IReference)this["createdby"];
			}
			set
			{
				this["createdby"] = value;
			}
		}

		public System.Nullable<System.DateTime> createdon
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["createdon"];
			}
			set
			{
				this["createdon"] = value;
			}
		}

		/// <summary>
		/// Stored as int?. A null slot reads back as null. A boxed value of any type other than int
		/// makes the getter throw InvalidCastException.
		/// </summary>
		public System.Nullable<int> dexrowid
		{
			get
			{
				return (System.Nullable<int>)this["dexrowid"];
			}
			set
			{
				this["dexrowid"] = value;
			}
		}

		public MobileCrm.Data.IReference equipmentid
		{
			get
			{
				return (MobileCrm.Data.IReference)this["equipmentid"];
			}
			set
			{
				this["equipmentid"] = value;
			}
		}

		/// <summary>
		/// equipmentmeter1 through equipmentmeter5 are int? slots. Example: equipmentmeter1 = 120
		/// stores a boxed 120 and reads back as 120. A boxed decimal such as 120.5m in this slot
		/// makes the getter throw, because unboxing will not convert decimal to int.
		/// </summary>
		public System.Nullable<int> equipmentmeter1
		{
			get
			{
				return (System.Nullable<int>)this["equipmentmeter1"];
			}
			set
			{
				this["equipmentmeter1"] = value;
			}
		}

		/// <summary>
		/// The equipmentmeter properties are declared in string order of their keys, so 10 through
		/// 19 come before 2, and 20 through 25 come between 2 and 3. Slots 6 through 15 are
		/// decimal?.
		/// </summary>
		public System.Nullable<decimal> equipmentmeter10
		{
			get
			{
				return (System.Nullable<decimal>)this["equipmentmeter10"];
			}
			set
			{
				this["equipmentmeter10"] = value;
			}
		}

		public System.Nullable<decimal> equipmentmeter11
		{
			get
			{
				return (System.Nullable<decimal>)this["equipmentmeter11"];
			}
			set
			{
				this["equipmentmeter11"] = value;
			}
		}

		public System.Nullable<decimal> equipmentmeter12
		{
			get
			{
				return (System.Nullable<decimal>)this["equipmentmeter12"];
			}
			set
			{
				this["equipmentmeter12"] = value;
			}
		}

		public System.Nullable<decimal> equipmentmeter13
		{
			get
			{
				return (System.Nullable<decimal>)this["equipmentmeter13"];
			}
			set
			{
				this["equipmentmeter13"] = value;
			}
		}

		public System.Nullable<decimal> equipmentmeter14
		{
			get
			{
				return (System.Nullable<decimal>)this["equipmentmeter14"];
			}
			set
			{
				this["equipmentmeter14"] = value;
			}
		}

		public System.Nullable<decimal> equipmentmeter15
		{
			get
			{
				return (System.Nullable<decimal>)this["equipmentmeter15"];
			}
			set
			{
				this["equipmentmeter15"] = value;
			}
		}

		/// <summary>
		/// equipmentmeter16 through equipmentmeter20 hold strings, so a number stored here through
		/// the indexer is not converted. Reading a boxed number from these slots throws
		/// InvalidCastException.
		/// </summary>
		public string equipmentmeter16
		{
			get
			{
				return (string)this["equipmentmeter16"];
			}
			set
			{
				this["equipmentmeter16"] = value;
			}
		}

		public string equipmentmeter17
		{
			get
			{
				return (string)this["equipmentmeter17"];
			}
			set
			{
				this["equipmentmeter17"] = value;
			}
		}

		public string equipmentmeter18
		{
			get
			{
				return (string)this["equipmentmeter18"];
			}
			set
			{
				this["equipmentmeter18"] = value;
			}
		}

		public string equipmentmeter19
		{
			get
			{
				return (string)this["equipmentmeter19"];
			}
			set
			{
				this["equipmentmeter19"] = value;
			}
		}

		/// <summary>
		/// Placed after equipmentmeter19 because the declarations follow string order of the keys.
		/// Like slots 1 and 3–5, it is int?.
		/// </summary>
		public System.Nullable<int> equipmentmeter2
		{
			get
			{
				return (System.Nullable<int>)this["equipmentmeter2"];
			}
			set
			{
				this["equipmentmeter2"] = value;
			}
		}

		public string equipmentmeter20
		{
			get
			{
				return (string)this["equipmentmeter20"];
			}
			set
			{
				this["equipmentmeter20"] = value;
			}
		}

		/// <summary>
		/// equipmentmeter21 through equipmentmeter23 are DateTime? slots. A null slot reads back as
		/// null. A date written as a string through the indexer makes the getter throw.
		/// </summary>
		public System.Nullable<System.DateTime> equipmentmeter21
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["equipmentmeter21"];
			}
			set
			{
				this["equipmentmeter21"] = value;
			}
		}

		public System.Nullable<System.DateTime> equipmentmeter22
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["equipmentmeter22"];
			}
			set
			{
				this["equipmentmeter22"] = value;
			}
		}

		public System.Nullable<System.DateTime> equipmentmeter23
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["equipmentmeter23"];
			}
			set
			{
				this["equipmentmeter23"] = value;
			}
		}

		/// <summary>
		/// Slots 24 and 25 return to decimal?, like slots 6 through 15.
		/// </summary>
		public System.Nullable<decimal> equipmentmeter24
		{
			get
			{
				return (System.Nullable<decimal>)this["equipmentmeter24"];
			}
			set
			{
				this["equipmentmeter24"] = value;
			}
		}

		public System.Nullable<decimal> equipmentmeter25
		{
			get
			{
				return (System.Nullable<decimal>)this["equipmentmeter25"];
			}
			set
			{
				this["equipmentmeter25"] = value;
			}
		}

		public System.Nullable<int> equipmentmeter3
		{
			get
			{
				return (System.Nullable<int>)this["equipmentmeter3"];
			}
			set
			{
				this["equipmentmeter3"] = value;
			}
		}

		public System.Nullable<int> equipmentmeter4
		{
			get
			{
				return (System.Nullable<int>)this["equipmentmeter4"];
			}
			set
			{
				this["equipmentmeter4"] = value;
			}
		}

		public System.Nullable<int> equipmentmeter5
		{
			get
			{
				return (System.Nullable<int>)this["equipmentmeter5"];
			}
			set
			{
				this["equipmentmeter5"] = value;
			}
		}

		public System.Nullable<decimal> equipmentmeter6
		{
			get
			{
				return (System.Nullable<decimal>)this["equipmentmeter6"];
			}
			set
			{
				this["equipmentmeter6"] = value;
			}
		}

		public System.Nullable<decimal> equipmentmeter7
		{
			get
			{
				return (System.Nullable<decimal>)this["equipmentmeter7"];
			}
			set
			{
				this["equipmentmeter7"] = value;
			}
		}

		public System.Nullable<decimal> equipmentmeter8
		{
			get
			{
				return (System.Nullable<decimal>)this["equipmentmeter8"];
			}
			set
			{
				this["equipmentmeter8"] = value;
			}
		}

		public System.Nullable<decimal> equipmentmeter9
		{
			get
			{
				return (System.Nullable<decimal>)this["equipmentmeter9"];
			}
			set
			{
				this["equipmentmeter9"] = value;
			}
		}

		public string gpcustomernumber
		{
			get
			{
				return (string)this["gpcustomernumber"];
			}
			set
			{
				this["gpcustomernumber"] = value;
			}
		}

		public string gpequipmentid
		{
			get
			{
				return (string)this["gpequipmentid"];
			}
			set
			{
				this["gpequipmentid"] = value;
			}
		}

		public string gplocationnumber
		{
			get
			{
				return (string)this["gplocationnumber"];
			}
			set
			{
				this["gplocationnumber"] = value;
			}
		}

		/// <summary>
		/// DateTime? slot separate from createdon and modifiedon. None of these is filled
		/// automatically here, and each setter stores whatever it receives.
		/// </summary>
		public System.Nullable<System.DateTime> gpmeterreadingdate
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["gpmeterreadingdate"];
			}
			set
			{
				this["gpmeterreadingdate"] = value;
			}
		}

		public string gptechnicianid
		{
			get
			{
				return (string)this["gptechnicianid"];
			}
			set
			{
				this["gptechnicianid"] = value;
			}
		}

		public System.Guid id
		{
			get
			{
				return (System.Guid)this["id"];
			}
			set
			{
				this["id"] = value;
			}
		}

		public MobileCrm.Data.IReference modifiedby
		{
			get
			{
				return (MobileCrm.Data.IReference)this["modifiedby"];
			}
			set
			{
				this["modifiedby"] = value;
			}
		}

		public System.Nullable<System.DateTime> modifiedon
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["modifiedon"];
			}
			set
			{
				this["modifiedon"] = value;
			}
		}

		public string name
		{
			get
			{
				return (string)this["name"];
			}
			set
			{
				this["name"] = value;
			}
		}
	}
}
namespace MobileCrm.Model
{
	/// <summary>
	/// Typed view of a "meterreadingudflabel" record. It holds a GP row id, audit fields and 25
	/// string slots, userdefine1 through userdefine25, the same count as meterreading's
	/// equipmentmeter slots. Every userdefine slot is a string, unlike the mixed types on
	/// meterreading.
	/// </summary>
	public class meterreadingudflabel : MobileCrm.Data.DynamicEntity
	{
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public meterreadingudflabel() : 
				base("meterreadingudflabel")
		{
		}
		
		public MobileCrm.Data.IReference createdby
		{
			get
			{
				return (MobileCrm.Data.IReference)this["createdby"];
			}
			set
			{
				this["createdby"] = value;
			}
		}

		public System.Nullable<System.DateTime> createdon
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["createdon"];
			}
			set
			{
				this["createdon"] = value;
			}
		}

		/// <summary>
		/// int? slot. A value set through the indexer must be a boxed int, or reading it throws
		/// InvalidCastException.
		/// </summary>
		public System.Nullable<int> gprowid
		{
			get
			{
				return (System.Nullable<int>)this["gprowid"];
			}
			set
			{
				this["gprowid"] = value;
			}
		}

		public System.Guid id
		{
			get
			{
				return (System.Guid)this["id"];
			}
			set
			{
				this["id"] = value;
			}
		}

		public MobileCrm.Data.IReference modifiedby
		{
			get
			{
				return (MobileCrm.Data.IReference)this["modifiedby"];
			}
			set
			{
				this["modifiedby"] = value;
			}
		}

		public System.Nullable<System.DateTime> modifiedon
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["modifiedon"];
			}
			set
			{
				this["modifiedon"] = value;
			}
		}

		public string name
		{
			get
			{
				return (string)this["name"];
			}
			set
			{
				this["name"] = value;
			}
		}

		/// <summary>
		/// Like every userdefine property, this is a string slot whose key matches its name. The
		/// declarations follow string order of the keys, so userdefine10 through userdefine19 sit
		/// before userdefine2.
		/// </summary>
		public string userdefine1
		{
			get
			{
				return (string)this["userdefine1"];
			}
			set
			{
				this["userdefine1"] = value;
			}
		}

		public string userdefine10
		{
			get
			{
				return (string)this["userdefine10"];
			}
			set
			{
				this["userdefine10"] = value;
			}
		}

		public string userdefine11
		{
			get
			{
				return (string)this["userdefine11"];
			}
			set
			{
				this["userdefine11"] = value;
			}
		}

		public string userdefine12
		{
			get
			{
				return (string)this["userdefine12"];
			}
			set
			{
				this["userdefine12"] = value;
			}
		}

		public string userdefine13
		{
			get
			{
				return (string)this["userdefine13"];
			}
			set
			{
				this["userdefine13"] = value;
			}
		}

		public string userdefine14
		{
			get
			{
				return (string)this["userdefine14"];
			}
			set
			{
				this["userdefine14"] = value;
			}
		}

		public string userdefine15
		{
			get
			{
				return (string)this["userdefine15"];
			}
			set
			{
				this["userdefine15"] = value;
			}
		}

		public string userdefine16
		{
			get
			{
				return (string)this["userdefine16"];
			}
			set
			{
				this["userdefine16"] = value;
			}
		}

		public string userdefine17
		{
			get
			{
				return (string)this["userdefine17"];
			}
			set
			{
				this["userdefine17"] = value;
			}
		}

		public string userdefine18
		{
			get
			{
				return (string)this["userdefine18"];
			}
			set
			{
				this["userdefine18"] = value;
			}
		}

		public string userdefine19
		{
			get
			{
				return (string)this["userdefine19"];
			}
			set
			{
				this["userdefine19"] = value;
			}
		}

		public string userdefine2
		{
			get
			{
				return (string)this["userdefine2"];
			}
			set
			{
				this["userdefine2"] = value;
			}
		}

		public string userdefine20
		{
			get
			{
				return (string)this["userdefine20"];
			}
			set
			{
				this["userdefine20"] = value;
			}
		}

		public string userdefine21
		{
			get
			{
				return (string)this["userdefine21"];
			}
			set
			{
				this["userdefine21"] = value;
			}
		}

		public string userdefine22
		{
			get
			{
				return (string)this["userdefine22"];
			}
			set
			{
				this["userdefine22"] = value;
			}
		}

		public string userdefine23
		{
			get
			{
				return (string)this["userdefine23"];
			}
			set
			{
				this["userdefine23"] = value;
			}
		}

		public string userdefine24
		{
			get
			{
				return (string)this["userdefine24"];
			}
			set
			{
				this["userdefine24"] = value;
			}
		}

		public string userdefine25
		{
			get
			{
				return (string)this["userdefine25"];
			}
			set
			{
				this["userdefine25"] = value;
			}
		}

		public string userdefine3
		{
			get
			{
				return (string)this["userdefine3"];
			}
			set
			{
				this["userdefine3"] = value;
			}
		}

		public string userdefine4
		{
			get
			{
				return (string)this["userdefine4"];
			}
			set
			{
				this["userdefine4"] = value;
			}
		}

		public string userdefine5
		{
			get
			{
				return (string)this["userdefine5"];
			}
			set
			{
				this["userdefine5"] = value;
			}
		}

		public string userdefine6
		{
			get
			{
				return (string)this["userdefine6"];
			}
			set
			{
				this["userdefine6"] = value;
			}
		}

		public string userdefine7
		{
			get
			{
				return (string)this["userdefine7"];
			}
			set
			{
				this["userdefine7"] = value;
			}
		}

		public string userdefine8
		{
			get
			{
				return (string)this["userdefine8"];
			}
			set
			{
				this["userdefine8"] = value;
			}
		}

		public string userdefine9
		{
			get
			{
				return (string)this["userdefine9"];
			}
			set
			{
				this["userdefine9"] = value;
			}
		}
	}
}
namespace MobileCrm.Model
{
	/// <summary>
	/// Typed view of a "position" record with the same seven properties as manufacturer and
	/// measurecode. All state lives in the base entity under matching keys.
	/// </summary>
	public class position : MobileCrm.Data.DynamicEntity
	{
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public position() : 
				base("position")
		{
		}
		
		public MobileCrm.Data.IReference createdby
		{
			get
			{
				return (MobileCrm.Data.IReference)this["createdby"];
			}
			set
			{
				this["createdby"] = value;
			}
		}

		public System.Nullable<System.DateTime> createdon
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["createdon"];
			}
			set
			{
				this["createdon"] = value;
			}
		}

		public string description
		{
			get
			{
				return (string)this["description"];
			}
			set
			{
				this["description"] = value;
			}
		}

		public System.Guid id
		{
			get
			{
				return (System.Guid)this["id"];
			}
			set
			{
				this["id"] = value;
			}
		}

		public MobileCrm.Data.IReference modifiedby
		{
			get
			{
				return (MobileCrm.Data.IReference)this["modifiedby"];
			}
			set
			{
				this["modifiedby"] = value;
			}
		}

		public System.Nullable<System.DateTime> modifiedon
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["modifiedon"];
			}
			set
			{
				this["modifiedon"] = value;
			}
		}

		public string name
		{
			get
			{
				return (string)this["name"];
			}
			set
			{
				this["name"] = value;
			}
		}
	}
}
namespace MobileCrm.Model
{
	/// <summary>
	/// Typed view of a "problemtype" record. Unlike manufacturer, measurecode and position, it has
	/// no description property, only name, id and audit fields.
	/// </summary>
	public class problemtype : MobileCrm.Data.DynamicEntity
	{
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public problemtype() : 
				base("problemtype")
		{
		}
		
		public MobileCrm.Data.IReference createdby
		{
			get
			{
				return (MobileCrm.Data.IReference)this["createdby"];
			}
			set
			{
				this["createdby"] = value;
			}
		}

		public System.Nullable<System.DateTime> createdon
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["createdon"];
			}
			set
			{
				this["createdon"] = value;
			}
		}

		/// <summary>
		/// Non-nullable Guid. A null slot throws NullReferenceException on read, the same as id in
		/// every other class here.
		/// </summary>
		public System.Guid id
		{
			get
			{
				return (System.Guid)this["id"];
			}
			set
			{
				this["id"] = value;
			}
		}

		public MobileCrm.Data.IReference modifiedby
		{
			get
			{
				return (MobileCrm.Data.IReference)this["modifiedby"];
			}
			set
			{
				this["modifiedby"] = value;
			}
		}

		public System.Nullable<System.DateTime> modifiedon
		{
			get
			{
				return (System.Nullable<System.DateTime>)this["modifiedon"];
			}
			set
			{
				this["modifiedon"] = value;
			}
		}

		/// <summary>
		/// String slot. A null slot reads back as null, and a non-string value stored under "name"
		/// through the indexer makes the getter throw InvalidCastException.
		/// </summary>
		public string name
		{
			get
			{
				return (string)this["name"];
			}
			set
			{
				this["name"] = value;
			}
		}
	}
}
