/*
 * Exposes one loaded CRM record to report bindings, turning a binding name into the record's raw
 * or display value and applying an optional format string. The binding "@this" gives the whole
 * record; unknown names give null and the Virtual type.
 */
using System;
using Renvaren.Report;
using MobileCrm.Data;
using Renvaren.Data;

namespace MobileCrm.UI.Report
{
	class EntityDataContext : DataContext
	{
		protected DynamicEntity m_entity;

		public EntityDataContext(DynamicEntity entity)
		{
			m_entity = entity;
		}

		/// <summary>
		/// The global context is accepted but not kept.
		/// </summary>
		public EntityDataContext(DynamicEntity entity, RootDataContext globalContext) : this(entity)
		{
		}

		public override object GetValue(string binding, bool asText, string format, out object rawValue)
		{
			if (binding == "@this")
				return rawValue = m_entity;
			int index;
			if (m_entity.TryGetPropertyIndex(binding, out index))
			{
				rawValue = m_entity.GetPropertyValue(index, false);
				object value = rawValue;
				if (asText)
				{
					value = m_entity.GetPropertyValue(index, true);
				}

				if (!string.IsNullOrEmpty(format))
				{
					// ParseFormat may rewrite the format and returns the text used for null
					// values.
					var formatProvider = ParseFormat(ref format, out var emptyString);
					if (value != null)
					{
						// A "{0:S<n>}" format means n fixed decimals. For example, "{0:S2}" gives
						// cols 2 and becomes "{0:N2}", or, for a Money field with a currency, that
						// currency's formatting with 2 decimals.
						if (format.StartsWith("{0:S", StringComparison.Ordinal) && format.Length > 4)
						{
							// column format for decimal numbers with fixed decimal places
							int cols = format[4] - '0';
							format = "{0:N" + cols + "}";

							if (m_entity.GetPropertyType(index) == CrmType.Money)
							{
								var curr = m_entity.TryGetValue<IReference>("transactioncurrencyid");
								if (curr != null)
								{
									var mp = new MetaProperty("test", CrmType.Money, cols);
									format = CurrencyManager.GetFormatting(curr, mp);
								}
							}
						}
						value = string.Format(formatProvider, format, value);
					}
					else
					{
						value = emptyString;
					}
				}
				return value;
			}
			else
			{
				rawValue = null;
				return null;
			}
		}

		public override CrmType GetValueType(string binding)
		{
			if (m_entity.TryGetPropertyIndex(binding, out int index))
				return m_entity.GetPropertyType(index);
			return CrmType.Virtual;
		}
	}
}
