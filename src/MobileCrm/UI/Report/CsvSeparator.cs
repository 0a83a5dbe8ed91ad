/*
 * Field separator choices for CSV report output.
 */
namespace MobileCrm.UI.Report
{
	public enum CsvSeparator
	{
		Comma,
		SemiColon,
		Tab,
		Pipe
	}
}
