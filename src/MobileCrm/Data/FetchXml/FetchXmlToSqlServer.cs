/*
 * Turns a FetchXml query object into one T-SQL SELECT string and appends each condition value to a
 * caller-supplied list, which the SQL refers to as @0, @1 and so on by list position. The public
 * Translate clones the fetch and may add a primary-key column and order. The private Translate
 * then fills four builders (select, join, group by, order) that WriteLinkSql shares as it walks
 * the root entity and its link entities recursively. For each entity it writes columns through
 * WriteSelectStatement, joins and filters through WriteFilterSql and WriteConditionSql, and
 * orders. The per-call variables dictionary keeps generated short aliases stable, and the
 * link-applied flags are reset before every translation.
 */
using Renvaren.Common;
using Renvaren.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;


namespace MobileCrm.Data.FetchXml
{
	/// <summary>
	/// Returns T-SQL query for a FetchXml query. Condition values are passed as numbered parameters.
	/// </summary>
	public static class FetchXmlToSqlServer
	{
		/// <summary>
		/// Maps null and "" to null and trims anything else, so " acc " becomes "acc"; a
		/// whitespace-only alias trims to an empty string, not null.
		/// </summary>
		internal static string FixAlias(string alias)
		{
			if (alias == null || alias.Length == 0) return null;
			alias = alias.Trim();
			return alias;
		}

		/// <summary>
		/// Doubles each closing bracket so the name can sit inside a [..] delimited identifier,
		/// e.g. "a]b" becomes "a]]b"; null stays null.
		/// </summary>
		private static string EscapeName(string name)
		{
			return name?.Replace("]", "]]");
		}

		private static void AppendQName(StringBuilder sb, string prefix, string attr)
		{
			if (prefix != null) sb.Append('[').Append(EscapeName(prefix)).Append("].");
			sb.Append('[');
			sb.Append(EscapeName(attr));
			sb.Append(']');
			sb.Append(' ');
		}

		/// <summary>
		/// Writes one aggregate select item with its alias: "count" becomes COUNT(*), "countcolumn"
		/// and any other unlisted value become COUNT(col) (with DISTINCT when the attribute asks
		/// for it), and max, min, avg and sum wrap the column. For example, sum of revenue under
		/// prefix "a" gives "SUM([a].[revenue] ) AS [a_revenue] ".
		/// </summary>
		private static void AppendAggregate(StringBuilder sb, string prefix, Attribute attr, CrmType type)
		{
			var agg = attr.Aggregate;
			if (agg == "count")
			{
				// aggr FetchXml counts become SQL count(*) (timestamp can be 0 byte and null, so we should not filter by it)
				sb.Append("COUNT(*) AS [");
			}
			else
			{
				string preCol, postCol = ") ";
				bool isCastRequired = false;
				switch (agg)
				{
					case "max": preCol = "MAX("; break;
					case "min": preCol = "MIN("; break;
					case "avg":
						preCol = "AVG(";
						// SQL Server's AVG over an integer column returns an integer, so integer
						// columns are cast to FLOAT first; values 1 and 2 then average to 1.5
						// instead of 1.
						if (isCastRequired = (type == CrmType.Integer))
							type = CrmType.Float;
						break;
					case "sum": preCol = "SUM("; break;
					default: // Count or CountColumn
						preCol = "COUNT(";
						if (attr.Distinct) preCol += "DISTINCT ";
						break;
				}
				sb.Append(preCol);
				if (isCastRequired) sb.Append("CAST(");
				AppendQName(sb, prefix, attr.Name);
				if (isCastRequired) sb.Append(" AS FLOAT)");
				sb.Append(postCol);
				sb.Append("AS [");
			}
			// The default alias is written back to the attribute so that the order handling in
			// WriteLinkSql can find it later; a null prefix gives "_name".
			if (attr.Alias == null) attr.Alias = prefix + "_" + attr.Name;
			sb.Append(EscapeName(attr.Alias));
			sb.Append("] ");
		}

		/// <summary>
		/// Writes the date-part expression twice, once as an aliased select item and once in the
		/// GROUP BY list, because SQL Server groups by the expression rather than by its alias.
		/// Month grouping on [o].[createdon] gives " (MONTH([o].[createdon] )) AS [o_createdon] "
		/// and GROUP BY " (MONTH([o].[createdon] ))". An unknown grouping name throws.
		/// </summary>
		private static void AppendDateGrouping(StringBuilder sqlQ, StringBuilder groupBy, string prefix, Attribute attr)
		{
			var sb = sqlQ;

			string pre = null;
			string post = "))";
			switch (attr.DateGrouping)
			{
				case "year": pre = " (YEAR("; break;
				case "quarter": pre = " (DATEPART(quarter,"; break;
				case "month": pre = " (MONTH("; break;
				case "week": pre = " (DATEPART(week,"; break;
				case "day": pre = " (DATEPART(day,"; break;
				default:
					throw new InvalidOperationException("ErrorInvalidDateGrouping: Grouping:" + attr.DateGrouping + ", Attribute:" + attr.Name);
			}

			sb.Append(pre);
			AppendQName(sb, prefix, attr.Name);
			sb.Append(post);
			sb.Append(" AS [");

			if (attr.Alias == null)
				attr.Alias = prefix + "_" + attr.Name;

			sb.Append(EscapeName(attr.Alias));
			sb.Append("] ");

			// The first group-by item opens the clause, and every later one adds a comma
			// separator.
			groupBy.Append(groupBy.Length > 0 ? ", " : " GROUP BY ");
			groupBy.Append(pre);
			AppendQName(groupBy, prefix, attr.Name);
			groupBy.Append(post);
		}

		/// <summary>
		/// Writes a plain column into the select list and, only when it is grouped, also into the
		/// GROUP BY list.
		/// </summary>
		private static void AppendColumn(StringBuilder sqlQ, StringBuilder groupBy, string prefix, string columnName, bool attrGroupBy)
		{
			AppendQName(sqlQ, prefix, columnName);
			if (attrGroupBy)
			{
				groupBy.Append(groupBy.Length > 0 ? ", " : " GROUP BY ");
				AppendQName(groupBy, prefix, columnName);
			}
		}

		/// <summary>
		/// Cuts the time to midnight while keeping the DateTime kind, then converts to UTC. A local
		/// 14:30 becomes local 00:00 of that day, expressed in UTC. Unspecified kind is treated as
		/// local by ToUniversalTime, and a UTC value is only truncated.
		/// </summary>
		internal static DateTime GetDate(object value)
		{
			var local = Convert.ToDateTime(value);
			var midnight = new DateTime(local.Year, local.Month, local.Day, 0, 0, 0, local.Kind);
			return midnight.ToUniversalTime();
		}

		private static DateTime TodayUtc()
		{
			return DateTime.Today.ToUniversalTime();
		}

