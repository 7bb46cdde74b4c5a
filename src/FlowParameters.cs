/*
 * Holds the current read and write chunk sizes, which start at 32768 bytes until FlowControl
 * replaces them with measured values.
 */
namespace PELDEBEX.ServerCluster.BinaryFile.Delegate
{
    public class FlowParameters
    {
        private const int DEFAULT_CHUNK_SIZE = 32768;

        public int ChunkReadSize;
        public int ChunkWriteSize;

        public FlowParameters()
        {
            ChunkReadSize = DEFAULT_CHUNK_SIZE;
            ChunkWriteSize = DEFAULT_CHUNK_SIZE;
        }
    }
}
