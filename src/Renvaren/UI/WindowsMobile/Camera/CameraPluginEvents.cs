/*
 * Declares the camera code's shapes: a raw frame callback, error messages, dialog buttons, and
 * picture capture with or without a preview box.
 */
using System;
using System.Drawing;

namespace Renvaren.UI.WindowsMobile.Camera
{
	public delegate void CameraSampleCallback(IntPtr scan0, int w, int h, int bpp);

	internal delegate void ErrorEventHandler(string message);

	public enum CameraDialogButtons 
	{
		None = 0,
		Save = 1,
		Browse = 2 
	}
      
    internal delegate Bitmap TakePicture();    
    internal delegate Bitmap TakePictureWithPreview(SynchronizedPictureBox pictureControl);
}
