/*
 * Font style flags that combine, e.g. Bold | Italic is 3; Normal is zero.
 */
using System;

namespace Renvaren.Report
{
	[Flags]
	public enum FontWeight
	{
		Normal = 0,
		Bold = 1,
		Italic = 2,
		Underlined = 4
	}
}
