using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using MobileCrm.Data;
using MobileCrm.Data.Crypto;
using MobileCrm.Data.Customization;

namespace MobileCrm
{
    /// <summary>
    /// Stores Screen onnecting infomration
    /// </summary>
    public class SimpleLoginInfo : LocalSettings
    {
        protected string m_password;

        [XmlIgnore]
        public IIdentityProvider IdentityProvider { get; set; }

        private int? _oAuthModeOverride;

        /// <summary>
        /// Serialize
        /// </summary>
        public SimpleLoginInfo()
        {

        }

        /// <summary>
        /// Creates a copy of the settings.
        /// </summary>
        /// <param name="settings"></param>
        public SimpleLoginInfo(SimpleLoginInfo settings)
        {
            // Copying runs through CopyTo, so a field added to the class must be added there too
            // or copies made here will lose it.
            settings.CopyTo(this);
        }

        /// <summary>
        /// Get copy of instance (isntead of reference)
        /// </summary>
        /// <param name="settings"></param>
        public void CopyTo(SimpleLoginInfo settings)
        {
            // Password is copied through its setter, so a subclass that overrides SetPassword runs
            // its own logic (and may throw) on the target. OAuth mode override, Salesforce fields
            // and CustomerModeProjectId are not copied.
            settings.Url = Url;
            settings.CrmOrganization = CrmOrganization;
            settings.UserName = UserName;
            settings.Domain = Domain;
            settings.Password = Password;
            settings.SavePassword = SavePassword;
            settings.UserMode = UserMode;
            settings.HomeRealm = HomeRealm;
            settings.ADFSUsername = ADFSUsername;
            settings.EnterpriseAuthentication = EnterpriseAuthentication;
        }

        public void FromAppConfig(IDictionary<string, object> appConfig)
        {
            // OrganizationUrl is assigned through its parser, so Url and CrmOrganization are both
            // rebuilt from the one config value rather than read separately.
            UserMode = (UserMode)JsonFactory.GetPropertyValue<int>(appConfig, "UserMode");
            OrganizationUrl = JsonFactory.GetStringProperty(appConfig, "OrganizationUrl");
            UserName = JsonFactory.GetStringProperty(appConfig, "UserName");
            Password = JsonFactory.GetStringProperty(appConfig, "Password");
            Domain = JsonFactory.GetStringProperty(appConfig, "Domain");
            HomeRealm = JsonFactory.GetStringProperty(appConfig, "HomeRealm");
            ADFSUsername = JsonFactory.GetStringProperty(appConfig, "ADFSUsername");
            SavePassword = JsonFactory.GetPropertyValue<bool>(appConfig, "SavePassword");
            EnterpriseAuthentication = JsonFactory.GetPropertyValue<bool>(appConfig, "EnterpriseAuthentication");
        }

        #region Organisation URL
        /// <summary>
        /// The URL of the Dynamics CRM server.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// The name of the Dynamics CRM organization.
        /// </summary>
        public string CrmOrganization { get; set; }

        /// <summary>
        /// The URL of the Dynamics CRM server and organization.
        /// </summary>
        [XmlIgnore]
        public string OrganizationUrl
        {
            get
            {
                string organizationUrl = Url;
                if (!string.IsNullOrEmpty(CrmOrganization))
                    organizationUrl += "/" + CrmOrganization;
                return organizationUrl;
            }
            set
            {
                // Both parts are cleared first, so an empty or unparsable value leaves Url and
                // CrmOrganization null rather than holding stale parts.
                Url = null;
                CrmOrganization = null;
                string organizationUrl = value;
                if (string.IsNullOrEmpty(organizationUrl))
                    return;
                try
                {
                    // A missing scheme is filled in only so Uri can parse the host; Url then keeps
                    // the value without a scheme, e.g. "crm.example:8080/org" gives Url
                    // "crm.example:8080" and CrmOrganization "org".
                    bool hasScheme = organizationUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase);
                    if (!hasScheme)
                        organizationUrl = "http://" + organizationUrl;
                    var uri = new Uri(organizationUrl);
                    string parsedUrl = hasScheme ? uri.Scheme + "://" + uri.Host : uri.Host;
                    if (uri.Scheme == Uri.UriSchemeHttp && uri.Port != 80 || uri.Scheme == Uri.UriSchemeHttps && uri.Port != 443)
                        parsedUrl += ":" + uri.Port;
                    Url = parsedUrl;
                    if (uri.AbsolutePath != null && uri.AbsolutePath.Length > 1)
                        CrmOrganization = uri.AbsolutePath.Substring(1);
                }
                catch
                {
                    //wrong url
                }
            }
        }

