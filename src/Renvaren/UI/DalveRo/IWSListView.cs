/*
 * Declares a list view contract with a barcode-button toggle and a row-entered callback.
 */
namespace Renvaren.UI.DalveRo
{
    public interface IWSListView
    {
        bool UseBarcodeButton { get; set; }
        void OnRowEntered();
    }
}
