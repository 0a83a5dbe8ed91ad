/*
 * Near, far or centered alignment for report content.
 */
namespace Renvaren.Report
{
	public enum Alignment
	{
		Near,
		Far,
		Center
	}
}
