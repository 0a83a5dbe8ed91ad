using System;
using System.Collections;
using Renvaren.UI.DalveRo;

namespace Renvaren.UI
{
	/// <summary>
	/// Interface to native list view with editable rows
	/// </summary>
	public interface IEditableListView : IListView
	{
		/// <summary>
		/// Gets or sets the HeaderTemplate index.
		/// </summary>
		/// <value>The HeaderTemplate index.</value>
		int HeaderTemplateIndex { get; set; }

		/// <summary>
		/// Inserts an editable text cell at the specified index. User must to press CTRL+Space to start editing.
		/// </summary>
		/// <param name="templateIndex">The template index of the row.</param>
		/// <param name="index">Index of the cell.</param>
		/// <param name="name">The name of the cell.</param>
		/// <param name="data">The cell data.</param>
		/// <param name="bounds">The cell bounds (use {0, 0, 0, 0} for full size).</param>
		/// <param name="anchor">The cell anchor.</param>
		/// <param name="style">The cell style.</param>
		/// <param name="maxLength">The maximum length of the string.</param>
		/// <param name="kind">The edit box kind.</param>
		/// <returns>Index of the cell, -1 on failure</returns>
		int InsertTextEditableCell(int templateIndex, int index, string name, object data, int[] bounds, ListCellAnchor anchor, ListCellStyle style, int maxLength, ItemTextBoxKind kind);

		/// <summary>
		/// Inserts an editable numeric cell at the specified index.
		/// </summary>
		/// <param name="templateIndex">The template index of the row.</param>
		/// <param name="index">Index of the cell.</param>
		/// <param name="name">The name of the cell.</param>
		/// <param name="data">The cell data.</param>
		/// <param name="bounds">The cell bounds (use {0, 0, 0, 0} for full size).</param>
		/// <param name="anchor">The cell anchor.</param>
		/// <param name="style">The cell style.</param>
		/// <param name="minimum">The minimum value.</param>
		/// <param name="maximum">The maximum value.</param>
		/// <param name="decimalPlaces">The decimal places.</param>
		/// <returns>Index of the cell, -1 on failure</returns>
		int InsertNumericEditableCell(int templateIndex, int index, string name, object data, int[] bounds, ListCellAnchor anchor, ListCellStyle style, decimal minimum, decimal maximum, int decimalPlaces);

		/// <summary>
		/// Inserts an editable date time cell at the specified index.
		/// </summary>
		/// <param name="templateIndex">The template index of the row.</param>
		/// <param name="index">Index of the cell.</param>
		/// <param name="name">The name of the cell.</param>
		/// <param name="data">The cell data.</param>
		/// <param name="bounds">The cell bounds (use {0, 0, 0, 0} for full size).</param>
		/// <param name="anchor">The cell anchor.</param>
		/// <param name="style">The cell style.</param>
		///<param name="parts">The parts of the date time control to show.</param>
		///<param name="timeIncrement">The time increment in the time part of the control in minutes.</param>
		/// <returns>Index of the cell, -1 on failure</returns>
		int InsertDateTimeEditableCell(int templateIndex, int index, string name, object data, int[] bounds, ListCellAnchor anchor, ListCellStyle style, ItemDateTimeParts parts, int timeIncrement);

		/// <summary>
		/// Inserts an editable time span cell at the specified index.
		/// </summary>
		/// <param name="templateIndex">The template index of the row.</param>
		/// <param name="index">Index of the cell.</param>
		/// <param name="name">The name of the cell.</param>
		/// <param name="data">The cell data.</param>
		/// <param name="bounds">The cell bounds (use {0, 0, 0, 0} for full size).</param>
		/// <param name="anchor">The cell anchor.</param>
		/// <param name="style">The cell style.</param>
		/// <param name="timeIncrement">The time increment.</param>
		/// <returns>Index of the cell, -1 on failure</returns>
		int InsertTimeSpanEditableCell(int templateIndex, int index, string name, object data, int[] bounds, ListCellAnchor anchor, ListCellStyle style, int timeIncrement);

		/// <summary>
		/// Inserts an editable combo box cell at the specified index.
		/// </summary>
		/// <param name="templateIndex">The template index of the row.</param>
		/// <param name="index">Index of the cell.</param>
		/// <param name="name">The name of the cell.</param>
		/// <param name="data">The cell data.</param>
		/// <param name="bounds">The cell bounds (use {0, 0, 0, 0} for full size).</param>
		/// <param name="anchor">The cell anchor.</param>
		/// <param name="style">The cell style.</param>
		/// <param name="dataSource">The data source for a combo box.</param>
		/// <param name="displayMember">The display member in the data source for a combo box.</param>
		/// <param name="valueMember">The value member in the data source for a combo box.</param>
        /// <returns>Index of the cell, -1 on failure</returns>
		int InsertComboBoxEditableCell(int templateIndex, int index, string name, object data, int[] bounds, ListCellAnchor anchor, ListCellStyle style, IList dataSource, string displayMember, string valueMember);

		/// <summary>
		/// Inserts an editable check box cell at the specified index.
		/// </summary>
		/// <param name="templateIndex">The template index of the row.</param>
		/// <param name="index">Index of the cell.</param>
		/// <param name="name">The name of the cell.</param>
		/// <param name="data">The cell data.</param>
		/// <param name="bounds">The cell bounds (use {0, 0, 0, 0} for full size).</param>
		/// <param name="anchor">The cell anchor.</param>
		/// <param name="style">The cell style.</param>
		/// <returns>Index of the cell, -1 on failure</returns>
		int InsertCheckBoxEditableCell(int templateIndex, int index, string name, object data, int[] bounds, ListCellAnchor anchor, ListCellStyle style);

