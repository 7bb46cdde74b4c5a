/*
 * Holds one cached binary file's fixed identifier, plus a changeable path, completion flag and
 * file id.
 */
using System;

namespace PELDEBEX.ServerCluster.BinaryFile.Delegate
{
    public class CacheObj
    {
        public Guid BinaryFileId { get; private set; }

        public string Path { get; set; }

        public bool IsComplete { get; set; }

        public string FileId;

        public CacheObj(Guid binaryFileId)
        {
            BinaryFileId = binaryFileId;
        }
    }
}
