using System;

namespace Renvaren.UI
{
	[AttributeUsage (AttributeTargets.Class | AttributeTargets.Interface, Inherited = true)]
	public sealed class JsonTypeAttribute: Attribute
	{
		public string JSTypeName { get; private set; }		// javascript counter part for this type e.g adminview

		public JsonTypeAttribute (string jsTypeName)
		{
			JSTypeName = jsTypeName;
		}

		/// <summary>
		/// Leaves JSTypeName null, so the type is tagged without a script-side counterpart name.
		/// Inherited applies the tag to derived classes.
		/// </summary>
		public JsonTypeAttribute ()
		{
		}
	}
}
