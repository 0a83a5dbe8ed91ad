using MobileCrm.Data;
using System;

namespace MobileCrm.Salesforce.Common.Model
{
    /// <summary>
    /// Shared base for file-like records; which properties hold the file name, size and parent
    /// comes from metadata, not from fixed names.
    /// </summary>
    public abstract class BaseAttachment : SalesforceEntity
    {
        private string _fileNameProperty;
        private string _fileSizeProperty;
        private string _parentPropertyName;

        /// <summary>
        /// Gets or generates the file name property.
        /// </summary>
        protected string FileNameProperty => _fileNameProperty ?? (_fileNameProperty = Metadata.GetFileNameProperty(Meta));

        /// <summary>
        /// Gets or generates the file size property.
        /// </summary>
        protected string FileSizeProperty => _fileSizeProperty ?? (_fileSizeProperty = Metadata.GetFileSizeProperty(Meta));

        /// <summary>
        /// Gets or generates the property name that holds a reference to the parent entity.
        /// </summary>
        protected string ParentProperty => _parentPropertyName ?? (_parentPropertyName = Metadata.GetAttachmentParentProperty(Meta));

        protected BaseAttachment()
        {
        }

        protected BaseAttachment(string entityName)
            : base(entityName)
        {
        }

        /// <summary>
        /// Gets or sets the parent ID of the parent that the attachment belong to.
        /// </summary>
        /// <value>
        /// The parent ID.
        /// </value>
        public IReference ParentId
        {
            // When metadata names no parent property, reads return null and writes are silently
            // ignored.
            get => !String.IsNullOrEmpty(ParentProperty) ? TryGetValue<IReference>(ParentProperty) : null;
            set
            {
                if (!String.IsNullOrEmpty(ParentProperty))
                    TrySetValue(ParentProperty, value);
            }
        }

        /// <summary>
        /// Gets the file size.
        /// </summary>
        public string FileSize
        {
            get
            {
                var size = FileSizeBytes;
                // An unknown size gives an empty string rather than a printed zero.
                if (size != null)
                    return NumberParser.PrintPrettySize(size.Value);
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets or sets the file size in bytes.
        /// </summary>
        public int? FileSizeBytes
        {
            // Null when the entity has no size property, as opposed to a stored size of 0.
            get => String.IsNullOrEmpty(FileSizeProperty) ? null : TryGetValue<int?>(FileSizeProperty);
            set
            {
                if (!String.IsNullOrEmpty(FileSizeProperty))
                    TrySetValue(FileSizeProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        public string FileName
        {
            get => !String.IsNullOrEmpty(FileNameProperty) ? TryGetValue<string>(FileNameProperty) : null;
            set
            {
                // Writes are dropped when the entity has no file name property.
                if (!String.IsNullOrEmpty(FileNameProperty))
                    TrySetValue(FileNameProperty, value);
            }
        }
    }
}