		/// <summary>
		/// Rewrites the begins-with, ends-with and negated variants into like or not-like with a %
		/// wildcard, and neq into ne. Each rewrite works on a clone, so the caller's condition
		/// stays as it was. A missing value throws instead of producing a pattern of just "%".
		/// </summary>
		private static Condition ResolveUnsupportedOperators(Condition c)
		{
			// begin-with: converted into the like-operator eg. "abc" => "abc%"
			if (c.Operator == "begins-with")
			{
				var origCondition = c;
				c = c.Clone();
				c.Operator = "like";
				var strVal = c.Value;
				// When only the list form is filled, its first entry becomes the value and the
				// list is cleared. WriteConditionSql then counts no list values and emits a single
				// LIKE parameter, and any further entries are dropped.
				if (strVal == null && c.Values?.Count > 0) { strVal = c.Values[0]; c.Values = null; }
				if (strVal != null)
					c.Value = strVal + "%";
				else
					throw new Exception("Invalid condition (missing value) '" + origCondition + "'");
			}
			// not-equal converted into not-equal-to operator ('<>')
			else if (c.Operator == "neq")
			{
				c = c.Clone();
				c.Operator = "ne";
			}
			else if (c.Operator == "not-begin-with")
			{
				var origCondition = c;
				// not-begin-with: converted into the not-like operator eg. "abc" => "abc%"
				c = c.Clone();
				c.Operator = "not-like";
				var strVal = c.Value;
				if (strVal == null && c.Values?.Count > 0) { strVal = c.Values[0]; c.Values = null; }
				if (strVal != null)
					c.Value = strVal + "%";
				else
					throw new Exception("Invalid condition (missing value) '" + origCondition + "'");
			}
			// ends-with: converted into the like-operator eg. "abc" => "%abc"
			else if (c.Operator == "ends-with")
			{
				var origCondition = c;
				c = c.Clone();
				c.Operator = "like";
				var strVal = c.Value;
				if (strVal == null && c.Values?.Count > 0) { strVal = c.Values[0]; c.Values = null; }
				if (strVal != null)
					c.Value = "%" + strVal;
				else
					throw new Exception("Invalid condition (missing value) '" + origCondition + "'");
			}
			// not-ends-with: converted into the not-like operator eg. "abc" => "%abc"
			else if (c.Operator == "not-end-with")
			{
				var origCondition = c;
				c = c.Clone();
				c.Operator = "not-like";
				var strVal = c.Value;
				if (strVal == null && c.Values?.Count > 0) { strVal = c.Values[0]; c.Values = null; }
				if (strVal != null)
					c.Value = "%" + strVal;
				else
					throw new Exception("Invalid condition (missing value) '" + origCondition + "'");
			}
			return c;
		}

