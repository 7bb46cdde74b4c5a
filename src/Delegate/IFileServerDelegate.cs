/*
 * Declares the facade that callers use: uploads by path or by FileUploadArgs, Update of a stored
 * file, downloads by server path or id, path lookup, duplication, cancelling and progress events.
 * Upload(string) returns a server path, while Upload(FileUploadArgs) returns an id. The underlying
 * FileTransferClient is exposed for its other operations.
 */
using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.ServerCluster.Delegate
{
    public interface IFileServerDelegate
    {
        FileTransferClient FileTransferClient { get; }

        event EventHandler<FileTransferEventArgs> FileTransferProgress;

        void CancelTransfer();

        string GetPath(Guid binaryFileId);

        IList<string> GetPath(IList<Guid> binaryFileIds);

        Guid Duplicate(Guid binaryFileId);

        string Upload(string localFile);

        Guid Update(Guid binaryFileId, string filename);

        Guid Upload(FileUploadArgs fileUploadArgs);

        string Download(string filePath);

        string DownloadTempFile(string filePath);

        string Download(Guid binaryFileId);
    }
}
