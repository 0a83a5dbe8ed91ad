/*
 * Server version numbers as int constants, equal to the CrmServiceVersion values.
 */
namespace Renvaren.Common
{
	public static class ServerVersionInfo
	{
		public const int Crm2011 = 5;
		public const int Xrm = 1000;
		public const int Local = 2000;
	}
}
