/*
 * Horizontal and vertical alignments; NotSet is -1, so zero means Near.
 */
namespace Renvaren.Report
{
	public enum HorizontalAlignmentType
	{
		NotSet = -1,
		Near,
		Far,
		Center,
		Justify
	}

	public enum VerticalAlignmentType
	{
		NotSet = -1,
		Near,
		Far,
		Center
	}
}
