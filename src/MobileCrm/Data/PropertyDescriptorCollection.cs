/*
 * Indexes FetchXml attributes by their FullName using the configured string comparer, and resolves
 * a property name to that attribute's MetaProperty, or to null when no attribute has that name.
 */
using System;

using Renvaren.Data;
using Renvaren.Common;

using MobileCrm.Data.FetchXml;

namespace MobileCrm.Data
{
	public class PropertyDescriptorCollection : HashedCollection<string, FetchXml.Attribute>
	{
		public PropertyDescriptorCollection() : base( Configuration.StringComparer )
		{
		}
        
		public MetaProperty FindProperty(string propertyName)
		{
			FetchXml.Attribute attr;
			if (TryGetValue(propertyName, out attr))
				return attr.MetaProperty;
			return null;
		}

		protected override string GetKeyForItem(FetchXml.Attribute item)
		{
			return item.FullName;
		}
	}
}
