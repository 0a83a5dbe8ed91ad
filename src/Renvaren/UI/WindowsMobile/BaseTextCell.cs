/*
 * A list text cell whose displayed string can come from a pluggable converter instead of the base
 * formatting, and which draws that string itself with alignment, ellipsis trimming and a wrapping
 * fallback. DrawContent asks GetText for the string. GetText hands the converter both the bound
 * row's data object and the cell's own value, so text can be derived from other fields of the row.
 * The copy constructor and Clone carry the converter over, so cloned cells render the same way.
 */
using System;
using Renvaren.Controls.AdvancedList;
using System.Drawing;

namespace Renvaren.UI.WindowsMobile
{
	/// <summary>
	/// Base cell that supports ValueConverter.
	/// </summary>
    class BaseTextCell : TextCell
    {
        public BaseTextCell()
        {
        }

        public BaseTextCell(BaseTextCell copy)
            : base(copy)
        {
            // Only the delegate reference is copied, so the clone and the original call the same
            // converter instance.
            this.ValueConverter = copy.ValueConverter;
        }

        public override Cell Clone()
        {
            return new BaseTextCell(this);
        }

		/// <summary>
		/// Gets or sets the value converter.
		/// </summary>
		/// <value>The value converter.</value>
        public Func<object, object, object> ValueConverter { get; set; }

		/// <summary>
		/// Returns the string that should be drawn.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <returns>string representation of the <paramref name="data"/></returns>
        protected override string GetText(object data)
        {
            var valueConverter = this.ValueConverter;
            if (valueConverter != null)
            {
                object dataObject = null;
                // CurrentRow is a BoundRow only for rows bound to a data object. Otherwise the
                // converter receives null as its first argument and must handle it.
                var br = this.CurrentRow as BoundRow;
                if (br != null)
                {
                    dataObject = br.Data;
                }

                var value = valueConverter(dataObject, data);
                // A null converter result yields null text, which DrawContent treats as nothing to
                // draw.
                return (value != null) ? value.ToString() : null;
            }
            // Without a converter, the base TextCell rules decide the text.
            return base.GetText(data);
        }

		/// <summary>
		/// Draws the cell.
		/// </summary>
		/// <param name="gr">the graphics to draw on</param>
		/// <param name="drawbounds">rectangle to draw</param>
		/// <param name="data">data presented by this cell</param>
        protected override void DrawContent(Graphics gr, Rectangle drawbounds, object data)
        {
            var text = this.GetText(data);
            // Null or empty text returns before any brush or format is created.
            if (String.IsNullOrEmpty(text))
                return;

            using (var brush = new SolidBrush(this.ForeColor))
            {
                // GenericTypographic is a shared instance, so it is cloned before its alignment
                // and flags are changed. The using blocks dispose both the clone and the brush
                // after drawing.
                using (var format = (StringFormat)StringFormat.GenericTypographic.Clone())
                {
                    // LineAlignment sets the vertical position and Alignment the horizontal one,
                    // so TopRight becomes Near and Far. An Alignment value outside these nine
                    // cases keeps the cloned defaults.
                    switch (this.Alignment)
                    {
                        case Renvaren.Controls.AdvancedList.Alignment.TopLeft:
                            format.LineAlignment = StringAlignment.Near;
                            format.Alignment = StringAlignment.Near;
                            break;
                        case Renvaren.Controls.AdvancedList.Alignment.TopCenter:
                            format.LineAlignment = StringAlignment.Near;
                            format.Alignment = StringAlignment.Center;
                            break;
                        case Renvaren.Controls.AdvancedList.Alignment.TopRight:
                            format.LineAlignment = StringAlignment.Near;
                            format.Alignment = StringAlignment.Far;
                            break;

                        case Renvaren.Controls.AdvancedList.Alignment.CenterLeft:
                            format.LineAlignment = StringAlignment.Center;
                            format.Alignment = StringAlignment.Near;
                            break;
                        case Renvaren.Controls.AdvancedList.Alignment.CenterCenter:
                            format.LineAlignment = StringAlignment.Center;
                            format.Alignment = StringAlignment.Center;
                            break;
                        case Renvaren.Controls.AdvancedList.Alignment.CenterRight:
                            format.LineAlignment = StringAlignment.Center;
                            format.Alignment = StringAlignment.Far;
                            break;

                        case Renvaren.Controls.AdvancedList.Alignment.BottomLeft:
                            format.LineAlignment = StringAlignment.Far;
                            format.Alignment = StringAlignment.Near;
                            break;
                        case Renvaren.Controls.AdvancedList.Alignment.BottomCenter:
                            format.LineAlignment = StringAlignment.Far;
                            format.Alignment = StringAlignment.Center;
                            break;
                        case Renvaren.Controls.AdvancedList.Alignment.BottomRight:
                            format.LineAlignment = StringAlignment.Far;
                            format.Alignment = StringAlignment.Far;
                            break;
                    }
                    // LineLimit draws only whole lines that fit the height, and EllipsisCharacter
                    // ends a cut-off line with an ellipsis.
                    format.FormatFlags = StringFormatFlags.LineLimit;
                    format.Trimming = StringTrimming.EllipsisCharacter;

                    Rectangle rcText = drawbounds;
                    rcText.Width -= 1;
                    SizeF size = gr.MeasureString(text, this.TextFont, rcText.Size, format);
                    // A measured height of zero or less means no full line fits the rectangle
                    // under LineLimit. Replacing the flags with NoWrap, which also drops
                    // LineLimit, lets a single clipped line be drawn instead of nothing.
                    if (size.Height <= 0)
                        format.FormatFlags = StringFormatFlags.NoWrap;
                    gr.DrawString(text, this.TextFont, brush, rcText, format);
                }
            }
        }
    }
}
