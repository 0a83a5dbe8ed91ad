/*
 * Draws a cell's value as text and builds in-place editors for it. GetText fetches the value
 * through GetValue and applies the style's format string. DrawBackground uses that text to paint
 * either a highlight or a background fitted to the text through GetTextBounds. DrawContent uses it
 * to wrap, ellipsize and align the text inside the frame. The style comes from the row's
 * ListViewCell when it has one and otherwise from the cell's own Style. StartTextEdit,
 * StartNumericEdit and StartDateTimeEdit each wrap a configured widget in a ListEditor tied to
 * this cell.
 */
using System;
using System.Collections.Generic;
using Android.Graphics;
using RectangleF = System.Drawing.RectangleF;
using ColorAndroid = Android.Graphics.Color;
using Android.Text;

namespace Renvaren.UI.MonoDroid.UltimateList
{
	public class TextCell : Cell
	{

		public TextCell() :
			base()
		{
			// New cells default to ordinary text input; Kind selects the input type in
			// StartTextEdit.
			Kind = ItemTextBoxKind.Text;
		}

		public TextCell(TextCell from) :
			base(from)
		{
		}

		/// <summary>
		/// Copies through the copying constructor, so the clone is still a TextCell.
		/// </summary>
		public override Cell Clone()
		{
			return new TextCell(this);
		}

		public ItemTextBoxKind Kind
		{
			get;
			set;
		}

		protected override void DrawBackground(Android.Graphics.Canvas canvas, DataSourceItem data, RectangleF frame, Paint paint, Renvaren.UI.ListViewCell cellStyle)
		{
			// While this cell's editor is open, the whole frame is filled with the highlight
			// colour and the base background is skipped.
			if (data != null && data.Editor != null && this.Equals(data.Editor.Cell))
			{
				paint.Color = new ColorAndroid(UltimateList.HighlightColor);
				canvas.DrawRect(frame.Left, frame.Top, frame.Right, frame.Bottom, paint);
				return;
			}

			var style = cellStyle != null && cellStyle.Style != null ? cellStyle.Style : this.Style;
			// With BoundsEnabled or TextBounds set, an empty value draws no background at all;
			// TextBounds also shrinks the frame to the area the text covers.
			if (style != null && (style.BackgroundStyle & (ListBackgroundStyle.BoundsEnabled | ListBackgroundStyle.TextBounds)) != 0)
			{
				string text = GetText(data, style);
				if (string.IsNullOrEmpty(text))
				{
					return;
				}

				if ((style.BackgroundStyle & ListBackgroundStyle.TextBounds) != 0)
				{
					frame = GetTextBounds(text, frame, paint, cellStyle);
				}
			}

			base.DrawBackground(canvas, data, frame, paint, cellStyle);
		}