        /// <summary>
        /// Gets or sets whether connection to the Salesforce system uses sandbox headers.
        /// </summary>
        public bool IsConnectedToSalesforceSandbox { get; set; }

        /// <summary>
        /// Gets or sets Salesforce organization url.
        /// </summary>
        public string SalesforceOrganizationUrl { get; set; }
        #endregion

        #region UserName, Domain
        /// <summary>
        /// Gets or sets whether were connected to SalesForce.
        /// </summary>
        public bool IsConnectedToSalesforce
        {
            get { return IsSalesforceLoginUrl(Url); }
        }

        /// <summary>
        /// Checks if the url is a salesforce login url.
        /// </summary>
        /// <param name="loginUrl">Url to check.</param>
        /// <returns>True if url is a sales for url false otherwise.</returns>
        public static bool IsSalesforceLoginUrl(string loginUrl)
        {
            bool IsSalesforceHostUrl(string hostUrl)
            {
                return hostUrl.EndsWith("salesforce.com", StringComparison.OrdinalIgnoreCase)
                    || hostUrl.EndsWith(".force.com", StringComparison.OrdinalIgnoreCase);
            }

            if (string.IsNullOrEmpty(loginUrl))
                return false;

            // The first check runs on the raw string, so a value ending in the Salesforce suffix
            // counts even without a scheme; only strings that contain "force.com" are parsed as
            // URIs to test the host.
            if (IsSalesforceHostUrl(loginUrl))
                return true;

            if (loginUrl.IndexOf("force.com", StringComparison.OrdinalIgnoreCase) != -1 
                && Uri.TryCreate(loginUrl, UriKind.Absolute, out Uri adr))
            {
                return IsSalesforceHostUrl(adr.Host);
            }
            return false;
        }

        /// <summary>
        /// Checks if the url is a sales for sandbox login url.
        /// </summary>
        /// <param name="loginUrl">Url to check.</param>
        /// <returns>True if url is a sales for sandbox url, false otherwise.</returns>
        public static bool IsSalesforceSandboxLoginUrl(string loginUrl)
        {
            // A null argument falls back to the current configured organization URL; if that is
            // also null, EndsWith throws. The suffix test here is case-sensitive, unlike
            // IsSalesforceLoginUrl.
            loginUrl = loginUrl ?? Configuration.Instance.Settings.OrganizationUrl;
            return loginUrl.EndsWith("test.salesforce.com");
        }

        /// <summary>
        /// Checks if the url is a Dynamics Online one.
        /// </summary>
        /// <param name="url">Url to check.</param>
        /// <param name="crmRegion">send back region parsed from the Dynmaics Online URL</param>
        /// <returns>True if url is a Dynamics Online url, false otherwise.</returns>
        public static bool IsDynamicsOnlineUrl(string url, out string crmRegion)
        {
            crmRegion = null;
            if ((url != null) && url.EndsWith(".dynamics.com", StringComparison.OrdinalIgnoreCase))
            {
                string server = url;
                // The scheme is stripped so the dot split counts host labels only.
                int doubleSlashIndex = server.IndexOf("://");
                if (doubleSlashIndex > 0)
                    server = server.Substring(doubleSlashIndex + 3);
                var parts = server.Split('.');
                var nrParts = parts.Length;
                if (nrParts >= 4)
                    crmRegion = parts[nrParts - 3];
                return true;
            }
            return false;
        }

        public static bool IsDynamicsOnlineUrl(string url) => IsDynamicsOnlineUrl(url, out _);

