/*
 * Converts URLs into paths that the stream resolver understands, and resolves web content requests
 * back to files. IsLocalStorageUrl cuts a path inside the app's local folder down to the part
 * after that folder and marks a path inside the temporary folder with a TEMP prefix. Stream URLs
 * and paths of existing files pass through unchanged. UriToStreamAsync then reads the file from
 * the installed package, the temporary folder or the local folder, according to the first path
 * segment.
 */
using System;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.ApplicationModel;
using System.Threading.Tasks;
using Windows.Web;

namespace Renvaren.UI.WindowsRT
{
	public class StorageHtmlHelper : IUriToStreamResolver
	{
		public static bool IsLocalStorageUrl(string url, out string localPath)
		{
			if (url.StartsWith("ms-local-stream:", StringComparison.OrdinalIgnoreCase))
			{
				localPath = url;
				return true;
			}

			if (string.Compare(url, 0, "file://", 0, 7, StringComparison.OrdinalIgnoreCase) == 0)
			{
				url = url.Substring(7);
			}

			localPath = GetStoragePath(url, ApplicationData.Current.LocalFolder.Path);
			if (!string.IsNullOrEmpty(localPath))
			{
				return true;
			}

			// TEMP
			localPath = GetStoragePath(url, ApplicationData.Current.TemporaryFolder.Path);
			if (!string.IsNullOrEmpty(localPath))
			{
				// For example, a file at <temp>\a\page.html first becomes \a\page.html and then
				// TEMP\a\page.html, which GetContent sends to the temporary folder.
				localPath = "TEMP" + localPath;
				return true;
			}

			if (System.IO.File.Exists(url)) 
			{
				localPath = url;
				return true;
			}
			localPath = null;
			return false;
		}

		private static string GetStoragePath(string url, string storagePath)
		{
			// Only the prefix has forward slashes turned into backslashes before the
			// case-insensitive match; the remainder is returned unchanged and starts with its
			// separator.
			if (url.Length >= storagePath.Length && string.Compare(url.Substring(0, storagePath.Length).Replace('/', '\\'), storagePath, StringComparison.OrdinalIgnoreCase) == 0)
			{
				return url.Substring(storagePath.Length);
			}
			return null;
		}

		public IAsyncOperation<IInputStream> UriToStreamAsync(Uri uri)
		{
			var path = uri.LocalPath;

			return GetContent(path).AsAsyncOperation<IInputStream>();
		}

		async Task<IInputStream> GetContent(string path)
		{
			path = path.Replace("/", "\\");

			// The leading separator of the URI path is removed, so the folder prefix test and
			// GetFileAsync see a relative path.
			if (path[0] == '\\')
			{
				path = path.Substring(1);
			}

			StorageFolder folder;

			if (path.StartsWith("APPX\\", StringComparison.Ordinal))
			{
				path = path.Substring(5);
				folder = Package.Current.InstalledLocation;
			}
			else if (path.StartsWith("TEMP\\", StringComparison.Ordinal))
			{
				path = path.Substring(5);
				folder = ApplicationData.Current.TemporaryFolder;
			}
			else
			{
				folder = ApplicationData.Current.LocalFolder;
			}

			var file = await folder.GetFileAsync(path);
			// GetInputStreamAt(0) gives the content from its start.
			return (await file.OpenReadAsync()).GetInputStreamAt(0);
		}
	}
}
