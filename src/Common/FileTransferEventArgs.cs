/*
 * Defines the event data of transfers in two forms. The progress form is built with a transfer
 * type, which leaves FileName null and IsSuccessful false. The end form carries a file name and an
 * outcome, but its TransferType stays Upload, the enum's default, even for a download. Handlers
 * tell the two forms apart by checking whether FileName is null.
 */
using System;

namespace PELDEBEX.ServerCluster.Common
{
    public enum BinaryFileTransferType
    {
        Upload,
        Download
    }

    public delegate void FileTransferEventHandler(object sender, FileTransferEventArgs e);

    /// <summary>
    /// Progress of a transfer, or, with a file name and an outcome, its end.
    /// </summary>
    public class FileTransferEventArgs : EventArgs
    {
        public FileTransferEventArgs(long totalSize, long transferredSize, BinaryFileTransferType transferType)
        {
            TotalSize = totalSize;
            TransferredSize = transferredSize;
            TransferType = transferType;
        }

        public FileTransferEventArgs(long totalSize, long transferredSize, string fileName, bool isSuccessful)
        {
            TotalSize = totalSize;
            TransferredSize = transferredSize;
            FileName = fileName;
            IsSuccessful = isSuccessful;
        }

        public long TotalSize { get; }

        public long TransferredSize { get; }

        public BinaryFileTransferType TransferType { get; }

        public string FileName { get; }

        public bool IsSuccessful { get; }
    }
}
