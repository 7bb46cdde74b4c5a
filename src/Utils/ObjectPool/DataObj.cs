using System;
using System.IO;

namespace PELDEBEX.Utils.ObjectPool
{
    /// <summary>
    /// A byte buffer for one chunk; serializable because it crosses remoting in WriteChunk and
    /// ReadChunk.
    /// </summary>
    [Serializable]
    public class DataObj
    {
        private readonly byte[] _buffer;

        public DataObj(int size)
        {
            _buffer = new byte[size];
        }

        public int Size => _buffer.Length;

        public int ReadFromStream(Stream stream, int count)
        {
            return stream.Read(_buffer, 0, count);
        }

        public void WriteToStream(Stream stream, int count)
        {
            stream.Write(_buffer, 0, count);
        }
    }
}
