/*
 * Adapts the shared date-time control to IDetailItemDateTime. It stores a minimum and maximum
 * date, turns strings written through the untyped interface Value into DateTime values when they
 * parse, and maps the Parts setting onto the visibility of the date and time halves of the editor.
 */
using System;

using Renvaren.Controls;

namespace Renvaren.UI.WindowsRT
{
	using Renvaren;

	[ItemSerializationAttribute(typeof(DetailItemDateTimeJsonSerializer))]
	class DetailItemDateTime : Renvaren.Controls.DetailItemDateTime, IDetailItemDateTime
	{
		/// <summary>
		/// Stored and returned only by Minimum and Maximum; nothing in this class passes them on to
		/// the editor.
		/// </summary>
		private DateTime MinDate;
		private DateTime MaxDate;

		public DateTime Minimum
		{
			get { return MinDate; }
			set { MinDate = value; }
		}

		public DateTime Maximum
		{
			get { return MaxDate; }
			set { MaxDate = value; }
		}

		object IDetailItem.Value
		{
			get
			{
				return this.Value;
			}
			set
			{
				// A string that fails DateTime.TryParse is passed to Value unchanged as the raw
				// string, and non-string values are passed through untouched.
				object dtObj = value;
				string dtString = value as string;

				if (dtString != null)
				{
					DateTime dt;
					if (DateTime.TryParse(dtString, out dt))
						dtObj = dt;
				}

				this.Value = dtObj;
				// The editor is closed after every assignment through the interface, whether or
				// not the string parsed.
				CloseEditor();
			}
		}

		public ItemDateTimeParts Parts
		{
			get
			{
				// Collapsed time is checked first, so if both halves are collapsed the getter
				// reports Date rather than Time.
				ItemDateTimeParts parts = ItemDateTimeParts.DateTime;
				if (TimeVisibility == Microsoft.UI.Xaml.Visibility.Collapsed)
					parts = ItemDateTimeParts.Date;
				else if (DateVisibility == Microsoft.UI.Xaml.Visibility.Collapsed)
					parts = ItemDateTimeParts.Time;
				return parts;
			}
			set
			{
				// Only Time hides the date and only Date hides the time; DateTime, or any other
				// value, shows both halves.
				this.DateVisibility = (value == ItemDateTimeParts.Time) ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
				this.TimeVisibility = (value == ItemDateTimeParts.Date) ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
			}
		}

	}
}
