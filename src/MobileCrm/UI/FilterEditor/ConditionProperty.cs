/*
 * Wraps a metadata field for the filter editor; a field from a linked entity carries the link's
 * alias, so alias "a1" and field "name" give LogicalName "a1.name" and a display name prefixed
 * "a1.", keeping the same field from two links distinct. Other members read through to the wrapped
 * MetaProperty.
 */
using System;
using MobileCrm.Data;

namespace MobileCrm.UI.FilterEditor
{
	public class ConditionProperty
	{
		public ConditionProperty(MetaProperty field, EntityConditionGroup parent, bool isLinked)
		{
			Meta = field;
			LogicalName = field.Name;
			DisplayName = Localization.Get(field.Entity.Name, field.Name);

			// Alias is set only for linked fields; unlinked ones keep the plain name.
			if (isLinked)
			{
				Alias = parent.Alias;
				LogicalName = Alias + "." + field.Name;
				DisplayName = Alias + "." + DisplayName;
			}
		}

		public string Alias { get; private set; }
		public string DisplayName { get; private set; }
		public string LogicalName { get; private set; }
		public MetaEntity Entity { get { return this.Meta.Entity; } }
		public string Name { get { return this.Meta.Name; } }
		public bool IsLinked { get; private set; }
		public CrmType Type { get { return this.Meta.Type; } }
		public Type NativeType { get { return this.Meta.NativeType; } }
		public bool IsReference { get { return this.Meta.IsReference; } }
		public bool IsPicklist { get { return this.Meta.IsPicklist; } }
		public double? Minimum { get { return this.Meta.Minimum; } }
		public double? Maximum { get { return this.Meta.Maximum; } }
		public string[] Targets { get { return this.Meta.Targets; } }
		public MetaProperty Meta { get; private set; }
	}
}
