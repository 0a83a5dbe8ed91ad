/*
 * Models the pieces of a FetchXml query (conditions, sort orders, filters and selected attributes)
 * as classes that XmlSerializer maps to and from XML attributes and elements. A Filter is a tree:
 * an "and"/"or" operator over a list of Conditions and a list of nested Filters. Callers build it
 * with Where, In, Between, And and Or, and comparison, subset checks, negation, cloning and
 * search-text substitution all walk that tree recursively. A Condition holds either one scalar
 * Value, read and written in XML through SerializedValue, or a Values list. Its macro operators
 * and values are rewritten in place by ResolveMacros.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Globalization;

namespace MobileCrm.Data.FetchXml
{
	public class Condition
	{
		[XmlAttribute("attribute")]
		public string Attribute { get; set; }

		[XmlAttribute("entityname")]
		public string EntityName { get; set; }

		[XmlAttribute("operator")]
		public string Operator { get; set; }

		/// <summary>
		/// Not serialized directly. The "value" XML attribute goes through SerializedValue, so
		/// after deserialization this holds a string until ResolveMacros or a caller replaces it.
		/// </summary>
		[XmlIgnore]
		public object Value { get; set; }

		[XmlAttribute("uitype")]
		public string RefTarget { get; set; }

		[XmlAttribute("uiname")]
		public string RefLabel { get; set; }

		/// <summary>
		/// Each item is written as a "value" element typed as string, so deserialized items are
		/// strings.
		/// </summary>
		[XmlElement("value", typeof(string))]
		public List<object> Values { get; set; }

		/// <summary>
		/// Compares operator, entity and attribute by string, Value with Object.Equals, then Values
		/// item by item in order. A null list and an empty list both count as zero items and so
		/// match. RefTarget and RefLabel are ignored, and Values [1,2] against [2,1] is unequal.
		/// </summary>
		public bool IsEqual(Condition obj){
			if (this.Operator != obj.Operator ||
				this.EntityName != obj.EntityName ||
				this.Attribute != obj.Attribute) {
				return false;
			}

			if (!Object.Equals (this.Value, obj.Value)) {
				return false;
			}

			var count1 = this.Values == null ? 0 : this.Values.Count;
			var count2 = obj.Values == null ? 0 : obj.Values.Count;
			if (count1 != count2) {
				return false;
			}

			for (int i = 0; i < count1; i++) {
				if (!Object.Equals (this.Values[i], obj.Values[i])) {
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Rewrites this condition in place, so a resolved condition no longer carries its macro
		/// and a second call leaves it unchanged. The date branch expects Value to be a string or
		/// null.
		/// </summary>
		public void ResolveMacros()
		{
			switch (Operator)
			{
				case "on-or-before":
				case "on-or-after":
					const string today = "@@TODAY";
					string date = (string)Value;
					// The prefix test ignores case, so "@@today-1" is handled like "@@TODAY-1".
					if (!String.IsNullOrEmpty(date) && date.StartsWith(today, StringComparison.InvariantCultureIgnoreCase))
					{
						if (date.Length == today.Length)
							Value = DateTime.Today.ToString("o", CultureInfo.InvariantCulture);
						else
						{
							try
							{
								// The text after the macro is parsed as a signed day offset. For
								// example, "@@TODAY-7" gives "-7", so Value becomes today minus
								// seven days in round-trip "o" format. Text that does not parse is
								// rethrown with the full macro in the message.
								int days = Int32.Parse(date.Substring(today.Length), CultureInfo.InvariantCulture);
								Value = DateTime.Today.AddDays(days).ToString("o", CultureInfo.InvariantCulture);
							}
							catch (Exception ex)
							{
								throw new Exception("Invalid @@TODAY macro: " + date, ex);
							}
						}
					}
					break;
				case "eq-customerid":
				case "eq-customeruserid":
					LoginInfo login = Configuration.Instance.Settings;
					// The two operators differ only in length (13 against 17 characters), so the
					// length picks which login reference to use.
					IReference user = Operator.Length == "eq-customerid".Length ? login.CustomerId : login.CustomerUserId;
					// The macro becomes a plain "eq". With no matching login reference, Value
					// stays null.
					Operator = "eq";
					Value = null;
					if (user != null)
					{
						Value = user.Id.ToString();
						RefTarget = user.EntityName;
						RefLabel = user.PrimaryName;
					}
					break;
				case "eq":
					// string.Equals(object) is true only for a string with exactly these
					// characters, compared case-sensitively.
					if ("@@currentlanguage@@".Equals(Value))
						Value = Localization.LoadedLangId;
					break;
			}
		}

		/// <summary>
		/// Shallow copy, except that the Values list is rebuilt so adding or removing values on the
		/// clone leaves the original list alone. The items themselves are shared.
		/// </summary>
		public Condition Clone()
		{
			var cond = (Condition)MemberwiseClone();
			if (Values != null)
				cond.Values = new List<object>(Values.Cast<object>());
			return cond;
		}

		/// <summary>
		/// Returns a new condition with the complementary operator, or null when none is known. For
		/// example, "le" becomes "gt" and "in" becomes "not-in". The last-x-days and last-x-months
		/// cases become "lt" against a cutoff date, and only for the modifiedon attribute.
		/// </summary>
		public Condition CreateNegation()
		{
			string newOp = null;
			switch (Operator)
			{
				case "eq": newOp = "ne"; break;
				case "ne": newOp = "eq"; break;
				case "le": newOp = "gt"; break;
				case "lt": newOp = "ge"; break;
				case "ge": newOp = "lt"; break;
				case "gt": newOp = "le"; break;
				case "like": newOp = "not-like"; break;
				case "not-like": newOp = "like"; break;
				case "between": newOp = "not-between"; break;
				case "not-between": newOp = "between"; break;
				case "eq-userid": newOp = "ne-userid"; break;
				case "ne-userid": newOp = "eq-userid"; break;
				case "in": newOp = "not-in"; break;
				case "not-in": newOp = "in"; break;
				case "null": newOp = "not-null"; break;
				case "not-null": newOp = "null"; break;
				case "last-x-days":
					if (this.Attribute != "modifiedon")
						return null;

					// Convert.ToInt32 accepts a number or numeric text such as the deserialized
					// string "7".
					int days = Convert.ToInt32(this.Value);
					var cond = (Condition)MemberwiseClone();
					cond.Operator = "lt";
					// DateTime.Today is local midnight. ToUniversalTime shifts it, so "last 7
					// days" becomes "modifiedon before local midnight seven days ago", expressed
					// in UTC.
					cond.Value = DateTime.Today.AddDays(-days).ToUniversalTime();
					return cond;
				case "last-x-months":
					if (this.Attribute != "modifiedon")
						return null;

					int months = Convert.ToInt32(this.Value);
					var cond2 = (Condition)MemberwiseClone();
					cond2.Operator = "lt";
					cond2.Value = DateTime.Today.AddMonths(-months).ToUniversalTime();
					return cond2;
			}
			if (newOp != null)
			{
				var cond = (Condition)MemberwiseClone();
				cond.Operator = newOp;
				if (Values != null)
					cond.Values = new List<object>(Values.Cast<object>());
				return cond;
			}
			return null;
		}

		/// <summary>
		/// A two-letter operator (eq, ne, lt, le, gt, ge, in) counts as time dependent only when it
		/// is "on". The listed longer operators are not, and every other operator, such as
		/// on-or-after or last-x-days, is.
		/// </summary>
		[XmlIgnore]
		public bool IsTimeDependent
		{
			get
			{
				if (Operator.Length == 2)
					return Operator == "on";

				switch (Operator)
				{
					case "like":
					case "not-like":
					case "null":
					case "not-null":
					case "between":
					case "not-between":
					case "not-in":
					case "eq-userid":
					case "ne-userid":
					case "eq-businessid":
					case "ne-businessid":
					case "eq-userteams":
					case "eq-useroruserteams":
						return false;
					default:
						return true;
				}
			}
		}

		/// <summary>
		/// The getter uses the value's own ToString, so numbers and dates follow the current
		/// culture. The setter stores the XML text into Value as a string.
		/// </summary>
		[XmlAttribute("value")]
		public string SerializedValue
		{
			get { return Value == null ? null : Value.ToString(); }
			set { Value = value; }
		}

		/// <summary>
		/// True for a like/not-like whose pattern is only "%" or "%%". A non-string Value fails the
		/// "as" cast and gives false.
		/// </summary>
		[XmlIgnore]
		public bool IsNop
		{
			get
			{
				if (Value != null && (Operator == "like" || Operator == "not-like"))
				{
					string strValue = Value as string;
					return (strValue == "%" || strValue == "%%");
				}
				return false;
			}
		}

		public override string ToString()
		{
			// Debug text. Values are joined with ", " and appended directly after Value, with no
			// separator between them.
			return Attribute + " " + Operator + " " + Value + ((Values != null && Values.Any()) ? string.Join(", ", Values) : null);
		}
	}

	public class Order
	{
		[XmlAttribute("attribute")]
		public string Attribute { get; set; }

		[XmlAttribute("alias")]
		public string Alias { get; set; }

		/// <summary>
		/// The raw text is kept for XML round-tripping. IsDescending reads "1" or "true" (any case)
		/// as descending, and anything else, including null, as ascending.
		/// </summary>
		[XmlAttribute("descending")]
		public string Descending { get; set; }

		[XmlIgnore]
		public bool IsDescending
		{
			// string.Compare orders null before any string, so a missing attribute reads as
			// ascending.
			get { return string.Compare(Descending, "1") == 0 || String.Compare(Descending, "true", StringComparison.InvariantCultureIgnoreCase) == 0; }
			set { Descending = value ? "1" : "0"; }
		}

		[XmlIgnore]
		public string ParentEntity { get; set; }

		/// <summary>
		/// Splits at the first dot, only when the dot is not the first character. For example,
		/// "a.name" gives alias "a" and attrName "name" and returns true, and "a.b.c" gives alias
		/// "a" and "b.c". Without such a dot, both refs are left unchanged and the result is false.
		/// </summary>
		public static bool ParseAttribute(ref string attrName, ref string alias)
		{
			if (!string.IsNullOrEmpty(attrName))
			{
				int idx;
				if ((idx = attrName.IndexOf('.')) > 0)
				{
					alias = attrName.Substring(0, idx);
					attrName = attrName.Substring(idx + 1);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// All properties are strings, so a memberwise copy is enough for an independent Order.
		/// </summary>
		public Order Clone()
		{
			return (Order)MemberwiseClone();
		}
	}

	public class Filter
	{
		/// <summary>
		/// Null means the operator was never set. The Operator getter reports it as "and".
		/// </summary>
		private string m_operator;

		public Filter() { }

		/// <summary>Creates a filter definition with a single condition</summary>
		/// <param name="attribute">Attribute name</param>
		/// <param name="value">Condition value</param>
		/// <param name="logicalOperator">Operator used for comparison</param>
		public Filter(string attribute, object value, string logicalOperator = "eq")
		{
			// Routing through Where means "in"/"not-in" with a list becomes an In condition.
			Where(attribute, logicalOperator, value);
		}

		/// <summary>
		/// Returns false whenever f2 is null, so two null filters do not compare equal.
		/// </summary>
		public static bool IsEqual(Filter f1, Filter f2)
		{
			if (f1 == null && f2 != null)
				return false;

			if (f2 == null)
				return false;

			return f1.IsEqual(f2);
		}

		/// <summary>
		/// Operators compare through the getter, so an unset operator equals "and". Conditions are
		/// matched regardless of order, while nested filters must match position by position.
		/// </summary>
		public bool IsEqual(Filter obj){
			if (obj == null)
				return false;

			if (this.Operator != obj.Operator)
				return false;

			var count1 = this.Conditions == null ? 0 : this.Conditions.Count;
			var count2 = obj.Conditions == null ? 0 : obj.Conditions.Count;
			if (count1 != count2) {
				return false;
			}

			var conditions = obj.Conditions;
			for (int i = 0; i < count1; i++) {
				var cond1 = this.Conditions[i];
				var cond2 = conditions[i];

				// On a mismatch at i, a later equal condition is swapped into place in a copy of
				// obj's list, leaving obj.Conditions unreordered. For this [A,B] and obj [B,A]: at
				// i=0, A is found at j=1, the copy becomes [A,B], and i=1 then matches.
				if (!cond1.IsEqual (cond2)) {
					bool found = false;
					for (int j = i + 1; j < count2; j++) {
						var cond3 = conditions [j];
						if (cond1.IsEqual (cond3)) {
							var newlist = new List<Condition> ();
							newlist.AddRange (conditions);
							newlist [i] = cond3;
							newlist [j] = cond2;
							conditions = newlist;
							found = true;
							break;
						}
					}

					if (!found) {
						return false;
					}
				}
			}

			count1 = this.Filters == null ? 0 : this.Filters.Count;
			count2 = obj.Filters == null ? 0 : obj.Filters.Count;
			if (count1 != count2) {
				return false;
			}

			for (int i = 0; i < count1; i++) {
				var cond1 = this.Filters[i];
				var cond2 = obj.Filters[i];

				if (!IsEqual(cond1, cond2)) {
					return false;
				}
			}

			return true;
		}

		/// <summary>Are all conditions in the current filters also present in the target?</summary>
		public bool IsSubset(Filter target)
		{
			// Only when both filters use "and" is order-free containment checked: every condition
			// and nested filter of target must have an equal one here. For example, this (a eq 1
			// and b eq 2) with target (a eq 1) gives true. Nested filters are matched with
			// IsEqual, not recursively as subsets. Any other operator falls back to exact IsEqual.
			if (target == null)
				return false;
			if (this.Operator != "and" || target.Operator != "and")
				return IsEqual(target);

			var conditions = this.Conditions;
			var tconditions = target.Conditions;
			var ccount = conditions == null ? 0 : conditions.Count;
			var tccount = tconditions == null ? 0 : tconditions.Count;
			if (tccount > ccount)
				return false;
			if (tccount > 0)
			{
				foreach (var tc in tconditions)
				{
					bool found = false;
					foreach (var c in conditions)
					{
						if (tc.IsEqual(c))
						{
							found = true;
							break;
						}
					}
					if (!found)
						return false;
				}
			}

			var filters = this.Filters;
			var tfilters = target.Filters;
			var fcount = filters == null ? 0 : filters.Count;
			var tfcount = tfilters == null ? 0 : tfilters.Count;
			if (tfcount > fcount)
				return false;
			if (tfcount > 0)
			{
				foreach (var tf in tfilters)
				{
					bool found = false;
					foreach (var f in filters)
					{
						if (tf.IsEqual(f))
						{
							found = true;
							break;
						}
					}
					if (!found)
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// A nested filter makes this non-empty even if that child has nothing in it, unlike
		/// HasConditions, which looks through children.
		/// </summary>
		[XmlIgnore]
		public bool IsEmpty { get { return (Conditions == null || Conditions.Count == 0) && (Filters == null || Filters.Count == 0); } }

		/// <summary>
		/// Searches the whole tree and stops at the first time-dependent condition.
		/// </summary>
		[XmlIgnore]
		public bool IsTimeDependent
		{
			get
			{
				if (Conditions != null)
					foreach (Condition c in Conditions)
						if (c.IsTimeDependent)
							return true;

				if (Filters != null)
					foreach (Filter f in Filters)
						if (f.IsTimeDependent)
							return true;

				return false;
			}
		}

		/// <summary>
		/// Recursive, so a filter holding only empty nested filters reports false.
		/// </summary>
		[XmlIgnore]
		public bool HasConditions
		{
			get
			{
				if (Conditions != null && Conditions.Count > 0)
					return true;
				else if (Filters != null)
					return Filters.Any(f => f.HasConditions);
				return false;
			}
		}

		/// <summary>
		/// Looks only at this filter's own conditions, not nested ones. Unlike Condition.IsEqual, a
		/// candidate with null Values matches whatever src.Values holds, while a non-null list must
		/// equal src.Values in order.
		/// </summary>
		public bool HasEquivalentCondition(Condition src)
		{
			if (Conditions != null)
				foreach (Condition c in Conditions)
					if (c.EntityName == src.EntityName && c.Attribute == src.Attribute && c.Operator == src.Operator && Object.Equals(c.Value, src.Value) && (c.Values == null || (src.Values != null && c.Values.SequenceEqual(src.Values))))
						return true;
			return false;
		}

		[XmlAttribute("type")]
		public string Operator
		{
			// Unset or explicitly null reads as "and".
			get { return m_operator ?? "and"; }
			set { m_operator = value; }
		}

		[XmlElement("condition", typeof(Condition))]
		public List<Condition> Conditions { get; set; }

		[XmlElement("filter", typeof(Filter))]
		public List<Filter> Filters { get; set; }

		/// <summary>
		/// Deep copy of the whole tree. The operator is copied through the getter, so an unset
		/// operator becomes an explicit "and" in the copy.
		/// </summary>
		public Filter Clone()
		{
			Filter filter = new Filter();
			filter.Operator = this.Operator;

			if (this.Conditions != null)
				filter.Conditions = this.Conditions.Select(c => c.Clone()).ToList();
			if (this.Filters != null)
				filter.Filters = this.Filters.Select(f => f.Clone()).ToList();

			return filter;
		}

		/// <summary>Tries to construct the opposite condition, if possible</summary>
		public Filter CreateNegation()
		{
			// for negatable operators, return negation
			if (this.Filters != null && this.Filters.Count > 0)
				return null;

			// Handles only filters without nested filters and with one or two negatable
			// conditions. Any other shape returns null.
			if (this.Conditions != null)
			{
				if (this.Conditions.Count == 1)
				{
					var cond = this.Conditions[0].CreateNegation();
					if (cond != null)
					{
						Filter fnew = new Filter();
						fnew.Operator = this.Operator;
						fnew.Conditions = new List<Condition>();
						fnew.Conditions.Add(cond);
						return fnew;
					}
				}
				else if (this.Conditions.Count == 2)
				{
					var cond = this.Conditions[0].CreateNegation();
					if (cond != null)
					{
						var cond2 = this.Conditions[1].CreateNegation();
						if (cond2 != null)
						{
							Filter fnew = new Filter();
							// De Morgan's law: not(A and B) is (not A) or (not B). Any operator
							// other than "and", such as "or", turns into "and".
							fnew.Operator = this.Operator == "and" ? "or" : "and";
							fnew.Conditions = new List<Condition>();
							fnew.Conditions.Add(cond);
							fnew.Conditions.Add(cond2);
							return fnew;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Adds a nested filter.
		/// </summary>
		public void Add(Filter filter)
		{
			// The list is created lazily, so Filters stays null until the first child is added.
			// AddCondition works the same way for Conditions.
			if (Filters == null)
				Filters = new List<Filter>();
			Filters.Add(filter);
		}

		public void AddCondition(Condition condition)
		{
			if (Conditions == null)
				Conditions = new List<Condition>();
			Conditions.Add(condition);
		}

		public Condition Where(string attribute, string op, object value)
		{
			// A string is itself IEnumerable of chars, so it is wrapped as one value instead of
			// being split into characters. For "in" with a value that is not enumerable, a plain
			// condition with a scalar Value is built instead.
			if (op == "in" || op == "not-in")
				if (value is IEnumerable)
					return In(attribute, value is string ? new object[] { value } : ((IEnumerable)value).Cast<object>().ToArray(), op == "not-in");

			Condition cond = new Condition();
			cond.Attribute = attribute;
			cond.Operator = op;
			cond.Value = value;
			AddCondition(cond);
			return cond;
		}

		public Condition Where(string attribute, object value)
		{
			return Where(attribute, "eq", value);
		}

		/// <summary>
		/// Matches the value, or an empty attribute when the value is null.
		/// </summary>
		public Condition WhereIsNull(string attribute, object value)
		{
			return value == null ? Where(attribute, "null", null) : Where(attribute, value);
		}

		public void StartsWith(string attribute, string value)
		{
			// Appends the wildcard, so "ab" becomes "ab%". These helpers do not escape the
			// caller's text. A null value yields "%" here or "%%" in Contains, which IsNop
			// reports.
			Where(attribute, "like", value + "%");
		}

		public void EndsWith(string attribute, string value)
		{
			Where(attribute, "like", "%" + value);
		}

		public void Contains(string attribute, string value)
		{
			Where(attribute, "like", "%" + value + "%");
		}

		public Condition In(string attribute, object[] values)
		{
			// A single-element array becomes a plain "eq". A null array reaches the other overload
			// and produces an "in" with no values.
			if (values != null && values.Length == 1)
				return Where(attribute, values[0]);

			return In(attribute, values, false);
		}

		public Condition In(string attribute, IEnumerable list, bool notIn = false)
		{
			List<object> vals = new List<object>();
			if (list != null)
				foreach (var x in list)
					vals.Add(x);

			// One item collapses to "eq"/"ne", for example In("x", new[]{5}) gives x eq 5. Null or
			// empty input still adds an "in"/"not-in" condition with an empty Values list.
			if (vals.Count == 1)
				return Where(attribute, notIn ? "ne" : "eq", vals[0]);

			Condition cond = new Condition();
			cond.Attribute = attribute;
			cond.Operator = notIn ? "not-in" : "in";
			cond.Values = vals;

			AddCondition(cond);
			return cond;
		}

		public Condition IsCurrentUser(string attribute)
		{
			// The value stays null. CreateNegation maps this operator to "ne-userid".
			return Where(attribute, "eq-userid", null);
		}

		public Condition Between(string attribute, object low, object high)
		{
			Condition cond = new Condition();
			cond.Attribute = attribute;
			cond.Operator = "between";
			// Order matters: the lower bound comes first, then the upper.
			cond.Values = new List<object> { low, high };

			AddCondition(cond);
			return cond;
		}

		/// <summary>
		/// Returns the new child so callers can fill it, for example filter.Or().Where(...).
		/// </summary>
		private Filter AddFilter(string op)
		{
			if (Filters == null)
				Filters = new List<Filter>();

			Filter filter = new Filter { Operator = op };
			Filters.Add(filter);
			return filter;
		}

		public Filter And()
		{
			return AddFilter("and");
		}

		public Filter Or()
		{
			return AddFilter("or");
		}

		#region Macros

		public const string SearchFilterPlaceholder = "@@filter@@";

		public bool ApplySearchText(string text)
		{
			bool result = false;

			if (Conditions != null)
				foreach (Condition cond in Conditions)
				{
					string value = FindSearchFilterPlaceholder(cond);
					if (value != null)
					{
						cond.Value = value.Replace(SearchFilterPlaceholder, text ?? string.Empty);
						result = true;
					}
				}

			if (Filters != null)
				foreach (Filter filter in Filters)
					result |= filter.ApplySearchText(text);

			return result;
		}

		/// <summary>
		/// Builds a pruned copy holding only conditions that carry the search placeholder, plus
		/// nested filters that contain such conditions. It returns null when nothing qualifies, so
		/// branches without placeholders are dropped rather than kept empty.
		/// </summary>
		public Filter DuplicateSearchFilter()
		{
			var copy = new Filter { m_operator = this.m_operator };

			if (Conditions != null)
				foreach (Condition cond in Conditions)
					if (FindSearchFilterPlaceholder(cond) != null)
						copy.AddCondition(cond.Clone());

			if (Filters != null)
				foreach (Filter filter in Filters)
				{
					var f = filter.DuplicateSearchFilter();
					if (f != null)
					{
						if (copy.Filters == null)
							copy.Filters = new List<Filter>();
						copy.Filters.Add(f);
					}
				}

			if ((copy.Conditions != null && copy.Conditions.Count > 0) || (copy.Filters != null && copy.Filters.Count > 0))
				return copy;
			else
				return null;
		}

		/// <summary>
		/// Returns the whole pattern string when a like/not-like value contains the placeholder
		/// (matched ignoring case), otherwise null.
		/// </summary>
		private string FindSearchFilterPlaceholder(Condition c)
		{
			if (c.Value != null)
			{
				if (c.Operator == "like" || c.Operator == "not-like")
				{
					string strValue = c.Value as string;
					if (strValue != null && strValue.IndexOf(SearchFilterPlaceholder, StringComparison.InvariantCultureIgnoreCase) >= 0)
						return strValue;
				}
			}
			return null;
		}

		#endregion
	}

	public class Attribute
	{
		[XmlAttribute("name")]
		public string Name { get; set; }

		[XmlAttribute("aggregate")]
		public string Aggregate { get; set; }

		[XmlAttribute("latematerialize")]
		public bool LateMaterialize { get; set; }

		[XmlAttribute("options")]
		public string Options { get; set; }

		[XmlAttribute("distinct")]
		public bool Distinct { get; set; }

		[XmlAttribute("groupby")]
		public bool GroupBy { get; set; }

		[XmlAttribute("alias")]
		public string Alias { get; set; }

		[XmlAttribute("dategrouping")]
		public string DateGrouping { get; set; }

		[XmlIgnore]
		public string FullName { get; set; }

		[XmlIgnore]
		public bool LazyLookup { get; set; }

		[XmlIgnore]
		public bool IsLate { get; set; }

		[XmlIgnore]
		public MetaProperty MetaProperty { get; set; }

		/// <summary>
		/// Caches on first call. Later calls return the cached metadata even when a different
		/// parent is passed.
		/// </summary>
		public MetaProperty GetMetaProperty(Entity parent)
		{
			if (MetaProperty == null)
				MetaProperty = parent.Meta[Name];
			return MetaProperty;
		}

		public Attribute() {
		}
		public Attribute(MetaProperty meta)
        {
            this.MetaProperty = meta;
            // FullName starts equal to the metadata name.
            this.Name = FullName = meta.Name;
        }

        public Attribute Clone()
        {
            // Shallow copy: the clone shares the same MetaProperty instance.
            return (Attribute)this.MemberwiseClone();
        }

		public bool HasDateGrouping
		{
			get
			{
				return !string.IsNullOrEmpty(this.DateGrouping);
			}
		}

		public bool IsAggregate
		{
			get
			{
				return !string.IsNullOrEmpty(this.Aggregate);
			}
		}

		public bool HasAlias
		{
			get
			{
				return !string.IsNullOrEmpty(this.Alias);
			}
		}

		public override string ToString()
		{
			// Produces "name;Type", preferring FullName over Name, with "Undefined" when no
			// metadata is attached.
			return String.Join(";", FullName ?? Name, MetaProperty != null ? MetaProperty.Type.ToString() : "Undefined");
		}
	}
}
