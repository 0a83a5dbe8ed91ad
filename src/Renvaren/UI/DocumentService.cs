/*
 * Contracts for capturing, sending and showing documents. DocumentKind classifies content, and
 * IDocumentService runs device-level document actions such as capture, send, print, clipboard
 * copy, image resizing and text recognition, delivering captured documents through its
 * DocumentReady event. IDocumentView shows and edits one document; IDocumentView2 and
 * IDocumentView3 each add one member on top of the previous interface, and IDocumentViewAsync adds
 * a callback-based flush to IDocumentView. IDropTargetView reuses DocumentReadyEventArgs for files
 * dropped onto a view.
 */
using System;
using System.IO;

namespace Renvaren.UI
{
    #region Document service

    /// <summary>
    /// Html and Web share WebPage's value 2, Bitmap shares Image's 3 and Binary shares File's 4;
    /// XPS is the only additional kind, 5.
    /// </summary>
    public enum DocumentKind
    {
        None = 0,
        Signature = 1,
        WebPage = 2,
        Image = 3,
        File = 4,
        // Names the desktop platform and the controllers use for the same kinds.
        Html = WebPage,
        Bitmap = Image,
        Binary = File,
        Web = WebPage,
        XPS = 5,
    }

    public interface IDocumentService : IDisposable
    {
        IForm Form { get; set; }
        MaximumImageSize MaxImageSize { get; set; }
        MaximumImageSize MaxUploadImageSize { get; set; }
        Quality RecordQuality { get; set; }
        bool AllowChooseVideo { get; set; }
        bool AllowMultipleFiles { get; set; }
        event EventHandler<DocumentReadyEventArgs> DocumentReady;
        /// <summary>
        /// The available actions come back as DocumentAction flags, so (QueryActions() &amp;
        /// DocumentAction.Print) != 0 tests for Print.
        /// </summary>
        DocumentAction QueryActions();
        void ExecuteAction(DocumentAction action);
        void CopyDataToClipboard(string fileName, Stream stream, string mimeType);
        /// <summary>
        /// Default parameter values in this interface (landscape false, changeHandler null, quality
        /// 0.9f, Camera) are compiled into each call site, so changing one only affects callers
        /// once they are recompiled.
        /// </summary>
        void PrintDocument(string filePath, string jobName, bool landscape = false);
        string CreateTempFile(string fileName, Stream stream);
        void ExecuteSendAction(DocumentAction action, string filePath, string mimeType, Action changeHandler = null);
        bool ResizeImage(string filePath, int maxWidth, int maxHeight, float quality = 0.9f);
        void SaveFileDialog(string fileName, Stream fileContent);
        /// <summary>
        /// Check if user has permission to access resources required for Capability Permission (Camera, Microphone, Gallery)
        /// </summary>
        /// <param name="continueWith"> 
        ///     true - if permission is allowed, 
        ///     false - otherwise
        /// </param>
        /// <param name="capabilityPermission">Requested permission type</param>
        void HasCapabilityPermission(Action<bool> continueWith, DeviceCapabilityPermission capabilityPermission = DeviceCapabilityPermission.Camera);
        /// <summary>
        /// Two overloads read text either from a file path or from raw image bytes; both are
        /// asynchronous and yield an OCRResult.
        /// </summary>
        System.Threading.Tasks.Task<OCRResult> GetTextFromImage(string filePath);
        System.Threading.Tasks.Task<OCRResult> GetTextFromImage(byte[] imageData);
    }

    /// <summary>
    /// Also inherits IWebDocumentView and IFilterView, so an implementer must supply their members
    /// as well.
    /// </summary>
    public interface IDocumentView : IWebDocumentView, IFilterView
    {
        [JsonProperty]
        DocumentInfo DocumentInfo { get; }

        [JsonProperty]
        string FileName { get; }

        [JsonProperty]
        string MimeType { get; }

        [JsonProperty]
        bool IsDirty { get; set; }

        [JsonProperty]
        bool IsReadOnly { get; set; }

        [JsonProperty]
        bool IsEmpty { get; }

        [JsonProperty]
        bool OpenLinksInBrowser { get; set; }

        [JsonProperty]
        bool SaveSignatureAsImage { get; set; }

        [JsonProperty]
        float StrokeWidth { get; set; }

        [JsonProperty]
        string InkTitle { get; set; }

        event EventHandler ContentChanged;
        void Save(Stream output);
        void ExecuteAction(DocumentAction action);
        DocumentAction QueryActions();

        /// <summary>
        /// Unlike the service's ResizeImage, this takes no file path and no quality, and names its
        /// sizes width and height rather than maxWidth and maxHeight.
        /// </summary>
        bool ResizeImage(int width, int height);

        /// <summary>
        /// The overlay is positioned at left and top; CloseOverlayView takes the same view object
        /// back, and OverlayViewClosed reports the closing.
        /// </summary>
        void ShowOverlayView(object view, int left, int top);
        void CloseOverlayView(object view);
        event EventHandler OverlayViewClosed;
    }

    public interface IDocumentView2 : IDocumentView
    {
        string ExplicitUserAgent { get; set; }
    }

    public interface IDocumentView3 : IDocumentView2
    {
        bool UseLegacyPdfRenderer { get; set; }
    }

    public interface IDocumentViewAsync : IDocumentView
    {
        /// <summary>
        /// The string result is handed to continueWith rather than returned; the bool return value
        /// is separate from that callback.
        /// </summary>
        bool FlushChangesAsync(Action<string> continueWith);
    }

    public interface IDropTargetView
    {
        bool IsDropAllowed { get; set; }
        event EventHandler<DocumentReadyEventArgs> FileDropped;
    }

    #endregion
}
