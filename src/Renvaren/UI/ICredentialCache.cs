namespace Renvaren.UI
{
    /// <summary>Application-wide web proxy credentials cache</summary>
    public interface ICredentialCache
    {
        /// <summary>
        /// Credentials are stored per URL across the app.
        /// </summary>
        void SetCredentials(string url, string userName, string password);
    }
}
