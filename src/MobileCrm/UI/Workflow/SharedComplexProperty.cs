/*
 * Binds one member of an EntityVariable as a property whose Name is the dotted path, and routes
 * reads and writes through the variable.
 */
using MobileCrm.Data;

namespace MobileCrm.UI.Workflow
{
	class SharedComplexProperty : CustomEntityProperty
	{
		public SharedComplexProperty (EntityVariable v, string name, CrmType type, string path2 = null)
		{
			string varName = v.VariableName;

			Name = varName + "." + name;
			CrmType = type;
			m_variable = v;

			// self
			if (path2 == null) {
				Path = new string[] { varName, name };
				return;
			}

			// shared
			Path = new string[] { varName, name, path2 };
			Name += "." + path2;
			
		}

		protected override object GetValue ()
		{
			return m_variable.GetValue (this.Path);
		}

		public override bool SetValue (object value)
		{
			m_variable.SetValue (this.Path, value);
			return false;
		}

		public string[] Path { get; private set; }
		EntityVariable m_variable;
	}
}
