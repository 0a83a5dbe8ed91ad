/*
 * Grid position and span of an answer field, parsed from text in the form
 * "column,row,colspan,rowspan", with defaults of column 0, row 0 and spans of 1.
 */
namespace MobileCrm.UI.Questionnaire
{
    using System;

    /// <summary>
    /// Represent Layout of the answer field visual elements.
    /// </summary>
    public class GridLayout
    {
        public int Column { get; set; }
        public int Row { get; set; }
        public int ColSpan { get; set; }
        public int RowSpan { get; set; }

        public GridLayout(string strLayout)
        {
            Column = 0;
            Row = 0;
            ColSpan = 1;
            RowSpan = 1;
            if (!String.IsNullOrEmpty(strLayout))
            {
                String[] arPos = strLayout.Split(',');
                // With fewer than four parts every default stays. Each part that fails to parse
                // keeps its default, so "2,x,3,1" gives column 2, row 0, colspan 3 and rowspan 1.
                if (arPos.Length > 3)
                {
                    if (Int32.TryParse(arPos[0], out int col))
                        Column = col;
                    if (Int32.TryParse(arPos[1], out int row))
                        Row = row;
                    if (Int32.TryParse(arPos[2], out int lspan))
                        ColSpan = lspan;
                    if (Int32.TryParse(arPos[3], out int cspan))
                        RowSpan = cspan;
                }
            }
        }
    }
}