		/// <summary>
		/// Writes "[prefix].[attr] &lt;operator&gt;" for one condition and pushes its values onto
		/// the list. There are three paths. Operators whose values are computed here (dates, user,
		/// team and business unit) push those values themselves and clear needParam. Range
		/// operators set replacements so the SQL becomes a "&gt;= .. AND [attr] &lt; .." pair. All
		/// other operators take the condition's own values through AddConditionValues.
		/// ReplaceParameters then numbers the placeholders starting at pIndex.
		/// </summary>
		private static void WriteConditionSql(StringBuilder sb, string prefix, Entity entity, Condition c, List<object> values)
		{
			c = ResolveUnsupportedOperators(c);

			if (c.Attribute == null)
				throw new InvalidOperationException("No attribute specified for condition!");

			int valueCount = (c.Values?.Count > 0) ? c.Values.Count : 0;
			// The list length before anything is pushed is the number of this condition's first
			// parameter, e.g. 3 earlier values make the first placeholder @3.
			int pIndex = values.Count;

			// write attribute
			AppendQName(sb, prefix, c.Attribute);

			// check common operators
			var op = c.Operator;
			// Several values turn eq into IN and ne into NOT IN, so eq with values a, b and c
			// becomes "IN (@0,@1,@2)".
			if (valueCount > 1)
			{
				if (op == "eq") op = "in";
				else if (op == "ne") op = "not-in";
			}

			// valuesToAdd counts how many computed DateTime values this condition pushed, so the
			// time-zone step below adjusts only those; -1 means none was set yet.
			int valuesToAdd = -1;
			int replacements = 0;
			bool needParam = true;
			string sqlOp = string.Empty;
			switch (op)
			{
				case "eq": sqlOp = "= ?"; break;
				case "ne": sqlOp = "<> ?"; break;
				case "le": sqlOp = "<= ?"; break;
				case "lt": sqlOp = "< ?"; break;
				case "ge": sqlOp = ">= ?"; break;
				case "gt": sqlOp = "> ?"; break;
				case "like": sqlOp = "LIKE ?"; break;
				case "not-like": sqlOp = "NOT LIKE ?"; break;

				// date operators
				case "on":
					var dt = GetDate(c.Value);
					values.Add(dt);
					values.Add(dt.AddDays(1));
					replacements = 1;
					valuesToAdd = 2;
					break;

				// Comparing with "< next midnight" includes every time on the given day itself.
				case "on-or-before":
					sqlOp = "< ?";
					var nextMidnight = GetDate(c.Value).AddDays(1);
					values.Add(nextMidnight);
					valuesToAdd = 1;
					needParam = false;
					break;

				case "on-or-after":
					sqlOp = ">= ?";
					var dayStart = GetDate(c.Value);
					values.Add(dayStart);
					valuesToAdd = 1;
					needParam = false;
					break;

				// The day, week, month and year ranges each push a start and an end; valuesToAdd
				// is set to 2 after the switch.
				case "today":
					MakeLastThisNextDay(values, 0);
					replacements = 1;
					break;

				case "yesterday":
					MakeLastThisNextDay(values, -1);
					replacements = 1;
					break;

				case "tomorrow":
					MakeLastThisNextDay(values, 1);
					replacements = 1;
					break;

				case "this-week":
					MakeLastThisNextWeek(values, 0);
					replacements = 1;
					break;

				case "next-week":
					MakeLastThisNextWeek(values, 1);
					replacements = 1;
					break;

				case "last-week":
					MakeLastThisNextWeek(values, -1);
					replacements = 1;
					break;

				case "this-month":
					MakeLastThisNextMonth(values, 0);
					replacements = 1;
					break;

				case "next-month":
					MakeLastThisNextMonth(values, 1);
					replacements = 1;
					break;

				case "last-month":
					MakeLastThisNextMonth(values, -1);
					replacements = 1;
					break;

				case "this-year":
					MakeLastThisNextYear(values, 0);
					replacements = 1;
					break;

				case "next-year":
					MakeLastThisNextYear(values, 1);
					replacements = 1;
					break;

				case "last-year":
					MakeLastThisNextYear(values, -1);
					replacements = 1;
					break;

				// olderthan-conditions
				case "olderthan-x-hours":
				case "olderthan-x-weeks":
				case "olderthan-x-years":
				case "olderthan-x-days":
				case "olderthan-x-months":
					{
						sqlOp = "< ?";
						var relDt = MakeTodayRelativeDate(c.Value, op, false);
						values.Add(relDt);
						needParam = false;
						valuesToAdd = 1;
						break;
					}

				// Besides null and not-null, any operator not listed in this switch becomes IS NOT
				// NULL and takes no parameter.
				case "null": sqlOp = "IS NULL"; needParam = false; break;
				case "not-null":
				default: sqlOp = "IS NOT NULL"; needParam = false; break;

				// last-x-conditions
				case "last-x-hours":
				case "last-x-weeks":
				case "last-x-years":
				case "last-x-days":
				case "last-x-months":
					MakeDateTimeRange(values, c.Value, op);
					replacements = 2;
					break;

				// next-x-conditions
				case "next-x-hours":
				case "next-x-weeks":
				case "next-x-years":
				case "next-x-days":
				case "next-x-months":
					MakeDateTimeRange(values, c.Value, op);
					replacements = 1;
					break;

				// user conditions
				case "eq-userid":
					sqlOp = "= ?";
					values.Add(Configuration.Instance.Settings.SystemUserId);
					needParam = false;
					break;

				case "ne-userid":
					sqlOp = "<> ?";
					values.Add(Configuration.Instance.Settings.SystemUserId);
					needParam = false;
					break;

				// ToList makes a new list, so putting the user id in front does not change the
				// configured team list. An empty result writes IS NULL with no parameter.
				case "eq-userteams":
				case "eq-useroruserteams":
					{
						var teamIds = Configuration.Instance.Settings.Teams;
						if (op == "eq-useroruserteams")
						{
							teamIds = teamIds?.ToList() ?? new List<Guid>();
							teamIds.Insert(0, Configuration.Instance.Settings.SystemUserId);
						}
						if (teamIds?.Count > 0)
						{
							sqlOp = MakeInSql(false, teamIds.Count);
							foreach (var id in teamIds)
								values.Add(id);
						}
						else
						{
							sqlOp = "IS NULL";
						}
						needParam = false;
					}
					break;

				// IN always gets at least one placeholder, since a condition with only a single
				// Value has a list count of 0 and AddConditionValues still pushes that one value.
				case "in":
				case "not-in":
					sqlOp = MakeInSql(op != "in", Math.Max(1, valueCount));
					break;

				// Both placeholders take their values from the condition's list, and
				// ReplaceParameters numbers them one after the other.
				case "between":
					sqlOp = "BETWEEN ? AND ?";
					break;

				case "not-between":
					sqlOp = "NOT BETWEEN ? AND ?";
					break;

				case "eq-businessid":
					sqlOp = "= ?";
					values.Add(Configuration.Instance.Settings.BusinessUnitId);
					needParam = false;
					break;

				case "ne-businessid":
					sqlOp = "<> ?";
					values.Add(Configuration.Instance.Settings.BusinessUnitId);
					needParam = false;
					break;
			}

			// Range operators that did not set valuesToAdd pushed exactly two values.
			if (replacements > 0 && valuesToAdd < 0)
				valuesToAdd = 2;

			// For a DateTime column marked time-zone independent, the computed UTC instants are
			// turned back into local wall-clock time and relabelled as UTC, so the comparison uses
			// local clock values. With a UTC+2 offset, local midnight pushed as 22:00 UTC the day
			// before becomes 00:00 again.
			if (valuesToAdd > 0 && entity.Meta != null)
			{
				var propertyMeta = entity.Meta[c.Attribute];
				if (propertyMeta != null)
				{
					if (propertyMeta.Type == CrmType.DateTime &&
						propertyMeta.IsTimeZoneIndependent)
					{
						for (int i = values.Count - valuesToAdd; i < values.Count; ++i)
							values[i] = DateTime.SpecifyKind(((DateTime)values[i]).ToLocalTime(), DateTimeKind.Utc);
					}
				}
			}

			// The attribute was already written, so the operator text becomes ">= ? AND [p].[attr]
			// < ? " (or "<= ?" when replacements is 2), giving for example "[a].[createdon] >= @4
			// AND [a].[createdon] < @5".
			if (replacements > 0)
			{
				var sbSqlOp = new StringBuilder();
				sbSqlOp.Append(">= ? AND ");
				AppendQName(sbSqlOp, prefix, c.Attribute);
				sbSqlOp.Append((replacements == 1) ? "< ? " : "<= ?");
				sqlOp = sbSqlOp.ToString();
			}
			else if (needParam)
			{
				// Only operators that use the caller's values reach this step; computed and
				// parameterless operators have already pushed their values or need none.
				AddConditionValues(entity, c, values);
			}

			// replace parameter
			sqlOp = ReplaceParameters(sqlOp, c, values, pIndex);

			sb.Append(sqlOp);
			// Each condition is wrapped in parentheses by WriteFilterSqlRecursive, so the OR added
			// here stays local to this condition.
			if (replacements <= 0 && op != null)
			{
				// extend the condition with some work around for null values
				// (aka 'There is sometimes NULL value in the SQL DB if CRM Server returned empty fetchxml value.')
				if (op == "ne" || op == "not-in" || op == "not-like")
				{
					// <>, NOT IN and NOT LIKE operators return false if there is null value in given attribute in SQL database
					// but (a <> b) on null should return true (it is not 100% math but it is behavior of reference CRM)
					sb.Append(" OR ");
					AppendQName(sb, prefix, c.Attribute);
					sb.Append("IS NULL");
				}
				else if (op == "null" || op == "not-null")
				{
					// 'Nothing' state is represented by '-1' (not by the null value) in the SQL DB for CRM Server
					var attrMeta = entity.Meta != null ? entity.Meta[c.Attribute] : null;
					if (attrMeta?.Type == CrmType.State)
					{
						var requestIsNull = op == "null";
						sb.Append(requestIsNull ? " OR " : " AND ");
						AppendQName(sb, prefix, c.Attribute);
						sb.Append(requestIsNull ? "= '-1'" : "<> '-1'");
					}
				}
			}
		}

		/// <summary>
		/// Takes local midnight today and shifts it by x days, so x = -1 gives yesterday's range.
		/// </summary>
		internal static void MakeLastThisNextDay(List<object> values, int x)
		{
			var dt = DateTime.Today;
			MakeDateRange(values, dt, "days", x);
		}

		/// <summary>
		/// Starts from the configured week start for today and shifts it by x whole weeks.
		/// </summary>
		internal static void MakeLastThisNextWeek(List<object> values, int x)
		{
			var dt = Configuration.Instance.Settings.GetWeekStartDate(DateTime.Today);
			MakeDateRange(values, dt, "weeks", x);
		}

		/// <summary>
		/// The first of the current month is built with Unspecified kind, which ToUniversalTime
		/// treats as local; last-month runs from the first of the previous month to the first of
		/// this month.
		/// </summary>
		internal static void MakeLastThisNextMonth(List<object> values, int x)
		{
			var dt = DateTime.Now;
			dt = new DateTime(dt.Year, dt.Month, 1);
			MakeDateRange(values, dt, "months", x);
		}

		internal static void MakeLastThisNextYear(List<object> values, int x)
		{
			var dt = DateTime.Now;
			dt = new DateTime(dt.Year, 1, 1);
			MakeDateRange(values, dt, "years", x);
		}

		internal static void MakeDateRange(List<object> values, DateTime dt, string op, int x)
		{
			if (x != 0)
				dt = AddDateSpan(dt, op, x);

			values.Add(dt.ToUniversalTime());
			var end = AddDateSpan(dt, op, 1);
			values.Add(end.ToUniversalTime());
		}