		protected override void DrawContent(Android.Graphics.Canvas canvas, DataSourceItem data, RectangleF frame, Paint paint, Renvaren.UI.ListViewCell cellStyle)
		{
			// The row's ListViewCell style takes precedence over this cell's Style.
			var style = cellStyle != null && cellStyle.Style != null ? cellStyle.Style : this.Style;

			string text = GetText(data, style);
			if (!string.IsNullOrEmpty(text))
			{
				// The caller's paint is changed below; these values are put back at the end so
				// later drawing with it is unaffected.
				var oldTypeFace = paint.Typeface;
				var oldTextSize = paint.TextSize;
				var oldBold = paint.FakeBoldText;
				var oldStrike = paint.StrikeThruText;
				var oldUnderlined = paint.UnderlineText;

				// The colour comes from the style only when a row style was given; otherwise the
				// cell's own ForeColor is used.
				if (cellStyle != null && style != null)
				{
					paint.Color = new ColorAndroid(style.ForeColor);
				}
				else
				{
					paint.Color = this.ForeColor;
				}
				if (cellStyle != null)
				{
					paint.SetTypeface(this.GetTypeface(style));
				}
				else
				{
					paint.SetTypeface(this.Font);
				}

				// Only MiddleCenter and MiddleRight change alignment; any other value keeps normal
				// alignment.
				Layout.Alignment layoutAlignment = Layout.Alignment.AlignNormal;

				if (style != null)
				{
					paint.TextSize = style.FontSize;
					if ((style.FontWeight & ListFontStyle.Bold) == ListFontStyle.Bold)
						paint.FakeBoldText = true;
					if ((style.FontWeight & ListFontStyle.StrikeOut) == ListFontStyle.StrikeOut)
						paint.StrikeThruText = true;
					if ((style.FontWeight & ListFontStyle.Underline) == ListFontStyle.Underline)
						paint.UnderlineText = true;
					if (style.HorizontalAlignment == ContentAlignment.MiddleCenter) layoutAlignment = Layout.Alignment.AlignCenter;
					else if (style.HorizontalAlignment == ContentAlignment.MiddleRight) layoutAlignment = Layout.Alignment.AlignOpposite;
				}

				using (var textPaint = new TextPaint(paint))
				{
					// Density is screen dpi relative to the 160 dpi baseline, e.g. 480 dpi gives
					// 3.0.
					textPaint.Density = Renvaren.UI.Platform.Instance.ScreenDensity / 160f;
					// The line height is the font's recommended line spacing. Example: a frame 50
					// high with a 19.5 line height gives maxLines 2, and a frame shorter than one
					// line still draws one line.
					var fontHeight = textPaint.GetFontMetrics(textPaint.GetFontMetrics());
					int maxLines = (int)(frame.Height / fontHeight);
					if (maxLines < 1) maxLines = 1;

					// A negative frame width is clamped to 0 before any layout is built.
					int width = Math.Max((int)frame.Width, 0);
					if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M)
					{
						TextUtils.TruncateAt truncateAt = TextUtils.TruncateAt.End;
						// Middle or start truncation applies only to single-line text; multi-line
						// text is always cut at the end.
						if (style != null && maxLines == 1)
						{
							if (style.EllipsisPosition == EllipsisPosition.EndMiddle)
							{
								truncateAt = TextUtils.TruncateAt.Middle;
							}
							else if (style.EllipsisPosition == EllipsisPosition.Start)
							{
								truncateAt = TextUtils.TruncateAt.Start;
							}
						}

						// The layout wraps to the frame width and ellipsizes the last allowed
						// line; the lines are then drawn one at a time with the caller's paint
						// instead of letting the layout draw.
						using (var builder = StaticLayout.Builder.Obtain(text, 0, text.Length, textPaint, width)
							.SetAlignment(layoutAlignment)
							.SetTextDirection(TextDirectionHeuristics.FirststrongLtr)
							.SetLineSpacing(0, 1)
							.SetIncludePad(false)
							.SetEllipsizedWidth(width)
							.SetEllipsize(truncateAt)
							.SetMaxLines(maxLines))
						using (var layout = builder.Build())
						{
							// The block height is the drawn line count times the line height,
							// rounded up, and AlignVertically positions that block in the frame.
							var drawBounds = AlignVertically(frame, (float)Math.Ceiling(Math.Min(maxLines, layout.LineCount) * fontHeight), style);
							// Ascent is negative, so subtracting it moves Y from the block's top
							// down to the first baseline.
							drawBounds.Y -= paint.Ascent();
							for (int i = 0; i < maxLines && i < layout.LineCount; ++i)
							{
								int lineStart = layout.GetLineStart(i);
								string lineText = text.Substring(lineStart, layout.GetLineEnd(i) - lineStart);
								float x = drawBounds.X + layout.GetLineLeft(i);
								// The layout reports the elided character range, but the substring
								// still holds those characters, so they are replaced with "..."
								// here.
								int ellipsisCount = layout.GetEllipsisCount(i);
								if (ellipsisCount > 0)
								{
									int ellipsisStart = layout.GetEllipsisStart(i);
									lineText = lineText.Remove(ellipsisStart, ellipsisCount).Insert(ellipsisStart, "...");
								}
								canvas.DrawText(lineText, x, drawBounds.Y, paint);
								drawBounds.Y += fontHeight;
							}
						}
					}
					else
					{
						// Below API 23 the wrapping and ellipsizing are done by hand.
						StaticLayout layout = null;
						try
						{
							int countLines = maxLines;
							// Single-line text needs no layout; the whole trimmed string is drawn
							// and layout stays null.
							if (maxLines > 1)
							{
								layout = new StaticLayout(text, textPaint,
									width, layoutAlignment,
									1, 0, false);
								countLines = layout.LineCount;
							}

							// A single line is always a candidate for an ellipsis; multiple lines
							// only when the text wraps to more lines than fit.
							bool addEllipsis = maxLines == 1 || countLines > maxLines;

							bool alignEllipsis = maxLines == 1 && style != null && (style.EllipsisPosition == EllipsisPosition.EndMiddle || style.EllipsisPosition == EllipsisPosition.Start);

							var drawBounds = AlignVertically(frame, (float)Math.Ceiling(Math.Min(maxLines, countLines) * fontHeight), style);
							drawBounds.Y -= paint.Ascent();
							for (int i = 0; i < maxLines && i < countLines; ++i)
							{
								string lineText;
								if (layout != null)
								{
									int lineStart = layout.GetLineStart(i);
									lineText = text.Substring(lineStart, layout.GetLineEnd(i) - lineStart).Trim();
								}
								else
								{
									lineText = text.Trim();
								}
								float x = drawBounds.X + (layout != null ? layout.GetLineLeft(i) : 0);
								// Only the last visible line is trimmed. Characters are removed
								// until the line plus "..." fits: from the end by default, or, for
								// single-line text, from the middle for EndMiddle and from the
								// start for Start. Nothing is trimmed when the width can't hold
								// "..." or the line has one character.
								if (addEllipsis && i == maxLines - 1)
								{
									string ellipsis = "...";
									float ellipsisWidth = paint.MeasureText(ellipsis);
									float textWidth = 0;
									if (drawBounds.Width > ellipsisWidth
										&& lineText.Length > 1)
									{
										int length = lineText.Length;
										// cut starts true when lines were dropped, so "..." is
										// added even if the last line already fits.
										bool cut = countLines > maxLines;
										while ((textWidth = paint.MeasureText(lineText)) + ellipsisWidth > drawBounds.Width && length > 1)
										{
											if (alignEllipsis)
											{
												if (style.EllipsisPosition == EllipsisPosition.EndMiddle)
												{
													lineText = lineText.Remove(length / 2, 1);
												}
												else
												{
													lineText = lineText.Remove(0, 1);
												}
											}
											else
											{
												lineText = lineText.Remove(length - 1);
											}
											length = lineText.Length;
											cut = true;
										}

										if (cut && length > 1)
										{
											if (alignEllipsis)
											{
												if (style.EllipsisPosition == EllipsisPosition.EndMiddle)
												{
													// Puts the ellipsis at the middle, rounded up.
													// Example: a trimmed "abcde" has length 5, so "..."
													// goes in at 3, giving "abc...de".
													lineText = lineText.Insert(length / 2 + length % 2, ellipsis);
												}
												else
												{
													lineText = lineText.Insert(0, ellipsis);
												}
											}
											else
											{
												lineText += ellipsis;
											}
										}
									}

									// all box aligned
									if (style != null)
									{
										float lineWidth = paint.MeasureText(lineText);
										if (style.HorizontalAlignment == ContentAlignment.MiddleCenter)
										{
											x = drawBounds.X + (drawBounds.Width - lineWidth) / 2;
										}
										else if (style.HorizontalAlignment == ContentAlignment.MiddleRight)
										{
											x = drawBounds.Right - lineWidth;
										}
									}
								}

								canvas.DrawText(lineText, x, drawBounds.Y, paint);
								drawBounds.Y += fontHeight;
							}
						}
						finally
						{
							if (layout != null)
							{
								layout.Dispose();
								layout = null;
							}
						}
					}
				}

				paint.SetTypeface(oldTypeFace);
				paint.TextSize = oldTextSize;
				paint.FakeBoldText = oldBold;
				paint.StrikeThruText = oldStrike;
				paint.UnderlineText = oldUnderlined;
			}
		}

