/*
 * Server version choices. Crm2011, Xrm and Local equal the ServerVersionInfo constants.
 */
namespace Renvaren.Common
{
	public enum CrmServiceVersion
	{
		Auto = 0,
		Crm2011 = 5,
		Xrm = 1000,
		Local = 2000,
	}
}
