using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Xml;
using System.Xml.Serialization;
using System.Text.Json.Serialization;
using MobileCrm.Data;
using MobileCrm.Data.Google;
using MobileCrm.Data.Exchange;
using MobileCrm.Data.Integration;
using MobileCrm.Data.WebService;
using MobileCrm.Logging.Performance;
using Renvaren.UI;

namespace MobileCrm
{
#if USE_SENTRY
    using Sentry;
#endif
    [XmlRoot(ElementName = "LoginInfo")]
    public class AppSettings : LoginInfo
    {
        private const string SettingsFile = "Settings.xml";
        public const string DynamicControllers = "ControllerRegister";

        private string _stripeApiKey, _stripePaymentGW;

        public AppSettings()
        {
            this.EnableCallImport = true;
            this.UseLocationServices = true;
            this.UseCommonEndpointsForOAuth = false;
            this.AllowConflictMerge = true;
            this.SyncUpdateOnStart = true;
        }

        protected override void SetupServerDefaults()
        {
            base.SetupServerDefaults();

            Add(() => EnableDashboard = true);
            Add(() => EnableMap = true);
            Add(() => OnlineMode = ApplicationOnlineMode.Manual);
            Add(() => AutoSync = ApplicationAutoSyncMode.OnStartAndChange);
            Add(() => RecordQuality = Quality.Audio_SR_1000);
            Add(() => EmailSignature = "Sent from Mobile CRM");
            Add(() => MarkEmailReadAfter = -1);
            Add(() => this.HttpStackMode = HttpStackMode.Native);
            Add(() => AutoSyncDelay = 0);
            Add(() => AutoSyncAfterStart = 1);
            Add(() => AutoSyncAfterChange = 1);
            Add(() => AutoSyncAfterChangeOnline = 1);
            Add(() => GoingOnlineMode = ApplicationGoingOnlineMode.NoAction);
            Add(() => GoingOfflineMode = ApplicationGoingOnlineMode.NoAction);
            Add(() => ClientCustomize = true);
            Add(() => ShowActivityRelatedRegarding = false);
            Add(() => HideLockedSettings = false);
            Add(() => LegacyImageEditor = Platform.LegacyImageEditor);
            Add(() => MaxUploadImageSize = Platform.MaxUploadImageSize);
            Add(() => SupplyGpsForCapturedImages = false);
            Add(() => DefaultTextViewEncoding = Platform.DefaultTextViewEncoding);
            Add(() => UseHtmlEmail = false);
            Add(() => CreateCallEntity = true);
            Add(() => ShowExchangeRoot = true);
            Add(() => NotifySyncFinish = true);
            Add(() => UseCombinedForms = false);
            Add(() => UseSystemOAuth = true);
            Add(() => this.DistanceUnits = DistanceUnits.Automatic);
            Add(() => HasTaskReminder = false);
            Add(() => base.ShowSystemCalendars = false);
            Add(() => IsFullScreen = Renvaren.UI.WindowsMobile.FormFactory.IsFullScreen);
            Add(() => ChromiumWebBrowser = true);
            Add(() => this.MSALMode = MSALMode.Off);
            Add(() => AllowSyncIngore = true);
            Add(() => AllowOnlineModeSwitch = true);

            Add(() => MapProvider = Platform.MapProvider);
            Add(() => MaxImageSize = Platform.MaxImageSize);
            Add(() => SaveCapturedImagesToGallery = false);
        }

        public override void RestoreDefaults(bool isInit)
        {
            base.RestoreDefaults(isInit);

            // other settings
            this.SyncUpdateOnStart = true;

            // reset system settings
            this.CustomizationReadyDate = null;
            this.CustomizationReadyTimeout = 0;
            this.LastSyncDate = null;
            this.LastSyncStatus = null;
            this.NextSyncStatus = null;
            this.CamCardApiKey = null;
            this.MapBoxAccessToken = null;
            this.BingMapsApiKey2 = null;
            this.GoogleApiKey = null;
            this.AppStyle = null;
            if (!isInit)
                Synchronization.SetupOutgoingEmailMethod();

            this.CamCardSaveImage = false;
            this.EnableDeviceSearch = false;
            this.IsCallDetectionEnabled = false;

            this.UseCommonEndpointsForOAuth = false;
            this.AllowConflictMerge = true;
        }

        [XmlElement("Login")]
        [JsonIgnore]
        public LoginInfo ObsoleteLogin
        {
            get;
            set;
        }

