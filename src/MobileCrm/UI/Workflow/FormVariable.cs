/*
 * A path of two or three parts is resolved against the form's detail items, and a view is tried
 * only for three parts. Any other length, or a name that is not found, throws. Two parts read or
 * write the item's Value; three parts go through the base class's object helpers.
 */
using System;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.UI.Controllers;
using Renvaren.UI;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// The form's detail items by name: "Form.item" is the item's value, "Form.item.Prop" one of its
	/// properties (IsVisible, IsEnabled, ErrorMessage, Label...). A view name in place of the item
	/// gives the view's properties (IsVisible, IsEnabled).
	/// </summary>
	public class FormVariable : AbstractVariable
	{
		readonly DetailViewCollection m_views;
		readonly string m_entityName;
		readonly MetaEntity m_meta;

		public FormVariable(DetailViewCollection views, string entityName, MetaEntity meta)
		{
			m_views = views;
			m_entityName = entityName;
			m_meta = meta;
		}

		object FindTarget(string[] path)
		{
			if (path.Length < 2 || path.Length > 3)
				throw new InvalidOperationException("Invalid form path '" + string.Join(".", path) + "'");
			// Items are searched first, so an item shadows a view with the same name.
			object target = m_views.DetailItems.FirstOrDefault(i => i.Name == path[1]);
			if (target == null && path.Length == 3)
				target = m_views.FirstOrDefault(v => v.Name == path[1]);
			if (target == null)
				throw new InvalidOperationException("Form item not found '" + path[1] + "' on " + m_entityName);
			return target;
		}

		public override object GetValue(string[] path)
		{
			var target = FindTarget(path);
			// The cast holds because a view is only ever found for a three-part path.
			return path.Length == 2 ? ((IDetailItem)target).Value : GetObjectValue(target, path[2]);
		}

		public override void SetValue(string[] path, object value)
		{
			var target = FindTarget(path);
			if (path.Length == 2)
				((IDetailItem)target).Value = value;
			else
				SetObjectValue(target, path[2], value);
		}

		public override CrmType GetValueType(string[] path)
		{
			var target = FindTarget(path);
			if (path.Length == 3)
				return GetObjectValueType(target, path[2]);
			// Metadata is looked up by the item's name, so the item is typed even while its value
			// is null; without this an empty item would be typed as object.
			var property = m_meta != null ? m_meta.Properties.FirstOrDefault(p => p.Name == path[1]) : null;
			if (property != null)
				return property.Type;
			var value = ((IDetailItem)target).Value;
			return GetCrmType(value == null ? typeof(object) : value.GetType());
		}
	}
}
