/*
 * Serves as the base panel for list row templates. It keeps a design size that is scaled once
 * together with the element, and that size becomes DefaultSize. SetRenderWidth scales the template
 * if needed, then lays out its IUICell children for a given width through ListCellLayout, and
 * skips the work when the width has not changed. An auto-height label cell switches the template
 * to vertical stretch, and MeasureContentSize then returns the tallest child's height. The
 * template also draws separator lines when they are enabled and works out how many copies fit
 * across a width.
 */
using System;

namespace Renvaren.UI.WindowsMobile.UIElements
{
	using System.Drawing;
	using System.Windows.Forms;
	using Renvaren.Controls.AdvancedList;
	using Renvaren.Controls.OutlookControls;
	using Renvaren.UIElements;

	public class UIRowTemplate : UIPanel
	{
		#region Public Properties

		public Color SeparatorColor { get; set; }


		#endregion

		#region Member Variables

		private Size m_defaultSize;

		#endregion

		#region Constructors and Destructor

		public UIRowTemplate(int width, int height)
		{
			HorizontalAlignment = HAlignment.Left;
			VerticalAlignment = VAlignment.Top;
			this.Width = m_defaultSize.Width = width ;
			this.Height = m_defaultSize.Height = height;
			AllowedScrollDirection = ScrollDirection.Horizontal;
		}

		#endregion

		#region Scaling

		/// <summary>
		/// The design size is scaled only on the first pass, so a 200x40 template with factor 1.5
		/// becomes 300x60, and later calls leave it alone.
		/// </summary>
		protected override void ScaleElement(SizeF factor, BoundsSpecified specified)
		{
			if (!IsScaled)
			{
				m_defaultSize = new Size((int)(m_defaultSize.Width * factor.Width), (int)(m_defaultSize.Height * factor.Height));
			}
			base.ScaleElement(factor, specified);
		}

		#endregion

		#region Elements background rendering

		private int _renderWidth;

		internal void SetRenderWidth(int availableWidth)
		{
			// Scaling must happen before m_defaultSize is read, or the width would be clamped and
			// the cells placed against the unscaled design size.
			if (!this.IsScaled)
			{
				this.Scale(Constants.ScaleFactor);
			}
			// With horizontal scrolling the width never drops below the design width, so 240
			// available and 300 designed lays out at 300 and the surplus scrolls; without it, 240
			// is used as given.
			availableWidth = this.IsHorizontalScrollEnabled ? Math.Max(availableWidth, this.m_defaultSize.Width) : availableWidth;
			// The last laid-out width is cached, so repeated calls with the same width leave the
			// cell layouts untouched.
			if (availableWidth != _renderWidth)
			{
				ListCellLayout cl = new ListCellLayout(m_defaultSize.Width, m_defaultSize.Height);
				foreach (var item in Children)
				{
					IUICell cell = item as IUICell;
					if (cell != null)
					{
						Rectangle r = cell.DesignBounds;
						// Cells are anchored left unless their alignment is Center, Right or
						// Stretch, and Stretch anchors both sides.
						var anchor = ListCellAnchor.Left;
						switch (cell.Layout.HorizontalAlignment)
						{
							case HAlignment.Center: anchor = ListCellAnchor.Center; break;
							case HAlignment.Right: anchor = ListCellAnchor.Right; break;
							case HAlignment.Stretch: anchor = ListCellAnchor.Left | ListCellAnchor.Right; break;
						}
				        cl.AddCell(cell, Constants.DPIScaleX(r.Left), Constants.DPIScaleY(r.Top), 
                                 Constants.DPIScaleX(r.Width), Constants.DPIScaleY(r.Height), anchor);
					}
				}
				var layout = cl.Layout(availableWidth, m_defaultSize.Height);
				foreach (var pair in layout)
				{
					var cell = (IUICell)pair.Key;
					var r = pair.Value;
					var oldLayout = cell.Layout;
					int width = (int)System.Math.Round(r.Width);
					int left = (int)System.Math.Round(r.X);
					// The right margin is whatever remains. For example, width 300, X 10.4 and
					// width 100.6 round to left 10 and width 101, which leaves a right margin of
					// 189; the top and bottom margins and the height are kept.
					int right = availableWidth - width - left;
					var margin = oldLayout.Margin;
					cell.Layout = new ElementLayout(oldLayout.HorizontalAlignment, oldLayout.VerticalAlignment, left, margin.Top, right, margin.Bottom, width, oldLayout.Height);
				}
				_renderWidth = availableWidth;
			}
		}

