using System;
using Renvaren.Controls.AdvancedList;

namespace Renvaren.UI.WindowsMobile
{
    /// <summary>
    /// Static extensions for advanced list cell
    /// </summary>
    public static class AdvancedListCellExtensions
    {
        /// <summary>
        /// Set the cell constant value.
        /// </summary>
        /// <param name="cell">The cell.</param>
        /// <param name="data">The data.</param>
        public static void SetConstant(this Renvaren.Controls.AdvancedList.Cell cell, object data)
        {
            // Only text cells apply FormatString, once, here. The cell then holds the formatted
            // string as a constant, while other cells keep the raw data.
            var textCell = cell as TextCell;
            if (textCell != null)
            {
                var format = textCell.FormatString;
                if (!String.IsNullOrEmpty(format))
                {
                    data = String.Format(format, data);
                }
            }
            cell.CellSource = new CellSource(CellSourceType.Constant, data);
        }
    }
}
