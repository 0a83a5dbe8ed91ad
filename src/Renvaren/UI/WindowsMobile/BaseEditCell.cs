using System;
using Renvaren.Controls.AdvancedList;
using System.Drawing;

namespace Renvaren.UI.WindowsMobile
{
	/// <summary>
	/// Base edit cell. Should be used as a base class
	/// to create an editor cell that supports ValueConverter.
	/// </summary>
    class BaseEditCell : BaseTextCell
    {
		/// <summary>
		/// Gets or sets a value indicating that cell editor should be
		/// automatically opened after the cell was clicked.
		/// </summary>
		/// <value><c>true</c> if edit on click; otherwise, <c>false</c>.</value>
        public bool EditOnClick { get; set; }

        protected override string GetText(object data)
        {
            return base.GetText(data);
        }

		/// <summary>
		/// Begins the edit.
		/// </summary>
		/// <param name="rowIndex">Index of the row to edit</param>
        public void BeginEdit(int rowIndex)
        {
            // Editing needs a BoundRow in Parent.DataRows and a ListView as Parent.Parent,
            // otherwise the casts throw.
            var row = (BoundRow)(Parent.DataRows[rowIndex]);
            var data = row.Data;
            ListView list = (ListView)this.Parent.Parent;

            // A true result cancels the edit before scrolling or showing the editor.
            if (list.OnEditableCellStartingEdit(rowIndex, data, this.CellSource.ColumnName))
                return;

            // The row is scrolled into view first so the editor opens on a visible row.
            this.Parent.EnsureVisible(rowIndex);
            this.ShowEditor(rowIndex, row.Data);
        }

        /// <summary>
        /// Cached position among the owner's cell templates. -1 means not yet found, so the lookup
        /// repeats until it succeeds.
        /// </summary>
        private int m_cellIndex = -1;
        protected Rectangle GetBounds(int rowIndex)
        {
            if (m_cellIndex < 0)
            {
                m_cellIndex = this.Owner.CellTemplates.IndexOf(this);
            }
            return this.Parent.GetCellBounds(rowIndex, m_cellIndex);
        }

		/// <summary>
		/// Opens the editor when <see cref="EditOnClick"/> is true.
		/// </summary>
		/// <param name="e">the event args</param>
        protected override void OnCellEntered(Renvaren.Controls.AdvancedList.CellEnteredEventArgs e)
        {
            base.OnCellEntered(e);
            if (this.EditOnClick)
            {
                this.BeginEdit(e.Row.Index);
            }
        }

		/// <summary>
		/// Shows the editor.
		/// </summary>
		/// <param name="rowIndex">Index of the row.</param>
		/// <param name="data">The data for this row.</param>
        protected virtual void ShowEditor(int rowIndex, object data)
        {
        }

		/// <summary>
		/// Gets the value of the data object according to the <see cref="Renvaren.Controls.AdvancedList.CellSource.ColumnName"/>.
		/// </summary>
		/// <param name="dataObject">The data object.</param>
		/// <returns>the value associated with the column of this cell</returns>
        protected object GetValue(object dataObject)
        {
            // ColumnName must name a public property of the data object.
            return dataObject.GetType().GetProperty(this.CellSource.ColumnName).GetValue(dataObject, null);
        }

		/// <summary>
		/// Sets the value of the data object according to the <see cref="Renvaren.Controls.AdvancedList.CellSource.ColumnName"/>.
		/// </summary>
		/// <param name="rowIndex">Index of the row.</param>
		/// <param name="value">The value.</param>
        public void SetValue(int rowIndex, object value)
        {
            var row = (BoundRow)(Parent.DataRows[rowIndex]); // read data object from bound row
            var dataObject = row.Data;
            var prop = dataObject.GetType().GetProperty(this.CellSource.ColumnName);
            // Null skips conversion and is assigned as is. On a failed conversion the original
            // value is passed on unchanged.
            if (value != null)
            {
                try
                {
                    value = Convert.ChangeType(value, prop.PropertyType.StripNullable());
                }
                catch
                {
                    // Ignore conversion error. It might not be possible
                    // to convert on the client due to 
                    // different locale settings on device and web server side
                }
            }
            dataObject.GetType().GetProperty(this.CellSource.ColumnName).SetValue(dataObject, value, null);
            // The row is updated and listeners are notified only after the property is set, so
            // handlers see the new value.
            row.Update();  // update bound row
            ListView list = (ListView)this.Parent.Parent;
            list.OnEditableCellValueChanged(rowIndex, dataObject, this.CellSource.ColumnName);
        }
    }
}