		protected internal override void OnTouchScroll(UIScrollEventArgs e)
		{
			base.OnTouchScroll(e);
			// When a scroll ends, the parent stack list resets its active template.
			if (e.Type == ScrollType.EndScroll)
			{
				UIAdvancedList.UIStackListView stack = this.Parent as UIAdvancedList.UIStackListView;
				if (stack != null)
				{
					stack.ResetActiveTemplate();
				}
			}
		}

		protected internal override Size DefaultSize
		{
			get
			{
				return this.m_defaultSize;
			}
		}

		/// <summary>
		/// Determines wether the horizontal scroll should be applicable on the template.
		/// </summary>
		public bool IsHorizontalScrollEnabled { get; set; }

		#endregion

		#region Protected Methods

		protected internal override void OnControlAdded(UIElementIndexEventArgs e)
		{
			// One auto-height label is enough to make the whole template stretch vertically, which
			// switches MeasureContentSize to its tallest-child branch.
			if (e != null && e.Element is UILabelCell && ((UILabelCell)e.Element).AutoHeight)
			{
				VerticalAlignment = VAlignment.Stretch;
			}
			base.OnControlAdded(e);
		}


		protected internal override Size MeasureContentSize(Graphics gx, Size availableSize)
		{
			if (VerticalAlignment != VAlignment.Stretch)
			{
				return base.MeasureContentSize(gx, availableSize);
			}
			else
			{
				// The design height is the minimum. Each non-stretched child adds its vertical
				// margins, so a label measuring 52 with margins 4 and 4 needs 60, which beats a
				// default of 40. Children with no size yet fall back to their layout height.
				int maxHeight = m_defaultSize.Height;
				foreach (UIElement child in Children)
				{
					if (child.Layout.VerticalAlignment != VAlignment.Stretch)
					{
						int height;
						var lb = child as UILabelCell;
						if (lb != null && lb.AutoHeight)
						{
							height = lb.MeasureContentSize(gx, new Size(availableSize.Width, int.MaxValue)).Height;
						}
						else
						{
							height = (child.Size.Height > 0) ? child.Size.Height : child.Layout.Height;
						}
						var margin = child.Layout.Margin;
						int newHeight = height + margin.Top + margin.Bottom;
						if (newHeight > maxHeight) maxHeight = newHeight;
					}
				}
				return new Size(availableSize.Width, maxHeight);
			}
		}

		protected override void OnPaint(UIPaintEventArgs e, Rectangle rect)
		{
			base.OnPaint(e, rect);
			// A color with zero alpha turns separators off. Otherwise a bottom line is always
			// drawn, and a left line is added when the row does not start at x 0.
			if (SeparatorColor.A != 0)
			{
				using (Pen p = new Pen(SeparatorColor))
				{
					e.Graphics.DrawLine(p, rect.Left, rect.Bottom - 1, rect.Right, rect.Bottom - 1);
					if (rect.X > 0)
					{
						e.Graphics.DrawLine(p, rect.X, rect.Y, rect.X, rect.Bottom - 1);
					}
				}
			}
		}
		#endregion

		#region Public methods
		public int FitIntoList(int width, int maxItems)
		{
			// The column count is clamped to between 1 and maxItems. A width of 480 with a
			// template 150 wide gives 3, which maxItems 2 cuts to 2; a width of 100 gives 0, which
			// is raised to 1.
			int cols = width / this.DefaultSize.Width;
			if (cols <= 0)
			{
				cols = 1;
			}
			else if (cols > maxItems)
			{
				cols = maxItems;
			}
			return cols;
		}

		#endregion
	}
}