		/// <summary>
		/// Returns null when there is no CellSource or the value is null. Otherwise it formats the
		/// value with the style's FormatString as argument {0}, or falls back to ToString.
		/// </summary>
		internal protected string GetText(DataSourceItem data, ListCellStyle style)
		{
			if (CellSource == null) return null;

			var value = GetValue(data != null ? data.Data : null);
			if (value == null) return null;

			string retval = null;
			if (style != null && !string.IsNullOrEmpty(style.FormatString))
			{
				retval = string.Format(style.FormatString, value);
			}
			else
			{
				retval = value.ToString();
			}
			return retval;
		}

		/// <summary>
		/// Returns the rectangle the text will cover in the frame. It measures with the same font
		/// settings DrawContent applies, but on a separate TextPaint, so the caller's paint is left
		/// unchanged.
		/// </summary>
		private RectangleF GetTextBounds(string text, RectangleF frame, Paint paint, Renvaren.UI.ListViewCell cellStyle)
		{
			RectangleF retval = RectangleF.Empty;

			using (var textPaint = new TextPaint(paint))
			{
				var style = cellStyle != null && cellStyle.Style != null ? cellStyle.Style : this.Style;

				textPaint.Density = Renvaren.UI.Platform.Instance.ScreenDensity / 160f;

				if (cellStyle != null)
				{
					textPaint.SetTypeface(this.GetTypeface(style));
				}
				else
				{
					textPaint.SetTypeface(this.Font);
				}

				Layout.Alignment layoutAlignment = Layout.Alignment.AlignNormal;

				if (style != null)
				{
					textPaint.TextSize = style.FontSize;
					if ((style.FontWeight & ListFontStyle.Bold) == ListFontStyle.Bold)
						textPaint.FakeBoldText = true;
					if ((style.FontWeight & ListFontStyle.StrikeOut) == ListFontStyle.StrikeOut)
						textPaint.StrikeThruText = true;
					if ((style.FontWeight & ListFontStyle.Underline) == ListFontStyle.Underline)
						textPaint.UnderlineText = true;
					if (style.HorizontalAlignment == ContentAlignment.MiddleCenter) layoutAlignment = Layout.Alignment.AlignCenter;
					else if (style.HorizontalAlignment == ContentAlignment.MiddleRight) layoutAlignment = Layout.Alignment.AlignOpposite;
				}

				// Integer line spacing, unlike the float value DrawContent uses.
				var fontHeight = textPaint.GetFontMetricsInt(textPaint.GetFontMetricsInt());

				// Integer division: a frame 45 high with a line height of 20 gives 2 lines.
				int maxLines = (int)frame.Height / fontHeight;

				// With fewer than two whole lines, the bounds are one line high but no taller than
				// the frame, as wide as the unwrapped text, and shifted horizontally for centre or
				// right alignment.
				if (maxLines < 2)
				{
					float retHeight = Math.Min(frame.Height, fontHeight);
					retval = AlignVertically(frame, retHeight, style);
					retval.Height = retHeight;
					retval.Width = textPaint.MeasureText(text);

					if (style != null)
					{
						if (style.HorizontalAlignment == ContentAlignment.MiddleCenter)
						{
							retval.X += (frame.Width - retval.Width) / 2;
						}
						else if (style.HorizontalAlignment == ContentAlignment.MiddleRight)
						{
							retval.X = frame.Right - retval.Width;
						}
					}
					return retval;
				}

				// Wrapped text takes the height of the lines that fit, and its width is whatever
				// AlignVertically returned. Example: maxLines 3 and text wrapping to 5 lines gives
				// 3 times the line height.
				using (var layout = new StaticLayout(text, textPaint, Math.Max((int)frame.Width, 0), layoutAlignment, 1, 0, false))
				{
					int height = Math.Min(maxLines, layout.LineCount) * fontHeight;
					retval = AlignVertically(frame, height, style);
					retval.Height = height;
				}
			}

			return retval;
		}

