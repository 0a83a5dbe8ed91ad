/*
 * Holds one user's connection, credential, sync, UI and logging settings, which XmlSerializer
 * writes to and reads back from the settings file as the element CrmLoginInfo. The constructor and
 * SetupServerDefaults fill in defaults. RestoreDefaults clears values learned from the server and
 * then applies those defaults again. Passwords are kept as a salted HMAC with a fallback to the
 * legacy hash format, and the file can carry its own HMAC signature (SignFileHash,
 * VerifyFileHash). Secrets move from plain legacy properties into a ProtectedSettings object that
 * is loaded on first use and encrypted again whenever it changes. Callers run UpdateLegacyPassword
 * before a save and ClearLegacyPassword after a load, and Clone and Assign copy the settings by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Xml.Serialization;
using System.Web.Services.Protocols;
using MobileCrm.Data.Crypto;
using MobileCrm.Data.Logging.Usage;

namespace MobileCrm
{
	/// <summary> CrmLoginInfo can be saved as XML into to a file specified as an application parameter. </summary>
	[XmlTypeAttribute("CrmLoginInfo")]
	public class LoginInfo : SimpleLoginInfo
	{
		/// <summary>
		/// Both limits start at 1,000,000. The constructor applies both, but SetupServerDefaults
		/// resets only MaxSyncCount, so RestoreDefaults leaves MaxAttachmentSize as it is.
		/// </summary>
		public const int Default_MaxSyncCount = 1000000;
		public const int Default_MaxAttachmentSize = 1000000;

		/// <summary>
		/// A fixed user id that marks the demo identity. The constructor, Wipe and ClearCachedInfo
		/// all set SystemUserId back to it, so IsDemoUser stays true until a real user id is
		/// stored.
		/// </summary>
		static Guid demoUserId = new Guid("2bd28f8a-57d3-4878-8d00-a79884a4000a");
		public const string DemoPassword = "DemoPassword";

		// CRM Organization
		public string Organization
		{
			get;
			set;
		}

		[XmlIgnore]
		public bool ForgetPassword
		{
			get;
			set;
		}

		[XmlIgnore]
		public bool CanUsePassword
		{
			get
			{
				// Requires a non-empty password that the user has not asked to forget;
				// ForgetPassword is never written to the file.
				return !string.IsNullOrEmpty(Password) && !ForgetPassword;
			}
		}

		/// <summary>
		/// Holds only the scrambled form that UpdateLegacyPassword prepares for the next save; the
		/// setter below never fills it.
		/// </summary>
		string m_legacyPassword;
		[XmlElement("BinaryConfig")]
		public string LegacyPassword
		{
			// On a save, the getter gives whatever UpdateLegacyPassword last put in the field. On
			// a load, the setter unscrambles the BinaryConfig element straight into the password
			// field instead of keeping the scrambled text.
			get { return m_legacyPassword; }
			set 
			{ 
				m_password = Scramble(value, false);
			}
		}

		public void UpdateLegacyPassword() // before config is saved
		{
			// When SavePassword is off, Scramble returns null here, so no password is written to
			// the file.
			m_legacyPassword = Scramble(m_password, true);
		}

		public void ClearLegacyPassword() // after config is read
		{
			// Runs after a load so the scrambled text does not stay in memory; the readable
			// password is already held in the password field.
			m_legacyPassword = null;
		}

		string Scramble(string input, bool encrypt)
		{
			// Empty input maps to null in both directions. Encrypting with SavePassword off also
			// gives null, which is how a password the user did not want stored is left out of the
			// file.
			if (string.IsNullOrEmpty(input))
				return null;
			if (encrypt && !SavePassword)
				return null;
			return MobileCrm.Data.Crypto.SecureStorage.Scramble(input, encrypt);
		}

		public AuthenticationType AuthenticationType { get; set; }
		public bool RequireSyncLogin { get; set; }

		// SSL setup
		public bool VerifyServerCertificate { get; set; }

		public string ClientCertificateThumbprint { get; set; }
		[XmlIgnore]
		public object ClientCertificate { get; set; }
		public string ClientCertificatePassword { get; set; }	//legacy password, now in ProtectedSettings

		public string ProtectedData { get; set; }	//encrypted binary xml containing protected settings. Protected by password.

		[XmlIgnore]
		public ProtectedSettings ProtectedSettings
		{
			get
			{
				// The first read loads and decrypts using the current Password. Later reads return
				// the cached object, whatever Password is by then.
				LoadProtectedSettings(Password);
				return m_protectedSettings;
			}
		}

		protected ProtectedSettings PeekProtectedSettings()
		{
			// Returns the cached object without loading it, so the result is null until
			// LoadProtectedSettings or the ProtectedSettings property has run.
			return m_protectedSettings;
		}

		ProtectedSettings m_protectedSettings;

		public void LoadProtectedSettings(string password)
		{
			// Loads at most once per instance, so the handler is attached once. The migration and
			// the extra save happen only on that first load.
			if (m_protectedSettings == null)
			{
				m_protectedSettings = ProtectedSettings.Load(this, password);
				m_protectedSettings.Secrets.AppSecretsChanged += OnAppSecretsChanged;
				//move legacy protected settings from main configuration to ProtectedSettings object
				if (MoveLegacyProtectedSettings(m_protectedSettings))
					SerializeProtectedSettings(password);	//save to new encrypted section, if needed
			}
		}

		protected virtual void OnAppSecretsChanged(object sender, EventArgs e)
		{
			// Saves only when the app secrets are non-empty, and only when a password is known or
			// no password hash is stored. This avoids writing the protected section without the
			// password it is encrypted with.
			if (!((AppSecrets)sender).IsEmpty && (!string.IsNullOrEmpty(Password) || string.IsNullOrEmpty(PasswordHash)))
			{
				SerializeProtectedSettings(Password);
				Configuration.Instance.SaveSettings(true);
			}
		}

		/// <summary>
		/// Each of the three legacy plain-text values is copied only when the protected slot is
		/// empty and the legacy value is not. The legacy property is then cleared in every case, so
		/// a legacy value whose protected slot is already filled is dropped. Returns true only if
		/// something was copied, which tells the caller to encrypt and save again.
		/// </summary>
		protected virtual bool MoveLegacyProtectedSettings(ProtectedSettings protectedSettings)
		{
			bool changed = false;
			if (string.IsNullOrEmpty(m_protectedSettings.ClientCertificatePassword) && !string.IsNullOrEmpty(ClientCertificatePassword))
			{
				m_protectedSettings.ClientCertificatePassword = ClientCertificatePassword;
				changed = true;
			}
			ClientCertificatePassword = null;
			if (string.IsNullOrEmpty(m_protectedSettings.ProjectSecrets.DocuSignAppKey) && !string.IsNullOrEmpty(DocusignApiKey))
			{
				m_protectedSettings.ProjectSecrets.DocuSignAppKey = DocusignApiKey;
				changed = true;
			}
			DocusignApiKey = null;
			if (string.IsNullOrEmpty(m_protectedSettings.ProjectSecrets.DocuSignAppSecret) && !string.IsNullOrEmpty(DocusignSecretKey))
			{
				m_protectedSettings.ProjectSecrets.DocuSignAppSecret = DocusignSecretKey;
				changed = true;
			}
			DocusignSecretKey = null;
			return changed;
		}

		public void SerializeProtectedSettings(string password)
		{
			// Does nothing until the protected settings have been loaded, so a save never
			// overwrites ProtectedData with an empty object.
			if (m_protectedSettings != null)
				m_protectedSettings.Save(this, password);
		}

		public bool UseRowVersionChangeTracking { get; set; }

		public bool AsyncAttachmentsDownload { get; set; }

        public bool IncSyncUsesVersionNumberSorting { get; set; }

		public bool SyncEmailAsText { get; set; }

		public bool UseRestApiForSharePoint { get; set; }
		
		public bool UseNewRestApiForSharePoint { get; set; }

		public int MaxExecuteMultiple { get; set; }

		public int MaxExecuteMultipleDataSize { get; set; }

		public bool UploadRecordsInChronologicalOrder { get; set; }

		public string ServerSettingsVersion { get; set; }

		public string[] ReadonlySettings { get; set; }

		/// <summary> Allows admin to force full sync the next time the customer syncs. </summary>
		[XmlIgnore]
		public DateTime? ForcedFullSyncDate { get; set; }

		/// <summary> Allows admin to force full sync immediately for ALL employees if ForcedFullSyncDate is set. </summary>
		[XmlIgnore]
		public bool ForcedFullSyncDateAlways { get; set; }

		[XmlIgnore]
		public bool ShowSyncWarnings { get; set; }

		public DateTime? LastServerContact { get; set; }

		public bool MultiThreadSync { get; set; }

		public bool UseDatabaseEncryption { get; set; }
				
		public string DatabaseSchemaHash { get; set; }

		public string ServerHostName
		{
			get
			{
				// Takes the text between "://" and the first following '/'. A port stays in the
				// result, and a value with no scheme and no slash comes back unchanged. Because
				// the check is > 0, a '/' at the very start of the remainder is not cut.
				string serverOrg = Url;
				if (!string.IsNullOrEmpty(serverOrg))
				{
					int indexOfDelimeter = serverOrg.IndexOf("://");
					if (indexOfDelimeter >= 0)
						serverOrg = serverOrg.Substring(indexOfDelimeter + 3); // Remove "http://" or "https://" from the URL string
					indexOfDelimeter = serverOrg.IndexOf("/");
					if (indexOfDelimeter > 0)
						serverOrg = serverOrg.Substring(0, indexOfDelimeter); // Remove any path from the URL string (e.g extract only "dev.crm.dynamics.com" from "https://dev.crm.dynamics.com/MyOrg/XRMServices")
				}
				else
					serverOrg = "dev.crm.dynamics.com"; // Setup the trial organization
				return serverOrg;
			}
		}

		public string DeviceIdentifier { get; set; }
		public string DeviceFriendlyName { get; set; }
		public string DeviceInfo { get; set; }

		Guid m_deviceId;
		public Guid InternalDeviceId
		{
			get
			{
				// Creates a new id the first time it is read while unset. The property is
				// serialized, so the id is kept once the settings are saved. Any read, including
				// one from Assign, can create it.
				if (m_deviceId == Guid.Empty)
					m_deviceId = Guid.NewGuid();
				return m_deviceId;
			}
			set 
			{ 
				m_deviceId = value; 
			}
		}

		#region legacy
		/// <summary> device identifier </summary>
		[XmlIgnore]
		public string DeviceName
		{
			// The 16 GUID bytes give 24 Base64 characters ending in "==". Keeping the first 22
			// drops the padding, and '/' and '+' are swapped for '_' and '-'.
			get { return Convert.ToBase64String(InternalDeviceId.ToByteArray()).Replace("/", "_").Replace("+", "-").Substring(0, 22); }
		}
		#endregion

		public string CrmOnlineDeviceToken { get; set; }
		public DateTime CrmOnlineDeviceTokenExpires { get; set; }

		// CRM 2011 specific
		public string Crm2011AuthType { get; set; }
		public string Crm2011AuthUrl { get; set; }
		public string Crm2011AuthId { get; set; }

        public int CrmWebServiceVersion { get; set; }
		public int CrmWebServiceMinorVersion { get; set; }

		public int SyncCount { get; set; }

		public string PushId { get; set; }
		public string VoIPToken { get; set; }

		public virtual string AgoraKey { get; set; }

		public bool IsDemoUser
		{
			get { return SystemUserId == demoUserId; }
		}

		public bool UseSqlLikeOptimization { get; set; }

		public bool AllowJSBridgeInvokes { get; set; }

		public bool UseLinkedSyncFilter { get; set; }

		[XmlIgnoreAttribute]
		public ExternalAuthType ExtAuthType { get; set; }

		[XmlIgnoreAttribute]
		public object ExtToken { get; set; }

		[XmlIgnoreAttribute]
		public OAuthToken ExchangeOAuthToken { get; set; }
		[XmlIgnoreAttribute]
		public OAuthToken SharePointOAuthToken { get; set; }

		public string RouteOptimizationServiceEnvironment { get; set; }
		public string LicenseServerEnvironment { get; set; }

        public int GuideFeedbackTimeout { get; set; }

		public FormCachePolicy FormCachePolicy { get; set; } = FormCachePolicy.DefaultFormCaching;

        /// <summary>
        /// Sets values that RestoreDefaults later leaves alone (attachment size, server version,
        /// user id) and then the server defaults. SetupServerDefaults is virtual and runs from
        /// here, so an override runs before the derived constructor's body and must not rely on
        /// fields that body sets.
        /// </summary>
        public LoginInfo()
		{
			MaxAttachmentSize = Default_MaxAttachmentSize;
			MaxSyncCount = Default_MaxSyncCount;
			ServerVersion = 4;
			SystemUserId = demoUserId;

			SetupServerDefaults();
		}

		protected virtual void SetupServerDefaults()
		{
			// Most server-controlled settings get their value here. Properties with field
			// initializers, such as MapPinAggregation and LocationTrackingEnabled, are not reset
			// here.
			GuideFeedbackTimeout = 10;

			RequireSyncLogin = true;
			MaxUploadAttachmentSize = 10000000;
			MultiThreadSync = true;
			ShowSyncWarnings = true;
			UseDatabaseEncryption = true;
			UseRowVersionChangeTracking = true;
            IncSyncUsesVersionNumberSorting = true;
            UseRestApiForSharePoint = false;
            UseNewRestApiForSharePoint = false;
			MaxExecuteMultiple = 100;
			MaxExecuteMultipleDataSize = 800000;
			UploadRecordsInChronologicalOrder = true;
			EnableAdvancedFind = true;
            TrackListParentEditable = false;
			SyncShared = false;
			SyncSharedForAccessTeams = false;
			ServerSettingsVersion = null;
			UseEntityMapping = false;
			FullSchemaSync = false;
			UseLegacyButtons = false;
			SyncEmailAsText = false;
			SyncNoLock = false;
            UseLinkedSyncFilter = false;
			OnlineNoLock = false;
			SaveSignatureAsImage = false;
			UseSqlLikeOptimization = true;
			FullScreenForms = false;
			AutoWideListWidth = 0;
			AutoWideFormWidth = 0;
			AutoListHeader = AutoListHeader.Wide;
			UseIncrementalSearch = true;
			EnableListMultiSelect = true;
			DuplicateDetection = DuplicateDetectionOptions.Disabled;
			ReadonlySettings = null;
			ServerSettingsVersion = null; // Hash of server settings
			UseLegacyCharts = false;
			SaveBehavior = SaveBehavior.Default;
			AfterSaveReload = AfterSaveReload.Always;
			ShowPersonalContacts = true;
			UserLangReportsOnly = false;
			VerticalFlexiList = false;
			FlexiExpandVisibility = true;
			UserLangReportsOnly = false;
			DirectSalesEdit = true;
			EnableCustomizationSecurity = false;
			DiscountCalculationMethod = 0;
			SendLogsViaWebservice = false;
			EnableDiagnosticScripts = false;
			EnableDiagnosticScriptsImport = false;
			BarcodeRequiredLength = 0;
			RoundNegativeSales = false;
			DeleteData = true;
			CascadingDelete = false;
			CleanLookupsToDeletedItems = false;
			MaxExportCount = -1;
			AllowPersonalEventImport = true;
			EnablePullToRefresh = true;
			UseLegacyPdfRenderer = false;
			AllowJSBridgeInvokes = false;
			UseFlexiForms = false;
			UseTouchID = false;
			ActiveAppID = null;
			AppIDs = null;
			MaxSyncCount = Default_MaxSyncCount;
			LogSyncDetails = false;
			LogUnresolvedSyncConflictDetails = false;
			UseRemoteConflictResolution = true;
			DisableSyncAnalyzer = false;
			EnableListSearchButtons = true;
			EnableListButtons = true;

			CalendarWeekRule = 0;
				
			GPSAccuracy = 0;
			GPSMaxAge = 0;
			OAuthMaxAge = 0;
			SyncEmailOnSend = 0;
				
			SendPicklistNull = false;

			IgnoreMissingBpwf = false;
			HandleBpfwFields = false;
			ProcessFlowNavBefore = false;
			
			IsUniversignSandbox = false;
			IsDocusignSandbox = false;

			ExchangeUrl = null;
			UseCrmLoginForExchange = false;
			LoadOnlineQuestionnaireImages = true;
			SyncAzureAttachments = false;
			DownloadMultipleAttachments = false;
			// The null-conditional call resets the project secrets only if they are already
			// loaded. Using the ProtectedSettings property instead would load and decrypt them
			// with the current password.
			m_protectedSettings?.ProjectSecrets.RestoreDefaults();
			OfflineDocumentSigning = true;
			ImmediateDocumentSigning = true;
			SyncFieldLevelPermissions = false;
			LegacyMarketingListSync = false;
			SyncDownloadOnBackground = true;

			RequireSyncLogin = true;

			CurrencyDecimalPrecision = 2;
			CurrencyDisplayOption = 0;
			CurrencyFormatCode = 0;
			UserDefaultCurrencyId = null;

			SalesforceDisableMultipleLayouts = false;
			SalesforceSyncLayoutsOnFirstSync = false;
			SalesforceDisableRecordTypePrompt = false;
			SalesforceUseFilesInsteadAttachments = false;
			SalesforceForceLegacyBatchUpload = false;
			IsConnectedToSalesforceSandbox = false;

			Teams = null;
			LastSharedSyncPrincipals = null;

			IsDatabaseAuditEnabled = false;

			// The usage-logger defaults are reset together with the other server defaults.
			ResetUsageLogger();

			BoxFolder = DropboxFolder = OneDriveFolder = GoogleFolder = null;

            // use default production environments
	        RouteOptimizationServiceEnvironment = "Prod";
	        LicenseServerEnvironment = "Prod";

            UseDatabaseBlobStore = false;
			SendAppointmentInvitation = false;
			EmailFetchPageSize = 100;
		}

		public void ResetUsageLogger()
		{
			// Disables every category and sets the dispatch period and buffer size to -1. With a
			// period of -1, UsageLoggerDispatchInterval returns minus one second.
			UsageLoggerEnabledCategories = UsageEventCategory.None;
			UsageLoggerEnabledCategoriesSlowConn = UsageEventCategory.None;
			UsageLoggerDispatchOnSync = false;
			UsageLoggerDispatchPeriod = -1;
			UsageLoggerDispatchBufferSize = -1;
			UsageLoggerUseSlowConnectionPolicy = false;
			UsageLoggerTrackingIdentifier = "YOUR_TRACKING_ID";
			UsageLoggerApplicationName = "Renvaren Mobile CRM GA Test";
		}

		public LoginInfo Clone()
		{
			// Creates an instance of the runtime type through its parameterless constructor, so
			// the clone has derived settings too. Assign then overwrites the defaults that
			// constructor set.
			LoginInfo clone = (LoginInfo)Activator.CreateInstance(GetType());
			clone.Assign(this);
			return clone;
		}

		public void Assign(LoginInfo source)
		{
			// When the destination is a subclass of the source type, only the source type's
			// properties are copied, and the destination's extra properties keep their current
			// values.
			var sourceType = source.GetType();
			var destType = GetType();
			// prefer source type to keep mobile settings
			if (!destType.IsAssignableFrom(sourceType))
				destType = sourceType;
			foreach (var pi in destType.GetProperties())
			{
				var n = pi.Name;
				// Only properties with both a getter and a setter are copied, so computed
				// properties such as ProtectedSettings and the cached protected-settings field are
				// skipped. Reference values are assigned as they are: the auto-properties Teams,
				// AppIDs and ReadonlySettings end up holding the same list or array in both
				// objects.
				if (pi.CanRead && pi.CanWrite && n != "LegacyPassword" && n != "PasswordHash" && n != "UserLogin")	//exclude legacy properties
				{
					var value = pi.GetValue(source, null);
					pi.SetValue(this, value, null);
				}
			}
		}

		public virtual void Wipe()
		{
			// Puts back the demo identity and clears the credentials, the server address and the
			// encrypted ProtectedData. Cached server information is reset by ClearCachedInfo, not
			// here.
			UserName = "demo";
			ProtectedData = null;
			Password = null;
			Domain = null;
            Url = null;
			CrmOrganization = null;
			ForgetPassword = false;
            LastServerContact = null;
            SystemUserId = demoUserId;
			SystemUserEmail = null;
			SystemUserName = null;
		}

		public void ClearCachedInfo()
		{
			// Clears what was learned from the last connection: authentication type, organization,
			// version numbers, device token, sync count and user identity. The credentials, URL
			// and user preferences are left as they are.
			Crm2011AuthType = null;

			OrganizationId = Guid.Empty;
			BusinessUnitId = Guid.Empty;
			CrmWebServiceVersion = 0;
            CrmWebServiceMinorVersion = 0;

            CrmOnlineDeviceToken = null;

			SyncCount = 0;

			VerifyServerCertificate = false;
			UseRowVersionChangeTracking = true;
			AsyncAttachmentsDownload = false;
            IncSyncUsesVersionNumberSorting = true;
			UseRestApiForSharePoint = false;
			UseNewRestApiForSharePoint = false;

			SystemUserId = demoUserId;
			SystemUserEmail = null;
			SystemUserName = null;

			UnreadEmailCount = 0;
			UnsentEmailCount = 0;
			
		}

		public virtual void RestoreDefaults(bool isInit)
		{
			// Clears the cached server information first and then applies the defaults. Both steps
			// set some of the same flags to the same values.
			ClearCachedInfo();
			SetupServerDefaults();
		}

		public virtual void RestoreServerOnlySettings()
		{
			// provider specific settings may be inherited from source
			// restore default device provider values in overrides
		}

        [XmlIgnoreAttribute]
        public bool IsFederationCrm
        {
            get
            {
                // The comparison is exact and case-sensitive; a null or unknown type gives false
                // here and in IsOnlineCrm.
                return Crm2011AuthType == "Federation" || Crm2011AuthType == "SPLA";
            }
        }
        [XmlIgnoreAttribute]
        public bool IsOnlineCrm
        {
            get
            {
                return Crm2011AuthType == "OnlineFederation2016" || Crm2011AuthType == "OnlineFederation2012" ||
                    Crm2011AuthType == "OnlineFederation" || Crm2011AuthType == "LiveId";
            }
        }

		public bool IgnoreCertificateErrors { get; set; }

		public Guid SystemUserId { get; set; }

		public string SystemUserName { get; set; }

		public string SystemUserEmail { get; set; }

		// An empty list is left out of the settings file: read back, an absent list is empty too, so a write of unchanged
		// settings gives the same bytes, and the file's signature (VerifyFileHash) stays valid when it can't be signed again.
		public List<Guid> Teams { get; set; }
		public bool ShouldSerializeTeams() => Teams?.Count > 0;

		public List<Guid> LastSharedSyncPrincipals { get; set; }
		public bool ShouldSerializeLastSharedSyncPrincipals() => LastSharedSyncPrincipals?.Count > 0;

		public string[] AppIDs { get; set; }

		public string ActiveAppID { get; set; }

		public bool IsActiveAppIdInvalid()
		{
			// Returns true only when app switching is supported, the list is non-empty and the
			// active id is missing from it. For example, AppIDs ["a","b"] with ActiveAppID null is
			// invalid, while an empty or null list never is.
			return SupportsAppSwitching && AppIDs != null && AppIDs.Length > 0 && !AppIDs.Contains(ActiveAppID);
		}

        [XmlIgnoreAttribute]
	    public bool SupportsAppSwitching => UserMode != UserMode.External && UserMode != UserMode.Anonymous;

        [XmlIgnoreAttribute]
		public MobileCrm.Data.IReference CustomerId { get; set; }

		public string SerializedCustomerId
		{
			// XmlSerializer cannot write an interface-typed property, so the reference goes to the
			// file as text through this proxy and is parsed back when the file is read.
			get { return Data.ReferenceExtensions.ToText(this.CustomerId); }
			set { this.CustomerId = Data.Reference.ParseText(value); }
		}

		[XmlIgnoreAttribute]
		public MobileCrm.Data.IReference CustomerUserId { get; set; }

		public string SerializedCustomerUserId
		{
			get { return Data.ReferenceExtensions.ToText(this.CustomerUserId); }
			set { this.CustomerUserId = Data.Reference.ParseText(value); }
		}

		//crm specific
		public Guid OrganizationId { get; set; }

		public Guid BusinessUnitId { get; set; }
		public int CurrencyDecimalPrecision { get; set; }
		public int CurrencyDisplayOption { get; set; }
		public int CurrencyFormatCode { get; set; }
		public int FullNameConventionCode { get; set; }
		public int DiscountCalculationMethod { get; set; }
		public Guid? UserDefaultCurrencyId { get; set; }

		// configuration of clients
		public bool UseCrmEmail { get; set; }
		public bool SendLogsViaWebservice { get; set; }

		public int ServerVersion { get; set; }
		public int MaxAttachmentSize { get; set; }
		public int MaxUploadAttachmentSize { get; set; }
		public bool DownloadMultipleAttachments { get; set; }
		public bool UseDatabaseBlobStore { get; set; }
		public bool SaveSignatureAsImage { get; set; }

		public int MaxSyncCount { get; set; }

		public int EmailFetchPageSize { get; set; }

		public bool UpdateObjectTypeCodes { get; set; }

		public bool EnableAdvancedFind { get; set; }
        public bool TrackListParentEditable { get; set; }

        public bool SyncNoLock { get; set; }
		public bool OnlineNoLock { get; set; }
		public bool SyncShared { get; set; }
		public bool SyncSharedForAccessTeams { get; set; }
        public bool FullSchemaSync { get; set; }
		public bool UseEntityMapping { get; set; }
		public bool UseLegacyButtons { get; set; }
		public bool SendAppointmentInvitation { get; set; }
		public bool UseLegacyCharts { get; set; }
		public bool UseFlexiForms { get; set; }
		public bool FlexiExpandVisibility { get; set; }

		public bool FullScreenForms { get; set; }
		public int AutoWideListWidth { get; set; }
		public int AutoWideFormWidth { get; set; }
		public AutoListHeader AutoListHeader { get; set; }
		public bool UseIncrementalSearch { get; set; }
		public bool EnableListMultiSelect { get; set; }
		public DuplicateDetectionOptions DuplicateDetection { get; set; }

		public SaveBehavior SaveBehavior { get; set; }
		public AfterSaveReload AfterSaveReload { get; set; }
		public bool UseTouchID { get; set; }
		public bool ShowPersonalContacts { get; set; }
		public bool VerticalFlexiList { get; set; }
		public bool UserLangReportsOnly { get; set; }

		public bool LogSyncDetails { get; set; }

		public bool LogUnresolvedSyncConflictDetails { get; set; }

		public bool UseRemoteConflictResolution { get; set; }

		public bool DisableSyncAnalyzer { get; set; }

		public OutgoingEmailMethodType OutgoingEmailMethod { get; set; }

		public TrackAttachmentsRule TrackAttachments { get; set; }

		public bool EnableListSearchButtons { get; set; }

		public bool EnableListButtons { get; set; }

		public bool IsDatabaseAuditEnabled { get; set; }

		public bool ShowSystemCalendars { get; set; }

		public bool AllowPersonalEventImport { get; set; }

		public int AppointmentViewMode { get; set; }

		public string DropboxFolder { get; set; }
		public string GoogleFolder { get; set; }
		public string OneDriveFolder { get; set; }
		public string BoxFolder { get; set; }

		public bool DirectSalesEdit { get; set; }

		public int CalendarWeekRule { get; set; }

		/// <summary> The first day of the week holding date, by the current culture's first day of week. </summary>
		public DateTime GetWeekStartDate(DateTime date)
		{
			// Subtracting two DayOfWeek values can give a negative number, and adding 7 before the
			// % keeps it between 0 and 6. With Monday as the first day, a Wednesday gives
			// (7+2)%7=2 and a Sunday gives (7-1)%7=6; each steps back to the Monday. The time of
			// day is dropped.
			int diff = (7 + (date.DayOfWeek - CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek)) % 7;
			return date.Date.AddDays(-diff);
		}

		public int GPSAccuracy { get; set; }
		public int GPSMaxAge { get; set; }
		public int OAuthMaxAge { get; set; }
		public bool SendPicklistNull { get; set; }

		public bool IgnoreMissingBpwf { get; set; }
		public bool HandleBpfwFields { get; set; }
		public bool ProcessFlowNavBefore { get; set; }

		public string PinnedCertificates { get; set; }

		public int BarcodeRequiredLength { get; set; }

		public string RfidDeviceAddress { get; set; }
		public string RfidDeviceName { get; set; }

		public bool RoundNegativeSales { get; set; }

		public int MaxExportCount { get; set; } // -1 unlimited, 0-none, >0 count

		public bool EnablePullToRefresh { get; set; }

		public bool SyncAzureAttachments { get; set; }

		public bool SyncFieldLevelPermissions { get; set; }

		public bool SyncDownloadOnBackground { get; set; }

		public bool LeadCollected { get; set; }

		[XmlIgnore]
		public bool IsFirstRun { get; set; }

		public bool UseLegacyPdfRenderer { get; set; }

		/// <summary>
		/// The fixed HMAC key for password hashes. Here, unlike in the file signature, the password
		/// is the hashed data, not the key.
		/// </summary>
		const string PKey = "PKEY_PLACEHOLDER";
		/// <summary>
		/// 90 random bytes encode to exactly 120 Base64 characters with no padding. That is the
		/// fixed salt length that VerifyPassword and VerifyFileHash cut off.
		/// </summary>
		const int SaltLength = 90;

		public override void SetPassword(string password)
		{
			base.SetPassword(password);
			if (!string.IsNullOrEmpty(m_password))
			{
				byte[] salt = EncryptedFile.GetRandomBytes(SaltLength);
				byte[] data = System.Text.Encoding.UTF8.GetBytes(m_password);
				byte[] hash = EncryptedFile.CalculateHMACSHA256(PKey, salt, data);
				// The stored form is "!" followed by 120 salt characters and then the 44-character
				// Base64 HMAC-SHA256. The "!" tells VerifyPassword to use this salted format
				// rather than the legacy one.
				PasswordHash = "!" + Convert.ToBase64String(salt) + Convert.ToBase64String(hash);
			}
			else
				PasswordHash = null;
		}

		public bool VerifyPassword(string password)
		{
			string storedHash = PasswordHash;
			if (!string.IsNullOrEmpty(storedHash))
			{
				string hash;
				// A leading '!' marks the salted format: the salt is cut from characters 1 to 120
				// and the rest is the expected HMAC. Any other value goes through the legacy
				// Configuration.CalculateHash comparison. No stored hash, or an empty password
				// against a salted hash, returns false.
				if (storedHash[0] == '!')
				{
					if (string.IsNullOrEmpty(password))
						return false;
					int saltLength = 120;
					byte[] salt = Convert.FromBase64String(storedHash.Substring(1, saltLength));
					byte[] data = System.Text.Encoding.UTF8.GetBytes(password);
					hash = Convert.ToBase64String(EncryptedFile.CalculateHMACSHA256(PKey, salt, data));
					storedHash = storedHash.Substring(1 + saltLength);
				}
				else
					hash = Configuration.CalculateHash(PKey, password);
				return hash == storedHash;
			}
			else
				return false;
		}

		public bool VerifyFileHash(string password)
		{
			string storedHash = StoredFileHash;
			// Both the signature from the file and the hash computed for the file must be present,
			// or the check fails. FileHash and StoredFileHash are not serialized, so other code
			// fills them at run time.
			if (!string.IsNullOrEmpty(storedHash) && FileHash != null)
			{
				if (string.IsNullOrEmpty(password))
					return false;
				const int saltLength = 120;

				byte[] salt = Convert.FromBase64String(storedHash.Substring(0, saltLength));
				string hash = storedHash.Substring(saltLength);
				// Here the password is the HMAC key and the file hash is the data. The signature
				// has no '!' prefix: it is 120 salt characters followed by the Base64 HMAC.
				return Convert.ToBase64String(EncryptedFile.CalculateHMACSHA256(password, salt, FileHash)) == hash;
			}
			else
				return false;
		}

		/// <summary>Keeps the settings file's hash and signs it with the password, in the layout VerifyFileHash reads.</summary>
		public void SignFileHash(byte[] fileHash, string password)
		{
			// Uses a new random salt each time, so signing the same hash twice gives different
			// StoredFileHash strings that both verify.
			byte[] salt = EncryptedFile.GetRandomBytes(SaltLength);
			FileHash = fileHash;
			StoredFileHash = Convert.ToBase64String(salt) + Convert.ToBase64String(EncryptedFile.CalculateHMACSHA256(password, salt, fileHash));
		}

		[XmlElement("PasswordHash")]	//legacy
		public string LegacyPasswordHash { get; set; }

		[XmlElement("pwdmac")]
		public string StoredPasswordHash { get; set; }

		[XmlIgnore]
		public string PasswordHash
		{
			// Reading prefers the new pwdmac element and falls back to the legacy PasswordHash
			// element. Writing updates only pwdmac, so the legacy value remains in place but is
			// hidden once a new hash exists.
			get { return StoredPasswordHash ?? LegacyPasswordHash; }
			set { StoredPasswordHash = value; }
		}

		[XmlIgnore]
		public byte[] FileHash { get; set; }
		[XmlIgnore]
		public string StoredFileHash { get; set; }

		public string CustomizationHash { get; set; }
		public bool EnableCustomizationSecurity
		{
			get;
			set;
		}

		[XmlIgnore]
		public bool ForceCustomizationDownload { get; set; }

		[XmlIgnore]
		public bool EnableDiagnosticScripts { get; set; }

		[XmlIgnore]
		public bool EnableDiagnosticScriptsImport { get; set; }

		public UsageEventCategory UsageLoggerEnabledCategories { get; set; }

		public UsageEventCategory UsageLoggerEnabledCategoriesSlowConn { get; set; }

		public bool UsageLoggerUseSlowConnectionPolicy { get; set; }

		public int UsageLoggerDispatchPeriod { get; set; }

		/// <summary> UsageLoggerDispatchPeriod (seconds) as a time span. </summary>
		[XmlIgnore]
		public TimeSpan UsageLoggerDispatchInterval => TimeSpan.FromSeconds(UsageLoggerDispatchPeriod);

		public int UsageLoggerDispatchBufferSize { get; set; }

		public bool UsageLoggerDispatchOnSync { get; set; }

		public string UsageLoggerTrackingIdentifier { get; set; }

		public string UsageLoggerApplicationName { get; set; }

		public string UsageLoggerCustomerTrackingIdentifier { get; set; }

		public PerfLogFlags PerfLogLevel { get; set; }

		public int PerfLogUploadFrequency { get; set; }

		/// <summary> Logs the features of these settings (GetEventLogFeatures) as usage events. </summary>
		public void SendUsageLogs()
		{
			var features = new List<string>();
			// GetEventLogFeatures adds the feature names to the list, and each one is then logged
			// as a separate usage event.
			GetEventLogFeatures(features);
			foreach (var feature in features)
				UsageLogger.LogFeature(feature);
		}

		/// <summary> Hands the map keys and other secrets over to their consumers; the platform overrides it. </summary>
		protected virtual void UpdateSecretsConsumers(MobileProjectSecrets projectSecrets, AppSecrets appSecrets)
		{
		}

		/// <summary> Counter displayed in badge/overlay icon. </summary>
		public int UnreadEmailCount { get; set; }
		public int UnsentEmailCount { get; set; }
		public int SyncEmailOnSend { get; set; }

		public bool IsUniversignSandbox { get; set; }

		/// <summary>
		/// Starts as true through the field initializer. SetupServerDefaults does not reset this or
		/// LocationTrackingEnabled, so RestoreDefaults keeps the user's choice.
		/// </summary>
		private bool _mapPinAggregation = true;
		public bool MapPinAggregation {
			get { return _mapPinAggregation; }
			set { _mapPinAggregation = value; }
		}
		public bool MapPinExpansion { get; set; }

		private bool m_locationTrackingEnabled = true;
		public bool LocationTrackingEnabled
		{
			get { return m_locationTrackingEnabled; }
			set { m_locationTrackingEnabled = value; }
		}

		//NextGen
		public bool DeleteData { get; set; }
		public bool CascadingDelete { get; set; }
		public bool CleanLookupsToDeletedItems { get; set; }

		//SalesForce
		public bool SalesforceDisableRecordTypePrompt { get; set; }
		public bool SalesforceDisableMultipleLayouts { get; set; }
		public bool SalesforceSyncLayoutsOnFirstSync { get; set; }
		public bool SalesforceUseFilesInsteadAttachments { get; set; }
		public bool SalesforceForceLegacyBatchUpload { get; set; }
		public bool IsDocusignSandbox { get; set; } // default: false

		//Documents
		public bool OfflineDocumentSigning { get; set; }
		public bool ImmediateDocumentSigning { get; set; }

		// Exchange
		public string ExchangeUrl { get; set; }
		public bool UseCrmLoginForExchange { get; set; }

		public bool LoadOnlineQuestionnaireImages { get; set; }

		public string DocusignApiKey { get; set; } //legacy password, now in ProtectedSettings
		public string DocusignSecretKey { get; set; } //legacy password, now in ProtectedSettings
		public bool DocusignHasExplicitSecrets()
		{
			// Reading ProtectedSettings here loads and decrypts the protected section with the
			// current Password if it has not been loaded yet. Returns true only when both the
			// DocuSign key and the secret are set.
			return !string.IsNullOrEmpty(ProtectedSettings.ProjectSecrets.DocuSignAppKey)
				&& !string.IsNullOrEmpty(ProtectedSettings.ProjectSecrets.DocuSignAppSecret);
		}

		public bool LegacyMarketingListSync { get; set; }
	}
}
