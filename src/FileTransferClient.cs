/*
 * Moves files between this machine and a depot server, and lets several clients share one download
 * of the same binary file. FileTransferClient works in two ways: its ILocalFileTransferClient
 * methods cast the server to ILocalFileTransferServer and copy files directly on disk, while its
 * public methods stream chunks through OpenWriteFile, WriteChunk and a CloseWrite call for
 * uploads, or OpenReadFile, ReadChunk and CloseReadFile for downloads. Both streaming loops check
 * a shared cancel flag before each chunk, time each server call for FlowControl, and raise
 * FileTransferProgress per chunk and once more at the end with a success flag.
 * FileTransferClientManager is a process-wide singleton keyed by binary file id. The first client
 * to Subscribe becomes primary and its progress is relayed to later subscribers, which wait in
 * SyncSecondary until SyncPrimary records a result and then receive their own copy of the
 * primary's file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Reflection;
using Microsoft.Extensions.Logging;

using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.ObjectPool;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.CustomException;
using PELDEBEX.ServerCluster.Object;


namespace PELDEBEX.ServerCluster.BinaryFile.Delegate
{
    /// <summary>
    /// Each instance holds one server reference and one cancel flag, so CancelTransfer stops
    /// whichever loop on this instance checks the flag next; an instance is not tied to a single
    /// transfer.
    /// </summary>
    public class FileTransferClient : IFileTransferClient, ILocalFileTransferClient
    {
        #region ILocalFileTransferClient

        /// <summary>
        /// Copies the local file to the path the server names for it, then hands that path to
        /// DepotFile, whose id is the result; no chunks, cancel checks or progress events are
        /// involved. The explicit cast throws InvalidCastException if the server does not implement
        /// ILocalFileTransferServer.
        /// </summary>
        Guid ILocalFileTransferClient.UploadFile(TransferFileInfo transferFileInfo)
        {
            string temploc = ((ILocalFileTransferServer)mDepotTransferServer).GetFilename(transferFileInfo);
            // File.Copy without the overwrite flag throws IOException if the server-chosen path
            // already exists.
            File.Copy(transferFileInfo.LocalFilePath, temploc);

            return ((ILocalFileTransferServer)mDepotTransferServer).DepotFile(temploc, transferFileInfo);
        }

        /// <summary>
        /// Passes the archive path to the server as it is, whereas the public UploadSyncFile first
        /// streams the archive into a server temp file.
        /// </summary>
        void ILocalFileTransferClient.UploadSyncFile(string archiveFile)
        {
            mDepotTransferServer.DecompressFiles(archiveFile);
        }

        /// <summary>
        /// Returns the server's archive path directly; the public DownloadSyncFile instead
        /// downloads that archive to a local file.
        /// </summary>
        string ILocalFileTransferClient.DownloadSyncFile(string[] filenames)
        {
            return mDepotTransferServer.CompressFiles(filenames);
        }

        /// <summary>
        /// The caller gets a copy under a fresh name in RootTempFolder, not the server's path that
        /// GetFile returns.
        /// </summary>
        string ILocalFileTransferClient.DownloadFile(Guid binaryFileId)
        {
            string filename = ((ILocalFileTransferServer) mDepotTransferServer).GetPath(binaryFileId);

            string destLoc = GetTempFilePath(filename);
            File.Copy(filename, destLoc);

            return destLoc;
        }

        /// <summary>
        /// Returns the server's path with no copy, unlike DownloadFile.
        /// </summary>
        string ILocalFileTransferClient.GetFile(Guid binaryFileId)
        {
            return ((ILocalFileTransferServer)mDepotTransferServer).GetPath(binaryFileId);
        }

        /// <summary>
        /// Same steps as the local UploadFile but writes the given bytes instead of copying a file;
        /// WriteAllBytes replaces any file already at that path.
        /// </summary>
        Guid ILocalFileTransferClient.UploadFileBytes(TransferFileInfo transferFileInfo, byte[] fileBytes)
        {
            string temploc = ((ILocalFileTransferServer)mDepotTransferServer).GetFilename(transferFileInfo);
            File.WriteAllBytes(temploc, fileBytes);

            return ((ILocalFileTransferServer)mDepotTransferServer).DepotFile(temploc, transferFileInfo);
        }

        /// <summary>
        /// Reads the whole file into memory in one call, so memory use grows with file size.
        /// </summary>
        byte[] ILocalFileTransferClient.GetFileBytes(Guid binaryFileId)
        {
            string filename = ((ILocalFileTransferServer) mDepotTransferServer).GetPath(binaryFileId);

            return File.ReadAllBytes(filename); 
        }

        #endregion

        #region IFileTransferClient

        /// <summary>
        /// Only sets the flag. A running loop sees it before its next chunk, clears it and throws
        /// FileTransferException of type UserCancel. With no transfer running, the flag stays set
        /// and ends the next transfer on this instance at its first check.
        /// </summary>
        public void CancelTransfer()
        {
            IfCancel = true;
        }

        /// <summary>
        /// uploadFile itself rejects a null info or a missing file, so no validation is done here;
        /// the id comes from CloseWriteFile.
        /// </summary>
        public Guid UploadFile(TransferFileInfo transferFileInfo)
        {
            uploadFile(transferFileInfo, UploadFileOption.Depotfile, out Guid guid, out _);

            return guid;
        }

        /// <summary>
        /// ValidateFilename runs here and again inside uploadFile; this first call rejects a bad
        /// name before a TransferFileInfo is built.
        /// </summary>
        public Guid UploadFile(string filename)
        {
            ValidateFilename(filename);

            TransferFileInfo transferFileInfo = new TransferFileInfo(filename, null, null, default(BinaryFileUploadType));

            uploadFile(transferFileInfo, UploadFileOption.Depotfile, out Guid guid, out _);

            return guid;
        }

        /// <summary>
        /// The Tempfile option makes the result the server path from CloseWriteTempFile, and no
        /// depot id is created.
        /// </summary>
        public string UploadTempFile(string filename)
        {
            ValidateFilename(filename);

            TransferFileInfo transferFileInfo = new TransferFileInfo(filename, null, null, default(BinaryFileUploadType));

            uploadFile(transferFileInfo, UploadFileOption.Tempfile, out _, out string loc);

            return loc;
        }

        /// <summary>
        /// Two steps: the archive is streamed into a server temp file, then the server decompresses
        /// that temp file.
        /// </summary>
        public void UploadSyncFile(string archiveFile)
        {
            string tempfile = UploadTempFile(archiveFile);

            mDepotTransferServer.DecompressFiles(tempfile);
        }

        /// <summary>
        /// Goes through the cache in downloadFromDepot, so the path returned can be a cached file
        /// shared with earlier downloads of the same id.
        /// </summary>
        public string DownloadFile(Guid binaryFileId)
        {
            return downloadFromDepot(DownloadFileOption.BinaryFileId, binaryFileId, null, false);
        }

        /// <summary>
        /// filename names a file on the server side, such as the archive from CompressFiles; delete
        /// is forwarded to CloseReadFile when the read ends. This option skips the cache.
        /// </summary>
        public string DownloadFile(string filename, bool delete)
        {
            return downloadFromDepot(DownloadFileOption.Tempfile, Guid.Empty, filename, delete);
        }

        public string DownloadSyncFile(string[] filenames)
        {
            // Passes true as delete, so CloseReadFile is told to remove the server-side archive
            // once it has been read.
            string filename = mDepotTransferServer.CompressFiles(filenames);

            return DownloadFile(filename, true);
        }

        /// <summary>
        /// return a binary file id of a duplcated file
        /// </summary>
        public Guid Duplicate(Guid binaryFileId)
        {
            _Logger.LogDebug(AppLoggerMessages.Delegate_FTC_StartDuplicateFile, binaryFileId);

            // The copy is made by the server; no file data passes through this client.
            Guid resultId = mDepotTransferServer.Duplicate(binaryFileId);

            _Logger.LogDebug(AppLoggerMessages.Delegate_FTC_EndDuplicateFile, binaryFileId, resultId);

            return resultId;
        }

        /// <summary>
        /// Throws InvalidParameterException when the name is null or empty, or when the file does
        /// not exist.
        /// </summary>
        private static void ValidateFilename(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                _Logger.LogDebug(AppLoggerMessages.Delegate_FTC_FileNotGiven);
                throw new InvalidParameterException(AppLoggerMessages.Delegate_FTC_FileNotGiven);
            }

            // File.Exists also returns false for a directory path or when the caller lacks
            // permission, so those cases end here too.
            if (!File.Exists(filename))
            {
                _Logger.LogDebug(AppLoggerMessages.Delegate_FTC_FileNotExist, filename);
                throw new InvalidParameterException(AppLoggerMessages.Delegate_FTC_FileNotExist + filename + AppLoggerMessages.Delegate_FTC_NFEPostFix);
            }
        }
        #endregion

        #region Private variables

        /// <summary>
        /// Chooses which CloseWrite call finishes an upload and whether the result is an id or a
        /// path; SyncFile yields a path from CloseWriteSyncFile.
        /// </summary>
        private enum UploadFileOption
        {
            Depotfile,
            Tempfile,
            SyncFile
        }

        /// <summary>
        /// BinaryFileId downloads go through CachePool and can resume; Tempfile downloads read a
        /// server name into a new local file.
        /// </summary>
        private enum DownloadFileOption
        {
            BinaryFileId,
            Tempfile
        }

        /// <summary>
        /// Set once in the constructor and used by every transfer; the local methods and GetPath
        /// cast it to ILocalFileTransferServer.
        /// </summary>
        private readonly IFileTransferServer mDepotTransferServer;
        /// <summary>
        /// Guards mCancel through IfCancel, so the flag can be set from another thread while a loop
        /// is running.
        /// </summary>
        private readonly object mLockCancel = new();
        private bool mCancel;
        #endregion

        #region Constructor

        /// <summary>
        /// A null or empty rootTempFolder falls back to the system temp path, and the folder is
        /// created when missing so GetTempFilePath names files inside an existing directory.
        /// </summary>
        public FileTransferClient(IFileTransferServer fileTransferServer, string rootTempFolder)
        {
            mDepotTransferServer = fileTransferServer;

            // Set default 
            RootTempFolder = string.IsNullOrEmpty(rootTempFolder) ? Path.GetTempPath() : rootTempFolder;

            if (!Directory.Exists(RootTempFolder))
            {
                Directory.CreateDirectory(RootTempFolder);
            }
        }
        #endregion

        #region Protect method

        /// <summary>
        /// Streams a local file to the server in chunks. OpenWriteFile returns the write location
        /// and, by ref, the offset to start from, so only the rest of the file is sent. On success
        /// one out value is filled according to option. Failures inside the transfer leave as
        /// FileTransferException: IOExceptions are wrapped with their cause, others become type
        /// Delegate, and FileTransferExceptions such as a cancel pass through.
        /// </summary>
        private void uploadFile(TransferFileInfo transferFileInfo, UploadFileOption option, out Guid binaryFileId, out string tempLoc)
        {
            // Both outs start empty; the inner finally fills at most one of them, by option.
            binaryFileId = Guid.Empty;
            tempLoc = string.Empty;
            // The null check and ValidateFilename run before the try, so their
            // InvalidParameterException leaves directly and no final progress event is raised.
            if (transferFileInfo == null)
            {
                // raise exception if no file is given for uplaoding
                _Logger.LogDebug(AppLoggerMessages.Delegate_FTC_FileInfoNotGiven);
                throw new InvalidParameterException(AppLoggerMessages.Delegate_FTC_FileInfoNotSpecified);
            }

            string filename = transferFileInfo.LocalFilePath;

            // Ensure the given file is existed
            ValidateFilename(filename);

            _Logger.LogDebug(AppLoggerMessages.Delegate_FTC_UploadFileStart, filename);

            FileStream fs = null;
            // totalSize and totalWrite sit outside the try because the outer finally reports them
            // in the last progress event, even after a failure.
            long totalSize = 0;
            long totalWrite = 0;

            string tempLocation = null;
            // Set only when the loop ends normally; it decides below whether a failing server
            // close is rethrown.
            bool allChunksWritten = false;

            // Starts true and is cleared by each catch; the outer finally reports it.
            bool copySuccessfully = true;
            try
            {
                try
                {
                    // Open file transfer connection to server
                    // Get file write location
                    tempLocation = mDepotTransferServer.OpenWriteFile(transferFileInfo, ref totalWrite);
                    _Logger.LogDebug(AppLoggerMessages.Delegate_FTC_WriteTransferOpen, filename, tempLocation, totalWrite);

                    // Open local file for reading
                    fs = File.OpenRead(filename);

                    fs.Seek(totalWrite, SeekOrigin.Begin);

                    // totalSize is the full file length, not the part left, so after a resume the
                    // progress starts at the offset rather than zero.
                    totalSize = fs.Length;

                    while (true)
                    {
                        // Checked once per chunk before reading; the flag is cleared before
                        // throwing so the next transfer on this instance is not cancelled by it.
                        if (IfCancel)
                        {
                            IfCancel = false;

                            _Logger.LogError(AppLoggerMessages.Delegate_FTC_UploadFileCancel, filename);

                            throw new FileTransferException(FileTransferException.ExceptionType.UserCancel);
                        }

                        // Read on each pass rather than once, so the chunk size can differ between
                        // chunks if FlowParameters changes.
                        int chunkWriteSize = FlowControl.Instance.FlowParameters.ChunkWriteSize;

                        // read file data from user machine
                        using (ObjectPoolObjectWrapper<DataObj> chunkObj = BufferPoolManager.Instance.GetObject(chunkWriteSize))
                        {
                            // The using block disposes the pooled wrapper at the end of each pass,
                            // including the last one that breaks out.
                            int bytesRead = chunkObj.Resource.ReadFromStream(fs, chunkWriteSize);

                            // Zero bytes read means end of file; an empty file, or one whose
                            // resume offset is already at its end, leaves on the first read with
                            // no WriteChunk call and no per-chunk event.
                            if (bytesRead <= 0)
                            {
                                break;
                            }

                            // Only the WriteChunk call is timed, and its byte count and duration
                            // go to FlowControl.TrackLastWrite.
                            DateTime startTime = DateTime.UtcNow;

                            mDepotTransferServer.WriteChunk(tempLocation, chunkObj.Resource, totalWrite, bytesRead);

                            DateTime endTime = DateTime.UtcNow;
                            FlowControl.Instance.TrackLastWrite(bytesRead, endTime.Subtract(startTime));

                            // totalWrite advances only after WriteChunk returns, so it is also the
                            // next offset: with 65536-byte chunks the offsets run 0, 65536,
                            // 131072.
                            totalWrite = totalWrite + bytesRead;
                            _Logger.LogDebug(AppLoggerMessages.Delegate_FTC_UploadFileInfo, filename, totalWrite);
                        }

                        // raise progress changed
                        FileTransferEventArgs progressArgs = new(totalSize, totalWrite, BinaryFileTransferType.Upload);
                        // One event per written chunk with the upload type; the final event with
                        // the success flag comes from the outer finally.
                        OnFileTransferProgress(progressArgs);
                    }

                    allChunksWritten = true;
                }
                finally
                {
                    // Closing the local stream is wrapped on its own so a close error is logged
                    // and does not skip the server close below.
                    try
                    {
                        if (fs != null)
                        {
                            fs.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        _Logger.LogError(ex, AppLoggerMessages.Delegate_FTC_TransferEndError);
                    }

                    // The server write is closed even after a failure or cancel, so a partial
                    // upload is still finalised with CloseWriteFile, CloseWriteTempFile or
                    // CloseWriteSyncFile. Errors here are logged, and thrown on when every chunk
                    // was written, so the upload fails instead of returning an empty id or path.
                    try
                    {
                        // tempLocation is still null when OpenWriteFile itself failed, and then
                        // nothing is closed on the server.
                        if (mDepotTransferServer != null && tempLocation != null)
                        {
                            if (option == UploadFileOption.Depotfile)
                            {
                                // Close write file
                                tempLoc = string.Empty;
                                binaryFileId = mDepotTransferServer.CloseWriteFile(tempLocation);
                            }
                            else if (option == UploadFileOption.Tempfile)
                            {
                                tempLoc = mDepotTransferServer.CloseWriteTempFile(tempLocation);
                                binaryFileId = Guid.Empty;
                            }
                            else if (option == UploadFileOption.SyncFile)
                            {
                                tempLoc = mDepotTransferServer.CloseWriteSyncFile(tempLocation);
                                binaryFileId = Guid.Empty;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _Logger.LogError(ex, AppLoggerMessages.Delegate_FTC_TransferEndError);

                        if (allChunksWritten)
                        {
                            throw;
                        }
                    }
                }
            }
            catch (FileTransferException fex)
            {
                // Cancels and other FileTransferExceptions are logged and rethrown unchanged.
                _Logger.LogError(fex, AppLoggerMessages.Delegate_FTC_UploadFileToRace, filename);
                copySuccessfully = false;

                throw;
            }
            catch (IOException ioEx)
            {
                _Logger.LogError(ioEx, AppLoggerMessages.Delegate_FTC_UploadFileIOError, filename);

                copySuccessfully = false;

                // IOExceptions, for example from File.OpenRead or Seek, are wrapped with the
                // original kept as the cause.
                throw new FileTransferException(ioEx);
            }
            catch (Exception ex)
            {
                _Logger.LogError(ex, AppLoggerMessages.Delegate_FTC_UploadFileIOError, filename);

                copySuccessfully = false;

                // Any other exception becomes type Delegate without the original passed along, so
                // its details reach only the log.
                throw new FileTransferException(FileTransferException.ExceptionType.Delegate);
            }
            finally
            {
                // Runs after success and failure alike; this closing event carries the file path
                // and the success flag instead of a transfer type.
                _Logger.LogDebug(AppLoggerMessages.Delegate_FTC_UploadFileEnd, filename, copySuccessfully ? AppLoggerMessages.Delegate_FTC_SuccessfulTransfer : AppLoggerMessages.Delegate_FTC_FailedTransfer);

                // raise progress changed
                FileTransferEventArgs e = new(totalSize, totalWrite, transferFileInfo.LocalFilePath, copySuccessfully);
                OnFileTransferProgress(e);
            }
        }
        
        /// <summary>
        /// Downloads a depot file by id, using CachePool to return a finished local copy at once or
        /// to resume a partial one, or a server file by name into a new local file. Chunks are
        /// appended to the local file until ReadChunk sets blockRead, and any failure leaves as
        /// FileTransferException. The result is the local path.
        /// </summary>
        string downloadFromDepot(DownloadFileOption downloadOption, Guid binaryFileId, string filename, bool delete)
        {
            // For id downloads filename is still null here, so this entry logs no name;
            // OpenReadFile fills it in later by ref.
            _Logger.LogDebug(AppLoggerMessages.Delegate_FTC_DownloadFileStart, filename);

            FileStream fs = null;
            string transactionId = null;
            string loc;
            long fileTotalSize = 0;
            long totalRead = 0;
            int chunkSize = 0;
            bool copySuccessfully = true;

            try
            {
                try
                {
                    bool blockRead;

                    // Open file transfer connection to server
                    // Get file read location
                    if (downloadOption == DownloadFileOption.Tempfile)
                    {
                        // fileTotalSize comes back by ref from the server and feeds only the
                        // progress events.
                        transactionId = mDepotTransferServer.OpenReadFile(filename, ref fileTotalSize);

                        _Logger.LogDebug(AppLoggerMessages.Delegate_FTC_ReadTransferOpen, filename, transactionId, fileTotalSize);

                        // A new name is picked for each call, so Tempfile downloads always start
                        // an empty local file and never resume.
                        loc = GetTempFilePath(filename);
                    }
                    else
                    {
                        // The server returns the total size and the file name by ref; the name
                        // supplies only the extension for a new local file and the log text.
                        transactionId = mDepotTransferServer.OpenReadFile(binaryFileId, ref fileTotalSize, ref filename);

                        _Logger.LogDebug(AppLoggerMessages.Delegate_FTC_ReadTransferOpen, filename, transactionId, fileTotalSize);

                        // can be cache
                        CacheObj cacheObj = CachePool.Instance.GetCacheObj(binaryFileId);
                        // A cached file that exists and is marked complete is returned as it is.
                        // The return still runs both finally blocks, so the server read is closed
                        // and a final event reports success with totalRead 0.
                        if (cacheObj != null && Disk.IsFileExists(cacheObj.Path) && cacheObj.IsComplete)
                        {
                            // File is cached in the share memory
                            return cacheObj.Path;
                        }

                        if (cacheObj != null && Disk.IsFileExists(cacheObj.Path))
                        {
                            // Read file not completed, resume from download - add on to existing file
                            CachePool.Instance.MarkAsUnCompleted(binaryFileId);
                            loc = cacheObj.Path;

                            FileInfo fi = new FileInfo(loc);
                            // The server read position and totalRead both move to the length
                            // already on disk: with 1,000,000 bytes cached, the first ReadChunk
                            // asks from offset 1,000,000, and FileMode.Append below writes after
                            // those bytes.
                            mDepotTransferServer.SeekReadFile(transactionId, fi.Length);

                            // increment position where read
                            totalRead = fi.Length;
                        }
                        else
                        {
                            // need to donwload, get a local location for storing the downloaded file
                            loc = GetTempFilePath(filename);

                            // The entry is registered before any data is written, so after a
                            // failed or cancelled download it points at a partial file that the
                            // resume branch can pick up on a later call while that file exists and
                            // the entry is not complete.
                            cacheObj = new CacheObj(binaryFileId) { Path = loc };
                            CachePool.Instance.AddCacheObj(cacheObj);
                        }
                    }

                    // Open local file for writing
                    fs = File.Open(loc, FileMode.Append, FileAccess.Write, FileShare.Read);

                    blockRead = false;

                    while (!blockRead)
                    {
                        // Same cancel check as the upload loop: clear, log and throw UserCancel
                        // before the next chunk is requested.
                        if (IfCancel)
                        {
                            IfCancel = false;

                            _Logger.LogError(AppLoggerMessages.Delegate_FTC_DownloadFileCancel, filename);

                            throw new FileTransferException(FileTransferException.ExceptionType.UserCancel);
                        }

                        // read file data from data mirror server
                        DateTime startTime = DateTime.UtcNow;
                        // ReadChunk sets chunkSize to the bytes it returned and can set blockRead
                        // to end the loop after this chunk; only chunkSize bytes are written,
                        // which may be fewer than ChunkReadSize.
                        DataObj chunkObj = mDepotTransferServer.ReadChunk(transactionId, totalRead, FlowControl.Instance.FlowParameters.ChunkReadSize, ref blockRead, ref chunkSize);
                        _Logger.LogDebug(AppLoggerMessages.Delegate_FTC_RemoteReadReturn, chunkSize, chunkObj.Size);

                        // write file data to user machine
                        DateTime endTime = DateTime.UtcNow;
                        // startTime is taken before ReadChunk and endTime after the log call, so
                        // the tracked time covers both.
                        FlowControl.Instance.TrackLastRead(chunkSize, endTime.Subtract(startTime));

                        chunkObj.WriteToStream(fs, chunkSize);
                        totalRead = totalRead + chunkSize;
                        _Logger.LogDebug(AppLoggerMessages.Delegate_FTC_DownloadFileStart, filename, totalRead);

                        // raise progress changed
                        FileTransferEventArgs tpe = new(fileTotalSize, totalRead, BinaryFileTransferType.Download);
                        OnFileTransferProgress(tpe);

                        // update cache object status
                        if (blockRead)
                        {
                            // The entry is marked complete only after the last chunk is written;
                            // this also runs for Tempfile downloads, with Guid.Empty as the id.
                            CachePool.Instance.MarkAsCompleted(binaryFileId);
                        }
                    }
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                    }

                    // transactionId stays null when OpenReadFile failed, and then no close is
                    // sent; id downloads always pass false for delete, and only Tempfile downloads
                    // forward the caller's flag.
                    if (mDepotTransferServer != null && transactionId != null)
                    {
                        // Close read file 
                        if (downloadOption == DownloadFileOption.Tempfile)
                        {
                            mDepotTransferServer.CloseReadFile(transactionId, delete);
                        }
                        else
                        {
                            mDepotTransferServer.CloseReadFile(transactionId, false);
                        }
                    }
                }
            }
            catch (FileTransferException ftEx)
            {
                _Logger.LogError(ftEx, AppLoggerMessages.Delegate_FTC_DownloadFileError, filename);

                copySuccessfully = false;

                throw;
            }
            catch (Exception ex)
            {
                _Logger.LogError(ex, AppLoggerMessages.Delegate_FTC_DownloadFileError, filename);

                copySuccessfully = false;

                // Other exceptions become type Delegate with the original passed along, unlike the
                // general catch in uploadFile.
                throw new FileTransferException(FileTransferException.ExceptionType.Delegate, ex);
            }
            finally
            {
                _Logger.LogDebug(AppLoggerMessages.Delegate_FTC_DownloadFileEnd, filename, copySuccessfully ? AppLoggerMessages.Delegate_FTC_SuccessfulTransfer : AppLoggerMessages.Delegate_FTC_FailedTransfer);

                // raise download status at the end
                FileTransferEventArgs tpe = new(fileTotalSize, totalRead, filename, copySuccessfully);
                // filename here is the name returned by the server for id downloads, or null if
                // OpenReadFile failed first.
                OnFileTransferProgress(tpe);
            }

            return loc;
        }

        #endregion

        #region Helper method

        /// <summary>
        /// Set once by the constructor and never null or empty afterwards, since it falls back to
        /// the system temp path.
        /// </summary>
        public string RootTempFolder { get; }

        /// <summary>
        /// Asks Disk for names in RootTempFolder with filename's extension until one does not yet
        /// exist; the file itself is not created here.
        /// </summary>
        public string GetTempFilePath(string filename)
        {
            // e.g. c:/temp/guid.pdf
            string locFilename;

            // Checking for duplicated file
            do
            {
                locFilename = Disk.GetTempFileNameWithFullPath(RootTempFolder, Path.GetExtension(filename));
            }
            while(File.Exists(locFilename));

            return locFilename;
        }

        /// <summary>
        /// Both GetPath overloads pass straight to the server and need the same
        /// ILocalFileTransferServer cast as the local methods.
        /// </summary>
        public string GetPath(Guid binaryFileId)
        {
            return ((ILocalFileTransferServer)mDepotTransferServer).GetPath(binaryFileId);
        }

        public IList<string> GetPath(IList<Guid> binaryFileIds)
        {
            return ((ILocalFileTransferServer)mDepotTransferServer).GetPath(binaryFileIds);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Set by CancelTransfer, possibly from another thread, and read by both transfer loops,
        /// which clear it when they act on it; every access goes through mLockCancel.
        /// </summary>
        public bool IfCancel
        {
            get
            {
                using (TimedLock.Lock(mLockCancel))
                {
                    return mCancel;
                }
            }
            set
            {
                using (TimedLock.Lock(mLockCancel))
                {
                    mCancel = value;
                }
            }
        }
        #endregion


        #region Notification event variable

        /// <summary>
        /// Backing delegate for FileTransferProgress; changed only by the compare-and-swap loops in
        /// the accessors.
        /// </summary>
        private FileTransferEventHandler _fileTransferProgress;

        public event FileTransferEventHandler FileTransferProgress
        {
            // Adds a handler without a lock: a combined delegate is built from the current value
            // and stored only if the field still holds that value, and the loop retries when
            // another thread changed it in between.
            add
            {
                FileTransferEventHandler fileTransferProgressHandler = _fileTransferProgress;

                FileTransferEventHandler comparand;

                do
                {
                    comparand = fileTransferProgressHandler;
                    fileTransferProgressHandler = Interlocked.CompareExchange(ref _fileTransferProgress, comparand + value, comparand);
                }
                while (fileTransferProgressHandler != comparand);
            }
            // Same retry loop as add, storing comparand minus value; removing a handler that was
            // never added leaves the list unchanged, and removing the last one leaves null.
            remove
            {
                FileTransferEventHandler fileTransferProgressHandler = _fileTransferProgress;

                FileTransferEventHandler comparand;

                do
                {
                    comparand = fileTransferProgressHandler;
                    fileTransferProgressHandler = Interlocked.CompareExchange(ref _fileTransferProgress, comparand - value, comparand);
                }
                while (fileTransferProgressHandler != comparand);
            }
        }

        /// <summary>
        /// Public so FileTransferClientManager can raise a primary's events on its subscribers; ?.
        /// reads the field once, so a handler removed between check and call cannot cause a null
        /// dereference.
        /// </summary>
        public void OnFileTransferProgress(FileTransferEventArgs e)
        {
            _fileTransferProgress?.Invoke(this, e);
        }
        #endregion

        #region Logging

        private static readonly ILogger _Logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        #endregion
    }

    /// <summary>
    /// Lets several clients wait on one transfer of the same binary file id. Groups are keyed by id
    /// in mClientMap, and every access runs under mRwLock: writer for Subscribe and both Sync
    /// methods, reader for relaying progress.
    /// </summary>
    public class FileTransferClientManager
    {
        /// <summary>
        /// Created on first use by Instance under _objLock; the private constructor keeps other
        /// code from making a second one.
        /// </summary>
        private static FileTransferClientManager _instance;
        private static readonly object _objLock = new();
        /// <summary>
        /// Maps a binary file id to its ClientGroup; a Hashtable returns null for a missing key,
        /// which SyncPrimary checks for.
        /// </summary>
        private readonly Hashtable mClientMap = new();
        /// <summary>
        /// Every acquire waits at most 60000 ms; ReaderWriterLock throws ApplicationException when
        /// that time runs out.
        /// </summary>
        private readonly ReaderWriterLock mRwLock = new();

        public static FileTransferClientManager Instance
        {
            get
            {
                lock(_objLock)
                {
                    return _instance ?? (_instance = new FileTransferClientManager());
                }
            }
        }

        /// <summary>
        /// State for one id: the client that subscribed first, the later clients waiting on it, and
        /// the result reported through SyncPrimary, as a path or an exception.
        /// </summary>
        class ClientGroup
        {

            Guid mBinaryFileId;
            readonly FileTransferClient mFirstClient;
            readonly ArrayList mClients;

            /// <summary>
            /// Set once by SyncPrimary; later SyncPrimary calls do not overwrite tempPath or
            /// Exception.
            /// </summary>
            public bool isCompleted = false;
            public Exception Exception = null;
            public string tempPath = null;

            public FileTransferClient GetPrimaryClient() => mFirstClient;

            /// <summary>
            /// Returns the live list, so callers change the group's membership through it; it holds
            /// only later clients, never the primary.
            /// </summary>
            public ArrayList GetSubscribers() => mClients;

            public ClientGroup(Guid binaryFileId, FileTransferClient firstClient)
            {
                mBinaryFileId = binaryFileId;
                mFirstClient = firstClient;
                mClients = new ArrayList();
            }

        }

        private FileTransferClientManager()
        {

        }

        /// <summary>
        /// The first client for an id becomes primary and its progress is relayed to the group;
        /// later clients join the subscriber list once, as duplicates are skipped. A lock timeout
        /// throws out of this method, while errors after the lock is held are logged and not
        /// thrown.
        /// </summary>
        public void Subscribe(Guid binaryFileId, FileTransferClient client, out bool ifPrimary)
        {
            ifPrimary = true;
            mRwLock.AcquireWriterLock(60000);
            try
            {

                if (mClientMap.Contains(binaryFileId))
                {
                    ifPrimary = false;

                    ClientGroup obj = (ClientGroup)mClientMap[binaryFileId];

                    if (!obj.GetSubscribers().Contains(client))
                    {
                        obj.GetSubscribers().Add(client);
                    }
                }
                else
                {
                    ifPrimary = true;

                    ClientGroup obj = new ClientGroup(binaryFileId, client);
                    // Only the primary is hooked to Client_FileTransferProgress; subscribers
                    // receive events through that relay.
                    client.FileTransferProgress += Client_FileTransferProgress;

                    mClientMap[binaryFileId] = obj;
                }

            }
            catch (Exception ex)
            {
                _Logger.LogError(ex, AppLoggerMessages.Delegate_FTCM_SubscribeError, binaryFileId);
            }
            finally
            {
                mRwLock.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Records the result once, then polls until each subscriber has collected it through
        /// SyncSecondary, and only then unhooks the primary and removes the group. With two
        /// subscribers, this returns only after both have left.
        /// </summary>
        public void SyncPrimary(Guid binaryFileId, string tempLoc, Exception exception)
        {

            // Each pass that does not finish sleeps here, after the finally has released the lock.
            for (; ; Thread.Sleep(200))
            {
                try
                {
                    // A timed-out acquire is logged and retried; no lock is held then, so the
                    // finally below is not reached on that pass.
                    mRwLock.AcquireWriterLock(60000);
                }
                catch (Exception ex)
                {
                    _Logger.LogError(ex, AppLoggerMessages.Delegate_FTCM_AcquireWriteLockError);

                    continue;
                }

                try
                {
                    ClientGroup obj = (ClientGroup)mClientMap[binaryFileId];

                    // No group when nothing subscribed this id, as in a local download: there is
                    // no waiter to release.
                    if (obj == null)
                    {
                        return;
                    }

                    if (!obj.isCompleted)
                    {
                        obj.isCompleted = true;
                        obj.tempPath = tempLoc;
                        obj.Exception = exception;
                    }

                    // Subscribers remove themselves in SyncSecondary, so a count of zero means
                    // each has taken the result.
                    if (obj.GetSubscribers().Count != 0)
                    {
                        continue;
                    }

                    obj.GetPrimaryClient().FileTransferProgress -= Client_FileTransferProgress;

                    mClientMap.Remove(binaryFileId);
                }
                finally
                {
                    mRwLock.ReleaseWriterLock();
                }

                // Reached only after the group is removed, ending the wait.
                break;
            }
        }
        /// <summary>
        /// Polls every 200 ms until the primary's result is recorded, then leaves the group and
        /// either returns a private copy of the primary's file or throws the primary's exception.
        /// Subscribe must have created the group for this id first.
        /// </summary>
        public string SyncSecondary(Guid binaryFileId, FileTransferClient client)
        {
            ClientGroup obj;
            // Each pass that does not finish sleeps here, after the finally has released the lock.
            for (; ; Thread.Sleep(200))
            {
                try
                {
                    mRwLock.AcquireWriterLock(60000);
                }
                catch (Exception ex)
                {
                    _Logger.LogError(ex, AppLoggerMessages.Delegate_FTCM_AcquireWriteLockError);

                    continue;
                }

                try
                {
                    obj = (ClientGroup)mClientMap[binaryFileId];

                    if (!obj.isCompleted)
                    {
                        continue;
                    }

                    // The client leaves the list before the copy, so a failed copy still lets
                    // SyncPrimary finish.
                    obj.GetSubscribers().Remove(client);

                    if (obj.Exception == null)
                    {
                        try
                        {
                            // Each subscriber gets its own copy under a new Guid name with the
                            // primary file's extension, in the system temp folder rather than a
                            // client's RootTempFolder.
                            string loc = string.Format(@"{0}{1}{2}{3}", Path.GetTempPath(), Path.DirectorySeparatorChar,  Guid.NewGuid(), Path.GetExtension(obj.tempPath));

                            // Raise FileNotFoundException
                            File.Copy(obj.tempPath, loc);

                            return loc;
                        }
                        catch (Exception ex)
                        {
                            _Logger.LogError(ex, AppLoggerMessages.Delegate_FTCM_CopyFile, binaryFileId);

                            throw;
                        }
                    }

                    // The same exception object is thrown to every subscriber, and each throw
                    // replaces its stack trace.
                    throw obj.Exception;

                }
                finally
                {
                    mRwLock.ReleaseWriterLock();
                }
            }
        }

        /// <summary>
        /// Runs for each progress event of a primary and passes the same args to every subscriber
        /// of its group, found by scanning all groups for the sender. The reader lock waits while a
        /// Subscribe or Sync call holds the writer lock; an exception from a subscriber's handler
        /// is logged and ends the relay for that event.
        /// </summary>
        private void Client_FileTransferProgress(object sender, FileTransferEventArgs e)
        {
            mRwLock.AcquireReaderLock(60000);

            try
            {
                foreach (ClientGroup obj in mClientMap.Values)
                {
                    if (obj.GetPrimaryClient() == sender)
                    {

                        foreach (FileTransferClient clientObj in obj.GetSubscribers())
                        {
                            clientObj.OnFileTransferProgress(e);
                        }

                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _Logger.LogError(ex, AppLoggerMessages.Delegate_FTCM_FileTransferError);
            }
            finally
            {
                mRwLock.ReleaseReaderLock();
            }
        }


        #region Logging

        private static readonly ILogger _Logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        #endregion

    }
}
