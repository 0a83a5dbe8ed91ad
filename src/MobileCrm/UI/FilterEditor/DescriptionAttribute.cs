/*
 * Attribute carrying a fixed description text for the element it decorates.
 */
using System;

namespace MobileCrm.UI.FilterEditor
{
	public sealed class DescriptionAttribute : Attribute
	{
		public DescriptionAttribute(string text)
		{
			Description = text;
		}

		public string Description { get; private set; }
	}
}
