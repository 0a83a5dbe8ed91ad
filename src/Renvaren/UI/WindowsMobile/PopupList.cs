/*
 * Holds one process-wide popup handle, zero until assigned.
 */
using System;
using System.ComponentModel;

namespace Renvaren.UI.WindowsMobile
{
    [DesignerCategory("Code")]
    public class PopupList
    {
        public static IntPtr OpenPopupHandle { get; set; }
    }
}
