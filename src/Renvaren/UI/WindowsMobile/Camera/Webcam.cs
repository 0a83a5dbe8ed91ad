// Stand-in for a webcam capture device (DirectShow, a device interface not present here). None is ever
// enumerated, so these members are only reached through a device that does not exist here.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Renvaren.UI.WindowsMobile.Camera
{
    internal class Webcam
    {
        public string Name { get; protected set; }

        public virtual IEnumerable<WebcamConfiguration> QueryFormats()
        {
            yield break;
        }

        public virtual void Config(WebcamConfiguration format)
        {
            throw new NotSupportedException("No capture device.");
        }

        public virtual Bitmap TakePicture()
        {
            throw new NotSupportedException("No capture device.");
        }

        public override string ToString() => Name;
    }
}
