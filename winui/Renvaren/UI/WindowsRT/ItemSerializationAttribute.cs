using System;

namespace Renvaren.UI.WindowsRT
{
	/// <summary>
	/// Names the serializer that writes a detail item's state to JSON.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public sealed class ItemSerializationAttribute : Attribute
	{
		public ItemSerializationAttribute(Type serializerType)
		{
			SerializerType = serializerType;
		}

		public Type SerializerType { get; }
	}
}