		/// <summary>
		/// Removes the cell at the specified index and specified templateIndex.
		/// </summary>
		/// <param name="templateIndex">Index of the template.</param>
		/// <param name="cellIndex">Index of the cell.</param>
		void RemoveCell(int templateIndex, int cellIndex);

		/// <summary>
		/// Converts an existing cell to the editable text cell.
		/// </summary>
		/// <param name="templateIndex">Index of the template.</param>
		/// <param name="index">Index of the cell.</param>
		/// <param name="maxLength">The maximum length of the string.</param>
		/// <param name="kind">The edit box kind.</param>
		void ConvertCellToTextEditable(int templateIndex, int index, int maxLength, ItemTextBoxKind kind); 
		
		/// <summary>
		/// Converts an existing cell to the editable numeric cell.
		/// </summary>
		/// <param name="templateIndex">Index of the template.</param>
		/// <param name="index">Index of the cell.</param>
		/// <param name="minimum">The minimum value.</param>
		/// <param name="maximum">The maximum value.</param>
		/// <param name="decimalPlaces">The decimal places.</param>
        void ConvertCellToNumericEditable(int templateIndex, int index, decimal minimum, decimal maximum, int decimalPlaces);

		/// <summary>
		/// Converts an existing cell to the editable date time cell.
		/// </summary>
		/// <param name="templateIndex">Index of the template.</param>
		/// <param name="index">Index of the cell.</param>
		///<param name="parts">The parts of the date time control to show.</param>
		///<param name="timeIncrement">The time increment in the time part of the control in minutes.</param>
		void ConvertCellToDateTimeEditable(int templateIndex, int index, ItemDateTimeParts parts, int timeIncrement);

		/// <summary>
		/// Converts an existing cell to the editable time span cell.
		/// </summary>
		/// <param name="templateIndex">Index of the template.</param>
		/// <param name="index">Index of the cell.</param>
		/// <param name="timeIncrement">The time increment.</param>
		void ConvertCellToTimeSpanEditable(int templateIndex, int index, int timeIncrement);
		
		/// <summary>
		/// Converts an existing cell to the editable combo box cell.
		/// </summary>
		/// <param name="templateIndex">Index of the template.</param>
		/// <param name="index">Index of the cell.</param>
		/// <param name="dataSource">The data source for a combo box.</param>
		/// <param name="displayMember">The display member in the data source for a combo box.</param>
		/// <param name="valueMember">The value member in the data source for a combo box.</param>
        void ConvertCellToComboBoxEditable(int templateIndex, int index, IList dataSource, string displayMember, string valueMember);

		/// <summary>
		/// Occurs when editable cell's value changes.
		/// </summary>
		event EventHandler<EditChangedEventArgs> EditChanged;

		/// <summary>
		/// Occurs when initialize value for editable cell.
		/// </summary>
		event EventHandler<StartingEditEventArgs> StartingEdit;
	}

	/// <summary>
	/// Interface to native editable list view.
	/// </summary>
	public interface IEditableListView2 : IListView2
	{
		/// <summary>
		/// Occurs when editing is about to start.
		/// </summary>
		event EventHandler<EditingStartEventArgs> EditingStart;

		/// <summary>
		/// Occurs when editing is about to finish
		/// </summary>
		event EventHandler<EditingFinishEventArgs> EditingFinish;

		/// <summary>
		/// Starts the text editing field.
		/// </summary>
		/// <param name="rowIndex">Index of the row.</param>
		/// <param name="cellIndex">Index of the cell.</param>
		/// <param name="value">The value.</param>
		/// <param name="maxLength">The maximum length.</param>
		void StartTextEdit(int rowIndex, int cellIndex, string value, int maxLength);

		/// <summary>
		/// Starts the numeric editing field.
		/// </summary>
		/// <param name="rowIndex">Index of the row.</param>
		/// <param name="cellIndex">Index of the cell.</param>
        /// <param name="value">The value.</param>
		/// <param name="minimum">The minimum.</param>
		/// <param name="maximum">The maximum.</param>
		/// <param name="decimalPlaces">The decimal places.</param>
		void StartNumericEdit(int rowIndex, int cellIndex, decimal? value, decimal minimum, decimal maximum, int decimalPlaces);

		/// <summary>
		/// Starts the date-time editing.
		/// </summary>
		/// <param name="rowIndex">Index of the row.</param>
		/// <param name="cellIndex">Index of the cell.</param>
		/// <param name="value">The value.</param>
		/// <param name="parts">The time parts.</param>
		/// <param name="nullable">Whether the value can be null.</param>
		void StartDateTimeEdit(int rowIndex, int cellIndex, DateTime? value, ItemDateTimeParts parts, bool nullable);

		/// <summary>
		/// Starts the combo editing.
		/// </summary>
		/// <param name="rowIndex">Index of the row.</param>
		/// <param name="cellIndex">Index of the cell.</param>
		/// <param name="value">The value.</param>
		/// <param name="dataSource">The data source.</param>
		/// <param name="displayMember">The display member.</param>
		/// <param name="valueMember">The value member.</param>
		void StartComboEdit(int rowIndex, int cellIndex, object value, IList dataSource, string displayMember, string valueMember);
	}
}
