/*
 * Typed view of an appointment entity: the constructor gives the entity name, and each property
 * reads or writes one attribute through the base indexer with a cast.
 */
using System;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	/// <summary>
	/// Appointment activity.
	/// </summary>
	public sealed class Appointment : DynamicEntity
	{
		public Appointment() : base("appointment")
		{
		}

		public IReference RegardingObjectId
		{
			get { return (IReference)this["regardingobjectid"]; }
			set { this["regardingobjectid"] = value; }
		}

		public AppointmentStatus StatusCode
		{
			get { return (AppointmentStatus)this["statuscode"]; }
			set { this["statuscode"] = value; }
		}
	}
}