		/// <summary>
		/// Pushes values in ascending order to match "&gt;=" then "&lt;=" or "&lt;". For
		/// last-x-days with 3 that is [local midnight three days ago in UTC, now]; for next-x-days
		/// it is [now, end of the third day ahead].
		/// </summary>
		internal static void MakeDateTimeRange(List<object> values, object value, string op)
		{
			bool next = op.StartsWith("next", StringComparison.Ordinal);

			var nowUtc = DateTime.UtcNow;
			var todayUtc = MakeTodayRelativeDate(value, op, next);

			if (next)
				values.Add(nowUtc);

			values.Add(todayUtc);

			if (!next)
				values.Add(nowUtc);
		}

		/// <summary>
		/// Parses the count with the invariant culture and negates it for past ranges. Only a
		/// FormatException is rewrapped with the condition name; other conversion errors pass
		/// through unchanged.
		/// </summary>
		internal static DateTime MakeTodayRelativeDate(object value, string op, bool next)
		{
			int offset;
			try
			{
				offset = Convert.ToInt32(value, CultureInfo.InvariantCulture);
			}
			catch (FormatException fe)
			{
				throw new FormatException("Illegal int value '" + value + "' used in Fetch " + op + " condition (" + fe.Message + ")");
			}
			if (!next)
				offset = -offset;

			DateTime dt; // utc will be returned
			// Hour ranges start from the UTC clock cut to the whole hour, and next adds one extra
			// hour. At 10:20, last-2-hours gives 08:00 and next-2-hours gives 13:00.
			if (op.EndsWith("hours", StringComparison.Ordinal))
			{
				var utc = DateTime.UtcNow;
				dt = ToHours(utc.AddHours(next ? offset + 1 : offset));
			}
			else
			{
				// Other units start from local midnight; next adds one more day, so next-3-days
				// ends at midnight after the third day ahead.
				DateTime date = DateTime.Today;
				date = AddDateSpan(date, op, offset);

				if (next)
					date = date.AddDays(1);

				dt = date.ToUniversalTime();
			}
			return dt;
		}

		/// <summary>
		/// Matches on the suffix of either a unit name or a full operator name, and falls back to
		/// years for anything not ending in days, weeks or months.
		/// </summary>
		static DateTime AddDateSpan(DateTime date, string op, int x)
		{
			if (op.EndsWith("days", StringComparison.Ordinal))
				date = date.AddDays(x);
			else if (op.EndsWith("weeks", StringComparison.Ordinal))
				date = date.AddDays(x * 7);
			else if (op.EndsWith("months", StringComparison.Ordinal))
				date = date.AddMonths(x);
			else
				date = date.AddYears(x);
			return date;
		}

		private static void MakeInTeamsSql(StringBuilder sb, List<Guid> ids)
		{
			sb.Append("IN (");
			int n = 0;
			foreach (var id in ids)
			{
				if (n++ > 0) sb.Append(',');
				sb.Append("X'");
				DataConvert.SerializeGuid(sb, id);
				sb.Append('\'');
			}
			sb.Append(')');
		}

		/// <summary>
		/// Builds a positional IN list, e.g. notIn with count 3 gives "NOT IN (?,?,?)".
		/// </summary>
		private static string MakeInSql(bool notIn, int count)
		{
			var sb = new StringBuilder();
			if (notIn) sb.Append("NOT ");
			sb.Append("IN (");
			for (int i = 0; i < count; i++)
			{
				if (i > 0) sb.Append(',');
				sb.Append('?');
			}
			sb.Append(')');
			return sb.ToString();
		}

		/// <summary>
		/// Indexes entity.Meta directly, so the entity must carry metadata. List values are pushed
		/// one by one in order; otherwise the single Value is pushed, even when it is null.
		/// </summary>
		private static void AddConditionValues(Entity entity, Condition c, List<object> values)
		{
			var propMeta = entity.Meta[c.Attribute];
			if (c.Values?.Count > 0)
			{
				foreach (var value in c.Values)
					values.Add(ConvertValue(propMeta, value));
			}
			else
			{
				values.Add(ConvertValue(propMeta, c.Value));
			}
		}

		/// <summary>
		/// Converts string values to the column's CLR type so the parameter is typed. Missing
		/// metadata and ComplexType leave the value untouched, and a failed conversion keeps the
		/// string. Non-string DateTime values become UTC, and Owner references become their Id.
		/// </summary>
		internal static object ConvertValue(MetaProperty propMeta, object value)
		{
			if (propMeta != null)
			{
				var type = propMeta.Type;
				if (type == CrmType.ComplexType) return value; // skip

				var strVal = value as string; // string requires conversion
				if (strVal != null)
				{
					try
					{
						if (propMeta.IsReference || type == CrmType.PartyList || type == CrmType.UniqueIdentifier)
							value = new Guid(strVal);
						else if (type == CrmType.DateTime)
							value = DateTime.Parse(strVal, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
						else if (type == CrmType.Boolean)
							value = true.Equals(value) || 1.Equals(value) || "1".Equals(value) || "true".Equals(value) || "True".Equals(value);
						else if (type == CrmType.RowVersion)
							{ var b = BitConverter.GetBytes(long.Parse(strVal, CultureInfo.InvariantCulture)); Array.Reverse(b); value = b; } // rowversion: 8 bytes, big-endian
						else
							value = Convert.ChangeType(value, propMeta.NativeType, CultureInfo.InvariantCulture);
					}
					catch
					{
						// leave value as string and let the SQL engine try conversion
					}
				}
				else if (type == CrmType.DateTime)
				{
					try
					{
						if (value != null)
							value = ((DateTime)value).ToUniversalTime();
					}
					catch
					{
						// leave value as is
					}
				}
				else if (type == CrmType.Owner && value is IReference)
				{
					value = ((IReference)value).Id;
				}
			}
			return value;
		}

		private static string ReplaceParameters(string sqlOp, Condition c, List<object> values, int pIndex)
		{
			if ((c.Values?.Count > 0) || ((values.Count - pIndex) > 1))
			{
				int valueHolder;
				while ((valueHolder = sqlOp.IndexOf('?')) >= 0)
				{
					string work = sqlOp.Remove(valueHolder, 1);
					sqlOp = work.Insert(valueHolder, "@" + (pIndex++));
				}
			}
			else
			{
				sqlOp = sqlOp.Replace("?", "@" + pIndex);
			}

			return sqlOp;
		}

		private static object TryConvertTypeCode(object value)
		{
			try
			{
				var typeCode = (int)Convert.ChangeType(value, typeof(int), CultureInfo.InvariantCulture);
				var meta = Metadata.Entities.Values.FirstOrDefault(e => e.ObjectTypeCode == typeCode);
				if (meta != null)
					value = meta.Name;
			}
			catch
			{
			}
			return value;
		}

		/// <summary>
		/// Drops minutes, seconds and smaller units and keeps the kind, so 10:47:12 becomes
		/// 10:00:00.
		/// </summary>
		private static DateTime ToHours(DateTime u)
		{
			return new DateTime(u.Year, u.Month, u.Day, u.Hour, 0, 0, u.Kind);
		}

		private static Condition FixStateCondition(Entity entity, Condition c)
		{
			return c;
		}

