/*
 * Reads the variable first, then either tests it for data or reads argument 0 and applies the
 * operator. The helpers convert loosely: text is invariant with null as empty, numbers meet as
 * decimal, and dates go through Convert.ToDateTime. The relative-time operators measure against
 * the clock at the moment of evaluation, and both ends of each window count.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using MobileCrm.Data;

namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// Compares the step's variable with its first argument by SerializedOperator and returns the
	/// result as a boxed bool.
	/// </summary>
	public class ConditionStep : ExpressionStep
	{
		[XmlElement("op")]
		public ConditionOperator SerializedOperator { get; set; }

		public override object Execute(ExecutionContext context)
		{
			return Evaluate(context);
		}

		public bool Evaluate(ExecutionContext context)
		{
			object value = GetVariableValue(context);
			switch (SerializedOperator)
			{
				// These two operators are decided before any argument is read, so a condition
				// using them needs no argument.
				case ConditionOperator.ContainsData:
					return HasData(value);
				case ConditionOperator.DoesNotContainData:
					return !HasData(value);
			}

			// With no argument the operand is null; Equal then holds for a null or empty-string
			// variable.
			object arg = SerializedArguments.Count > 0 ? GetArgumentValue(context, 0) : null;
			switch (SerializedOperator)
			{
				case ConditionOperator.Equal: return AreEqual(value, arg);
				case ConditionOperator.NotEqual: return !AreEqual(value, arg);
				case ConditionOperator.GreaterThan: return Compare(value, arg) > 0;
				case ConditionOperator.LessThan: return Compare(value, arg) < 0;
				case ConditionOperator.GreaterEqual: return Compare(value, arg) >= 0;
				case ConditionOperator.LessEqual: return Compare(value, arg) <= 0;
				case ConditionOperator.StartsWith: return Text(value).StartsWith(Text(arg), StringComparison.OrdinalIgnoreCase);
				case ConditionOperator.DoesNotStartsWith: return !Text(value).StartsWith(Text(arg), StringComparison.OrdinalIgnoreCase);
				case ConditionOperator.EndsWith: return Text(value).EndsWith(Text(arg), StringComparison.OrdinalIgnoreCase);
				case ConditionOperator.DoesNotEndsWith: return !Text(value).EndsWith(Text(arg), StringComparison.OrdinalIgnoreCase);
				case ConditionOperator.Contains: return Text(value).IndexOf(Text(arg), StringComparison.OrdinalIgnoreCase) >= 0;
				case ConditionOperator.DoesNotContain: return Text(value).IndexOf(Text(arg), StringComparison.OrdinalIgnoreCase) < 0;
				// The argument is a ':'-separated list whose pieces stay strings. For value 2
				// (int) and argument "1:2:3", the piece "2" goes through decimal conversion in
				// AreEqual and matches.
				case ConditionOperator.In: return Text(arg).Split(':').Any(s => AreEqual(value, s));
				case ConditionOperator.NotIn: return !Text(arg).Split(':').Any(s => AreEqual(value, s));
				// Only the calendar days are compared, and a null variable never matches.
				case ConditionOperator.On: return value != null && ToDate(value).Date == ToDate(arg).Date;
				case ConditionOperator.OnOrBefore: return value != null && ToDate(value).Date <= ToDate(arg).Date;
				case ConditionOperator.OnOrAfter: return value != null && ToDate(value).Date >= ToDate(arg).Date;
				case ConditionOperator.RegexMatches: return Regex.IsMatch(Text(value), Text(arg));
				case ConditionOperator.RegexDoesNotMatch: return !Regex.IsMatch(Text(value), Text(arg));
				case ConditionOperator.TypeOf:
					var r = value as IReference;
					// References match by entity name, other values by their CLR type name, such
					// as "String" or "Int32".
					return value != null && string.Equals(r != null ? r.EntityName : value.GetType().Name, Text(arg), StringComparison.OrdinalIgnoreCase);
				case ConditionOperator.NextXHours: return InRange(value, DateTime.Now, DateTime.Now.AddHours(ToInt(arg)));
				case ConditionOperator.LastXHours: return InRange(value, DateTime.Now.AddHours(-ToInt(arg)), DateTime.Now);
				// For X = 2 on day 10, the window runs from day 10 00:00 to day 13 00:00, both
				// included.
				case ConditionOperator.NextXDays: return InRange(value, DateTime.Today, DateTime.Today.AddDays(ToInt(arg) + 1));
				// Windows looking back end at the current moment, so times later today are outside
				// them.
				case ConditionOperator.LastXDays: return InRange(value, DateTime.Today.AddDays(-ToInt(arg)), DateTime.Now);
				case ConditionOperator.NextXWeeks: return InRange(value, DateTime.Today, DateTime.Today.AddDays(7 * ToInt(arg) + 1));
				case ConditionOperator.LastXWeeks: return InRange(value, DateTime.Today.AddDays(-7 * ToInt(arg)), DateTime.Now);
				case ConditionOperator.NextXMonths: return InRange(value, DateTime.Today, DateTime.Today.AddMonths(ToInt(arg)).AddDays(1));
				case ConditionOperator.LastXMonths: return InRange(value, DateTime.Today.AddMonths(-ToInt(arg)), DateTime.Now);
				case ConditionOperator.NextXYears: return InRange(value, DateTime.Today, DateTime.Today.AddYears(ToInt(arg)).AddDays(1));
				case ConditionOperator.LastXYears: return InRange(value, DateTime.Today.AddYears(-ToInt(arg)), DateTime.Now);
				default:
					throw new NotSupportedException("Unsupported condition operator '" + SerializedOperator + "'");
			}
		}

		static bool HasData(object value)
		{
			// Only null and "" count as empty; whitespace counts as data.
			return value != null && !(value is string s && s.Length == 0);
		}

		static string Text(object value)
		{
			return value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		static int ToInt(object value)
		{
			// Convert.ToInt32 gives 0 for null, so a missing count makes NextXDays cover just
			// today.
			return Convert.ToInt32(value, CultureInfo.InvariantCulture);
		}

		static DateTime ToDate(object value)
		{
			return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
		}

		static bool InRange(object value, DateTime from, DateTime to)
		{
			if (value == null)
				return false;
			var d = ToDate(value);
			return d >= from && d <= to;
		}

		static bool IsNumber(object v)
		{
			return v is int || v is long || v is short || v is byte || v is double || v is float || v is decimal;
		}

		/// <summary>
		/// References compare by id, numbers by value and anything else by Equals or, when the
		/// types differ, by invariant text.
		/// </summary>
		static bool AreEqual(object a, object b)
		{
			// A null meets only null or "": a null variable against "" is equal, while a non-null
			// value against null is not.
			if (a == null || b == null)
				return a == null && (b == null || (b is string s && s.Length == 0));
			var ra = a as IReference;
			if (ra != null)
			{
				var rb = b as IReference;
				// With a non-reference operand, the id's text is compared with the operand's
				// invariant text, ignoring case.
				return rb != null ? ra.Id == rb.Id : string.Equals(ra.Id.ToString(), Text(b), StringComparison.OrdinalIgnoreCase);
			}
			// Both sides become decimal, so 2 (int), 2.0 (double) and "2" are all equal. A
			// non-numeric string throws FormatException.
			if (IsNumber(a) && (IsNumber(b) || b is string))
				return Convert.ToDecimal(a, CultureInfo.InvariantCulture) == Convert.ToDecimal(b, CultureInfo.InvariantCulture);
			// "1" or "true" in any case means true. Any other text means false, so "0", "no" and
			// "" match a false value.
			if (a is bool && b is string)
				return Text(b) == "1" || string.Equals(Text(b), "true", StringComparison.OrdinalIgnoreCase) ? (bool)a : !(bool)a;
			if (a.GetType() == b.GetType())
				return a.Equals(b);
			// Values of different types that reach this line are compared by invariant text, and
			// case matters.
			return string.Equals(Text(a), Text(b), StringComparison.Ordinal);
		}

		static int Compare(object a, object b)
		{
			if (a == null || b == null)
				return a == null ? (b == null ? 0 : -1) : 1;
			if (IsNumber(a) || IsNumber(b))
				return Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
			if (a is DateTime)
				return ((DateTime)a).CompareTo(ToDate(b));
			if (a is string)
				return string.Compare((string)a, Text(b), StringComparison.OrdinalIgnoreCase);
			// Here b is converted to a's type; an a that is not IComparable throws
			// InvalidCastException.
			return ((IComparable)a).CompareTo(Convert.ChangeType(b, a.GetType(), CultureInfo.InvariantCulture));
		}
	}
}