        public bool IsDemoDatabase
        {
            get;
            set;
        }

        [XmlIgnore]
        public bool LocalOnlyDatabase => this.IsDemoDatabase
            || (this.IsDemoUser && Guid.Empty.Equals(this.OrganizationId));

        public int Density
        {
            get;
            set;
        }

        public string Language
        {
            get;
            set;
        }

        public bool IsDarkTheme
        {
            get;
            set;
        }

        [JsonIgnore]
        public bool HasTaskReminder
        {
            get => Get<bool>("HasTaskReminder");
            set => Set("HasTaskReminder", value);
        }

        public bool EnableDeviceSearch
        {
            get;
            set;
        }

        public bool IsCallDetectionEnabled
        {
            get;
            set;
        }

        public bool UseLocationServices
        {
            get => Platform.UseLocationServices;
            set => Platform.UseLocationServices = value;
        }

        public string DatabaseLocale
        {
            get;
            set;
        }

        public List<string> DisabledEntities
        {
            get;
            set;
        }
        public bool ShouldSerializeDisabledEntities() => DisabledEntities?.Count > 0; // as LoginInfo.Teams

        [JsonIgnore]
        public bool UseHtmlEmail
        {
            get => Get<bool>("UseHtmlEmail");
            set => Set("UseHtmlEmail", value);
        }
        [JsonIgnore]
        public string EmailSignature
        {
            get => Get<string>("EmailSignature");
            set => Set("EmailSignature", value);
        }

        [JsonIgnore]
        public int MarkEmailReadAfter
        {
            get => Get<int>("MarkEmailReadAfter");
            set => Set("MarkEmailReadAfter", value);
        }

        public int LoadExternalContent
        {
            get;
            set;
        }

        public bool EnableCallImport
        {
            get;
            set;
        }

        [JsonIgnore]
        public bool EnableDashboard
        {
            get => Get<bool>("EnableDashboard");
            set => Set("EnableDashboard", value);
        }
        [JsonIgnore]
        public bool EnableMap
        {
            get => Get<bool>("EnableMap");
            set => Set("EnableMap", value);
        }

        public bool EnableChangeList
        {
            get;
            set;
        }

        [JsonIgnore]
        public MobileCrm.DistanceUnits DistanceUnits
        {
            get => Get<DistanceUnits>("DistanceUnits");
            set => Set("DistanceUnits", value);
        }

        public string HomeLocation
        {
            get;
            set;
        }

        public string WorkLocation
        {
            get;
            set;
        }
        public string CustomLocations
        {
            get;
            set;
        }

        public int? LastRouteStart
        {
            get;
            set;
        }

        public int? LastRouteEnd
        {
            get;
            set;
        }

        public bool HasSyncErrors
        {
            get;
            set;
        }
        public string CustomizationUpdateReady
        {
            get;
            set;
        }
        public DateTime? CustomizationReadyDate
        {
            get;
            set;
        }
        public int CustomizationReadyTimeout
        {
            get;
            set;
        }

        [JsonIgnore]
        public int AutoSyncAfterStart
        {
            get { return AutoSync.HasFlag(ApplicationAutoSyncMode.OnStart) ? Get<int>("AutoSyncAfterStart") : -1; }
            set { Set("AutoSyncAfterStart", value, LocalSettingSource.Registry); }
        }

        [JsonIgnore]
        public int AutoSyncAfterChange
        {
            get { return AutoSync.HasFlag(ApplicationAutoSyncMode.OnChange) ? Get<int>("AutoSyncAfterChange") : -1; }
            set { Set("AutoSyncAfterChange", value, LocalSettingSource.Registry); }
        }

        public bool SyncUpdateOnStart
        {
            get;
            set;
        }

        [JsonIgnore]
        public MobileCrm.ApplicationAutoSyncMode AutoSync
        {
            get => Get<ApplicationAutoSyncMode>("AutoSync");
            set => Set("AutoSync", value);
        }

        [JsonIgnore]
        public int AutoSyncAfterChangeOnline
        {
            get => Get<int>("AutoSyncAfterChangeOnline");
            set => Set("AutoSyncAfterChangeOnline", value, LocalSettingSource.Registry);
        }

        [JsonIgnore]
        public int AutoSyncDelay
        {
            get => Get<int>("AutoSyncDelay");
            set => Set("AutoSyncDelay", value, LocalSettingSource.Registry);
        }