		/// <summary>
		/// Builds a single-line EditText matching the cell's colours, font and alignment, wraps it
		/// in InterceptingEditText and sizes it to the frame. A maxLength of 0 or less sets no
		/// length limit.
		/// </summary>
		public ListEditor StartTextEdit(Android.Content.Context context, RectangleF frame, string value, int maxLength)
		{
			Android.Text.InputTypes inputType = Android.Text.InputTypes.ClassText;
			// Phone replaces the text class entirely, while the other kinds add flags to the text
			// class; any other kind gets plain text input.
			if (Kind == ItemTextBoxKind.Text)
				inputType |= Android.Text.InputTypes.TextFlagCapSentences | Android.Text.InputTypes.TextFlagAutoCorrect;
			else if (Kind == ItemTextBoxKind.Email)
				inputType |= Android.Text.InputTypes.TextVariationEmailAddress;
			else if (Kind == ItemTextBoxKind.Phone)
				inputType = Android.Text.InputTypes.ClassPhone;
			else if (Kind == ItemTextBoxKind.Url)
				inputType |= Android.Text.InputTypes.TextVariationUri;

			Android.Views.GravityFlags gravity = 0;
			if (Style != null)
			{
				// VerticalAlignment reuses the Middle* values: MiddleLeft means top, MiddleCenter
				// centre and MiddleRight bottom. Any other value adds no vertical gravity.
				switch (Style.VerticalAlignment)
				{
					case ContentAlignment.MiddleLeft:
						gravity |= Android.Views.GravityFlags.Top;
						break;
					case ContentAlignment.MiddleCenter:
						gravity |= Android.Views.GravityFlags.CenterVertical;
						break;
					case ContentAlignment.MiddleRight:
						gravity |= Android.Views.GravityFlags.Bottom;
						break;
				}
				switch (Style.HorizontalAlignment)
				{
					case ContentAlignment.MiddleLeft:
						gravity |= Android.Views.GravityFlags.Left;
						break;
					case ContentAlignment.MiddleCenter:
						gravity |= Android.Views.GravityFlags.CenterHorizontal;
						break;
					case ContentAlignment.MiddleRight:
						gravity |= Android.Views.GravityFlags.Right;
						break;
				}
			}
			Android.Graphics.TypefaceStyle typefaceStyle = 0;
			if (Style != null)
			{
				if ((Style.FontWeight & Renvaren.UI.ListFontStyle.Bold) == Renvaren.UI.ListFontStyle.Bold)
					typefaceStyle |= Android.Graphics.TypefaceStyle.Bold;
				if ((Style.FontWeight & Renvaren.UI.ListFontStyle.Italic) == Renvaren.UI.ListFontStyle.Italic)
					typefaceStyle |= Android.Graphics.TypefaceStyle.Italic;
			}
			Android.Widget.EditText editText = new Android.Widget.EditText(context);
			editText.RemoveCursorDrawable();
			editText.SetSingleLine(true);
			editText.SetTextColor(this.ForeColor);
			editText.SetBackgroundColor(this.BackColor);
			editText.SetPadding(0, 0, 0, 0);
			editText.InputType = inputType;
			editText.ImeOptions = Android.Views.InputMethods.ImeAction.Done;
			editText.Gravity = gravity;
			editText.SetTypeface(this.Font, typefaceStyle);
			if (Style != null)
			{
				// FontSize is applied as raw pixels, matching the TextSize that DrawContent sets
				// on the paint.
				editText.SetTextSize(Android.Util.ComplexUnitType.Px, Style.FontSize);
				Android.Graphics.PaintFlags paintFlags = editText.PaintFlags;
				if ((Style.FontWeight & Renvaren.UI.ListFontStyle.StrikeOut) == Renvaren.UI.ListFontStyle.StrikeOut)
					paintFlags |= Android.Graphics.PaintFlags.StrikeThruText;
				if ((Style.FontWeight & Renvaren.UI.ListFontStyle.Underline) == Renvaren.UI.ListFontStyle.Underline)
					paintFlags |= Android.Graphics.PaintFlags.UnderlineText;
				editText.PaintFlags = paintFlags;
			}

			if (maxLength > 0)
			{
				editText.SetFilters(new Android.Text.IInputFilter[1] { new Android.Text.InputFilterLengthFilter(maxLength) });
			}

			editText.Text = value ?? string.Empty;
			Android.Views.View editView = new InterceptingEditText(editText, context);
			// Measuring with Exactly specs and laying out at the frame gives the view the cell's
			// size and position directly.
			editView.Measure(Android.Views.View.MeasureSpec.MakeMeasureSpec((int)frame.Width, Android.Views.MeasureSpecMode.Exactly),
				Android.Views.View.MeasureSpec.MakeMeasureSpec((int)frame.Height, Android.Views.MeasureSpecMode.Exactly));
			editView.Layout((int)frame.Left, (int)frame.Top, (int)frame.Right, (int)frame.Bottom);
			return new ListEditor(editView, ListEditor.ListEditorType.Text, this);
		}

