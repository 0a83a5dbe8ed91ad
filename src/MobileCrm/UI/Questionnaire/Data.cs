using System;
using System.Collections.Generic;

using Renvaren.UI;
using MobileCrm.Data;
using Renvaren;
using Renvaren.Drawing;

namespace MobileCrm.UI.Questionnaire
{
	#region JSON field masks
	/// <summary>
	/// Defines what question properties shod be included in a JSON requests.
	/// </summary>
	[Flags]
	public enum JsonQuestionFieldsMask
	{
		/// <summary>
		/// Each field is one bit, so masks combine with bitwise OR; None requests no properties.
		/// </summary>
		None = 0x00,
		Label = 0x01,
		Description = 0x02,
		Visible = 0x04,
		Required = 0x08,
		ValueLabel = 0x10,
		ShowOnReport = 0x20,
		AnsweredOn = 0x40,
		Index = 0x80,
		Style = 0x100,
		/// <summary>
		/// All sets the low 16 bits, covering every defined field plus room for new ones up to
		/// 0x8000.
		/// </summary>
		All = 0xffff
	}

	/// <summary>
	/// Defines what group properties shod be included in a JSON requests.
	/// </summary>
	[Flags]
	public enum JsonGroupFieldsMask
	{
		/// <summary>
		/// Same layout as the question mask: one bit per group property.
		/// </summary>
		None = 0x00,
		Label = 0x01,
		Description = 0x02,
		Visible = 0x04,
		Expanded = 0x08,
		All = 0xffff
	}

	/// <summary>
	/// Defines what properties about the questionnaire should be included in a JSON requests.
	/// </summary>
	[Flags]
	public enum JsonQuestionnaireFieldsMask
	{
		/// <summary>
		/// One bit per questionnaire property, combined with bitwise OR.
		/// </summary>
		None = 0x00,
		AnsweredOn = 0x01,
		CreatedBy = 0x02,
		CreatedById = 0x04,
		TemplateId = 0x08,
		ScoreLabel = 0x10,
		All = 0xffff
	}
	#endregion JSON field masks

	public enum LayoutType
	{
		/// <summary>
		/// Unknown is -1 so List starts at zero and is the default value.
		/// </summary>
		Unknown = -1,
		List,
		Grid
	}

	public enum GroupExpandMode
	{
		Default,
		SingleExpanded
	}

	internal enum HoustonGuideDisplayAsOption
	{
		Link,
		Button
	}

	internal enum ReportSelectionKind
	{
		Automatic,
		Generic,
		Custom
	}

	public enum ReuseMode
	{
		Never,
		FirstMatch,
		AskUser,
		UserSelect
	}

	public enum SelectLanguageMode
	{
		Automatic,
		Manual
	}

	public enum ValidateOnMode
	{
		Completed,
		Save
	}

	public enum VirtualQuestionType
	{
		/// <summary>
		/// Unknown is -1, leaving Button as the zero default.
		/// </summary>
		Unknown = -1,
		Button,
		Grid
	}
}
