/*
 * Wraps a FileTransferClient, forwards upload, download, path, duplicate and cancel calls to it,
 * and re-raises its progress events as its own. The client is built either around a given
 * IFileTransferServer or around a remote object obtained from a URI through Activator.GetObject.
 * Downloads by identifier outside local-transfer mode are coordinated through
 * FileTransferClientManager: the subscriber marked first downloads and reports the path or error
 * with SyncPrimary, while the others get their result through SyncSecondary.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Delegate;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.BinaryFile.Delegate
{
    public class FileServerDelegate : IFileServerDelegate
    {
        /// <summary>
        /// When true, uploads from FileUploadArgs go through the ILocalFileTransferClient cast and
        /// downloads by identifier skip subscription.
        /// </summary>
        private readonly bool _isLocalTransfer;
        private static readonly ILogger Logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        private static readonly object LockObj = new object();
        private readonly string _fileServerUri;
        private readonly FileTransferClient _fileTransferClient;

        public FileTransferClient FileTransferClient => _fileTransferClient;

        public event EventHandler<FileTransferEventArgs> FileTransferProgress;

        protected virtual void OnFileTransferProgress(FileTransferEventArgs e)
        {
            FileTransferProgress?.Invoke(this, e);
        }

        public FileServerDelegate(IFileTransferServer fileTransferServer, bool isLocalTransfer, string rootTempFolder)
        {
            _isLocalTransfer = isLocalTransfer;
            _fileTransferClient = new FileTransferClient(fileTransferServer, rootTempFolder);
            // Subscribing here forwards every client progress event to this object's
            // FileTransferProgress subscribers.
            this.FileTransferClient.FileTransferProgress += FileTransferClient_FileTransferProgress;
        }

        public FileServerDelegate(IFileTransferServer fileTransferServer, string rootTempFolder)
            : this(fileTransferServer, false, rootTempFolder)
        {
        }

        public FileServerDelegate(string fileServerUri, string rootTempFolder)
        {
            _fileServerUri = fileServerUri;
            // The static lock serializes remote-object creation across all instances built from a
            // URI.
            lock (LockObj)
            {
                // ReSharper disable once InconsistentlySynchronizedField
                if (FileTransferClient == null)
                {
                    // create remote object from _fileServerUri
                    var fileTransferServer = (IFileTransferServer)Activator.GetObject(typeof(IFileTransferServer), _fileServerUri);
                    // Activator.GetObject yields a remoting proxy for the URI, so the client's
                    // calls travel to that server.
                    _fileTransferClient = new FileTransferClient(fileTransferServer, rootTempFolder);
                    this.FileTransferClient.FileTransferProgress += FileTransferClient_FileTransferProgress;
                }
            }
        }

        public void CancelTransfer()
        {
            this.FileTransferClient.CancelTransfer();
        }

        public string GetPath(Guid binaryFileId)
        {
            return this.FileTransferClient.GetPath(binaryFileId);
        }

        public IList<string> GetPath(IList<Guid> binaryFileIds)
        {
            return this.FileTransferClient.GetPath(binaryFileIds);
        }

        public Guid Duplicate(Guid binaryFileId)
        {
            return this.FileTransferClient.Duplicate(binaryFileId);
        }

        public string Upload(string localFile)
        {
            return this.FileTransferClient.UploadTempFile(localFile);
        }

        public Guid Update(Guid binaryFileId, string filename)
        {
            // The existing identifier goes into TransferFileInfo along with the new file name; the
            // returned Guid comes straight from UploadFile.
            var fileInfo = new TransferFileInfo(filename, binaryFileId);
            return this.FileTransferClient.UploadFile(fileInfo);
        }

        public Guid Upload(FileUploadArgs fileUploadArgs)
        {
            var fileInfo = new TransferFileInfo(fileUploadArgs);
            // In local mode the client must also implement ILocalFileTransferClient, otherwise the
            // cast throws InvalidCastException.
            return _isLocalTransfer
                ? ((ILocalFileTransferClient)this.FileTransferClient).UploadFile(fileInfo)
                : this.FileTransferClient.UploadFile(fileInfo);
        }

        public string Download(string filePath)
        {
            return Download(filePath, false);
        }

        public string DownloadTempFile(string filePath)
        {
            return Download(filePath, true);
        }

        public string Download(Guid binaryFileId)
        {
            // Local mode downloads directly without subscribing, yet still reports failures
            // through SyncPrimary before rethrowing.
            if (_isLocalTransfer)
            {
                try
                {
                    return this.FileTransferClient.DownloadFile(binaryFileId);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, @"下载文件失败");
                    FileTransferClientManager.Instance.SyncPrimary(binaryFileId, null, ex);
                    throw;
                }
            }

            // Subscribe sets isFirst for the caller that performs the actual download of this
            // identifier; the others take the SyncSecondary branch.
            FileTransferClientManager.Instance.Subscribe(binaryFileId, this.FileTransferClient, out var isFirst);
            if (isFirst)
            {
                try
                {
                    var path = this.FileTransferClient.DownloadFile(binaryFileId);
                    // The path is handed to the manager under this identifier before it is
                    // returned to the caller.
                    FileTransferClientManager.Instance.SyncPrimary(binaryFileId, path, null);
                    return path;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, @"下载文件失败");
                    // The exception is reported to the manager too, and the bare throw rethrows it
                    // with its original stack trace.
                    FileTransferClientManager.Instance.SyncPrimary(binaryFileId, null, ex);
                    throw;
                }
            }
            else
            {
                return FileTransferClientManager.Instance.SyncSecondary(binaryFileId, this.FileTransferClient);
            }
        }

        private string Download(string filePath, bool isDownTemp)
        {
            // isDownTemp selects a temporary download in the client; Download and DownloadTempFile
            // differ only in this flag.
            return this.FileTransferClient.DownloadFile(filePath, isDownTemp);
        }

        private void FileTransferClient_FileTransferProgress(object sender, FileTransferEventArgs e)
        {
            // Re-raises with this delegate as sender instead of the client.
            OnFileTransferProgress(e);
        }
    }
}
