/*
 * Matches recent phone call-log entries to CRM contacts, accounts and leads by phone number.
 * LoadEntries asks for phone permissions, then reads the device call log into QueryItem rows in
 * pages. Start runs WorkFn on a background thread. WorkFn resolves each batch of rows added since
 * the last pass, using one fetch per table with a LIKE filter on trailing digits, and raises
 * Finished after each batch. The worker and Abort share the instance lock. Hidden entries are
 * stored by hash code in a static set that all instances share.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Linq;
using Renvaren.UI;

using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.PhoneNumber;
using Renvaren.UI.MonoDroid;
using Android.Content.PM;
using Permission = Android.Content.PM.Permission;

namespace MobileCrm
{
	using IEntityEnumerator = IEnumerator<CallLogEntry>;

	public class CallImport
	{
		/// <summary>
		/// One call-log row plus the CRM record it resolved to. ID stays Guid.Empty until a match
		/// is found.
		/// </summary>
		public class QueryItem
		{
			#region Public
			public CallLogEntry Entry;
			public PhoneNumber PhoneNumber;
            public string Name;
            public string Logical;
            public Guid ID;

            public QueryItem(CallLogEntry entry)
            {
                Entry = entry;
                // Hidden state is restored from the static set, so a hidden entry stays hidden in
                // later imports during the same process.
                _Hidden = HiddenEntries.Contains(entry.GetHashCode());
                PhoneNumber = new PhoneNumber(Entry.Number);
            }

		    /// <summary>
		    /// Returns null until SetEntity has assigned a non-empty ID.
		    /// </summary>
		    public IReference Reference
		    {
		        get { return ID == Guid.Empty ? null : new Data.Reference(ID, Logical, Name); }
		    }
            #endregion

            #region Internal
            /// <summary>
            /// Builds a SQL LIKE pattern from the last SqlQueryDigits digits of the number, with
            /// '%' around and between every digit, so any separators stored in CRM still match.
            /// Example: "555-0123" has digits 5550123; the last six are taken right to left, giving
            /// "%5%5%0%1%2%3%". A number with fewer digits uses all of them ("123" gives
            /// "%1%2%3%"), and a number with no digits gives "%".
            /// </summary>
            internal string QueryString
            {
                get
                {
                    string number = Entry.Number;
                    const int Digits = SqlQueryDigits;

                    // The buffer is filled from the end. j counts the digit slots still free, so
                    // the result starts at index 2*j.
                    char[] str = new char[Digits * 2 + 1];
                    int j = Digits;
                    str[2 * j] = '%';

                    for (int i = number.Length - 1; i >= 0 && j > 0; i--)
                    {
                        if (number[i] >= '0' && number[i] <= '9')
                        {
                            j--;
                            str[2 * j] = '%';
                            str[2 * j + 1] = number[i];
                        }
                    }
                    return new string(str, 2 * j, str.Length - 2 * j);
                }
            }

		    private bool _Hidden;
		    internal bool Hidden
		    {
		        get { return _Hidden; }
		        // Keeps the static HiddenEntries set in step with the flag. Comparing with the old
		        // value first avoids adding the same hash twice or removing one that isn't there.
		        set
		        {
		            if (value != _Hidden)
		            {
		                _Hidden = value;
		                if (_Hidden)
		                    HiddenEntries.Add(Entry.GetHashCode());
		                else
		                    HiddenEntries.Remove(Entry.GetHashCode());
		            }
		        }
		    }

		    internal void SetEntity(Guid id, string table, string name)
            {
                ID = id;
                Logical = table;
                Name = name;
            }
            #endregion
		}

		private const int SqlQueryDigits = 6;
        /// <summary>
        /// Static and keyed by CallLogEntry hash code, so it outlives any one CallImport instance.
        /// </summary>
        private static readonly Collection<int> HiddenEntries = new Collection<int>();

		private Thread m_Thread;
		/// <summary>
		/// Left on the next unread entry between paged LoadEntries calls, and set to null once the
		/// log is exhausted.
		/// </summary>
		private IEntityEnumerator _CallLogEnumerator;
		private List<QueryItem> _Entries = new List<QueryItem>();
		private bool _Aborted;
		/// <summary>
		/// Index into _Entries. Rows below it have already been resolved, and WorkFn only queries
		/// the rows from here to the end.
		/// </summary>
		private int _nResolvedItems;
        private bool _loaded;

	    public void LoadEntries(int maxCount, Action entriesLoaded)
	    {            
	       LoadEntries(maxCount, DateTime.MinValue, entriesLoaded);
	    }

		/// <summary>
		/// Does nothing once the whole log has been read. Otherwise the permission callback decides
		/// whether loading happens at all. entriesLoaded is called only when DoLoadEntries runs, so
		/// it is never called if ReadCallLog is denied or the log is empty.
		/// </summary>
		public void LoadEntries(int maxCount, DateTime dateLimit, Action entriesLoaded)
		{
            if (!_loaded)
		    {
                BaseActivity.Instance.CheckPermissions(new[] { Android.Manifest.Permission.ReadPhoneState, Android.Manifest.Permission.ReadCallLog },
                    (permissions, results) =>
                        {
                            var phone = Platform.GetService<IPhoneService>();
                            if (phone == null) return;
                            for (int i = 0; i < permissions.Length; i++)
                            {
                                // A granted ReadPhoneState lets the numbering plan be set from the
                                // IMSI before any PhoneNumber is parsed from log entries. The
                                // enumerator is created only once, so later pages continue where
                                // the last one stopped.
                                if (permissions[i] == Android.Manifest.Permission.ReadPhoneState && results[i] == Permission.Granted)
                                    PhoneNumber.InitializeNumberingPlan(phone.IMSI);
                                else if (permissions[i] == Android.Manifest.Permission.ReadCallLog && results[i] == Permission.Granted && _CallLogEnumerator == null)
                                    _CallLogEnumerator = GetEnumerator();
                            }
                            if (_CallLogEnumerator != null)
                                DoLoadEntries(maxCount, dateLimit, entriesLoaded);
                        });
		    }
		}

	    /// <summary>
	    /// Advances once before returning, so Current is valid for the do-while loop in
	    /// DoLoadEntries. Returns null when there is no phone service, the log is empty, or reading
	    /// it throws.
	    /// </summary>
	    private IEntityEnumerator GetEnumerator()
	    {
	        IEntityEnumerator enumerator = null;
	        var service = Platform.GetService<IPhoneService>();
	        if (service != null)
	        {
	            try
	            {
	                enumerator = service.CallLogEnumerator;
	                if (!enumerator.MoveNext())
	                    enumerator = null;
	            }
	            catch
	            {
	                enumerator = null;
	            }
	        }
	        return enumerator;
	    }

        /// <summary>
        /// Reads entries into _Entries. The enumerator must already be positioned on a valid entry.
        /// </summary>
        private void DoLoadEntries(int maxCount, DateTime dateLimit, Action entriesLoaded)
        {
            int nLoaded = 0;
            do
            {
                var entry = _CallLogEnumerator.Current;
                // Skips entries of unknown type and calls with zero duration. These neither count
                // toward maxCount nor stop the loop.
                if (entry != null && entry.Type != CallLogEntry.EntryType.Unknown && entry.Duration > TimeSpan.Zero)
                {
                    // Stops at the first kept entry at or before dateLimit without marking the log
                    // as loaded. With DateTime.MinValue this never happens.
                    if (entry.StartTime <= dateLimit)
                    {
                        if (entriesLoaded != null)
                            entriesLoaded();
                        return;
                    }
                    if (!HiddenEntries.Contains(entry.GetHashCode()))
                    {
                        _Entries.Add(new QueryItem(entry));
                        // Paging: with maxCount 20, the 20th added entry ends the page. If more
                        // entries exist, the enumerator is kept for the next call. Otherwise the
                        // loop ends and the log is marked loaded. A maxCount of 0 or less never
                        // matches, so the whole log is read.
                        if (++nLoaded == maxCount)
                        {
                            if (_CallLogEnumerator.MoveNext())
                            {
                                if (entriesLoaded != null)
                                    entriesLoaded();
                                return;
                            }
                            break;
                        }
                    }
                }
            }
            while (_CallLogEnumerator.MoveNext());

            // Reached only when the log is exhausted. Setting _loaded makes further LoadEntries
            // calls no-ops.
            _CallLogEnumerator = null;
            _loaded = true;
            if (entriesLoaded != null)
                entriesLoaded();
        }

		public List<QueryItem> Entries
		{
			get { return _Entries; }
		}

		public bool BackgroundProcessing
		{
			get { return m_Thread != null; }
		}

		public event EventHandler Finished;

		/// <summary>
		/// Starts a worker only if there are unresolved rows and no worker is running. m_Thread is
		/// cleared in WorkFn's finally block, which lets a later call start a new one.
		/// </summary>
		public void Start()
		{
			if (_nResolvedItems < _Entries.Count && m_Thread == null)
			{
				_Aborted = false;
				m_Thread = new Thread(WorkFn) { IsBackground = true };
				m_Thread.Start();
			}
		}

		/// <summary>
		/// Sets the flag, then takes and releases the instance lock. The wait ends once the worker
		/// has left its current locked batch. Code between batches is not waited for.
		/// </summary>
		public void Abort()
		{
			_Aborted = true;
			if (!Monitor.TryEnter(this))
				Monitor.Enter(this);
			Monitor.Exit(this);
		}

		/// <summary>
		/// Assigns the given record to every row that is still unresolved and has an equal number.
		/// Rows that were already resolved keep their match.
		/// </summary>
		public void AssignPhone(PhoneNumber phone, IReference reference)
		{
			foreach (var entry in Entries)
			{
                if (entry.ID == Guid.Empty && phone.Equals(entry.PhoneNumber))
                {
                    entry.SetEntity(reference.Id, reference.EntityName, reference.PrimaryName);
                }
			}
		}

		/// <summary>
		/// Each pass takes the rows added since the previous pass as [start, end), queries them
		/// under the lock, then raises Finished outside it. The loop then picks up any rows loaded
		/// in the meantime and ends when none remain.
		/// </summary>
		void WorkFn()
		{
			try
			{
				while (!_Aborted)
				{
					lock (this)
					{
						int start, end;
						end = _Entries.Count;
						start = _nResolvedItems;
						if (_Aborted || end <= start)
							break;
						// Chooses which set of tables to query based on whether the "phonecall"
						// entity is enabled. Tables are queried in order, and later tables skip
						// rows that are already matched, so contacts take precedence over
						// accounts, and accounts over leads.
						if (Metadata.IsEntityEnabled ("phonecall")) {
							QueryTable (start, end, "contact", "contactid", "fullname", "mobilephone", "telephone1");
							QueryTable (start, end, "account", "accountid", "name", "telephone1");
							QueryTable (start, end, "lead", "leadid", "fullname", "mobilephone", "telephone1");
						} else {
							QueryTable (start, end, "sf_contact", "id", "name", "mobilephone", "phone", "otherphone", "homephone");
							QueryTable (start, end, "sf_account", "id", "name", "phone");
							QueryTable (start, end, "sf_lead", "id", "name", "mobilephone", "phone");
						}

                        // Rows still unmatched get a localized "[Unknown]" name. _nResolvedItems
                        // moves forward only when the batch was not aborted, so an aborted batch
                        // is queried again by the next Start.
                        if (!_Aborted)
                        {
                            for (int i = start; i < end; i++)
                            {
                                QueryItem query = _Entries[i];
                                if (query.ID == Guid.Empty)
                                    query.Name = "[" + Localization.Get("CallImport.Unknown") + "]";
                            }
                            _nResolvedItems = end;
                        }

                        if (_Aborted)
                        {
                            // The flag is reset before returning, so the next Start runs normally.
                            // No Finished event is raised for an aborted batch.
                            _Aborted = false;
                            return;
                        }
					}

					if (Finished != null)
						Finished(this, EventArgs.Empty);
				}
			}
			catch (Exception e)
			{
				// Reports the failure so the caller is not left waiting for a batch that never ends.
				var handler = Finished;
				if (handler != null)
					handler(this, new UnhandledExceptionEventArgs(e, false));
			}
			finally
			{
				m_Thread = null;
			}
		}

		/// <summary>
		/// Adds an OR filter with one LIKE condition per phone field and distinct pattern. For
		/// example, two phone fields and three distinct patterns give six conditions. Returns false
		/// when every row in the range is already resolved or hidden, so the caller skips the
		/// fetch.
		/// </summary>
		private bool MakeQueryExpression(Fetch fetch, int start, int end, IEnumerable<string> phoneFields)
		{
			List<string> set = new List<string>();

			for (int i = start; i < end; i++)
			{
				QueryItem query = _Entries[i];
				if (query.ID == Guid.Empty && !query.Hidden)
				{
					string number = query.QueryString;                        
					if (!set.Contains(number))
						set.Add(number);
				}
			}

			if (set.Count <= 0)
				return false;

            Filter filter = fetch.Entity.Filter;
            filter.Operator = "or";

            foreach (string field in phoneFields)
                foreach (string number in set)
                    filter.Where(field, "like", number);
		    return true;
		}

		/// <summary>
		/// phoneFields starts with the id field and the name field, followed by the phone fields.
		/// Only the fields after the first two go into the filter, but all of them are requested.
		/// </summary>
		private void QueryTable(int start, int end, string table, params string[] phoneFields)
		{
		    if (_Aborted || !Metadata.IsEntityEnabled(table))
                return;

            var fetch = new Fetch(table);
			if (!MakeQueryExpression(fetch, start, end, phoneFields.Skip(2)))
				return;

			foreach (string name in phoneFields)
				fetch.Entity.AddAttribute(name, true);

			foreach (DynamicEntity entity in DynamicRepository.ExecuteFetch(fetch, false))
			{
				if (_Aborted)
					return;

				Guid id = entity.Id;
			    string primaryName = entity.PrimaryName;

                // The LIKE filter only narrows the results. The actual match is PhoneNumber.Equals
                // against each unresolved row, and every field in phoneFields is checked as long
                // as its value is a string.
                foreach (var field in phoneFields)
			    {
                    object value;
                    if (entity.TryGetValue(field, out value) && value is string)
                    {
                        var phoneText = value as string;
                        var phone = new PhoneNumber(phoneText);
                        for (int i = start; i < end; i++)
                        {
                            var query = _Entries[i];
                            if (query.ID == Guid.Empty && query.PhoneNumber.Equals(phone))
                            {
                                query.SetEntity(id, table, primaryName);
                            }
                        }
                    }
			    }
            }
		}
	}
}
