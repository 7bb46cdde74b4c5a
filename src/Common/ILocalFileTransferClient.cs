using System;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.ServerCluster.Common
{
    /// <summary>
    /// Transfers through a depot server that shares the file system, with no chunking.
    /// </summary>
    public interface ILocalFileTransferClient
    {
        Guid UploadFile(TransferFileInfo transferFileInfo);

        void UploadSyncFile(string archiveFile);

        string DownloadSyncFile(string[] filenames);

        string DownloadFile(Guid binaryFileId);

        string GetFile(Guid binaryFileId);

        Guid UploadFileBytes(TransferFileInfo transferFileInfo, byte[] fileBytes);

        byte[] GetFileBytes(Guid binaryFileId);
    }
}
