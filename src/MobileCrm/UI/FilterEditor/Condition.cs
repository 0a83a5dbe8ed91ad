/*
 * Models one editable filter condition: a chosen field, an operator and up to two values stored as
 * invariant-culture strings. Value and Value2 convert through SerializeValue and DeserializeValue,
 * whose target type comes from ValueType, which depends on both field and operator, so Property
 * and Operator should be set before values. The operator's arity decides how many value strings
 * count in Compare, HasValuesAssigned and ValueLabel. Available fields come from the nearest
 * EntityConditionGroup ancestor, and OnFieldsChanged rebinds the field when that list is rebuilt,
 * while the static FilterOperators builds the operator choices for a field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MobileCrm.Data;
namespace MobileCrm.UI.FilterEditor
{
	public class Condition : BaseConditionElement
	{
		private ConditionProperty m_property;
		private string m_selectedValues;
		private ConditionOperator m_operator;

		/// <summary>
		/// Copies field, operator and both raw value strings; the strings go straight into
		/// ValueString and ValueString2, so no serialization or range check runs. Switching
		/// Property to another field clears SelectedValues, which is not copied.
		/// </summary>
		public void Assign(Condition source)
		{
			Property = source.Property;
			Operator = source.Operator;
			ValueString = source.ValueString;
			ValueString2 = source.ValueString2;
		}

		/// <summary>
		/// Equal when field and operator match and the value strings the operator uses match: none
		/// for arity 0, ValueString for arity 1, both for arity 2 or more, so leftover unused
		/// strings are ignored.
		/// </summary>
		public bool Compare(Condition source)
		{
			if (Property != source.Property || Operator != source.Operator)
				return false;

			int arity = Operators.Arity(Operator);
			if (arity > 0)
			{
				if (arity > 1 && ValueString2 != source.ValueString2)
					return false;

				if (ValueString != source.ValueString)
					return false;
			}

			return true;
		}

		public ConditionProperty Property
		{
			get { return m_property; }
			set
			{
				// Only a real change clears SelectedValues, since that selection belongs to the
				// old field's options.
				if (m_property != value)
				{
					m_property = value;
					SelectedValues = null;
					OnPropertyChanged("FieldLabel");
				}
			}
		}

		/// <summary>
		/// Semicolon-separated option values that ValueLabel shows for In and NotIn instead of
		/// ValueString.
		/// </summary>
		public string SelectedValues
		{
			get { return m_selectedValues; }
			set
			{
				m_selectedValues = value;
				OnPropertyChanged("ValueLabel");
			}
		}

		/// <summary>
		/// Null when no EntityConditionGroup ancestor exists.
		/// </summary>
		public IList<ConditionProperty> AvailableFields
		{
			get
			{
				var g = FindEntityParent();
				return g == null ? null : g.Fields;
			}
		}

		/// <summary>
		/// Called after the entity group rebuilds its field list: swaps in the new
		/// ConditionProperty with the same LogicalName (alias included for linked fields),
		/// bypassing the setter so SelectedValues survives. Returns false when the field is gone so
		/// the owning group drops this condition; a condition with no field is kept.
		/// </summary>
		public bool OnFieldsChanged()
		{
			if (m_property != null)
			{
				var newP = AvailableFields.FirstOrDefault(f => f.LogicalName == m_property.LogicalName);
				if (newP != null)
					m_property = newP;
				else
					return false;
			}

			OnPropertyChanged("AvailableFields");
			OnPropertyChanged("Property");
			return true;
		}

		/// <summary>
		/// Walks up Parent, skipping plain groups, to the first entity group.
		/// </summary>
		private EntityConditionGroup FindEntityParent()
		{
			for (var p = Parent; p != null; p = p.Parent)
			{
				var result = p as EntityConditionGroup;
				if (result != null)
					return result;
			}
			return null;
		}

		public ConditionOperator Operator
		{
			get { return m_operator; }
			set
			{
				if (m_operator != value)
				{
					m_operator = value;
					OnPropertyChanged("OperatorLabel");
				}
			}
		}

		public string ValueString { get; set; }

		/// <summary>
		/// Empty with no field or a valueless operator; otherwise option labels, the value, or a
		/// range, with a prompt when nothing usable is set.
		/// </summary>
		public string ValueLabel
		{
			get
			{
				if (Property == null) return string.Empty;
				if (HasValue)
				{
					string label = null;

					if (HasOptions)
					{
						var p = this.Property;
						var text = this.ValueString;
						// Labels are looked up under "entity.field.value" keys, falling back to
						// the raw value. Example: operator In with SelectedValues "1;3" looks up
						// prefix+"1" and prefix+"3" and joins the results as "label1, label3".
						var keyPrefix = p.Entity.Name + "." + p.Name + ".";
						if (Operator == ConditionOperator.In || Operator == ConditionOperator.NotIn)
						{
							text = this.SelectedValues;
						}

						if (!string.IsNullOrEmpty(text))
						{
							var sb = new StringBuilder();
							foreach (var t in text.Split(';'))
							{
								if (sb.Length > 0) sb.Append(", ");

								var valLabel = Localization.GetTextOrDefault(keyPrefix + t, t);
								sb.Append(valLabel);
							}
							label = sb.ToString();
						}
					}
					else
					{
						var o = this.Value;
						if (o != null)
						{
							label = o.ToString();

							// Range operators show both ends, e.g. Between with 10 and 20 gives
							// "10 - 20".
							if (Operators.Arity(Operator) > 1)
							{
								var o2 = Value2;
								if (o2 != null)
									label = label + " - " + o2;
							}
						}
					}
					// Also reached when the option text is empty or the value does not
					// deserialize.
					if (string.IsNullOrEmpty(label))
						label = "Enter Value";
					return label;
				}
				return string.Empty;
			}
		}

		public bool IsValueString
		{
			get
			{
				return Operators.StringOps.Contains(Operator);
			}
		}

		/// <summary>
		/// References become IReference unless a string operator is chosen, picklists under string
		/// operators become string, date-range operators take int, and everything else uses the
		/// field's native type. Requires Property to be set.
		/// </summary>
		public Type ValueType
		{
			get
			{
				var p = Property;
				if (p.IsReference)
				{
					if (!this.IsValueString)
						return typeof(IReference);
					else
						return typeof(string);
				}
				else if (p.IsPicklist && this.IsValueString)
					return typeof(string);

				var type = p.NativeType;
				if (Operators.IsDateTimeRangeOperator(Operator))
					type = typeof(int);

				return type;
			}
		}

		/// <summary>
		/// Deserialized on every read; non-reference strings that fail to convert read as null.
		/// </summary>
		public object Value
		{
			get { return DeserializeValue(ValueString); }
			set
			{
				ValueString = SerializeValue(value);
				OnPropertyChanged("ValueLabel");
			}
		}

		public object Value2
		{
			get { return DeserializeValue(ValueString2); }
			set
			{
				ValueString2 = SerializeValue(value);
				OnPropertyChanged("ValueLabel");
			}
		}

		public void ClearValues()
		{
			this.Value = null;
			this.Value2 = null;
		}

		public string ValueString2 { get; set; }

		private object DeserializeValue(string valueString)
		{
			if (!string.IsNullOrEmpty(valueString))
			{
				// Reference values are stored as "id;entity;primaryName" and split at the
				// semicolons; other types convert with invariant culture, booleans through
				// IsLogicalTrue, and conversion failures give null.
				if (Property.IsReference && !this.IsValueString)
				{
					int i = valueString.IndexOf(';');
					if (i > 0)
					{
						int j = ValueString.IndexOf(';', i + 1);
						if (j > 0)
						{
							var id = new Guid(valueString.Substring(0, i));
							var entityName = valueString.Substring(i + 1, j - i - 1);
							var primaryName = valueString.Substring(j + 1);
							return new Reference(id, entityName, primaryName);
						}
					}
				}
				else
				{
					try
					{
						object value;
						if (ValueType == typeof(bool))
						{
							value = IsLogicalTrue(valueString);
						}
						else
						{
							value = Convert.ChangeType(valueString, ValueType, System.Globalization.CultureInfo.InvariantCulture);
						}

						return value;
					}
					catch { }
				}
			}
			return null;
		}

		/// <summary>
		/// Null input gives null. References write "id;entity;primaryName", booleans "1" or "0",
		/// dates "yyyy-MM-dd" without time, and anything else invariant-culture text that is
		/// range-checked for numeric value types.
		/// </summary>
		string SerializeValue(object value)
		{
			string valueString = null;

			if (value != null)
			{
				if (Property.IsReference && !this.IsValueString)
				{
					var reference = value as IReference;
					if (reference != null)
					{
						valueString = reference.Id + ";" + reference.EntityName + ";" + reference.PrimaryName;
					}
					else
						OnValueInvalid("Value must be a reference.");
				}
				else if (ValueType == typeof(bool))
				{
					valueString = true.Equals(value) ? "1" : "0";
				}
				else if (value is DateTime?)
				{
					var d = value as DateTime?;
					valueString = d.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
				}
				else
				{
					valueString = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", value);
					double n;
					int i;

					// Bounds come from the field's Minimum and Maximum, unbounded when absent;
					// date-range operators use 0 to 500 instead.
					double min = Property.Minimum ?? double.NegativeInfinity, max = Property.Maximum ?? double.PositiveInfinity;
					if (Operators.IsDateTimeRangeOperator(Operator))
					{
						min = 0;
						max = 500;
					}

					// && binds tighter than ||, so each clause tests one value type. Example: an
					// int field with Maximum 100 and value 150 gives "150", which parses but
					// exceeds 100, so null is returned and the stored string is cleared. Decimal
					// values are checked with the double parser.
					if (ValueType == typeof(int) && 
						!(NumberParser.IntTryParse(valueString, out i) && min <= i && i <= max) ||
						ValueType == typeof(double) && 
						!(NumberParser.DoubleTryParse(valueString, out n) && min <= n && n <= max) ||
						ValueType == typeof(decimal) && 
						!(NumberParser.DoubleTryParse(valueString, out n) && min <= n && n <= max))
					{
						OnValueInvalid("You must enter a number bewteen " + min + " and " + max + ".");
						valueString = null;
					}
				}
			}

			return valueString;
		}

		/// <summary>
		/// True for fields with a fixed value set: status, state, picklist, boolean, and string
		/// fields marked as string lists.
		/// </summary>
		public bool HasOptions
		{
			get
			{
				var p = Property;
				if (p != null)
				{
					var type = p.Type;
					return type == CrmType.Status || type == CrmType.Picklist
						|| type == CrmType.State || type == CrmType.Boolean 
						|| (type == CrmType.String && p.Meta != null && p.Meta.IsStringList);
				}
				return false;
			}
		}

		/// <summary>
		/// Matches boxed true or 1 and the strings "1", "true" and "True"; "0" or "yes" give false.
		/// </summary>
		private static bool IsLogicalTrue(object value)
		{
			return true.Equals(value) || 1.Equals(value) || "1".Equals(value) || "true".Equals(value) || "True".Equals(value);
		}

		private void OnValueInvalid(string message)
		{
		}

		public bool HasValue
		{
			get { return Operators.Arity(Operator) > 0; }
		}

		/// <summary>
		/// False when any value the operator needs is missing or does not deserialize; arity 0
		/// operators count as assigned.
		/// </summary>
		public bool HasValuesAssigned
		{
			get
			{
				var arity = Operators.Arity(this.Operator);
				if (arity > 0)
				{
					if (arity > 1 && this.Value2 == null)
						return false;

					var value = this.Value;
					if (value == null)
						return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Field, operator and, when the operator takes one, the value text, joined by two spaces.
		/// </summary>
		public string Label
		{
			get
			{
				var result = FieldLabel + "  " + OperatorLabel;
				if (HasValue)
					result += "  " + ValueLabel;
				return result;
			}
		}

		public string FieldLabel
		{
			get
			{
				var p = Property;
				if (p != null)
				{
					return p.DisplayName;
				}

				// Prompt shown until a field is chosen.
				return Localization.Get("AdvancedFind.SelectField");
			}
		}

		public string FieldLabel2
		{
			get
			{
				return string.Empty;
			}
		}

		public string ValueLabel2
		{
			get
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Empty until a field is chosen.
		/// </summary>
		public string OperatorLabel
		{
			get
			{
				return Property != null ? Operators.ToString(Operator) : string.Empty;
			}
		}

		static KeyValuePair<string, object> GetOperatorItem(ConditionOperator op)
		{
			return new KeyValuePair<string, object>(Operators.ToString(op), op);
		}

		static void AddOps(List<KeyValuePair<string, object>> ops, params ConditionOperator[] range)
		{
			foreach (var op in range)
				ops.Add(GetOperatorItem(op));
		}

		/// <summary>
		/// Refills ops with (display text, operator) pairs, clearing first. Order: user operators
		/// for owner or user lookups, business-unit operators, date or equality and numeric
		/// operators, In/NotIn for option fields, null checks, then string operators. With showAll
		/// false the list is filtered to DefaultOperators, keeping this order.
		/// </summary>
		public static void FilterOperators(MetaProperty property, List<KeyValuePair<string, object>> ops, bool showAll = true)
		{
			var tp = property.NativeType;
			var crmTp = property.Type;
			ops.Clear();

			if (crmTp == CrmType.Owner || property.Targets != null && property.Targets.Contains("systemuser"))
			{
				AddOps(ops, ConditionOperator.EqualUser,
					ConditionOperator.NotEqualUser, ConditionOperator.EqualUserTeam,
					ConditionOperator.EqualUserOrUserTeam);
			}

			if (crmTp == CrmType.Lookup && property.Targets != null && property.Targets.Contains("businessunit"))
			{
				AddOps(ops, ConditionOperator.EqualBusinessUnit,
					ConditionOperator.NotEqualBusinessUnit);
			}

			if (tp == typeof(DateTime))
			{
				AddOps(ops, Operators.DateTimeOps);
				AddOps(ops, ConditionOperator.Between, ConditionOperator.NotBetween);
				AddOps(ops, Operators.IntegralCompareOps);
			}
			else
			{
				// Guid fields get no equality operators here.
				if (tp != typeof(Guid)) AddOps(ops, Operators.EqualityOps);
				if (crmTp == CrmType.Money || crmTp == CrmType.Integer 
					|| crmTp == CrmType.Float || crmTp == CrmType.Decimal)
				{
					AddOps(ops, ConditionOperator.Between, ConditionOperator.NotBetween);
					AddOps(ops, Operators.IntegralCompareOps);
				}
			}

			if (property.IsPicklist || property.IsStringList)
			{
				AddOps(ops, ConditionOperator.In, ConditionOperator.NotIn);
			}

			AddOps(ops, ConditionOperator.NotNull, ConditionOperator.Null);

			if (tp == typeof(string) || property.IsReference || property.IsPicklist)
				AddOps(ops, Operators.StringOps);

			if (!showAll)
				ops.RemoveAll(kv => !DefaultOperators.Contains((ConditionOperator)kv.Value));
		}

		/// <summary>
		/// The short operator list: the common operators, in the order the full list adds them.
		/// </summary>
		static readonly ConditionOperator[] DefaultOperators = {
			ConditionOperator.EqualUser, ConditionOperator.NotEqualUser, ConditionOperator.DateOn, ConditionOperator.DateToday,
			ConditionOperator.Equal, ConditionOperator.NotEqual, ConditionOperator.Between, ConditionOperator.GreaterThan,
			ConditionOperator.LessThan, ConditionOperator.In, ConditionOperator.NotIn, ConditionOperator.NotNull,
			ConditionOperator.Null, ConditionOperator.Contain, ConditionOperator.NotContain };

		/// <summary>
		/// True only when op is both in the short list and applicable to the field, e.g. In on a
		/// plain text field gives false.
		/// </summary>
		public static bool IsDefaultOperator(MetaProperty property, ConditionOperator op)
		{
			var ops = new List<KeyValuePair<string, object>>();
			FilterOperators(property, ops, false);
			return ops.Any(kv => (ConditionOperator)kv.Value == op);
		}

		/// <summary>
		/// Compares the deserialized value with a fixed marker; ConditionGroup.CheckVisible uses
		/// this to hide groups made only of such conditions.
		/// </summary>
		public bool IsSearch
		{
			get { return "@@filter@@".Equals(Value); }
		}
	}
}
