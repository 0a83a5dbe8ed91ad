/*
 * Describes a disposable service that fetches server folders of a given class asynchronously and
 * saves sync types.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MobileCrm.Data.Integration;

namespace MobileCrm.Data.Exchange
{
    public interface IFolderService : IDisposable
    {
        Task<IList<Folder>> GetServerFolders(string folderClass);

        void SaveSyncTypes();
    }
}
