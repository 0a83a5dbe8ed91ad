/*
 * Contract for pickers that expose a single read-write DateTime value.
 */
using System;

namespace Renvaren.Controls.Toolkit
{
	public interface IDateTimePicker
	{
		DateTime Value { get; set; }
	}
}
