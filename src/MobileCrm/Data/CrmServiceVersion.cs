using System;

namespace MobileCrm.Data
{
	/// <summary>
	/// Specifies the CRM service version.
	/// </summary>
	public enum CrmServiceVersion
	{
		/// <summary>
		/// Determine version automatically.
		/// </summary>
		Auto = 0,

		/// <summary>
		/// Version 4.
		/// </summary>
		Crm4 = ServerVersionInfo.Crm4,

		/// <summary>
		/// Version 2011.
		/// </summary>
		Crm2011 = ServerVersionInfo.Crm2011,

		/// <summary>
		/// Version 2013.
		/// </summary>
		Xrm = ServerVersionInfo.Xrm,

		/// <summary>
		/// Local CRM.
		/// </summary>
		Local = ServerVersionInfo.Local
	}
}
