using System;

namespace PELDEBEX.ServerCluster.Object
{
    public enum BinaryFileUploadType
    {
        Default
    }

    /// <summary>
    /// What the depot server is told of a file that is uploaded; it crosses remoting.
    /// </summary>
    [Serializable]
    public class TransferFileInfo
    {
        public TransferFileInfo(string localFilePath, string fileName, Guid? binaryFileId, BinaryFileUploadType uploadType)
        {
            LocalFilePath = localFilePath;
            FileName = fileName;
            BinaryFileId = binaryFileId;
            UploadType = uploadType;
        }

        /// <summary>
        /// An update of the stored file binaryFileId.
        /// </summary>
        public TransferFileInfo(string localFilePath, Guid binaryFileId)
            : this(localFilePath, null, binaryFileId, default(BinaryFileUploadType))
        {
        }

        public TransferFileInfo(FileUploadArgs fileUploadArgs)
            : this(fileUploadArgs.LocalFilePath, fileUploadArgs.FileName, fileUploadArgs.BinaryFileId, default(BinaryFileUploadType))
        {
        }

        public string LocalFilePath { get; }

        /// <summary>
        /// The name to store the file under, or null.
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// The stored file this upload replaces, or null.
        /// </summary>
        public Guid? BinaryFileId { get; }

        public BinaryFileUploadType UploadType { get; }
    }
}
