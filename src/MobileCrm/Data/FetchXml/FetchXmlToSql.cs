/*
 * Translates a FetchXML query tree into one SQLite statement and a positional parameter list,
 * whose order must match the '?' marks. Translate drives WriteLinkSql, which walks the root entity
 * and its links recursively and fills separate builders for the columns, FROM/JOIN/WHERE, GROUP BY
 * and ORDER BY. Filters pass through WriteFilterSqlRecursive and WriteConditionSql, which use the
 * date-range, IN-list and value-conversion helpers. Writing a reference label adds outer joins to
 * the entity being written, so its links are walked only after its own columns and filters. The
 * static flag set by Initialize decides whether LIKE prefix searches get an upper bound.
 */
#pragma warning disable CS0108 // суррогат член скрывает наследуемый член, отсутствует ключевое слово new
#pragma warning disable CS0114 // член суррогата скрывает наследуемый член; отсутствует ключевое слово переопределения
namespace MobileCrm.Data.FetchXml
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using Renvaren.Data;
	using System.Globalization;

	/// <summary>
	/// Translation from FetchXML query to SQL query.
	/// </summary>
	public static class FetchXmlToSql
	{
		/// <summary>
		/// Sentinel appended to a prefix to form an exclusive upper bound for prefix ranges;
		/// GetNextWord uses it only after Initialize has proved the collation sorts it as expected.
		/// </summary>
		private const string last_unicode_word = "\uDBFF\uDFFD"; // the very last string you could compare with

		private static void AppendQName(System.Text.StringBuilder sb, string prefix, string attr)
		{
			if (attr.Length > 1 && attr[0] == '@' && attr[1] == '@')
			{
				sb.Append(attr.Substring(2));
			}
			else
			{
				sb.Append('[');
				sb.Append(prefix);
				sb.Append("].[");
				sb.Append(attr);
				sb.Append(']');
			}
			sb.Append(' ');
		}

		/// <summary>
		/// GROUP BY needs the alias when one exists, because aggregate and date-grouped columns are
		/// exposed only under their alias.
		/// </summary>
		private static void AppendAttributeName(System.Text.StringBuilder sb, string prefix, Attribute attr)
		{
			if (attr.Alias != null)
			{
				sb.Append(attr.Alias);
				return;
			}
			AppendQName(sb, prefix, attr.Name);
		}

		/// <summary>
		/// Writes one aggregate column, such as "SUM([a].[amount] ) AS a_amount ". If the attribute
		/// has no alias, one is assigned to it here as prefix_name, so the GROUP BY and later
		/// readers see the same name.
		/// </summary>
		private static void AppendAggregate(System.Text.StringBuilder sb, string prefix, Attribute attr)
		{
			string a = attr.Aggregate;
			if (a == "count")
			{
				sb.Append("COUNT(*) AS ");
			}
			else
			{
				string sqlFunction;
				switch (a)
				{
					case "max": sqlFunction = "MAX("; break;
					case "min": sqlFunction = "MIN("; break;
					case "avg": sqlFunction = "AVG("; break;
					case "sum": sqlFunction = "SUM("; break;
					// Any aggregate name not listed above, not just a column count, becomes
					// COUNT(column), with DISTINCT only when the attribute asks for it.
					default: 
						sqlFunction = "COUNT(";
						if (attr.Distinct)
							sqlFunction += "DISTINCT ";
						break;					
				}
				sb.Append(sqlFunction);
				AppendQName(sb, prefix, attr.Name);
				sb.Append(") AS ");
			}
			if (attr.Alias == null)
				attr.Alias = prefix + "_" + attr.Name;
			sb.Append(attr.Alias);
			sb.Append(" ");
		}

		/// <summary>
		/// Emits a SQLite strftime expression that groups a date column by year, quarter, month,
		/// day or week in local time. The attribute's MetaProperty is then replaced with a String
		/// property, because the expression yields text or numbers rather than a date.
		/// </summary>
		private static void AppendDateGrouping(System.Text.StringBuilder sb, string prefix, Attribute attr)
		{
			// month day quarter year
			if (attr.DateGrouping == "week")
			{
				// The column text is built separately because the week formula uses it twice.
				System.Text.StringBuilder nb = new System.Text.StringBuilder();
				int start = (int) System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;

				AppendQName(nb, prefix, attr.Name);
				// DayOfWeek numbering (Sunday = 0) matches SQLite's 'weekday N'. The reference day
				// is the first day with that weekday on or after January 2. For example, if that
				// day is day 4 of the year and the value is day 10, (10 - 4 + 7) / 7 + 1 = 2.
				sb.Append(string.Format("((strftime('%j', {0}, 'localtime') - (strftime('%j', {0}, 'localtime', 'start of year', '1 days', 'weekday {1}'))+7)/7+1)", nb, start));
			}
			else
			{
				string resultFormat = null;
				string resultFormat2 = ",'localtime'))";
				switch (attr.DateGrouping)
				{
					case "year": resultFormat = "Y"; break;
					// Quarter is derived from the month: month 8 gives (8 - 1) / 3 + 1 = 3. The
					// closing text also closes the extra opening parenthesis written below.
					case "quarter": resultFormat = "m"; resultFormat2 = ",'localtime')-1)/3+1"; break;
					case "month": resultFormat = "m"; break;
					case "day": resultFormat = "d"; break;
				}

				sb.Append(" (strftime('%");
				sb.Append(resultFormat);
				sb.Append("',");

				AppendQName(sb, prefix, attr.Name);
				sb.Append(resultFormat2);
			}

			// The replacement keeps the entity of the previous meta property, so it assumes the
			// attribute already had one.
			attr.MetaProperty = new MetaProperty(attr.Alias ?? attr.Name, Renvaren.Common.CrmType.String) { Entity = attr.MetaProperty.Entity };
		}

		/// <summary>
		/// An Unspecified or Local value is treated as local time when it is moved to UTC; a Utc
		/// value stays unchanged.
		/// </summary>
		private static DateTime GetDateTime(object value)
		{
			var dateTimeUtc = Convert.ToDateTime(value);
			return dateTimeUtc.ToUniversalTime();
		}

		/// <summary>
		/// Converts given dattime to utc with zero HH-mm-ss-fff precision. 
		/// </summary>
		internal static DateTime GetDate(object value)
		{
			DateTime dtDate = Convert.ToDateTime(value);
			// Truncation keeps the original Kind. An Unspecified date is therefore treated as
			// local midnight, so in UTC+2 a date of the 10th becomes 22:00 UTC on the 9th.
			DateTime date = new DateTime(dtDate.Year, dtDate.Month, dtDate.Day, 0, 0, 0, dtDate.Kind);
			return date.ToUniversalTime();
		}

		/// <summary>
		/// Local midnight of today, expressed in UTC.
		/// </summary>
		private static DateTime TodayUtc()
		{
			return DateTime.Today.ToUniversalTime();
		}

		private static int GetInt32(object value)
		{
			return Convert.ToInt32(value);
		}

		/// <summary>
		/// Shared process-wide state. Until Initialize runs, the value stays 0 and GetNextWord
		/// returns null, so LIKE prefix searches then get only a lower bound.
		/// </summary>
		private static int can_do_like_optimization = 0; // -1 = No, 0 = not initialized, 1 = yes

		/// <summary>
		/// Must run against the target database before queries are translated if upper bounds are
		/// wanted. The sentinel is only used if "xy" &lt; "xy"+sentinel &lt; "xz" all hold under
		/// NOCASE.
		/// </summary>
		public static void Initialize(IDatabase db)
		{
			// SQLite does not have last unicode character
			// so here we do a little test what is working and what not
			try
			{
				string p11 = "xy", p12 = "xy" + last_unicode_word, p13 = "xz";
				long cmp1 = (long)db.ExecuteSingleScalar(@"SELECT '" + p11 + @"' < '" + p12 + @"' COLLATE NOCASE");
				long cmp2 = (long)db.ExecuteSingleScalar(@"SELECT '" + p12 + @"' < '" + p13 + @"' COLLATE NOCASE");
				long cmp3 = (long)db.ExecuteSingleScalar(@"SELECT '" + p11 + @"' < '" + p13 + @"' COLLATE NOCASE");
				// All three comparisons must return 1. Any other result, or any exception,
				// disables the upper bound for good.
				can_do_like_optimization = cmp1 == 1 && cmp2 == 1 && cmp3 ==1 ? 1 : -1;
			}
			catch(Exception)
			{
				can_do_like_optimization = -1;
			}
		}

		/// <summary>
		/// Returns the exclusive upper bound for strings that start with wrd, or null when the
		/// bound was not proven to work.
		/// </summary>
		static string GetNextWord(string wrd)
		{
			if (can_do_like_optimization != 1)
				return null;
			return wrd + last_unicode_word;
		}

		/// <summary>
		/// Rewrites "like 'abc%'" on a string column as col &gt;= 'abc' AND col &lt; 'abc'+sentinel
		/// AND col LIKE 'abc%'. The range narrows the compared rows by plain ordering, and the
		/// final LIKE keeps the exact matching rule. The values are written inline, so nothing is
		/// added to the parameter list.
		/// </summary>
		static bool DoLikeOptimization(System.Text.StringBuilder sb, string prefix, Entity entity, Condition c)
		{
			if(c.Operator == "like")
			{
				MetaProperty prop = entity.Meta[c.Attribute];
				if(prop != null)
				{
					if(prop.Type == Renvaren.Common.CrmType.String)
					{
						object orig_value = null;
						if (c.Values != null && c.Values.Count == 1)
							orig_value = c.Values[0];
						else
							orig_value = c.Value;

						string value = orig_value as string;
						if (value != null)
						{
							int pos = value.IndexOf('%');
							// IndexOf finds the first '%'. Together with the check that it is also
							// the last character, this limits the rewrite to a single trailing
							// wildcard, so 'ab%c%' and '%ab' keep the normal LIKE.
							if (pos > 0)
							{ // not first char and not already somehow wild-cased
								if (pos == value.Length - 1)
								{ // % is last char and is single
									value = Database.EscapeSqlParameter(value);
									string exact = value.Substring(0, value.Length - 1);
									AppendQName(sb, prefix, c.Attribute);
									sb.Append(">=");
									sb.Append('\'').Append(exact).Append('\'');
									// When Initialize did not confirm the sentinel, only the lower
									// bound and the LIKE are written.
									string lastword = GetNextWord(exact);
									if (lastword != null)
									{
										sb.Append(" AND ");
										AppendQName(sb, prefix, c.Attribute);
										sb.Append("< '");
										sb.Append(lastword);
										sb.Append('\'');
									}
									sb.Append(" AND ");
									AppendQName(sb, prefix, c.Attribute);
									sb.Append("LIKE '");
									sb.Append(value);
									sb.Append('\'');

									return true;
								}
							}
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Turns "like" or "not-like" on a picklist attribute, also when it is found through its
		/// virtual name, into an IN or NOT IN over the option codes whose localized labels match
		/// the pattern. In write mode the SQL is appended to sb. With updateCondition the Condition
		/// itself is rewritten and nothing is written. Returns true for every picklist attribute,
		/// even when no label matches.
		/// </summary>
		internal static bool PicklistLikeQuery(System.Text.StringBuilder sb, string prefix, Entity entity, Condition c, bool updateCondition = false)
		{
			if (c.Operator == "like" || c.Operator == "not-like")
			{
				var meta = entity.Meta[c.Attribute];
				if (meta == null)
				{
					meta = entity.Meta.FindLookupFromVirtualName(c.Attribute, true);
				}
				if (meta != null && meta.IsPicklist)
				{
					string valueText = meta.Name;

					bool notLikeCondition = c.Operator == "not-like";

					object orig_value = null;
					if (c.Values != null && c.Values.Count == 1)
						orig_value = c.Values[0];
					else
						orig_value = c.Value;

					string value = orig_value as string;

					// The pattern's outer '%' marks are removed and recorded. "xy%" gives 1, "%xy"
					// gives 2, "%xy%" gives 3, and "xy" gives 0 (exact, case-insensitive). A lone
					// "%" gives 1 with an empty text, which matches every label.
					int matchKind = 0; // 1 = starts with, 2 = ends with, 3 = contains
					if (!String.IsNullOrEmpty(value))
					{
						if (value[value.Length - 1] == '%')
						{
							// e.g.: "xy%"
							value = value.Substring(0, value.Length - 1);
							matchKind = 1;
						}
						if (value.Length > 0 && value[0] == '%')
						{
							// e.g.: "%xy" or "%xy%"
							value = value.Substring(1);
							matchKind |= 2;
						}
					}


					bool found = false;
					// Label keys have the form entity.attribute.code; the part after this prefix
					// must parse as an integer, or int.Parse throws.
					string keyPrefix = entity.Name + "." + valueText + ".";

					foreach (KeyValuePair<string, string> pair in Localization.StringTable)
					{
						string key = pair.Key;
						if (key.StartsWith(keyPrefix, StringComparison.InvariantCultureIgnoreCase))
						{
							string text = pair.Value;

							bool match = false;
							switch (matchKind)
							{
								case 1: match = text.StartsWith(value, StringComparison.InvariantCultureIgnoreCase); break;
								case 2: match = text.EndsWith(value, StringComparison.InvariantCultureIgnoreCase); break;
								case 3: match = text.IndexOf(value, StringComparison.InvariantCultureIgnoreCase) >= 0; break;
								default: match = string.Compare(text, value, StringComparison.InvariantCultureIgnoreCase) == 0; break;
							}
							if (match)
							{
								var keyValueStr = key.Substring(keyPrefix.Length);

								int code = int.Parse(keyValueStr, System.Globalization.NumberFormatInfo.InvariantInfo);
								{
									// The first match switches the condition to in/not-in on the
									// real attribute name, and every match adds its code.
									if (updateCondition)
									{
										if (!found)
										{
											c.Attribute = meta.Name;
											c.Operator = notLikeCondition ? "not-in" : "in";
											c.Value = null;
											c.Values = new List<object>();
										}
										c.Values.Add(code);
									}
									else
									{
										if (!found)
										{
											AppendQName(sb, prefix, valueText);
											if (notLikeCondition)
												sb.Append(" NOT");
											sb.Append(" IN (");
										}
										else
										{
											sb.Append(",");
										}
										sb.Append(code);
									}
								}
								found = true;
							}
						}
					}

					// When nothing matches, the result must still be a valid predicate. "like"
					// becomes a test that never holds (primary key null, or '1'='0'), and
					// "not-like" becomes one that always holds.
					if (updateCondition)
					{
						if (!found)
						{ // make something trivial
							c.Attribute = entity.Meta.PrimaryKeyName;
							c.Operator = notLikeCondition ? "not-null" : "null";
							c.Values = null;
							c.Value= null;
						}
					}
					else
					{
						if (!found)
						{
							sb.Append(notLikeCondition ? "'1'='1'" : "'1'='0'");
						}
						else
							sb.Append(')');
					}
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Appends one predicate for condition c and adds its parameters to values, in the same
		/// order as the '?' marks written. The column reference is written first and the operator
		/// text after it, except where a helper writes the whole predicate.
		/// </summary>
		private static void WriteConditionSql(System.Text.StringBuilder sb, string prefix, Entity entity, Condition c, List<object> values)
		{
			// These rewrites are tried only when the setting is on. Each writes the whole
			// predicate itself, so the method returns at once.
			if (Configuration.Instance.Settings.UseSqlLikeOptimization)
			{
				if (DoLikeOptimization(sb, prefix, entity, c))
					return;
				if (PicklistLikeQuery(sb, prefix, entity, c))
					return;
			}
			AppendQName(sb, prefix, c.Attribute);

			string cOp = c.Operator;
			// An eq or ne with several values cannot use a single '?', so it is promoted to in or
			// not-in.
			if (c.Values != null && c.Values.Count > 1)
			{
				if (cOp == "eq")
					cOp = "in";
				else if (cOp == "ne")
					cOp = "not-in";
			}

			// values_to_add is the number of trailing entries in values that get the
			// time-zone-independent adjustment below. parameters_to_write set to 1 means a
			// half-open range [v1, v2), set to 2 means a closed range [v1, v2], and set to 0 means
			// opText is used. When need_OR_null is true, the condition's own Value or Values are
			// converted and added as parameters.
			int values_to_add = -1;
			int parameters_to_write = 0; // -1 parameters outside the SQL, N = number of parameters in SQL
			bool need_OR_null = true;

			string opText = string.Empty;
			switch (cOp)
			{
				case "eq": opText = "= ?"; break;
				case "ne": opText = "<> ?"; break;
				case "le": opText = "<= ?"; break;
				case "lt": opText = "< ?"; break;
				case "ge": opText = ">= ?"; break;
				case "gt": opText = "> ?"; break;
				case "like": opText = "LIKE ?"; break;
				case "not-like": opText = "NOT LIKE ?"; break;
				// The whole day as [midnight, next midnight), so 10th 00:00 to 11th 00:00, each
				// converted to UTC.
				case "on":
				{
					DateTime date = GetDate(c.Value);
					values.Add(date);
					values.Add(date.AddDays(1d));
					parameters_to_write = 1; // 1 > A >= 2
					values_to_add = 2; // EXTERNAL: add two values inclusive..
					break;
				}
				case "on-or-before":
				{
					opText = "< ?";
					// "on-or-before" the 10th becomes < 11th 00:00, so the whole 10th is included.
					DateTime date = GetDate(c.Value).AddDays(1d);
					values.Add(date);
					values_to_add = 1;
					need_OR_null = false;
					break;
				}
				case "on-or-after":
				{
					opText = ">= ?";
					DateTime date = GetDate(c.Value);
					values.Add(date);
					values_to_add = 1;
					need_OR_null = false;
					break;
				}

				// CONDITION-OPERATORS-WITHOUT-VALUES (date-based)
				case "this-week":
				{
					MakeLastThisNextWeek(values, 0);
					parameters_to_write = 1;
					break;
				}
				case "last-week":
				{
					MakeLastThisNextWeek(values, -1);
					parameters_to_write = 1;
					break;
				}
				case "next-week":
				{
					MakeLastThisNextWeek(values, 1);
					parameters_to_write = 1;
					break;
				}

				case "today":
				{
					MakeLastThisNextDay(values, 0);
					parameters_to_write = 1;
					break;
				}
				case "yesterday":
				{
					MakeLastThisNextDay(values, -1);
					parameters_to_write = 1;
					break;
				}
				case "tomorrow":
				{
					MakeLastThisNextDay(values, 1);
					parameters_to_write = 1;
					break;
				}

				case "this-month":
				{
					MakeLastThisNextMonth(values, 0);
					parameters_to_write = 1;
					break;
				}
				case "last-month":
				{
					MakeLastThisNextMonth(values, -1);
					parameters_to_write = 1;
					break;
				}
				case "next-month":
				{
					MakeLastThisNextMonth(values, 1);
					parameters_to_write = 1;
					break;
				}

				case "this-year":
				{
					MakeLastThisNextYear(values, 0);
					parameters_to_write = 1;
					break;
				}
				case "last-year":
				{
					MakeLastThisNextYear(values, -1);
					parameters_to_write = 1;
					break;
				}
				case "next-year":
				{
					MakeLastThisNextYear(values, 1);
					parameters_to_write = 1;
					break;
				}
					
				// The cutoff is x units before now: whole hours in UTC for hours, local midnight
				// for the other units.
				case "olderthan-x-hours":
				case "olderthan-x-days":
				case "olderthan-x-weeks":
				case "olderthan-x-months":
				case "olderthan-x-years":
				{
					opText = "< ?";
					DateTime date = MakeTodayRelativeDate(c.Value, cOp, false);
					values.Add(date);
					need_OR_null = false;
					values_to_add = 1;
					break;
				}

				// CONDITION-OPERATORS-WITHOUT-VALUES (non-date)
				case "null":
					opText = "IS NULL";
					need_OR_null = false;
					break;
				// Any operator not matched by a case falls back to IS NOT NULL.
				case "not-null":
				default:
					opText = "IS NOT NULL";
					need_OR_null = false;
					break;
				// Lower bound from MakeTodayRelativeDate, upper bound now; both are inclusive.
				case "last-x-hours":
				case "last-x-days":
				case "last-x-weeks":
				case "last-x-months":
				case "last-x-years":
				{
					MakeDateTimeRange(values, c.Value, cOp);
					parameters_to_write = 2;// A is between or equal
					break;
				}
				// The range runs from now up to an exclusive end, so the end instant itself is
				// left out.
				case "next-x-hours":
				case "next-x-days":
				case "next-x-weeks":
				case "next-x-months":
				case "next-x-years":
				{
					MakeDateTimeRange(values, c.Value, cOp);
					parameters_to_write = 1;// A is EXCLUDED
					break;
				}

				case "eq-userid":
				{
					opText = "= ?";
					values.Add(Configuration.Instance.Settings.SystemUserId);
					need_OR_null = false;
					break;
				}
				case "ne-userid":
					{
						opText = "<> ?";
						values.Add(Configuration.Instance.Settings.SystemUserId);
						need_OR_null = false;
						break;
					}
				// "eq-useroruserteams" puts the user id first on a copy of the team list, so the
				// shared Teams list is left unchanged. An empty result gives IS NULL.
				case "eq-userteams":
				case "eq-useroruserteams":
				{
					var teams = Configuration.Instance.Settings.Teams;
					if (cOp == "eq-useroruserteams")
					{
						teams = teams != null ? teams.ToList() : new List<Guid>();
						teams.Insert(0, Configuration.Instance.Settings.SystemUserId);
					}
					if (teams != null && teams.Count > 0)
					{
						// Below 500 ids each one becomes a '?' parameter; larger lists are written
						// inline as literals so the parameter count stays small.
						if (teams.Count < 500)	// make the data parametrized
						{
							MakeInSql(sb, false, teams.Count);
							foreach (var g in teams)
								values.Add(g);
						}
						else
							MakeInTeamsSql(sb, teams);
					}
					else
					{
						opText = "IS NULL";
					}
					need_OR_null = false;
					break;
				}
				case "in":
				case "not-in":
				{
					MakeInlineInSql(sb, cOp == "not-in", entity, c, values);
					need_OR_null = false;
					break;
				}
				case "between":
					opText = "BETWEEN ? AND ?";
					break;
				case "not-between":
					opText = "NOT BETWEEN ? AND ?";
					break;
				case "eq-businessid":
					opText = "= ?";
					values.Add(Configuration.Instance.Settings.BusinessUnitId);
					need_OR_null = false;
					break;
				case "ne-businessid":
					opText = "<> ?";
					values.Add(Configuration.Instance.Settings.BusinessUnitId);
					need_OR_null = false;
					break;
			}

			// The relative-date cases add their two range bounds without setting values_to_add, so
			// 2 is assumed here.
			if (parameters_to_write > 0 && values_to_add < 0)
				values_to_add = 2;
			if (values_to_add > 0 && entity.Meta != null)
			{
				var attrMeta = entity.Meta[c.Attribute];
				if (attrMeta != null && attrMeta.Type == Renvaren.Common.CrmType.DateTime && attrMeta.IsTimeZoneIndependent)
				{
					// For time-zone-independent DateTime columns, the stored value is the local
					// wall-clock time labeled as UTC. A UTC 22:00 bound in UTC+2 therefore becomes
					// 00:00 with Kind Utc.
					for (var i = values.Count - values_to_add; i < values.Count; i++)
						values[i] = DateTime.SpecifyKind(((DateTime)values[i]).ToLocalTime(), DateTimeKind.Utc);
				}
			}

			// The column name was already written before the switch, so this completes "[p].[a] >=
			// ? AND [p].[a] < ?" (or "<= ?"), using the two values added above.
			if(parameters_to_write > 0)
			{	// AND D1 >= ? AND D1 < ?
				sb.Append(">= ? AND ");
				AppendQName(sb, prefix, c.Attribute);
				sb.Append(parameters_to_write == 1 ? "< ? " : "<= ?");
			}
			else
			{
				// Operators with built-in values have already filled values, so the condition's
				// own Value must not be added twice.
				if(need_OR_null)
					AddConditionValues(entity, c, values);
				sb.Append(opText);
				if (cOp == "ne" || cOp == "not-in" || cOp == "not-like")
				{ 	// workaround: a NOT IN b doesn't match rows where a is NULL
					sb.Append(" OR ");
					AppendQName(sb, prefix, c.Attribute);
					sb.Append("IS NULL");
				}
				else if (cOp == "null" || cOp == "not-null") // Optionset -1 - fix
				{
					// An Integer null test also matches -1, and a not-null test also excludes it;
					// the caller's surrounding parentheses keep the OR local.
					var attrMeta = entity.Meta[c.Attribute];
					if(attrMeta != null && attrMeta.Type == Renvaren.Common.CrmType.Integer)
					{
						bool matchNull = cOp == "null";
						sb.Append(matchNull ? " OR " : " AND ");
						AppendQName(sb, prefix, c.Attribute);
						sb.Append(matchNull ? "= '-1'" : "<> '-1'");
					}
				}
			}
		}

		/// <summary>
		/// x is -1, 0 or 1 for yesterday, today or tomorrow; the range is one local day converted
		/// to UTC.
		/// </summary>
		internal static void MakeLastThisNextDay(List<object> values, int x)
		{
			DateTime t = DateTime.Today;
			MakeDateRange(values, t, "days", x);
		}

		/// <summary>
		/// The midnight that starts the week holding the date (the week the week conditions use).
		/// </summary>
		public static DateTime StartOfWeek(DateTime date)
		{
			return DateTimeExt.StartOfWeek(date);
		}

		/// <summary>
		/// The range starts from the local start of the current week and moves by x weeks.
		/// </summary>
		internal static void MakeLastThisNextWeek(List<object> values, int x)
		{
			DateTime dt = DateTimeExt.StartOfWeek(DateTime.Today); 
			MakeDateRange(values, dt, "weeks", x);
		}

		/// <summary>
		/// Starts at the first day of the local month, so last-month on 15 March gives [1 Feb, 1
		/// Mar).
		/// </summary>
		internal static void MakeLastThisNextMonth(List<object> values, int x)
		{
			DateTime dt = DateTime.Now;
			dt = new DateTime(dt.Year, dt.Month, 1);
			MakeDateRange(values, dt, "months", x);
		}

		internal static void MakeLastThisNextYear(List<object> values, int x)
		{
			DateTime dt = DateTime.Now;
			dt = new DateTime(dt.Year, 1, 1);
			MakeDateRange(values, dt, "years", x);
		}

		/// <summary>
		/// Moves start dt by x units, then adds start and start plus one unit in UTC, in that
		/// order. The lower bound must come first because it fills the first '?'.
		/// </summary>
		internal static void MakeDateRange(List<object> values, DateTime dt, string op, int x)
		{
			if (x != 0)
				dt = AddDateSpan(dt, op, x);
			values.Add(dt.ToUniversalTime());
			DateTime end = AddDateSpan(dt, op, 1);
			values.Add(end.ToUniversalTime());
		}

		/// <summary>
		/// "last-x" adds [cutoff, now] and "next-x" adds [now, end), so the lower bound always
		/// comes first.
		/// </summary>
		internal static void MakeDateTimeRange(List<object> values, object value, string op)
		{
			bool next = op.StartsWith("next", StringComparison.InvariantCultureIgnoreCase);
			DateTime now = DateTime.UtcNow;
			DateTime today = MakeTodayRelativeDate(value, op, next);
			if (next)
				values.Add(now);
			values.Add(today);
			if (!next)
				values.Add(now);
		}

		/// <summary>
		/// Computes the far end of a relative range, negated for "last" and "olderthan". Day, week,
		/// month and year units count from local midnight, and "next" adds one more day so that the
		/// last whole day is covered. With x = 3 on the 10th, next-x-days ends at the 14th 00:00
		/// and last-x-days starts at the 7th 00:00.
		/// </summary>
		internal static DateTime MakeTodayRelativeDate(object value, string op, bool next)
		{
			int val = GetInt32(value);
			if (!next)
				val = -val;
			if (op.EndsWith("hours", StringComparison.InvariantCultureIgnoreCase))
			{
				DateTime dt = DateTime.UtcNow;
				// At 14:35 UTC, last-x-hours 2 gives 12:35, truncated to 12:00; next-x-hours 2
				// adds 3 hours, giving 17:35, truncated to 17:00.
				dt = dt.AddHours(next ? val + 1 : val);
				return ToHours(dt);
			}
			else
			{
				DateTime date = AddDateSpan(DateTime.Today, op, val);
				if (next)
					date = date.AddDays(1d);
				return date.ToUniversalTime();
			}
		}

		/// <summary>
		/// Any operator that does not end in days, weeks or months is treated as years; hours are
		/// handled before this is reached.
		/// </summary>
		private static DateTime AddDateSpan(DateTime date, string op, int x)
		{
			if (op.EndsWith("days", StringComparison.InvariantCultureIgnoreCase))
				date = date.AddDays(x);
			else if (op.EndsWith("weeks", StringComparison.InvariantCultureIgnoreCase))
				date = date.AddDays(x * 7);
			else if (op.EndsWith("months", StringComparison.InvariantCultureIgnoreCase))
				date = date.AddMonths(x);
			else
				date = date.AddYears(x);
			return date;
		}

		/// <summary>
		/// Writes each GUID as an inline blob literal X'...', so no parameters are needed.
		/// </summary>
		private static void MakeInTeamsSql(System.Text.StringBuilder sb, List<Guid> ids)
		{
			sb.Append("IN (");
			int i = 0;
			foreach (var g in ids)
			{
				if (i++ > 0)
					sb.Append(',');
				sb.Append("X'");
				DataConvert.SerializeGuid(sb, g);
				sb.Append('\'');
			}
			sb.Append(')');
		}

		/// <summary>
		/// Writes IN (?,?,...) with count marks; the caller must add exactly count values.
		/// </summary>
		private static void MakeInSql(System.Text.StringBuilder sb, bool notIn, int count)
		{
			if (notIn)
				sb.Append("NOT ");
			sb.Append("IN (");
			for (int i = 0; i < count; i++)
			{
				if (i > 0)
					sb.Append(',');
				sb.Append('?');
			}
			sb.Append(')');
		}
		/// <summary>
		/// Writes the IN list from Values, or from the single Value when Values is empty, after
		/// converting each item by the attribute type. Items that DataConvert.SerializeObject does
		/// not write inline are added to parameters in list order.
		/// </summary>
		private static void MakeInlineInSql(System.Text.StringBuilder sb, bool notIn, Entity entity, Condition c, List<object> parameters)
		{
			var meta = entity.Meta[c.Attribute];
			sb.Append(notIn ? "NOT IN (" : "IN (");

			int i = 0;
			if (c.Values != null && c.Values.Count > 0)
			{
				foreach (var s in c.Values)
				{
					if (i++ > 0)
						sb.Append(',');
					var converted = ConvertValue(meta, s);
					if(!DataConvert.SerializeObject(sb, converted))
						parameters.Add(converted);
				}
			}
			else
			{
				var s = ConvertValue(meta, c.Value);
				if(!DataConvert.SerializeObject(sb, s))
					parameters.Add(s);
			}
			sb.Append(')');
		}

		/// <summary>
		/// Converts the condition's values by attribute type; a null Value is still added, so the
		/// parameter count stays one.
		/// </summary>
		private static void AddConditionValues(Entity entity, Condition c, List<object> values)
		{
			var meta = entity.Meta[c.Attribute];
			if (c.Values != null && c.Values.Count > 0)
			{
				foreach (var s in c.Values)
					values.Add(ConvertValue(meta, s));
			}
			else
				values.Add(ConvertValue(meta, c.Value));
		}

		/// <summary>
		/// Converts condition value using the attribute meta for the attribute and condition operator.
		/// </summary>
		public static object ConvertValue(MetaProperty propMeta, object value)
		{
			if (propMeta != null)
			{
				var type = propMeta.Type;
				// String attributes take the value unchanged, and entity-name attributes map
				// numeric type codes to entity names.
				if (type == Renvaren.Common.CrmType.String)
					return value;
				if(type == Renvaren.Common.CrmType.EntityName)
					return TryConvertTypeCode(value);

				// Only string input is parsed. Any parse failure is swallowed by the outer catch,
				// and the original string goes to SQL.
				string strValue = value as string;
				if (strValue != null)
				{
					try
					{
						if (propMeta.IsReference || type == Renvaren.Common.CrmType.Owner || type == Renvaren.Common.CrmType.Customer || propMeta.NativeType == typeof(Guid))
						{
							try
							{
								value = new Guid(strValue);
							}
							catch (FormatException)
							{
								// A string that is not a GUID but passes the external-id check is
								// looked up through the IdMapper, once per target entity (one null
								// target when there are none). The first non-empty id wins, and
								// when none is found the string stays. Any other string rethrows
								// the FormatException, which the outer catch swallows.
								if (WebService.Salesforce.SalesforcePropertyMetadata.IsValueSalesforceId(strValue))
								{
									WebService.Salesforce.IdMapper mapper = null;
									try
									{
										WebService.Salesforce.IdMapper.GetInstance(ref mapper);
										foreach (var targetName in propMeta.Targets ?? new string[1])
										{
											Guid renvarenId = mapper.FindRenvarenId(strValue, targetName);
											if (renvarenId != Guid.Empty)
											{
												value = renvarenId;
												break;
											}
										}
									}
									finally
									{
										mapper?.ReleaseInstance();
									}
								}
								else
									throw;
							}
						}
						else if (type == Renvaren.Common.CrmType.DateTime)
						{
							value = System.DateTime.Parse(strValue, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
						}
						else if (type == Renvaren.Common.CrmType.Boolean)
						{
							// Only "1", "true" and "True" become true here; any other string
							// becomes false.
							value = true.Equals(value) || 1.Equals(value) || "1".Equals(value) || "true".Equals(value) || "True".Equals(value);
						}
						else
						{
							value = Convert.ChangeType(strValue, propMeta.NativeType, CultureInfo.InvariantCulture);
						}
					}
					catch
					{
						// ignore and pass value untouched to SQL
					}
				}

				// adjust date-time values to UTC
				else if (type == Renvaren.Common.CrmType.DateTime)
				{
					// Non-string DateTime values are moved to UTC; values of other types make the
					// cast throw and are left unchanged.
					try
					{
						if (value != null)
							value = ((DateTime)value).ToUniversalTime();
					}
					catch
					{
					}
				}
			}

			return value;
		}

		/// <summary>
		/// A numeric type code is replaced with the name of the first entity that has it; anything
		/// else is returned unchanged.
		/// </summary>
		private static object TryConvertTypeCode(object value)
		{
			try
			{
				int typeCode = (int) Convert.ChangeType(value, typeof(int), CultureInfo.InvariantCulture);
				MetaEntity me = Metadata.Entities.Values.FirstOrDefault(e => e.ObjectTypeCode == typeCode);
				if (me != null)
					value = me.Name;
			}
			catch
			{
				// ignore and pass value untouched to SQL
			}
			return value;
		}

		/// <summary>
		/// The current UTC time truncated to the whole hour.
		/// </summary>
		private static DateTime NowHour
		{
			get
			{
				DateTime now = DateTime.UtcNow;
				return new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
			}
		}

		private static DateTime ToHours(DateTime u)
		{
			return new DateTime(u.Year, u.Month, u.Day, u.Hour, 0, 0, u.Kind);
		}

		/// <summary>
		/// Rewrites a statecode condition as a statuscode condition, because rows are filtered by
		/// status. Each state code is expanded to all its status codes from the state map, so
		/// statecode eq 1 with pairs (0,1),(0,2),(1,3),(1,4) becomes statuscode in (3,4).
		/// </summary>
		private static Condition FixStateCondition(Entity entity, Condition c)
		{
			if (string.Compare(c.Attribute, "statecode", StringComparison.InvariantCultureIgnoreCase) == 0)
			{
				Condition c2 = new Condition();
				c2.Attribute = "statuscode";
				c2.EntityName = c.EntityName;

				string cop = c.Operator;
				// Only equality, membership and null tests can be expanded; other operators keep
				// the original condition.
				if (cop == "in" || cop == "eq")
					c2.Operator = "in";
				else if (cop == "not-in" || cop == "ne")
					c2.Operator = "not-in";
				else if (cop == "null" || cop == "not-null")
				{
					c2.Operator = cop;
					return c2; // no other valid conditions
				}
				else
					return c;

				IEnumerable<object> src_val;
				if (c.Values != null && c.Values.Count > 0)
					src_val = c.Values;
				else
					src_val = new object[1] { c.Value };

				c2.Values = new List<object>();
				var smap = Metadata.GetStateMap(entity.Name);
				foreach (var v in src_val)
				{
					if (v == null)
						continue;
					var sstr = v as string;
					// String codes are parsed in the invariant culture; any other value must be a
					// boxed int.
					int code = sstr != null ? int.Parse(sstr, NumberFormatInfo.InvariantInfo) : (int)v;
					foreach (var kv in smap)
					{
						if (kv.State == code)
							c2.Values.Add(kv.Status);
					}
				}

				// When no status matches, the condition turns into statuscode IS NULL.
				if (c2.Values.Count == 0)
					c2.Operator = "null";

				return c2;
			}
			return c;
		}

		/// <summary>
		/// Writes the conditions of f joined by f.Operator, then each non-empty sub-filter, with
		/// parameters added in text order. Two conditions A and B joined by "and" give " ( (A)  and
		/// (B) )". cnt counts everything written, so the operator appears only between parts that
		/// produced text.
		/// </summary>
		private static void WriteFilterSqlRecursive(System.Text.StringBuilder sb, string prefix, Entity entity, Filter f, List<object> values)
		{
			int cnt = 0;
			if (f.Conditions != null && f.Conditions.Count > 0)
			{
				foreach (var c in f.Conditions)
				{
					if (c.IsNop)
						continue;
					string sqlPrefix = prefix;
					Entity entityForCond = entity;
					// A condition on a linked entity uses that link's alias and metadata. The link
					// must already exist and have an alias, or translation fails with an
					// exception.
					if (!string.IsNullOrEmpty(c.EntityName))
					{
						var link = entity.FindLinkByAliasRecursive(c.EntityName);
						if (link == null)
							throw new InvalidOperationException("Link not found for condition:" + c.EntityName + "."+ c.Attribute);
						if (string.IsNullOrEmpty(link.Alias))
							throw new InvalidOperationException("Link alias is NULL:" + c.EntityName + "." + c.Attribute);
						entityForCond = link;
						sqlPrefix = link.Alias;
					}

					sb.Append(cnt++ > 0 ? f.Operator : " (");
					sb.Append(" (");

					if((c.Operator == "like" || c.Operator == "not-like") )
					{
						// LIKE on a lookup compares the label expression, which may add outer
						// joins to the entity. For not-like, the label text just written is copied
						// after " OR " so that rows with no label also match.
						int lenBeforeCond = sb.Length;
						if(TryWriteReferenceLabel(sb, sqlPrefix, entityForCond, c.Attribute))
						{
							int lenAtCondStart = sb.Length;
							sb.Append(' ');
							bool positive = c.Operator == "like";
							sb.Append(positive ? "LIKE ?" : "NOT LIKE ?");
							if(!positive)
							{	// NOT LIKE doesn't match rows where the label is NULL
								sb.Append(" OR ");
								while(lenBeforeCond < lenAtCondStart)
									sb.Append(sb[lenBeforeCond++]);
								sb.Append(" IS NULL");
							}
							sb.Append(") ");
							values.Add(c.Value);
							continue;
						}
					}

					// FixStateCondition runs after the label check, so a like on statecode is not
					// rewritten.
					var cStateFix = FixStateCondition(entityForCond, c);

					WriteConditionSql(sb, sqlPrefix, entityForCond, cStateFix, values);
					sb.Append(") ");
				}

				if (cnt > 0)
					sb.Append(')');
			}

			if (f.Filters != null && f.Filters.Count > 0)
			{
				foreach (var fsub in f.Filters)
				{
					// If a sub-filter writes nothing, the builder is cut back to lenBackup, which
					// removes the operator and the opening parenthesis added for it.
					int lenBackup = sb.Length;
					if (cnt > 0)
					{
						sb.Append(' ').Append(f.Operator).Append(' ');
					}
					sb.Append('(');
					int lenBackup2 = sb.Length;
					WriteFilterSqlRecursive(sb, prefix, entity, fsub, values);
					if (lenBackup2 < sb.Length)
					{
						cnt++;
						sb.Append(')');
					}
					else
						sb.Length = lenBackup;
				}
			}
		}

		/// <summary>
		/// Returns the filter wrapped as " (...)", or null when the filter is empty or writes
		/// nothing, so callers can skip the AND or WHERE.
		/// </summary>
		private static string WriteFilterSql(string prefix, Entity entity, Filter f, List<object> values)
		{
			if (!f.IsEmpty)
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				WriteFilterSqlRecursive(sb, prefix, entity, f, values);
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
		/// Writes one entity of the query tree. A link adds a JOIN whose ON clause carries its
		/// filter; the root adds FROM and, at the very end, WHERE. Its columns and orders are
		/// written before its links are recursed, so joins added while labels are written are
		/// emitted too. needsDistinct becomes true when any link joins on its parent's primary key.
		/// </summary>
		private static void WriteLinkSql(System.Text.StringBuilder selQ, System.Text.StringBuilder from, System.Text.StringBuilder order, System.Text.StringBuilder groupBy, string sqlPrefix, Entity entity, List<object> values, ref bool needsDistinct)
		{
			string wc = null;
			List<object> wcVal = null;
			string entityName = entity.Name;
			string alias = entity.Name;
			LinkEntity le = entity as LinkEntity;
			if (le != null)
			{
				// FromAttr may not be PKey
				alias = le.Alias;
				// The default alias, parent_to_entity, follows the same pattern as the aliases of
				// reference-label joins.
				if (alias == null)
					alias = sqlPrefix + "_" + le.To + "_" + entityName;
				string linkType = le.LinkType;
				if (linkType == "outer") // while left outer is SQL extension
					linkType = "left outer";

				// Hack for detail entities with id2/connectionid2 marked as FromAttr
				string fromAttrib = le.From;
				string toAttrib = le.To;
				// When connected to the external service, "id2" on either side of the join is read
				// as "id".
				if (Configuration.Instance.Settings.IsConnectedToSalesforce)
				{
					if (fromAttrib == "id2")
						fromAttrib = "id";
					if (toAttrib == "id2")
						toAttrib = "id";
				}
				from.Append(' ').Append(linkType).Append(" JOIN [").Append(entityName).Append("] AS [").Append(alias).Append("] ON ([");
				from.Append(sqlPrefix).Append("].[").Append(toAttrib).Append("] = [");
				from.Append(alias).Append("].[").Append(fromAttrib).Append(']');
				// Link filter parameters go straight into values, because ON clauses appear in the
				// text in the order links are visited.
				var fSql = WriteFilterSql(alias, entity, entity.Filter, values);
				if (fSql != null)
				{
					from.Append(" AND ").Append(fSql);
				}
				from.Append(')');
			}
			else
			{
				from.Append(" FROM [").Append(entityName).Append(']');
				// The root WHERE is written after all joins, so its parameters are gathered
				// separately and added last, after the link parameters, to match the '?' order.
				wcVal = new List<object>();
				wc = WriteFilterSql(alias, entity, entity.Filter, wcVal);
			}
			// The first pass writes only non-late attributes; late ones are written after the link
			// columns.
			bool late = WriteSelectStatement(selQ, groupBy, alias, entity, false);

			if (entity.Orders != null)
			{
				foreach (var attr in entity.Orders)
				{
					order.Append(order.Length <= 0 ? " ORDER BY " : ", ");
					if (!string.IsNullOrEmpty(attr.Alias))
						order.Append(attr.Alias);
					else if (attr.Attribute == "statecode")
					{
						// Sorting on statecode sorts by the localized state label, computed from
						// statuscode through the state map.
						order.Append("CASE [").Append(alias).Append("].statuscode");
						var smap = Metadata.GetStateMap(entityName);
						string state_pref = entityName + ".statecode.";
						foreach (var kv in smap)
						{
							var state_label = Database.EscapeSqlParameter(Localization.Get(state_pref + kv.State));
							order.Append(" WHEN ").Append(kv.Status).Append(" THEN '").Append(state_label).Append('\'');
						}
						order.Append(" END");
					}
					else if (!TryWriteReferenceLabel(order, alias, entity, attr.Attribute))
					{
						// A lookup column is sorted by its label expression when
						// TryWriteReferenceLabel can write one; otherwise the raw column is used.
						AppendQName(order, alias, attr.Attribute);
					}
					if (attr.IsDescending)
						order.Append(" DESC");
				}
			}

			// preseve state of the flag
			if (entity.Links != null)
			{
				string pkey = entity.Meta.PrimaryKeyName;
				foreach (var linkEntity in entity.Links)
				{
					// Joining a link on this entity's primary key can repeat parent rows, so
					// SELECT DISTINCT is requested.
					if (linkEntity.To == pkey)
						needsDistinct = true;
					WriteLinkSql(selQ, from, order, groupBy, alias, linkEntity, values, ref needsDistinct);
				}
			}

			if (late)
				WriteSelectStatement(selQ, groupBy, alias, entity, true);

			if (wc != null)
			{
				values.AddRange(wcVal);
				from.Append(" WHERE ").Append(wc);
			}
		}

		/// <summary>
		/// Appends the columns of attributes whose IsLate equals late and returns true if any
		/// attribute was skipped for having the other lateness. A Status attribute reads
		/// statuscode, and CalendarRules attributes are left out. A reference attribute adds a
		/// label column, unless it is lazy and the entity is not denormalized, followed by its
		/// logical-name column.
		/// </summary>
		private static bool WriteSelectStatement(System.Text.StringBuilder selQ, System.Text.StringBuilder groupBy, string alias, Entity entity, bool late)
		{
			bool isLate = false;
			if (entity.Attributes != null)
			{
				foreach (var attr in entity.Attributes)
				{
					if (attr.IsLate != late)
						isLate = true;
					else
					{
						string name = attr.Name;
						Renvaren.Common.CrmType type = Renvaren.Common.CrmType.Unknown;
						MetaProperty meta = attr.GetMetaProperty(entity);
						if (meta != null)
							type = meta.Type;

						if (type == Renvaren.Common.CrmType.Status)
						{
							name = "statuscode";
						}

						if (type != Renvaren.Common.CrmType.CalendarRules)
						{
							if (selQ.Length > 0)
								selQ.Append(',');
							if (attr.Aggregate != null)
							{
								AppendAggregate(selQ, alias, attr);
							}
							else
							{
								if (attr.GroupBy && attr.DateGrouping != null)
								{
									AppendDateGrouping(selQ, alias, attr);
								}
								else
								{
									AppendQName(selQ, alias, name);
								}
								if (attr.Alias != null)
								{
									selQ.Append(" AS ").Append(attr.Alias);
								}

								// The label expression may add outer joins to the entity through
								// WriteReferenceLabel.
								if (MetaProperty.IsReferenceType(type))
								{
									if (!attr.LazyLookup)
									{
										selQ.Append(',');
										WriteReferenceLabel(selQ, alias, entity, name, meta.Targets);
									}
									else if (meta != null && meta.Entity != null && (meta.Entity.Attributes & MetaEntityAttributes.Denormal) != 0)
									{
										selQ.Append(',');
										AppendQName(selQ, alias, Reference.GetRefLabelColumn(name));
									}
									selQ.Append(',');
									AppendQName(selQ, alias, Reference.GetLogicalNameColumn(name));
								}

								// Every group-by attribute is grouped by its alias when it has
								// one, otherwise by its qualified column.
								if (attr.GroupBy)
								{
									groupBy.Append(groupBy.Length <= 0 ? " GROUP BY " : ", ");
									AppendAttributeName(groupBy, alias, attr);
								}
							}
						}
					}
				}
			}
			return isLate;
		}

		/// <summary>
		/// Writes a label expression when attrName, or the lookup behind a virtual name, is a
		/// reference; returns false and writes nothing otherwise.
		/// </summary>
		private static bool TryWriteReferenceLabel(StringBuilder sb, string alias, Entity entity, string attrName)
		{
			var metaAttr = entity.Meta[attrName];
			if(metaAttr == null)
			{
				metaAttr = entity.Meta.FindLookupFromVirtualName(attrName, false);
			}
			
			if (metaAttr != null && metaAttr.IsReference)
			{
				WriteReferenceLabel(sb, alias, entity, metaAttr.Name, metaAttr.Targets);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Writes the display label for a lookup. Each target entity gets an outer join on its
		/// primary key, with the default alias alias_attr_target, and contributes its primary
		/// field. COALESCE is used with several targets or for a denormalized entity, whose stored
		/// label column is the last fallback. With no targets, the stored label or NULL keeps the
		/// column count.
		/// </summary>
		private static void WriteReferenceLabel(System.Text.StringBuilder selQ, string alias, Entity entity, string attrName, string[] targets)
		{
			bool denorm = (entity.Meta.Attributes & MetaEntityAttributes.Denormal) != 0;
			if (targets != null && targets.Length > 0)
			{
				bool writeCoalesce = targets.Length > 1 || denorm;
				if (writeCoalesce)
					selQ.Append("COALESCE(");
				foreach (string t in targets)
				{
					var te = Metadata.Entities[t];
					LinkEntity le = entity.AddLink(t, te.PrimaryKeyName, attrName, "outer");
					if (le.Alias == null)
					{
						le.Alias = alias + "_" + attrName + "_" + t;
					}
					selQ.Append('[').Append(le.Alias).Append("].[").Append(te.PrimaryFieldName).Append("],");
				}

				// The last character removed below is the trailing comma after the last target, or
				// the space AppendQName leaves after the stored label column; both cases give
				// valid text.
				if (denorm)
				{
					AppendQName(selQ, alias, Reference.GetRefLabelColumn(attrName));
				}

				// remove tailing comma
				selQ.Length = selQ.Length - 1;

				if (writeCoalesce)
					selQ.Append(')');
			}
			else
			{
				if (denorm)
				{
					AppendQName(selQ, alias, Reference.GetRefLabelColumn(attrName));
				}
				else
				{
					selQ.Append("NULL");
				}
			}
		}

		/// <summary>
		/// Builds SELECT [DISTINCT] columns, then FROM/JOIN/WHERE, then GROUP BY and ORDER BY. The
		/// clauses are kept in separate builders because they are written during one walk of the
		/// tree, in a different order from the final text.
		/// </summary>
		private static System.Text.StringBuilder Translate(Entity entity, List<object> values)
		{
			System.Text.StringBuilder select = new System.Text.StringBuilder();
			System.Text.StringBuilder from = new System.Text.StringBuilder();
			System.Text.StringBuilder order = new System.Text.StringBuilder();
			System.Text.StringBuilder groupBy = new System.Text.StringBuilder();

			bool dummy = false;
			WriteLinkSql(select, from, order, groupBy, null, entity, values, ref dummy);

			select.Insert(0, dummy ? "SELECT DISTINCT " : "SELECT ");
			select.Append(' ');
			select.Append(from);
			select.Append(groupBy);
			select.Append(order);
			return select;
		}

		public static string Translate(Fetch fetch, List<object> values)
		{
			var sb = Translate(fetch.Entity, values);
			long count;
			// A Count that does not parse gives no LIMIT. With Count 50 and Page 3, OFFSET is 50 *
			// 2 = 100. Page is read with long.Parse, which throws on non-numeric text.
			if (!string.IsNullOrEmpty(fetch.Count) && long.TryParse(fetch.Count, NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
			{
				sb.Append(" LIMIT ");
				sb.Append(count);
				if (!string.IsNullOrEmpty(fetch.Page))
				{
					long page = long.Parse(fetch.Page);
					if (page > 0 && count > 0)
					{
						sb.Append(" OFFSET ");
						sb.Append(count * (page - 1));
					}
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// The same as Translate without ORDER BY or GROUP BY. In delete mode the select list is
		/// expected to be empty, which gives "DELETE  FROM ...".
		/// </summary>
		private static System.Text.StringBuilder TranslateNoOrder(Entity entity, List<object> values, bool makeDeleteCmd)
		{
			System.Text.StringBuilder select = new System.Text.StringBuilder();
			System.Text.StringBuilder from = new System.Text.StringBuilder();
			System.Text.StringBuilder order = new System.Text.StringBuilder();
			System.Text.StringBuilder groupBy = new System.Text.StringBuilder();

			bool dummy = false;
			WriteLinkSql(select, from, order, groupBy, null, entity, values, ref dummy);

			select.Insert(0, makeDeleteCmd ? "DELETE " : dummy ? "SELECT DISTINCT " : "SELECT ");
			select.Append(' ');
			select.Append(from);
			return select;
		}

		/// <summary>
		/// Builds a statement for the rows of the root entity that the fetch does not match.
		/// Without links, it first tries a direct DELETE with the negated filter. Otherwise it
		/// builds a NOT IN subquery over the primary key, which returns a DELETE for rowid tables
		/// and a SELECT of the ids to remove otherwise, so callers must tell the two apart.
		/// </summary>
		public static string DeleteNonMatchingQuery(Fetch fetch, List<object> values)
		{
			Entity rootEntity = fetch.Entity;
			string entityName = rootEntity.Name;

			if (rootEntity.Links == null)
			{
				var negation = rootEntity.Filter.CreateNegation();
				if (negation != null)
				{
					var negationSql = TranslateNoOrder(new Entity() { Name = entityName, Filter = negation }, values, true).ToString();
					// The negation is kept only if it needs no join, because a plain DELETE cannot
					// join.
					if (negationSql.IndexOf(" JOIN ") < 0)
						return negationSql;

					// Parameters collected for the discarded negation must go before the subquery
					// adds its own.
					values.Clear();
				}
			}

			var entity = Metadata.Entities[entityName];
			string pkName = entity.PrimaryKeyName;
			// Entities with no primary key or with the HasRowId flag are matched by SQLite's
			// rowid.
			bool pkIsVirtual = string.IsNullOrEmpty(pkName) || (entity.Attributes & MetaEntityAttributes.HasRowId) != 0;
			if (pkIsVirtual)
			{
				pkName = "rowid";
			}
			Entity e2 = new Entity() { Name = entityName, Filter = fetch.Entity.Filter };
			e2.Links = rootEntity.Links;
			e2.AddAttribute(pkName, false);
			string sql = TranslateNoOrder(e2, values, false).ToString();
			string qPKName = "[" + entityName + "].[" + pkName + "]";
			if (pkIsVirtual)
			{
				return "DELETE FROM [" + entityName + "] WHERE " + qPKName + " NOT IN (" + sql + ")";
			}
			else
			{
				return "SELECT " + qPKName + " FROM [" + entityName + "] WHERE " + qPKName + " NOT IN (" + sql + ")";
			}
		}

		/// <summary>
		/// Like DeleteNonMatchingQuery without the delete path; it always returns a SELECT of
		/// primary-key values outside the fetch result.
		/// </summary>
		public static string SelectNonMatchingQuery(Fetch fetch, List<object> values)
		{
			Entity rootEntity = fetch.Entity;
			string entityName = rootEntity.Name;
			string pkName = Metadata.Entities[entityName].PrimaryKeyName;
			Entity e2 = new Entity() { Name = entityName, Filter = fetch.Entity.Filter };
			e2.Links = rootEntity.Links;
			e2.AddAttribute(pkName, false);
			string sql = TranslateNoOrder(e2, values, false).ToString();
			string qPKName = "[" + entityName + "].[" + pkName + "]";
			return "SELECT " + qPKName + " FROM [" + entityName + "] WHERE " + qPKName + " NOT IN (" + sql + ")";
		}

		// guids are sorted by special guid ordering algorithm, binary comparer is slightly incorrect
		public static int SqlServerCompareGuid(Guid g1, Guid g2)
		{
			// Compares the ToByteArray bytes in the index order given by x_rgiGuidOrder and
			// returns the first nonzero difference, or 0 when all bytes are equal.
			byte[] ba1 = g1.ToByteArray();
			byte[] ba2 = g2.ToByteArray();

			for (int i = 0; i < 16; i++)
			{
				byte b1 = ba1[x_rgiGuidOrder[i]];
				int b2 = ba2[x_rgiGuidOrder[i]];

				int b = b1 - b2;
				if (b != 0)
					return b;
			}

			return 0;
		}

		/// <summary>
		/// Byte positions in the order SqlServerCompareGuid compares them.
		/// </summary>
		private static int[] x_rgiGuidOrder = { 10, 11, 12, 13, 14, 15, 8, 9, 6, 7, 4, 5, 0, 1, 2, 3 };

		/// <summary>The order of ids in the local database (ORDER BY on a uniqueidentifier column): their bytes.</summary>
		public static int LocalCompareGuid(Guid g1, Guid g2)
		{
			// Compares the ToByteArray bytes from first to last and returns the first difference.
			byte[] ba1 = g1.ToByteArray();
			byte[] ba2 = g2.ToByteArray();
			for (int i = 0; i < 16; i++)
			{
				int b = ba1[i] - ba2[i];
				if (b != 0)
					return b;
			}
			return 0;
		}
	}
}
#pragma warning restore CS0108 // суррогат член скрывает наследуемый член, отсутствует ключевое слово new
#pragma warning restore CS0114 // член суррогата скрывает наследуемый член; отсутствует ключевое слово переопределения