		/// <summary>
		/// Builds "prefix_to_name". Past 128 characters, the SQL Server identifier limit, the
		/// prefix is replaced by a short "xl{n}" that is stored in variables under the prefix, with
		/// the counter kept under "#number#". The same long prefix therefore maps to the same short
		/// one for the whole translation.
		/// </summary>
		private static string GetLinkAlias(Dictionary<string, object> variables, string prefix, string to, string name)
		{
			var alias = prefix + '_' + to + '_' + name;
			if (alias.Length > 128)
			{
				object xl;
				if (!variables.TryGetValue(prefix, out xl) || xl == null)
				{
					int cnt = 0;
					if (variables.ContainsKey("#number#") && variables["#number#"] is int)
						cnt = (int)variables["#number#"];

					xl = string.Format("xl{0}", cnt);
					variables[prefix] = xl;
					variables["#number#"] = cnt + 1;
				}
				return GetLinkAlias(variables, (string)xl, to, name);
			}
			return alias;
		}

		/// <summary>
		/// Returns the entity or link that a condition's entity name points to, together with the
		/// SQL alias it is joined under. The root matches by name and uses its name as alias.
		/// Direct links match by name or alias before the search goes depth-first into each link,
		/// so the first match wins. Generated aliases take the form used for joins: explicit alias,
		/// otherwise prefix, link-to attribute and entity name.
		/// </summary>
		private static Entity FindLinkByAliasRecursive(Dictionary<string, object> variables, string prefix, Entity entity, string nameOrAlias, out string alias)
		{
			if (entity.Name == nameOrAlias)
			{
				alias = entity.Name;
				return entity;
			}

			var links = entity.Links;
			if (links != null)
			{
				// find link-entity using name or alias
				foreach (var le in links)
				{
					if (le.Name == nameOrAlias || le.Alias == nameOrAlias)
					{
						alias = le.Alias ?? GetLinkAlias(variables, prefix, le.To, le.Name);
						return le;
					}
				}

				// search trough linked entities
				foreach (var le in links)
				{
					var result = FindLinkByAliasRecursive(variables, alias = le.Alias ?? GetLinkAlias(variables, prefix, le.To, le.Name), le, nameOrAlias, out alias);
					if (result != null)
						return result;
				}
			}

			alias = null;
			return null;
		}

		private static void WriteFilterSqlRecursive(Dictionary<string, object> variables, StringBuilder sb, string prefix, Entity entity, Filter f, List<object> values)
		{
			int total = 0;

			if (f.Operator != "and" && f.Operator != "or")
				throw new InvalidOperationException("ErrorInvalidFilterOperator: " + f.Operator + ", Entity:" + entity.Name);

			if (f.Conditions?.Count > 0)
			{
				foreach (var c in f.Conditions)
				{
					if (c.Attribute == null)
						throw new ArgumentNullException("NullAttribute in Filter conditions. Entity:" + entity.Name);

					// we can skip 'nop' conditions
					if (!c.IsNop)
					{
						// find the proper property
						var newPrefix = prefix;
						var e = entity;
						if (!string.IsNullOrEmpty(c.EntityName))
						{
							string alias;
							e = FindLinkByAliasRecursive(variables, prefix, entity, c.EntityName, out alias);
							if (e == null)
								throw new InvalidOperationException("Link not found for condition:" + c.EntityName + "." + c.Attribute);
							if (string.IsNullOrEmpty(alias))
								throw new InvalidOperationException("Link alias is NULL:" + c.EntityName + "." + c.Attribute);
							// Conditions on a linked entity use that link's join alias as their
							// column prefix.
							newPrefix = alias;
						}

						// start statement
						sb.Append(total++ > 0 ? f.Operator : " (");
						sb.Append(" (");

						// check supported operators
						var op = c.Operator;

						// support metaname LIKE/NOT LIKE
						if (op == "like" || op == "not-like" || op == "not-null-like")
						{
							var fullAttrSb = new StringBuilder();
							int ncb = fullAttrSb.Length;
							if (TryWriteReferenceLabel(variables, fullAttrSb, newPrefix, e, c.Attribute))
							{
								int paramsIndexBak = values.Count;
								int nqa  = fullAttrSb.Length;

								fullAttrSb.Append(' ');
								var needsLike = op == "like";
								fullAttrSb.Append(needsLike ? "LIKE ?" : "NOT LIKE ?");

								// we need to add null values for <>, NOT IN and NOT LIKE operators
								if (!needsLike)
								{
									// Copies the label expression text between ncb and nqa to form
									// "OR <expr> IS NULL", the same null extension
									// WriteConditionSql adds for negated operators.
									fullAttrSb.Append(" OR ");
									while (ncb < nqa)
										fullAttrSb.Append(fullAttrSb[ncb++]);
									fullAttrSb.Append(" IS NULL");
								}
								fullAttrSb.Append(") ");

								// The raw value is pushed without type conversion; continue skips
								// the ") " below because this builder already ends with one.
								values.Add(c.Value);
								sb.Append(ReplaceParameters(fullAttrSb.ToString(), c, values, paramsIndexBak));

								continue;
							}
						}

						// full attr name is made inside
						var modCond = FixStateCondition(e, c);
						WriteConditionSql(sb, newPrefix, e, modCond, values);

						// end statement
						sb.Append(") ");
					}
				}

				// end current filter only if had conditions
				if (total > 0) sb.Append(')');
			}

			// check filters
			if (f.Filters?.Count() > 0)
			{
				foreach (var f2 in f.Filters)
				{
					// bak restores the builder when the child adds nothing, removing the operator
					// and "(" written before it.
					int bak = sb.Length;
					if (total > 0) sb.Append(' ').Append(f.Operator).Append(' ');
					sb.Append('(');
					int bak2 = sb.Length;
					WriteFilterSqlRecursive(variables, sb, prefix, entity, f2, values);
					if (bak2 < sb.Length)
					{
						total++;
						sb.Append(')');
					}
					else
					{
						sb.Length = bak;
					}
				}
			}
		}

		/// <summary>
		/// Wraps the recursive output in one more pair of parentheses, and returns null for an
		/// empty filter or when nothing was written, so callers can skip WHERE or AND.
		/// </summary>
		private static string WriteFilterSql(Dictionary<string, object> variables, string prefix, Entity entity, Filter f, List<object> values)
		{
			if (!f.IsEmpty)
			{
				var sb = new StringBuilder();
				WriteFilterSqlRecursive(variables, sb, prefix, entity, f, values);
				if (sb.Length > 0)
				{
					sb.Append(')');
					sb.Insert(0, " (");
					return sb.ToString();
				}
			}
			return null;
		}

