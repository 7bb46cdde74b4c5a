// Stand-in for the cluster's depot file server, which is not part of this project: it keeps
// the stored files in one folder, as <id><extension>, and serves them over .NET remoting TCP.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Object;
using PELDEBEX.Utils.ObjectPool;

namespace PELDEBEX.ServerCluster.Stubs
{
    public class FileTransferServer : MarshalByRefObject, ILocalFileTransferServer, IFileTransferServer
    {
        private readonly string _folder;
        private readonly string _stagingFolder;
        private readonly ConcurrentDictionary<string, TransferFileInfo> _writes = new ConcurrentDictionary<string, TransferFileInfo>();
        private readonly ConcurrentDictionary<string, FileStream> _reads = new ConcurrentDictionary<string, FileStream>();

        public FileTransferServer(string folder)
        {
            _folder = Path.GetFullPath(folder);
            _stagingFolder = Path.Combine(_folder, "staging");
            Directory.CreateDirectory(_stagingFolder);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string OpenWriteFile(TransferFileInfo transferFileInfo, ref long totalWrite)
        {
            string tempLocation = GetFilename(transferFileInfo);
            using (File.Create(tempLocation))
            {
            }

            _writes[tempLocation] = transferFileInfo;
            totalWrite = 0;
            return tempLocation;
        }

        public void WriteChunk(string tempLocation, DataObj data, long offset, int count)
        {
            using (var fs = new FileStream(tempLocation, FileMode.Open, FileAccess.Write))
            {
                fs.Seek(offset, SeekOrigin.Begin);
                data.WriteToStream(fs, count);
            }
        }

        public Guid CloseWriteFile(string tempLocation)
        {
            _writes.TryRemove(tempLocation, out var transferFileInfo);
            return DepotFile(tempLocation, transferFileInfo);
        }

        public string CloseWriteTempFile(string tempLocation)
        {
            _writes.TryRemove(tempLocation, out _);
            return tempLocation;
        }

        public string CloseWriteSyncFile(string tempLocation)
        {
            return CloseWriteTempFile(tempLocation);
        }

        public string GetFilename(TransferFileInfo transferFileInfo)
        {
            return Path.Combine(_stagingFolder, Guid.NewGuid() + Path.GetExtension(transferFileInfo.LocalFilePath));
        }

        public Guid DepotFile(string filename, TransferFileInfo transferFileInfo)
        {
            var binaryFileId = Guid.NewGuid();
            File.Move(filename, Path.Combine(_folder, binaryFileId + Path.GetExtension(filename)));
            return binaryFileId;
        }

        public string OpenReadFile(string filename, ref long fileSize)
        {
            var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            string transactionId = Guid.NewGuid().ToString();
            _reads[transactionId] = fs;
            fileSize = fs.Length;
            return transactionId;
        }

        public string OpenReadFile(Guid binaryFileId, ref long fileSize, ref string filename)
        {
            string path = GetPath(binaryFileId);
            filename = Path.GetFileName(path);
            return OpenReadFile(path, ref fileSize);
        }

        public void SeekReadFile(string transactionId, long position)
        {
            _reads[transactionId].Seek(position, SeekOrigin.Begin);
        }

        public DataObj ReadChunk(string transactionId, long offset, int size, ref bool blockRead, ref int chunkSize)
        {
            var fs = _reads[transactionId];
            fs.Seek(offset, SeekOrigin.Begin);
            var data = new DataObj(size);
            chunkSize = data.ReadFromStream(fs, size);
            blockRead = fs.Position >= fs.Length;
            return data;
        }

        public void CloseReadFile(string transactionId, bool delete)
        {
            _reads.TryRemove(transactionId, out var fs);
            fs.Close();
            if (delete)
            {
                File.Delete(fs.Name);
            }
        }

        public Guid Duplicate(Guid binaryFileId)
        {
            string path = GetPath(binaryFileId);
            var duplicateId = Guid.NewGuid();
            File.Copy(path, Path.Combine(_folder, duplicateId + Path.GetExtension(path)));
            return duplicateId;
        }

        public string GetPath(Guid binaryFileId)
        {
            return Directory.GetFiles(_folder, binaryFileId + "*").FirstOrDefault()
                   ?? throw new FileNotFoundException("No stored file has the id " + binaryFileId);
        }

        public IList<string> GetPath(IList<Guid> binaryFileIds)
        {
            return binaryFileIds.Select(GetPath).ToList();
        }

        /// <summary>
        /// Zips the named files, a name being taken in the folder unless it is a full path.
        /// </summary>
        public string CompressFiles(string[] filenames)
        {
            string archiveFile = Path.Combine(_stagingFolder, Guid.NewGuid() + ".zip");
            using (var archive = ZipFile.Open(archiveFile, ZipArchiveMode.Create))
            {
                foreach (string filename in filenames)
                {
                    archive.CreateEntryFromFile(Path.Combine(_folder, filename), Path.GetFileName(filename));
                }
            }

            return archiveFile;
        }

        public void DecompressFiles(string archiveFile)
        {
            using (var archive = ZipFile.OpenRead(archiveFile))
            {
                foreach (var entry in archive.Entries)
                {
                    entry.ExtractToFile(Path.Combine(_folder, entry.Name), true);
                }
            }
        }

        /// <summary>
        /// FileTransferServer.exe port folder: serves one server over TCP on 127.0.0.1 until
        /// standard input closes.
        /// </summary>
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string uri = Serve(new FileTransferServer(args[1]), port);
            Console.WriteLine(uri);
            Console.In.ReadToEnd();
        }

        /// <summary>
        /// Registers a TCP channel bound to 127.0.0.1 on the port and publishes the server on it;
        /// returns the URI a client connects to.
        /// </summary>
        public static string Serve(FileTransferServer server, int port)
        {
            IDictionary properties = new Hashtable { ["port"] = port, ["bindTo"] = "127.0.0.1", ["name"] = "tcp" + port };
            ChannelServices.RegisterChannel(new TcpChannel(properties, null, null), false);
            RemotingServices.Marshal(server, nameof(FileTransferServer));
            return $"tcp://127.0.0.1:{port}/{nameof(FileTransferServer)}";
        }
    }
}
