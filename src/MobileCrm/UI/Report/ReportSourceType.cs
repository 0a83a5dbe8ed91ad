/*
 * Report source kinds with explicit large numeric values instead of 0-based ones.
 */
namespace MobileCrm.UI.Report
{
	public enum ReportSourceType
	{
		Record = 473220000,
		List = 473220001,
		Both = 473220002
	}
}
