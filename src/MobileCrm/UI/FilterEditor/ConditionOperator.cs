using System.ComponentModel;

namespace MobileCrm.UI.FilterEditor
{
	/// <summary>
	/// The operator of the filter criteria.
	/// </summary>
	public enum ConditionOperator
	{
		/// <summary>Matches the value in the attribute.</summary>
		[Description("Equals")] Equal,
		/// <summary>Value in the attribute does not match the value of the filter criteria.</summary>
		[Description("Does Not Equal")] NotEqual,
		/// <summary>Is later than the value.</summary>
		[Description("Is Greater Than")] GreaterThan,
		/// <summary>Is earlier than the value.</summary>
		[Description("Is Less Than")] LessThan,
		/// <summary>Is the same or later than the value.</summary>
		[Description("Is Greater Than or Equal To")] GreaterEqual,
		/// <summary>Is the same or earlier than the value.</summary>
		[Description("Is Less Than or Equal To")] LessEqual,
		/// <summary>The entire value of the attribute begins with the character or characters specified in Value.
		/// Use this type of comparison when working with strings.</summary>
		[Description("Begins With")] BeginWith,
		/// <summary>The value of the attribute does not begin with the character or characters in Value.
		/// Use this type of comparison when working with strings.</summary>
		[Description("Does Not Begin With")] NotBeginWith,
		/// <summary>The entire value of the attribute ends with the character or characters specified by Value.
		/// Use this type of comparison when working with strings.</summary>
		[Description("Ends With")] EndWith,
		/// <summary>The value of the attribute does not end with the character or characters specified in Value.
		/// Use this type of comparison when working with strings.</summary>
		[Description("Does Not End With")] NotEndWith,
		/// <summary>The value of the attribute contains the character or characters specified by Value anywhere in the
		/// value.
		/// Contains is a case-insensitive match whereas like is case-sensitive.
		/// For example, "ab" contains the string "abcdefghi" and the string "123ABCDEFG".
		/// Consider using the begins-with or ends-with operator for improved performance.</summary>
		[Description("Contains")] Contain,
		/// <summary>The value of the attribute does not contain the character or characters specified by Value anywhere in the value.
		/// Use this type of comparison when working with strings.
		/// Consider using the begins-with or ends-with operator for improved performance.</summary>
		[Description("Does Not Contain")] NotContain,
		/// <summary>The value is as db null.</summary>
		[Description("Does Not Contain Data")] Null,
		/// <summary>The value is not as db null.</summary>
		[Description("Contains Data")] NotNull,
		/// <summary>
		/// The X in these operators is a count taken from the condition's value.
		/// </summary>
		[Description("Last X Days")] LastXDays,
		[Description("Next X Days")] NextXDays,
		[Description("Last X Weeks")] LastXWeeks,
		[Description("Next X Weeks")] NextXWeeks,
		[Description("Last X Months")] LastXMonths,
		[Description("Next X Months")] NextXMonths,
		[Description("Last X Years")] LastXYears,
		[Description("Next X Years")] NextXYears,
		[Description("Last X Hours")] LastXHours,
		[Description("Next X Hours")] NextXHours,
		/// <summary>
		/// The Date operators compare by calendar date or period, not by exact time.
		/// </summary>
		[Description("On")] DateOn,
		[Description("On or After")] DateOnOrAfter,
		[Description("On or Before")] DateOnOrBefore,
		[Description("Today")] DateToday,
		[Description("Yesterday")] DateYesterday,
		[Description("Tomorrow")] DateTomorrow,
		[Description("This Month")] DateThisMonth,
		[Description("Last Month")] DateLastMonth,
		[Description("Next Month")] DateNextMonth,
		[Description("This Week")] DateThisWeek,
		[Description("Last Week")] DateLastWeek,
		[Description("Next Week")] DateNextWeek,
		[Description("This Year")] DateThisYear,
		[Description("Last Year")] DateLastYear,
		[Description("Next Year")] DateNextYear,
		/// <summary>
		/// Matches values older than X units back from now.
		/// </summary>
		[Description("Older Than X Hours")] OlderThanXHours,
		[Description("Older Than X Days")] OlderThanXDays,
		[Description("Older Than X Weeks")] OlderThanXWeeks,
		[Description("Older Than X Months")] OlderThanXMonths,
		[Description("Older Than X Years")] OlderThanXYears,
		/// <summary>The value of the filter criteria contains the character or characters specified by
		/// XMLTag="value" Name="two"
		/// anywhere in the value.
		/// The Values field must be a valid list of comma-separated values.</summary>
		[Description("In")] In,
		/// <summary>
		/// Same value list as In, with the result inverted.
		/// </summary>
		[Description("NotIn")] NotIn,
		/// <summary>
		/// The User, Team and Business Unit operators compare against the current user context, not
		/// a typed value.
		/// </summary>
		[Description("Equals Current User")] EqualUser,
		[Description("Does Not Equal Current User")] NotEqualUser,
		[Description("Equals Current User's Teams")] EqualUserTeam,
		[Description("Equals Current User or User's Teams")] EqualUserOrUserTeam,
		[Description("Equals Current Business Unit")] EqualBusinessUnit,
		[Description("Does Not Equal Current Business Unit")] NotEqualBusinessUnit,

		/// <summary>
		/// Between and NotBetween have no display description, unlike the other members.
		/// </summary>
		Between,
		NotBetween,
	}
}
