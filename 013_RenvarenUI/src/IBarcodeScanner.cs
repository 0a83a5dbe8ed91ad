using System;

namespace Renvaren.UI
{
    /// <summary>
    /// Scan results arrive through ScanCompleted, never as a return value of StartScan.
    /// </summary>
    public interface IBarcodeScanner : IDisposable
    {
        int RequiredLength { get; set; }
        string RfidDeviceAddress { get; set; }

        void StartScan();
        event EventHandler<ScanCompletedEventArgs> ScanCompleted;
    }

    /// <summary>
    /// Adds presentation settings to the scanner screen.
    /// </summary>
    public interface IBarcodeScanerCustomization : IBarcodeScanner
    {
        string Title  { get; set; }
        string Description { get; set; }
        bool IsSquareShown { get; set; }
    }
}
