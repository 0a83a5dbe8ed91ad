/*
 * Declares the integer code enums for appointment, appointment completion, invoice and task
 * material records; every member has an explicit number, so casts between these enums and stored
 * int fields rely on those numbers.
 */
using System;


namespace MobileCrm.Model
{
	/// <summary>
	/// Status and priority codes of the service entities; statuses start at 1, priorities at 0.
	/// </summary>
	public enum appointmentStatus
	{
		Appointment_statuscode_1 = 1,
		Appointment_statuscode_2 = 2
	}

	public enum appointmentprioritycode
	{
		Appointment_prioritycode_0 = 0,
		Appointment_prioritycode_1 = 1,
		Appointment_prioritycode_2 = 2
	}

	public enum appointmentcompletionStatus
	{
		Appointmentcompletion_statuscode_1 = 1,
		Appointmentcompletion_statuscode_2 = 2
	}

	/// <summary>
	/// Uses the same 0 to 2 numbering as the appointment priorities but is a separate type, so
	/// values cannot be mixed without a cast.
	/// </summary>
	public enum appointmentcompletionprioritycode
	{
		Appointmentcompletion_prioritycode_0 = 0,
		Appointmentcompletion_prioritycode_1 = 1,
		Appointmentcompletion_prioritycode_2 = 2
	}

	public enum invoiceStatus
	{
		Invoice_statuscode_1 = 1,
		Invoice_statuscode_2 = 2
	}

	public enum taskmaterialStatus
	{
		Taskmaterial_statuscode_1 = 1,
		Taskmaterial_statuscode_2 = 2
	}
}
