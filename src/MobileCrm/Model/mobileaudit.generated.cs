/*
 * Maps an audit record onto typed properties over DynamicEntity, with each getter casting the
 * value stored under its attribute key. Besides the common id, name and created/modified fields, a
 * record carries renvaren_entityid and renvaren_entityname as strings, a latitude and longitude
 * pair, a renvaren_loggedon timestamp and an integer renvaren_operation. The storage key prefix
 * appears only on these extra attributes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MobileCrm.Data;


namespace MobileCrm.Model
{
	/// <summary>
	/// The storage name is "renvaren_mobileaudit", not the class name, so fetches must use that entity
	/// name.
	/// </summary>
	public class mobileaudit : DynamicEntity
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public mobileaudit() : base("renvaren_mobileaudit")
		{
		}

		public Guid id
		{
			get { return (Guid)base["id"]; }
			set { base["id"] = value; }
		}

		public string name
		{
			get { return (string)base["name"]; }
			set { base["name"] = value; }
		}

		public IReference createdby
		{
			get { return (IReference)base["createdby"]; }
			set { base["createdby"] = value; }
		}

		public DateTime? createdon
		{
			get { return (DateTime?)base["createdon"]; }
			set { base["createdon"] = value; }
		}

		public IReference modifiedby
		{
			get { return (IReference)base["modifiedby"]; }
			set { base["modifiedby"] = value; }
		}

		public DateTime? modifiedon
		{
			get { return (DateTime?)base["modifiedon"]; }
			set { base["modifiedon"] = value; }
		}

		public string renvaren_entityid
		{
			get { return (string)base["renvaren_entityid"]; }
			set { base["renvaren_entityid"] = value; }
		}

		public string renvaren_entityname
		{
			get { return (string)base["renvaren_entityname"]; }
			set { base["renvaren_entityname"] = value; }
		}

		/// <summary>
		/// Latitude and longitude are separate nullable doubles. The unboxing cast succeeds only
		/// for a stored double or null, so a boxed float or decimal would throw on read.
		/// </summary>
		public double? renvaren_latitude
		{
			get { return (double?)base["renvaren_latitude"]; }
			set { base["renvaren_latitude"] = value; }
		}

		public double? renvaren_longitude
		{
			get { return (double?)base["renvaren_longitude"]; }
			set { base["renvaren_longitude"] = value; }
		}

		public DateTime? renvaren_loggedon
		{
			get { return (DateTime?)base["renvaren_loggedon"]; }
			set { base["renvaren_loggedon"] = value; }
		}

		/// <summary>
		/// Held as a nullable int. Nothing in this class gives its values any meaning or range.
		/// </summary>
		public int? renvaren_operation
		{
			get { return (int?)base["renvaren_operation"]; }
			set { base["renvaren_operation"] = value; }
		}
	}
}
