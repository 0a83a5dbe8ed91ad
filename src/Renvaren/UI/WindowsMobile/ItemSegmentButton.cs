/*
 * Decides whether a list-style item is shown as segmented buttons, paints those buttons, and maps
 * a tap back to a button. DrawSegmentControl splits the text bounds into equal slices, one per
 * entry of the data source. It builds one path per slice, with rounded outer corners on the first
 * and last slices, fills the selected slices, and writes each entry's display text, read by
 * reflection through GetObjectPropertyValue. OnSegmentClick repeats the same slice arithmetic on
 * the mouse position, so a tap lands on the slice that was drawn, then toggles that index and
 * invalidates the parent. In horizontal right-to-left layout, drawing and hit-testing both reverse
 * the order, so data indexes stay consistent.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Reflection;
using Renvaren.Controls.DetailView;
using Renvaren.UI;
using System.Linq;

namespace Renvaren.UI.WindowsMobile
{
	static class ItemSegmentButton
	{
		/// <summary>
		/// Gap in pixels above the check icon of a selected vertical segment, and also between that
		/// icon and the text.
		/// </summary>
		const int SelectedItemIconPadding = 4;
		static Bitmap GetSelectionIcon(Color foreground)
		{
			return BaseForm.ImageProvider.GetImage("Buttons.Segment-Selected.png", foreground.ToArgb());
		}
		/// <summary>
		/// A SegmentedButton component type always gives true. Otherwise a positive
		/// RadioButtonMaxCount turns segments on when the source has at most that many entries:
		/// with a maximum of 3, three entries give true and four give false. A null style gives
		/// false, and so does a null source when the component type is not SegmentedButton.
		/// </summary>
		public static bool ShowAsSegmentControl(ICollection dataSource, DetailViewItemStyle<Color> style)
		{
			if (style != null)
			{
				if (style.ComponentType == ComponentType.SegmentedButton)
					return true;
				if (dataSource != null)
				{
					int maxCount = style.RadioButtonMaxCount;
					return maxCount > 0 && dataSource.Count <= maxCount;
				}
			}
			return false;
		}
		/// <summary>
		/// Works on a copy, so the caller's rectangle is unchanged despite the ref. The focus
		/// rectangle is drawn only when the item is its parent's selected item, grown one pixel to
		/// the left, two to the right and one down.
		/// </summary>
		public static void DrawFocusRectangle(this Item item, System.Drawing.Graphics gr, ref System.Drawing.Rectangle textBounds)
		{
			if (item.Parent != null && item.Parent.SelectedItem == item)
			{
				var rc = textBounds;
				rc.X--;
				rc.Width += 3;
				rc.Height++;
				ControlPaint.DrawFocusRectangle(gr, rc);
			}
		}
		/// <summary>
		/// The container is cast to Item, so every implementer must also be an Item. sgrect starts
		/// as the whole bounds and is replaced by the inflated rectangle of each selected segment
		/// in turn. The focus rectangle therefore surrounds the last selected segment, or the whole
		/// control when none is selected.
		/// </summary>
		internal static void DrawSegmentControl(this ISegmentControlContainer segmentAlternation, ICollection source, System.Drawing.Graphics gr, ref System.Drawing.Rectangle textBounds)
		{
			Item item = (Item)segmentAlternation;

			DetailViewItemStyle<Color> style = ((IDetailItem)item).ItemStyle as DetailViewItemStyle<Color>;
			Rectangle sgrect = textBounds;
			int numButtons = source.Count;

			Color borderColor, foreColor, firstForeColor, backColor;
			bool wrapText = false;
			if (style != null)
			{
				borderColor = style.EditorBorderColor;
				foreColor = style.EditorForegroundColor;
				// With a style, the selected-background colour fills selected segments and the
				// selected-foreground colour becomes their text and icon colour. Without a style,
				// border, text and fill all share the text fore colour.
				firstForeColor = style.EditorSelectedBackgroundColor;
				backColor = style.EditorSelectedForegroundColor;
				wrapText = (style.SegmentedButtonsLayout == SegmentedButtonsLayout.Vertical && style.WrapText);
			}
			else
			{
				borderColor = foreColor = firstForeColor = segmentAlternation.GetTextForeColor();
				backColor = segmentAlternation.GetTextBackColor();
			}

			using (Pen borderPen = new Pen(borderColor))
			using (SolidBrush foreBrush = new SolidBrush(foreColor))
			using (SolidBrush backBrush = new SolidBrush(backColor))
			using (SolidBrush firstForeBrush = new SolidBrush(firstForeColor))
			using (StringFormat stringFormat = new StringFormat(wrapText ? 0 : StringFormatFlags.NoWrap) { Alignment = HorizontalAlignmentToStringAlignment(item.TextAlign), LineAlignment = item.LineAlign, Trimming = wrapText ? StringTrimming.None : StringTrimming.EllipsisCharacter })
			using (GraphicsPath roundedPath = new GraphicsPath())
			{
				var fnt = item.TextFont;
				if (style != null && style.SegmentedButtonsLayout == SegmentedButtonsLayout.Vertical)
				{
					int maxButtonHeight;
					int HeightTop = 0;
					// Height minus one is split evenly and the remainder shifts the first button
					// down. For example, height 101 with 3 buttons gives 100/3 = 33 each,
					// remainder 1, so the buttons start one pixel lower.
					int HeightAdj = textBounds.Height - 1;

					if (numButtons > 1)
					{
						HeightAdj = HeightAdj / numButtons;
						HeightTop = (textBounds.Height - 1) - HeightAdj * numButtons;
					}
					maxButtonHeight = HeightAdj;

					Rectangle rc = textBounds;
					rc.Y = textBounds.Y + HeightTop;
					rc.Height = maxButtonHeight;
					rc.X += 1;
					rc.Width -= 2;

					int index = 0;
					foreach (var objData in source)
					{
						var text = GetObjectPropertyValue(objData, segmentAlternation.DisplayMember)?.ToString() ?? "";

						SolidBrush textBrush = foreBrush;

						roundedPath.Reset();
						// The corner radius is a third of the segment height. Only the first
						// segment rounds its top corners and only the last rounds its bottom ones,
						// so the column reads as one rounded block; a single entry is both first
						// and last.
						int cornerRadius = rc.Height / 3;
						int start_arc_point_x = rc.X;
						int start_arc_point_y = rc.Y;
						int end_arc_point_x = rc.X;
						int end_arc_point_y = rc.Bottom;
						int start_arc_point_x2 = rc.Right;
						int start_arc_point_y2 = rc.Y;
						int end_arc_point_x2 = rc.Right;
						int end_arc_point_y2 = rc.Bottom;

						bool first = (index == 0);
						bool last = (index == source.Count - 1);
						if (first)
						{
							start_arc_point_x = rc.X + (cornerRadius);
							start_arc_point_y = rc.Y + (cornerRadius);
							start_arc_point_x2 = rc.Right - (cornerRadius);
							start_arc_point_y2 = rc.Y + (cornerRadius);
						}

						if (last)
						{
							end_arc_point_y = rc.Bottom - (cornerRadius);
							end_arc_point_x = rc.X + (cornerRadius);
							end_arc_point_y2 = rc.Bottom - (cornerRadius);
							end_arc_point_x2 = rc.Right - (cornerRadius);
						}

						if (first)
						{
							roundedPath.AddArc(new Rectangle(rc.X, rc.Y, cornerRadius * 2, cornerRadius * 2), 180, 90);
						}
						// The outline runs top, right, bottom, then left. Where a corner is
						// rounded, the line ends move inward by cornerRadius so each line meets
						// its arc.
						roundedPath.AddLine(start_arc_point_x, rc.Y, start_arc_point_x2, rc.Y);

						if (first)
						{
							roundedPath.AddArc(new Rectangle(rc.Right - cornerRadius * 2, rc.Y, cornerRadius * 2, cornerRadius * 2), 270, 90);
						}
						roundedPath.AddLine(rc.Right, start_arc_point_y2, rc.Right, end_arc_point_y2);

						if (last)
						{
							roundedPath.AddArc(new Rectangle(rc.Right - cornerRadius * 2, rc.Bottom - cornerRadius * 2, cornerRadius * 2, cornerRadius * 2), 0, 90);
						}
						roundedPath.AddLine(end_arc_point_x2, rc.Bottom, end_arc_point_x, rc.Bottom);

						if (last)
						{
							roundedPath.AddArc(new Rectangle(rc.X, rc.Bottom - cornerRadius * 2, cornerRadius * 2, cornerRadius * 2), 90, 90);
						}
						roundedPath.AddLine(rc.X, end_arc_point_y, rc.X, start_arc_point_y);

						// The icon is capped at half DetailItem.MinHeight and at the segment
						// height minus 8.
						int iconSize = Math.Min(DetailItem.MinHeight / 2, rc.Height - 8);

						// The smoothing mode is restored in finally, so the shared Graphics is not
						// left antialiased even if a draw call throws.
						var oldSmooth = gr.SmoothingMode;
						try
						{
							gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
							if (segmentAlternation.IsSelected(index))
							{
								gr.FillPath(firstForeBrush, roundedPath);
								textBrush = backBrush;
								sgrect = rc;
								var iconRect = new Rectangle(rc.X + 16, rc.Y + SelectedItemIconPadding, iconSize, iconSize);
								gr.DrawImage(GetSelectionIcon(backColor), iconRect);
								sgrect.Inflate(1, 1);
							}
							gr.DrawPath(borderPen, roundedPath);
						}
						finally
						{
							gr.SmoothingMode = oldSmooth;
						}
						// Text starts after a 16-pixel margin, the icon width and the padding, and
						// ends 16 pixels before the right edge. Icon space is reserved even on
						// unselected segments, so text lines up across all of them.
						var actualRect = Rectangle.FromLTRB(rc.X + 16 + iconSize + SelectedItemIconPadding, rc.Top, rc.Right - 16, rc.Bottom);
						gr.DrawString(text ?? string.Empty, fnt, textBrush, actualRect, stringFormat);

						rc.Y = rc.Y + maxButtonHeight;
						index++;
					}
				}
				else
				{
					int HeightTop = 0;
					// In this branch HeightAdj holds the slice width. For example, width 200 with
					// 4 buttons gives 199/4 = 49 each, and the remainder of 3 shifts the first
					// button right.
					int HeightAdj = textBounds.Width - 1;

					if (numButtons > 1)
					{
						HeightAdj = HeightAdj / numButtons;
						HeightTop = (textBounds.Width - 1) - HeightAdj * numButtons;
					}

					var orderedSource = source;
					if (Platform.IsRightToLeft)
					{
						//reverse order of segmented buttons for RTL languages
						orderedSource = source.OfType<object>().Reverse().ToList();
					}

					Rectangle rc = textBounds;
					rc.X = textBounds.X + HeightTop;
					rc.Width = HeightAdj;
					rc.Y += 1;
					rc.Height -= 2;

					int index = 0;
					foreach (var objData in orderedSource)
					{
						var text = GetObjectPropertyValue(objData, segmentAlternation.DisplayMember)?.ToString() ?? "";

						SolidBrush textBrush = foreBrush;

						roundedPath.Reset();
						int cornerRadius = rc.Height / 3;
						int start_arc_point_x = rc.X;
						int start_arc_point_y = rc.Y;
						int end_arc_point_x = rc.X;
						int end_arc_point_y = rc.Bottom;
						int start_arc_point_x2 = rc.Right;
						int start_arc_point_y2 = rc.Y;
						int end_arc_point_x2 = rc.Right;
						int end_arc_point_y2 = rc.Bottom;

						bool first = (index == 0);
						// In horizontal layout the first segment rounds its left corners and the
						// last rounds its right corners.
						bool last = (index == orderedSource.Count - 1);
						if (first)
						{
							start_arc_point_x = rc.X + (cornerRadius);
							start_arc_point_y = rc.Y + (cornerRadius);
							end_arc_point_y = rc.Bottom - (cornerRadius);
							end_arc_point_x = rc.X + (cornerRadius);
						}

						if (last)
						{
							start_arc_point_x2 = rc.Right - (cornerRadius);
							start_arc_point_y2 = rc.Y + (cornerRadius);
							end_arc_point_y2 = rc.Bottom - (cornerRadius);
							end_arc_point_x2 = rc.Right - (cornerRadius);
						}

						if (first)
						{
							roundedPath.AddArc(new Rectangle(rc.X, rc.Y, cornerRadius * 2, cornerRadius * 2), 180, 90);
						}
						roundedPath.AddLine(start_arc_point_x, rc.Y, start_arc_point_x2, rc.Y);

						if (last)
						{
							roundedPath.AddArc(new Rectangle(rc.Right - cornerRadius * 2, rc.Y, cornerRadius * 2, cornerRadius * 2), 270, 90);
						}
						roundedPath.AddLine(rc.Right, start_arc_point_y2, rc.Right, end_arc_point_y2);

						if (last)
						{
							roundedPath.AddArc(new Rectangle(rc.Right - cornerRadius * 2, rc.Bottom - cornerRadius * 2, cornerRadius * 2, cornerRadius * 2), 0, 90);
						}
						roundedPath.AddLine(end_arc_point_x2, rc.Bottom, end_arc_point_x, rc.Bottom);

						if (first)
						{
							roundedPath.AddArc(new Rectangle(rc.X, rc.Bottom - cornerRadius * 2, cornerRadius * 2, cornerRadius * 2), 90, 90);
						}
						roundedPath.AddLine(rc.X, end_arc_point_y, rc.X, start_arc_point_y);

						var oldSmooth = gr.SmoothingMode;
						var rect = rc;
						try
						{
							gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
							// In right-to-left layout, drawing position 0 shows the last data
							// entry, so selection is checked at numButtons - 1 - index. With 3
							// buttons, the leftmost segment asks about entry 2.
							if (segmentAlternation.IsSelected(Platform.IsRightToLeft ? numButtons - 1 - index : index))
							{
								gr.FillPath(firstForeBrush, roundedPath);
								textBrush = backBrush;
								sgrect = rc;
								sgrect.Inflate(1, 1);
							}
							gr.DrawPath(borderPen, roundedPath);
						}
						finally
						{
							gr.SmoothingMode = oldSmooth;
						}
						gr.DrawString(text ?? string.Empty, fnt, textBrush, rect, stringFormat);

						rc.X = rc.X + HeightAdj;
						index++;
					}
				}
			}
			DrawFocusRectangle(item, gr, ref sgrect);
		}

		/// <summary>
		/// Center maps to Center, Right maps to Far, and everything else maps to Near.
		/// </summary>
		static StringAlignment HorizontalAlignmentToStringAlignment(HorizontalAlignment align)
		{
			switch (align)
			{
				case HorizontalAlignment.Center:
					return StringAlignment.Center;
				case HorizontalAlignment.Right:
					return StringAlignment.Far;
				default:
					return StringAlignment.Near;
			}
		}
		/// <summary>
		/// Returns the object itself when no property name is given. Returns null when the object
		/// is null or has no public instance property with that name.
		/// </summary>
		public static object GetObjectPropertyValue(object item, string propName)
		{
			if (item != null)
			{
				if (string.IsNullOrEmpty(propName))
					return item;
				PropertyInfo prop = item.GetType().GetProperty(propName);
				if (prop != null)
					return prop.GetValue(item, null);
			}
			return null;
		}
		/// <summary>
		/// rc must be the same bounds that were drawn, and nButtons must be positive because it
		/// divides the span. The mouse position is read at call time and converted into the
		/// parent's client coordinates.
		/// </summary>
		internal static void OnSegmentClick(this ISegmentControlContainer segmentAlternation, int nButtons, bool isVertical, Rectangle rc)
		{
			Item item = (Item)segmentAlternation;

			var style = ((IDetailItem)item).ItemStyle;

			if (isVertical)
			{
				int maxButtonHeight;
				int HeightAdj = (rc.Height - 1) / nButtons;
				int HeightTop = (rc.Height - 1) - HeightAdj * nButtons;

				maxButtonHeight = HeightAdj;
				Point pMouse = Control.MousePosition;
				pMouse = item.Parent.PointToClient(pMouse);
				pMouse.Y -= rc.Y + HeightTop;

				// Taps at or before the start of the first slice are ignored, and so are taps past
				// the last whole slice. For example, height 101 with 3 buttons gives offset 1 and
				// slices of 33; a tap 50 pixels below rc.Y becomes 49, which is index 1.
				if (pMouse.Y > 0)
				{
					int i = pMouse.Y / maxButtonHeight;
					if (i < nButtons)
					{
						segmentAlternation.ToggleSelection(i);
						item.Parent.Invalidate();
					}
				}
			}
			else
			{
				int HeightAdj = (rc.Width - 1) / nButtons;
				int HeightTop = (rc.Width - 1) - HeightAdj * nButtons;
				int maxButtonWidth;

				maxButtonWidth = HeightAdj;
				Point pMouse = Control.MousePosition;
				pMouse = item.Parent.PointToClient(pMouse);
				pMouse.X -= rc.X + HeightTop;
				if (pMouse.X > 0)
				{
					int i = pMouse.X / maxButtonWidth;
					if (i < nButtons)
					{
						// This mirrors the drawing order, so the leftmost slice maps to the last
						// entry.
						if (Platform.IsRightToLeft)
						{
							i = nButtons - 1 - i; //reverse order of segmented buttons for RTL languages
						}

						segmentAlternation.ToggleSelection(i);
						item.Parent.Invalidate();
					}
				}
			}
		}
	}
}
