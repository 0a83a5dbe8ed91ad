namespace MobileCrm.Data
{
    /// <summary>
    /// Contains the constants of the CRM server versions
    /// </summary>
    public static class ServerVersionInfo
	{
		/// <summary>
		/// Version 4
		/// </summary>
		public const int Crm4 = 4;

		/// <summary>
		/// Version 2011
		/// </summary>
		public const int Crm2011 = 5;

		/// <summary>
		/// Version 2013
		/// </summary>
		public const int Xrm = 1000;

		/// <summary>
		/// Local CRM version
		/// </summary>
		public const int Local = 2000;
	}
}
