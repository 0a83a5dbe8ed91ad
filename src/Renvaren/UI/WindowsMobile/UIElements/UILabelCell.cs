/*
 * Shows a list cell as a label. ApplyStyle copies a ListCellStyle's alignment, colors, font,
 * format and converter onto the cell; for circle backgrounds it also rounds the corners to half
 * the height and hides the cell while its text is empty. DataBind ties Text to a named or numeric
 * data member with no automatic updates, and the Format converter turns bound values into display
 * text through ValueConverter or TextFormat. Height is either fixed at the first layout height or
 * grows to fit the measured text. Painting highlights the SelectedText match, which is searched
 * for in a diacritic-free copy of the text so an accented word still matches an unaccented search.
 */
using System.Globalization;
namespace Renvaren.UI.WindowsMobile.UIElements
{
	using System;
	using System.Text;
	using System.ComponentModel;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Windows.Forms;
	using Renvaren.Drawing;
	using Renvaren.UIElements;

	internal class UILabelCell : UILabel, IUICell, IElementBindingValueConverter
	{
		/// <summary>
		/// Indexed by vertical alignment times 3 plus horizontal alignment, in ContentAlignment
		/// order (Near, Far, Center): top left first.
		/// </summary>
		internal static readonly Alignment[] AMap = new Alignment[9] { 
												Alignment.TopLeft, Alignment.TopRight, Alignment.TopCenter,
												Alignment.BottomLeft, Alignment.BottomRight, Alignment.BottomCenter,
												Alignment.CenterLeft, Alignment.CenterRight, Alignment.Center };
		/// <summary>
		/// Explicit interface members forward to the base label, so code holding an IUICell reads
		/// and writes the same Name and Layout as the element itself.
		/// </summary>
		string IUICell.Name
		{
			get { return base.Name; }
			set { base.Name = value; }
		}

		ElementLayout IUICell.Layout
		{
			get { return base.Layout; }
			set { base.Layout = value; }
		}

		/// <summary>
		/// Cells take clicks and focus, cut long text with an ellipsis and keep a fixed size
		/// clipped to their content area unless AutoHeight later lets the height grow.
		/// </summary>
		public UILabelCell()
		{
			IsHitTestVisible = true;
			IsFocusable = true;
			AutoEllipsis = true;
			AutoSize = false;
			ClipContentArea = true;
		}

		/// <summary>
		/// UIRowTemplate.SetRenderWidth reads this unscaled design rectangle and DPI-scales it
		/// before laying out the cell.
		/// </summary>
		public Rectangle DesignBounds
		{
			get;
			set;
		}

		/// <summary>
		/// IUICellExtension.AssignStyle falls back to CellStyle when no row style is given, and it
		/// compares CurrentStyle with the new style to skip reapplying one that is already in
		/// place.
		/// </summary>
		public ListCellStyle CellStyle
		{
			get;
			set;
		}

		public ListCellStyle CurrentStyle
		{
			get;
			set;
		}


		/// <summary>
		/// For circle cells the radius is half the height, so a cell 30 high gets radius 15 and its
		/// ends are fully rounded.
		/// </summary>
		static void OnCircleCellLayoutChanged(object sender, EventArgs e)
		{
			var lbl = (UILabelCell)sender;
			lbl.RoundedCornerRadius = lbl.Height / 2;
		}

		static void OnCircleCellTextChanged(object sender, EventArgs e)
		{
			var lbl = (UILabelCell)sender;
			lbl.Visible = !string.IsNullOrEmpty(lbl.Text);
		}

