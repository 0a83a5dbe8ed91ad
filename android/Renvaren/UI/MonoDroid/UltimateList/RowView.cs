/*
 * Provides a base ViewGroup for list rows that can draw a solid border on any combination of sides
 * and a dashed gray highlight frame. Both drawings build their rectangle from ScrollX across Width
 * and Height, so they frame the visible area rather than the scrolled content. Each drawing lazily
 * creates its own Paint, and Dispose releases both.
 */
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using System;
using System.Drawing;
using Color = Android.Graphics.Color;

namespace Renvaren.UI.MonoDroid.UltimateList
{
	public abstract class RowView : ViewGroup
	{
		public RowView (Context context) : base (context)
		{
		}

		protected RowView (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		protected override void Dispose (bool disposing)
		{
			if (disposing) {
				if (this._paint != null) {
					this._paint.Dispose ();
					this._paint = null;
				}
				if (this._highlightPaint != null) {
					this._highlightPaint.Dispose ();
					this._highlightPaint = null;
				}
			}
			base.Dispose (disposing);
		}

		/// <summary>
		/// Setting a different value repaints the row; assigning the current value does nothing.
		/// </summary>
		public bool HightlightBorder {
			get { return this._highlightBorder; }
			set {
				if (this._highlightBorder != value) {
					this._highlightBorder = value;
					this.Invalidate ();
				}
			}
		}

		public override void Draw (Android.Graphics.Canvas canvas)
		{
			base.Draw (canvas);
			if (this.HightlightBorder) {
				// The highlight paint is configured once with the first thickness and then reused
				// on later draws.
				float thickness = Platform.Scale (2f);
				if (this._highlightPaint == null) {
					this._highlightPaint = new Android.Graphics.Paint ();
					this._highlightPaint.StrokeCap = Paint.Cap.Square;
					this._highlightPaint.Color = Color.Gray;
					this._highlightPaint.SetStyle (Paint.Style.Stroke);
					this._highlightPaint.StrokeWidth = thickness;
					// Dashes are one stroke width long with gaps twice that; a stroke of 4 gives 4
					// drawn and 8 skipped.
					using (var pathEffect = new Android.Graphics.DashPathEffect (new float[] { thickness, thickness * 2 }, 0))
						this._highlightPaint.SetPathEffect (pathEffect);
				}
				// Inset by half the stroke so the stroke lies wholly inside the view; a stroke of
				// 4 insets the rectangle by 2 on each side.
				thickness /= 2f;
				var sbounds = new RectangleF (this.ScrollX, 0, this.Width, this.Height);
				canvas.DrawRect (sbounds.Left + thickness, sbounds.Top + thickness, sbounds.Right - thickness, sbounds.Bottom - thickness, this._highlightPaint);
			}
		}

		/// <summary>
		/// Draws a straight line along each side selected in border, or nothing for None or a
		/// transparent color. The shared paint is recolored and resized on every call, so callers
		/// may pass different values each time.
		/// </summary>
		protected void DrawBorder (Canvas canvas, RowBorder border, Color color, float thickness)
		{
			if (border != RowBorder.None && color != Color.Transparent) {
				var bounds = new RectangleF (this.ScrollX, 0, this.Width, this.Height);
				if (this._paint == null) {
					this._paint = new Android.Graphics.Paint ();
					this._paint.StrokeCap = Paint.Cap.Square;
				}
				this._paint.Color = color;
				this._paint.StrokeWidth = thickness;
				// Lines run half a stroke inside the edges, so a 1-pixel line sits 0.5 in from the
				// border.
				float offset = thickness / 2f;
				//draw                
				if ((border & RowBorder.Top) == RowBorder.Top) {
					canvas.DrawLine (bounds.Left + offset, bounds.Top + offset, bounds.Right - offset, bounds.Top + offset, this._paint);
				}
				if ((border & RowBorder.Right) == RowBorder.Right) {
					canvas.DrawLine (bounds.Right - offset, bounds.Top + offset, bounds.Right - offset, bounds.Bottom - offset, this._paint);
				}
				if ((border & RowBorder.Bottom) == RowBorder.Bottom) {
					canvas.DrawLine (bounds.Right - offset, bounds.Bottom - offset, bounds.Left + offset, bounds.Bottom - offset, this._paint);
				}
				if ((border & RowBorder.Left) == RowBorder.Left) {
					canvas.DrawLine (bounds.Left + offset, bounds.Bottom - offset, bounds.Left + offset, bounds.Top + offset, this._paint);
				}
			}
		}

		private Paint _paint = null;
		
		bool _highlightBorder = false;
		
		Paint _highlightPaint = null;

		/// <summary>
		/// Flags combine, so Top | Bottom is 0x3; DrawBorder tests each side with a bitwise AND.
		/// </summary>
		[FlagsAttribute]
		public enum RowBorder
		{
			None = 0x0,
			Top = 0x1,
			Bottom = 0x2,
			Left = 0x4,
			Right = 0x8,
		}
	}
}
