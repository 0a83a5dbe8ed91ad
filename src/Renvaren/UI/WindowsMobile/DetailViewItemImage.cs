/*
 * A DetailView row that shows an image instead of text. The bitmap comes from the value, either a
 * Bitmap or an image name, or from ImageQuery run against the parent view's DataSource. The row
 * height follows the bitmap height, scaled down when the image is wider than the active width.
 * Drawing compares the bitmap and width with the last measurement, and on a change it posts a
 * Refresh instead of drawing. Refresh also subscribes to the parent's SizeChanged. Clicks raise
 * ImageClick, and the enabled state is never pushed into Enabled.
 */
using System;
using System.Drawing;
using Renvaren.Controls.DetailView;
using System.Windows.Forms;


namespace Renvaren.UI.WindowsMobile
{
	/// <summary>
	/// Class represents image item as a part of DetailView
	/// </summary>
	internal class DetailViewItemImage : Renvaren.Controls.DetailView.Item, IDetailItemImage, IDetailItem, ISpecialDetailItem
	{
		public const int MinHeight = 40;
		/// <summary>
		/// The unscaled bitmap height from the last measurement. It serves as the minimum height
		/// and for change detection while drawing.
		/// </summary>
		int lastImageHeight;
		/// <summary>
		/// The active width used in the last measurement. A different width while drawing triggers
		/// a Refresh.
		/// </summary>
		int m_lastWidth;
		bool _isEnabled = true;
        DetailViewItemStyle<Color> m_style = null;

		public string ImageQuery { get; set; }

		string IDetailItem.Label
		{
			get { return Label; }
			set { Label = value; this.Layout(); }
		}

		public bool IsVisible
		{
			get { return Visible; }
			set { this.SetVisible(value); }
		}

		public bool Validate
		{
			get { return this.GetValidate(); }
			set { this.SetValidate(value); }
		}

		public int ImageActions { get; set; }

		public bool IsDirty { get; set; }

		public bool IsEnabled
		{
			get { return _isEnabled; }
			set { _isEnabled = value; this.UpdateEnabled(); }
		}

		public bool IsNullable { get; set; }

		protected override int GetMinimumHeight()
		{
			// The row is never shorter than the shared DetailItem minimum, even for a small or
			// missing image.
			return Math.Max(lastImageHeight, DetailItem.MinHeight);
		}

		public event EventHandler ImageClick;

		protected override void OnClick(int yOffset, int parentWidth, bool useClickVisualize)
		{
			base.OnClick(yOffset, parentWidth, useClickVisualize);
			EventHandler eventHandler = this.ImageClick;
			// A disabled item raises ImageClick only when HandleDisabledImage is set.
			if (eventHandler != null && (this.IsItemAndParentEnabled() || HandleDisabledImage))
			{
				eventHandler(this, EventArgs.Empty);
			}
		}

        public void Refresh()
        {
            Bitmap bmp = GetBitmap();
            var p = Parent;
            if (p != null)
            {
                if (bmp != null)
                {
                    UpdateHeight(bmp);
                    p.Invalidate();
                    // The handler is removed before it is added, so repeated refreshes leave only
                    // one subscription.
                    p.SizeChanged -= p_SizeChanged;
                    p.SizeChanged += p_SizeChanged;
                }
                else
                {
                    // Without a bitmap the row shrinks back to its minimum height.
                    base.Height = GetMinimumHeight();
                }
            }
        }

		void p_SizeChanged(object sender, EventArgs e)
		{
			Refresh();
		}

        private void UpdateHeight(Bitmap bmp)
		{
			int w = this.GetActivePartBounds(0).Width;
			int h = bmp.Height;
			int bmpW = bmp.Width;
			// The image is only scaled down, never up, and only when the width is known. For
			// example, a 400x300 image in a 200-wide area gives a height of 300 * 200 / 400 = 150,
			// plus ItemSpacing.
			if (bmpW > w && w>0)
			{
				h = (h * w) / bmpW;
			}
			// Auto height is switched off so that the height computed from the image is kept.
			this.AutoHeight = false;
			this.Height = h + DetailItem.ItemSpacing;
			this.lastImageHeight = bmp.Height;
			this.m_lastWidth = w;
		}

		protected override void SetValue(object value, bool validated)
		{
			base.SetValue(value, validated);
			// Height is taken from the new value here, without consulting ImageQuery.
			Bitmap bmp = ConvertBitmap(value);
			if (bmp != null)
            {
                UpdateHeight(bmp);
            }
		}

        private static Bitmap ConvertBitmap(object value)
        {
            Bitmap bmp = value as Bitmap;
            if (bmp == null)
            {
                string name = value as string;
                if (name != null)
                {
                    // A string value is treated as an image name for the image provider. Any other
                    // type gives no bitmap.
                    bmp = BaseForm.ImageProvider.GetImage(name, 0);
                }
            }
            return bmp;
        }

