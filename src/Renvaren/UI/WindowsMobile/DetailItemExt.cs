/*
 * Shared behaviour for DetailView items, written as extension methods on Item. The validation flag
 * lives in Tag. ApplyStyle copies a platform style onto an item's fonts, colours and item style
 * and then calls Layout. Layout uses the style's label and editor widths to pick the label column
 * width. UpdateEnabled and IsItemAndParentEnabled combine an item's enabled state with its parent
 * view's. DrawAsteriskLabel draws a required-field asterisk next to the label and shifts the label
 * bounds to make room, using the same asterisk width that CalculateAutoLabelWidth reserves.
 */
using System;
using Renvaren.Controls.DetailView;
using Renvaren.Drawing;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
    internal static class DetailItemExt
    {
        private static readonly string _asterisk = "*";

        public static bool GetValidate(this Item @this)
        {
            return (true.Equals(@this.Tag));
        }

        public static void SetValidate(this Item @this, bool value)
        {
            @this.Tag = value;
        }

        public static void SetVisible(this Item @this, bool value)
        {
            if (@this.Visible != value)
            {
                @this.Visible = value;
                DetailViewEx dv = @this.Parent as DetailViewEx;
                if (dv != null)
                {
                    dv.OnItemVisibilityChanged(@this);
                }
            }
        }

        public static void Layout(this Item dvItem)
        {
            // An item without a parent has no width to divide, and the measuring below needs the
            // parent's graphics.
            if (dvItem.Parent == null)
                return;
            var style = ((IDetailItem)dvItem).ItemStyle;
            // With no style, or with the label in a column, LabelWidth is left as ApplyStyle set
            // it.
            if (style != null && style.LabelPosition != LabelPosition.Column)
            {
                if (style.LabelWidth.HasValue)
                {
                    if (style.EditorWidth.HasValue)
                    {
                        DetailGridLength labelWidth = style.LabelWidth.Value;
                        DetailGridLength editorWidth = style.EditorWidth.Value;
                        // A pixel label width wins outright, whatever unit the editor width has.
                        if (labelWidth.GridUnitType == DetailGridUnitType.Pixel)
                        {
                            dvItem.LabelWidth = labelWidth.Value;
                            return;
                        }
                        if (editorWidth.GridUnitType == DetailGridUnitType.Pixel)
                        {
                            // The label gets what the editor leaves, after a 20-pixel margin. For
                            // example, a 240-wide parent with a 100-pixel editor gives 240 - 20 -
                            // 100 = 120.
                            dvItem.LabelWidth = dvItem.Parent.Width - 20 - editorWidth.Value;
                            return;
                        }
                        if (labelWidth.GridUnitType == DetailGridUnitType.Ratio && editorWidth.GridUnitType == DetailGridUnitType.Ratio)
                        {
                            int parentWidth = dvItem.Parent.Width - 20;
                            // The usable width is split in proportion, using integer division. For
                            // example, a 240-wide parent with ratios 1 and 3 gives 220 * 1 / 4 =
                            // 55.
                            dvItem.LabelWidth = parentWidth * labelWidth.Value / (labelWidth.Value + editorWidth.Value);
                            return;
                        }
                        // Any other unit mix leaves LabelWidth unchanged unless the label is
                        // AutoSizeWidth.
                        if (labelWidth.GridUnitType != DetailGridUnitType.AutoSizeWidth)
                        {
                            return;
                        }
                        CalculateAutoLabelWidth(dvItem);
                        return;
                    }
                }
                // This point is reached when no label width is set, or when the label width is set
                // but the editor width is not.
                if (style.LabelAutoWidth)
                {
                    CalculateAutoLabelWidth(dvItem);
                    return;
                }
                // -1 hands the width choice back to the item.
                dvItem.LabelWidth = -1;
            }
        }

        static private void CalculateAutoLabelWidth(this Item dvItem)
        {
            String labelText = dvItem.Label;
            using (Graphics g = dvItem.Parent.CreateGraphics())
            {
                // The label is measured with the parent's LabelWidth as the wrapping limit, so the
                // result is never wider than that limit.
                SizeF labelSize = g.MeasureString(labelText, dvItem.LabelFont, dvItem.Parent.LabelWidth);

                if (labelSize.Width < 10)   // measured size can be bellow 10 (empty Label)
                    labelSize.Width = 10;   // minimum size should be 10

                // The width is rounded up. A measured 37.2 becomes 38, and a required field then
                // adds the rounded asterisk width, for example 7, giving 45.
                dvItem.LabelWidth = (int)Math.Ceiling(labelSize.Width);
                var itemValidate = (IDetailItem)dvItem;
                if (itemValidate != null && itemValidate.Validate)
                {
                    SizeF asteriskSize = g.MeasureString(_asterisk, dvItem.LabelFont, dvItem.Parent.LabelWidth);
                    dvItem.LabelWidth += (int)Math.Ceiling(asteriskSize.Width);
                }
            }
        }

        public static void ApplyStyle(this Item dvItem, DetailViewItemStyle<System.Drawing.Color> style)
        {
            // This only switches auto height on. A style without it leaves the item's current
            // setting as it is.
            if (style.LabelAutoHeight)
            {
                dvItem.LabelAutoHeight = true;
            }

            if (style.LabelPosition == LabelPosition.Column)
            {
                // Validate is read only at this point, so changing it later does not change Style
                // until a style is applied again.
                var itemValidate = dvItem as IDetailItem;
                if (itemValidate != null && itemValidate.Validate)
                    dvItem.Style = RenvarenItemStyle.LabelAndText;
                else
                    dvItem.Style = RenvarenItemStyle.Text;

                // A column label takes no width or height of its own. Layout returns early for
                // Column, so the 0 stays.
                dvItem.LabelWidth = 0;
                dvItem.LabelAutoHeight = false;
            }
            else
            {
                dvItem.Style = LabelPositionToItemStyle(style.LabelPosition);
                // -1 is a placeholder that the Layout call at the end replaces.
                dvItem.LabelWidth = -1;
            }
            
            dvItem.SupportingTextPosition = style.SupportingTextPosition;

            dvItem.LabelAlignment = ContentAlignmentToHorizontal(style.LabelHorizontalAlignment);
            // Label and supporting-text fonts start from size 9 and the editor font from 13, and
            // the relative sizes are added to these. For example, a relative label size of 2 gives
            // 11.
            dvItem.LabelFont = DetailViewEx.GetFont(9 + style.RelativeLabelFontSize, (FontStyle)style.LabelFontWeight, style.LabelFontName);
            
			dvItem.SupportingTextAlignment = ContentAlignmentToHorizontal(style.SupportingTextHorizontalAlignment);
            dvItem.SupportingTextFont = DetailViewEx.GetFont(9 + style.RelativeSupportingTextFontSize, FontStyle.Regular, style.SupportingTextFontName);
            
            dvItem.TextFont = DetailViewEx.GetFont(13 + style.RelativeTextFontSize, (FontStyle)style.EditorFontWeight, style.EditorFontName);
			dvItem.TextAlign = ContentAlignmentToHorizontal(style.EditorHorizontalAlignment);														 
															 
            // Items that stack the label above the text align to the top. All other items are
            // centred vertically.
            dvItem.LineAlign = (dvItem.Style == RenvarenItemStyle.LabelAndText) ? Renvaren.Controls.DetailView.VerticalAlignment.Top : Renvaren.Controls.DetailView.VerticalAlignment.Center;

            dvItem.LabelForeColor = style.LabelForegroundColor;
            dvItem.LabelBackColor = style.BackgroundColor;

            dvItem.SupportingTextForeColor = style.SupportingTextForegroundColor;

            dvItem.TextForeColor = style.EditorForegroundColor;
            // An editor background of zero means none was set, so the item background is used
            // instead.
            dvItem.TextBackColor = (style.EditorBackgroundColor != 0) ? style.EditorBackgroundColor : style.BackgroundColor;
            dvItem.ErrorColor = style.ErrorColor;
            // The property is looked up by name on the runtime type, so only item types that
            // declare DisabledTextForeColor get the disabled colour.
            PropertyInfo disabledColorInfo = dvItem.GetType().GetProperty("DisabledTextForeColor");
            if (disabledColorInfo != null)
            {
                disabledColorInfo.SetValue(dvItem, style.EditorDisabledColor.Color);
            }
            // The trigger is copied only when the style sets one and the item accepts it.
            if (style.BindingTrigger != null)
            {
                IDetailItemBindingTrigger bind = dvItem as IDetailItemBindingTrigger;
                if (bind != null)
                    bind.BindingTrigger = style.BindingTrigger.Value;
            }

            // Layout runs last because it reads the style and the label font set above to fix the
            // final label width.
            dvItem.Layout();
        }

        private static RenvarenItemStyle LabelPositionToItemStyle(LabelPosition labePosition)
        {
            // Top and Center both map to the stacked LabelAndText layout. Unlisted positions,
            // including Column, fall back to Text.
            switch (labePosition)
            {
                case LabelPosition.Top: return RenvarenItemStyle.LabelAndText;
                case LabelPosition.Center: return RenvarenItemStyle.LabelAndText;
                case LabelPosition.Left: return RenvarenItemStyle.TextAndLabel;
                case LabelPosition.BelowTextBox: return RenvarenItemStyle.TextBelow;
                default:
                    return RenvarenItemStyle.Text;
            }
        }

        private static HorizontalAlignment ContentAlignmentToHorizontal(ContentAlignment align)
        {
            // Only Right and Center are recognised. Every other alignment becomes Left.
            switch (align)
            {
                case ContentAlignment.Right:
                    return HorizontalAlignment.Right;
                case ContentAlignment.Center:
                    return HorizontalAlignment.Center;
                default:
                    return HorizontalAlignment.Left;
            }
        }

        public static bool IsItemAndParentEnabled(this Item @this)
        {
            DetailViewEx dv = @this.Parent as DetailViewEx;
            // An item with no DetailViewEx parent depends on its own Enabled alone.
            return @this.Enabled && (dv == null || dv.IsEnabled);
        }

        public static void UpdateEnabled(this Item @this)
        {
            IDetailItem dvItem = @this as IDetailItem;
            if (dvItem != null)
            {
                DetailViewEx dv = @this.Parent as DetailViewEx;
                // The item is enabled only when both it and its DetailViewEx parent are. Items
                // that are not IDetailItem are left untouched.
                bool isEnabled = dvItem.IsEnabled && (dv == null || dv.IsEnabled);
                ISpecialDetailItem specialItem = @this as ISpecialDetailItem;
                // Special items handle the computed state themselves instead of having Enabled
                // set.
                if (specialItem != null)
                    specialItem.OverrideSetIsEnabled(isEnabled);
                else
                    @this.Enabled = isEnabled;
            }
        }

        public static void TryShowCopyMenu(this Item @this, System.Windows.Forms.MouseEventArgs e)
        {
            // The copy menu appears only on a right click over a disabled item, or an item in a
            // disabled view, that holds a value.
            if (!@this.IsItemAndParentEnabled() && e.Button == MouseButtons.Right && @this.Value != null)
            {
                MenuItem copyMenuItem = new MenuItem(Platform.GetLocalizedString("Cmd.Copy"));
                copyMenuItem.Click += new System.EventHandler(delegate { Clipboard.SetText((string)copyMenuItem.Tag); });
                ContextMenu menu = new ContextMenu();
                menu.MenuItems.Add(copyMenuItem);
                // The text is copied into Tag when the menu is built, so the click copies the
                // value as it was when the menu opened.
                copyMenuItem.Tag = @this.Value.ToString();
                menu.Show(@this.Parent, new Point(e.X, e.Y));
            }
        }

        /// <summary>
        /// Draws the asterisk in the error colour for items marked Validate, and moves textBounds
        /// by ref so that the label drawn afterwards does not overlap it.
        /// </summary>
        public static void DrawAsteriskLabel(this Item @this, Graphics gr, ref Rectangle textBounds)
        {
            IDetailItem idItem = (IDetailItem)@this;
            if (idItem != null && idItem.Validate)
            {
                Rectangle asteriskBounds = textBounds;
                Font font = @this.LabelFont;
                Color color = @this.ErrorColor;

                SizeF asteriskSize = gr.MeasureString(_asterisk, font);
                int asteriskWidth = (int)Math.Ceiling(asteriskSize.Width);
                // The label width is measured the same way CalculateAutoLabelWidth measures it, so
                // the positions here match the width that was reserved.
                SizeF labelSize = gr.MeasureString(@this.Label, @this.LabelFont, @this.Parent.LabelWidth);
                int labelWidth = (int)Math.Ceiling(labelSize.Width);
                asteriskBounds.Width = asteriskWidth;
                if (@this.LabelAlignment == HorizontalAlignment.Left)
                {
                    // With left alignment the asterisk sits at the start of the bounds and the
                    // label moves right by its width.
                    textBounds.X += asteriskBounds.Width;
                }
                else if (@this.LabelAlignment == HorizontalAlignment.Right)
                {
                    // With right alignment the asterisk sits just before the right-aligned label.
                    asteriskBounds.X = textBounds.X + textBounds.Width - labelWidth - asteriskWidth;
                }
                else if (@this.LabelAlignment == HorizontalAlignment.Center)
                {
                    // If the label and asterisk do not fit together, the unwrapped label width
                    // minus the asterisk width is used instead.
                    if (labelWidth + asteriskWidth > @this.Parent.LabelWidth)
                    {
                        labelSize = gr.MeasureString(@this.Label, @this.LabelFont);
                        labelWidth = (int)Math.Ceiling(labelSize.Width) - asteriskWidth;
                    }
                    if (idItem.ItemStyle.LabelPosition == LabelPosition.Column)
                        labelWidth = 0;
                    // The asterisk is placed just before the centred label. For example, bounds at
                    // X 0 that are 100 wide, a label 40 wide and an asterisk 6 wide give 0 - 6 +
                    // 30 = 24.
                    asteriskBounds.X = textBounds.X - asteriskWidth + (textBounds.Width - labelWidth) / 2;
                }

                // In these cases the asterisk moves after the label. With right alignment, bounds
                // at X 0 that are 100 wide, a label of 40 and an asterisk of 6 put the asterisk at
                // 94, and the label bounds shift to X -6 so the label ends where the asterisk
                // starts.
                if (idItem.ItemStyle.LabelPosition == LabelPosition.Left ||
                    (((idItem.ItemStyle.LabelPosition == LabelPosition.Top && @this.LabelAlignment == HorizontalAlignment.Right) ||
                    (idItem.ItemStyle.LabelPosition == LabelPosition.Center && @this.LabelAlignment == HorizontalAlignment.Right) ||
                    (idItem.ItemStyle.LabelPosition == LabelPosition.Column && @this.LabelAlignment == HorizontalAlignment.Right))))
                {
                    asteriskBounds.X += labelWidth;
                    textBounds.X -= asteriskWidth;
                }
                using (SolidBrush brush = new SolidBrush(color))
                {

                    gr.DrawAlignedString(_asterisk, font, brush, asteriskBounds, @this.GetLabelAlignment());
                }
                // A column label draws only the asterisk, so the label text is given no width.
                if (idItem.ItemStyle.LabelPosition == LabelPosition.Column)
                    textBounds.Width = 0;
            }
        }

    }
}
