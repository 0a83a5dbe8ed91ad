using MobileCrm.Data;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// A named variable holding one value; a longer path reads or writes a property of that value.
	/// </summary>
	public class SimpleVariable : AbstractVariable
	{
		public SimpleVariable(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; private set; }

		public object Value { get; set; }

		public override object GetValue(string[] path)
		{
			return path.Length < 2 ? Value : GetObjectValue(Value, path[1]);
		}

		public override void SetValue(string[] path, object value)
		{
			if (path.Length < 2)
				Value = value;
			else
				SetObjectValue(Value, path[1], value);
		}

		public override CrmType GetValueType(string[] path)
		{
			if (path.Length >= 2)
				return GetObjectValueType(Value, path[1]);
			return GetCrmType(Value == null ? typeof(object) : Value.GetType());
		}
	}
}