        private Bitmap GetBitmap()
		{
			object imgObj = this.Value;
			// The query replaces Value only while the item is not dirty and the parent view has a
			// data source. The style's editor foreground colour is passed when a style is set, and
			// 0 otherwise.
			if (this.IsDirty == false && string.IsNullOrEmpty(this.ImageQuery) == false)
			{
                DetailViewEx dv = Parent as DetailViewEx;
				if (dv != null && dv.DataSource != null)
				{
                    int foreClr = (this.ItemStyle != null) ? (int)this.ItemStyle.EditorForegroundColor : 0;
                    imgObj = Platform.ExecuteImageQuery(dv.DataSource, ImageQuery, 0, 0, foreClr);
                }
			}
            if (imgObj != null)
				return ConvertBitmap(imgObj);
			else
				return null;
		}

		protected override void DrawItemTextArea(Graphics gr, ref Rectangle textBounds)
		{
			Bitmap img = GetBitmap();
			if (img != null)
			{
				int w = GetActivePartBounds(0).Width;
				int h = img.Height;
				int imgW = img.Width;
				// When the image or the width has changed since the last measurement, nothing is
				// drawn in this pass. The queued Refresh recomputes the height and invalidates the
				// parent, which causes a fresh draw.
				if (h != this.lastImageHeight || w != m_lastWidth)
				{
                    Parent.BeginInvoke(new Action(() => { Refresh(); }));
					return;
				}
				// An image taller than the bounds keeps its aspect ratio by narrowing. For
				// example, an image 400 wide and 300 high in bounds 150 high is drawn 200 wide.
				if (h > textBounds.Height)
				{
					imgW = (imgW * textBounds.Height) / h;
				}
				// Spare width and height are used to shift the image according to TextAlign and
				// LineAlign, and the bounds are then trimmed to the image size.
				int alignW = textBounds.Width - imgW;
				if (alignW > 0 && TextAlign == HorizontalAlignment.Center)
				{
					textBounds.X += alignW / 2;
				}
				else if (alignW > 0 && TextAlign == HorizontalAlignment.Right)
				{
					textBounds.X += alignW;
				}
				int alignH = textBounds.Height - h;
				if (alignH > 0 && LineAlign == Renvaren.Controls.DetailView.VerticalAlignment.Center)
				{
					textBounds.Y += alignH / 2;
				}
				else if (alignH > 0 && LineAlign == Renvaren.Controls.DetailView.VerticalAlignment.Bottom)
				{
					textBounds.Y += alignH;
				}
				if (alignW > 0)
				{
					textBounds.Width = imgW;
				}
				if (alignH > 0)
				{
					textBounds.Height = h;
				}
				gr.DrawImage(img, textBounds, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel);
			}
		}

		protected override void DrawItemLabelArea(Graphics gr, Rectangle labelBounds)
		{
			// The asterisk is drawn first so the base label drawing uses the shifted bounds.
			this.DrawAsteriskLabel(gr, ref labelBounds);
			base.DrawItemLabelArea(gr, labelBounds);
		}

		#region IDetailItem Members

		string IDetailItem.Name
		{
			get
			{
				return Name;
			}
			set
			{
				Name = value;
			}
		}

		string IDetailItem.DataMember
		{
			get
			{
				return DataMember;
			}
			set
			{
				DataMember = value;
			}
		}

		string IDetailItem.ErrorMessage
		{
            get { return ErrorMessage; }
            set { ErrorMessage = value; }
		}

		#endregion

		#region IDetailItem Members

		string IDetailItem.SupportingText
        {
            get { return SupportingText; }
            set { SupportingText = value; }
		}

        #endregion

        #region Style

        /// <summary>
        /// Gets or sets the visual style for this item
        /// </summary>
        public IDetailViewItemStyle ItemStyle
        {
            get { return this.m_style; }
            set { this.InternalSetStyle(value.ToPlatformStyle()); }
        }

        private void InternalSetStyle(DetailViewItemStyle<System.Drawing.Color> style)
        {
            this.m_style = style;

            this.ApplyStyle(this.m_style);

            // A style without an image query keeps the query that is already set.
            if (!string.IsNullOrEmpty(style.ImageQuery))
            {
                this.ImageQuery = style.ImageQuery;
            }
        }

        #endregion

        public bool HandleDisabledImage { get; set; }

        #region ISpecialDetailItem Members

        /// <summary>
        /// UpdateEnabled calls this instead of setting Enabled, so Enabled keeps its own value and
        /// IsItemAndParentEnabled reads that value.
        /// </summary>
        public void OverrideSetIsEnabled(bool enable)
        {
            // no disabled image
        }

        #endregion
    }
}
