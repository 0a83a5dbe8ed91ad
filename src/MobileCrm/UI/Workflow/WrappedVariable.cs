/*
 * Wraps a getter and an optional setter over one owner object as a variable with a fixed declared
 * type. The path is ignored, so every read and write reaches the single value those delegates
 * reach.
 */
using System;
using MobileCrm.Data;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// A named value of an owner object, read and written through the given accessors.
	/// </summary>
	public class WrappedVariable : AbstractVariable
	{
		readonly object m_owner;
		readonly Func<object, object> m_getter;
		readonly Action<object, object> m_setter;

		public WrappedVariable(string name, CrmType type, object owner, Func<object, object> getter, Action<object, object> setter)
		{
			Name = name;
			Type = type;
			m_owner = owner;
			m_getter = getter;
			m_setter = setter;
		}

		public string Name { get; private set; }

		public CrmType Type { get; private set; }

		public override object GetValue(string[] path)
		{
			return m_getter(m_owner);
		}

		public override void SetValue(string[] path, object value)
		{
			// A null setter passed to the constructor makes the variable read-only.
			if (m_setter == null)
				throw new InvalidOperationException("Variable '" + Name + "' is read-only");
			m_setter(m_owner, value);
		}

		public override CrmType GetValueType(string[] path)
		{
			// Returns the declared Type, not the runtime type of the current value.
			return Type;
		}
	}
}
