/*
 * Contract for a Gantt view: a data source with binding names, empty-data text, a numeric-to-text
 * converter, and Show.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Renvaren.UI
{
	public interface IGanttView : IView, IFilterView
	{
		string NoDataText
		{
			get;
			set;
		}

		IEnumerable DataSource
		{
			get;
			set;
		}

		string[] Bindings
		{
			get;
			set;
		}

		Func<double, string> ValueToTextConverter
		{
			get;
			set;
		}

		void Show();
	}
}
