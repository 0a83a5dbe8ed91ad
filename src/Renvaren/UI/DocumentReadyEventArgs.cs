using System;
namespace Renvaren.UI
{
    /// <summary>
    /// Arguments of <see cref="Renvaren.UI.IJavascriptBridge.DocumentReady"/> event.
    /// </summary>
    public class DocumentReadyEventArgs : EventArgs
    {
        /// <summary>
        /// The full path to the file.
        /// </summary>
        public string FilePath { get; private set; }

        /// <summary>
        /// The file type.
        /// </summary>
        public string MimeType { get; private set; }

        /// <summary>
        /// The modifier keys like <see cref="PrintDialog.ModifierKeys_LongClick"/>
        /// </summary>
        public int ModifierKeys { get; set; }

        /// <summary>
        /// The indication whether there are more files to process. For example, this value can be true when multiple files are selected to upload.
        /// </summary>
        public bool HasMoreFiles { get; set; }

        /// <summary>
        /// Returns <see cref="FilePath"/> in URL format
        /// </summary>
        /// <returns>or null if the file path is empty</returns>
        public virtual string GetFileURL(IJavascriptBridge bridge)
        {
            if (string.IsNullOrEmpty(this.FilePath))
                return null;

            return "file:///" + this.FilePath;
        }

		public DocumentReadyEventArgs(string filePath, string mimeType = null)
		{
			FilePath = filePath;
			MimeType = mimeType;
		}
    }
}
