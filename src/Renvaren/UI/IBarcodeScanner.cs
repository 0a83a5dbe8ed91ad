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
        /// <summary>
        /// Shows a button that lets the user pick an image file instead; Browse is raised when it is clicked
        /// and OnBrowseCompleted reads the codes from the picked document.
        /// </summary>
        bool ShowBrowseButton { get; set; }
        event EventHandler<EventArgs> Browse;
        System.Threading.Tasks.Task<string[]> OnBrowseCompleted(DocumentReadyEventArgs e);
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
