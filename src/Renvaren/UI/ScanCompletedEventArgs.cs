using System;

namespace Renvaren.UI
{
    /// <summary>
    /// Barcodes holds the decoded texts; an empty array means the scan was cancelled or found
    /// nothing.
    /// </summary>
    public class ScanCompletedEventArgs : EventArgs
    {
        public string[] Barcodes { get; set; }
    }
}