		public void ApplyStyle(ListCellStyle style)
		{
			this.AutoHeight = style.AutoHeight;
			// For example, a vertical value of 1 and a horizontal value of 2 give index 1*3+2 = 5,
			// which is BottomCenter in AMap.
			TextAlignment = AMap[(int)style.VerticalAlignment * 3 + (int)style.HorizontalAlignment];
			ForeColor = Color.FromArgb(style.ForeColor);
			BackColor = Color.FromArgb(style.BackColor);
			// Both handlers are detached first so repeated calls never stack them, and a style
			// without the Circle flag drops the circle behavior left by an earlier style; removing
			// a handler that is not attached does nothing.
			TextChanged -= OnCircleCellTextChanged;
			LayoutChanged -= OnCircleCellLayoutChanged;
			if ((style.BackgroundStyle & ListCellBackgroundStyle.Circle) != 0)
			{
				RoundedCornerStyles = Renvaren.Drawing.RoundedCornerStyles.TopLeft |
									  Renvaren.Drawing.RoundedCornerStyles.TopRight |
									  Renvaren.Drawing.RoundedCornerStyles.BottomLeft |
									  Renvaren.Drawing.RoundedCornerStyles.BottomRight;
				TextChanged += OnCircleCellTextChanged;
				LayoutChanged += OnCircleCellLayoutChanged;
			}
			this.TextFormat = style.FormatString;
			Font = BaseForm.CreateFont2(style.FontSize, (FontStyle)style.FontWeight, style.FontName, true);
			this.ValueConverter = style.ValueConverter;
			// This runs before any later text change, so for circle cells OnCircleCellTextChanged
			// can still override it and hide the cell while its text is empty.
			Visible = style.IsVisible;
		}

		public ListCellKind Kind
		{
			get;
			set;
		}

		public bool IsEditable
		{
			get
			{
				return (Kind & ListCellKind.IsEditable) != 0;
			}
		}

		public UIControl Editor
		{
			get;
			set;
		}


		public Func<object, object, object> ValueConverter
		{
			get;
			set;
		}


		bool m_autoHeight;
		public bool AutoHeight
		{
			get
			{
				return m_autoHeight;
			}
			set
			{
				this.m_autoHeight = value;
			}
		}

		string m_selectedText;
		public string SelectedText
		{
			get
			{
				return m_selectedText;
			}
			set
			{
				// Repaints only on a real change, because the highlight in DrawText depends on
				// this value.
				if (m_selectedText != value)
				{
					this.m_selectedText = value;
					Invalidate();
				}
			}
		}

		string m_textFormat;
		public override string TextFormat
		{
			get
			{
				return this.m_textFormat;
			}
			set
			{
				this.m_textFormat = value;
			}
		}

		object m_dataMember;
		/// <summary>
		/// A constant member is shown as literal text and no binding is returned. Otherwise Text is
		/// bound with updates disabled in both directions. A member starting with a digit, such as
		/// "2", is read as a column index through IndexPropertyDescriptor; a value like "2a" makes
		/// int.Parse throw FormatException.
		/// </summary>
		public virtual ElementBinding DataBind(string dataMember, bool isConstant)
		{
			if (isConstant)
			{
				Text = dataMember;
			}
			else
			{
				m_dataMember = dataMember;
				ElementBinding binding = new ElementBinding("Text", dataMember, this);
				binding.DataSourceUpdateMode = DataSourceUpdateMode.Never;
				binding.ControlUpdateMode = ControlUpdateMode.Never;
				if (dataMember.Length > 0 && dataMember[0] >= '0' && dataMember[0] <= '9')
				{
					m_dataMember = int.Parse(dataMember);
					binding.GetCustomPropertyDescriptor = delegate(String m) { return new IndexPropertyDescriptor((int)m_dataMember); };
				}
				DataBindings.Add(binding);
				return binding;
			}
			return null;
		}

		public object DataMember
		{
			get
			{
				return m_dataMember;
			}
		}



		#region IElementBindingValueConverter Members

		object IElementBindingValueConverter.Format(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// ValueConverter takes priority and receives the row's current data object along with
			// the value. TextFormat is used only when no converter is set, and null or empty
			// values pass through unformatted. For example, "{0} pcs" with value 5 gives "5 pcs".
			var cvt = this.ValueConverter;
			if (cvt != null)
			{
				object dataObject = this.GetDataObject();
				value = cvt(dataObject, value);
				if (value == null)
				{
					return null;
				}
				else
				{
					return value.ToString();
				}
			}
			else if (!string.IsNullOrEmpty(this.TextFormat))
			{
				if ((value == null) || (object.Equals(string.Empty, value)))
				{
					return value;
				}
				else
				{
					return string.Format(this.TextFormat, value);
				}
			}
			else
			{
				return value;
			}
		}

		object IElementBindingValueConverter.Parse(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Parse(value, targetType, parameter, culture);
		}

		/// <summary>
		/// This hook for derived cells returns the value unchanged, so binding back to the source
		/// does no conversion here.
		/// </summary>
		protected virtual object Parse(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value;
		}

		#endregion

		#region internal compatibility

