namespace MobileCrm.Salesforce.Common.Model
{
    /// <summary>
    /// User record of entity type sf_user.
    /// </summary>
    public sealed class User : SalesforceEntity
    {
        public User()
            : base("sf_user")
        {
        }

        public string Username
        {
            get => TryGetValue<string>("username");
            set => TrySetValue("username", value);
        }

        public string Email
        {
            get => TryGetValue<string>("email");
            set => TrySetValue("email", value);
        }
    }
}
