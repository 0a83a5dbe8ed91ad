/*
 * Represents a phone call activity as typed properties over its stored attributes. The call
 * parties are held as lists of references under from and to. A static helper decides whether a
 * status value allows editing by passing the entity name and the numeric status to the base check.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MobileCrm.Data;
using MobileCrm.Model;

namespace MobileCrm.Model
{
	public sealed class PhoneCall : DynamicEntity
	{
		#region Dynamic properties

		public Guid ActivityId
		{
			get { return (Guid)this["activityid"]; }
			set { this["activityid"] = value; }
		}

		public Int32? ActualDurationMinutes
		{
			get { return (Int32?)this["actualdurationminutes"]; }
			set { this["actualdurationminutes"] = value; }
		}

		public DateTime? CreatedOn
		{
			get { return (DateTime?)this["createdon"]; }
			set { this["createdon"] = value; }
		}

		public String Description
		{
			get { return (String)this["description"]; }
			set { this["description"] = value; }
		}

		/// <summary>
		/// Unboxed as a non-nullable bool, so a null stored value throws NullReferenceException.
		/// </summary>
		public Boolean DirectionCode
		{
			get { return (Boolean)this["directioncode"]; }
			set { this["directioncode"] = value; }
		}

		/// <summary>
		/// The stored object must implement IList&lt;IReference&gt;, otherwise the cast throws
		/// InvalidCastException. A null stored value returns null. The same holds for to.
		/// </summary>
		public IList<IReference> from
		{
			get { return (IList<IReference>)this["from"]; }
			set { this["from"] = value; }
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

		public PhoneCallPriority PriorityCode
		{
			get { return (PhoneCallPriority)this["prioritycode"]; }
			set { this["prioritycode"] = value; }
		}

		public IReference RegardingObjectId
		{
			get { return (IReference)this["regardingobjectid"]; }
			set { this["regardingobjectid"] = value; }
		}

		public DateTime? ScheduledEnd
		{
			get { return (DateTime?)this["scheduledend"]; }
			set { this["scheduledend"] = value; }
		}

		public DateTime? ScheduledStart
		{
			get { return (DateTime?)this["scheduledstart"]; }
			set { this["scheduledstart"] = value; }
		}

		public PhoneCallStatus StatusCode
		{
			get { return (PhoneCallStatus)this["statuscode"]; }
			set { this["statuscode"] = value; }
		}

		public String Subject
		{
			get { return (String)this["subject"]; }
			set { this["subject"] = value; }
		}

		public IList<IReference> to
		{
			get { return (IList<IReference>)this["to"]; }
			set { this["to"] = value; }
		}
		#endregion

        /// <summary>
        /// Constructor for dynamic object. Should never be used for other purpouses.
        /// </summary>
        [EditorBrowsableAttribute(EditorBrowsableState.Never)]
		public PhoneCall()
			: base("phonecall")
		{
		}

		/// <summary>
		/// The enum is converted to its integer value and checked against the phonecall entity's
		/// rules through the base overload. Any PhoneCallStatus value, even one with no named
		/// member, is passed through as a number.
		/// </summary>
		public static Boolean IsEditableStatus(PhoneCallStatus status)
		{
			return IsEditableStatus("phonecall", (Int32)status);
		}
	}
}
