/*
 * Holds the state of one Graph-based Exchange sync run: the account, the Graph service and client,
 * sync settings copied from configuration, and a set of counters. CreateInstance builds the
 * context and connects it, so services that receive it already have a Client. The context also
 * offers helpers that write email recipients into the party fields of CRM entities. It can produce
 * a diagnostic summary of the run's timings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Microsoft.Graph;
using Microsoft.Graph.Me.CalendarView;
using Microsoft.Graph.Me.Calendars.Item.CalendarView;
using Microsoft.Graph.Me.MailFolders.Item.Messages;
using Microsoft.Graph.Me.MailFolders.Item.Messages.Item.Move;
using Microsoft.Graph.Models;

using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Integration;
using Renvaren.Data;

namespace MobileCrm.Data.Exchange
{
    class GraphApiSyncContext : SyncContext
    {
        internal GraphService Service;

        internal ExchangeAccount Account;

        internal GraphServiceClient Client;

        internal int cntMyEmailsReadFlagChanged;

        internal int cntMyEmailsMoved;

        internal int cntEmailsAdded;

        internal int cntEmailsDeleted;

        internal int cntEmailsReadFlagChanged;

        internal int cntEmailsFlagsUpdated;

        string _sourceId;

        #region Constructor...
        /// <summary>
        /// Reads the sync windows and flags from the global Exchange configuration. The user email,
        /// thread tracking and source id come from the given account, which must not be null here.
        /// </summary>
        public GraphApiSyncContext(IDatabase db, ExchangeAccount account, Func<string, int, int, bool> progressCallback)
            : base(db, progressCallback)
        {
            Account = account;
            _sourceId = account.GetAccountId();

            var config = Configuration.Instance.Exchange;
            DaysToSync = config.DaysToSync;
            CalendarDaysToSync = config.CalendarDaysToSync;
            MarkPastAppointmentAsCompleted = config.MarkPastAppointmentAsCompleted;
            DaysToExpand = config.DaysToExpand;
            CurrentUserEmail = account.Email;
            TrackThreads = account.TrackThreads;
        }

        internal static SyncContext CreateInstance(IDatabase db, ExchangeAccount account, Func<string, int, int, bool> progressCallback)
        {
            // A null account falls back to the one loaded from configuration, so callers may leave
            // it out.
            if (account == null)
                account = ServerAccount.Load<ExchangeAccount>(Configuration.Instance);

            var context = new GraphApiSyncContext(db, account, progressCallback);
            // Because the factory connects before returning, every context it creates already has
            // its Client set.
            context.Connect(Configuration.Instance.Settings.IdentityProvider);
            return context;
        }
        #endregion

        internal override Source Source
        {
            get { return Source.Exchange; }
        }

        internal override string SourceId
        {
            get { return _sourceId; }
        }

        string Version
        {
            get { return "Exchange2016"; }
        }

        /// <summary>
        /// Service and Client are created only while still null. Calling Connect again keeps the
        /// existing client instead of building a new one.
        /// </summary>
        internal void Connect(IIdentityProvider identityProvider)
        {
            SetTitle("Exchange: Connect");
            if (Service == null)
                Service = new GraphService();

            if (Client == null)
                Client = Service.GetGraphClient(identityProvider, Account);
        }

        #region Email part...
        /// <summary>
        /// If the property holds an ActivityPartyList, its contents are replaced by one party per
        /// recipient, with address and display name. Otherwise each address is added as a string
        /// through EmailService, passing true where the single-recipient AddParty passes false.
        /// </summary>
        internal void AddPartyList(DynamicEntity entity, string propertyName, IEnumerable<Recipient> addresses)
        {
            //here we also support two-way activityparty entity if that's deployed in a new CRM version
            ActivityPartyList apl = entity.TryGetValue<ActivityPartyList>(propertyName);
            if (apl != null)
            {
                apl.Clear();

                foreach (Recipient parti in addresses)
                    AddParty(apl, parti.EmailAddress.Address, parti.EmailAddress.Name);
            }
            else
            {
                foreach (Recipient parti in addresses)
                    EmailService.TryAddPartyAsString(entity, propertyName, parti.EmailAddress.Address, true);
            }
        }

        /// <summary>
        /// A null recipient leaves the entity untouched. Otherwise any existing party list is
        /// cleared, so the field holds exactly this one party.
        /// </summary>
        internal void AddParty(DynamicEntity entity, string propertyName, Recipient address)
        {
            if (address != null)
            {
                //here we also support two-way activityparty entity if that's deployed in a new CRM version
                ActivityPartyList apl = entity.TryGetValue<ActivityPartyList>(propertyName);
                if (apl != null)
                {
                    apl.Clear();
                    AddParty(apl, address.EmailAddress.Address, address.EmailAddress.Name);
                }
                else
                {
                    EmailService.TryAddPartyAsString(entity, propertyName, address.EmailAddress.Address, false);
                }
            }
        }
        #endregion

        #region Diagnostics...
        /// <summary>
        /// Builds an XML-like element of timings in milliseconds. Cleanup appears only above 50 ms,
        /// contacts and calendar only above 100 ms, and the Error child only for a non-null error.
        /// For example, dt_connect=300, dt_emails=700, dt_total=1200, small other values and no
        /// error give one element with Connect='300ms', TotalEmailSync='700ms' and
        /// TotalTim='1200ms', and no children.
        /// </summary>
        internal string GetSyncSummary(int dt_total, int dt_connect, int dt_folders, int dt_emails, int dt_contacts, int dt_calendar, int dt_cleanup, string error)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<Exchange Server='").Append(Version).Append('\'')
                .Append(" Client='V").Append(Configuration.Instance.Exchange.Version).Append('\'')
                .Append(" DaysToSync='").Append(DaysToSync).Append('\'')
                .Append(" Connect='").Append(dt_connect).Append("ms'")
                .Append(" TotalEmailSync='").Append(dt_emails).Append("ms'");

            if (dt_cleanup > 50)
                sb.Append(" Cleanup='").Append(dt_cleanup).Append("ms'");

            sb.Append(" TotalTim='").Append(dt_total).Append("ms'");
            sb.AppendLine(">");

            if (dt_contacts > 100)
                sb.Append("\t<Contacts Tim='").Append(dt_contacts).AppendLine("ms'/>");

            if (dt_calendar > 100)
                sb.Append("\t<Calendar DaysToSync='").Append(CalendarDaysToSync).Append("'").Append(" Tim='").Append(dt_calendar).AppendLine("ms'/>");

            if (error != null)
                sb.Append("\t<Error>").Append(error).AppendLine("</Error>");

            sb.Append("</Exchange>");

            return sb.ToString();
        }
        #endregion
    }
}
