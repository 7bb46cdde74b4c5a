/*
 * String constants for the texts the transfer client logs or reports. The FTC group covers the
 * duplicate, upload and download stages; the FTCM group covers subscribing, locking, copying and
 * relaying for shared downloads. Because these are const, their values are compiled into every
 * assembly that uses them, so a changed text only shows there after that assembly is rebuilt.
 */
namespace PELDEBEX.ServerCluster.Common
{
    /// <summary>
    /// Message templates of the file transfer client; the placeholders take the arguments in order.
    /// </summary>
    public static class AppLoggerMessages
    {
        public const string Delegate_FTC_StartDuplicateFile = "Duplicating file {0}";
        public const string Delegate_FTC_EndDuplicateFile = "Duplicated file {0} as {1}";
        public const string Delegate_FTC_FileNotGiven = "No file is given";
        /// <summary>
        /// Has no placeholder and ends in ": ", so the path is appended rather than formatted in:
        /// the prefix + "c:/a.bin" gives "File does not exist: c:/a.bin".
        /// </summary>
        public const string Delegate_FTC_FileNotExist = "File does not exist: ";
        /// <summary>
        /// Begins with a space so it reads correctly as a tail after an appended path.
        /// </summary>
        public const string Delegate_FTC_NFEPostFix = " (check the path and try again)";
        public const string Delegate_FTC_FileInfoNotGiven = "No file information is given for the upload";
        public const string Delegate_FTC_FileInfoNotSpecified = "The file information of the upload is not specified";
        public const string Delegate_FTC_UploadFileStart = "Uploading file {0}";
        public const string Delegate_FTC_WriteTransferOpen = "Write transfer of {0} opened at {1}, {2} bytes already on the server";
        public const string Delegate_FTC_UploadFileCancel = "Upload of {0} cancelled";
        public const string Delegate_FTC_UploadFileInfo = "Uploading {0}: {1} bytes written";
        public const string Delegate_FTC_TransferEndError = "Error closing the transfer";
        public const string Delegate_FTC_UploadFileToRace = "Upload of {0} failed";
        public const string Delegate_FTC_UploadFileIOError = "I/O error uploading {0}";
        public const string Delegate_FTC_UploadFileEnd = "Upload of {0} ended: {1}";
        /// <summary>
        /// Neither of these two has a placeholder; their words fit the {1} slot of UploadFileEnd
        /// and DownloadFileEnd.
        /// </summary>
        public const string Delegate_FTC_SuccessfulTransfer = "successful";
        public const string Delegate_FTC_FailedTransfer = "failed";
        public const string Delegate_FTC_DownloadFileStart = "Downloading file {0}";
        public const string Delegate_FTC_ReadTransferOpen = "Read transfer of {0} opened as {1}, {2} bytes";
        public const string Delegate_FTC_DownloadFileCancel = "Download of {0} cancelled";
        /// <summary>
        /// Takes two byte counts in this order: what the server returned, then the size of the
        /// buffer.
        /// </summary>
        public const string Delegate_FTC_RemoteReadReturn = "Server returned {0} bytes in a buffer of {1}";
        public const string Delegate_FTC_DownloadFileError = "Download of {0} failed";
        public const string Delegate_FTC_DownloadFileEnd = "Download of {0} ended: {1}";
        public const string Delegate_FTCM_SubscribeError = "Error subscribing to the download of {0}";
        public const string Delegate_FTCM_AcquireWriteLockError = "Error acquiring the write lock";
        public const string Delegate_FTCM_CopyFile = "Error copying the shared download of {0}";
        public const string Delegate_FTCM_FileTransferError = "Error relaying transfer progress";
    }
}
