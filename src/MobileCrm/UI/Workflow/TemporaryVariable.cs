using MobileCrm.Data;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// A variable declared by a definition step: it keeps the declared type whatever its value;
	/// a StringList starts as an empty list of strings, which the item functions work on.
	/// </summary>
	public class TemporaryVariable : SimpleVariable
	{
		public TemporaryVariable(string name, CrmType type) : base(name, type == CrmType.StringList ? new System.Collections.Generic.List<string>() : null)
		{
			Type = type;
		}

		public CrmType Type { get; private set; }

		public override CrmType GetValueType(string[] path)
		{
			return path.Length < 2 ? Type : base.GetValueType(path);
		}
	}
}
