/*
 * Holds the choices for closing a quote. Most values are stored as keyed entries in one
 * dictionary, while Won, CalculateRevenue and StatusCode are plain properties kept outside it. The
 * Dictionary property returns that same dictionary, so values set through the other properties
 * appear there under the keys shown.
 */
using System;
using System.Collections.Generic;
using Renvaren.Data;
using MobileCrm.Model;
using MobileCrm.Data;

namespace MobileCrm.Controllers.Sales
{
    public class QuoteCloseEntity
    {
        public bool Won { get; set; }
        public bool CloseOpportunity
        {
            // The indexer throws if the key was never set, and the cast to bool throws if the
            // entry is null, so set this before reading it.
            get { return (bool)m_dict["CloseOpportunity"]; }
            set { m_dict["CloseOpportunity"] = value; }
        }

        public bool CalculateRevenue { get; set; }
        public bool ReviseQuote
        {
            get { return (bool)m_dict["ReviseQuote"]; }
            set { m_dict["ReviseQuote"] = value; }
        }

        public QuoteStatus StatusCode { get; set; }
        public Guid? OpportunityId
        {
            get { return (Guid?)m_dict["opportunityid"]; }
            set { m_dict["opportunityid"] = value; }
        }
        public decimal? ActualRevenue
        {
            get { return (decimal?)m_dict["actualrevenue"]; }
            set { m_dict["actualrevenue"] = value; }
        }
        public DateTime? ActualEnd
        {
            get
            {
                // The setter stores the date as UTC and this converts it back to local time; a
                // null entry stays null.
                var date = (DateTime?)m_dict["actualend"];
                return date != null ? date.Value.ToLocalTime() : (DateTime?)null;
            }
            set
            {
                if (value != null)
                {
                    value = new DateTime?(value.Value.ToUniversalTime());
                }
                m_dict["actualend"] = value;
            }
        }
        public string Description
        {
            get { return (string)m_dict["description"]; }
            set { m_dict["description"] = value; }
        }

        public int OpportunityStatus
        {
            get { return (int)m_dict["OpportunityStatus"]; }
            set { m_dict["OpportunityStatus"] = value; }
        }

        public Dictionary<string, object> Dictionary
        {
            get { return m_dict; }
        }

        private Dictionary<string, object> m_dict = new Dictionary<string, object>();
    }
}
