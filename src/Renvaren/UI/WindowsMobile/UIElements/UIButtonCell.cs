/*
 * A list cell shown as a button whose caption is the member string itself, not a bound value,
 * framed in the list selection colour and inset when pressed.
 */
using System.Drawing;

using Renvaren.UIElements;
using Renvaren.Drawing;
using Renvaren.Data;

namespace Renvaren.UI.WindowsMobile.UIElements
{
	class UIButtonCell : UIButton, IUICell
	{
		public Rectangle DesignBounds { get; set; }

		public UIButtonCell()
		{
			this.Kind = ListCellKind.EditBox;
		}

		public ListCellKind Kind { get; set; }

		public ElementBinding DataBind(string dataMember, bool isConstant)
		{
			// No binding is returned, so nothing updates the caption after this.
			this.Text = dataMember;
			return null;
		}

		public object DataMember { get { return this.Text; } }

		protected override void OnMouseDown(UIMouseEventArgs e)
		{
			this.Focus();
			base.OnMouseDown(e);
		}

		protected override void OnPaint(UIPaintEventArgs e, Rectangle rect)
		{
			base.OnPaint(e, rect);
		}

		protected internal override void OnPaintBackground(UIPaintEventArgs e, Point p)
		{
			base.OnPaintBackground(e, p);
			Rectangle rc = this.Bounds;
			// DrawRectangle covers Width + 1 by Height + 1 pixels, so taking one off keeps the
			// right and bottom lines inside the bounds; pressing insets the frame by 2 pixels per
			// side.
			rc.Width--;
			rc.Height--;
			if (this.IsPressed) rc.Inflate(-2, -2);
			using (Pen pen = new Pen(Platform.AppStyle.ListSelForeground, 1.0f))
			{
				e.Graphics.DrawRectangle(pen, rc);
			}
		}

		#region IListCell Members

		public ListCellStyle CellStyle { get; set; }
		public ListCellStyle CurrentStyle { get; set; }

		public void ApplyStyle(ListCellStyle style)
		{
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
