/*
 * A disposable service bound to one cloud storage source: lists file changes for a query, reports
 * whether more remain, and downloads, uploads or deletes files through streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MobileCrm.Data.Integration;

namespace MobileCrm.Data.Integration;

public interface IFileSynchronizationService: IDisposable
{

	CloudStorageSource SourceId { get; }
    IEnumerable<FileObject> GetChanges(FileQuery query);
    Boolean HasMoreChanges { get; }

    void DownloadFile(FileObject fobj, Stream destination);

    void UploadFile(FileObject fobj, Stream source);

    void DeleteFile(FileObject fobj);
}
