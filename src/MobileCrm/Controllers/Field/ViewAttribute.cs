using System;

namespace MobileCrm.Controllers.Field
{
	/// <summary>
	/// Names the view (form definition) that a form controller edits.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class ViewAttribute : Attribute
	{
		public ViewAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
	}
}
