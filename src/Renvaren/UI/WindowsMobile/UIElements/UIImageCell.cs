/*
 * A list cell that shows an image chosen from a bound or constant value. DataBind either formats a
 * constant at once or registers a binding, and bound values go through Format. Format can run an
 * image query, apply a format string, and look the resulting name up in a folder. ApplyStyle sets
 * the query, folder and format that a constant uses, so it must run before DataBind. In the
 * default size mode, painting crops or offsets the image by its alignment bits, and the content
 * height stays fixed at the first layout height.
 */
using System;

using System.Drawing;
using Renvaren.UIElements;
using Renvaren.Drawing;
using Renvaren.Data;

namespace Renvaren.UI.WindowsMobile.UIElements
{
	class UIImageCell : UIImage, IUICell, IElementBindingValueConverter
	{		
		/// <summary>
		/// Holds the member string, or its parsed index when the member starts with a digit.
		/// </summary>
		private object m_dataMember;
		/// <summary>
		/// Stays -1 until the first layout change records the layout height.
		/// </summary>
		int m_defaultHeight = -1;

		public UIImageCell()
		{
			this.IsHitTestVisible = true;
		}

		public Rectangle DesignBounds { get; set; }

		public ListCellKind Kind { get; set; }

		public bool IsEditable
        {
            get
            {
				return (Kind & ListCellKind.Editable) != 0;
            }
        }

		public String Folder { get; set; }

		public string FormatString{ get; set; }

		public string ImageQuery { get; set; }

		public Alignment ImageAlignment { get; set; }

		public ElementBinding DataBind(string dataMember, bool isConstant)
		{
			ElementBinding binding=null;
			m_dataMember = dataMember;
			if (isConstant)
			{
				// With a query, a constant gets a binding with an empty member instead of being
				// formatted here.
				if (!String.IsNullOrEmpty(this.ImageQuery))
				{
					binding = new ElementBinding("Image", String.Empty, this) { DataSourceUpdateMode = System.Windows.Forms.DataSourceUpdateMode.Never, ControlUpdateMode = System.Windows.Forms.ControlUpdateMode.Never };
				}
				else
				{
					this.Image = ((IElementBindingValueConverter)this).Format(dataMember, typeof(Image), null, null) as Image;
				}				
			}
			else
			{
				binding = new ElementBinding("Image", dataMember, this) { DataSourceUpdateMode = System.Windows.Forms.DataSourceUpdateMode.Never, ControlUpdateMode = System.Windows.Forms.ControlUpdateMode.Never };
				// A member starting with a digit is bound by position, e.g. "2" becomes index 2;
				// int.Parse throws on input such as "2a", and the length check skips an empty
				// member.
				if (dataMember.Length > 0 && dataMember[0] >= '0' && dataMember[0] <= '9')
				{
					m_dataMember = int.Parse(dataMember);
					binding.GetCustomPropertyDescriptor = (string m) => { return new IndexPropertyDescriptor((int)m_dataMember); };
				}
			}
			if (binding != null)
			{
				this.DataBindings.Add(binding);
			}
			return binding;
		}

		public object DataMember { get { return this.m_dataMember;} }