		/// <summary>
		/// Writes one entity into the shared builders in p. The root becomes "FROM [name]" with its
		/// filter added as WHERE at the very end. A link becomes "JOIN [name] AS [alias] ON (parent
		/// column = [alias].[from] AND filter)". Child links are handled by recursion.
		/// needsDistinct is set when a link joins on the parent's primary key.
		/// </summary>
		private static void WriteLinkSql(Dictionary<string, object> variables, FetchToSqlParams p, string sqlPrefix, Entity entity, List<object> values, StringBuilder linkTo, ref bool needsDistinct, Dataverse dataverse)
		{
			var sbSelect = p.Select;
			var sbGroupBy = p.GroupBy;
			var sqlOrder = p.Order;
			var joinSql = p.Join;

			// filter
			string filter = null;
			List<object> filterValues = null;

			var EntityName = entity.Name;

			string alias = entity.Name;

			MetaEntity meta = entity.Meta;

			LinkEntity le = entity as LinkEntity;
			if (le != null)
			{
				var linkMeta = le.Meta;
				var linkedAttr = linkMeta[le.From];
				if (linkedAttr == null) throw new InvalidOperationException("ErrorAttributeNotFound LinkEntity:" + linkMeta.Name + ", LinkFrom:" + le.From);
				alias = FixAlias(le.Alias);
				// With no explicit alias, the generated alias is built from the parent's SQL
				// alias, the link-to attribute and this entity's name, the same form
				// FindLinkByAliasRecursive and WriteReferenceLabel produce.
				if (alias == null) alias = GetLinkAlias(variables, sqlPrefix, le.To, EntityName);
			}

			// select
			WriteSelectStatement(variables, sbSelect, sbGroupBy, alias, entity, p.NoLookups, false, dataverse);

			if (le != null)
			{
				// link type
				var linkType = le.LinkType;
				// Only outer becomes LEFT OUTER; inner, in, exists and empty all write a plain
				// JOIN, which SQL Server treats as INNER JOIN, and any other type throws.
				if (linkType == "outer")
					linkType = "LEFT OUTER";
				else if (linkType == "inner" || linkType == "in" || linkType == "exists" || string.IsNullOrEmpty(linkType))
					linkType = "";
				else
					throw new InvalidOperationException("ErrorInvalidLinkType Entity:" + le.Name + ", LinkType:" + le.LinkType);

				if (linkTo == null || linkTo.Length == 0)
				{
					if (linkTo == null) linkTo = new StringBuilder();
					linkTo.Append("[").Append(p.GetLinkAttribute(sqlPrefix, le.To)).Append("]");
				}

				// The filter is written before child links are processed, so outer links it adds
				// for label LIKE are still joined below.
				var filterSql = WriteFilterSql(variables, alias, entity, entity.Filter, values);
				// When any child link is inner, all of this link's children are written inside
				// parentheses before its ON clause. For example, "JOIN ([contact] AS [c] JOIN
				// [account] AS [a] ON (..)) ON (..)" binds the children's joins to this link
				// first.
				var withInner = le.Links?.Any(l => l.LinkType == "inner") == true;

				joinSql.Append(" ").Append(linkType).Append(" JOIN ");
				if (withInner) joinSql.Append('(');
				joinSql.Append('[').Append(EntityName).Append("] AS [").Append(EscapeName(alias)).Append(']');

				if (withInner)
				{
					// process inner joins
					foreach (var link2 in entity.Links)
					{
						var attrLinkTo = meta[link2.To];
						if (attrLinkTo == null) throw new InvalidOperationException("ErrorAttributeNotFound LinkEntity:" + meta.Name + ", LinkTo:" + link2.To);
						WriteLinkSql(variables, p, alias, link2, values, null, ref needsDistinct, dataverse);
					}

					joinSql.Append(')');
				}

				joinSql.Append(" ON (").Append(linkTo.ToString()).Append(" = [").Append(EscapeName(alias)).Append("].[").Append(le.From).Append(']');
				if (filterSql != null) joinSql.Append(" AND ").Append(filterSql);
				joinSql.Append(')');

				// Marks the link as written so a parent's links loop skips it; children written
				// inside the parentheses are marked by their own call.
				LinkEntityEx.IsLinkApplied(le, true);
			}
			else
			{
				joinSql.Append(" FROM [").Append(EntityName).Append("]");

				// filters are appended to SELECT statement with joins
				filterValues = new List<object>();
				// The root filter's parameters are pushed now, before those of the joins below,
				// even though WHERE comes after the joins in the text; the @n names keep each
				// parameter tied to its value whatever the order.
				filter = WriteFilterSql(variables, alias, entity, entity.Filter, values);
			}

			// orders
			if (entity.Orders?.Any() == true)
			{
				foreach (var order in entity.Orders)
				{
					// check if alias is in attributes
					Attribute actFetchAttr = null;
					var orderAlias = FixAlias(order.Alias);
					if (orderAlias == null && entity.Attributes?.Count > 0)
					{
						// With no explicit order alias, this looks for an attribute whose alias
						// equals the order attribute, or a grouped, aggregated or date-grouped
						// attribute with an alias and the same name. Ordering by sum of revenue
						// aliased total_rev then writes "[total_rev]".
						actFetchAttr = entity.Attributes.FirstOrDefault(a => a.Alias == (orderAlias ?? order.Attribute) || (a.GroupBy || !string.IsNullOrEmpty(a.Aggregate) || (!string.IsNullOrEmpty(a.DateGrouping))) && a.Alias != null && a.Name == order.Attribute);
						if (orderAlias == null && actFetchAttr != null)
							orderAlias = actFetchAttr.Alias;
					}

					sqlOrder.Append(sqlOrder.Length > 0 ? ", " : " ORDER BY ");
					if (orderAlias != null)
					{
						AppendQName(sqlOrder, null, orderAlias);
					}
					else
					{
						// versionnumber is accepted without metadata because it is selected
						// separately in Translate.
						if (string.IsNullOrEmpty(order.Attribute) || (meta[order.Attribute] == null && order.Attribute != "versionnumber"))
							throw new InvalidOperationException("ErrorOrderAttributeNotFound: Entity:" + meta.Name + " Attr:" + order.Attribute);
						AppendQName(sqlOrder, alias, order.Attribute);
					}
					if (order.IsDescending)
						sqlOrder.Append(" DESC");
				}
			}

			// links
			if (entity.Links != null)
			{
				// find whether 'ID column' is selected or not
				string pk = entity.Meta.PrimaryKeyName;

				// write other links
				foreach (var l in entity.Links)
				{
					if (LinkEntityEx.IsLinkApplied(l))
						continue;

					// A link that joins on this entity's primary key can repeat parent rows, hence
					// the flag.
					if (l.To == pk)
						needsDistinct = true;
					var attrLinkTo = meta[l.To];
					if (attrLinkTo == null) throw new InvalidOperationException("ErrorAttributeNotFound LinkEntity:" + meta.Name + ", LinkTo:" + l.To);
					WriteLinkSql(variables, p, alias, l, values, null, ref needsDistinct, dataverse);
				}
			}

			// if we have filter, we need to append it at the end (prefix is joined alias if exists)
			if (filter != null)
			{
				values.AddRange(filterValues);

				joinSql.Append(" WHERE ").Append(filter);
			}
		}

