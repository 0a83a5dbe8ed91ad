/*
 * Output formats a report can be produced in.
 */
namespace MobileCrm.UI.Report
{
	public enum ReportFormat { Pdf, Html, Text, Word, Excel }
}
