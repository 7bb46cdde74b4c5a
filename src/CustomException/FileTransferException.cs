using System;

namespace PELDEBEX.ServerCluster.CustomException
{
    [Serializable]
    public class FileTransferException : Exception
    {
        public enum ExceptionType
        {
            UserCancel,
            Delegate,
            IO
        }

        public FileTransferException(ExceptionType type)
            : this(type, null)
        {
        }

        /// <summary>
        /// For an I/O failure of the transfer, such as the local file or the connection.
        /// </summary>
        public FileTransferException(Exception innerException)
            : this(ExceptionType.IO, innerException)
        {
        }

        public FileTransferException(ExceptionType type, Exception innerException)
            : base("File transfer failed: " + type, innerException)
        {
            Type = type;
        }

        public ExceptionType Type { get; }
    }
}
