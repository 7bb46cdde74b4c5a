/*
 * Drives FileServerDelegate end to end against in-process FileTransferServer objects, each over
 * its own folder under a temp root that is unique to the test instance. Helpers write files of
 * random bytes and upload them, so each test can compare what comes back with the original bytes.
 * The cases cover round trips, updates, server temp files, duplication, path lookup, cancelling,
 * concurrent downloads of one id, a TCP remoting endpoint, archive sync between servers, local
 * mode, error exceptions and the download cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.CustomException;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.ServerCluster.Stubs;
using Xunit;

// FlowControl, CachePool and FileTransferClientManager are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELDEBEX.ServerCluster.Tests
{
    /// <summary>
    /// Each job of the library as a caller uses it, against the depot server stand-in over a
    /// fresh temp folder.
    /// </summary>
    public class FileServerDelegateTests : IDisposable
    {
        // Larger than the largest chunk FlowControl picks.
        private const int LargeFileSize = 2500000;

        /// <summary>
        /// xUnit creates one class instance per test, so each test gets a fresh GUID folder;
        /// Dispose removes it recursively, taking every server depot and the client folder with it.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "FileTransferTests", Guid.NewGuid().ToString());
        private readonly Random _random = new Random();

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Each server gets its own subfolder, so two servers in one test have separate depots, and
        /// an id from one is found in the other only after a sync.
        /// </summary>
        private FileTransferServer NewServer()
        {
            return new FileTransferServer(Path.Combine(_root, Guid.NewGuid().ToString()));
        }

        /// <summary>
        /// Every delegate in a test keeps its local files in the same "client" folder under the
        /// root; the flag is passed on as isLocalTransfer.
        /// </summary>
        private FileServerDelegate NewDelegate(IFileTransferServer server, bool isLocalTransfer = false)
        {
            return new FileServerDelegate(server, isLocalTransfer, Path.Combine(_root, "client"));
        }

        /// <summary>
        /// Random content means a chunk written at the wrong offset or read twice would change the
        /// bytes and fail the comparison.
        /// </summary>
        private string NewFile(int size, out byte[] bytes)
        {
            bytes = new byte[size];
            _random.NextBytes(bytes);
            string path = Path.Combine(_root, Guid.NewGuid() + ".bin");
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private Guid Upload(FileServerDelegate fileServer, int size, out byte[] bytes)
        {
            // Sets neither FileName nor BinaryFileId, so every call stores a new file.
            return fileServer.Upload(new FileUploadArgs { LocalFilePath = NewFile(size, out bytes) });
        }

        [Fact]
        public void UploadThenDownloadGivesTheSameBytes()
        {
            var fileServer = NewDelegate(NewServer());

            // At 2,500,000 bytes the file spans several chunks, so the comparison checks chunk
            // placement in both directions.
            Guid binaryFileId = Upload(fileServer, LargeFileSize, out var bytes);

            Assert.Equal(bytes, File.ReadAllBytes(fileServer.Download(binaryFileId)));
        }

        [Fact]
        public void UpdateReturnsAnIdWithTheNewBytes()
        {
            var fileServer = NewDelegate(NewServer());
            Guid binaryFileId = Upload(fileServer, 1000, out _);

            Guid updatedId = fileServer.Update(binaryFileId, NewFile(2000, out var newBytes));

            // An update yields a new id rather than overwriting the old one; what happens to the
            // old id is not checked.
            Assert.NotEqual(binaryFileId, updatedId);
            Assert.Equal(newBytes, File.ReadAllBytes(fileServer.Download(updatedId)));
        }

        [Fact]
        public void TempFileIsKeptByDownloadAndDeletedByDownloadTempFile()
        {
            var fileServer = NewDelegate(NewServer());
            // Upload of a bare path returns a server-side path rather than an id; the test reads
            // it as a local file because server and test share one file system.
            string serverPath = fileServer.Upload(NewFile(1000, out var bytes));

            // Download must come first, since DownloadTempFile removes the server file, as the
            // next assertion checks.
            Assert.Equal(bytes, File.ReadAllBytes(fileServer.Download(serverPath)));
            Assert.True(File.Exists(serverPath));

            Assert.Equal(bytes, File.ReadAllBytes(fileServer.DownloadTempFile(serverPath)));
            Assert.False(File.Exists(serverPath));
        }

        [Fact]
        public void DuplicateGivesAnotherIdWithTheSameBytes()
        {
            var fileServer = NewDelegate(NewServer());
            Guid binaryFileId = Upload(fileServer, 1000, out var bytes);

            Guid duplicateId = fileServer.Duplicate(binaryFileId);

            Assert.NotEqual(binaryFileId, duplicateId);
            Assert.Equal(bytes, File.ReadAllBytes(fileServer.Download(duplicateId)));
        }

        [Fact]
        public void GetPathGivesTheStoredFiles()
        {
            var fileServer = NewDelegate(NewServer());
            Guid firstId = Upload(fileServer, 1000, out var firstBytes);
            Guid secondId = Upload(fileServer, 2000, out var secondBytes);

            Assert.Equal(firstBytes, File.ReadAllBytes(fileServer.GetPath(firstId)));
            var paths = fileServer.GetPath(new List<Guid> { firstId, secondId });
            // Assert.Equal compares sequences in order, so the list overload must return paths in
            // the order of the ids given.
            Assert.Equal(new[] { firstBytes, secondBytes }, paths.Select(File.ReadAllBytes));
        }

        [Fact]
        public void CancelledUploadThrowsUserCancelAndTheNextUploadSucceeds()
        {
            var fileServer = NewDelegate(NewServer());
            string file = NewFile(1000, out var bytes);

            // The cancel is requested before any transfer starts. The test expects it to make only
            // the next upload throw UserCancel, and the upload after that to succeed with the same
            // file.
            fileServer.CancelTransfer();
            var ex = Assert.Throws<FileTransferException>(() => fileServer.Upload(new FileUploadArgs { LocalFilePath = file }));

            Assert.Equal(FileTransferException.ExceptionType.UserCancel, ex.Type);
            Guid binaryFileId = fileServer.Upload(new FileUploadArgs { LocalFilePath = file });
            Assert.Equal(bytes, File.ReadAllBytes(fileServer.Download(binaryFileId)));
        }

        // Waiting downloads must not starve the first one's progress relay of its lock.
        [Fact(Timeout = 30000)]
        public async Task ConcurrentDownloadsOfOneIdShareTheTransfer()
        {
            var server = NewServer();
            var primary = NewDelegate(server);
            // Both delegates use one server and the same client folder, yet each must end up with
            // its own local path.
            var secondary = NewDelegate(server);
            Guid binaryFileId = Upload(primary, LargeFileSize, out var bytes);
            Task<string> secondDownload = null;
            // The second download starts while the first is transferring, so it waits for it.
            primary.FileTransferClient.FileTransferProgress += (sender, e) =>
            {
                // The null check starts the second download only once, from the first progress
                // event; the 500 ms sleep holds up the first download's callback so the second has
                // time to begin waiting on it.
                if (secondDownload == null)
                {
                    secondDownload = Task.Run(() => secondary.Download(binaryFileId));
                    Thread.Sleep(500);
                }
            };

            // LongRunning makes the default scheduler give the first download its own thread
            // instead of a pool thread, apart from the one Task.Run uses for the second.
            string firstPath = await Task.Factory.StartNew(() => primary.Download(binaryFileId), TaskCreationOptions.LongRunning);

            Assert.Equal(bytes, File.ReadAllBytes(firstPath));
            // secondDownload is set by a progress event of the first download; if none had fired,
            // it would still be null here and the await would throw.
            string secondPath = await secondDownload;
            Assert.NotEqual(firstPath, secondPath);
            Assert.Equal(bytes, File.ReadAllBytes(secondPath));
        }

        [Fact]
        public void DelegateOnARemotingUriTransfersAndReportsProgress()
        {
            // Binding a listener to port 0 lets the OS choose a free port; stopping the listener
            // releases the port for the remoting channel that Serve registers.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string uri = FileTransferServer.Serve(NewServer(), port);
            // Built from a URI string, as the example program does, so the transfers go over TCP
            // remoting.
            var fileServer = new FileServerDelegate(uri, Path.Combine(_root, "client"));
            var events = new List<FileTransferEventArgs>();
            fileServer.FileTransferProgress += (sender, e) => events.Add(e);

            Guid binaryFileId = Upload(fileServer, LargeFileSize, out var bytes);
            string path = fileServer.Download(binaryFileId);

            Assert.Equal(bytes, File.ReadAllBytes(path));
            // Progress events report the running total, so the full 2,500,000 bytes appears once
            // each direction completes.
            Assert.Contains(events, e => e.TransferType == BinaryFileTransferType.Upload && e.TransferredSize == LargeFileSize);
            Assert.Contains(events, e => e.TransferType == BinaryFileTransferType.Download && e.TransferredSize == LargeFileSize);
            // Only end events can set IsSuccessful, so the last event must be the download's end
            // event.
            Assert.True(events.Last().IsSuccessful);
        }

        [Fact]
        public void SyncFilesReachAnotherServer()
        {
            var source = NewDelegate(NewServer());
            Guid firstId = Upload(source, 1000, out var firstBytes);
            Guid secondId = Upload(source, 2000, out var secondBytes);
            // The server's CompressFiles combines each name with its depot folder, so only the
            // file names (<id><extension>) of the stored paths are passed.
            string[] names = source.GetPath(new List<Guid> { firstId, secondId }).Select(Path.GetFileName).ToArray();

            string archive = source.FileTransferClient.DownloadSyncFile(names);
            using (var zip = ZipFile.OpenRead(archive))
            {
                // The archive entries must keep the given names and their order.
                Assert.Equal(names, zip.Entries.Select(entry => entry.Name));
            }

            var target = NewDelegate(NewServer());
            target.FileTransferClient.UploadSyncFile(archive);
            // The target depot matches files by id prefix, so the extracted entry "<firstId>.bin"
            // is found by the source's id.
            Assert.Equal(firstBytes, File.ReadAllBytes(target.Download(firstId)));
            Assert.Equal(secondBytes, File.ReadAllBytes(target.Download(secondId)));

            var localTarget = NewDelegate(NewServer(), true);
            // The cast succeeds even though source was made without the local flag.
            var localSource = (ILocalFileTransferClient)source.FileTransferClient;
            ((ILocalFileTransferClient)localTarget.FileTransferClient).UploadSyncFile(localSource.DownloadSyncFile(names));
            Assert.Equal(secondBytes, File.ReadAllBytes(localTarget.GetPath(secondId)));
        }

        [Fact]
        public void LocalModeCopiesThroughTheSharedFileSystem()
        {
            var server = NewServer();
            var fileServer = NewDelegate(server, true);
            var localClient = (ILocalFileTransferClient)fileServer.FileTransferClient;

            Guid binaryFileId = Upload(fileServer, 1000, out var bytes);

            // The depot path is asked of the server object directly, bypassing the delegate.
            string depotPath = server.GetPath(binaryFileId);
            Assert.Equal(bytes, File.ReadAllBytes(depotPath));
            string copy = localClient.DownloadFile(binaryFileId);
            // DownloadFile must return a copy, while GetFile returns the depot path itself.
            Assert.NotEqual(depotPath, copy);
            Assert.Equal(bytes, File.ReadAllBytes(copy));
            Assert.Equal(depotPath, localClient.GetFile(binaryFileId));

            // "bytes.bin" names no existing file; the bytes are passed directly, and the server's
            // GetFilename takes only its extension.
            Guid bytesId = localClient.UploadFileBytes(new TransferFileInfo("bytes.bin", null, null, default), bytes);
            Assert.Equal(bytes, localClient.GetFileBytes(bytesId));
        }

        [Fact]
        public void MistakesAreReportedWithTheLibrarysExceptions()
        {
            var fileServer = NewDelegate(NewServer());
            var localFileServer = NewDelegate(NewServer(), true);

            Assert.Throws<InvalidParameterException>(() => fileServer.Upload(""));
            Assert.Throws<InvalidParameterException>(() => fileServer.Upload(new FileUploadArgs { LocalFilePath = Path.Combine(_root, "missing.bin") }));
            // Assert.Throws requires the exact type, so an unknown id must reach the caller as
            // FileTransferException, not as the server's FileNotFoundException, in both modes.
            Assert.Throws<FileTransferException>(() => fileServer.Download(Guid.NewGuid()));
            Assert.Throws<FileTransferException>(() => localFileServer.Download(Guid.NewGuid()));

            // The depot folder goes once the only chunk is written, so the server's close fails.
            string folder = Path.Combine(_root, "depot");
            // A fixed depot folder lets the handler below delete it by path.
            var failingFileServer = NewDelegate(new FileTransferServer(folder));
            failingFileServer.FileTransferClient.FileTransferProgress += (sender, e) =>
            {
                if (e.FileName == null)
                {
                    Directory.Delete(folder, true);
                }
            };
            Assert.Throws<FileTransferException>(() => Upload(failingFileServer, 1000, out _));
        }

        [Fact]
        public void DownloadIsCachedAndAnUncompletedCopyIsResumed()
        {
            var fileServer = NewDelegate(NewServer());
            Guid binaryFileId = Upload(fileServer, LargeFileSize, out var bytes);
            string path = fileServer.Download(binaryFileId);
            var chunksRead = 0;
            // Counts progress events only, since end events carry a FileName.
            fileServer.FileTransferClient.FileTransferProgress += (sender, e) => chunksRead += e.FileName == null ? 1 : 0;

            Assert.Equal(path, fileServer.Download(binaryFileId));
            // Zero progress events show that the second download was answered from the cache
            // without reading any chunks.
            Assert.Equal(0, chunksRead);

            using (var fs = File.Open(path, FileMode.Open))
            {
                // Truncates the cached copy to 2,500,000 / 3 = 833,333 bytes.
                fs.SetLength(LargeFileSize / 3);
            }

            // Marking the entry uncompleted makes the next download refill the same file; the
            // assertions below require the same path and all the original bytes.
            CachePool.Instance.MarkAsUnCompleted(binaryFileId);
            Assert.Equal(path, fileServer.Download(binaryFileId));
            Assert.Equal(bytes, File.ReadAllBytes(path));
        }
    }
}
