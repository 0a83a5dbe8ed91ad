// Stand-in for the webcam device access (DirectShow capture devices, a device interface not present here):
// no capture device is reported.
using System.Collections.Generic;

namespace Renvaren.UI.WindowsMobile.Camera
{
    internal static class WebcamManager
    {
        public static bool HasWebcam => false;

        public static IEnumerable<Webcam> Enumerate()
        {
            yield break;
        }
    }
}
