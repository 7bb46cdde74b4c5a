/*
 * Declares the server side as two kinds of session. OpenWriteFile returns a location string that
 * WriteChunk fills at given offsets; one of the CloseWrite methods then finishes it, giving an id
 * or a path. OpenReadFile returns a transaction id that SeekReadFile and ReadChunk use until
 * CloseReadFile. The ref parameters carry results back to the caller, such as bytes already
 * written, the file size, the chunk size or whether the end was reached.
 */
using System;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.Utils.ObjectPool;

namespace PELDEBEX.ServerCluster.Common
{
    /// <summary>
    /// The depot file server's contract: chunked writes and reads, and the files it stores by id.
    /// </summary>
    public interface IFileTransferServer
    {
        string OpenWriteFile(TransferFileInfo transferFileInfo, ref long totalWrite);

        void WriteChunk(string tempLocation, DataObj data, long offset, int count);

        Guid CloseWriteFile(string tempLocation);

        string CloseWriteTempFile(string tempLocation);

        string CloseWriteSyncFile(string tempLocation);

        string OpenReadFile(string filename, ref long fileSize);

        string OpenReadFile(Guid binaryFileId, ref long fileSize, ref string filename);

        void SeekReadFile(string transactionId, long position);

        DataObj ReadChunk(string transactionId, long offset, int size, ref bool blockRead, ref int chunkSize);

        void CloseReadFile(string transactionId, bool delete);

        Guid Duplicate(Guid binaryFileId);

        string CompressFiles(string[] filenames);

        void DecompressFiles(string archiveFile);
    }
}
