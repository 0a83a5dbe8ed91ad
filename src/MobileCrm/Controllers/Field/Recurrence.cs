using MobileCrm.Data;

namespace MobileCrm.Controllers.Field
{
	/// <summary>
	/// Typed wrapper over the "renvaren_recurrence" record: a recurrence rule (appointment-style fields
	/// recurrencepatterntype, interval, daysofweekmask, patternstartdate, patternenddate ...) of the record in
	/// renvaren_relatedid.
	/// </summary>
	public class Recurrence : DynamicEntity
	{
		public Recurrence() : base("renvaren_recurrence")
		{
		}
	}
}
