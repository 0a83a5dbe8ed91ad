using System;

namespace Renvaren.UI
{
	/// <summary>
	/// Provides data for button event.
	/// </summary>
	public class ListButtonEventArgs : EventArgs
	{
		/// <summary>
		/// Represents a clicked button name.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Represents a row, in which button was pressed.
		/// </summary>
		public int Row { get; set; }
	}

	///<summary>
	/// Provides data for the EditingStart event
	///</summary>
	public class EditingStartEventArgs : EventArgs
	{
		///<summary>
		/// Creates new instance.
		///</summary>
		public EditingStartEventArgs() {
			// Defaults to true, so handlers for checkboxes or spin buttons must set it to false to
			// let the row be selected.
			CancelRowSelect = true;
		}

		///<summary>
		/// Kind of <see cref="Renvaren.UI.GVM.ITableListView"/> action that caused editing.
		///</summary>
		public ListCellKind Action { get; set; }
		///<summary>
		/// Repressents cell index
		///</summary>
		public int Cell { get; set; }
		///<summary>
		/// Represents a row index of the list where cell editing is requested.
		///</summary>
		public int Row { get; set; }
		///<summary>
		/// Represents cell binding object.
		///</summary>
		public object Binding { get; set; }
		///<summary>
		/// Should be true if the event was caused by the keyboard
		///</summary>
		public bool FromKeyboard { get; set; }
		/// <summary>
		/// Represents if row select event should be canceled. 
		/// Preferably use true when handling cell editing, otherwise false for checkboxes and spin buttons.
		/// </summary>
		public bool CancelRowSelect { get; set; }

        /// <summary>
        /// True if event was caused by an action in the javascript context.
        /// </summary>
        public bool FromJavascript { get; set; }
	}

	///<summary>
	///Provides data for the EditingFinish event.
	///</summary>
	public class EditingFinishEventArgs : EventArgs
	{
		///<summary>
		/// Kind of <see cref="Renvaren.UI.GVM.ITableListView"/> action that caused editing.
		///</summary>
		public ListCellKind Action { get; set; }
		///<summary>
		/// Repressents cell index
		///</summary>
		public int Cell { get; set; }
		///<summary>
		/// Represents a row where changes were made
		///</summary>
		public int Row { get; set; }
		///<summary>
		/// Represents a object that is inside of cell
		///</summary>
		public object Binding { get; set; }
		///<summary>
		/// Represents a new changes value
		///</summary>
		public object EditValue { get; set; }
	}

	/// <summary>
	/// Provides data for the CellClicked event.
	/// </summary>
	public class CellClickEventArgs : EventArgs
	{
		/// <summary>
		/// Cell index when click received.
		/// </summary>
		public int Cell { get; set; }
		/// <summary>
		/// Row index when click received.
		/// </summary>
		public int Row { get; set; }
		/// <summary>
		/// Represents the hovered row by user.
		/// </summary>
		public object Binding { get; set; }
		/// <summary>
		/// Represents a <see cref="GvmAttributes"/> object.
		/// </summary>
		public object Data { get; set; }
		/// <summary>
		/// Represents if row select event should be canceled. 
		/// Preferably use true when handling cell editing, otherwise false for checkboxes and spin buttons.
		/// </summary>
		public bool CancelRowSelect { get; set; }
		/// <summary>
		/// Should be true if the event was caused by the keyboard
		/// </summary>
		public bool FromKeyboard { get; set; }
	}

	///<summary>
	/// Provides data for the DataChanged event.
	///</summary>
	public class EditChangedEventArgs : EventArgs
	{
		///<summary>
		/// Represents a row where data changes.
		///</summary>
		public int Row { get; set; }
		///<summary>
		/// Represents a binding object to cell where data changes.
		///</summary>
		public object Binding { get; set; }
		///<summary>
		/// Represents a new edited data.
		///</summary>
		public object Data { get; set; }
	}

	///<summary>
	/// Provides data for the StartingEdit event
	///</summary>
	public class StartingEditEventArgs : System.ComponentModel.CancelEventArgs
	{
		///<summary>
		/// Represents a row that user is trying to change.
		///</summary>
		public int Row { get; set; }
		///<summary>
		/// Represents a binding object to cell that user is trying to change.
		///</summary>
		public object Binding { get; set; }
		///<summary>
		/// Represents a data to change.
		///</summary>
		public object Data { get; set; }
	}

	///<summary>
	/// Provides data for the InnerRowClick event
	///</summary>
	public class InnerRowClickEventArgs : EventArgs
	{
		/// <summary>
		/// Represents clicked row.
		/// </summary>
		public int Row { get; set; }
		/// <summary>
		/// Represents clicked inner row.
		/// </summary>
		public int InnerRow { get; set; }
	}

	/// <summary>
	/// Provides data for <see cref="IListSearchButton"/> click event.
	/// </summary>
	public class SearchButtonClickEventArgs : EventArgs
	{
		/// <summary>
		/// A 0-based index of the button that raised the click event.
		/// </summary>
		public int Index { get; set; }
		/// <summary>
		/// <see cref="IListSearchButton"/> that raised the click event.
		/// </summary>
		public IListSearchButton Button { get; set; }
	}

	/// <summary>
	/// Used when defining custom cell drawing style.
	/// </summary>
	public class ListViewCell
	{
		/// <summary>
		/// Cell style.
		/// </summary>
		public ListCellStyle Style { get; set; }
	}
}
