/*
 * Defines workflow steps that are read from XML and run against an ExecutionContext.
 * StepCollection.Decode flattens nested collections into one list of steps, and each step's
 * Execute is called in turn. FunctionStep dispatches on SerializedFunction: it reads its operands
 * through the base-class argument helpers and writes the result to SerializedVariable through
 * context.SetVariable. On entry it pushes itself onto context.CallStack. It pops itself only when
 * it finishes synchronously; when a load or a context-handled function returns false, it returns
 * ExecutionContext.AsyncResult and stays on the stack. ExpArg turns an argument path into either a
 * variable name or a typed constant.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;
using System.Threading;
using System.Linq;
using Renvaren.Common;
using System.Text;

using MobileCrm.UI.Workflow;
using ExecutionContext = MobileCrm.UI.Workflow.ExecutionContext;
using MobileCrm.Data;

namespace Renvaren.Workflow
{
	/// <summary>
	/// Parses one argument path. A path starting with "var:" yields IsVariable with the name after
	/// the prefix as Value. Any other path must be "TypeName:text", for example "Integer:42", which
	/// gives ConstantType Integer and Value 42. A null or empty path leaves every property at its
	/// default. "Integer:" with nothing after the colon sets neither ConstantType nor Value.
	/// </summary>
	internal class ExpArg
	{
		public ExpArg(string path, ExecutionContext context)
		{
			if (!string.IsNullOrEmpty(path))
			{
				if (path.StartsWith("var:"))
				{
					IsVariable = true;
					Value = path.Substring(4);
					return;
				}
				int sep = path.IndexOf(":");
				// The check rejects both a missing colon (-1) and a colon in the first position
				// (0), because neither leaves a type name.
				if (sep <= 0)
					throw new InvalidOperationException("Invalid constant path '" + path + "'");

				object value = null;
				if (sep + 1 < path.Length)
				{
					string typeName = path.Substring(0, sep);
					string text = path.Substring(sep + 1);
					// The type name must match a CrmType member exactly, including case, because
					// ignoreCase is false; Enum.Parse throws on an unknown name.
					ConstantType = (CrmType)Enum.Parse(typeof(CrmType), typeName, false);
					switch (ConstantType)
					{
						case CrmType.UniqueIdentifier:
							value = new Guid(text);
							break;
						case CrmType.Boolean:
							// Only the exact texts "0", "1", "false" and "true" are matched here;
							// any other text goes to Convert.ChangeType, which throws
							// FormatException unless the text is a boolean word.
							if (text.Equals("0") || text.Equals("false"))
								value = false;
							else if (text.Equals("1") || text.Equals("true"))
								value = true;
							else
								value = Convert.ChangeType(text, typeof(bool), CultureInfo.InvariantCulture);
							break;
						case CrmType.Picklist:
							// The literal text "null" leaves a Picklist constant as null; Integer,
							// State and Status have no such case and must parse as int.
							if (text != "null")
								value = Convert.ChangeType(text, typeof(int), CultureInfo.InvariantCulture);
							break;
						case CrmType.Integer:
						case CrmType.State:
						case CrmType.Status:
							value = Convert.ChangeType(text, typeof(int), CultureInfo.InvariantCulture);
							break;
						case CrmType.DateTime:
							// Text without an offset parses with Kind Unspecified, which
							// ToLocalTime treats as UTC, so the stored constant is shifted into
							// local time.
							DateTime localTime = (DateTime)Convert.ChangeType(text, typeof(DateTime), CultureInfo.InvariantCulture);
							value = localTime.ToLocalTime();
							break;
						case CrmType.Decimal:
						case CrmType.Money:
							value = Convert.ChangeType(text, typeof(decimal), NumberFormatInfo.InvariantInfo);
							break;
						case CrmType.Double:
							value = Convert.ChangeType(text, typeof(double), CultureInfo.InvariantCulture);
							break;
						// Float constants are stored as double, the same as Double.
						case CrmType.Float:
							value = Convert.ChangeType(text, typeof(double), CultureInfo.InvariantCulture);
							break;
						case CrmType.String:
						case CrmType.Memo:
						case CrmType.EntityName:
							value = Convert.ChangeType(text, typeof(string), CultureInfo.InvariantCulture);
							break;
						case CrmType.Customer:
						case CrmType.Lookup:
						case CrmType.Owner:
							// The context turns the reference text into a value; a null result is
							// treated as a malformed reference and throws.
							value = context.ParseReferenceText(text);
							if (value == null)
								throw new InvalidOperationException("Invalid reference format '" + text + "'");
							break;
						case CrmType.MultiSelectPicklist:
						case CrmType.Managed:
							// The query is lazy, so the parsing happens at ToArray: "1;2;3" gives
							// int[] {1, 2, 3}, while empty text or an empty segment such as "1;;2"
							// makes int.Parse throw FormatException.
							var values = from s in text.Split(';')
										 select int.Parse(s, NumberFormatInfo.InvariantInfo);
							value = values.ToArray();
							break;
						default:
							throw new InvalidOperationException("Unsupported constant type '" + ConstantType + "'");
					}
				}
				Value = value;
			}
		}
		public bool IsVariable { get; private set; }
		public object Value { get; private set; }
		public CrmType ConstantType { get; private set; }
	}

	public class FunctionStep : ExpressionStep
	{
		[XmlElement("func")]
		public Function SerializedFunction { set; get; }

		/// <summary>
		/// When argument logging is on and the step has no Description, the name is extended with
		/// the function and its arguments, for example "FunctionStep: Concat(...)"; otherwise it is
		/// the base "TypeName:Description".
		/// </summary>
		public override string FullName
		{
			get
			{
				if (ExecutionContext.LogFunctionStepArguments && string.IsNullOrEmpty(Description))
				{
					return string.Format("{0} {1}({2})", base.FullName, SerializedFunction, String.Join(", ", SerializedArguments));
				}
				else
				{
					return base.FullName;
				}
			}
		}


		/// <summary>
		/// Returns null when the result has been stored, or ExecutionContext.AsyncResult when the
		/// context has to finish loading later. In the async case the Pop at the end is skipped, so
		/// this step stays on CallStack.
		/// </summary>
		public override object Execute(ExecutionContext context)
		{
			context.CallStack.Push(this);
			switch (SerializedFunction)
			{
				case Function.Assign:
					{
						object value = null;
						CrmType varType = GetVariableType(context);
						if (varType == CrmType.Lookup)
						{
							// A Lookup target is loaded as a reference instead of being assigned.
							// Because SerializedFunction is still Assign, the LoadReference branch
							// takes the entity name from GetEntityName and loads into
							// SerializedVariable itself.
							goto case Function.LoadReference;
						}
						else if (varType.IsText())
						{
							value = GetArgumentValueAsText(context, 0);
						}
						else
						{
							value = GetArgumentValue(context, 0);
						}

						// GetVariableType is called again here, and a null value skips the numeric
						// cast. A PartyList target gets a party instance built by the context from
						// the argument value.
						if (varType.IsNumeric() && value != null)
							value = CastResult(value, GetVariableType(context));
						else if (varType == CrmType.PartyList)
							value = context.CreateActivityPartyInstance(value);

						context.SetVariable(SerializedVariable, value);
						break;
					}
				case Function.Convert:
					{
						// Conversion returns null for any target type that it has no case for, so
						// such variables are set to null.
						object value = Conversion(GetVariableType(context), GetArgumentValue(context, 0));
						context.SetVariable(SerializedVariable, value);
						break;
					}
				case Function.Clear:
					{
						object value = null;
						CrmType varType = GetVariableType(context);
						// A PartyList is emptied in place rather than replaced, a Lookup variable
						// is left untouched, and any other variable is set to null.
						if (varType == CrmType.PartyList)
						{
							value = GetVariableValue(context);
							((IList)value).Clear();
						}
						else if (varType != CrmType.Lookup)
						{
							context.SetVariable(SerializedVariable, value);
						}
						break;
					}
				case Function.AddPrefix:
					Append(context, true);
					break;
				case Function.AddSufix:
					Append(context, false);
					break;
				case Function.Concat:
					Concat(context, 2);
					break;
				case Function.Concat3:
					Concat(context, 3);
					break;
				case Function.Addition:
				case Function.Difference:
				case Function.Division:
				case Function.Multiplication:
				case Function.NthRoot:
				case Function.Logarithm:
				case Function.Exponentiation:
					MathFunction(context, SerializedFunction);
					break;
				case Function.GetUnixTime:
					{
						// The argument must be a boxed DateTime. An Unspecified kind is treated as
						// local by ToUniversalTime, and Convert.ToInt64 rounds the seconds, so
						// 1970-01-01 00:01:40 UTC gives 100.
						DateTime date = (DateTime)GetArgumentValue(context, 0);
						DateTime unixTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
						long seconds = Convert.ToInt64((date.ToUniversalTime() - unixTime).TotalSeconds);
						context.SetVariable(SerializedVariable, seconds);
						break;
					}
				case Function.GetDateTimePart:
					GetDateTimePart(context);
					break;
				case Function.GetDate:
					{
						DateTime date = (DateTime)GetArgumentValue(context, 0);
						// Date keeps the Kind and sets the time to midnight.
						context.SetVariable(SerializedVariable, date.Date);
						break;
					}
				case Function.SetNow:
					context.SetVariable(SerializedVariable, DateTime.Now);
					break;
				case Function.SetToday:
					context.SetVariable(SerializedVariable, DateTime.Today);
					break;
				case Function.SetTomorrow:
					context.SetVariable(SerializedVariable, DateTime.Today.AddDays(1));
					break;
				case Function.AddMinutes:
				case Function.AddHours:
				case Function.AddDays:
				case Function.AddWeeks:
				case Function.AddMonths:
				case Function.AddYears:
					DateTimeFunction(context, SerializedFunction);
					break;
				case Function.TimeDifference:
					CalculateTimeDifference(context);
					break;
				case Function.Negate:
					{
						bool value = Convert.ToBoolean(GetArgumentValue(context, 0));
						context.SetVariable(SerializedVariable, !value);
						break;
					}
				case Function.AddParty:
					context.AddParty(this, GetArgumentValue(context, 0));
					break;
				case Function.RemoveParty:
					context.RemoveParty(this, GetArgumentValue(context, 0));
					break;
				case Function.AddItem:
					AddItem(context, false);
					break;
				case Function.InsertItem:
					AddItem(context, true);
					break;
				case Function.GetItem:
					GetItem(context);
					break;
				case Function.RemoveItem:
					RemoveItem(context);
					break;
				case Function.ClearItems:
					ClearItems(context);
					break;
				case Function.IncludeFilter:
					// Copies the argument value unchanged into the variable.
					context.SetVariable(SerializedVariable, GetArgumentValue(context, 0));
					break;
				case Function.Format:
					Format(context);
					break;
				case Function.FormatSingle:
					// Argument 0 must be a string format and argument 1 is the value to format;
					// the context produces the text.
					context.SetVariable(SerializedVariable, context.FormatSingle((string)GetArgumentValue(context, 0), GetArgumentValue(context, 1)));
					break;
				case Function.FormatSpecial:
					FormatSpecial(context);
					break;
				case Function.IndexOf:
					PatternIndexOf(context);
					break;
				case Function.SubString:
					SubString(context);
					break;
				case Function.LoadReference:
					string path = SerializedVariable;
					string entityName;
					// An explicit LoadReference reads the entity name from argument 1, registers a
					// temporary entity variable for it, and loads into the ".@this" sub-path. The
					// Assign-to-Lookup jump skips all of that.
					if (SerializedFunction == Function.LoadReference)
					{
						entityName = GetArgumentValue(context, 1).ToString();
						context.AddTempEntityVariable(entityName, SerializedVariable);
						path += ".@this";
					}
					else
						entityName = GetEntityName(context);
					// Argument 0 holds the reference to load. A false result means the load
					// continues asynchronously.
					if (!context.LoadReference(entityName, path, GetArgumentValue(context, 0)))
						return ExecutionContext.AsyncResult;
					break;
				case Function.NewInstance:
				case Function.LoadFetch:
				case Function.AssignNew:
					string entity;
					string fetchVariable = SerializedVariable;
					// AssignNew takes the entity name from the variable's EntityName; NewInstance
					// and LoadFetch take it from argument 0 and target the ".@this" sub-path of a
					// new temporary entity variable.
					if (SerializedFunction == Function.AssignNew)
					{
						entity = GetEntityName(context);
					}
					else
					{
						entity = GetArgumentValue(context, 0).ToString();
						context.AddTempEntityVariable(entity, SerializedVariable);
						fetchVariable += ".@this";
					}
					// The fetch text is argument 1 when at least two arguments exist, and null
					// otherwise.
					if (!context.LoadFetch(entity, SerializedArguments.Count > 1 ? GetArgumentValue(context, 1).ToString() : null, fetchVariable))
						return ExecutionContext.AsyncResult;
					break;
				case Function.LengthOf:
					{
						int length = 0;
						// A string list counts its items; otherwise the text length is used, so
						// "abc" gives 3 and null gives 0. CastResult then converts the count to
						// the variable's numeric type.
						IList<string> stringArray = GetArgumentValue(context, 0) as IList<string>;
						if (stringArray != null)
						{
							length = stringArray.Count;
						}
						else
						{
							string stringValue = GetArgumentValueAsText(context, 0);
							length = (stringValue == null) ? 0 : stringValue.Length;
						}
						CrmType varType = GetVariableType(context);
						context.SetVariable(SerializedVariable, CastResult(length, varType));
						break;
					}
				case Function.ElementAt:
					{
						object value = null;
						// The index must be a boxed int, because the cast unboxes it directly. A
						// value that is not a list, or an index outside 0..Count-1, stores null.
						int elementIndex = (int)GetArgumentValue(context, 1);
						IList objectArray = GetArgumentValue(context, 0) as IList;
						if (objectArray != null)
						{
							value = ((elementIndex >= 0) && (elementIndex < objectArray.Count)) ? objectArray[elementIndex] : null;
						}
						context.SetVariable(SerializedVariable, value);
						break;
					}
				default:
					// Functions without a case here are passed to the context, and false means the
					// step will finish asynchronously.
					if (!context.ExecuteFunction(this))
						return ExecutionContext.AsyncResult;
					break;
			}
			context.CallStack.Pop();
			return null;
		}

		/// <summary>
		/// Reads the EntityName property that sits next to the ".@this" path, for example
		/// "acc.@this" becomes "acc.EntityName". A path without ".@this" is read unchanged.
		/// </summary>
		private string GetEntityName(ExecutionContext context)
		{
			return (string)context.GetVariable(SerializedVariable.Replace(".@this", ".EntityName"));
		}

		/// <summary>
		/// Argument 0 is a composite format string and argument 1 must be a List&lt;string&gt;. The
		/// format and every item are localized before string.Format, so each "{n}" index must be
		/// below the list's Count.
		/// </summary>
		private void Format(ExecutionContext context)
		{
			string format = (string)GetArgumentValue(context, 0);
			List<string> args = (List<string>)GetArgumentValue(context, 1);
			format = context.GetLocalizedText(format);
			string[] arr = new string[args.Count];
			for (int i = 0; i < args.Count; ++i)
				arr[i] = context.GetLocalizedText(args[i]);
			string value = string.Format(format, arr);
			context.SetVariable(SerializedVariable, value);
		}
		/// <summary>
		/// Expands a small template language. A backslash escape turns "n" into a newline and "r"
		/// into a carriage return, and any other escaped character is copied as it is. "{name}"
		/// inserts a variable. "{name:fmt}" formats it, and "{name:fmt;lang=culture}" formats it in
		/// a given culture. Example: "{amt:N2;lang=de-DE}" reads variable "amt" and formats it with
		/// "{0:N2}" in de-DE.
		/// </summary>
		private void FormatSpecial(ExecutionContext context)
		{
			string format = (string)GetArgumentValue(context, 0);
			StringBuilder builder = new StringBuilder();
			// start is the index just after an open "{", or -1 outside a placeholder. end is the
			// index just after the first ":" inside the placeholder, or -1 if there is none.
			// Escapes are handled only outside placeholders, and an unclosed "{" drops the rest of
			// the text.
			int start = -1;
			int end = -1;
			bool escape = false;
			for (int i = 0; i < format.Length; ++i)
			{
				char c = format[i];
				if (start < 0)
				{
					if (escape)
					{
						if (c == 'n')
							c = '\n';
						else if (c == 'r')
							c = '\r';

						builder.Append(c);
						escape = false;
					}
					else if (c == '\\')
					{
						escape = true;
					}
					else if (c == '{')
					{
						start = i + 1;
					}
					else
					{
						builder.Append(c);
					}
				}
				else if (c == '}')
				{
					string placeholderFormat = "{0}";
					CultureInfo culture = CultureInfo.CurrentCulture;
					string varName;
					if (end > 0)
					{
						// The -1 drops the ":" itself. With "{amt:N2}", varName is "amt" and
						// placeholderFormat is "N2".
						varName = format.Substring(start, end - start - 1);
						placeholderFormat = format.Substring(end, i - end);
						int idx = placeholderFormat.IndexOf(";lang=", StringComparison.Ordinal);
						// The idx > 0 check means ";lang=" is recognized only after a non-empty
						// format, so "{x:;lang=fr}" keeps ";lang=fr" as the format text itself.
						if (idx > 0)
						{
							idx += 6;
							// The rest after ";lang=" up to '}' is taken as the culture name.
							string cultureName = placeholderFormat.Substring(idx);
							placeholderFormat = placeholderFormat.Substring(0, idx - 6);
							culture = new CultureInfo(cultureName);
						}
						placeholderFormat = "{0:" + placeholderFormat + "}";
					}
					else
					{
						varName = format.Substring(start, i - start);
					}
					object value = context.GetVariable(varName);
					builder.Append(string.Format(culture, placeholderFormat, value));
					start = -1;
					end = -1;
				}
				else if (c == ':' && end < 0)
				{
					end = i + 1;
				}
			}
			context.SetVariable(SerializedVariable, builder.ToString());
		}
		private void PatternIndexOf(ExecutionContext context)
		{
			string source = GetArgumentValueAsText(context, 0);
			string pattern = GetArgumentValueAsText(context, 1);
			// Argument 2 must be a boxed bool. The search uses current-culture rules, with or
			// without case, and a null source stores -1.
			bool caseSenitive = (bool)GetArgumentValue(context, 2);
			int index = -1;
			if (source != null)
				index = source.IndexOf(pattern, caseSenitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase);
			context.SetVariable(SerializedVariable, index);
		}

		private void SubString(ExecutionContext context)
		{
			string value = GetArgumentValueAsText(context, 0);
			int startIndex = (int)GetArgumentValue(context, 1);
			int length = (int)GetArgumentValue(context, 2);
			string result = null;
			if (value != null && startIndex >= 0)
			{
				// The length is clamped to the remaining characters, and a negative length means
				// "to the end": "abcdef" with start 2 and length 10 gives "cdef". A null value or
				// a negative start stores null.
				int max = value.Length - startIndex;
				if (length < 0 || length > max)
					length = max;

				result = value.Substring(startIndex, length);
			}
			context.SetVariable(SerializedVariable, result);
		}

		private void GetItem(ExecutionContext context)
		{
			List<string> items = (List<string>)GetArgumentValue(context, 0);
			int index = Convert.ToInt32(GetArgumentValue(context, 1));
			// An index outside the list stores the literal text "out of range" instead of null.
			// Argument 0 must be a List<string>.
			object value = "out of range";
			if (0 <= index && index < items.Count)
				value = items[index];
			context.SetVariable(SerializedVariable, value);
		}
		public void ClearItems(ExecutionContext context)
		{
			// Assigns a new empty list rather than clearing the old one, so any other reference to
			// the previous list keeps its items.
			context.SetVariable(SerializedVariable, new List<string>());
		}

		private void RemoveItem(ExecutionContext context)
		{
			List<string> items = (List<string>)GetVariableValue(context);
			int index = Convert.ToInt32(GetArgumentValue(context, 0));
			// The index is clamped into range: with 3 items, index 7 removes item 2 and -1 removes
			// item 0. An empty list is left unchanged. The same list is modified in place and then
			// stored back.
			if (items.Count > 0)
			{
				if (index >= items.Count)
					index = items.Count - 1;
				else if (0 > index)
					index = 0;
				items.RemoveAt(index);
			}
			context.SetVariable(SerializedVariable, items);
		}

		private void AddItem(ExecutionContext context, bool isIndexSet)
		{
			List<string> items = (List<string>)GetVariableValue(context);
			string item = GetArgumentValueAsText(context, 0);
			// A null item is stored as an empty string so that the list never holds null.
			item = item == null ? "" : item;
			if (!isIndexSet)
				items.Add(item);
			else
			{
				int index = Convert.ToInt32(GetArgumentValue(context, 1));
				// An index at or past Count appends and a negative index inserts at the front: [a,
				// b] with index 5 becomes [a, b, x].
				if (index >= items.Count)
					items.Add(item);
				else if (0 > index)
				{
					index = 0;
					items.Insert(index, item);
				}
				else
					items.Insert(index, item);
			}
			context.SetVariable(SerializedVariable, items);
		}

		private void DateTimeFunction(ExecutionContext context, Function function)
		{
			DateTime value = (DateTime)GetArgumentValue(context, 0);
			// Convert.ToInt32 rounds a fractional offset. AddMonths and AddYears clamp the day to
			// the target month, so Jan 31 plus one month is the last day of February.
			int offset = Convert.ToInt32(GetArgumentValue(context, 1));
			DateTime newDate = DateTime.Now;
			switch (function)
			{
				case Function.AddMinutes:
					newDate = value.AddMinutes(offset);
					break;
				case Function.AddHours:
					newDate = value.AddHours(offset);
					break;
				case Function.AddDays:
					newDate = value.AddDays(offset);
					break;
				case Function.AddWeeks:
					newDate = value.AddDays(offset * 7);
					break;
				case Function.AddMonths:
					newDate = value.AddMonths(offset);
					break;
				case Function.AddYears:
					newDate = value.AddYears(offset);
					break;
			}
			context.SetVariable(SerializedVariable, newDate);
		}

		private void GetDateTimePart(ExecutionContext context)
		{
			DateTime value = (DateTime)GetArgumentValue(context, 0);
			int part = Convert.ToInt32(GetArgumentValue(context, 1));
			int result = 0;
			// Part codes are 0 year, 1 month, 2 day, 3 hour, 4 minute, 5 second, 6 day of week
			// (Sunday is 0) and 7 week of year as computed by the context; any other code stores
			// 0.
			switch (part)
			{
				case 0:
					result = value.Year;
					break;

				case 1:
					result = value.Month;
					break;

				case 2:
					result = value.Day;
					break;

				case 3:
					result = value.Hour;
					break;

				case 4:
					result = value.Minute;
					break;

				case 5:
					result = value.Second;
					break;

				case 6:
					result = (int)value.DayOfWeek;
					break;

				case 7:
					result = context.GetWeekOfYear(value);
					break;
			}
			context.SetVariable(SerializedVariable, result);
		}

		private void CalculateTimeDifference(ExecutionContext context)
		{
			CrmType varType = context.GetVariableType(SerializedVariable);

			DateTime start = (DateTime)GetArgumentValue(context, 0);
			DateTime end = (DateTime)GetArgumentValue(context, 1);
			int part = Convert.ToInt32(GetArgumentValue(context, 2));

			// The difference is negative when end is before start.
			TimeSpan diff = end.Subtract(start);
			switch (part)
			{
				case 0:
					// Integer and String variables get the whole total, truncated: 1 h 30 min
					// gives 90, not the minute part 30. Any part other than 0-2 stores
					// nothing.
					if (varType == CrmType.Integer || varType == CrmType.String)
					{
						context.SetVariable(SerializedVariable, (int)diff.TotalMinutes);
						return;
					}
					context.SetVariable(SerializedVariable, diff.TotalMinutes);
					return;

				case 1:
					if (varType == CrmType.Integer || varType == CrmType.String)
					{
						context.SetVariable(SerializedVariable, (int)diff.TotalHours);
						return;
					}
					context.SetVariable(SerializedVariable, diff.TotalHours);
					return;

				case 2:
					if (varType == CrmType.Integer || varType == CrmType.String)
					{
						// Days is the whole-day part, truncated toward zero, so 1 day 20 hours
						// gives 1, while TotalDays gives about 1.83.
						context.SetVariable(SerializedVariable, diff.Days);
						return;
					}
					context.SetVariable(SerializedVariable, diff.TotalDays);
					return;
			}
		}

		private void MathFunction(ExecutionContext context, Function funcType)
		{
			object value = null;

			object oldValue = GetArgumentValue(context, 0);
			object newValue = GetArgumentValue(context, 1);

			if (funcType == Function.NthRoot)
			{
				double operand = Convert.ToDouble(oldValue, CultureInfo.InvariantCulture);
				double degree = Convert.ToDouble(newValue, CultureInfo.InvariantCulture);
				// The root is computed as a power: operand 27 and degree 3 give Math.Pow(27,
				// 1/3.0), about 3. A negative operand with a fractional exponent gives NaN.
				value = Math.Pow(operand, 1 / degree);
			}
			else if (funcType == Function.Exponentiation)
			{
				double operand = Convert.ToDouble(oldValue, CultureInfo.InvariantCulture);
				double power = Convert.ToDouble(newValue, CultureInfo.InvariantCulture);
				value = Math.Pow(operand, power);
			}
			else if (funcType == Function.Logarithm)
			{
				double operand = Convert.ToDouble(oldValue, CultureInfo.InvariantCulture);
				double logBase = Convert.ToDouble(newValue, CultureInfo.InvariantCulture);
				value = Math.Log(operand, logBase);
			}
			else
			{
				// find the broadest variable
				CrmType broadestType = GetBroadestNumberType(GetArgumentType(context, 0), GetArgumentType(context, 1));
				// The target variable's type takes part in choosing the arithmetic type. Integer 7
				// divided by Integer 2 gives 3 into an Integer variable, but 3.5 into a Double
				// variable. If the chosen type has no case below, value stays null and CastResult
				// turns it into 0.
				broadestType = GetBroadestNumberType(GetVariableType(context), broadestType);

				switch (broadestType)
				{
					case CrmType.Integer:
						{
							int intOldValue = Convert.ToInt32(oldValue);
							int intNewValue = Convert.ToInt32(newValue);
							switch (funcType)
							{
								case Function.Addition:
									value = intOldValue + intNewValue;
									break;
								case Function.Difference:
									value = intOldValue - intNewValue;
									break;
								case Function.Multiplication:
									value = intOldValue * intNewValue;
									break;
								default:
									// The default branch serves Division, which truncates toward
									// zero here and throws DivideByZeroException on a zero
									// divisor; in the Double branch the same division gives
									// Infinity or NaN instead.
									value = intOldValue / intNewValue;
									break;
							}
							break;
						}

					case CrmType.Double:
						{
							double doubleOldValue = Convert.ToDouble(oldValue, CultureInfo.InvariantCulture);
							double doubleNewValue = Convert.ToDouble(newValue, CultureInfo.InvariantCulture);
							switch (funcType)
							{
								case Function.Addition:
									value = doubleOldValue + doubleNewValue;
									break;
								case Function.Difference:
									value = doubleOldValue - doubleNewValue;
									break;
								case Function.Multiplication:
									value = doubleOldValue * doubleNewValue;
									break;
								default:
									value = doubleOldValue / doubleNewValue;
									break;
							}
							break;
						}

					case CrmType.Decimal:
					case CrmType.Money:
						{
							decimal decimalOldValue = Convert.ToDecimal(oldValue, CultureInfo.InvariantCulture);
							decimal decimalNewValue = Convert.ToDecimal(newValue, CultureInfo.InvariantCulture);
							switch (funcType)
							{
								case Function.Addition:
									value = decimalOldValue + decimalNewValue;
									break;
								case Function.Difference:
									value = decimalOldValue - decimalNewValue;
									break;
								case Function.Multiplication:
									value = decimalOldValue * decimalNewValue;
									break;
								default:
									value = decimalOldValue / decimalNewValue;
									break;
							}
							break;
						}
				}
			}
			CrmType varType = GetVariableType(context);
			context.SetVariable(SerializedVariable, CastResult(value, varType));
		}

		/// <summary>
		/// Decimal and Money give decimal, Double gives double, and any other type gives int.
		/// Convert.ToInt32 rounds a double to the nearest even number, so 2.5 becomes 2 and 3.5
		/// becomes 4.
		/// </summary>
		private object CastResult(object value, CrmType varType)
		{
			if ((varType == CrmType.Decimal) || (varType == CrmType.Money))
				return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
			if (varType == CrmType.Double)
				return Convert.ToDouble(value, CultureInfo.InvariantCulture);
			return Convert.ToInt32(value);
		}

		private void Append(ExecutionContext context, bool toStart)
		{
			object oldValue = GetVariableValue(context);
			string value = GetArgumentValueAsText(context, 0);
			// String concatenation treats null as empty, so a null old value with the argument
			// "foo" gives "foo", and an old value "bar" with toStart gives "foobar".
			if (toStart)
				oldValue = value + (oldValue != null ? oldValue.ToString() : null);
			else
				oldValue = (oldValue != null ? oldValue.ToString() : null) + value;

			context.SetVariable(SerializedVariable, oldValue);
		}

		private void Concat(ExecutionContext context, int argCount)
		{
			string value1 = GetArgumentValueAsText(context, 0);
			string value2 = GetArgumentValueAsText(context, 1);
			// The third part is null for a two-way concat, and null parts add nothing to the
			// result.
			string value3 = argCount == 3 ? GetArgumentValueAsText(context, 2) : null;

			string result = value1 + value2 + value3;

			context.SetVariable(SerializedVariable, result);
		}

		private static object Conversion(CrmType varType, object argValue)
		{
			object result = null;
			switch (varType)
			{
				case CrmType.Boolean:
					// The argument is compared by its text, so both the number 1 and the string
					// "1" become true. Any other value goes to Convert.ChangeType.
					if (argValue.ToString() == "1")
						result = true;
					else if (argValue.ToString() == "0")
						result = false;
					else
						result = Convert.ChangeType(argValue, typeof(bool), CultureInfo.InvariantCulture);
					break;
				case CrmType.Integer:
					string temp = argValue.ToString();
					// Going through double lets decimal text convert: "3.7" becomes 4, while "2.5"
					// becomes 2, because ChangeType to int rounds to the nearest even number.
					argValue = Convert.ToDouble(temp, CultureInfo.InvariantCulture);
					result = Convert.ChangeType(argValue, typeof(int), CultureInfo.InvariantCulture);
					break;
				case CrmType.Double:
					result = Convert.ChangeType(argValue, typeof(double), CultureInfo.InvariantCulture);
					break;
				case CrmType.Decimal:
				case CrmType.Money:
					result = Convert.ChangeType(argValue, typeof(decimal), CultureInfo.InvariantCulture);
					break;
				case CrmType.DateTime:
					// As in ExpArg, a value with Kind Unspecified is treated as UTC and shifted to
					// local time.
					result = ((DateTime)Convert.ChangeType(argValue, typeof(DateTime), CultureInfo.InvariantCulture)).ToLocalTime();
					break;
			}
			return result;
		}
	}
	public class SayTextStep : Step
	{
		[XmlElement("text")]
		public string Text { set; get; }

		[XmlElement("var")]
		public string SerializedVariable { set; get; }

		public override object Execute(ExecutionContext context)
		{
			// The text is localized first; when a variable is named, its value is appended after a
			// single space.
			string text = context.GetLocalizedText(Text);
			if (!string.IsNullOrEmpty(SerializedVariable))
				text += (" " + context.GetVariable(SerializedVariable));
			context.TrySayText(text);
			return null;
		}
	}
	/// <summary>
	/// The XmlIgnore members Variable and Property are not read from or written to XML.
	/// </summary>
	public class SharedVariables
	{
		public List<SharedVariable> Variables { set; get; }
	}

	public class SharedVariable
	{
		public string InnerType { set; get; }
		public CrmType CrmType { set; get; }
		public string Name { set; get; }
		[XmlIgnore]
		public object Variable { set; get; }
		[XmlIgnore]
		public object Property { set; get; }
	}


	/// <summary>
	/// XmlInclude registers every derived step type so that XmlSerializer can read and write them
	/// through Step references.
	/// </summary>
	[XmlInclude(typeof(StepCollection))]

	[XmlInclude(typeof(MobileCrm.UI.Workflow.Workflow))]
	[XmlInclude(typeof(Branch))]
	[XmlInclude(typeof(BranchCollection))]
	[XmlInclude(typeof(ConditionGroup))]
	[XmlInclude(typeof(ConditionStep))]
	[XmlInclude(typeof(AssignmentStep))]
	[XmlInclude(typeof(FunctionStep))]
	[XmlInclude(typeof(VariableDefinitionStep))]
	[XmlInclude(typeof(SayTextStep))]
	[XmlInclude(typeof(PositionStep))]
	[XmlInclude(typeof(ScanImageStep))]
	[XmlInclude(typeof(ExecuteJSStep))]
	[XmlInclude(typeof(CommandDefinitionStep))]
	public class Step
	{
		/// <summary>
		/// By default a step adds only itself; StepCollection overrides this so that nested
		/// collections add their children instead of themselves.
		/// </summary>
		public virtual void Decode(List<Step> steps) { steps.Add(this); }

		[XmlIgnore]
		public virtual string FullName { get { return this.GetType().Name + ":" + Description; } }

		[XmlAttribute("info")]
		public string Description { set; get; }

		public virtual object Execute(ExecutionContext context) { return null; }
	}

	public class StepCollection : Step
	{
		public StepCollection() { Steps = new List<Step>(); }
		public override void Decode(List<Step> steps)
		{
			foreach (Step s in Steps)
				s.Decode(steps);
		}

		/// <summary>
		/// Each element name maps to one step type, so the XML tag decides which class is created
		/// for each item in Steps.
		/// </summary>
		[XmlElement("command_definition", typeof(CommandDefinitionStep))]
		[XmlElement("position", typeof(PositionStep))]
		[XmlElement("scanImage", typeof(ScanImageStep))]
		[XmlElement("ExecuteJS", typeof(ExecuteJSStep))]
		[XmlElement("saytext", typeof(SayTextStep))]
		[XmlElement("group", typeof(ConditionGroup))]
		[XmlElement("condition", typeof(ConditionStep))]
		[XmlElement("if", typeof(Branch))]
		[XmlElement("branch", typeof(BranchCollection))]
		[XmlElement("definition", typeof(VariableDefinitionStep))]
		[XmlElement("assign", typeof(AssignmentStep))]
		[XmlElement("function", typeof(FunctionStep))]
		[XmlElement("steps", typeof(StepCollection))]
		[XmlElement("step", typeof(Step))]
		public List<Step> Steps { get; set; }
	}

	public class VariableDefinitionStep : FunctionStep
	{
		[XmlElement("type")]
		public CrmType Type { set; get; }

		public override object Execute(ExecutionContext context)
		{
			// Every type except Lookup is first registered as a temporary variable of the declared
			// Type. The inherited function logic then runs against it, so base.Execute must come
			// second.
			if (Type != CrmType.Lookup)
				context.AddTempVariable(SerializedVariable, new TemporaryVariable(SerializedVariable, Type));
			return base.Execute(context);
		}
	}

	public class AggregatedValue
	{
		public AggregateFunctionn AggFn;
		public object[] Values;
	}
}
