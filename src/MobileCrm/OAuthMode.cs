namespace MobileCrm
{
	/// <summary>
	/// Interface type to obtain OAuth tokens
	/// </summary>
	public enum OAuthMode
	{
		/// <summary>
		/// OAuth is not used, user name and password will be used to login instead
		/// </summary>
		None,
		/// <summary>
		/// Dynamics OAuth provider will be used
		/// </summary>
		Dynamics,
		/// <summary>
		/// Salesforce OAuth provider will be used
		/// </summary>
		Salesforce,
		/// <summary>
		/// External Auth provider will be used
		/// </summary>
		External
	}
}
