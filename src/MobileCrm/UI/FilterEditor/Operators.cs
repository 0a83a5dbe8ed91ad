/*
 * Supplies display text for condition operators, the number of values each operator takes, and
 * groups of operators. The condition editor calls Arity to choose between zero, one and two value
 * fields. It checks DateTimeOps to build value editors for date operators without property
 * metadata.
 */
using System.ComponentModel;
using MobileCrm.Data;

namespace MobileCrm.UI.FilterEditor
{
    static class Operators
	{
        /// <summary>
        /// Returns text from the first source that yields one. First comes a localized entry keyed
        /// "Operator." plus the enum name. Next come fixed symbols for the six comparisons and the
        /// two null checks. Then comes the member's Description attribute, and finally the enum
        /// name itself. For example, NotEqual with no localized entry gives "!=".
        /// </summary>
        public static string ToString(ConditionOperator op)
        {

            string localizedText = Localization.GetTextOrDefault("Operator." + op, null);
            if (!string.IsNullOrEmpty(localizedText))
                return localizedText;

            switch (op)
            {
                case ConditionOperator.Equal: return "=";
                case ConditionOperator.NotEqual: return "!=";
                case ConditionOperator.GreaterThan: return ">";
                case ConditionOperator.GreaterEqual: return ">=";
                case ConditionOperator.LessThan: return "<";
                case ConditionOperator.LessEqual: return "<=";
                case ConditionOperator.Null: return "is Null";
                case ConditionOperator.NotNull: return "is not Null";
                default:
                    string label = op.ToString();
                    // Looks up the enum member by name to read its Description attribute; a member
                    // without one keeps its plain name.
                    var memInfo = op.GetType().GetMember(label);
                    if (memInfo.Length != 0)
                    {
                        object[] customAttributes = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
                        if (customAttributes.Length != 0)
                            label = ((DescriptionAttribute)customAttributes[0]).Description;
                    }
                    return label;
            }
        }

        /// <summary>
        /// Returns 0 for the null checks, the fixed relative dates such as DateToday, and the user,
        /// team and business unit operators. Between and NotBetween return 2. Every other operator
        /// returns 1, including the count-based ones such as LastXDays. For example, NotBetween
        /// yields 2, so the editor adds a second value field.
        /// </summary>
        public static int Arity(this ConditionOperator op)
        {
			if(op == ConditionOperator.Null || op == ConditionOperator.NotNull || op == ConditionOperator.DateToday || op == ConditionOperator.DateYesterday 
			   || op == ConditionOperator.DateNextWeek || op == ConditionOperator.DateLastWeek || op == ConditionOperator.DateThisWeek || op == ConditionOperator.DateTomorrow
			   || op == ConditionOperator.DateNextMonth || op == ConditionOperator.DateLastMonth || op == ConditionOperator.DateThisMonth || op == ConditionOperator.DateNextYear 
			   || op == ConditionOperator.DateLastYear || op == ConditionOperator.DateThisYear || op == ConditionOperator.EqualUser || op == ConditionOperator.NotEqualUser 
			   || op == ConditionOperator.EqualUserTeam || op == ConditionOperator.EqualUserOrUserTeam || op == ConditionOperator.EqualBusinessUnit || op == ConditionOperator.NotEqualBusinessUnit)
                return 0;

			if (op == ConditionOperator.Between || op == ConditionOperator.NotBetween)
                return 2;

            return 1;
        }
        /// <summary>
        /// True for operators counted in hours, days, weeks, months or years, reaching backward,
        /// forward or "older than". All of these have arity 1.
        /// </summary>
        public static bool IsDateTimeRangeOperator(this ConditionOperator op)
        {
            return op == ConditionOperator.LastXDays || op == ConditionOperator.NextXDays || op == ConditionOperator.LastXWeeks
            || op == ConditionOperator.NextXWeeks || op == ConditionOperator.LastXMonths || op == ConditionOperator.NextXMonths
            || op == ConditionOperator.LastXYears || op == ConditionOperator.NextXYears
            || op == ConditionOperator.LastXHours || op == ConditionOperator.NextXHours
            || op == ConditionOperator.OlderThanXHours || op == ConditionOperator.OlderThanXDays || op == ConditionOperator.OlderThanXWeeks
            || op == ConditionOperator.OlderThanXMonths || op == ConditionOperator.OlderThanXYears;
        }

        public static ConditionOperator[] EqualityOps = { ConditionOperator.Equal, ConditionOperator.NotEqual };
        /// <summary>
        /// Contains every operator that IsDateTimeRangeOperator accepts, plus DateOn,
        /// DateOnOrAfter, DateOnOrBefore and the fixed relative dates.
        /// </summary>
        public static ConditionOperator[] DateTimeOps = {
            ConditionOperator.DateOn, ConditionOperator.DateOnOrAfter, ConditionOperator.DateOnOrBefore,
            ConditionOperator.DateYesterday, ConditionOperator.DateToday, ConditionOperator.DateTomorrow,
            ConditionOperator.DateNextWeek, ConditionOperator.DateLastWeek, ConditionOperator.DateThisWeek,
            ConditionOperator.DateNextMonth, ConditionOperator.DateLastMonth, ConditionOperator.DateThisMonth,
            ConditionOperator.DateNextYear, ConditionOperator.DateLastYear, ConditionOperator.DateThisYear,
            ConditionOperator.LastXHours, ConditionOperator.NextXHours, ConditionOperator.LastXDays, ConditionOperator.NextXDays, 
            ConditionOperator.LastXWeeks, ConditionOperator.NextXWeeks,
            ConditionOperator.LastXMonths, ConditionOperator.NextXMonths,
            ConditionOperator.LastXYears, ConditionOperator.NextXYears,
            ConditionOperator.OlderThanXHours, ConditionOperator.OlderThanXDays, ConditionOperator.OlderThanXWeeks,
            ConditionOperator.OlderThanXMonths, ConditionOperator.OlderThanXYears
        };
        /// <summary>
        /// Ordering comparisons only; Between and NotBetween are not in this group.
        /// </summary>
        public static ConditionOperator[] IntegralCompareOps = { ConditionOperator.GreaterThan, ConditionOperator.LessThan, ConditionOperator.GreaterEqual, ConditionOperator.LessEqual };
        public static ConditionOperator[] StringOps = { ConditionOperator.Contain, ConditionOperator.NotContain, ConditionOperator.BeginWith, ConditionOperator.NotBeginWith, ConditionOperator.EndWith, ConditionOperator.NotEndWith };
    }
}
