/*
 * Gives typed access to one change order detail record held as a dynamic entity. Each property
 * reads or writes the base class's indexer under a fixed lower-case attribute name, so this typed
 * view and any code using the indexer directly share the same stored values. Getters cast the
 * stored object to the property's type, and setters pass the value straight to the indexer with no
 * check or conversion.
 */
using System;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	#region Entities

	#region changeorderdetail

	public class changeorderdetail : MobileCrm.Data.DynamicEntity
	{
		/// <summary>
		/// Hides the inherited EntityName with this class's own entity name, the same string the
		/// constructor passes to the base class.
		/// </summary>
		public new const string EntityName = "changeorderdetail";
		#region Constructors

		/// <summary>
		/// Hidden from editor member lists; the constructor only fixes the entity name.
		/// </summary>
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public changeorderdetail() : base ("changeorderdetail")
		{
		}

		#endregion
		
		#region Properties

		/// <summary>
		/// Change Order GUID
		/// </summary>
		public MobileCrm.Data.IReference changeorderid
		{
			// Reference attributes are cast to IReference, so a null stored value comes back as
			// null rather than throwing.
			get { return (MobileCrm.Data.IReference)base["changeorderid"]; }
			set 
			{
				base["changeorderid"] = value;
			}
		}

		/// <summary>
		/// GP Cost Code Alias
		/// </summary>
		public System.String costcodealias
		{
			// String attributes return null when nothing is stored, since a cast of null to a
			// reference type succeeds.
			get { return (System.String)base["costcodealias"]; }
			set 
			{
				base["costcodealias"] = value;
			}
		}

		/// <summary>
		/// GP Cost Code Description
		/// </summary>
		public System.String costcodedescription
		{
			get { return (System.String)base["costcodedescription"]; }
			set 
			{
				base["costcodedescription"] = value;
			}
		}

		/// <summary>
		/// Cost Element GUID
		/// </summary>
		public MobileCrm.Data.IReference costelementid
		{
			get { return (MobileCrm.Data.IReference)base["costelementid"]; }
			set 
			{
				base["costelementid"] = value;
			}
		}

		/// <summary>
		/// Unique identifier of the user who created the record.
		/// </summary>
		public MobileCrm.Data.IReference createdby
		{
			get { return (MobileCrm.Data.IReference)base["createdby"]; }
			set 
			{
				base["createdby"] = value;
			}
		}

		/// <summary>
		/// Date and time when the record was created. 
		/// </summary>
		public System.Nullable<System.DateTime> createdon
		{
			get { return (System.Nullable<System.DateTime>)base["createdon"]; }
			set 
			{
				base["createdon"] = value;   
			}
		}

		/// <summary>
		/// A Nullable cast of a stored null yields null, but the boxed value must be a decimal; a
		/// boxed double or int under this name makes the cast throw InvalidCastException.
		/// </summary>
		public System.Nullable<System.Decimal> estimatedamount
		{
			get { return (System.Nullable<System.Decimal>)base["estimatedamount"]; }
			set 
			{
				base["estimatedamount"] = value;
			}
		}

		public System.Nullable<System.Decimal> estimatedamountperunit
		{
			get { return (System.Nullable<System.Decimal>)base["estimatedamountperunit"]; }
			set 
			{
				base["estimatedamountperunit"] = value;
			}
		}

		public System.Nullable<System.Decimal> estimatedunits
		{
			get { return (System.Nullable<System.Decimal>)base["estimatedunits"]; }
			set 
			{
				base["estimatedunits"] = value;
			}
		}

		public System.String gpchangeordernumber
		{
			get { return (System.String)base["gpchangeordernumber"]; }
			set 
			{
				base["gpchangeordernumber"] = value;
			}
		}

		/// <summary>
		/// GP Job Cost Code 1
		/// </summary>
		public System.String gpcostcodenumber1
		{
			get { return (System.String)base["gpcostcodenumber1"]; }
			set 
			{
				base["gpcostcodenumber1"] = value;
			}
		}

		public System.String gpcostcodenumber2
		{
			get { return (System.String)base["gpcostcodenumber2"]; }
			set 
			{
				base["gpcostcodenumber2"] = value;
			}
		}

		public System.String gpcostcodenumber3
		{
			get { return (System.String)base["gpcostcodenumber3"]; }
			set 
			{
				base["gpcostcodenumber3"] = value;
			}
		}

		public System.String gpcostcodenumber4
		{
			get { return (System.String)base["gpcostcodenumber4"]; }
			set 
			{
				base["gpcostcodenumber4"] = value;
			}
		}

		/// <summary>
		/// The stored value must be a boxed int or null; for example a boxed long under this name
		/// fails the unboxing cast.
		/// </summary>
		public System.Nullable<System.Int32> gpcostelement
		{
			get { return (System.Nullable<System.Int32>)base["gpcostelement"]; }
			set 
			{
				base["gpcostelement"] = value;
			}
		}

		public System.String gpjobnumber
		{
			get { return (System.String)base["gpjobnumber"]; }
			set 
			{
				base["gpjobnumber"] = value;
			}
		}

		/// <summary>
		/// GP Technician ID
		/// </summary>
		public System.String gptechnicianid
		{
			get { return (System.String)base["gptechnicianid"]; }
			set 
			{
				base["gptechnicianid"] = value;
			}
		}

		/// <summary>
		/// Unique identifier for entity instances
		/// </summary>
		public System.Guid id
		{
			// Unlike the nullable properties, unboxing a null stored value to Guid throws
			// NullReferenceException, so this getter needs the id attribute to hold a Guid.
			get { return (System.Guid)base["id"]; }
			set 
			{
				base["id"] = value;
			}
		}

		/// <summary>
		/// GP Processed
		/// </summary>
		public System.Boolean isprocessed
		{
			// Same rule as id: a missing or null value throws on unboxing instead of reading as
			// false.
			get { return (System.Boolean)base["isprocessed"]; }
			set 
			{
				base["isprocessed"] = value;
			}
		}

		/// <summary>
		/// GP Cost Code GUID
		/// </summary>
		public MobileCrm.Data.IReference jobcostcodeid
		{
			get { return (MobileCrm.Data.IReference)base["jobcostcodeid"]; }
			set 
			{
				base["jobcostcodeid"] = value;
			}
		}

		/// <summary>
		/// GP Unit Of Measure GUID
		/// </summary>
		public MobileCrm.Data.IReference measurecodeid
		{
			get { return (MobileCrm.Data.IReference)base["measurecodeid"]; }
			set 
			{
				base["measurecodeid"] = value;
			}
		}

		/// <summary>
		/// Unique identifier of the user who modified the record.
		/// </summary>
		public MobileCrm.Data.IReference modifiedby
		{
			get { return (MobileCrm.Data.IReference)base["modifiedby"]; }
			set 
			{
				base["modifiedby"] = value;
			}
		}

		/// <summary>
		/// Date and time when the record was modified. 
		/// </summary>
		public System.Nullable<System.DateTime> modifiedon
		{
			get { return (System.Nullable<System.DateTime>)base["modifiedon"]; }
			set 
			{
				base["modifiedon"] = value;   
			}
		}

		/// <summary>
		/// Last of the mapped attributes; like the other strings, it reads as null until a value is
		/// set.
		/// </summary>
		public System.String name
		{
			get { return (System.String)base["name"]; }
			set 
			{
				base["name"] = value;
			}
		}

		#endregion
	}

	#endregion

	#endregion

}
