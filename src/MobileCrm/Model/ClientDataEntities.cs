/*
 * Declares only enumerations, with no methods or shared state. The Model namespace holds paired
 * state and status codes for several record kinds: state codes are 0 and 1, status codes are 1 and
 * 2. The Util namespace holds tags for a binary JSON form, validation levels, labor and expense
 * cost and transaction kinds, task response kinds and appointment kinds.
 */
using System;


namespace MobileCrm.Model
{
	/// <summary>
	/// Status members start at 1 while state members start at 0, so a status value cast from a
	/// state number can be out of range.
	/// </summary>
	public enum unitofmeasureStatus
	{
		Unitofmeasure_statuscode_1 = 1,
		Unitofmeasure_statuscode_2 = 2
	}

	public enum userdefine1State
	{
		Userdefine1_statecode_0 = 0,
		Userdefine1_statecode_1 = 1
	}

	public enum userdefine1Status
	{
		Userdefine1_statuscode_1 = 1,
		Userdefine1_statuscode_2 = 2
	}

	public enum userdefine2State
	{
		Userdefine2_statecode_0 = 0,
		Userdefine2_statecode_1 = 1
	}

	public enum userdefine2Status
	{
		Userdefine2_statuscode_1 = 1,
		Userdefine2_statuscode_2 = 2
	}

	public enum userdefinelabelState
	{
		Userdefinelabel_statecode_0 = 0,
		Userdefinelabel_statecode_1 = 1
	}

	public enum userdefinelabelStatus
	{
		Userdefinelabel_statuscode_1 = 1,
		Userdefinelabel_statuscode_2 = 2
	}

	public enum vendorState
	{
		Vendor_statecode_0 = 0,
		Vendor_statecode_1 = 1
	}

	public enum vendorStatus
	{
		Vendor_statuscode_1 = 1,
		Vendor_statuscode_2 = 2
	}

	public enum workcrewState
	{
		Workcrew_statecode_0 = 0,
		Workcrew_statecode_1 = 1
	}

	public enum workcrewStatus
	{
		Workcrew_statuscode_1 = 1,
		Workcrew_statuscode_2 = 2
	}

	public enum workcrewemployeeState
	{
		Workcrewemployee_statecode_0 = 0,
		Workcrewemployee_statecode_1 = 1
	}

	public enum workcrewemployeeStatus
	{
		Workcrewemployee_statuscode_1 = 1,
		Workcrewemployee_statuscode_2 = 2
	}
}


namespace MobileCrm.Util
{
	/// <summary>
	/// Numbering starts at 1, so default(JSONBinaryTag), which is 0, matches no member.
	/// </summary>
	public enum JSONBinaryTag
	{
		Array = 1,
		Class = 2,
		Value = 3,
		IntValue = 4,
		DoubleValue = 5,
		BoolValue = 6,
		FloatValue = 7
	};

	/// <summary>
	/// Validator level
	/// </summary>
	public enum ValidationLevel
	{
		/// <summary>
		/// Values are implicit: Optional is 0, Warning 1, Required 2; reordering members changes
		/// their numbers.
		/// </summary>
		Optional,
		Warning,
		Required
	};

	/// <summary>
	/// Expense Types
	/// </summary>
	public enum LaborExpenseCostType
	{
		Labor = 1,
		Expense = 2,
		Travel =3,
		OOP = 4
	}

	/// <summary>
	/// Expense Transaction Types
	/// </summary>
	public enum LaborExpenseTransactionType
	{
		/// <summary>
		/// Service is 0, so it is the default value of this enum.
		/// </summary>
		Service = 0,
		Unbilled = 1,
		JobCost = 2,
		Unknown = 3
	}

	/// <summary>
	/// Task Response Type
	/// </summary>
	public enum TaskResponseType
	{
		/// <summary>
		/// Starts at 1, so 0 matches no member.
		/// </summary>
		Boolean = 1,
		Text = 2,
		Number1 = 3,
		Number2 = 4,
		Number3 = 5,
		DropDownList = 6,
		DropwDownListWithText = 7
	};
	public enum AppointmentType
	{
		/// <summary>
		/// All is 0, making it the default value.
		/// </summary>
		All = 0,
		ServiceAppointment = 1,
		TechicianActivity = 2,
		JobAppointment = 3,
		Travel = 4
	};
}
