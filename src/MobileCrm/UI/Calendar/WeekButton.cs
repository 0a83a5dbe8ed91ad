/*
 * Calendar search button that labels itself with the week number of the view's current date and,
 * when executed, moves the calendar to the week picked in its list. Both the label and the
 * navigation use the controller's week start day and week rule, so the shown number and the target
 * week agree.
 */
using Renvaren.UI;
using Renvaren.Data;

namespace MobileCrm.UI.Calendar
{
	public class WeekButton : BaseCalendarSearchButton, IListSearchButton
	{
		public string[] m_labels;
		public override string Label
		{
			get
			{
				int weekOfYear = DateTimeExt.StartOfWeek(_controller.View.CurrentDate, _controller.m_weekStartDay).GetWeekOfYear(_controller.m_weekStartDay, _controller.m_weekRule);
				return Localization.Get("Cmd.Week") + " " + weekOfYear.ToString();
			}
		}

		public string AccessibleLabel
		{
			get
			{
				return Localization.Get("Cmd.Week");
			}
		}

		public override string[] Labels
		{
			get
			{
				return m_labels;
			}
		}

		public override string Name
		{
			get
			{
				return "Week";
			}
		}

		int __value;
		public override int Value
		{
			get
			{
				return __value;
			}
			set
			{
				__value = value;
				OnChanged();
			}
		}

		public WeekButton(EntityCalendar controller) : base(controller) { }

		public override void Execute()
		{
			// Selection is zero-based, so index 0 becomes week 1 of the current date's year.
			UpdateController(null, null, DateTimeExt.GetDateFromYearAndWeek(_controller.View.CurrentDate.Year, Selection.Value + 1, _controller.m_weekStartDay, _controller.m_weekRule));
		}
	}
}