		/// <summary>
		/// Appends comma-separated select items for each listed attribute; versionnumber and
		/// Virtual columns are skipped, and unknown names throw. An aggregate item takes nothing
		/// more. Reference columns also add a lookup label column unless labels are turned off for
		/// the query or the attribute, plus a type column when the relationship map gives one that
		/// is neither a target nor already selected.
		/// </summary>
		private static bool WriteSelectStatement(
			Dictionary<string, object> variables,
			StringBuilder sqlQ, StringBuilder groupBy,
			string alias,
			Entity entity,
			bool noLookupLabels, bool late, Dataverse dataverse)
		{
			var meta = entity.Meta;
			// Iterates a copy, so attributes added to the entity during this pass are not visited.
			List<Attribute> attrs = (entity.Attributes != null && entity.Attributes.Count > 0) ? new List<Attribute>() : null;
			
			if (attrs != null)
			{
				foreach (var attr in entity.Attributes)
					attrs.Add(attr);
				foreach (var attr in attrs)
				{
					var attrName = attr.Name;
					if (attrName != "versionnumber")
					{
						if (string.IsNullOrEmpty(attrName) || meta[attrName] == null)
							throw new InvalidOperationException("ErrorAttributeNotFound: " + entity.Name + "." + attrName);
						CrmType crmType = CrmType.Raw;
						var prop = attr.GetMetaProperty(entity);
						if (prop != null)
							crmType = prop.Type;

						if (crmType != CrmType.Virtual)
						{
							if (sqlQ.Length > 0) sqlQ.Append(',');

							// The trimmed alias is stored back on the attribute for later order
							// matching.
							var attrAlias = attr.Alias = FixAlias(attr.Alias);

							if (!string.IsNullOrEmpty(attr.Aggregate))
							{
								// Aggregate add_aggregate
								AppendAggregate(sqlQ, alias, attr, crmType);
								continue;
							}

							if (attr.GroupBy && attr.DateGrouping != null)
							{
								// Date Grouping
								AppendDateGrouping(sqlQ, groupBy, alias, attr);
								// Marking a date-grouped item as ComplexType keeps the
								// reference-column step below from running.
								crmType = CrmType.ComplexType;
							}
							else
							{
								// simple column
								string columnName = attrName;
								var groupByThis = attr.GroupBy;

								AppendColumn(sqlQ, groupBy, alias, columnName, groupByThis); 

								if (attrAlias != null)
									sqlQ.Append(" AS [").Append(EscapeName(attrAlias)).Append("] ");
							}
	
							if (MetaProperty.IsReferenceType(crmType))
							{
								// add lookup text field
								if (!(noLookupLabels || attr.LazyLookup))
								{
									// prop is non-null here, because crmType stays Raw, which is
									// not a reference type, when no metadata property was found.
									var texCol = Dataverse.GetLabelLookupName(prop.Name);
									if (texCol != null)
									{
										sqlQ.Append(',');
										AppendColumn(sqlQ, groupBy, alias, texCol, false);
									}
								}

								// Add reference type (entity code) attribute (it is useful for F&O)
								var referenceTypeColumn = dataverse.m_relationshipMap.GetLookupTargetOrTypeColumn(prop, out bool isTarget);
								if (!isTarget && !string.IsNullOrEmpty(referenceTypeColumn) && !attrs.Exists(a => a.Name == referenceTypeColumn))
								{
									sqlQ.Append(',');
									AppendColumn(sqlQ, groupBy, alias, referenceTypeColumn, false);
								}
							}
						}	
					}
				}
			}
			
			return false;
		}

