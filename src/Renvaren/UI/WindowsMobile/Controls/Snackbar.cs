/*
 * Shows a coloured message bar with rounded corners and an optional icon, sized and placed from
 * the parent's size. The constructor builds a two-column table with the icon column sized to its
 * content and the message column taking the rest. It then sets the width and places the bar near
 * the parent's bottom edge. On each size change the message is measured at the label's width so it
 * wraps, and the bar's height is reset to fit.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Renvaren.UI;

namespace Renvaren.UI.WindowsMobile.Controls
{
	public class Snackbar : TableLayoutPanel
	{
        private Label _messageLabel;
        private PictureBox _iconPictureBox;
        private const int SnackbarPadding = 16;
        private const int MessageFontSize = 18;
        private const int SnackbarMaxWidth = 800;
        private const int SnackbarMargin = 10;

        public Snackbar(int yPosition, Size parentSize, string message, string image = null)
        {
            // Must run first, because it creates _messageLabel.
            InitializeComponent();
            _messageLabel.Text = message;

            var img = BaseForm.ImageProvider.GetImage(image, -1);
            if (img != null)
            {
                _iconPictureBox = new PictureBox
                {
                    Image = img,
                    SizeMode = PictureBoxSizeMode.AutoSize,
                    Anchor = AnchorStyles.None,
                    Name = "Image"
                };
                // Column 0 is the auto-sized column; without an image it stays empty.
                this.Controls.Add(_iconPictureBox, 0, 0);
            }
            
            // A bar already wider than the cap takes the cap, otherwise the parent's width, less a
            // margin per side; e.g. a parent 480 wide gives 460.
            Width = (Width > SnackbarMaxWidth ? SnackbarMaxWidth : parentSize.Width) - 2 * SnackbarMargin;
            // Centres horizontally, e.g. (480 - 460) / 2 = 10, with the bottom edge yPosition plus
            // a margin above the parent's bottom.
            Location = new Point((parentSize.Width - Width) / 2, parentSize.Height - Height - yPosition - SnackbarMargin);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_messageLabel != null)
                {
                    _messageLabel.Dispose();
                    _messageLabel = null;
                }
                if (_iconPictureBox != null)
                {
                    _iconPictureBox.Dispose();
                    _iconPictureBox = null;
                }
                this.SizeChanged -= Snackbar_SizeChanged;
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var rect = new Rectangle(0, 0, Width, Height);
            var path = new GraphicsPath();
            // Each corner is a quarter arc with a SnackbarMargin diameter, running clockwise from
            // the top left; the closed path becomes the clip region.
            path.AddArc(rect.X, rect.Y, SnackbarMargin, SnackbarMargin, 180, 90);
            path.AddArc(rect.X + rect.Width - SnackbarMargin, rect.Y, SnackbarMargin, SnackbarMargin, 270, 90);
            path.AddArc(rect.X + rect.Width - SnackbarMargin, rect.Y + rect.Height - SnackbarMargin, SnackbarMargin, SnackbarMargin, 0, 90);
            path.AddArc(rect.X, rect.Y + rect.Height - SnackbarMargin, SnackbarMargin, SnackbarMargin, 90, 90);
            path.CloseFigure();
            this.Region = new Region(path);
        }

        private void InitializeComponent()
		{
            SuspendLayout();

            BackColor = Platform.AppStyle.SnackbarBackground;

            ColumnCount = 2;
            RowCount = 1;
            MaximumSize = new Size(SnackbarMaxWidth, 0);
            ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Padding = new Padding(SnackbarPadding);
            // margin between snackbar and other widgets
            Margin = new Padding(SnackbarMargin);
            SizeChanged += Snackbar_SizeChanged;

            _messageLabel = new Label
            {
                ForeColor = Platform.AppStyle.SnackbarForeground,
                BackColor = Color.Transparent,
                AutoSize = true,
                Font = BaseForm.CreateFont(MessageFontSize),
                Name = "Message"
            };
            this.Controls.Add(_messageLabel, 1, 0);            
                        
            ResumeLayout(false);
        }

        private void Snackbar_SizeChanged(object sender, System.EventArgs e)
        {
            // Measuring at the label's width with unlimited height gives the wrapped text size.
            var messageLabelSize = TextRenderer.MeasureText(_messageLabel.Text, _messageLabel.Font, new Size(_messageLabel.Width, int.MaxValue), TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            if (!_messageLabel.MaximumSize.Equals(messageLabelSize))
            {
                _messageLabel.MaximumSize = new Size(messageLabelSize.Width, messageLabelSize.Height);
            }
            // The width is kept, and the height is the label plus top and bottom padding.
            Size = new Size(Width, _messageLabel.Height + 2 * SnackbarPadding);
        }
    }
}
