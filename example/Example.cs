/*
 * Command-line sample that connects a FileServerDelegate to the server URI given in args[0],
 * keeping its local files in an "Example" folder under the temp path, and prints every event it
 * raises. It then uploads each further argument and downloads it back by the returned id, printing
 * the local path and size.
 */
using System;
using System.IO;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using PELDEBEX.ServerCluster.Object;

namespace PELDEBEX.ServerCluster.Example
{
    /// <summary>
    /// Example.exe server-uri file...: uploads each file to the depot server and downloads it back.
    /// </summary>
    public static class Example
    {
        public static void Main(string[] args)
        {
            var fileServer = new FileServerDelegate(args[0], Path.Combine(Path.GetTempPath(), "Example"));
            // Progress events leave FileName null, so only end events print a name and an outcome.
            fileServer.FileTransferProgress += (sender, e) =>
                Console.WriteLine("progress: {0} of {1} bytes{2}", e.TransferredSize, e.TotalSize,
                    e.FileName == null ? "" : $", {e.FileName} {(e.IsSuccessful ? "done" : "failed")}");

            // Starts at 1 because args[0] is the server URI; with no further arguments nothing is
            // transferred.
            for (int i = 1; i < args.Length; i++)
            {
                Guid binaryFileId = fileServer.Upload(new FileUploadArgs { LocalFilePath = args[i] });
                Console.WriteLine("uploaded {0} as {1}", args[i], binaryFileId);

                string localPath = fileServer.Download(binaryFileId);
                Console.WriteLine("downloaded {0} to {1}, {2} bytes", binaryFileId, localPath, new FileInfo(localPath).Length);
            }
        }
    }
}
