/*
 * Business card scanning, configured by an AppKey and whether to keep the card image.
 */
namespace Renvaren.UI
{
    public interface IBusinessCardScanner
    {
        string AppKey { get; set; }
        bool SaveCardImage { get; set; }
        bool IsAppInstalled { get; }
        void StartScanning();
    }
}
