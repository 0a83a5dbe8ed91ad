/*
 * Exposes form commands as boolean workflow variables. Reading reports whether a command is
 * enabled, and writing forces its enabled state through ForcedEnabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using System.Xml.Serialization;
using Renvaren.Data;

namespace MobileCrm.UI.Workflow
{
	public class FormCommandsVariable : AbstractVariable
	{
		List<FormCommand> m_commands;

		public FormCommandsVariable(List<FormCommand> commands)
		{
			m_commands = commands;
		}

		public override CrmType GetValueType(string[] path)
		{
			return CrmType.Boolean;
		}

		public override object GetValue(string[] path)
		{
			FormCommand cmd = FindCommand(path);
			// A non-null ForcedEnabled overrides IsEnabled. An unknown command reads as false.
			return cmd != null && (cmd.ForcedEnabled ?? cmd.IsEnabled);
		}

		public override void SetValue(string[] path, object value)
		{
			FormCommand cmd = FindCommand(path);
			if (cmd != null)
				cmd.ForcedEnabled = (bool?)value;
		}

		private FormCommand FindCommand(string[] path)
		{
			if (path.Length != 3)
				throw new InvalidOperationException("Invalid form command '" + string.Join(".", path));

			string itemName = path[1];
			// For example, "ChangeStatus.3" selects the ChangeStatus command whose Param is 3. A
			// non-numeric suffix makes int.Parse throw FormatException.
			if (itemName.StartsWith ("ChangeStatus.")) {
				int opt = int.Parse (itemName.Substring ("ChangeStatus.".Length));
				return m_commands.FirstOrDefault (c => c.Name == "ChangeStatus" && c.Param == opt);
			}
			return m_commands.FirstOrDefault (c => c.Name == itemName);
		}
	}
}
