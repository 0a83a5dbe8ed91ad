/*
 * Event data for a finished OCR run, with its text and image path, and for a single field update.
 */
using System;

namespace MobileCrm.UI.OCR
{
    public class OCRCompleteEventArgs : EventArgs
    {
        public string Text;
        public string PathToImage;
    }

    public class OCRFieldUpdateEventArgs : EventArgs
    {
        public string FieldName;
        public string Value;
    }
}
