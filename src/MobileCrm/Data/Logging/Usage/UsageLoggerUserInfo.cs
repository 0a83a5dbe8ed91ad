/*
 * Carries a user mode and an organization id exactly as given, either of which may be null;
 * subclasses can override both getters.
 */
namespace MobileCrm.Data.Logging.Usage
{
    public class UsageLoggerUserInfo
    {
        public UsageLoggerUserInfo(string userMode = null, string organizationId = null)
        {
            UserMode = userMode;
            OrganizationId = organizationId;
        }

        public virtual string UserMode { get; }

        public virtual string OrganizationId { get; }
    }
}