        [JsonIgnore]
        public bool ClientCustomize
        {
            get => Get<bool>("ClientCustomize");
            set => Set("ClientCustomize", value, LocalSettingSource.Registry);
        }

        public DateTime? LastSyncDate
        {
            get;
            set;
        }

        public int? LastSyncStatus
        {
            get;
            set;
        }

        public int? NextSyncStatus
        {
            get;
            set;
        }

        public DateTime LastProcessedCallTime
        {
            get;
            set;
        }

        public string ActivityListInitialEntity
        {
            get;
            set;
        }

        public string RelatedActivityListInitialEntity
        {
            get;
            set;
        }

        [JsonIgnore]
        public bool ShowActivityRelatedRegarding
        {
            get => Get<bool>("ShowActivityRelatedRegarding");
            set => Set("ShowActivityRelatedRegarding", value, LocalSettingSource.Registry);
        }
        public string TourplanInitialEntity
        {
            get;
            set;
        }

        public string HomeInitialGroup
        {
            get;
            set;
        }

        public class LegacyStyle
        {
            public UInt32 AppColorStart
            {
                get;
                set;
            }
        }

        public LegacyStyle AppStyle
        {
            get;
            set;
        }

        [XmlElement("PhoneAppScheme")]
        public string PhoneApplication { get; set; }

        [XmlElement("NavigationAppScheme")]
        public string NavigationApplication { get; set; }

        [JsonIgnore]
        public bool NotifySyncFinish
        {
            get => Get<bool>("NotifySyncFinish");
            set => Set("NotifySyncFinish", value);
        }
        [JsonIgnore]
        public bool UseCombinedForms
        {
            get => Get<bool>("UseCombinedForms");
            set => Set("UseCombinedForms", value, LocalSettingSource.Registry);
        }


        [JsonIgnore]
        public bool UseSystemOAuth
        {
            get => Get<bool>("UseSystemOAuth");
            set => Set("UseSystemOAuth", value);
        }

        public bool UseCommonEndpointsForOAuth
        {
            get;
            set;
        }


        [JsonIgnore]
        public MSALMode MSALMode
        {
            get => Get<MSALMode>("MSALMode");
            set => Set("MSALMode", value);
        }

        public bool GetForcedMSALMode(out MSALMode msalMode)
        {
            object val = null;
            if (Configuration.MDMConfig?.TryGetValue(nameof(MSALMode), out val) == true && Convert.ChangeType(val, typeof(int), CultureInfo.InvariantCulture) is int mode)
            {
                msalMode = (MSALMode)mode;
                return true;
            }

            msalMode = MSALMode.Off;
            return false;
        }

        [JsonIgnore]
        public HttpStackMode HttpStackMode
        {
            get => Get<HttpStackMode>("HttpStackMode");
            set => Set("HttpStackMode", value, set: v => WebServiceBase.SetWebRequestFactory(v == HttpStackMode.Native));
        }

        [JsonIgnore]
        public bool HideLockedSettings
        {
            get => Get<bool>("HideLockedSettings");
            set => Set("HideLockedSettings", value, LocalSettingSource.Registry);
        }

        public bool AllowConflictMerge
        {
            get;
            set;
        }

        [JsonIgnore]
        public bool AllowSyncIngore
        {
            get => Get<bool>("AllowSyncIngore");
            set => Set("AllowSyncIngore", value, LocalSettingSource.Registry);
        }

        [JsonIgnore]
        public bool AllowOnlineModeSwitch
        {
            get => Get<bool>("AllowOnlineModeSwitch");
            set => Set("AllowOnlineModeSwitch", value, LocalSettingSource.Registry);
        }

