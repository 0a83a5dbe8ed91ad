using System;
using System.Collections.Generic;
using Renvaren.Data;
using MobileCrm.Model;
using MobileCrm.Data;

namespace MobileCrm.Controllers.Sales
{
	/// <summary>
	/// Strong typed Opportunity close entity
	/// </summary>
	public class OpportunityCloseEntity
	{

		/// <summary>
		/// Gets or sets Won
		/// </summary>
		public Boolean Won
		{
			get; set;
		}

		/// <summary>
		/// Gets or sets StatusCode
		/// </summary>
		public OpportunityStatus StatusCode
		{
			get; set;
		}

		/// <summary>
		/// Gets or sets ActualRevenue
		/// </summary>
		public Decimal? ActualRevenue
		{
			// Throws when the key has never been set, because the indexer has no default.
			get { return (Decimal?)m_dict["actualrevenue"]; }
			set { m_dict["actualrevenue"] = value; }
		}

		/// <summary>
		/// Gets or sets ActualEnd
		/// </summary>
		public DateTime? ActualEnd
		{
			get 
			{
				// The dictionary holds UTC. A time-zone-independent value only has its kind
				// relabeled, so the clock time stays the same: 14:00 stays 14:00 in any zone.
				DateTime? val = (DateTime?)m_dict["actualend"];
				if (val != null)
				{
					if (IsTimeZoneIndependent)
						return DateTimeExt.SpecifyKind(val.Value, DateTimeKind.Local);
					return val.Value.ToLocalTime(); 
				}
				return null;
			}
			set
			{
				if (value != null)
				{
					// Mirror of the getter. Independent values keep their clock time marked as
					// UTC; others are converted to UTC.
					if (IsTimeZoneIndependent)
						value = DateTimeExt.SpecifyKind(value.Value, DateTimeKind.Utc);
					else
						value = value.Value.ToUniversalTime(); 
				}
				m_dict["actualend"] = value;
			}
		}

		/// <summary>
		/// Reads the opportunity's actualclosedate metadata. If it is missing, the value is treated
		/// as time-zone dependent.
		/// </summary>
		private bool IsTimeZoneIndependent
		{
			get
			{
				MetaEntity metaEntity = Metadata.TryGetEntity("opportunity");
				if (metaEntity != null)
				{
					MetaProperty prop = metaEntity["actualclosedate"];
					return prop != null && prop.IsTimeZoneIndependent;
				}
				return false;
			}
		}

		/// <summary>
		/// Gets or sets Description
		/// </summary>
		public String Description
		{
			get { return (String)m_dict["description"]; }
			set { m_dict["description"] = value; }
		}

		/// <summary>
		/// Only the Id is written to the dictionary; the full reference is held only on this
		/// object.
		/// </summary>
		private IReference m_competitorId;

		/// <summary>
		/// Gets or sets CompetitorId
		/// </summary>
		public IReference CompetitorId
		{
			get
			{
				return m_competitorId;
			}
			set
			{
				m_competitorId = value;
				if (m_competitorId != null)
				{
					m_dict["competitorid"] = m_competitorId.Id;
				}
				else
				{
					m_dict["competitorid"] = null;
				}
			}
		}

		/// <summary>
		/// Gets the internal values dictionary
		/// </summary>
		public Dictionary<string, object> Dictionary
		{
			// Backing values keyed by CRM attribute names. Won and StatusCode are not stored here.
			get { return m_dict; }
		}

		private Dictionary<string, object> m_dict = new Dictionary<string, object>();
	}
}
