using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// The "Shared" variable of a form or questionnaire: the variables declared in its shared
	/// variables list. "Shared.x" is the value of x; "Shared.x.field" reads a field of an entity
	/// (or a property of an object) held in x. Values belong to the storage entity, so setting up
	/// a new storage starts every variable empty.
	/// </summary>
	public class EntityCustomVariable : AbstractVariable
	{
		const string Prefix = "Shared.";
		readonly Dictionary<string, SharedVariable> m_vars;

		public EntityCustomVariable(SharedVariables vars)
		{
			m_vars = (vars.Variables ?? new List<SharedVariable>()).ToDictionary(v => v.Name);
			SetupStorage(null);
		}

		public DynamicEntity Storage { get; private set; }

		public void SetupStorage(DynamicEntity entity)
		{
			Storage = entity;
			foreach (var v in m_vars.Values)
			{
				v.Property = new CustomEntityProperty(v.Name, v.CrmType);
				v.Variable = null;
			}
		}

		SharedVariable Find(string[] path)
		{
			SharedVariable v;
			if (path.Length < 2 || path.Length > 3 || !m_vars.TryGetValue(path[1], out v))
				throw new InvalidOperationException("Shared variable not found '" + string.Join(".", path) + "'");
			return v;
		}

		public override object GetValue(string[] path)
		{
			var v = Find(path);
			object value = ((CustomEntityProperty)v.Property).Value;
			if (path.Length == 2 || value == null)
				return value;
			var entity = value as DynamicEntity;
			return entity != null ? entity[path[2]] : GetObjectValue(value, path[2]);
		}

		public override void SetValue(string[] path, object value)
		{
			var v = Find(path);
			var property = (CustomEntityProperty)v.Property;
			if (path.Length == 2)
			{
				property.Value = value;
				return;
			}
			var entity = property.Value as DynamicEntity;
			if (entity != null)
				entity[path[2]] = value;
			else
				SetObjectValue(property.Value, path[2], value);
		}

		public override CrmType GetValueType(string[] path)
		{
			var v = Find(path);
			if (path.Length == 2)
				return v.CrmType;
			var value = ((CustomEntityProperty)v.Property).Value;
			var meta = GetInnerMeta(v);
			if (meta != null && meta[path[2]] != null)
				return meta[path[2]].Type;
			return GetObjectValueType(value, path[2]);
		}

		static MetaEntity GetInnerMeta(SharedVariable v)
		{
			MetaEntity meta;
			return !string.IsNullOrEmpty(v.InnerType) && Metadata.Entities.TryGetValue(v.InnerType, out meta) ? meta : null;
		}

		/// <summary>
		/// Tells a detail view how to show the field "Shared.x" (typed by the variable, labelled by
		/// its name) or "Shared.x.field" (the attribute of the entity type x holds).
		/// </summary>
		public bool TryGetInfo(string name, out MetaProperty metaProperty, out Type type, out string labelId)
		{
			metaProperty = null;
			type = null;
			labelId = null;
			if (name == null || !name.StartsWith(Prefix, StringComparison.Ordinal))
				return false;
			var parts = name.Substring(Prefix.Length).Split(new[] { '.' }, 2);
			SharedVariable v;
			if (!m_vars.TryGetValue(parts[0], out v))
				return false;
			if (parts.Length == 2)
			{
				var meta = GetInnerMeta(v);
				metaProperty = meta != null ? meta[parts[1]] : null;
				return metaProperty != null;
			}
			type = MetaProperty.GetNativeType((Renvaren.Common.CrmType)(int)v.CrmType);
			labelId = name;
			return true;
		}
	}
}
