using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.ServerCluster.Common
{
    /// <summary>
    /// What a depot server that shares the client's file system offers beside chunked transfer.
    /// </summary>
    public interface ILocalFileTransferServer
    {
        string GetFilename(TransferFileInfo transferFileInfo);

        Guid DepotFile(string filename, TransferFileInfo transferFileInfo);

        string GetPath(Guid binaryFileId);

        IList<string> GetPath(IList<Guid> binaryFileIds);
    }
}
