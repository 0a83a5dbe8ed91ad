/*
 * Holds a named, CrmType-tagged value; the Value property routes reads and writes through the
 * virtual GetValue and SetValue, so subclasses can change how it is stored.
 */
using System;
using Renvaren.Common;

namespace MobileCrm.Data
{
	public class CustomEntityProperty
	{
		private object m_value;
		public CustomEntityProperty()
		{
		}

		public CustomEntityProperty(string name, CrmType type)
		{
			Name = name;
			CrmType = type;
		}

		public string Name { get; set; }

		public CrmType CrmType { get; set; }

		public object Value
		{
			get
			{
				return GetValue();
			}
			set
			{
				SetValue(value);
			}
		}

		protected virtual  object GetValue()
		{
			return m_value;
		}

		public virtual bool SetValue(object value)
		{
			// Object.Equals treats two nulls as equal, so setting null over null reports no
			// change.
			bool changed = !Object.Equals(m_value, value);
			m_value = value;
			return changed;
		}
	}
}
