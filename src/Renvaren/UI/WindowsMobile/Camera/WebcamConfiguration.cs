// Stand-in for a capture format of a webcam (DirectShow, a device interface not present here).
using System.Drawing;
using System.Drawing.Imaging;

namespace Renvaren.UI.WindowsMobile.Camera
{
    internal class WebcamConfiguration
    {
        public Size Size { get; set; }

        public PixelFormat PixelFormat { get; set; }

        public override string ToString() => Size.Width + "x" + Size.Height;
    }
}
