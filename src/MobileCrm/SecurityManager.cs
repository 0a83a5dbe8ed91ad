/*
 * Evaluates a device security policy, deserialized from stored XML rules, against trigger
 * conditions and runs the matching actions: wipe, lock, forced login, or a server policy check.
 * One singleton instance owns a single one-shot timer, armed for the earliest tick at which any
 * rule next becomes due; when it fires, the rules are re-evaluated on the UI thread. Rule state,
 * the tick of the last user interaction and the startup tick are held in static fields that the
 * nested rule class reads directly. Initialize or ExecuteRules must run before Pause, which
 * dereferences the instance without a check. A server policy check runs on a background thread and
 * then marshals back through the home form to reload the rules and execute them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using Renvaren.Common;
using System.Xml.Serialization;
using Renvaren.UI.WindowsMobile;
using System.Xml;
using System.Threading;
using System.Runtime.CompilerServices;
using Renvaren.Controls.CommonControls;
using MobileCrm.Data.WebService;
using MobileCrm.Data.Customization;
using System.Diagnostics.CodeAnalysis;
using MobileCrm.Data;
using MobileCrm.Controllers;
using MobileCrm.UI;
using Renvaren.Data.SQLite;
using MobileCrm.Data.Logging.Usage;
using Microsoft.Extensions.Logging;
using Renvaren.Common.Logging;

namespace MobileCrm
{
    public class SecurityManager
	{
        /// <summary>
        /// Security Rule Launch Condition
        /// </summary>
        public enum DeviceSecurityCondition
        {
            Always,
            Login,
            Idle,
            Repeat,
            InvalidLogin,
            Location,
            Speed,
            NoServerContact,
            /// <summary>
            /// TimeTable sits at int.MaxValue, so after sorting it comes last among rules with the
            /// same action; the enum subtraction in ReloadConfig's comparer cannot overflow with
            /// these values.
            /// </summary>
            TimeTable = int.MaxValue
        }

        /// <summary>
        /// Rule launched action
        /// </summary>
        public enum DeviceSecurityAction
        {
            /// <summary>
            /// Ascending order matters: ReloadConfig sorts rules by this value, so Wipe rules are
            /// evaluated before Lock, then ForceLogin, then CheckPolicy.
            /// </summary>
            None,
            Wipe,
            Lock,
            ForceLogin,
            CheckPolicy,
            FullSync,
        }

        /// <summary>
        /// Set of rules when to lock device or wipe it off the device data
        /// </summary>
        [XmlRoot("SecurityPolicy")]
        public class DeviceSecurityConfig
        {
            [XmlAttribute]
            public string Name { get; set; }
            [XmlElement("Rule")]
            public List<DeviceSecurityRule> Rules
            {
                // Created on first read, so Rules is never null even when the XML has no Rule
                // elements.
                get { return _rules ?? (_rules = new List<DeviceSecurityRule>()); }
                set { _rules = value; }
            }

            /// <summary>
            /// Holds the string hash of the XML this config was parsed from; ReloadConfig compares
            /// it to skip re-parsing unchanged rules.
            /// </summary>
            public int RulesHash { get; set; }

            [XmlElement]
            public MigrationSetup Migration { get; set; }

            private List<DeviceSecurityRule> _rules;
        }

        public class MigrationSetup
        {
            [XmlAttribute]
            public bool Enabled { get; set; }
            [XmlAttribute]
            public string OldUrl { get; set; }
            [XmlAttribute]
            public string NewUrl { get; set; }
            [XmlAttribute]
            public DateTime From { get; set; }
            [XmlAttribute]
            public DateTime To { get; set; }

            /// <summary>
            /// True only when migration is enabled, both URLs are set, a non-demo login with a URL
            /// exists, that URL equals OldUrl, and the current UTC time lies within From..To
            /// inclusive.
            /// </summary>
            public bool MigrationPending()
            {
                if (!Enabled || string.IsNullOrEmpty(OldUrl) || string.IsNullOrEmpty(NewUrl))
                    return false;

                var login = Configuration.Instance.Settings;
                if (string.IsNullOrEmpty(login.Url) || login.IsDemoUser)
                    return false;

                // Whitespace and leading or trailing slashes are trimmed from both sides, so a
                // trailing slash on one URL alone does not prevent a match; the comparison below
                // also ignores case.
                var curUrl = login.Url.Trim().Trim('/');
                var oldUrl = this.OldUrl.Trim().Trim('/');

                var date = DateTime.UtcNow;
                return string.Compare(curUrl, oldUrl, StringComparison.OrdinalIgnoreCase) == 0
                    && this.From <= date && date <= this.To;
            }
        }

        public class DeviceSecurityRule
        {
            // object part:
            [XmlAttribute]
            public bool Enabled { get; set; }
            [XmlAttribute]
            public string Name { get; set; }
            [XmlAttribute]
            public DeviceSecurityAction Action { get; set; }
            [XmlAttribute]
            public DeviceSecurityCondition Condition { get; set; }
            [XmlAttribute]
            public string Value { get; set; }

            // runtime part:
            [XmlIgnore]
            public long NextTick
            {
                // Last due tick computed by MeetsEvent for a timed rule; it stays long.MaxValue
                // for rules whose due time was never computed.
                get { return _nextTick; }
            }

            /// <summary>
            /// Marks the rule as triggered at the current tick and returns its next due tick; it
            /// does not update NextTick, so ProcessRules uses the returned value instead.
            /// </summary>
            public long ResetTimer()
            {
                _lastTriggered = Environment.TickCount;
                return GetNextLaunchTick();
            }

            /// <summary>
            /// Returns the Environment.TickCount value at which the rule is next due, or
            /// long.MaxValue when the condition has no timed schedule; Value is parsed on every
            /// call, so a non-numeric Value throws here.
            /// </summary>
            private long GetNextLaunchTick()
            {
                long t;
                switch (Condition)
                {
                    case DeviceSecurityCondition.Idle:
                        // Value counts minutes of inactivity, measured from the later of the last
                        // trigger and the last user interaction; Value "5" gives 300000 ms.
                        t = long.Parse(Value) * 60000; // minutes
                        return Math.Max(_lastTriggered, SecurityManager._lastUserInteraction) + t;
                    case DeviceSecurityCondition.Repeat:
                        t = long.Parse(Value) * 60 * 60000; // hours
                        // While the rule has never triggered, the interval runs from the startup
                        // tick; Value "2" gives 7200000 ms.
                        return (_lastTriggered != int.MinValue ? _lastTriggered : SecurityManager._initTick) + t;
                    case DeviceSecurityCondition.NoServerContact:// hours
                        if (AppSettings.Instance.LastServerContact == null)
                        {
                            t = long.Parse(Value) * 60 * 60000; // hours
                            return SecurityManager._initTick + t;
                        }
                        else
                        {
                            // Due tick is now plus the hours allowed minus the time already passed
                            // since the last server contact: with Value "24" and contact 30 hours
                            // ago, the result is six hours in the past, so the rule is due at
                            // once.
                            var ticksForHavingServerContact = Environment.TickCount + (TimeSpan.FromHours(int.Parse(Value)) - (DateTime.UtcNow - AppSettings.Instance.LastServerContact.Value)).TotalMilliseconds;
                            return (long)ticksForHavingServerContact;
                        }
                    case DeviceSecurityCondition.TimeTable:
                        {
                            // Value holds two hours separated by a dash; any other count of parts
                            // leaves the rule unscheduled, and a non-numeric part throws.
                            int[] x = (from st in Value.Split('-') select (int.Parse(st))).ToArray();
                            if (x.Length == 2)
                            {
                                DateTime now = DateTime.Now;
                                switch (now.DayOfWeek)
                                {
                                    case DayOfWeek.Saturday:
                                    case DayOfWeek.Sunday:
                                        // Weekends count as outside the allowed hours, so the rule
                                        // is due immediately.
                                        return Environment.TickCount;
                                    default:
                                        if (now.Hour < x[0] || now.Hour >= x[1])
                                            return Environment.TickCount;
                                        // Inside the window the rule is due at the end hour today;
                                        // with hours 8 and 17 at 10:30 on a weekday, it is due in
                                        // 6.5 hours.
                                        DateTime d = DateTime.Today.AddHours(x[1]);
                                        return Environment.TickCount + (long)(d - now).TotalMilliseconds;
                                }
                            }
                            return long.MaxValue;
                        }
                    default:
                        return long.MaxValue;
                }
            }

            /// <summary>
            /// Decides whether the rule fires for the given event; a disabled rule never fires, and
            /// timed rules also refresh NextTick as a side effect.
            /// </summary>
            public bool MeetsEvent(DeviceSecurityCondition condition)
            {
                if (Enabled)
                    switch (Condition)
                    {
                        // Location and Speed rules never fire here.
                        case DeviceSecurityCondition.Location:
                            return false;
                        case DeviceSecurityCondition.Speed:
                            return false;
                        case DeviceSecurityCondition.Always:
                            return true;
                        case DeviceSecurityCondition.Idle:
                        case DeviceSecurityCondition.Repeat:
                        case DeviceSecurityCondition.NoServerContact:
                        case DeviceSecurityCondition.TimeTable:
                            // Timed conditions ignore the event and fire whenever their due tick
                            // has been reached.
                            _nextTick = GetNextLaunchTick();
                            return _nextTick <= Environment.TickCount;
                        case DeviceSecurityCondition.InvalidLogin:
                            // An InvalidLogin rule reacts only to InvalidLogin or Login events and
                            // fires once the stored invalid-login count reaches the limit in
                            // Value.
                            if (condition == DeviceSecurityCondition.InvalidLogin ||
                                condition == DeviceSecurityCondition.Login)
                            {
                                int rulelimit = int.Parse(Value);
                                return Configuration.Instance.SecuritySettings.InvalidLoginCount >= rulelimit;
                            }
                            break;
                        // A Login rule fires only for the Login event.
                        case DeviceSecurityCondition.Login:
                            return condition == DeviceSecurityCondition.Login;
                    }
                return false;
            }

            /// <summary>
            /// long.MaxValue means no due time is known.
            /// </summary>
            private long _nextTick = long.MaxValue;
            /// <summary>
            /// int.MinValue marks a rule that has never triggered; GetNextLaunchTick tests for it.
            /// </summary>
            private int _lastTriggered = int.MinValue;
        }

        /// <summary>
        /// The first call creates the singleton and sets the idle baseline; every call reloads the
        /// rules from configuration.
        /// </summary>
        public static void Initialize()
        {
            if (_instance == null)
            {
                _instance = new SecurityManager();
                _initTick = Environment.TickCount;
                _lastUserInteraction = _initTick;
                // Moves the interaction tick back by the time since the recorded last interaction,
                // so idle time spent while the app was stopped counts: a record ten minutes old
                // makes a 5-minute Idle rule due right away.
                UpdateLastInteraction();
            }
            _instance.ReloadConfig();
        }

        /// <summary>
        /// Cancels the pending timer but keeps the loaded rules; requires an earlier Initialize.
        /// </summary>
        public static void Pause()
        {
            _instance.StopTimer();
        }

        /// <summary>
        /// Records the current UTC time as the last interaction, which UpdateLastInteraction reads
        /// on the next Initialize, then stops the timer and drops the loaded rules; deleteRules
        /// also clears the stored rule XML.
        /// </summary>
        public static void Destroy(bool deleteRules)
        {
            Configuration.Instance.SecuritySettings.LastUserInteraction = DateTime.UtcNow;

            if (_instance != null)
				_instance.OnStop();

			if (deleteRules)
				Configuration.Instance.SetSecurityRules(null);
		}
        /// <summary>
        /// Does nothing without a server URL. Otherwise a Soft lock is set first, so if the
        /// following server check fails the lock stays and CheckDeviceLock's callback opens the
        /// login form.
        /// </summary>
        public static void OnPushNotification()
        {
            SecurityManager.Log("PushNotification");
            if (string.IsNullOrEmpty(AppSettings.Instance.Url))
                return;

            UsageLogger.LogServiceOperation(UsageEventCategory.Security, "Notification");

            if (Configuration.Instance.SecuritySettings.ApplicationLock == ApplicationLockType.None)
            {
                Configuration.Instance.SecuritySettings.ApplicationLock = ApplicationLockType.Soft;
                Configuration.Instance.SaveSecuritySettings();
            }
            CheckDeviceLock();
        }

		/// <summary>
		/// The callback runs only after the background policy check completes; if a check is
		/// already running or no URL is set, CheckSecurityPolicy returns at once and this callback
		/// is never invoked.
		/// </summary>
		public static void CheckDeviceLock()
		{
            CheckSecurityPolicy(
                DeviceSecurityCondition.Always,
                delegate()
                {
                    // A successful check that reports no lock has already reset the lock to None,
                    // so the login form opens only for a lock that is still set.
                    if (Configuration.Instance.SecuritySettings.ApplicationLock != ApplicationLockType.None)
                    {
                        _logger?.LogInformation(string.Format("CheckDeviceLock: {0}", Configuration.Instance.SecuritySettings.ApplicationLock));
                        OpenLoginForm();
                    }
                    else
                    {
                        Configuration.Instance.SaveSecuritySettings();
                    }
                });
		}

        /// <summary>
        /// Reads the last interaction time recorded by Destroy and shifts the in-memory interaction
        /// tick back by the elapsed milliseconds.
        /// </summary>
        public static void UpdateLastInteraction()
        {
            DateTime? backup = Configuration.Instance.SecuritySettings.LastUserInteraction;
            if (backup != null)
            {
                int elapsedMsec = (int)(DateTime.UtcNow - backup.Value).TotalMilliseconds;
                _lastUserInteraction = _lastUserInteraction - elapsedMsec; // this can be below zero! (when re-running in 34 days, for example)
            }
        }

        private SecurityManager()
        {
            // Every UI message passes through ResetIdleTimer, which keeps Idle rules measured from
            // real user activity.
            Platform.SetUIMessageFilter(ResetIdleTimer);
        }

        /// <summary>
        /// Creates the singleton on demand, so callers need not run Initialize first.
        /// </summary>
        public static void ExecuteRules(SecurityManager.DeviceSecurityCondition condition, Action completionCallback = null)
        {
            if (_instance == null)
                Initialize();
            _instance.ProcessRules(condition, completionCallback);
        }

        internal static void ResetIdleTimer()
        {
            _lastUserInteraction = Environment.TickCount;
        }

        /// <summary>
        /// Re-parses the stored rules only when their string hash differs from the loaded one, and
        /// returns true when anything changed; empty or removed rules stop the timer and clear the
        /// config.
        /// </summary>
        private bool ReloadConfig()
        {
            int hash = _securityConfig != null ? _securityConfig.RulesHash : 0;
            string rules = Configuration.Instance.GetSecurityRules();
            // A null rule string hashes to 0, the same value used when no config is loaded, so
            // with no rules stored and none loaded nothing happens.
            int newHash = rules != null ? rules.GetHashCode() : 0;
            if (hash != newHash)
            {
                if (!string.IsNullOrEmpty(rules))
                {
                    var serializer = new XmlSerializer(typeof(DeviceSecurityConfig));
                    using (var reader = new StringReader(rules))
                        _securityConfig = (DeviceSecurityConfig)serializer.Deserialize(reader);

                    // Stored after deserialization, because any RulesHash value read from the XML
                    // would be replaced here.
                    _securityConfig.RulesHash = newHash;

                    // Sorting by action, then condition, keeps rules with equal actions next to
                    // each other, which the lastAction check in ProcessRules depends on.
                    _securityConfig.Rules.Sort((x, y) =>
                    {
                        int d = x.Action - y.Action;
                        if (d == 0)
                            d = x.Condition - y.Condition;
                        return d;
                    });
                }
                else
                {
                    OnStop();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Disposes the one-shot timer; safe to call when none is pending.
        /// </summary>
        private void StopTimer()
        {
            if (_eventTimer != null)
            {
                _eventTimer.Dispose();
                _eventTimer = null;
            }
        }

        private void OnStop()
        {
            StopTimer();
            _securityConfig = null;
        }

        /// <summary>
        /// How ProcessRules continues after a launch: Terminal stops rule processing, Async adds a
        /// pending completion, Done and NotImplemented need nothing further.
        /// </summary>
        private enum LaunchRuleResult
        {
            Done,
            Async,
            Terminal,
            NotImplemented = -1
        }

        /// <summary>
        /// Runs every rule against the event, launches those that fire, and arms one timer for the
        /// earliest next due tick. completionHandler runs after this pass and every asynchronous
        /// policy check it started have finished.
        /// </summary>
        private void ProcessRules(DeviceSecurityCondition condition, Action completionHandler)
        {
            // Cancels the pending timer so that at most one is armed after this pass.
            StopTimer();

            // The count starts at one for this pass itself; the finally block releases that share,
            // so the handler fires only after every Async launch has also called back.
            int nAsyncHandlers = 1;
            Action onAsyncHandlerComplete = delegate()
            {
                if (--nAsyncHandlers == 0)
                {
                    if (completionHandler != null)
                        completionHandler();
                }
            };

            try
            {
                var rules = _securityConfig != null ? _securityConfig.Rules : null;
                if (rules != null)
                {
                    Log("{0}: Processing Rules", DateTime.Now.ToString(DateTimeFormatInfo.InvariantInfo));
                    // Once a rule with a given action launches, later rules with the same action
                    // only restart their timers. Rules with action None match the starting value,
                    // so they are never launched.
                    DeviceSecurityAction lastAction = DeviceSecurityAction.None;
                    long nextEvent = long.MaxValue;
                    foreach (DeviceSecurityRule rule in rules)
                    {
                        long nextTick;
                        if (rule.Action == lastAction)
                        {
                            nextTick = rule.ResetTimer(); // need to reevaluate because time can change after the first rule with given action activates
                        }
                        else if (rule.MeetsEvent(condition))
                        {
                            LaunchRuleResult res = LaunchRule(rule, onAsyncHandlerComplete);
                            // Wipe and Lock end the pass without arming a timer; the finally block
                            // still runs and may invoke the completion handler.
                            if (res == LaunchRuleResult.Terminal)
                            {
                                return;
                            }
                            if (res == LaunchRuleResult.Async)
                                nAsyncHandlers++;
                            lastAction = rule.Action;
                            nextTick = rule.ResetTimer();
                        }
                        else
                            nextTick = rule.NextTick;

                        // Keeps the smallest due tick across all rules, launched or not.
                        if (nextTick < nextEvent)
                            nextEvent = nextTick;
                    }

                    // one timer to launch next event:
                    if (nextEvent != long.MaxValue)
                    {
                        // A due tick already passed is retried after 100 ms, and an interval above
                        // int.MaxValue is capped because the timer takes an int.
                        long elapse = (nextEvent - Environment.TickCount);
                        if (elapse <= 0)
                            elapse = 100; // prevent event loop
                        else if (elapse > int.MaxValue)
                            elapse = int.MaxValue;

                        Log("Next Rule at {0}", (DateTime.Now + TimeSpan.FromMilliseconds(elapse)).ToString("HH:mm:ss"));
                        // The timer fires once on a thread-pool thread and re-runs the rules as a
                        // Repeat event; when no home form exists, nothing runs and no new timer is
                        // armed.
                        _eventTimer = new System.Threading.Timer(delegate (Object o)
                        {
                            // MUST update UI on the main thread:
                            var homeForm = HomeForm.Instance;
                            if (homeForm != null) homeForm.m_form.InvokeOnUIThread(delegate(object _)
                            {
                                ProcessRules(DeviceSecurityCondition.Repeat, null);
                            }, null);
                        }, null, (int)elapse, 0);
                    }
                    else
                        Log("No rules scheduled");
                }
            }
            finally
            {
                FlushLog();

                // Releases this pass's share of the pending count, including after an early return
                // or an exception.
                onAsyncHandlerComplete();
            }
        }

        /// <summary>
        /// Performs the rule's action; completionHandler is handed only to CheckPolicy, which calls
        /// it when its background check finishes.
        /// </summary>
        private LaunchRuleResult LaunchRule(DeviceSecurityRule rule, Action completionHandler)
        {
            Log("Launching Rule '{0}': action={1}, condition={2}", rule.Name, rule.Action, rule.Condition);
            switch (rule.Action)
            {
                // Reports state 2 to the server in the background before wiping local data.
                case DeviceSecurityAction.Wipe:
                    {
                        UsageLogger.LogServiceOperation(UsageEventCategory.Security, "Wipe");
                        UpdateDeviceState(2, false);
                        Wipe();
                        return LaunchRuleResult.Terminal;
                    }
                case DeviceSecurityAction.Lock:
                    {
                        UsageLogger.LogServiceOperation(UsageEventCategory.Security, "Lock");
                        // Only an InvalidLogin rule reports a soft lock to the server.
                        bool softLock = (rule.Condition == DeviceSecurityCondition.InvalidLogin);
                        UpdateDeviceState(1, softLock);

                        // Locally the lock is soft only for a TimeTable rule while no Permanent
                        // lock is in place; an InvalidLogin lock is applied locally as Permanent.
                        bool timeTableLock = rule.Condition == DeviceSecurityCondition.TimeTable && Configuration.Instance.SecuritySettings.ApplicationLock != ApplicationLockType.Permanent;
                        LockApp(rule.Name, timeTableLock);
                        return LaunchRuleResult.Terminal;
                    }
                case DeviceSecurityAction.CheckPolicy:
                    // false from CheckSecurityPolicy means the check is still running in the
                    // background, so the pass waits for its callback.
                    return CheckSecurityPolicy(rule.Condition, completionHandler) ? LaunchRuleResult.Done : LaunchRuleResult.Async;
                case DeviceSecurityAction.ForceLogin:
                    // Resetting the idle tick makes Idle rules count from this forced login.
                    ResetIdleTimer();
                    OpenLoginForm();
                    return LaunchRuleResult.Done;
                // FullSync takes no action; ProcessRules treats the result like Done.
                case DeviceSecurityAction.FullSync:
                    return LaunchRuleResult.NotImplemented;
            }
            return LaunchRuleResult.NotImplemented;
        }

        /// <summary>
        /// Returns true once the stored invalid-login count reaches the limit in Value; the
        /// condition argument does not affect the result.
        /// </summary>
        private static bool CheckInvalidLogin(DeviceSecurityRule rule, DeviceSecurityCondition condition)
        {
            int rulelimit = int.Parse(rule.Value);
            if (Configuration.Instance.SecuritySettings.InvalidLoginCount < rulelimit)
                return false;
            return true;
        }

        /// <summary>
        /// Clears local data and the stored rules, then rebuilds the home view if a home form
        /// exists.
        /// </summary>
        public static void Wipe()
        {
            Log("Wipe");
            HomeForm hf = HomeForm.Instance;
            try
            {
                // Any exception in this block is swallowed, so the local configuration wipe and
                // Destroy below still run.
                Configuration.Instance.ClearDatabaseKey();

                if (hf != null)
                    hf.TryCloseForms(true);

                Auditing.Instance.Shutdown(false);
                AppDatabase.Shutdown();
                AppDatabase.Wipe();
            }
            catch { }

            // clear local storage:
            Configuration.Instance.Wipe();
            // Passing true also removes the stored rule XML, so no rules remain after a wipe.
            Destroy(true);

            // Tells the user, clears metadata and controller registrations, and reloads the list
            // from the emptied state.
            if (hf != null)
            {
                hf.m_form.SayLocalizedText("ApplicationWiped");
                Metadata.ClearCache();
                ControllerRegister.Initialize();
                hf.ClearList();
                hf.LoadList(true);
            }
        }

        /// <summary>
        /// An explicit lock is Permanent and uses the LockExplicit reason.
        /// </summary>
        public static void LockApp()
        {
            LockApp(LockReasonExplicit, false);
        }

        private const string LockReasonExplicit = "LockExplicit";

        /// <summary>
        /// Saves the lock type and reason, drops the remembered password, and shows the login form.
        /// </summary>
        public static void LockApp(string reason, bool softLock)
        {
            ApplicationLockType type = softLock ? ApplicationLockType.Soft : ApplicationLockType.Permanent;
            Log("LockApp type={0}, reason={1}", type, reason);

            Configuration.Instance.SecuritySettings.LockReason = reason;
            Configuration.Instance.SecuritySettings.ApplicationLock = type;
            Configuration.Instance.SaveSecuritySettings();

            AppSettings.Instance.ForgetPassword = true;

            // required by iOS Login Panel:
            Configuration.Instance.UpdateSavedPassword(Configuration.Instance.Settings);

            OpenLoginForm();
        }

        /// <summary>
        /// Drops the remembered password and shows the login form; a successful login starts a
        /// synchronization. With no home form, nothing is shown.
        /// </summary>
        [Renvaren.UI.JSBridgeInvoke(LicenseProduct.JSBridge)]
        public static void OpenLoginForm()
        {
            SecurityManager.Log("Opening Login form");

            Configuration.Instance.Settings.ForgetPassword = true;
            // required by iOS Login Panel:
            Configuration.Instance.UpdateSavedPassword(AppSettings.Instance);

            var hf = HomeForm.Instance;
            if (hf != null)
                ApplicationLoginForm.Show(hf.m_form, () => hf.Synchronize(false));
        }

        /// <summary>
        /// Checks policy with the current login settings and no server-error callback.
        /// </summary>
        public static bool CheckSecurityPolicy(DeviceSecurityCondition condition, Action callback)
        {
            return CheckSecurityPolicy(condition, Configuration.Instance.Settings, callback, null);
        }

        /// <summary>
        /// Returns true when no check was started, because a check is already running or no URL is
        /// set, and false when a background check was started; callback then runs on the UI thread
        /// after the rules are executed again.
        /// </summary>
        public static bool CheckSecurityPolicy(DeviceSecurityCondition condition, SimpleLoginInfo login, Action callback, Action<Exception> serverErrorCallback)
        {
            // _checkingPolicy lets only one check run at a time; it is cleared on the UI thread
            // once the result has been applied.
            if (_checkingPolicy || string.IsNullOrEmpty(Configuration.Instance.Settings.Url))
                return true;

            _checkingPolicy = true;
            new Thread(delegate()
            {
                int deviceState = 0;
                bool loaded = true;
                try
                {
                    Configuration conf = Configuration.Instance;
                    var webService = CrmServiceFactory.Connect(conf.Settings, login, delegate(string s1, string s2) { Log(s1, s2); } );
                    // The returned state drives the result below: 2 wipes the device, 1 locks it.
                    deviceState = DeviceConfiguration.Update(webService, conf.Settings, conf, 0, false, false, Log);
                }
                catch (Exception e)
                {
                    loaded = false;
                    // serverErrorCallback runs on the background thread, not the UI thread.
                    if (serverErrorCallback != null)
                        serverErrorCallback(e);
                }

                HomeForm hf = HomeForm.Instance;
                if (hf != null) hf.m_form.InvokeOnUIThread(delegate(object _)
                {
                    bool wipeDevice = deviceState == 2;
                    bool lockDevice = deviceState == 1;
                    if (wipeDevice)
                        Wipe();
                    if (lockDevice)
                        LockApp();
                    if (loaded)
                    {
                        // A successful check that does not lock clears any existing lock,
                        // including the Soft lock set by OnPushNotification.
                        if (!lockDevice)
                        {
                            Configuration.Instance.SecuritySettings.ApplicationLock = ApplicationLockType.None;
                            Configuration.Instance.SaveSecuritySettings();
                        }
                        // The check may have stored new rules, so they are reloaded before the
                        // event is processed again with the caller's callback.
                        _instance.ReloadConfig();
                        ExecuteRules(condition, callback);
                    }
                    else if (callback != null)
                        callback();
                    _checkingPolicy = false;

                }, null);

            }) { IsBackground = true }.Start();
            return false; // execute rules later
        }

        /// <summary>
        /// True when an enabled Idle rule forces a login; false when no rules are loaded.
        /// </summary>
        public static bool HasIdleLockPolicy()
        {
            var rules = _securityConfig != null ? _securityConfig.Rules : null;
            if (rules != null)
                foreach (var r in rules)
                {
                    if (r.Enabled && r.Condition == DeviceSecurityCondition.Idle && r.Action == DeviceSecurityAction.ForceLogin)
                        return true;
                }
            return false;
        }

        /// <summary>
        /// Reports the state to the server on a background thread using a cloned login, so later
        /// changes to the settings do not affect the report; it is skipped when the login is
        /// invalid.
        /// </summary>
        private void UpdateDeviceState(int deviceState, bool lockDev)
        {
            LoginInfo login = Configuration.Instance.Settings.Clone();
            if (!login.IsValid) return;

            new Thread(delegate ()
            {
                // contact server right away if possible:
                try
                {
                    var webService = CrmServiceFactory.Connect(login, delegate(string s1, string s2) { });
                    DeviceConfiguration.Update(webService, login, null, deviceState, false, lockDev, Log);

                    // The invalid-login count is reset only after the server accepted the
                    // soft-lock report; any failure leaves it unchanged.
                    if (lockDev)
                    {
                        Log("AdminLockSetResetInvalidPwdCount");
                        Configuration.Instance.SecuritySettings.InvalidLoginCount = 0;
                    }
                }
                catch { } // will try again next time
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Returns the new server URL while a migration is pending, otherwise null, including when
        /// no rules are loaded.
        /// </summary>
        public static string GetPendingMigrationUrl()
        {
            var migration = _securityConfig?.Migration;
            if (migration != null && migration.MigrationPending())
                return migration.NewUrl;
            return null;
        }

        private static void FlushLog()
        {
        }

        private static void Log(string fmt, params object[] args)
        {
            string msg = (args == null || args.Length == 1) ? fmt : string.Format(fmt, args);
            Program.OnUnhandledException(msg, false);
            _logger?.LogInformation(msg);
        }

        /// <summary>
        /// Resolved on every access and possibly null, hence the null-conditional calls.
        /// </summary>
        private static ILogger _logger => LoggerResolver.GetLogger(LogTargetType.SecMan);

        private System.Threading.Timer _eventTimer;
        /// <summary>
        /// Tick of the last UI message; it can be negative after UpdateLastInteraction.
        /// </summary>
        private static int _lastUserInteraction;
        private static SecurityManager _instance;
        /// <summary>
        /// Tick of the first Initialize; Repeat and NoServerContact rules count from it until they
        /// have a later reference.
        /// </summary>
        private static int _initTick;
        /// <summary>
        /// Static, shared by the instance methods and the static helpers; null when no rules are
        /// loaded.
        /// </summary>
        private static DeviceSecurityConfig _securityConfig;

        private static bool _checkingPolicy;
    }
}
