using System.Collections.Concurrent;

namespace PELDEBEX.Utils.ObjectPool
{
    /// <summary>
    /// A pool of chunk buffers shared by the process. A buffer smaller than the size asked for
    /// is dropped and a new one of that size made in its place.
    /// </summary>
    public class BufferPoolManager
    {
        public static BufferPoolManager Instance { get; } = new BufferPoolManager();

        private readonly ConcurrentBag<DataObj> _pool = new ConcurrentBag<DataObj>();

        private BufferPoolManager()
        {
        }

        public ObjectPoolObjectWrapper<DataObj> GetObject(int size)
        {
            if (!_pool.TryTake(out var buffer) || buffer.Size < size)
            {
                buffer = new DataObj(size);
            }

            return new ObjectPoolObjectWrapper<DataObj>(buffer, _pool.Add);
        }
    }
}
