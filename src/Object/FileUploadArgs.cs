using System;

namespace PELDEBEX.ServerCluster.Object
{
    /// <summary>
    /// What a caller fills for an upload: the local file, and optionally the name to store it
    /// under and the stored file it replaces.
    /// </summary>
    public class FileUploadArgs
    {
        public string LocalFilePath { get; set; }

        public string FileName { get; set; }

        public Guid? BinaryFileId { get; set; }
    }
}
