/*
 * Exposes a DynamicEntity's properties to workflow expressions by name, taken from the second path
 * segment.
 */
using MobileCrm.Data;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// Entity variable.
	/// </summary>
	public class TemplateSelectorSharedVariable : AbstractVariable
	{
		public TemplateSelectorSharedVariable(DynamicEntity entity)
		{
			this.Entity = entity;
		}

		public DynamicEntity Entity { get; set; }

		private int GetIndex (string[] path)
		{
			int i;
			// An unknown name yields -1, which makes reads return null and type queries report
			// CrmType.EntityName.
			if (this.Entity.TryGetPropertyIndex (path [1], out i))
				return i;
			return -1;
		}

		public override CrmType GetValueType (string[] path)
		{
			int i = this.GetIndex (path);
			if (i >= 0)
				return this.Entity.GetPropertyType (i);
			return CrmType.EntityName;
		}

		public override object GetValue (string[] path)
		{
			int i = this.GetIndex (path);
			if (i >= 0)
				return this.Entity.GetPropertyValue (i, false);
			return null;
		}

		public override void SetValue (string[] path, object value)
		{
			// Writing always adds a custom property rather than updating by index. Its CrmType
			// comes from the value's runtime type, or from object when the value is null.
			this.Entity.AddCustomProperty (path [1], value, GetCrmType (value != null ? value.GetType () : typeof (object)));
		}
	}
}
