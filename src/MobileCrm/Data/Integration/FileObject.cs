using System;
using Renvaren.Data;

namespace MobileCrm.Data.Integration
{
    /// <summary>
    /// Represents a file or folder returned from external file service.
    /// </summary>
    public class FileObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FileObject"/> class.
        /// </summary>
        public FileObject()
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="FileObject"/> class.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="isFolder">if set to <c>true</c> [is folder].</param>
        /// <param name="modifiedOn">The modified on.</param>
        /// <param name="size">The size.</param>
        /// <param name="changeType"></param>
        public FileObject(string path, bool isFolder, DateTime modifiedOn, long size, FileChangeType changeType)
        {
            Path = path;
            IsFolder = isFolder;
            ModifiedOn = modifiedOn;
            Size = size;
            ChangeType = changeType;
        }

        /// <summary>
        /// Gets or sets the path.
        /// 
        /// OneDrive Path: /mobilecrm_root_folder_name/regardingobjectid_CrmRecordName/attachmentid_attachedfilename
        /// 
        /// </summary>
        /// <value>The path.</value>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is folder.
        /// </summary>
        /// <value><c>true</c> if this instance is folder; otherwise, <c>false</c>.</value>
        public bool IsFolder { get; set; }
        
        /// <summary>
        /// Gets or sets the modified on.
        /// </summary>
        /// <value>The modified on.</value>
        public DateTime ModifiedOn { get; set; }
        
        /// <summary>
        /// Gets or sets the size.
        /// </summary>
        /// <value>The size.</value>
        public long Size { get; set; }
        
        /// <summary>
        /// Gets or sets the revision.
        /// </summary>
        /// <value>The revision.</value>
        public string Revision { get; set; }
        
        /// <summary>
        /// Gets or sets the unique id.
        /// </summary>
        /// <value>The unique id.</value>
        public string UniqueId { get; set; }
        
        /// <summary>
        /// Gets or sets the type of the change.
        /// </summary>
        /// <value>The type of the change.</value>
        public FileChangeType ChangeType { get; set; }
        
        /// <summary>
        /// Gets or sets the download URL.
        /// </summary>
        /// <value>The download URL.</value>
        public string DownloadUrl { get; set; }

        /// <summary>
        /// Determines the RegardingID from entity from path.
        /// The logical name is taken from the third-to-last path segment and the id (GUID in "N" format) from the part after the first '_' of the second-to-last segment.
        /// </summary>
        /// <exception cref="System.FormatException">Cannot parse RegardingID from path: {path} </exception>
        /// <returns>IReference with GUID and logicalName</returns>
        public IReference GetRegardingId()
        {
            // A null or empty Path returns null, whereas every other unparsable path throws
            // FormatException.
            var path = Path;
            if (string.IsNullOrEmpty(path))
                return null;

            Exception exception = null;
            try
            {
                var splittedPath = path.Split('/');
                // At least three segments are needed, e.g. "/account/x_<guid>/file" splits into
                // "", "account", "x_<guid>", "file".
                if (splittedPath.Length >= 3)
                {
                    // Only the part after the first '_' is parsed, so an extra '_' after the GUID
                    // makes parsing fail.
                    var idName = splittedPath[splittedPath.Length - 2].Split('_');
                    Guid id;
                    // The "N" format means 32 hex digits with no hyphens.
                    if (idName.Length > 1 && Guid.TryParseExact(idName[1], "N", out id))
                    {
                        var logicalName = splittedPath[splittedPath.Length - 3];
                        return new Reference(id, logicalName, null);
                    }
                }
            }
            catch (Exception e)
            {
                exception = e;
            }

            // Reached both when a format check fails and when an exception is caught; the caught
            // message is appended when there is one.
            throw new FormatException("Cannot parse RegardingId from path: " + path + (exception != null ? " (" + exception.Message + ")" : ""));
        }

        /// <summary>
        /// Returns a string that represents this instance of <see cref="T:MobileCrm.Data.Integration.FileObject"/>.
        /// </summary>
        /// <returns>
        /// A string that represents this instance of <see cref="T:MobileCrm.Data.Integration.FileObject"/>.
        /// </returns>
        public override string ToString()
        {
            // Intended for logging; null Path and UniqueId print as "null", and Revision is left
            // out when it is null.
            var sb = new System.Text.StringBuilder(IsFolder ? "Folder" : "File");
            sb.Append(" Path[").Append(Path ?? "null").Append(']');
            sb.Append(" ModifiedOn[").Append(ModifiedOn.ToString()).Append(']');
            sb.Append(" Size[").Append(Size).Append(']');
            if (Revision != null)
                sb.Append(" Rev[").Append(Revision).Append(']');
            sb.Append(" Id[").Append(UniqueId ?? "null").Append(']');
            sb.Append(" Change[").Append(ChangeType).Append(']');
            return sb.ToString();
        }
    }
}
