/*
 * Collects performance and usage analytics in a single shared logger. It gathers UI events as
 * millisecond offsets from the session start, keyed aggregates (count, min, max, sum, average),
 * used feature names and sync status text, each gated by PerfLogFlags derived from settings and
 * connection speed. SubmitData turns the current session into a hashed text block and queues it,
 * keeping at most three pending. A timer or a sync event then starts a background thread that pops
 * queued blocks and POSTs them gzip-compressed. Initialize reloads blocks that Shutdown wrote to a
 * file, and all shared state is guarded by lock(this).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;

namespace MobileCrm
{
	/// <summary>
	/// Bits are combined as a mask. On a slow connection SetupLog ANDs the configured level with
	/// Features, so only that bit can survive there. All = -1 sets every bit.
	/// </summary>
	[Flags] public enum PerfLogFlags
	{
		/// <summary>
		/// Nothing will be logged except for opening the session
		/// </summary>
		None = 0x0000,
		/// <summary>
		/// Logs UI events (form events and entity operations)
		/// </summary>
		UIEvents = 0x0001,
		/// <summary>
		/// Logs which application features were used
		/// </summary>
		Features = 0x0002,
		/// <summary>
		/// Logs all synchronization events with all their parameters
		/// </summary>
		SyncDetails = 0x0008,
		/// <summary>
		/// Logs web call events
		/// </summary>
		WebCalls = 0x0010,
		/// <summary>
		/// Authentication, updating list of organizations for current user
		/// </summary>
		OnlineRepository = 0x0020,
		/// <summary>
		/// Workflow events
		/// </summary>
		Workflow = 0x0040,
		/// <summary>
		/// JavaScript bridge events
		/// </summary>
		JSBridge = 0x0080,
		/// <summary>
		/// Log security manager requests and security rules changes
		/// </summary>
		SecurityMan = 0x0100,
		/// <summary>
		/// Init form semi debug logging
		/// </summary>
		InitForm = 0x0200,
		/// <summary>
		/// Log all available events
		/// </summary>
		All = -1,
	}
}

namespace MobileCrm.Data
{
	// perfomance logging
	
	enum AggregateEventType
	{
		/// <summary>
		/// Together with category and event name, the type is the key AggregateEventList uses to
		/// find an existing aggregator to update.
		/// </summary>
		Min = 1,
		Max = 2,
		Sum = 3,
		Count = 4,
		Avg = 5,
	}

	/// <summary>
	/// The payload is written with ToString, so it must not be null. For example, offset 1500 with
	/// payload "Form.Open" serializes as "1500;Form.Open".
	/// </summary>
	class LogEvent { // accumulated form events during session
		int timeOffset;
		object data;

		public LogEvent(int timeOffset, object data)
		{
			this.timeOffset = timeOffset;
			this.data = data;
		}

		public string Serialize()
		{
			return timeOffset.ToString(CultureInfo.InvariantCulture) + ";" + data.ToString();
		}

		/// <summary>
		/// Rebuilds the absolute time by adding the stored offset in milliseconds to the given
		/// session start.
		/// </summary>
		public DateTime GetDate(DateTime startTime)
		{
			return startTime.AddMilliseconds(timeOffset);
		}
	}

	/// <summary>
	/// Each aggregator serializes to one semicolon-separated line. CheckValid therefore rejects ';'
	/// or a newline in names, and because of the Conditional attribute its calls exist only in
	/// DEBUG builds.
	/// </summary>
	abstract class AggregateEvent {
		public AggregateEventType type;
		public string categoryName;
		public string eventName;

		public abstract string Serialize();

		[Conditional("DEBUG")]
		protected void CheckValid()
		{
			if (categoryName == null || categoryName.IndexOf(';') >= 0 || categoryName.IndexOf('\n') >= 0
				|| eventName == null || eventName.IndexOf(';') >= 0 || eventName.IndexOf('\n') >= 0)
				throw new Exception("InvalidAggregatedEvent");
		}

		/// <summary>
		/// Values below 10000 or at least 10,000,000 use four significant digits, e.g. 1234.567
		/// -&gt; "1235" and 12345678 -&gt; "1.235E+07". Values in between are whole numbers, e.g.
		/// 12345.6 -&gt; "12346".
		/// </summary>
		protected static string ToString(double x)
		{
			return (x < 10000 || x >= 10000000) ? x.ToString("G4", CultureInfo.InvariantCulture) : x.ToString("F0", CultureInfo.InvariantCulture);
		}

		protected static string ToString(int x)
		{
			return x.ToString(CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// The first value seeds the minimum, and Update keeps the smaller value.
	/// </summary>
	class AggregateMinEvent : AggregateEvent {
		protected double data;

		public AggregateMinEvent(string categoryName, string eventName, double data)
		{
			this.categoryName = categoryName;
			this.eventName = eventName;
			this.data = data;
			this.type = AggregateEventType.Min;
		}

		public override string Serialize()
		{
			return "Min" + ";" + categoryName + ";" + eventName + ";" + ToString(data);
		}

		public void Update(double data)
		{
			if (this.data > data)
				this.data = data;
		}
	}

	/// <summary>
	/// The first value seeds the maximum, and Update keeps the larger value.
	/// </summary>
	class AggregateMaxEvent : AggregateEvent {
		protected double data;

		public AggregateMaxEvent(string categoryName, string eventName, double data)
		{
			this.categoryName = categoryName;
			this.eventName = eventName;
			this.data = data;
			this.type = AggregateEventType.Max;
		}

		public override string Serialize()
		{
			return "Max" + ";" + categoryName + ";" + eventName + ";" + ToString(data);
		}

		public void Update(double data)
		{
			if (this.data < data)
				this.data = data;
		}
	}

	/// <summary>
	/// Running total seeded by the first value.
	/// </summary>
	class AggregateSumEvent : AggregateEvent {
		protected double data;

		public AggregateSumEvent(string categoryName, string eventName, double data)
		{
			this.categoryName = categoryName;
			this.eventName = eventName;
			this.data = data;
			this.type = AggregateEventType.Sum;
		}

		public override string Serialize()
		{
			return "Sum" + ";" + categoryName + ";" + eventName + ";" + ToString(data);
		}

		public void Update(double data)
		{
			this.data += data;
		}
	}

	/// <summary>
	/// Integer counter; LogCountEvent passes 1 per call, so it counts calls.
	/// </summary>
	class AggregateCountEvent : AggregateEvent {
		protected int count;

		public AggregateCountEvent(string categoryName, string eventName, int data)
		{
			this.categoryName = categoryName;
			this.eventName = eventName;
			this.count = data;
			this.type = AggregateEventType.Count;
		}

		public override string Serialize()
		{
			return "Count" + ";" + categoryName + ";" + eventName + ";" + ToString(count);
		}

		public void Update(int count)
		{
			this.count += count;
		}
	}

	/// <summary>
	/// Keeps a running mean together with the sample count and extremes, serialized as
	/// "Avg;category;name;count;mean;min;max".
	/// </summary>
	class AggregateAvgEvent : AggregateEvent {
		protected int count;
		protected double data;
		protected double min;
		protected double max;

		public AggregateAvgEvent(string categoryName, string eventName, double data)
		{
			this.categoryName = categoryName;
			this.eventName = eventName;
			this.count = 1;
			this.data = this.min = this.max = data;
			this.type = AggregateEventType.Avg;
		}

		public override string Serialize()
		{
			return "Avg" + ";" + categoryName + ";" + eventName + ";" + ToString(count) + ";" + ToString(data) + ";" + ToString(min) + ";" + ToString(max);
		}

		public void Update(double data)
		{
			// The mean is multiplied back into a total before the new value is added. Example:
			// mean 4 over count 2 plus value 10 gives (8+10)/3 = 6.
			this.data = this.data * count + data;
			count++;
			this.data /= count;
			if (min > data) min = data;
			if (max < data) max = data;
		}
	}

	/// <summary>
	/// The lookup is a linear search on type, category and name. A miss creates the typed
	/// aggregator, seeded with count for Count and with data otherwise. A hit casts to the class
	/// the same type created and updates it, and an unlisted type adds nothing.
	/// </summary>
	class AggregateEventList : List<AggregateEvent> {
		public void Add(AggregateEventType type, string categoryName, string eventName, int count, double data)
		{
			AggregateEvent e = null;
			foreach (AggregateEvent ee in this)
			{
				if (ee.type == type && ee.categoryName == categoryName && ee.eventName == eventName)
				{
					e = ee;
					break;
				}
			}
			if (e == null)
			{
				switch (type)
				{
					case AggregateEventType.Min:
						Add(new AggregateMinEvent(categoryName, eventName, data));
						break;
					case AggregateEventType.Max:
						Add(new AggregateMaxEvent(categoryName, eventName, data));
						break;
					case AggregateEventType.Sum:
						Add(new AggregateSumEvent(categoryName, eventName, data));
						break;
					case AggregateEventType.Count:
						Add(new AggregateCountEvent(categoryName, eventName, count));
						break;
					case AggregateEventType.Avg:
						Add(new AggregateAvgEvent(categoryName, eventName, data));
						break;
				}
			}
			else
			{
				switch (type)
				{
					case AggregateEventType.Min:
						((AggregateMinEvent)e).Update(data);
						break;
					case AggregateEventType.Max:
						((AggregateMaxEvent)e).Update(data);
						break;
					case AggregateEventType.Sum:
						((AggregateSumEvent)e).Update(data);
						break;
					case AggregateEventType.Count:
						((AggregateCountEvent)e).Update(count);
						break;
					case AggregateEventType.Avg:
						((AggregateAvgEvent)e).Update(data);
						break;
				}
			}
		}

		/// <summary>
		/// Returns null when empty; otherwise joins the lines with '\n' and adds no trailing
		/// newline, which the session Serialize appends itself.
		/// </summary>
		public string Serialize()
		{
			if (Count == 0)
				return null;

			StringBuilder sb = new StringBuilder(1024);
			bool first = true;
			foreach (AggregateEvent a in this)
			{
				if (first)
					first = false;
				else
					sb.Append('\n');
				sb.Append(a.Serialize());
			}
			return sb.ToString();
		}
	}

	public partial class EventLogger {
		
		/// <summary>
		/// File layout: a 4-byte session count, then for each session a 4-byte length and that many
		/// UTF-8 bytes. BitConverter uses the machine's byte order.
		/// </summary>
		const string unsentDataFile = "EventLogger.unsent";
		/// <summary>
		/// Once three sessions are pending, SubmitData queues nothing more, and the current
		/// session's data is still cleared.
		/// </summary>
		const int maxUnsentSessions = 3;

		bool m_sending = false;
		System.Threading.Timer m_eventTimer;
		/// <summary>
		/// Copied from PerfLogUploadFrequency. Negative means a timer period in seconds, positive
		/// means a pending-item threshold checked each minute, and zero means sending after each
		/// sync event.
		/// </summary>
		int m_sendCriterion = 0;
		/// <summary>
		/// Caps m_formEvents so later UI events are dropped until Clear. It also serves as the
		/// initial capacity of the sync-event builder.
		/// </summary>
		const int m_maxFormEvents = 1000;
		const int minTimerFrequency = 60000;

		bool _Active;
		bool _FastConnection;
		public static EventLogger Instance { get; private set; }

		PerfLogFlags m_flags = PerfLogFlags.None;
		bool m_bNewSession; // true until this session has been sent
		string m_sessionId; // client session Id
		DateTime m_sessionStart;
		/// <summary>
		/// Environment.TickCount at session start; UI event offsets are measured from it.
		/// </summary>
		int m_sessionStartTicks;
		string m_header; // serialized header
		string m_appVersion; // serialized Application version
		/// <summary>
		/// Serialized sessions waiting for upload. ThreadSender and Shutdown set it to null once it
		/// is drained.
		/// </summary>
		List<string> m_sessionQueue;

		List<LogEvent> m_formEvents = new List<LogEvent>();
		AggregateEventList m_aggregateEvents = new AggregateEventList();

        /// <summary>
        /// Creates the singleton, whose constructor starts the first session.
        /// </summary>
        static EventLogger()
        {
            Instance = new EventLogger();
        }

		private EventLogger()
		{
			ResetSession();
		}

		/// <summary>
		/// The file is deleted after reading, whether or not the read succeeds, so sessions are not
		/// reloaded twice. On a read error the partly read queue is dropped.
		/// </summary>
		public void Initialize()
		{
			Configuration config = Configuration.Instance;
			if (config.FileExists(unsentDataFile))
			{
				try
				{
					m_sessionQueue = new List<string>();
					using (Stream f = config.OpenFile(unsentDataFile, FileMode.Open))
					{
						byte[] buf = new byte[4];
						f.Read(buf, 0, 4);
						int count = BitConverter.ToInt32(buf, 0);
						for (int i = 0; i < count; i++)
						{
							f.Read(buf, 0, 4);
							int len = BitConverter.ToInt32(buf, 0);
							byte[] data = new byte[len];
							f.Read(data, 0, len);
							string s = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
							m_sessionQueue.Add(s);
						}
					}

				}
				catch (Exception)
				{
					m_sessionQueue = null;
				}
				config.DeleteFile(unsentDataFile);
			}
		}

		/// <summary>
		/// Deactivating stops the timer and detaches the entity handler before the current session
		/// is queued. The queue is then written out for the next Initialize, and a failed write
		/// deletes the partial file.
		/// </summary>
		public void Shutdown()
		{
			SetActive(false, _FastConnection);
			SubmitData();

			if (m_sessionQueue != null && m_sessionQueue.Count > 0)
			{
				Configuration config = Configuration.Instance;
				try
				{
					using (Stream f = config.OpenFile(unsentDataFile, FileMode.Create))
					{
						byte[] buf = BitConverter.GetBytes(m_sessionQueue.Count);
						f.Write(buf, 0, 4);
						foreach (string s in m_sessionQueue)
						{
							byte[] data = System.Text.Encoding.UTF8.GetBytes(s);
							buf = BitConverter.GetBytes(data.Length);
							f.Write(buf, 0, 4);
							f.Write(data, 0, data.Length);
						}
					}
				}
				catch (Exception)
				{
					config.DeleteFile(unsentDataFile);
				}
				m_sessionQueue.Clear();
				m_sessionQueue = null;
			}
		}

		/// <summary>
		/// Acts only when the active state changes or, while active, the connection speed changes.
		/// Becoming active on a slow connection clears events but keeps features.
		/// </summary>
		public void SetActive(bool active, bool fastConnection)
		{
			if (_Active != active || (active && _FastConnection != fastConnection))
			{
				_Active = active;
				_FastConnection = fastConnection;
				SetupLog();

				// active on slow connection -> drop accumulated events
				if (_Active && !_FastConnection)
					Clear(true);
			}
		}

		/// <summary>
		/// The entity handler is detached and reattached only when the UIEvents bit changes, so it
		/// is attached at most once. SetupDataSending then reconciles the upload timer.
		/// </summary>
		public void SetupLog()
		{
			LoginInfo info = Configuration.Instance.Settings;
			PerfLogFlags flags = PerfLogFlags.None;
			if (_Active)
			{
				flags = info.PerfLogLevel;
				// slow connection, do not log events
				if (!_FastConnection)
					flags &= PerfLogFlags.Features;

			}
			if (flags != m_flags)
			{
				if ((m_flags & PerfLogFlags.UIEvents) != 0)
					DynamicEntity.Modified -= LogEntityOperation;
				m_flags = flags;
				if ((m_flags & PerfLogFlags.UIEvents) != 0)
					DynamicEntity.Modified += LogEntityOperation;
			}
			SetupDataSending();
		}
        
		/// <summary>
		/// The header includes the session id, so it differs only when settings it contains change.
		/// In that case the old session is queued and a new id starts.
		/// </summary>
		private void OnConfigChanged()
		{
			// new session after config change
			string header = GetSessionHeader();
			if (header != m_header)
			{
				SubmitData();
				ResetSession();
			}
		}

		/// <summary>
		/// m_sentFeatures is left alone, so a feature already reported this session is not
		/// re-added.
		/// </summary>
		void Clear(bool bKeepFeatures)
		{
			lock (this)
			{
				m_formEvents.Clear();
                m_aggregateEvents.Clear();  
				if (!bKeepFeatures)
					m_features.Clear();
				m_slowestFormCreationTime = 0;
				m_slowestFormName = null;
				m_syncEvents = null;
				m_syncEventsCount = 0;
			}
		}
		
		/// <summary>
		/// Attached only while UIEvents is set. It records each entity change as
		/// "Entity.&lt;operation&gt;.&lt;entity name&gt;".
		/// </summary>
		void LogEntityOperation(object sender, EntityModifiedEventArgs args) {
			lock (this)
			{
				string name = args.EntityName;
				EntityOperation op = args.Operation;
				string msg = "Entity." + op.ToString() + "." + name; 
				Capture(Category.Entity, msg);
				int ts = Environment.TickCount - m_sessionStartTicks;
				LogUIEvent(ts, msg);
			}
		}

		/// <summary>
		/// Callers hold the lock.
		/// </summary>
		void LogUIEvent(int ts, string msg) {
			if (m_formEvents.Count < m_maxFormEvents)
			{
				LogEvent evt = new LogEvent(ts, msg);
				m_formEvents.Add(evt);
			}
		}

		public void LogFormEvent(string msg) {
			Capture(Category.Form, msg);
			if ((m_flags & PerfLogFlags.UIEvents) != 0)
			{
				lock (this)
				{
					int ts = Environment.TickCount - m_sessionStartTicks;
					LogUIEvent(ts, msg);
				}
			}
		}

		/// <summary>
		/// The offset is taken against the UTC session start, so timestamps before the session
		/// start give negative offsets.
		/// </summary>
		public void LogTimedEvent(DateTime timeStamp, string msg)
		{
			if ((m_flags & PerfLogFlags.UIEvents) != 0)
			{
				lock (this)
				{
					TimeSpan ts = timeStamp.ToUniversalTime() - m_sessionStart;
					int x = (int)ts.TotalMilliseconds;
					LogUIEvent(x, msg);
				}
			}
		}

		private string m_slowestFormName;
		private int m_slowestFormCreationTime;

		/// <summary>
		/// Keeps only the slowest form seen; Serialize emits it as a Max event in the "InitForm"
		/// category.
		/// </summary>
		public void LogSlowestInitFormEvent(string formName, int createTime)
		{
			lock (this)
			{
				if ((m_flags & PerfLogFlags.InitForm) != 0 && m_slowestFormCreationTime < createTime)
				{
					m_slowestFormCreationTime = createTime;
					m_slowestFormName = formName;
				}
			}
		}

		/// <summary>
		/// Features waiting to be sent; together with m_sentFeatures this reports each feature once
		/// per session.
		/// </summary>
		private List<string> m_features = new List<string>(20);
		private List<string> m_sentFeatures = new List<string>(20); // features which has been sent to server during this session

		public void LogFeature(string featureName)
		{
			Capture(Category.Feature, featureName);
			lock (this)
			{
				if ((m_flags & PerfLogFlags.Features) != 0 && m_features.IndexOf(featureName) < 0 && m_sentFeatures.IndexOf(featureName) < 0)
					m_features.Add(featureName);
			}
		}

		private StringBuilder m_syncEvents;
		private int m_syncEventsCount;

		/// <summary>
		/// OnConfigChanged may start a new session before this event is recorded. Details are
		/// appended only under SyncDetails, and SendOnSync uploads when the send criterion is zero.
		/// </summary>
		public void LogSyncEvent(SyncStatus evt)
		{
			if (IsOpened) Capture(Category.Sync, evt.Serialize(m_sessionStartTicks));
			OnConfigChanged();
			lock (this)
			{
				if ((m_flags & PerfLogFlags.SyncDetails) != 0)
				{
					if (m_syncEvents == null)
						m_syncEvents = new StringBuilder(m_maxFormEvents);
					m_syncEvents.Append(evt.Serialize(m_sessionStartTicks));
					m_syncEventsCount++;
				}
			}
			SendOnSync();
		}

		/// <summary>
		/// The category is chosen by its first character: 'O' OnlineRepository, 'D' or 'S'
		/// SecurityMan, 'J' JSBridge, 'I' InitForm, and 'W' WebCalls for exactly "Web", else
		/// Workflow. Other letters are rejected, and an empty string throws on c[0].
		/// </summary>
		bool CategoryAllowed(string c)
		{
			switch (c[0])
			{
				case 'O': return (m_flags & PerfLogFlags.OnlineRepository) != 0; // OnlineRepository.*
				case 'D':
				case 'S': return (m_flags & PerfLogFlags.SecurityMan) != 0; // DataMan.*, SecurityManager*
				case 'J': return (m_flags & PerfLogFlags.JSBridge) != 0; // JSBridge.*
				case 'I': return (m_flags & PerfLogFlags.InitForm) != 0; // InitForm.*
				case 'W':
					if (c == "Web")
						return (m_flags & PerfLogFlags.WebCalls) != 0;  
					return (m_flags & PerfLogFlags.Workflow) != 0; // Workflow
			}
			return false;
		}

		public void LogCountEvent(string category, string eventName)
		{
			lock (this)
			{
				if (CategoryAllowed(category))
					m_aggregateEvents.Add(AggregateEventType.Count, category, eventName, 1, 0);
			}
		}

		public void LogAvgEvent(string category, string eventName, double value)
		{
			lock (this)
			{
				if (CategoryAllowed(category))
					m_aggregateEvents.Add(AggregateEventType.Avg, category, eventName, 0, value);
			}
		}

		public void LogMaxEvent(string category, string eventName, double value)
		{
			lock (this)
			{
				if (CategoryAllowed(category))
					m_aggregateEvents.Add(AggregateEventType.Max, category, eventName, 0, value);
			}
		}

		/// <summary>
		/// Sets m_bNewSession so the next serialized block carries the full header rather than only
		/// the session id.
		/// </summary>
		private void ResetSession()
		{
			lock (this)
			{
				m_sentFeatures.Clear();
				m_sessionStart = DateTime.UtcNow;
				m_sessionStartTicks = Environment.TickCount;
				m_sessionId = Guid.NewGuid().ToString();
				m_header = GetSessionHeader();
				m_bNewSession = true;
			}
		}

		/// <summary>
		/// Builds one tab-separated line. Tabs inside values become spaces, and any newline becomes
		/// ';'. The application version is computed once and cached.
		/// </summary>
		private string GetSessionHeader()
		{
			StringBuilder hdr = new StringBuilder(256);
			Configuration config = Configuration.Instance;
			LoginInfo settings = config.Settings;
			if (m_appVersion == null)
			{
				m_appVersion = config.ApplicationVersion.Replace('\t', ' ');
			}
			string edition = config.ApplicationEdition.Replace('\t', ' ');
			string platform = "MONODROID";
			string device = settings.DeviceInfo;
			string devId = settings.DeviceIdentifier.Replace('\t', ' ');
			string license;
			// A null project id becomes an empty string; the license comes back through the out
			// parameter.
			string projId = Data.Customization.Service.GetProjectId(config, out license) ?? "";
			projId = projId.Replace('\t', ' ');
			string orgId = settings.OrganizationId == Guid.Empty ? string.Empty : settings.OrganizationId.ToString();

			string url = settings.Url == null ? String.Empty : settings.Url.Replace('\t', ' ');
			string org = settings.CrmOrganization ?? (settings.Organization ?? string.Empty);
			org = org.Replace('\t', ' ');
			string userId = settings.IsDemoUser ? string.Empty : settings.SystemUserId.ToString();
			string mode = settings.UserMode.ToString();
			
			hdr.Append(m_appVersion).Append('\t');
			hdr.Append(edition).Append('\t');
			hdr.Append(platform).Append('\t');
			hdr.Append(device).Append('\t');
			hdr.Append(devId).Append('\t');
			hdr.Append(projId).Append('\t');
			hdr.Append(license).Append('\t');
			hdr.Append(orgId).Append('\t');
			hdr.Append(url).Append('\t');
			hdr.Append(org).Append('\t');
			hdr.Append(userId).Append('\t');
			hdr.Append(mode).Append('\t');
			hdr.Append(m_sessionId);
			hdr.Replace('\n', ';');
			return hdr.ToString();
		}

		// finalize this session, add it to list of finished sessions
		private void SubmitData() {

			// Feature names from settings are merged first and deduplicated by LogFeature. The
			// session is queued only below the limit, and accumulated data is cleared either way.
			List<string> features = new List<string>();
			Configuration.Instance.Settings.GetEventLogFeatures(features);
			foreach (string f in features)
				LogFeature(f);

			lock (this)
			{
				if (m_sessionQueue == null || m_sessionQueue.Count < maxUnsentSessions)
				{
					string msg = Serialize();
					if (msg != null)
					{
						if (m_sessionQueue == null)
							m_sessionQueue = new List<string>();
						m_sessionQueue.Add(msg);
					}
				}
				Clear(false);
			}
		}

		/// <summary>
		/// Base64 of the bytes Configuration.SHA1ComputeHash returns for the UTF-8 form of the
		/// message.
		/// </summary>
		string GetHash(string msg)
		{
			return Convert.ToBase64String(Configuration.SHA1ComputeHash(System.Text.Encoding.UTF8.GetBytes(msg)));
		}

		/// <summary>
		/// Runs under the caller's lock; LogMaxEvent re-enters it, which Monitor allows. The
		/// slowest form is added before the emptiness check, so it alone yields output. Layout:
		/// hash line, then "v2" with the full header for a session's first block or "v2x" with the
		/// session id after that, then the start time and the sections.
		/// </summary>
		private string Serialize() {
			if (m_slowestFormName != null)
				LogMaxEvent("InitForm", m_slowestFormName, m_slowestFormCreationTime);

			if (m_aggregateEvents.Count == 0 && m_features.Count == 0 && m_syncEvents == null && m_formEvents.Count == 0)
				return null;

			StringBuilder sb = new StringBuilder(1024);
			sb.Append(m_bNewSession ? "v2" : "v2x").Append('\n');
			sb.Append(m_sessionStart.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture)).Append('\n');
			sb.Append(m_bNewSession ? m_header : m_sessionId).Append('\n');
			// Later blocks of the same session carry only the id.
			m_bNewSession = false;

			if (m_aggregateEvents.Count > 0)
			{
				sb.Append("<Aggregators>\n");
				sb.Append(m_aggregateEvents.Serialize());
                sb.Append("\n</Aggregators>\n");
			}

			if (m_features.Count > 0)
			{
				sb.Append("<Features>\n");
				foreach (string f in m_features)
				{
                    sb.Append(f).Append('\n');
					// Moving features to the sent list stops LogFeature from queueing them again.
					m_sentFeatures.Add(f);
				}
				sb.Append("</Features>\n");
			}

			if (m_syncEvents != null)
				sb.Append("<SyncEvents>").Append(m_syncEvents.ToString()).Append("</SyncEvents>");

			foreach (LogEvent evt in m_formEvents)
			{
				string s = evt.Serialize();
				// Each form event must fit on one line, so events containing a newline are
				// skipped.
				if (s.IndexOf('\n') == -1)
					sb.Append(s).Append("\n");
			}

			string data = sb.ToString();
			return GetHash(data) + "\n" + data;
		}

		// submit what is pending

		private void SendToServer() {
			// Queues the current session, then starts a sender thread only if none is running and
			// something is queued. Exceptions are swallowed.
			try
			{
				lock (this)
				{
					SubmitData();

					if (m_sending || m_sessionQueue == null)
						return;
				}

				new Thread(ThreadSender) { IsBackground = true }.Start();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Pops the queue head under the lock and sends it outside the lock until the queue is
		/// empty. An exception from Send ends the thread and leaves the remaining entries queued
		/// for a later SendToServer.
		/// </summary>
		private void ThreadSender()
		{
			m_sending = true;
			try
			{
				for (; ; )
				{
					string data = null;
					lock (this)
					{
						if (m_sessionQueue != null)
						{
							if (m_sessionQueue.Count > 0)
							{
								data = m_sessionQueue[0];
								m_sessionQueue.RemoveAt(0);
							}
							if (m_sessionQueue.Count == 0)
								m_sessionQueue = null;
						}
						if (data == null)
						{
							m_sending = false;
							break;
						}
					}
					Send(data);
				}
			}
			catch (Exception)
			{
				m_sending = false;
			}
		}

		const string target = "http://analytics.example/REST/v1/PerfMon";

		/// <summary>
		/// Posts the compressed body with a six-minute timeout and closes the response unread.
		/// Errors propagate to ThreadSender.
		/// </summary>
		static void Send(string data)
		{
			byte[] post = CompressText(data);
			HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(target);
			req.Timeout = 360000;
			req.Method = "POST";
			req.ContentType = "text/plain";
			req.AllowAutoRedirect = true;
			req.UserAgent = string.Empty;
			req.AllowWriteStreamBuffering = true;
			req.ContentLength = post.Length;
			using (Stream stream = req.GetRequestStream())
			{
				stream.Write(post, 0, post.Length);
			}
			WebResponse resp = null;
			try
			{
				resp = req.GetResponse();
			}
			finally
			{
				if (resp != null)
					resp.Close();
			}
		}

		/// <summary>
		/// Output is a 4-byte uncompressed length followed by the gzip stream; empty text gives an
		/// empty array. The stream is left open so disposing the gzip writer flushes its footer
		/// into msMem before ToArray.
		/// </summary>
		private static byte[] CompressText(string text)
		{
			if (text.Length <= 0)
				return new byte[0];

			byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
			using (MemoryStream msMem = new MemoryStream())
			{
				msMem.Write(BitConverter.GetBytes(data.Length), 0, 4);
				using (GZipStream gzCompressionStream = new GZipStream(msMem, CompressionMode.Compress, true))
				{
					gzCompressionStream.Write(data, 0, data.Length);
				}
				return msMem.ToArray();
			}
		}

		/// <summary>
		/// The timer is rebuilt only when the criterion changes. Example: -300 gives a 300000 ms
		/// period, while -30 gives 30000, which is raised to 60000. A positive 50 checks every
		/// minute for at least 50 pending items.
		/// </summary>
		private void SetupDataSending()
		{
			if (!_Active)
			{
				StopTimer();
				return;
			}

			int criterion = Configuration.Instance.Settings.PerfLogUploadFrequency;

			if (criterion != m_sendCriterion)
			{
				StopTimer();
				m_sendCriterion = criterion;
				if (m_sendCriterion < 0)
				{
					int span = -1000 * m_sendCriterion;
					if (span < minTimerFrequency)
						span = minTimerFrequency;
					m_eventTimer = new System.Threading.Timer(DoRegularSend, this, span, span);
				}
				else if (m_sendCriterion > 0)
				{
					int span = minTimerFrequency;
					m_eventTimer = new System.Threading.Timer(DoConditionalSend, this, span, span);
				}
			}
		}

		/// <summary>
		/// Only the zero criterion, set when no timer is configured, sends on every sync.
		/// </summary>
		private void SendOnSync()
		{
			if (_Active && m_sendCriterion == 0)
				SendToServer();
		}

		private void DoRegularSend(object x)
		{
			SendToServer();
		}

		/// <summary>
		/// Sends when sessions are already queued, or when the pending aggregates, features, form
		/// events and sync events together reach the threshold.
		/// </summary>
		private void DoConditionalSend(object x)
		{
			bool send = false;
			lock (this)
			{
				if (m_sessionQueue != null)
					send = true;
				else if (m_aggregateEvents.Count + m_features.Count + m_formEvents.Count + m_syncEventsCount >= m_sendCriterion && m_sendCriterion > 0)
					send = true;
			}
			if (send)
				SendToServer();
		}

		/// <summary>
		/// Resetting the criterion makes SetupDataSending rebuild the timer on the next activation
		/// even if the setting is unchanged.
		/// </summary>
		private void StopTimer()
		{
			if (m_eventTimer != null)
			{
				m_eventTimer.Dispose();
				m_eventTimer = null;
				m_sendCriterion = 0;
			}
		}
	}
}
