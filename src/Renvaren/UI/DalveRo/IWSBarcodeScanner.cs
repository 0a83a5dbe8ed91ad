/*
 * Declares a scanner contract whose only member is a Canceled event.
 */
using System;

namespace Renvaren.UI.DalveRo
{
    public interface IWSBarcodeScanner
    {       
        event EventHandler Canceled;
    }
}
