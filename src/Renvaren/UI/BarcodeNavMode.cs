/*
 * Tracks whether barcode navigation is on and which barcode it holds, and the constructor starts
 * it inactive.
 */
namespace Renvaren.UI
{
    public class BarcodeNavMode
    {
        public bool IsActive { get; private set; }
        public string Barcode { get; private set; }

        public BarcodeNavMode()
        {
            Deactivate();
        }

        public void Activate(string barcode)
        {
            IsActive = true;
            Barcode = barcode;
        }

        public void Deactivate()
        {
            IsActive = false;
            // The inactive state stores an empty string rather than null.
            Barcode = string.Empty;
        }

    }
}