		/// <summary>
		/// Looks the attribute up by name or by virtual lookup name. It writes the label expression
		/// and returns true only for reference properties, and writes nothing otherwise.
		/// </summary>
		private static bool TryWriteReferenceLabel(Dictionary<string, object> variables, StringBuilder sb, string alias, Entity entity, string attrName )
		{
			var prop = entity.Meta[attrName] ?? entity.Meta.FindLookupFromVirtualName(attrName, false);
			if (prop?.IsReference == true)
			{
				WriteReferenceLabel(variables, sb, null, alias, entity, prop.Name, prop.Targets);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Adds an outer link per target from this entity on the attribute to the target's primary
		/// key and writes that link's primary name field. Two or more targets are wrapped in
		/// COALESCE so the first non-null label is used, e.g.
		/// "COALESCE([p_customerid_account].[..],[p_customerid_contact].[..])". No targets write
		/// NULL.
		/// </summary>
		private static List<LinkEntity> WriteReferenceLabel(Dictionary<string, object> variables, StringBuilder selQ, StringBuilder groupBy, string alias, Entity entity, string attrName, string[] targets)
		{
			var addedLinks = new List<LinkEntity>();

			if (targets?.Length > 0)
			{
				// outer join all labels
				bool early = targets.Length > 1;
				if (early)
					selQ.Append(@"COALESCE(");

				foreach (var target in targets)
				{
					var meta1 = Metadata.Entities[target];
					var link = entity.AddLink(target, meta1.PrimaryKeyName, attrName, "outer");
					addedLinks.Add(link);

					selQ.Append('[');
					// The generated alias has the form WriteLinkSql derives for this link, so the
					// column reference matches the join written later.
					string a = link.Alias ?? GetLinkAlias(variables, alias, attrName, target);
					selQ.Append(EscapeName(a));
					selQ.Append("].[").Append(meta1.PrimaryFieldName).Append("],");

					if (groupBy != null)
					{
						groupBy.Append(groupBy.Length > 0 ? ", " : " GROUP BY ");
						AppendQName(groupBy, a, meta1.PrimaryFieldName);
					}
				}
				selQ.Length--; // remove trailing comma
				if (early)
					selQ.Append(")");
			}
			else
			{
				selQ.Append("NULL");
			}

			return addedLinks;
		}

		/// <summary>
		/// Clears the applied flag on every link in the tree, so joins left marked by an earlier
		/// translation of the same objects are written again.
		/// </summary>
		private static void ResetLinks(Entity entity)
		{
			var link = entity as LinkEntity;
			if (link != null) LinkEntityEx.IsLinkApplied(link, false);
			if (entity.Links?.Count > 0)
			{
				foreach (var l in entity.Links)
				{
					ResetLinks(l);
				}
			}
		}

		private static StringBuilder Translate(Fetch fetch, int top, List<object> values, Order orderById, bool noLookupLabels, Dataverse dataverse)
		{
			var fetchSub = new FetchToSqlParams();
			fetchSub.Select = new StringBuilder();
			fetchSub.Join = new StringBuilder();
			fetchSub.Order = new StringBuilder();
			fetchSub.GroupBy = new StringBuilder();

			var entity = fetch.Entity;
			bool needsDistinct = fetch.IsDistinct;
			var variables = new Dictionary<string, object>();

			// reset link-applied flags
			ResetLinks(entity);

			fetchSub.NoLock = fetch.NoLock == "true";
			fetchSub.NoLookups = noLookupLabels;

			// A null prefix makes the root's alias its entity name, which EnsureOrderById relies
			// on when it writes [entity].[attr].
			WriteLinkSql(variables, fetchSub, null, entity, values, null, ref needsDistinct, dataverse);

			if (orderById != null)
			{
				EnsureOrderById(fetchSub.Order, entity, orderById);
			}

			var meta = entity.Meta;
			var sb = fetchSub.Select;

			// For a grouped query whose first attribute is a count on the primary key, DISTINCT is
			// inserted before the first "[entity].[pk]" found in the select text.
			if (needsDistinct)
			{
				// make DISTINCT count(*) (optimization for CollectEntireEntityCollection)
				if (entity.Attributes.Exists(a => a.GroupBy) && entity.Attributes.Count > 0 && StringEx.Compare(entity.Attributes[0].Name, meta.PrimaryKeyName) && StringEx.Compare(entity.Attributes[0].Aggregate, "count"))
				{
					// if count() is not inside a function (such as IsNull), make '[c].[id] count' to 'DISTINCT [c].[id]'
					string primAttrName = string.Format("[{0}].[{1}]", entity.Name, meta.PrimaryKeyName);
					var idx = sb.ToString().IndexOf(primAttrName);
					if (idx >= 0)
					{
						sb.Insert(idx, "DISTINCT ");
						needsDistinct = false; // we do not need the second distinct anymore
					}
				}
			}

			// DISTINCT
			needsDistinct = fetch.IsDistinct;
			string select = needsDistinct ? "SELECT DISTINCT " : "SELECT ";
			if (top > 0)
			{
				select += "TOP " + top.ToString();
			}
			
			if (meta.HasVersionNumber)
				select += String.Format(" convert(BIGINT, [{0}].[versionnumber]) as versionnumber, ", entity);

			// Insert select
			sb.Insert(0, select);
			// From
			sb.Append(' ');
			sb.Append(fetchSub.Join);
			// [optional] Group by
			sb.Append(fetchSub.GroupBy);
			// [optional] Order by
			sb.Append(fetchSub.Order);

			return sb;
		}

		/// <summary>
		/// Translates simple fetch with to SQL. Simple fetch query has no filter and has predefined orders and attributes
		/// </summary>
		public static string TranslateSimpleFetch(Fetch fetch, List<object> values, int count, bool noLookupLabels, Dataverse dataverse)
		{
			var entity = fetch.Entity;
			var attrs = entity.Attributes;
			var orders = entity.Orders;
			var primary = entity.Meta.PrimaryKeyName;

			// Passes count as TOP and adds no primary-key order. Unlike the other public overload
			// it works on the caller's fetch without cloning, so alias trimming and link flags are
			// written onto it.
			var sb = Translate(fetch, count, values, null, noLookupLabels, dataverse);
			return sb.ToString();
		}

		/// <summary>
		/// Translates given FetchXml query into ready to use SQL query.
		/// </summary>
		public static string Translate(Fetch fetch, List<object> values, bool noLookupLabels, Dataverse dataverse)
		{
			// The clone takes the added key column, order attributes, trimmed aliases and label
			// links; Attributes must be non-null because those steps add to it.
			fetch = fetch.Clone();
			if (fetch.Entity.Attributes == null)
				fetch.Entity.Attributes = new List<Attribute>();

			// The returned order is not stored on the entity; it is written after any explicit
			// orders, so rows with equal sort keys still come out in primary-key order.
			Order addedOrder = AllowEnsurePrimaryId(fetch) ? EnsurePrimaryId(fetch) : null;
			if (fetch.IsDistinct) EnsureOrderByAttributes(fetch.Entity, true);
			var sb = Translate(fetch, 0, values, addedOrder, noLookupLabels, dataverse);

			// Count and Page are parsed with int.Parse, so non-numeric text throws. Page is
			// 1-based and a missing page starts at row 0; count 50 with page 3 gives "OFFSET 100
			// ROWS FETCH NEXT 51 ROWS ONLY", one row more than the count.
			int iCount = string.IsNullOrEmpty(fetch.Count) ? 0 : int.Parse(fetch.Count);
			if (iCount > 0)
			{
				var iPage = string.IsNullOrEmpty(fetch.Page) ? -1 : int.Parse(fetch.Page);
				if (iPage > 0)
				{
					iPage--;
				}
				int IntStart = (iCount > 0 && iPage >= 0) ? iPage * iCount : 0;

				string limitSql = "OFFSET " + IntStart.ToString() + " ROWS FETCH NEXT " + (iCount+1).ToString() + " ROWS ONLY";
				
				sb.AppendLine().Append(limitSql);
			}

			return sb.ToString();
		}

		internal static bool AllowEnsurePrimaryId(Fetch fetch)
		{
			// Adding a key column to an aggregate query would change its grouping.
			if (fetch.IsAggregate)
				return false;

			var pk = fetch.Entity.Meta.PrimaryKeyName;
			// In a DISTINCT query a unique key column would make every row distinct, so it is
			// added only when the key is already selected or ordered.
			if (fetch.IsDistinct && !fetch.Entity.Attributes.Any(a => StringEx.Compare(a.Name, pk)))
			{
				if (fetch.Entity.Orders == null || !fetch.Entity.Orders.Any(a => StringEx.Compare(a.Attribute, pk)))
					return false;
			}

			return AllowEnsurePrimaryId(fetch.Entity);
		}

		private static bool AllowEnsurePrimaryId(Entity entity)
		{
			// recursive condition
			if (entity.Attributes == null || (!entity.Attributes.Exists(a => a.GroupBy) && !entity.Attributes.Exists(a => a.Aggregate != null)))
				return entity.Links?.All(AllowEnsurePrimaryId) != false;

			return false;
		}

		// add 'ID column' if not selected
		private static Order EnsurePrimaryId(Fetch fetch)
		{
			var meta = fetch.Entity.Meta;
			string primaryKeyName = meta.PrimaryKeyName;
			// When the key attribute already exists as an aggregate, no key order is added.
			if (fetch.Entity.AddAttribute(primaryKeyName, false).Aggregate != null)
				return null;

			// An ascending key order is returned only when no order on the key exists, compared
			// without regard to case.
			if ((fetch.Entity.Orders?.FindIndex(o => StringEx.Compare(primaryKeyName, o.Attribute)) ?? -1) < 0)
				return new Order { Attribute = primaryKeyName, IsDescending = false };

			return null;
		}

		/// <summary>
		/// Appends to any existing ORDER BY, using the alias alone when one is given, since ORDER
		/// BY accepts select aliases.
		/// </summary>
		private static void EnsureOrderById(StringBuilder order, Entity entity, Order orderById)
		{
			order.Append(order.Length > 0 ? ", " : " ORDER BY ");

			// Order statement acceps alias
			if (orderById.Alias != null)
			{
				order.Append("[").Append(EscapeName(orderById.Alias)).Append("]");
			}
			else
			{
				AppendQName(order, entity.Name, orderById.Attribute);
			}

			if (orderById.IsDescending)
				order.Append(" DESC");
		}

		/// <summary>
		/// Tries to find below mentioned error:
		///  "ORDER BY items must appear in the select list if SELECT DISTINCT is specified."
		/// </summary>
		private static void EnsureOrderByAttributes(Entity entity, bool isDistinct)
		{
			// Adds any ordered attribute that is not selected as a plain attribute, and does the
			// same for every link entity recursively. An order naming an alias is skipped because
			// metadata has no attribute of that name. An order such as "parentid/name" counts as
			// selected when "parentid" is selected, matched without regard to case.
			var meta = entity.Meta;

			// not exists in attributes
			if (entity.Orders != null)
			{
				foreach (var order in entity.Orders)
				{
					// ignore alias-order
					var orderAttr = meta[order.Attribute] != null ? order.Attribute : null;
					if (orderAttr != null && !entity.Attributes.Any(x =>
						{
							var xAttr =  meta[x.Name] != null ? x.Name : null;
							return xAttr != null && (StringEx.Compare(xAttr, orderAttr) || orderAttr.StartsWith(xAttr + "/", StringComparison.OrdinalIgnoreCase));
						}))
					{
						Attribute attr = new Attribute { Name = order.Attribute };
						entity.Attributes.Add(attr);
					}
				}
			}

			// search links recursive
			if (entity.Links?.Count > 0)
			{
				foreach (var le in entity.Links)
					EnsureOrderByAttributes(le, isDistinct);
			}
		}
	}
}
