// Stand-in for a webcam capture device with a live preview (DirectShow, a device interface not present here).
using System;
using System.Drawing;

namespace Renvaren.UI.WindowsMobile.Camera
{
    internal class WebcamWithPreview : Webcam
    {
        public CameraSampleCallback SampleCallback { get; set; }

        public object DisplacementMap { get; set; }

        public Bitmap TakePicture(SynchronizedPictureBox pictureControl)
        {
            throw new NotSupportedException("No capture device.");
        }

        public void TakePictureEnd()
        {
        }
    }
}
