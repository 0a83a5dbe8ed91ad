/*
 * Exposes client login and runtime settings to workflow expressions, keyed by the second path
 * segment. Values come from the LoginInfo given at construction or from process-wide singletons
 * such as Configuration, CurrencyManager, Metadata and Localization; the organization and business
 * unit references are built on each read. GetValueType reports a CrmType per key, and both methods
 * defer to AbstractVariable for unknown keys.
 */
namespace MobileCrm.UI.Workflow
{
    // Options specific to client (mobile, UI, platform...)
    public class ConfigurationVariable : AbstractVariable
    {
        private LoginInfo m_settings;

        public ConfigurationVariable  (LoginInfo settings)
        {
            m_settings = settings;
        }

        public override object GetValue (string[] path)
        {
            // Keys are matched case-sensitively in lower case, so a segment of UserName falls
            // through to the base class.
            string p = path [1];
            switch(p)
            {
                case "username": return m_settings.UserName; 
                case "password": return m_settings.Password;
                case "domain": return m_settings.Domain;
                case "url": return m_settings.OrganizationUrl;

                case "customerid": return m_settings.CustomerId; // Portal customer id
                case "customeruserid": return m_settings.CustomerUserId; // Portal user id
                
                case "systemuserid": return MobileCrm.Data.Metadata.SystemUserId; // Currently logged on user guid

                // A new Reference is created on every read, so two reads yield distinct objects
                // carrying the same id.
                case "organizationid": return new MobileCrm.Data.Reference(m_settings.OrganizationId, "organization", "ORG", false);

                case "defaultcurrency": return MobileCrm.Data.CurrencyManager.Instance.DefaultCurrency; // Multiple currencies settings
                
                case "isonline": return Configuration.Instance.IsOnline;
                case "language": return Localization.LoadedLangId; // Mobile client language

                case "businessunit": return new MobileCrm.Data.Reference (Configuration.Instance.Settings.BusinessUnitId, "businessunit", "BusinessUnit");
				case "roles": return MobileCrm.Data.Metadata.GetRoles ();

				// This key always yields the fixed string Android, independent of the settings.
				case "platform": return "Android";
            }
            return base.GetValue (path);
        }

		public override CrmType GetValueType (string[] path)
        {
            var p = path[1];
            switch (p)
            {
                case "username":
                case "password":
                case "domain":
                case "url":
				case "platform":
				case "language":
                    return CrmType.String;
                case "customerid":
                case "customeruserid":
                case "systemuserid":
                case "organizationid":
                case "defaultcurrency":
				case "businessunit":
                    return CrmType.Lookup;
                case "isonline":
                    return CrmType.Boolean;
				case "roles":
					return CrmType.Lookup;
            }
            return base.GetValueType(path);
        }
    }
}
