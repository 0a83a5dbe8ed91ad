/*
 * Draws the button cell's background and fixes where its label sits. On the first draw with a
 * default image, it centres the text in the space to the right of the image and keeps that
 * position for later draws. It then outlines the cell with a one-pixel border, drawn 2 pixels
 * further in while the cell is pressed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Renvaren.Controls.AdvancedList;

namespace Renvaren.UI.WindowsMobile
{
	public class AdvancedButtonCell : ButtonCell
	{
		#region Constructors

		public AdvancedButtonCell()
		{
		}		
		#endregion

		#region Private fields

		const string background_id = "Buttons.Background.png";
		const string background_sel_id = "Buttons.Background_sel.png";
		#endregion

		/// <summary>
		/// Cleared after the first layout, so later changes to Text, font or Size don't move the
		/// label again.
		/// </summary>
		private bool bRecalcTextPosition = true;

		protected override void DrawBackground(Graphics gr, Rectangle drawbounds)
		{
			Rectangle RecPressed = drawbounds;
			Image image = this.ImageDefault;

			if (image != null && bRecalcTextPosition)
			{
				bRecalcTextPosition = false;

				int ImageStringStartPosition = (this.ImagePosition.X + image.Width);

				SizeF StringSize = gr.MeasureString(this.Text, this.TextFont);

				Point newPosition = new Point();
				// The DPI ratio is integer-divided before being multiplied by 5.
				newPosition.X = this.Size.Width - ImageStringStartPosition - ((int)gr.DpiY) / BaseForm.StandardDPI*5;
				// Example: width 200 and image end 20 leave 175 minus the margin; with a 5 margin
				// and text 60 wide, (170-60)/2 gives 55.
				newPosition.X = (int)Math.Floor((float)(newPosition.X-StringSize.Width)/2);

				if(newPosition.X<0)
					newPosition.X=0;
				
				// In that example, 55 plus 20 puts the text at X 75.
				newPosition.X = newPosition.X + ImageStringStartPosition;

				newPosition.Y = this.TextPosition.Y;

				this.TextPosition = newPosition;
			}

			#region Paint pressed border
			if(this.Pressed)
				RecPressed.Inflate(-2,-2);

			using(Pen pen = new Pen(Platform.AppStyle.ListSelForeground, 1))
				gr.DrawRectangle(pen, RecPressed);
			#endregion
		}
	}
}
