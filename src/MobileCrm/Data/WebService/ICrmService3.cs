/*
 * Extends the CRM service so it can download, upload and delete the binary content of a record's
 * file column, and makes the service disposable.
 */
using System;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using Renvaren.Common;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using MobileCrm.Data.Synchronization.SmartSync;

namespace MobileCrm.Data.WebService
{
	public interface ICrmService3 : ICrmService, IDisposable
	{
		byte[] DownloadFileColumnContent(IReference parentRecord, string fieldName);
		void UploadFileColumnContent(IReference parentRecord, string fieldName, string fileName, byte[] binaryContent);
		/// <summary>
		/// Deletion uses the file's own id, not a parent record and field name.
		/// </summary>
		void DeleteFileColumnContent(Guid fileId);
	}
}
