// Stand-in for the barcode scanner device (a device interface not present here): no scanner is
// supported, so the platform never hands one out.
using System;

namespace Renvaren.UI.WindowsMobile
{
    internal class BarcodeScanner : IBarcodeScanner
    {
        public static bool IsSupported => false;

        public int RequiredLength { get; set; }
        public string RfidDeviceAddress { get; set; }

        public event EventHandler<ScanCompletedEventArgs> ScanCompleted;
        public bool ShowBrowseButton { get; set; }
        public event EventHandler<EventArgs> Browse;

        /// <summary>No barcode decoder here: a picked document yields no codes.</summary>
        public System.Threading.Tasks.Task<string[]> OnBrowseCompleted(DocumentReadyEventArgs e)
        {
            return System.Threading.Tasks.Task.FromResult(new string[0]);
        }

        public void StartScan()
        {
            throw new NotSupportedException("No barcode scanner.");
        }

        public void Dispose()
        {
        }
    }
}
