/*
 * Declares the client operations: uploads by file info, path or archive; downloads by id, server
 * name or a list of names; duplication; and cancelling. Stored files are Guids, and server and
 * local files are path strings.
 */
using System;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.ServerCluster.Common
{
    public interface IFileTransferClient
    {
        void CancelTransfer();

        Guid UploadFile(TransferFileInfo transferFileInfo);

        Guid UploadFile(string filename);

        string UploadTempFile(string filename);

        void UploadSyncFile(string archiveFile);

        string DownloadFile(Guid binaryFileId);

        string DownloadFile(string filename, bool delete);

        string DownloadSyncFile(string[] filenames);

        Guid Duplicate(Guid binaryFileId);
    }
}