		int m_defaultHeight = -1;
		protected internal override Size MeasureContentSize(Graphics gx, Size parentSize)
		{
			Rectangle newBounds = Layout.GetBounds(parentSize);

			// The first layout height is cached once and serves as the fixed height, or as the
			// minimum height when AutoHeight is on.
			if (m_defaultHeight < 0)
			{
				m_defaultHeight = Layout.Height;
			}
			if (!AutoHeight)
			{
				return new Size(newBounds.Width, m_defaultHeight);
			}

			//size without border
			newBounds.Width = newBounds.Width - (2 * BorderThickness) - 3;

			// The width excludes both borders plus 3 pixels. With width 100 and border 1, text is
			// measured in 95; a measured height of 40 becomes 42, which beats a default of 30.
			Size msize = base.MeasureContentSize(gx, newBounds.Size);
			msize.Height = Math.Max(msize.Height + 2, m_defaultHeight);
			return msize;
		}


		protected override void OnTextChanged(EventArgs e)
		{
			// Before the change event is raised, the height is remeasured against the parent's
			// width, or the cell's own width when it has no parent, with no height limit. A
			// stretched cell is skipped because its height comes from the container.
			if (AutoHeight && (VerticalAlignment != VAlignment.Stretch))
			{
				int width = Parent != null ? Parent.Layout.Width : Layout.Width;
				Size size = MeasureContentSize(new Size(width, int.MaxValue));
				ElementLayout newLayout = Layout;
				newLayout.Height = size.Height;
				Layout = newLayout;
			}
			base.OnTextChanged(e);
		}

		#endregion
		protected override void OnPaint(UIPaintEventArgs e, Rectangle rect)
		{
			DrawText(e, rect, DisplayText);
		}

		protected void DrawText(UIPaintEventArgs e, Rectangle rect, string txt)
		{
			DrawStringOptions opt = DrawStringOptions.NoPrefix;
			if (AutoEllipsis)
			{
				opt |= DrawStringOptions.EllipsisEnd;
			}
			Rectangle drawBounds = Rectangle.Empty;
			if (string.IsNullOrEmpty(SelectedText))
			{
				GraphicsEx.DrawAlignedString(e.Graphics, txt, this.DrawFont, DrawForeBrush, null, rect, TextAlignment, opt);
			}
			else
			{
				// '%' and '*' are trimmed from both ends, so "%cafe%" searches for "cafe". When
				// that is found in the diacritic-free text, the marker is replaced with the same
				// span of the real text, so "Café au lait" highlights "Café". The length check
				// keeps Substring inside the original string.
				string marker = SelectedText.Trim('%', '*');
				if (!string.IsNullOrEmpty(txt))
				{
					var noDia = RemoveDiacritics(txt, true);
					if (noDia != null)
					{
						int index = noDia.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
						if (index >= 0 && index + marker.Length <= txt.Length)
						{
							marker = txt.Substring(index, marker.Length);
						}
					}
				}
				GraphicsEx.DrawAlignedString(e.Graphics, txt, marker, CompareOptions.IgnoreCase, DrawFont, DrawForeBrush, m_selectedForeBrush, m_selectedBackBrush, rect, TextAlignment, opt, out drawBounds);
			}
		}


		/// <summary>
		/// Decomposes the text (FormKD for compatibility forms, FormD otherwise) and drops
		/// combining marks, so "é" becomes "e". It returns null when nothing was removed, and in
		/// that case the caller keeps the marker as typed.
		/// </summary>
		static string RemoveDiacritics(string src, bool compatNorm)
		{
			bool any = false;
			var bdr = new System.Text.StringBuilder();
			var dst = src.Normalize(compatNorm ? NormalizationForm.FormKD : NormalizationForm.FormD);
			for (int j = 0; j < dst.Length; j++)
			{
				char c = dst[j];
				UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory(c);
				if ((cat == UnicodeCategory.NonSpacingMark) || (cat == UnicodeCategory.SpacingCombiningMark) || (cat == UnicodeCategory.EnclosingMark))
				{
					any = true;
				}
				else
				{
					bdr.Append(c);
				}
			}
			if (any)
			{
				return bdr.ToString();
			}
			return null;
		}

		/// <summary>
		/// These system highlight brushes color the matched part of the text in DrawText.
		/// </summary>
		SolidBrush m_selectedForeBrush = new SolidBrush(SystemColors.HighlightText);
		SolidBrush m_selectedBackBrush = new SolidBrush(SystemColors.Highlight);
	}
}