		/// <summary>
		/// Applies the same styling as StartTextEdit, but to a NumericEditText bounded by minimum,
		/// maximum and decimalPlaces.
		/// </summary>
		public ListEditor StartNumericEdit(Android.Content.Context context, System.Drawing.Point position, RectangleF frame, decimal? value, decimal minimum, decimal maximum, int decimalPlaces)
		{
			Android.Views.GravityFlags gravity = 0;
			if (Style != null)
			{
				switch (Style.VerticalAlignment)
				{
					case ContentAlignment.MiddleLeft:
						gravity |= Android.Views.GravityFlags.Top;
						break;
					case ContentAlignment.MiddleCenter:
						gravity |= Android.Views.GravityFlags.CenterVertical;
						break;
					case ContentAlignment.MiddleRight:
						gravity |= Android.Views.GravityFlags.Bottom;
						break;
				}
				switch (Style.HorizontalAlignment)
				{
					case ContentAlignment.MiddleLeft:
						gravity |= Android.Views.GravityFlags.Left;
						break;
					case ContentAlignment.MiddleCenter:
						gravity |= Android.Views.GravityFlags.CenterHorizontal;
						break;
					case ContentAlignment.MiddleRight:
						gravity |= Android.Views.GravityFlags.Right;
						break;
				}
			}
			Android.Graphics.TypefaceStyle typefaceStyle = 0;
			if (Style != null)
			{
				if ((Style.FontWeight & Renvaren.UI.ListFontStyle.Bold) == Renvaren.UI.ListFontStyle.Bold)
					typefaceStyle |= Android.Graphics.TypefaceStyle.Bold;
				if ((Style.FontWeight & Renvaren.UI.ListFontStyle.Italic) == Renvaren.UI.ListFontStyle.Italic)
					typefaceStyle |= Android.Graphics.TypefaceStyle.Italic;
			}

			NumericEditText editText = new NumericEditText(context, minimum, maximum, decimalPlaces);
			editText.SetBackgroundColor(this.BackColor);
			editText.SetTextColor(this.ForeColor);
			editText.SetSingleLine();
			editText.SetPadding(0, 0, 0, 0);
			editText.ImeOptions = Android.Views.InputMethods.ImeAction.Done;
			editText.Gravity = gravity;
			editText.SetTypeface(this.Font, typefaceStyle);
			if (Style != null)
			{
				editText.SetTextSize(Android.Util.ComplexUnitType.Px, Style.FontSize);
				Android.Graphics.PaintFlags paintFlags = editText.PaintFlags;
				if ((Style.FontWeight & Renvaren.UI.ListFontStyle.StrikeOut) == Renvaren.UI.ListFontStyle.StrikeOut)
					paintFlags |= Android.Graphics.PaintFlags.StrikeThruText;
				if ((Style.FontWeight & Renvaren.UI.ListFontStyle.Underline) == Renvaren.UI.ListFontStyle.Underline)
					paintFlags |= Android.Graphics.PaintFlags.UnderlineText;
				editText.PaintFlags = paintFlags;
			}
			if (value != null)
			{
				// Builds a fixed-decimals format, e.g. decimalPlaces 2 gives "{0:0.00}" and 3.5
				// shows with two decimals; a null value leaves the field empty.
				string formatString = "{0:0." + new string('0', decimalPlaces) + "}";
				editText.Text = string.Format(formatString, value);
			}
			Android.Views.View editView = new InterceptingEditText(editText, context);
			editView.Measure(Android.Views.View.MeasureSpec.MakeMeasureSpec((int)frame.Width, Android.Views.MeasureSpecMode.Exactly),
				Android.Views.View.MeasureSpec.MakeMeasureSpec((int)frame.Height, Android.Views.MeasureSpecMode.Exactly));
			editView.Layout((int)frame.Left, (int)frame.Top, (int)frame.Right, (int)frame.Bottom);
			return new ListEditor(editView, ListEditor.ListEditorType.Number, this);
		}

		/// <summary>
		/// Opens a DateTimePicker instead of a text field. nullable decides whether the picker
		/// allows no value, and the button images are set only when an image provider exists.
		/// </summary>
		public ListEditor StartDateTimeEdit(Android.Content.Context context, DateTime? value, ItemDateTimeParts parts, bool nullable)
		{
			var picker = new Renvaren.UI.MonoDroid.NewDetailView.DateTimePicker(context);
			IImageProvider imgProvider = BaseForm.ImageProvider;
			if (imgProvider != null)
			{
				picker.TodayButtonImage = imgProvider.GetImage("Buttons", "Picker-Today.png", 0);
				picker.NoneButtonImage = imgProvider.GetImage("Buttons", "Picker-None.png", 0);
			}
			picker.AllowNone = nullable;
			picker.Date = value;
			picker.Parts = parts;
			picker.TimeIncrement = 5;
			return new ListEditor(picker, ListEditor.ListEditorType.Picker, this);
		}
	}
}
