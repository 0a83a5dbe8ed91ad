/*
 * Typed view over a dynamic "fs_agreementjob" record, mapping its name, validity dates and
 * agreement and job template references to attribute keys.
 */
using System;
using MobileCrm;
using MobileCrm.Data;

namespace MobileCrm.Controllers.Field
{
	public class AgreementJob : DynamicEntity
	{
		public AgreementJob(): base("fs_agreementjob")
		{
		}
		
		public System.String Name
		{ 
			// Unlike the other properties, which use TryGetValue and TrySetValue, Name reads and
			// writes through the indexer with a direct cast.
			get { return (System.String)this["name"]; }
			set { this["name"] = value; }
		}

		public System.DateTime? ValidFrom
		{ 
			get { return TryGetValue<System.DateTime?>("fs_validfrom"); }
			set { TrySetValue("fs_validfrom", value); }
		}

		public System.DateTime? ValidTo
		{ 
			get { return TryGetValue<System.DateTime?>("fs_validto"); }
			set { TrySetValue("fs_validto", value); }
		}

		public IReference Agreement
		{
			get { return TryGetValue<IReference>("fs_agreementid"); }
			set { TrySetValue("fs_agreementid", value);}
		}

		public IReference JobTemplate
		{
			get { return TryGetValue<IReference>("fs_jobtemplateid"); }
			set { TrySetValue("fs_jobtemplateid", value);}
		}
	}
}
