using System;

namespace PELDEBEX.Utils.ObjectPool
{
    /// <summary>
    /// Lends a pooled object; Dispose gives it back to its pool.
    /// </summary>
    public sealed class ObjectPoolObjectWrapper<T> : IDisposable
    {
        private readonly Action<T> _returnToPool;

        public ObjectPoolObjectWrapper(T resource, Action<T> returnToPool)
        {
            Resource = resource;
            _returnToPool = returnToPool;
        }

        public T Resource { get; }

        public void Dispose()
        {
            _returnToPool(Resource);
        }
    }
}
