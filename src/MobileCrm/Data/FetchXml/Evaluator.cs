/*
 * Decides in memory whether a DynamicEntity satisfies a Fetch's filters. IsMatch starts at the
 * root entity, evaluates its filter, then recurses only into inner links, so outer links never
 * reject a record. Each filter combines its conditions and nested filters. Each condition resolves
 * its attribute to a repository property index, and link-qualified attributes go through a lazily
 * built map from alias to join path. Conditions then dispatch on operator and property type: like
 * patterns, option-set codes, between, relative date ranges, and a general equality and ordering
 * fallback that coerces Guids, decimals and doubles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Renvaren.Common;

namespace MobileCrm.Data.FetchXml
{
	public class Evaluator
	{
		private Fetch m_fetch;
		/// <summary>
		/// Alias to join-path map, built on the first link-qualified lookup and reused by every
		/// later call on this instance.
		/// </summary>
		private Dictionary<string, string> m_linkMap;

		public Evaluator(Fetch fetch)
		{
			m_fetch=fetch;
		}

		public bool IsMatch(DynamicEntity entity)
		{
			return EvalLink(entity, m_fetch.Entity);
		}

		private bool EvalLink(DynamicEntity entity, Entity fetchEntity)
		{
			// Link filters are evaluated with the link's alias so their attributes resolve to the
			// joined columns; the root entity passes a null alias.
			bool outerMatch=EvalFilter(entity, (fetchEntity as LinkEntity)?.Alias, fetchEntity.Filter);

			if(outerMatch && fetchEntity.Links!=null)
			{
				foreach(LinkEntity link in fetchEntity.Links)
				{
					// Only inner links are checked; a failing outer link never rejects the record.
					if(link.LinkType!="inner")
						continue;
					if(!EvalLink(entity, link))
						return false;
				}
			}
			return outerMatch;
		}

		private bool EvalFilter(DynamicEntity entity, string linkName, Filter filter)
		{
			bool gotMatch=false;
			// gotMiss starts true and any failing child clears it, so it ends true only when every
			// child matched; a filter with no children therefore passes.
			bool gotMiss=true;
			bool expectMatch=filter.Operator=="and";

			if (filter.Conditions != null)
			{
				foreach (Condition condition in filter.Conditions)
				{
					if (EvalCondition(entity, linkName, condition))
						gotMatch = true;
					else
						gotMiss = false;
				}
			}

			if (filter.Filters != null)
			{
				foreach (Filter subFilter in filter.Filters)
				{
					if (EvalFilter(entity, linkName, subFilter))
						gotMatch = true;
					else
						gotMiss = false;
				}
			}
			
			// An "and" filter needs every child to match; an "or" filter passes if any child
			// matched or there were none. Example: an or-filter whose children give true and false
			// ends with gotMiss false and gotMatch true, so it returns true.
			return gotMiss || (!expectMatch && gotMatch);
		}

		private bool EvalCondition(DynamicEntity entity, string linkName, Condition c)
		{
			string op=c.Operator;
			string propName = c.Attribute;
			// A condition's own entityname overrides the alias inherited from the enclosing link.
			if (!String.IsNullOrEmpty(c.EntityName))
				linkName = c.EntityName;
			int propIndex;
			MetaProperty meta;
			FindProperty(entity, linkName, propName, out propIndex, out meta);

			if(op=="like" || op=="not-like")
			{
				string likeValue=c.Value as string ?? string.Empty;
				// match is a bit mask: 1 for a trailing %, 2 for a leading %. Example: "%abc%"
				// gives 3 and becomes a case-insensitive contains test for "abc"; "abc" gives 0,
				// an exact case-insensitive match.
				int match=0;

				if (likeValue.Length > 0)
				{
					if (likeValue[likeValue.Length - 1] == '%')
						match = 1;
					if (likeValue[0] == '%')
						match |= 2;
				}

				bool res=false;

				// A like on a missing attribute ending in "name" retries on the base attribute,
				// dropping a preceding slash too: "owneridname" becomes "ownerid", "owner/name"
				// becomes "owner".
				if (meta == null && propName.EndsWith("name"))
				{
					int i = propName.Length - 4;
					if (i > 1 && propName[i - 1] == '/')
						--i;
					propName = propName.Substring(0, i);
					FindProperty(entity, linkName, propName, out propIndex, out meta);
				}

				if(meta!=null)
				{
					if (match != 0)
						likeValue = likeValue.Trim('%');

					string colValue=String.Empty;
					object val = entity.GetPropertyValue(propIndex, true);
					if (val != null)
						colValue = val.ToString();
					if (match == 0 && colValue.Equals(likeValue, StringComparison.OrdinalIgnoreCase))
						res = true;
					if (match == 1 && colValue.StartsWith(likeValue, StringComparison.OrdinalIgnoreCase))
						res = true;
					if (match == 2 && colValue.EndsWith(likeValue, StringComparison.OrdinalIgnoreCase))
						res = true;
					if (match == 3 && colValue.IndexOf(likeValue, StringComparison.OrdinalIgnoreCase) >= 0)
						res = true;
				}

				// The inversion also applies when no property was found, so not-like on an unknown
				// attribute is true.
				if (op == "not-like")
					res = !res;

				return res;
			}

			// An attribute absent from the repository counts as null, so only the "null" operator
			// succeeds.
			if (meta == null)
			{
				if (op == "null")
					return true;
				return false;
			}

			object entityValue=entity.GetPropertyValue(propIndex, false);

			CrmType propType=meta.Type;
			// For picklist and customer columns a stored -1 counts as no value, so it satisfies
			// "null" and fails "not-null".
			if (propType==CrmType.Picklist || propType==CrmType.Customer)
			{
				if(EvalNumber(entityValue, -1))
					entityValue=null;
			}

			if(op=="null")
				return entityValue==null;

			if(op=="not-null")
				return entityValue!=null;

			// These columns match when the stored code equals c.Value or any entry of c.Values by
			// EvalNumber. "ne" and "not-in" invert that, and any other operator is treated as a
			// plain membership test.
			if (propType == CrmType.State || propType == CrmType.Status ||
				propType == CrmType.Picklist)
			{
				object code = entityValue;
				bool res = (c.Value != null && EvalNumber(c.Value, code)) || (c.Values!= null && c.Values.Any(val => EvalNumber(val, code)));

				if(op=="ne" || op=="not-in")
					res=!res;
				return res;
			}

			if (op == "between" || op == "not-between")
			{
				// c.Values must hold at least two entries. If a pair is incomparable, Compare
				// returns null and the lifted >= and <= yield false, so between fails and
				// not-between passes.
				object lowerBound = FetchXmlToSql.ConvertValue(meta, c.Values[0]);
				object upperBound = FetchXmlToSql.ConvertValue(meta, c.Values[1]);
				object convertedval = FetchXmlToSql.ConvertValue(meta, entityValue);
				bool res = Compare(convertedval, lowerBound) >= 0 && Compare(convertedval, upperBound) <= 0;
				if (op == "not-between")
					res = !res;
				return res;
			}

			if (propType == CrmType.DateTime)
			{
				List<object> filterDates=new List<object>();
				// numDates counts trailing filterDates entries shifted to local time for
				// time-zone-independent attributes; -1 means none unless a range sets it.
				// rangeType 1 tests [start, end), 2 tests [start, end]. lessType 1 tests dt <
				// date, 2 tests dt >= date.
				int numDates=-1;
				int rangeType=0;
				int lessType=0;

				DateTime filterDate;
				bool handled=true;
				switch(op)
				{
					case "on":
						{
							filterDate=FetchXmlToSql.GetDate(c.Value);
							filterDates.Add(filterDate);
							// "on" covers one whole day: for a date D the record must fall in [D,
							// D+1 day). numDates 0 leaves these bounds unconverted.
							filterDates.Add(filterDate.AddDays(1));
							rangeType=1;
							numDates=0;
						}
						break;

					case "on-or-before":
						{
							lessType=1;
							// Adding a day and then testing strictly less includes the whole named
							// day.
							filterDate=FetchXmlToSql.GetDate(c.Value).AddDays(1);
							filterDates.Add(filterDate);
						}
						break;

					case "on-or-after":
						{
							lessType=2;
							filterDate=FetchXmlToSql.GetDate(c.Value);
							filterDates.Add(filterDate);
						}
						break;

					case "today":
						FetchXmlToSql.MakeLastThisNextDay(filterDates, 0);
						rangeType=1;
						break;

					case "yesterday":
						FetchXmlToSql.MakeLastThisNextDay(filterDates, -1);
						rangeType=1;
						break;

					case "tomorrow":
						FetchXmlToSql.MakeLastThisNextDay(filterDates, 1);
						rangeType=1;
						break;

					case "this-week":
						FetchXmlToSql.MakeLastThisNextWeek(filterDates, 0);
						rangeType=1;
						break;

					case "next-week":
						FetchXmlToSql.MakeLastThisNextWeek(filterDates, 1);
						rangeType=1;
						break;

					case "last-week":
						FetchXmlToSql.MakeLastThisNextWeek(filterDates, -1);
						rangeType=1;
						break;

					case "this-month":
						FetchXmlToSql.MakeLastThisNextMonth(filterDates, 0);
						rangeType=1;
						break;

					case "next-month":
						FetchXmlToSql.MakeLastThisNextMonth(filterDates, 1);
						rangeType=1;
						break;

					case "last-month":
						FetchXmlToSql.MakeLastThisNextMonth(filterDates, -1);
						rangeType=1;
						break;

					case "this-year":
						FetchXmlToSql.MakeLastThisNextYear(filterDates, 0);
						rangeType=1;
						break;

					case "next-year":
						FetchXmlToSql.MakeLastThisNextYear(filterDates, 1);
						rangeType=1;
						break;

					case "last-year":
						FetchXmlToSql.MakeLastThisNextYear(filterDates, -1);
						rangeType=1;
						break;

					case "olderthan-x-hours":
					case "olderthan-x-days":
					case "olderthan-x-weeks":
					case "olderthan-x-months":
					case "olderthan-x-years":
						lessType=1;
						filterDate=FetchXmlToSql.MakeTodayRelativeDate(c.Value, op ,false);
						filterDates.Add(filterDate);
						numDates=1;
						break;

					// Last-x ranges use the closed test, so the upper end itself matches; next-x
					// ranges keep the half-open test.
					case "last-x-hours":
					case "last-x-days":
					case "last-x-weeks":
					case "last-x-months":
					case "last-x-years":
						FetchXmlToSql.MakeDateTimeRange(filterDates, c.Value, op);
						rangeType=2;
						break;

					case "next-x-hours":
					case "next-x-days":
					case "next-x-weeks":
					case "next-x-months":
					case "next-x-years":
						FetchXmlToSql.MakeDateTimeRange(filterDates, c.Value, op);
						rangeType=1;
						break;

					default:
						handled=false;
						break;
				}

				// Every handled operator sets rangeType or lessType, so a handled operator always
				// returns below. Unhandled ones, such as eq on a date, fall through to the generic
				// switch.
				if(handled)
				{
					DateTime? value=(DateTime?)FetchXmlToSql.ConvertValue(meta, entityValue);

					if(!value.HasValue)
						return false;
					DateTime dt=value.Value;
					
					// Ranges other than "on" default to converting the last two entries of
					// filterDates.
					if(rangeType>0 && numDates<0)
						numDates=2;

					if (numDates > 0 && entity.Meta != null)
					{
						// The time-zone flag is read from the entity's own metadata under the
						// condition's attribute name, not from the property found above.
						MetaProperty metaProp = entity.Meta[c.Attribute];
						
						if (metaProp!= null && metaProp.Type == CrmType.DateTime && metaProp.IsTimeZoneIndependent)
						{
							for (int i = filterDates.Count - numDates; i < filterDates.Count; ++i)
								filterDates[i] =DateTime.SpecifyKind(((DateTime) filterDates[i]).ToLocalTime(), DateTimeKind.Local);
						}
					}

					if(rangeType>0)
					{
						return dt>=(DateTime)filterDates[0] && ((rangeType==1 && dt<(DateTime)filterDates[1]) || (rangeType==2 && dt<=(DateTime)filterDates[1]));
					}

					if(lessType>0)
					{
						if(lessType==1)
							return dt<(DateTime)filterDates[0];
						return dt>=(DateTime)filterDates[0];
					}
				}
			}

			// Remaining operators compare against the filter value converted with the attribute's
			// metadata. A null Compare result makes every ordering test false, and an unknown
			// operator yields false.
			object filterValue=FetchXmlToSql.ConvertValue(meta, c.Value);

			switch(op)
			{
				case "eq":
					return ValueEquals(entityValue, filterValue);

				case "ne":
					return !ValueEquals(entityValue, filterValue);

				case "le":
					return Compare(entityValue, filterValue) <= 0;

				case "lt":
					return Compare(entityValue, filterValue) < 0;

				case "ge":
					return Compare(entityValue, filterValue) >= 0;

				case "gt":
					return Compare(entityValue, filterValue) > 0;

				case "ne-userid":
					// User, team and business-unit operators go through ValueEquals, so a
					// reference and a bare Guid with the same Id match.
					return !ValueEquals(entityValue, Configuration.Instance.Settings.SystemUserId);

				case "eq-userid":
					return ValueEquals(entityValue, Configuration.Instance.Settings.SystemUserId);

				case "eq-userteams":
					var teams = Configuration.Instance.Settings.Teams;
					return teams != null && teams.Any(t => ValueEquals(entityValue, t));

				case "eq-useroruserteams":
					var teams2 = Configuration.Instance.Settings.Teams;
					return ValueEquals(entityValue, Configuration.Instance.Settings.SystemUserId) || (teams2 != null && teams2.Any(t => ValueEquals(entityValue, t)));

				case "eq-businessid":
					return ValueEquals(entityValue, Configuration.Instance.Settings.BusinessUnitId);

				case "ne-businessid":
					return !ValueEquals(entityValue, Configuration.Instance.Settings.BusinessUnitId);
			}
			return false;
		}

		/// <summary>
		/// Returns the repository index and metadata for propName, or -1 and null. With a link
		/// name, it accepts a property whose short Name matches and whose FullName prefix before
		/// the first dot is an alias mapping to the same join path, so two aliases of one join
		/// resolve alike.
		/// </summary>
		private bool FindProperty(DynamicEntity entity, string linkName, string propName, out int propIndex, out MetaProperty propMeta)
		{
			propMeta=null;
			propIndex=-1;
			PropertyDescriptorCollection props=entity.Repository.Properties;

			if (!string.IsNullOrEmpty(linkName))
			{
				BuildLinkMap();
				string linkFullName=linkName;
				// An alias missing from the map leaves linkFullName null, which matches no
				// property.
				m_linkMap.TryGetValue(linkName, out linkFullName);

				for (int i=0;i<props.Count;i++)
				{
					var prop=props[i];

					if(prop.Name!=propName)
						continue;
					int dotIndex=prop.FullName.IndexOf('.');

					if(dotIndex<=0)
						continue;

					string nestedLinkFullname;
					string nestedLinkName=prop.FullName.Substring(0, dotIndex);

					if(!m_linkMap.TryGetValue(nestedLinkName, out nestedLinkFullname))
						continue;

					if(nestedLinkFullname!=linkFullName)
						continue;

					propMeta=prop.MetaProperty;
					propIndex=i;
					return true;
				}
				return false;
			}

			if (props.TryGetIndex(propName, out propIndex))
			{
				propMeta = props[propIndex].MetaProperty;
				return true;
			}
			return false;
		}

		/// <summary>
		/// After object.Equals, a value that reads as a Guid requires the other to read as the same
		/// Guid; otherwise both are tried as decimal, then as double. Example: 5 (int) and "5" both
		/// coerce to decimal 5 and are equal.
		/// </summary>
		private static bool ValueEquals(object a, object b)
		{
			if (object.Equals(a, b))
				return true;

			Guid? aGuid=CoerceToGuid(a);

			if(aGuid!=null)
			{
				Guid? bGuid=CoerceToGuid(b);
				// A Guid-like a against a non-Guid b is unequal, and numeric coercion is not
				// tried.
				if(aGuid.HasValue != bGuid.HasValue)
					return false;
				if (!aGuid.HasValue)
					return true;
				return aGuid.Value==bGuid.Value;
			}

			decimal? aDecimal=CoerceToDecimal(a);
			decimal? bDecimal=CoerceToDecimal(b);
			if(aDecimal.HasValue && bDecimal.HasValue)
				return aDecimal.Value==bDecimal.Value;

			double? aDouble=CoerceToDouble(a);
			double? bDouble=CoerceToDouble(b);
			if(aDouble.HasValue && bDouble.HasValue)
				return aDouble.Value==bDouble.Value;

			return false;
		}

		private static Guid? CoerceToGuid(object a)
		{
			// References contribute their Id, so a lookup value equals its target's Guid or that
			// Guid's string form.
			var once=a as IReference;

			if(once!=null)
				return once.Id;

			var guid=a as Guid?;
			
			if(guid!=null)
				return guid;
			
			var str=a as string;
			Guid g;
			
			if(str!=null && Guid.TryParse(str, out g))
				return g;
			
			return null;
		}

		/// <summary>
		/// Only decimal, int and invariant-culture numeric strings convert; other types, long
		/// included, give null.
		/// </summary>
		private static decimal? CoerceToDecimal(object a)
		{
			{
				var c=a as decimal?;
				if(c!=null)
					return c.Value;
			}

			{
				var i=a as int?;
				if(i.HasValue)
					return i.Value;
			}

			{
				var s=a as string;
				decimal d;
				if(s!=null && decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
					return d;
			}
			return null;
		}

		/// <summary>
		/// Only double, int and invariant-culture numeric strings convert; anything else gives
		/// null.
		/// </summary>
		private static double? CoerceToDouble(object a)
		{
			{
				var d=a as double?;
				if(d!=null)
					return d.Value;
			}

			{
				var i=a as int?;
				if(i.HasValue)
					return i.Value;
			}

			{
				var s=a as string;
				double d;
				if(s!=null && double.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d))
					return d;
			}
			return null;
		}

		/// <summary>
		/// Returns null when neither strings, decimals, doubles nor IComparable give an ordering.
		/// Exceptions from CompareTo, such as on mismatched types, become null.
		/// </summary>
		private static int? Compare(object a, object b)
		{
			string aStr=a as string;
			string bStr=b as string;

			if(aStr!=null && bStr!=null)
				return string.Compare(aStr, bStr, StringComparison.OrdinalIgnoreCase);

			decimal? aDecimal=CoerceToDecimal(a);
			decimal? bDecimal=CoerceToDecimal(b);
			if(aDecimal.HasValue && bDecimal.HasValue)
				return aDecimal.Value.CompareTo(bDecimal.Value);

			double? aDouble=CoerceToDouble(a);
			double? bDouble=CoerceToDouble(b);
			if(aDouble.HasValue && bDouble.HasValue)
				return aDouble.Value.CompareTo(bDouble.Value);

			var comparableA=a as IComparable;

			if(comparableA!=null)
			{
				try
				{
					return comparableA.CompareTo(b);
				}
				catch
				{
				}
			}
			return null;
		}

		/// <summary>
		/// Two nulls are equal and one null is not. Otherwise it tries Equals, then compares both
		/// values converted to long, and a failed conversion means unequal. Example: stored 3L and
		/// filter "3" both become 3 and match.
		/// </summary>
		private static bool EvalNumber(object o, object value)
		{
			if (o == null || value == null)
				return o == value;

			if (value.Equals(o))
				return true;

			// MSSQL Compact may return long instead of int
			try
			{
				long longVal = Convert.ToInt64(o, CultureInfo.InvariantCulture);
				long longCompare = Convert.ToInt64(value, CultureInfo.InvariantCulture);
				return longVal == longCompare;
			}
			catch { }

			return false;
		}

		private void BuildLinkMap()
		{
			// The map is built once per Evaluator, so later changes to the fetch's links are not
			// picked up.
			if (m_linkMap!=null)
				return;
			m_linkMap=new Dictionary<string, string>();
			RecursiveBuildLinkMap(m_fetch.Entity, m_fetch.Entity.Name);
		}

		private void RecursiveBuildLinkMap(Entity entity, string prefix)
		{
			List<LinkEntity> links=entity.Links;

			if(links!=null)
			{
				foreach(LinkEntity link in links)
				{
					// Each alias maps to its path from the root. For example, root account with
					// link contact from parentcustomerid to accountid gives
					// "account-contact|parentcustomerid=accountid". Nested links extend their
					// parent's path, and a repeated alias keeps the last path.
					string namePath=prefix+"-"+link.Name+"|"+link.From+"="+link.To;
					m_linkMap[link.Alias]=namePath;
					RecursiveBuildLinkMap(link, namePath);
				}
			}
		}
	}
}
