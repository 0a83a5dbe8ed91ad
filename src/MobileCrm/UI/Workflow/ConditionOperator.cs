namespace MobileCrm.UI.Workflow
{
	/// <summary>
	/// Workflow operators are a separate enum from the filter editor's ConditionOperator, and their
	/// order is different too, so convert between them by name.
	/// </summary>
	public enum ConditionOperator
	{ 
		Equal,												//Matches the value in the attribute.
		NotEqual,											//Value in the attribute does not match the value of the filter criteria.
		GreaterThan,										//Is later than the value.
		LessThan,											//Is earlier than the value.
		GreaterEqual,										//Is the same or later than the value.
		LessEqual,											//Is the same or earlier than the value.
		StartsWith,											//The entire value of the attribute begins with the character or characters specified in Value.  
		DoesNotStartsWith,									// Use this type of comparison when working with strings
		EndsWith,											//The entire value of the attribute ends with the character or characters specified by Value.  
		DoesNotEndsWith,									// Use this type of comparison when working with strings
		In,													//The value of filter criteria contains the character or characters specified by XMLTag="value" Name="two" anywhere in the value.  
		/// <summary>
		/// The value list for In and NotIn is delimited by colons, not commas as in the filter
		/// editor.
		/// </summary>
		NotIn,												// The Values field must be a valid list delimited by colon values.      
		ContainsData,										//The value is not as db null
		DoesNotContainData,									//The value is as db null
		On,
		OnOrBefore,
		OnOrAfter,
		Contains,											// The value of the attribute contains the character or characters specified by Value anywhere in the value. EXAMPLE: "ab" contains the string "abcdefghi" and the string "123ABCDEFG".
		DoesNotContain,										// The value of the attribute does not contain the character or characters specified by Value anywhere in the value.Use this type of comparison when working with strings.
		NextXHours,											// Next x hours from now.
		LastXHours,											// Last x hours from now.
		/// <summary>
		/// TypeOf and the regex operators have no counterpart in the filter editor.
		/// </summary>
		TypeOf,
		RegexMatches,
		RegexDoesNotMatch,
		EqualUser,											//The value of the referenced owner's attribute for the current user record or the attribute of anobject's related record owner matches the value for the current user or any ofthe teams to which he or she belongs.
		NotEqualUser,
		EqualUserTeam,
		EqualUserOrUserTeam,
		EqualBusinessUnit,
		NotEqualBusinessUnit,
		/// <summary>
		/// The date-range operators come last and in Next/Last pairs.
		/// </summary>
		NextXDays,
		LastXDays,
		NextXWeeks,
		LastXWeeks,
		NextXMonths,
		LastXMonths,
		NextXYears,
		LastXYears,

	}
}
