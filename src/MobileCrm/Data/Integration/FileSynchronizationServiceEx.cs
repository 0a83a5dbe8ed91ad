using System;
using Renvaren.Data;

namespace MobileCrm.Data.Integration
{
	/// <summary>
	/// Extension methods related to <see cref="IFileSynchronizationService"/> to retrieve configured root folder and drive.
	/// </summary>
	public static class FileSynchronizationServiceEx
	{
		/// <summary>
		/// Gets the root folder which was configured in <see cref="Configuration"/>.
		/// </summary>
		/// <param name="service">The service to extend.</param>
		/// <param name="config">The configuration.</param>
		/// <returns>The root folder.</returns>
		public static string GetRootFolder(this IFileSynchronizationService service, Configuration config)
		{
		    // Returns null for an unknown source or an empty setting.
		    var rootFolderConfig = GetRootFolderConfig(service.SourceId, config.Settings);
            if (string.IsNullOrEmpty(rootFolderConfig))
                return null;

            //Box and GDrive have drive id
		    var folderSplit = rootFolderConfig.Split(':');
		    // With more than one segment, only the second is kept, so "drive:/a" yields "/a" and
		    // anything after a second ':' is dropped.
		    if (folderSplit.Length > 1) // GDrive
		    {
		        rootFolderConfig = folderSplit[1];
		    }
		    else
		    {
                rootFolderConfig = folderSplit[0];
            }

            // Covers a setting such as "drive:" with nothing after the colon.
            if (string.IsNullOrEmpty(rootFolderConfig))
                return null;

            // Normalizes to a leading and a trailing slash, e.g. "Docs" becomes "/Docs/".
            if (rootFolderConfig[0] != '/')
                rootFolderConfig = "/" + rootFolderConfig;

            if (rootFolderConfig[rootFolderConfig.Length - 1] != '/')
                rootFolderConfig += '/';

		    return rootFolderConfig;
		}

	    public static string GetDriveId(this IFileSynchronizationService service, Configuration config)
	    {
            var rootFolderConfig = GetRootFolderConfig(service.SourceId, config.Settings);
		    if (!string.IsNullOrEmpty(rootFolderConfig))
		    {
                var folderSplit = rootFolderConfig.Split(':');
                // Requires exactly one ':' and a non-empty drive part, so ":x" or "a:b:c" yields
                // null.
                if (folderSplit.Length == 2 && folderSplit[0].Length > 0) // always GDrive, Box
                    return folderSplit[0];
		    }

		    return null;
		}

	    private static string GetRootFolderConfig(CloudStorageSource sourceId, LoginInfo settings)
	    {
	        switch (sourceId)
	        {
	            case CloudStorageSource.DropBox:
	                return settings.DropboxFolder;
                case CloudStorageSource.GoogleDrive:
	                return settings.GoogleFolder;
                case CloudStorageSource.OneDrive:
	                return settings.OneDriveFolder;
                case CloudStorageSource.Box:
	                return settings.BoxFolder;
	            default:
	                return null;
	        }
	    }
	}
}