        public static void CopyOldSettings()
        {
            try
            {
                if (Configuration.Instance.FileExists(SettingsFile))
                {
                    AppSettings oldSettings;
                    using (var sr = Configuration.Instance.OpenStorageReader(SettingsFile))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(AppSettings));
                        oldSettings = (AppSettings)serializer.Deserialize(sr);
                    }

                    var newSettings = Configuration.Instance.Settings;
                    if (oldSettings.ObsoleteLogin != null)
                    {
                        newSettings.Assign(oldSettings.ObsoleteLogin);
                        oldSettings.ObsoleteLogin = null;
                    }

                    var type = oldSettings.GetType();
                    foreach (var prop in type.GetProperties())
                    {
                        if (!prop.CanRead || !prop.CanWrite || prop.DeclaringType != type)
                            continue;

                        var value = prop.GetValue(oldSettings, null);
                        prop.SetValue(newSettings, value, null);
                    }

                    SaveInstance();
                    Configuration.Instance.DeleteFile(SettingsFile);
                }
            }
            catch (Exception ex)
            {
                Program.OnUnhandledException(ex, false);
            }
        }

        public static AppSettings Instance => (AppSettings)Configuration.Instance.Settings;

        public static void SaveInstance()
        {
            Configuration.Instance.SaveSettings(false);
        }

        public override void Wipe()
        {
            this.CustomizationDirectory = null;
            this.ProjectVersion = null;
            this.CustomizationLevel = 0;
            base.Wipe();
        }

        public string CustomizationDirectory
        {
            get;
            set;
        }

        public string ProjectVersion
        {
            get;
            set;
        }

        public int CustomizationLevel
        {
            get;
            set;
        }

        public ExitReasonProperties ExitReason
        {
            get;
            set;
        }

        public class ExitReasonProperties
        {
            public DateTime DateTime
            {
                get;
                set;
            }
            public string EntityName
            {
                get;
                set;
            }
            public string EntityLabel
            {
                get;
                set;
            }
            public Guid EntityId
            {
                get;
                set;
            }
            public string Parameter
            {
                get;
                set;
            }
            public PlatformAction Action
            {
                get;
                set;
            }
        }

        [JsonIgnore]
        public bool CreateCallEntity
        {
            get => Get<bool>("CreateCallEntity");
            set => Set("CreateCallEntity", value, LocalSettingSource.Registry);
        }

        public DateTime OfflineMapLastUpdate
        {
            get;
            set;
        }

        public string OfflineMapCheckSum
        {
            get;
            set;
        }

        public string OfflineMapRegionsPath
        {
            get;
            set;
        }

        public bool CamCardSaveImage
        {
            get;
            set;
        }

        public string CamCardApiKey
        {
            get;
            set;
        }

        // Field service (DalveRo) settings of the technician and the services it uses.
        public string GPTechnicianId { get; set; }
        public string GPEmployeeId { get; set; }
        public string DefaultBilledHourlyPayCode { get; set; }
        public string DefaultUnbilledHourlyPayCode { get; set; }
        public string DefaultBilledExpensePayCode { get; set; }
        public string DefaultUnbilledExpensePayCode { get; set; }
        public string DefaultBilledTravelPayCode { get; set; }
        public string DefaultUnbilledTravelPayCode { get; set; }
        public string XOEyeAccessToken { get; set; }
        public string XOEyeRefreshToken { get; set; }
        public bool IsGlympseEnabled { get; set; }

        public string BingMapsApiKey2
        {
            get;
            set;
        }

        public string GoogleApiKey
        {
            get;
            set;
        }

        public string GoogleMapId
        {
            get;
            set;
        }

        public string GoogleApiKeyiOS
        {
            get;
            set;
        }

        public string AzureMapsKey
        {
            get;
            set;
        }

        public string MapBoxAccessToken
        {
            get;
            set;
        }

        public string StripeApiKey
        {
            get { return _stripeApiKey; }
            set {
                var secrets = PeekProtectedSettings();
                if (secrets != null)
                    secrets.ProjectSecrets.StripeApiKey = value;
                _stripeApiKey = value;
            }
        }

        public string OpenAIApiKey
        {
            get;
            set;
        }

        public string StripePaymentGW
        {
            get { return _stripePaymentGW; }
            set {
                var secrets = PeekProtectedSettings();
                if (secrets != null)
                    secrets.ProjectSecrets.StripePaymentGW = value;
                _stripePaymentGW = value;
            }
        }


        [JsonIgnore]
        public ApplicationOnlineMode OnlineMode
        {
            get => Get<ApplicationOnlineMode>("OnlineMode");
            set => Set("OnlineMode", value);
        }

        [JsonIgnore]
        public ApplicationGoingOnlineMode GoingOnlineMode
        {
            get => Get<ApplicationGoingOnlineMode>("GoingOnlineMode");
            set => Set("GoingOnlineMode", value, LocalSettingSource.Registry);
        }

        [JsonIgnore]
        public ApplicationGoingOnlineMode GoingOfflineMode
        {
            get => Get<ApplicationGoingOnlineMode>("GoingOfflineMode");
            set => Set("GoingOfflineMode", value, LocalSettingSource.Registry);
        }

        [JsonIgnore]
        public MapProvider MapProvider
        {
            get => Get<MapProvider>("MapProvider");
            set => Set("MapProvider", value, set: v => Platform.MapProvider = v);
        }

        [JsonIgnore]
        public bool ChromiumWebBrowser
        {
            get => Get<bool>("ChromiumWebBrowser");
            set => Set("ChromiumWebBrowser", value, set: v => Renvaren.UI.WindowsMobile.Platform.ChromiumWebBrowser = v);
        }

        [JsonIgnore]
        public MaximumImageSize MaxImageSize
        {
            get => Get<MaximumImageSize>("MaxImageSize");
            set => Set("MaxImageSize", value, set: v => Platform.MaxImageSize = v);
        }

        [JsonIgnore]
        public MaximumImageSize MaxUploadImageSize
        {
            get => Get<MaximumImageSize>("MaxUploadImageSize");
            set => Set("MaxUploadImageSize", value, set: v => Platform.MaxUploadImageSize = v);
        }
        [JsonIgnore]
        public bool SupplyGpsForCapturedImages
        {
            get => Get<bool>("SupplyGpsForCapturedImages");
            set => Set("SupplyGpsForCapturedImages", value, set: v => Platform.SupplyGpsForCapturedImages = v);
        }

        [JsonIgnore]
        public bool SaveCapturedImagesToGallery
        {
            get => Get<bool>("SaveCapturedImagesToGallery");
            set => Set("SaveCapturedImagesToGallery", value, set: v => Platform.SaveCapturedImagesToGallery = v);
        }

        [JsonIgnore]
        public Quality RecordQuality
        {
            get => Get<Quality>("RecordQuality");
            set => Set("RecordQuality", value, set: v => Platform.RecordQuality = v);
        }

        public bool ThinHomeForm
        {
            get => FormFactory.ThinHomeForm;
            set => FormFactory.ThinHomeForm = value;
        }

        public bool AllowPhotoCropping
        {
            get => Platform.AllowPhotoCropping;
            set => Platform.AllowPhotoCropping = value;
        }

        [JsonIgnore]
        public bool IsFullScreen
        {
            get => Get<bool>("IsFullScreen");
            set => Set("IsFullScreen", value, set: v => Renvaren.UI.WindowsMobile.FormFactory.IsFullScreen = v);
        }

        public int Panel0Width
        {
            get => Renvaren.UI.WindowsMobile.FormFactory.Panel0Width;
            set => Renvaren.UI.WindowsMobile.FormFactory.Panel0Width = value;
        }

        public int Panel1Width
        {
            get => Renvaren.UI.WindowsMobile.FormFactory.Panel1Width;
            set => Renvaren.UI.WindowsMobile.FormFactory.Panel1Width = value;
        }

        public int FormScrollbarWidth
        {
            get => Renvaren.UI.WindowsMobile.FormFactory.ScrollbarWidth;
            set => Renvaren.UI.WindowsMobile.FormFactory.ScrollbarWidth = value;
        }

        public bool IsCameraFullScreen
        {
            get => Renvaren.UI.WindowsMobile.FormFactory.IsCameraFullScreen;
            set => Renvaren.UI.WindowsMobile.FormFactory.IsCameraFullScreen = value;
        }

        public bool AskBeforeExit
        {
            get;
            set;
        }

        [JsonIgnore]
        public bool ShowExchangeRoot
        {
            get => Get<bool>("ShowExchangeRoot");
            set => Set("ShowExchangeRoot", value);
        }

        public DateTime? LastVersionCheck
        {
            get;
            set;
        }

        [JsonIgnore]
        public string DefaultTextViewEncoding
        {
            get => Get<string>("DefaultTextViewEncoding");
            set => Set("DefaultTextViewEncoding", value, set: v => Platform.DefaultTextViewEncoding = v);
        }

        public bool IsVoiceControlEnabled
        {
            get => Platform.IsVoiceControlEnabled;
            set => Platform.IsVoiceControlEnabled = value;
        }

        [JsonIgnore]
        public bool LegacyImageEditor
        {
            get => Get<bool>("LegacyImageEditor");
            set => Set("LegacyImageEditor", value, set: v => Platform.LegacyImageEditor = v);
        }

        public override void GetEventLogFeatures(List<string> features)
        {
            var login = (LoginInfo)this;
            var settings = this;

            if (login.UseTouchID)
                features.Add(nameof(UseTouchID));
            if (login.ServerVersion == 1000)
                features.Add("ServerXrm");
            if (login.ServerVersion == 5)
                features.Add("ServerCrm2011");
            if (login.IsOnlineCrm)
                features.Add("IsCrmOnline");
            if (login.IsFederationCrm)
                features.Add(nameof(IsFederationCrm));

            if (settings.SendAppointmentInvitation)
                features.Add(nameof(SendAppointmentInvitation));
            if (login.UseFlexiForms)
            {
                features.Add(nameof(UseFlexiForms));
                if (login.VerticalFlexiList)
                    features.Add(nameof(VerticalFlexiList));
            }

            if (settings.ShowSystemCalendars)
                features.Add(nameof(ShowSystemCalendars));
            if (settings.ShowPersonalContacts)
                features.Add(nameof(ShowPersonalContacts));

            if (login.SyncShared && login.CrmWebServiceVersion == 5)
                features.Add(nameof(SyncShared));
            if (login.UseLinkedSyncFilter)
                features.Add("SyncLinked");

            if (login.DisableSyncAnalyzer)
                features.Add(nameof(DisableSyncAnalyzer));
            if (!settings.RequireSyncLogin)
                features.Add("UseBkSync");
            if (settings.EnableDiagnosticScripts)
                features.Add("DiagScripts");
            if (settings.EnableDiagnosticScriptsImport)
                features.Add("DiagScriptImport");
            if (Metadata.Entities.ContainsKey("renvaren_sharepointdoc"))
                features.Add("SyncSharePoint");

            if (Configuration.Instance.IsOnline)
                features.Add("IsOnline");
            if (settings.OnlineMode == ApplicationOnlineMode.Always)
                features.Add("OnlineModeAlways");
            if (settings.OnlineMode == ApplicationOnlineMode.WifiOnly)
                features.Add("OnlineModeWifi");
            if (settings.OnlineMode == ApplicationOnlineMode.Manual)
                features.Add("OnlineModeManual");

            if (!settings.RequireSyncLogin)
            {
                if (settings.AutoSyncAfterChange > 0)
                    features.Add("AutoSyncChange");
                if (settings.AutoSyncAfterChangeOnline > 0)
                    features.Add("AutoSyncChangeOnline");
                if (settings.AutoSyncAfterStart > 0)
                    features.Add("AutoSyncStart");
                if (settings.AutoSyncDelay > 0)
                {
                    if (settings.AutoSyncDelay >= 300)
                        features.Add("AutoSync5min");
                    else if (settings.AutoSyncDelay >= 60)
                        features.Add("AutoSync1min");
                    else
                        features.Add("AutoSync0min");
                }
            }

            if (settings.EnableCallImport)
                features.Add(nameof(EnableCallImport));

            if (Data.Google.Google.IsEmailEnabled)
                features.Add("GMailEnabled");
            if (Data.Google.Google.IsEmailEnabled && this.CanUsePassword)
            {
                var account = ServerAccount.Load<GoogleAccount>(Configuration.Instance);
                if (account != null && !string.IsNullOrEmpty(account.GoogleId))
                    features.Add("GMailUsed");
            }

            if (Exchange.IsCalendarEnabled)
                features.Add("ExchangeCalendarEnabled");
            if (Exchange.IsContactEnabled)
                features.Add("ExchangeContactEnabled");
            if (Exchange.IsEmailEnabled)
                features.Add("ExchangeEmailEnabled");
            if (Exchange.IsTaskEnabled)
                features.Add("ExchangeTaskEnabled");
            if (this.CanUsePassword)
            {
                var account = ServerAccount.Load<ExchangeAccount>(Configuration.Instance);
                if (account != null && !string.IsNullOrEmpty(account.Email))
                    features.Add("ExchangeUsed");
            }

            if (login.DuplicateDetection == DuplicateDetectionOptions.Enabled)
                features.Add("DuplicatesEnabled");
            if (login.DuplicateDetection == DuplicateDetectionOptions.AlwaysOnline)
                features.Add("DuplicatesOnline");

            if (login.UseEntityMapping)
                features.Add(nameof(UseEntityMapping));
        }

        private AppSecretsType _requestedTypes;

        public void RequestSecrets(AppSecretsType types)
        {
            if (string.IsNullOrEmpty(Password) && !string.IsNullOrEmpty(PasswordHash))
            {
                _requestedTypes |= types;
                return;
            }
            ProtectedSettings protectedSettings = ProtectedSettings;
            if ((types & AppSecretsType.BingMaps) != 0 && !string.IsNullOrEmpty(protectedSettings.ProjectSecrets.BingApiKey)) types &= ~AppSecretsType.BingMaps;
            if ((types & AppSecretsType.GoogleMaps) != 0 && !string.IsNullOrEmpty(protectedSettings.ProjectSecrets.GoogleMapsApiKey)) types &= ~AppSecretsType.GoogleMaps;
            if ((types & AppSecretsType.MapBox) != 0 && !string.IsNullOrEmpty(protectedSettings.ProjectSecrets.MapBoxApiKey)) types &= ~AppSecretsType.MapBox;
            if ((types & (AppSecretsType.DocuSign | AppSecretsType.DocuSignSandbox)) != 0 && !string.IsNullOrEmpty(protectedSettings.ProjectSecrets.DocuSignAppKey) && !string.IsNullOrEmpty(protectedSettings.ProjectSecrets.DocuSignAppSecret)) types &= ~(AppSecretsType.DocuSign | AppSecretsType.DocuSignSandbox);
            if (types != AppSecretsType.None) ProtectedSettings.Secrets.RequestSecrets(types);
        }

        public void VerifyAppSecrets()
        {
            if (string.IsNullOrEmpty(Password) && !string.IsNullOrEmpty(PasswordHash)) return;

            var types = this._requestedTypes | AppSecretsType.Necessity;
            var protectedSettings = this.ProtectedSettings;
            var appSecrets = protectedSettings.Secrets;

            if (!appSecrets.DownloadTimestamp.HasValue)
            {
                if (this.IsConnectedToSalesforce)
                    types |= AppSecretsType.Salesforce;

                if (string.IsNullOrEmpty(base.ProtectedSettings.ProjectSecrets.GoogleMapsApiKey))
                    types |= AppSecretsType.GoogleMaps;

                foreach (ServerAccount account in ServerAccount.Load(Configuration.Instance))
                {
                    switch (account.Name)
                    {
                        case "Box":
                            types |= AppSecretsType.Box;
                            break;
                        case "DropBox":
                            types |= AppSecretsType.DropBox;
                            break;
                        case "OneDrive":
                            types |= AppSecretsType.OneDrive;
                            break;
                        case "Google":
                            types |= AppSecretsType.GoogleAPI;
                            break;
                        case "Universign":
                            types |= AppSecretsType.Universign;
                            break;
                        case "Docusign":
                            if (!this.DocusignHasExplicitSecrets())
                                types |= this.IsDocusignSandbox ? AppSecretsType.DocuSignSandbox : AppSecretsType.DocuSign;
                            break;
                        default:
                            continue;
                    }
                }
                types |= AppSecretsType.BetaTester;
            }

            UpdateSecretsConsumers(protectedSettings.ProjectSecrets, appSecrets);
            appSecrets.RequestSecrets(types);
        }

        protected override void OnAppSecretsChanged(object sender, EventArgs e)
        {
            AppSecrets appSecrets = (AppSecrets)sender;
            UpdateSecretsConsumers(ProtectedSettings.ProjectSecrets, appSecrets);
            base.OnAppSecretsChanged(sender, e);
        }

        protected override void UpdateSecretsConsumers(MobileProjectSecrets projectSecrets, AppSecrets appSecrets)
        {
            Renvaren.Common.Features.FeatureFlags.Instance.TryRefresh();

            Platform.GoogleApiKey = string.IsNullOrEmpty(projectSecrets.GoogleMapsApiKey) ? appSecrets.GoogleMapsApiKey : projectSecrets.GoogleMapsApiKey;
            Platform.BingApiKeyWin10 = string.IsNullOrEmpty(projectSecrets.BingApiKey) ? appSecrets.BingApiKey : projectSecrets.BingApiKey;
            Platform.MapBoxApiKey = string.IsNullOrEmpty(projectSecrets.MapBoxApiKey) ? appSecrets.MapBoxApiKey : projectSecrets.MapBoxApiKey;
            Platform.GoogleMapId = string.IsNullOrEmpty(projectSecrets.GoogleMapId) ? appSecrets.GoogleMapId : projectSecrets.GoogleMapId;
            Platform.GoogleApiKeyiOS = string.IsNullOrEmpty(projectSecrets.GoogleMapsApiKeyiOS) ? appSecrets.GoogleMapsApiKeyiOS : projectSecrets.GoogleMapsApiKeyiOS;

            if (appSecrets.DownloadedSecrets.HasFlag(AppSecretsType.GoogleMaps) && string.IsNullOrEmpty(Platform.GoogleMapId) && string.IsNullOrEmpty(Platform.GoogleApiKeyiOS))
                appSecrets.DownloadedSecrets &= ~AppSecretsType.GoogleMaps;

            if ((appSecrets.DownloadedSecrets & AppSecretsType.BetaTester) != 0)
                SentryMonitor.Initialize(appSecrets.SentryDsn, Configuration.Instance.ApplicationVersion);

            base.UpdateSecretsConsumers(projectSecrets, appSecrets);
        }

        protected override bool MoveLegacyProtectedSettings(ProtectedSettings protectedSettings)
        {
            bool changed = base.MoveLegacyProtectedSettings(protectedSettings);

            if (String.IsNullOrEmpty(protectedSettings.ProjectSecrets.GoogleMapsApiKey) && !String.IsNullOrEmpty(this.GoogleApiKey))
            {
                protectedSettings.ProjectSecrets.GoogleMapsApiKey = this.GoogleApiKey;
                changed = true;
            }
            this.GoogleApiKey = null;

            if (String.IsNullOrEmpty(protectedSettings.ProjectSecrets.GoogleMapId) && !String.IsNullOrEmpty(this.GoogleMapId))
            {
                protectedSettings.ProjectSecrets.GoogleMapId = this.GoogleMapId;
                changed = true;
            }
            this.GoogleMapId = null;

            if (String.IsNullOrEmpty(protectedSettings.ProjectSecrets.GoogleMapsApiKeyiOS) && !String.IsNullOrEmpty(this.GoogleApiKeyiOS))
            {
                protectedSettings.ProjectSecrets.GoogleMapsApiKeyiOS = this.GoogleApiKeyiOS;
                changed = true;
            }
            this.GoogleApiKeyiOS = null;

            if (String.IsNullOrEmpty(protectedSettings.ProjectSecrets.BingApiKey) && !String.IsNullOrEmpty(this.BingMapsApiKey2))
            {
                protectedSettings.ProjectSecrets.BingApiKey = this.BingMapsApiKey2;
                changed = true;
            }
            this.BingMapsApiKey2 = null;

            if (String.IsNullOrEmpty(protectedSettings.ProjectSecrets.AzureMapsKey) && !String.IsNullOrEmpty(this.AzureMapsKey))
            {
                protectedSettings.ProjectSecrets.AzureMapsKey = this.AzureMapsKey;
                changed = true;
            }
            this.AzureMapsKey = null;

            if (String.IsNullOrEmpty(protectedSettings.ProjectSecrets.MapBoxApiKey) && !String.IsNullOrEmpty(this.MapBoxAccessToken))
            {
                protectedSettings.ProjectSecrets.MapBoxApiKey = this.MapBoxAccessToken;
                changed = true;
            }
            this.MapBoxAccessToken = null;

            if (String.IsNullOrEmpty(protectedSettings.ProjectSecrets.CamCardApiKey) && !String.IsNullOrEmpty(this.CamCardApiKey))
            {
                protectedSettings.ProjectSecrets.CamCardApiKey = this.CamCardApiKey;
                changed = true;
            }
            this.CamCardApiKey = null;

            if (String.IsNullOrEmpty(protectedSettings.ProjectSecrets.StripeApiKey) && !String.IsNullOrEmpty(this._stripeApiKey))
            {
                protectedSettings.ProjectSecrets.StripeApiKey = this._stripeApiKey;
                changed = true;
            }
            this._stripeApiKey = null;

            if (string.IsNullOrEmpty(protectedSettings.ProjectSecrets.OpenAIApiKey) && !string.IsNullOrEmpty(this.OpenAIApiKey))
            {
                protectedSettings.ProjectSecrets.OpenAIApiKey = this.OpenAIApiKey;
                changed = true;
            }
            this.OpenAIApiKey = null;

            if (String.IsNullOrEmpty(protectedSettings.ProjectSecrets.StripePaymentGW) && !String.IsNullOrEmpty(this._stripePaymentGW))
            {
                protectedSettings.ProjectSecrets.StripePaymentGW = this._stripePaymentGW;
                changed = true;
            }
            this._stripePaymentGW = null;

            return changed;
        }
    }
}
