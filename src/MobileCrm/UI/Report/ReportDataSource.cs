/*
 * Whether a report uses the selected records or all records.
 */
namespace MobileCrm.UI.Report
{
	public enum ReportDataSource
	{
		Selected,
		All
	}
}