        /// <summary>
        /// A URL of the vendor's cloud: XrmService.FixRenvarenUrl completes its short ".vendor" form.
        /// </summary>
        public static bool IsRenvarenCloudUrl(string url) => url != null && url.TrimEnd('/').EndsWith(".vendorcrm.example", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A cloud URL whose server also accepts OAuth sign-in: every cloud URL.
        /// </summary>
        public static bool IsRenvarenCloudOAuthUrl(string url) => IsRenvarenCloudUrl(url);

        /// <summary>
        /// A URL of an external identity provider, ending in ".azuread" or ".adfs" (OAuthMode 3).
        /// </summary>
        public static bool IsExternalUrl(string url)
        {
            url = url?.TrimEnd('/');
            return url != null && (url.EndsWith(".azuread", StringComparison.OrdinalIgnoreCase) || url.EndsWith(".adfs", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Both logins point to the same server host (scheme ignored) and the same organization.
        /// </summary>
        public static bool IsSameHostAndOrganization(SimpleLoginInfo a, SimpleLoginInfo b)
        {
            string Host(string url)
            {
                int i = url?.IndexOf("://") ?? -1;
                return (i >= 0 ? url.Substring(i + 3) : url)?.TrimEnd('/');
            }
            return string.Equals(Host(a.Url), Host(b.Url), StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.CrmOrganization ?? "", b.CrmOrganization ?? "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The name of the user logging into the account.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// The domain of the user that is logging into the account. It is an empty string if the user name belongs to salesforce.com directory.
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// The Home Realm Id (OrgId) of the user 
        /// used when connecting to Active Directory instance using OAuth. If not specified, only one account will be used for all directories.
        /// </summary>
        public string HomeRealm { get; set; }

        /// <summary>
        /// The user name used when connecting to ADFS.
        /// </summary>
        public string ADFSUsername { get; set; }

        /// <summary>
        /// The name of the account the user logs onto.
        /// </summary>
        [XmlIgnore]
        public string UserLogin
        {
            get
            {
                if (string.IsNullOrEmpty(Domain))
                    return UserName;
                return Domain + "\\" + UserName;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    Domain = null;
                    UserName = null;
                    return;
                }
                var idx = value.IndexOf('\\');
                if (idx < 0)
                    idx = value.IndexOf('/');
                if (idx > 0)
                {
                    Domain = value.Substring(0, idx);
                    UserName = value.Substring(idx + 1);
                }
                else
                {
                    Domain = null;
                    UserName = value;
                }
            }
        }

        /// <summary>
        /// The password of the user logging into the Dynamics CRM server account.
        /// </summary>
        [XmlIgnore]
        public string Password
        {
            get { return m_password; }
            set { SetPassword(value); }
        }

        /// <summary>
        /// Set user password (may throw exceptions)
        /// </summary>
        /// <param name="password"></param>
        /// <exception cref="OrganizationException"></exception>
        public virtual void SetPassword(string password)
        {
            // The property setter goes through this virtual method, so subclasses can validate or
            // re-encrypt on every assignment, including during CopyTo and FromAppConfig.
            m_password = password;
        }

        /// <summary>
        /// A value indicating whether or not to save the password of the user logging into the account.
        /// </summary>
        public bool SavePassword { get; set; }

        /// <summary>
        /// Checks if the user name, password and url is sufficient to login
        /// </summary>
        [XmlIgnore]
        public bool IsValid
        {
            // Only user name, password and Url are checked; OAuth or anonymous modes that need no
            // password still report invalid here.
            get { return !string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(Password) && !string.IsNullOrEmpty(Url); }
        }
        #endregion

        #region Obsoleted
        /// <summary>
        /// Serialization of IsCustomerMode for backwards compatibility
        /// </summary>
        [XmlElement("IsCustomerMode")]
        public bool? LegacyIsCustomerMode
        {
            // Always reads as null so the legacy element is not written back out; on load only
            // true maps to External, and false leaves UserMode unchanged.
            get { return null; }
            set
            {
                if (value == true)
                    UserMode = UserMode.External;
            }
        }
        #endregion

        #region UserMode
        /// <summary>
        /// User mode used to login
        /// </summary>
        public UserMode UserMode { get; set; }

        #region AD FS
        /// <summary>
        /// Authenticate to on-premise ADFS with enterprise authentication policy
        /// </summary>
        public bool EnterpriseAuthentication { get; set; }
        #endregion

        /// <summary>
        /// Checks if user mode is in external mode?
        /// </summary>
        [XmlIgnore]
        public bool IsExternalMode
        {
            // OAuth modes above 2 are the ".azuread"/".adfs" case (3) or any higher overridden
            // value, and they count as external.
            get { return UserMode == UserMode.External || UserMode == UserMode.Anonymous || (UserMode == UserMode.OAuth2 && OAuthMode > 2); }
        }

        /// <summary>
        /// Id of live projecp (for external users - it required for authentication)
        /// </summary>
        [XmlIgnore]
        public string CustomerModeProjectId { get; set; }

        /// <summary>
        /// Check if the url is located at the Dynamics CRM Online site.
        /// </summary>
        [XmlIgnore]
        public bool IsOnlineUrl => !string.IsNullOrEmpty(Url) && Url.TrimEnd('/').EndsWith(".dynamics.com");

        /// <summary>
        /// Checks ho we are using OAuth CAPS (needed for old sync drivers)
        /// </summary>
        [XmlIgnore]
        public int OAuthMode
        {
            get
            {
                // An override wins over the URL-based value, even when UserMode is not OAuth2.
                if (_oAuthModeOverride.HasValue)
                    return _oAuthModeOverride.Value;
                var url = Url;
                // Mode values: 0 not OAuth2 or no Url, 1 other OAuth2 server, 2 Salesforce, 3 URL
                // ending in ".azuread" or ".adfs". Salesforce is tested first.
                if (UserMode == UserMode.OAuth2 && !string.IsNullOrEmpty(url))
                {
                    url = url.TrimEnd('/');
                    if (IsSalesforceLoginUrl(url))
                        return 2;
                    if (url.EndsWith(".azuread", StringComparison.OrdinalIgnoreCase) || url.EndsWith(".adfs", StringComparison.OrdinalIgnoreCase))
                        return 3;
                    return 1;
                }
                return 0;
            }
        }

        /// <summary>
        /// Overrides the OAuth mode; null removes the override.
        /// </summary>
        public void SetOAuthModeOverride(int? value)
        {
            _oAuthModeOverride = value;
        }

        /// <summary>
        /// True if OAuth mode is overriden by user
        /// </summary>
        public bool IsOAuthModeOverridden { get { return _oAuthModeOverride.HasValue; } }

        #endregion

        /// <summary>
        /// Export user name, password and domain in NetworkCredenial form
        /// </summary>
        /// <returns>NetworkCredential object</returns>
        public NetworkCredential ToNetworkCredentials()
        {
            // Domain is passed as an empty string, never null.
            return new NetworkCredential(UserName, Password, (Domain ?? string.Empty));
        }

        /// <summary>
        /// Gets settings some features related to login information
        /// </summary>
        /// <param name="features">features</param>
        public virtual void GetEventLogFeatures(List<string> features)
        {
        }
    }

    /// <summary>
    /// Settings for personal application security setting (peronsal lock state)
    /// </summary>
    public class ApplicationSecuritySettings
    {
        /// <summary>
        /// Period to user interaction before logout user in sec
        /// </summary>
        public int LoginTimeout { get; set; }

        /// <summary>
        /// Current lock state of the app
        /// </summary>
        public ApplicationLockType ApplicationLock { get; set; }

        /// <summary>
        /// Reason for login - used when showing login dialog
        /// </summary>
        public string LockReason { get; set; }

        /// <summary>
        /// Number of invalid logins from last time user successful logined
        /// </summary>
        public int InvalidLoginCount { get; set; }

        /// <summary>
        /// Last user interaction - used for user session timeout
        /// </summary>
        public DateTime? LastUserInteraction { get; set; }

        /// <summary>
        /// Xml of all rules. Used in the database as a way of keeping the rules when configuration was deleted 
        /// </summary>
        public string RulesXml { get; set; }



        /// <summary>
        /// Clears all invalid logins (report) and reset all stetting to default
        /// </summary>
        public void Wipe()
        {
            // Only the counter and lock are reset; timeout, reason, last interaction and rules XML
            // are kept.
            InvalidLoginCount = 0;
            ApplicationLock = ApplicationLockType.None;
        }
    }

    /// <summary>
    /// OAuth token structure
    /// </summary>
    public class AuthorizationInfo
    {
        private string m_authorizationuri;
        private string m_clientid;
        private string m_caps;

        /// <summary>
        /// Authorization URI (or default if not defined)
        /// </summary>
        public string AuthorizationUri
        {
            get
            {
                // The first read caches the service token value, or the default, into the field,
                // so later token changes are not picked up until the property is set again.
                if ((m_authorizationuri == null) && (Configuration.Instance.Settings.ProtectedSettings.ServiceToken != null))
                {
                    m_authorizationuri = Configuration.Instance.Settings.ProtectedSettings.ServiceToken.AuthorityEndpoint;
                }

                if (m_authorizationuri == null)
                {
                    m_authorizationuri = "login.microsoftonline.com";
                }

                return m_authorizationuri;
            }
            set { m_authorizationuri = value; }
        }

        /// <summary>
        /// Client Id
        /// </summary>
        public string ClientId
        {
            get
            {
                // Caches the same way as AuthorizationUri; with no token and no value set, it
                // falls back to the all-zero id.
                if ((m_clientid == null) && (Configuration.Instance.Settings.ProtectedSettings.ServiceToken != null))
                {
                    m_clientid = Configuration.Instance.Settings.ProtectedSettings.ServiceToken.ClientId;
                }

                if (m_clientid == null)
                {
                    m_clientid = "00000000-0000-0000-0000-000000000000";
                }

                return m_clientid;
            }
            set { m_clientid = value; }
        }

        /// <summary>
        /// Caps of OAuth
        /// </summary>
        public string Caps
        {
            get
            {
                // No default here: with no token and no value set, this stays null and is fetched
                // again on the next read.
                if ((m_caps == null) && (Configuration.Instance.Settings.ProtectedSettings.ServiceToken != null))
                {
                    m_caps = Configuration.Instance.Settings.ProtectedSettings.ServiceToken.AuthType;
                }
                return m_caps;
            }
            set { m_caps = value; }
        }
    }

    /// <summary>
    /// Obfuscated settings
    /// </summary>
    public class ProtectedSettings
    {
        private AppSecrets _secrets;
        private MobileProjectSecrets _projectSecrets;

        /// <summary>
        /// Gets or sets client certificate password.
        /// </summary>
        public string ClientCertificatePassword { get; set; }

        /// <summary>
        /// Gets or sets token.
        /// </summary>
        public OAuthToken ServiceToken { get; set; }

        /// <summary>
        /// Gets or sets app secrets.
        /// </summary>
        public AppSecrets Secrets
        {
            // Lazily created so callers never see null, but IsEmpty reads the fields directly, so
            // an uncreated container counts as empty.
            get { return _secrets ?? (_secrets = new AppSecrets()); }
            set { _secrets = value; }
        }

        /// <summary>
        /// Gets mobile project secrets
        /// </summary>
        public MobileProjectSecrets ProjectSecrets
        {
            get { return _projectSecrets ?? (_projectSecrets = new MobileProjectSecrets()); }
            set { _projectSecrets = value; }
        }

        /// <summary>
        /// Checks if there is no protected settings data included
        /// </summary>
        [XmlIgnore]
        public bool IsEmpty
        {
            get
            {
                // simply add attributes which will be present in your encrypted settings and that have value
                if (string.IsNullOrEmpty(ClientCertificatePassword) && (ServiceToken == null) && (_secrets?.IsEmpty ?? true) && (_projectSecrets?.IsEmpty ?? true))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Called when password is changed and decrypt and encrypt again the settings
        /// </summary>
        /// <param name="settings">settings</param>
        /// <param name="oldPassword">old login password</param>
        /// <param name="newPassword">new login password</param>
        /// <remarks>the method invete wrong password exception</remarks>
        public static void PasswordChanged(LoginInfo settings, string oldPassword, string newPassword)
        {
            if (!string.IsNullOrEmpty(settings.ProtectedData))
            {
                // Clearing the data here makes the Load below return empty settings instead of
                // trying to decrypt with the default password.
                if (oldPassword == null && newPassword != null)
                {
                    // No success from first login - remove encrypted data
                    settings.ProtectedData = null;
                }

                // Load throws if oldPassword is wrong or missing while a password hash exists; the
                // data is then left encrypted under the old password.
                var protectedSettings = Load(settings, oldPassword);
                protectedSettings.Save(settings, newPassword);
            }

        }

        /// <summary>
        /// Loads the encrypted settings and returns the ProtectedSettings object containing settings like username and password
        /// </summary>
        /// <param name="settings">login settings needed for decryption</param>
        /// <param name="password">user password - perform the actual decryption</param>
        public static ProtectedSettings Load(LoginInfo settings, string password)
        {
            string encryptedData = settings.ProtectedData;
            ProtectedSettings result;
            if (!string.IsNullOrEmpty(encryptedData))
            {
                // An empty password falls back to a fixed internal one only when no password hash
                // is stored; with a hash, the user must supply the password.
                if (string.IsNullOrEmpty(password))
                {
                    // If credentials are preserved, lets ask for password. Don't use default internal password in this case!
                    if (!string.IsNullOrEmpty(settings.PasswordHash))
                        throw new InvalidOperationException("Cannot load protected settings. No user password");
                    password = "DemoPassword";
                }

                // The data is Base64 of the encrypted XML that Save writes; the password must
                // match the one Save used.
                using (var cryptoStream = EncryptedFile.CreateDecryptStream(new System.IO.MemoryStream(Convert.FromBase64String(encryptedData)), password))
                {
                    var xmlFormat = new XmlSerializer(typeof(ProtectedSettings));
                    result = (ProtectedSettings)xmlFormat.Deserialize(cryptoStream);
                }
            }
            else
            {
                result = new ProtectedSettings();
            }
            return result;
        }

        /// <summary>
        /// Encrypts the protected settings and saved them into ProtectedData property of login settings object.
        /// </summary>
        /// <param name="settings">login settings needed for decryption</param>
        /// <param name="password">user password - perform the actual decryption</param>
        public void Save(LoginInfo settings, string password)
        {
            // Cleared first, so empty settings are saved as null and a throw below leaves no data
            // rather than stale data.
            settings.ProtectedData = null;
            if (!IsEmpty)
            {
                if (string.IsNullOrEmpty(password))
                {
                    if (!string.IsNullOrEmpty(settings.PasswordHash))
                        throw new InvalidOperationException("Cannot save protected settings no user password");
                    password = "DemoPassword"; // no user password - below encryption is simply useless
                }

                var buffer = new System.IO.MemoryStream();
                var xmlFormat = new XmlSerializer(typeof(ProtectedSettings));

                using (var cryptoStream = EncryptedFile.CreateEncryptStream(buffer, password))
                {
                    xmlFormat.Serialize(cryptoStream, this);
                }
                // The crypto stream must be disposed before ToArray so the final block is flushed
                // into the buffer.
                settings.ProtectedData = Convert.ToBase64String(buffer.ToArray());
            }
        }
    }

    /// <summary>
    /// Represents secrets of mobile project.
    /// </summary>
    public class MobileProjectSecrets
    {
        /// <summary>
        /// Checks if there are no settings included
        /// </summary>
        [XmlIgnore]
        public bool IsEmpty => string.IsNullOrEmpty(GoogleMapsApiKey) && string.IsNullOrEmpty(BingApiKey)
                               && string.IsNullOrEmpty(MapBoxApiKey) && string.IsNullOrEmpty(CamCardApiKey)
                               && string.IsNullOrEmpty(DocuSignAppKey) && string.IsNullOrEmpty(DocuSignAppSecret) 
                               && string.IsNullOrEmpty(StripeApiKey);

        /// <summary>
        /// Google maps API key
        /// </summary>
        public string GoogleMapsApiKey { get; set; }

        /// <summary>
        /// Bing API key
        /// </summary>
        public string BingApiKey { get; set; }

        /// <summary>
        /// Mapbox API key
        /// </summary>
        public string MapBoxApiKey { get; set; }

        /// <summary>
        /// CamCard API key
        /// </summary>
        public string CamCardApiKey { get; set; }

        /// <summary>
        /// DocuSign app Id
        /// </summary>
        public string DocuSignAppKey { get; set; }

        /// <summary>
        /// DocuSign app secret
        /// </summary>
        public string DocuSignAppSecret { get; set; }

        /// <summary>
        /// Stripe API public key
        /// </summary>
        public string StripeApiKey { get; set; }

        /// <summary>
        /// Stripe payment GW
        /// </summary>
        public string StripePaymentGW { get; set; }

        public string GoogleMapId { get; set; }

        public string GoogleMapsApiKeyiOS { get; set; }

        public string AzureMapsKey { get; set; }

        public string OpenAIApiKey { get; set; }

        /// <summary>
        /// Clears all secrets. Default values will be used.
        /// </summary>
        public void RestoreDefaults()
        {
            // DocuSign keys become empty strings, not null; IsEmpty treats both the same.
            // StripePaymentGW is not part of IsEmpty.
            DocuSignAppKey = string.Empty;
            DocuSignAppSecret = string.Empty;

            GoogleMapsApiKey = null;
            BingApiKey = null;
            MapBoxApiKey = null;
            CamCardApiKey = null;
            StripeApiKey = null;
            StripePaymentGW = null;
            GoogleMapId = null;
            GoogleMapsApiKeyiOS = null;
            AzureMapsKey = null;
            OpenAIApiKey = null;
        }
    }

    public class AppSecrets
    {
        private const int SecretsExpiration = 1;
        private Task _refreshTask;

        /// <summary>
        /// List of requested secrets.
        /// </summary>
        public AppSecretsType RequestedSecrets { get; set; }

        /// <summary>
        /// List of downladed secrets.
        /// </summary>
        public AppSecretsType DownloadedSecrets { get; set; }

        /// <summary>
        /// Gets or sets DownloadTimestamp.
        /// </summary>
        public DateTime? DownloadTimestamp { get; set; }

        [XmlIgnore]
        public bool IsEmpty => DownloadedSecrets == AppSecretsType.None;

        /// <summary>
        /// Fires when app secrets are successfully downloaded.
        /// </summary>
        public event EventHandler AppSecretsChanged;

        public class AppSecretsResponse
        {
            public int Version { get; set; }
            public string Secrets { get; set; }
        }

        /// <summary>
        /// Gets or sets GoogleMapsApiKey.
        /// </summary>
        public string GoogleMapsApiKey { get; set; }

        /// <summary>
        /// Gets or sets BingApiKey.
        /// </summary>
        public string BingApiKey { get; set; }

        /// <summary>
        /// Gets or sets MapBoxApiKey.
        /// </summary>
        public string MapBoxApiKey { get; set; }

        /// <summary>
        /// DocuSignAppKey
        /// </summary>
        public string DocuSignAppKey { get; set; }

        /// <summary>
        /// DocuSignAppSecret
        /// </summary>
        public string DocuSignAppSecret { get; set; }

        /// <summary>
        /// DocuSignSandboxAppKey
        /// </summary>
        public string DocuSignSandboxAppKey { get; set; }

        /// <summary>
        /// DocuSignSandboxAppSecret
        /// </summary>
        public string DocuSignSandboxAppSecret { get; set; }

        /// <summary>
        /// BoxClientId
        /// </summary>
        public string BoxClientId { get; set; }

        /// <summary>
        /// BoxClientSecret
        /// </summary>
        public string BoxClientSecret { get; set; }

        /// <summary>
        /// DropBoxAppKey
        /// </summary>
        public string DropBoxAppKey { get; set; }

        /// <summary>
        /// DropBoxAppSecret
        /// </summary>
        public string DropBoxAppSecret { get; set; }

        /// <summary>
        /// Gets or sets GoogleApiClientId.
        /// </summary>
        public string GoogleApiClientId { get; set; }

        /// <summary>
        /// Gets or sets GoogleApiApiKey.
        /// </summary>
        public string GoogleApiApiKey { get; set; }

        /// <summary>
        /// Gets or sets GoogleApiClientSecret.
        /// </summary>
        public string GoogleApiClientSecret { get; set; }

        /// <summary>
        /// OneDriveAppKey
        /// </summary>
        public string OneDriveAppKey { get; set; }

        /// <summary>
        /// OneDriveAppSecret
        /// </summary>
        public string OneDriveAppSecret { get; set; }

        /// <summary>
        /// Gets or sets UniverSignAppKey.
        /// </summary>
        public string UniversignAppKey { get; set; }

        /// <summary>
        /// Gets or sets UniverSignAppSecret.
        /// </summary>
        public string UniversignAppSecret { get; set; }

        /// <summary>
        /// Gets or sets SalesforceClientId.
        /// </summary>
        public string SalesforceClientId { get; set; }

        /// <summary>
        /// Gets or sets SalesforceClientSecret.
        /// </summary>
        public string SalesforceClientSecret { get; set; }

        public string GoogleMapId { get; set; }

        public string GoogleMapsApiKeyiOS { get; set; }

        public string SentryDsn { get; set; }

        /// <summary>
        /// Flagsmith environment key of the feature flags.
        /// </summary>
        public string Flagsmith { get; set; }

        /// <summary>
        /// Requests secretTypes to be downloaded or updated.
        /// </summary>
        public async void RequestSecrets(AppSecretsType flags)
        {
            // Already downloaded types are kept in the request so a refresh asks for the full set
            // again, not only the new flags.
            RequestedSecrets |= DownloadedSecrets  | flags;
            // Yields so that other callers in the same pass can add their flags before the refresh
            // runs. Being async void, exceptions are not seen by the caller; RefreshAsync logs and
            // swallows its own.
            await Task.Delay(1); // Let other parts of the code to request their flags as well
            await RefreshAsync(flags);
        }

        /// <summary>
        /// Refreshes secrets if needed checks if expiration date is valid
        /// </summary>
        /// <returns></returns>
        public async Task<bool> RefreshAsync(AppSecretsType flags, bool notify = true)
        {
            bool needsUpdate = false;
            var requiredSecretTypes = DownloadedSecrets | RequestedSecrets | flags; // Combine all secrets
            // A refresh is needed when any combined flag has not been downloaded yet, or when the
            // last download is older than SecretsExpiration days.
            if (requiredSecretTypes != DownloadedSecrets)
            {
                RequestedSecrets = requiredSecretTypes;
                needsUpdate = true;
            }
            var timestamp = DateTime.UtcNow;
            if (!DownloadTimestamp.HasValue || (timestamp - DownloadTimestamp.Value) > TimeSpan.FromDays(SecretsExpiration))
            {
                needsUpdate = true;
            }

            try
            {
                if (needsUpdate)
                {
                    // A refresh already running is awaited first; if it covered every needed type,
                    // no second download starts.
                    if (_refreshTask != null)
                    {
                        await _refreshTask;

                        // If secrets were already downloaded by other thread - no need to download them again
                        if ((requiredSecretTypes & DownloadedSecrets) == requiredSecretTypes)
                            return true;
                    }

                    // Download and compare both gmaps keys and app secret.
                    _refreshTask = Task.Run(() =>
                    {
                        // RequestedSecrets is read when the task runs, so flags added after this
                        // call started are included.
                        var secrets = DownloadAppSecrets(RequestedSecrets, Configuration.Instance.Settings);

                        // Copies every string while there's no non-empty value and if value changed
                        foreach (var propInfo in typeof(AppSecrets).GetProperties(BindingFlags.Instance | BindingFlags.Public))
                        {
                            // Null or empty values from the server never overwrite current ones,
                            // so a key the server leaves out keeps its last value.
                            if (propInfo.SetMethod != null)
                            {
                                var updatedString = propInfo.GetValue(secrets) as string;
                                if (updatedString != null)
                                {
                                    if (!string.IsNullOrEmpty(updatedString))
                                    {
                                        var currentString = propInfo.GetValue(this) as string;
                                        if (!updatedString.Equals(currentString))
                                            propInfo.SetValue(this, updatedString);
                                    }
                                }
                            }
                        }

                        // The timestamp is taken before the download started, and the downloaded
                        // flags are the set combined at call time.
                        DownloadTimestamp = timestamp;
                        DownloadedSecrets = requiredSecretTypes;
                    });

                    try
                    {
                        // The field is cleared even on failure, so a failed download does not
                        // block later refreshes.
                        await _refreshTask;
                    }
                    finally
                    {
                        _refreshTask = null;
                    }

                    // Raised only after a download, even if no value changed.
                    if (notify)
                        AppSecretsChanged?.Invoke(this, EventArgs.Empty);
                }
                else if (_refreshTask != null)
                {
                    await _refreshTask;
                }
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
                return false;
            }

            return true;
        }

        private static AppSecrets DownloadAppSecrets(AppSecretsType types, LoginInfo settings)
        {
            var exceptions = new List<Exception>();
            var requestedTypes = types.ToString();

            var servers = MobileLicenseBase.GetLicenseServers(settings.LicenseServerEnvironment);
            for (int i = 0; i < servers.Length; i++)
            {
                var server = servers[i];
                if (server != null)
                {
                    try
                    {
                        // The first server gets a 10 s timeout and later servers 180 s; the first
                        // success returns, and every failure is collected.
                        return DownloadAppSecrets(requestedTypes, server, i == 0 ? 10_000 : 180_000);
                    }
                    catch (Exception err)
                    {
                        exceptions.Add(err);
                    }
                }
            }

            // Thrown only when every server failed or all entries were null.
            throw new AggregateException("Unable to download essential app config.", exceptions);
        }

        private static AppSecrets DownloadAppSecrets(string types, string server, int timeout)
        {
            string url = $"https://{server}/api/v2/mobilecrm";
            using (var wcf = new Data.WebService.WebServiceBase { Url = url, IsRaw = true, UserAgent = string.Empty, Timeout = timeout })
            using (var aes = new SymetricCryptoService())
            {
                return (AppSecrets)wcf.Invoke("/getappsecrets", null, 
                    (writer, arg) =>
                    {
                        writer.WriteStartElement("AppSecretsRequest");
                        Data.WebService.WebServiceBase.WriteMobileClient(writer);
                        writer.WriteElementString("SecretTypes", types);

                        // A fresh AES key and IV are created per request and sent encrypted
                        // through EncryptData; the reply is decrypted with that same key.
                        var session = MobileLicenseBase.EncryptData(aes.IV) + '|' + MobileLicenseBase.EncryptData(aes.Key);
                        writer.WriteElementString("SessionKey", session);
                        writer.WriteEndElement();
                    }, 
                    reader =>
                    {
                        var res = (AppSecretsResponse)new XmlSerializer(typeof(AppSecretsResponse)).Deserialize(reader);
                        // The response's Secrets field is Base64 of the encrypted AppSecrets XML.
                        using (var decStream = aes.DecryptData(res.Secrets))
                        {
                            return new XmlSerializer(typeof(AppSecrets)).Deserialize(decStream);
                        }
                    });
            }
        }
    }
}