		protected override void OnPaint(UIPaintEventArgs e, Rectangle rect)
		{
			// Only the default size mode is drawn here; other modes go to the base.
			if (ImageSizeMode == ImageSizeMode.Default)
			{
				Image img = this.Image;
				Size szDest = rect.Size;
				if (szDest.Width <= 0 || szDest.Height <= 0)
				{
					return;
				}
				//get image and size
				if (img == null || img.Width == 0)
				{
					// Falls back to DefaultImage when nothing is set or the width is zero.
					img = DefaultImage;
				}
				if (img != null && img.Width > 0)
				{
					Size szSrc = img.Size;
					Point srcPoint = Point.Empty;
					Point dstPoint = rect.Location;

					// The low two bits select the horizontal alignment and the next two the
					// vertical one.
					Alignment hAlign = (Alignment)((int)ImageAlignment & 0x0003);
					Alignment vAlign = (Alignment)((int)ImageAlignment & 0x000C);

					//horizontal alignment
					switch (hAlign)
					{
						case Alignment.Center: //center
							// A wider image is cropped to its middle, e.g. 200 into 120 starts the
							// source at x = 40; a narrower one shifts right, e.g. 80 into 120
							// moves by 20.
							if (szSrc.Width > szDest.Width)
							{
								srcPoint.X = (szSrc.Width - szDest.Width) / 2;
								szSrc.Width = szDest.Width;
							}
							else
							{
								dstPoint.X += (szDest.Width - szSrc.Width) / 2;
							}
							break;
						case Alignment.Right: //right
							// A wider image keeps its right part, e.g. 200 into 120 starts at x =
							// 80; a narrower one is pushed to the right edge.
							if (szSrc.Width > szDest.Width)
							{
								srcPoint.X = szSrc.Width - szDest.Width;
								szSrc.Width = szDest.Width;
							}
							else
							{
								dstPoint.X += (szDest.Width - szSrc.Width);
							}
							break;
						case (Alignment)0x0002: //fill
							// Fill only clips; source and destination rectangles are the same
							// size, so nothing is stretched.
							if (szSrc.Width > szDest.Width) szSrc.Width = szDest.Width;
							break;
					}

					//vertical alignment
					switch (vAlign)
					{
						// Same crop or offset as in the horizontal case, applied to the height.
						case Alignment.Center: //center
							if (szSrc.Height > szDest.Height)
							{
								srcPoint.Y = (szSrc.Height - szDest.Height) / 2;
								szSrc.Height = szDest.Height;
							}
							else
							{
								dstPoint.Y += (szDest.Height - szSrc.Height) / 2;
							}
							break;
						case Alignment.Bottom: //bottom
							if (szSrc.Height > szDest.Height)
							{
								srcPoint.Y = szSrc.Height - szDest.Height;
								szSrc.Height = szDest.Height;
							}
							else
							{
								dstPoint.Y += (szDest.Height - szSrc.Height);
							}
							break;
						case (Alignment)0x0008: //fill
							if (szSrc.Height > szDest.Height) szSrc.Height = szDest.Height;
							break;
					}

					e.Graphics.DrawImageEx(img, new Rectangle(dstPoint.X, dstPoint.Y, szSrc.Width, szSrc.Height),
						new Rectangle(srcPoint.X, srcPoint.Y, szSrc.Width, szSrc.Height));
				}
				return;
			}
			base.OnPaint(e, rect);
		}

		protected override void OnLayoutChanged(EventArgs e)
		{
			// Only the first layout height is kept; later changes leave it.
			if (m_defaultHeight < 0) m_defaultHeight = this.Layout.Height;
			base.OnLayoutChanged(e);
		}

		protected internal override Size MeasureContentSize(Graphics gx, Size parentSize)
		{
			Size size = base.MeasureContentSize(gx, parentSize);
			// Replaces the measured height, so the content never changes the row height.
			size.Height = m_defaultHeight;
			return size;
		}

#region IListCell Members

		public ListCellStyle CellStyle { get; set; }
		public ListCellStyle CurrentStyle { get; set; }

		public void ApplyStyle(ListCellStyle style)
		{
			// AMap is indexed by vertical * 3 + horizontal, e.g. vertical 1 and horizontal 2 give
			// entry 5.
			this.ImageAlignment = UILabelCell.AMap[(int)style.VerticalAlignment * 3 + (int)style.HorizontalAlignment];
			this.Folder = style.Folder;
			this.FormatString = style.FormatString;
			this.ImageQuery = style.ImageQuery;
			// Colours come from the style as ARGB integers.
			this.ForeColor = Color.FromArgb(style.ForeColor);
			this.BackColor = Color.FromArgb(style.BackColor);
		}
#endregion

#region IElementBindingValueConverter Members

		object IElementBindingValueConverter.Format(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var img = value;
			if (!String.IsNullOrEmpty(this.ImageQuery))
			{
				// The query gets the raw value with the cell's bounds and foreground colour, and
				// its result replaces the value.
				img = Platform.ExecuteImageQuery(img, this.ImageQuery, this.Bounds.Width, this.Bounds.Height, this.ForeColor.ToArgb());
			}
			if (img == null)
			{
				return null;
			}			
			if ((img as Image) != null)
			{
				return img as Image;
			}
			string text;
			if (!String.IsNullOrEmpty(this.FormatString))
			{
				// A non-image value becomes a name, formatted with the invariant culture or taken
				// as is if it is a string; any other value gives null.
				text = String.Format(System.Globalization.CultureInfo.InvariantCulture, this.FormatString, img);
			}
			else
			{
				text = img as String;
			}
			if (text != null)
			{
				var clr = this.ForeColor;
				// The name is looked up in Folder, with the foreground colour passed as ARGB.
				return BaseForm.ImageProvider.GetImage(this.Folder, text, clr.ToArgb());
			}
			return null;
		}

		object IElementBindingValueConverter.Parse(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Values pass through unchanged.
			return value;
		}

#endregion

#region IUICell Members

		string IUICell.Name
		{
			get { return base.Name; }
			set { base.Name = value; }
		}

		ElementLayout IUICell.Layout
		{
			get { return this.Layout; }
			set { this.Layout = value; }
		}

#endregion
	}
}
