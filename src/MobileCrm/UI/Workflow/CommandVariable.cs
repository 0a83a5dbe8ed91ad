/*
 * Exposes a FormCommand to workflow expressions as a variable whose second path segment names a
 * command member. Reads and type queries cover Name, Handled, IsEnabled, Param and ParamString and
 * fall back to AbstractVariable for other keys, while writes accept the same members except Name.
 */
namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// Form command variable.
	/// </summary>
	public class CommandVariable : AbstractVariable
	{
		private FormCommand m_command;

		public FormCommand Command
		{
			get { return this.m_command; }
			set { this.m_command = value; }
		}

		public override object GetValue(string[] path)
		{
			switch (path[1])
			{
				case "Name":
					return this.m_command.Name;
				case "Handled":
					return this.m_command.Handled;
				case "IsEnabled":
					return this.m_command.IsEnabled;
				case "Param":
					return this.m_command.Param;
				case "ParamString":
					return this.m_command.ParamString;
			}
			return base.GetValue(path);
		}

		public override CrmType GetValueType (string[] path)
		{
			switch (path [1])
			{
				case "Name":
				case "ParamString":
					return CrmType.String;
				case "Param":
					return CrmType.Integer;
				case "Handled":
				case "IsEnabled":
					return CrmType.Boolean;
			}
			return base.GetValueType(path);
		}

		public override void SetValue(string[] path, object value)
		{
			// Values are cast directly, so a value of the wrong type throws. Name and unknown keys
			// do nothing and, unlike in the getters, are not passed to the base class.
			switch (path[1])
			{				
				case "Handled":
					this.m_command.Handled = (bool)value;
					return;
				case "IsEnabled":
					this.m_command.IsEnabled = (bool)value;
					return;
				case "Param":
					this.m_command.Param = (int)value;
					return;
				case "ParamString":
					this.m_command.ParamString = (string)value;
					return;
			}
		}
	}
}
