/*
 * Keeps one process-wide, lazily created map from binary file identifier to CacheObj, guarded per
 * pool by a timed lock. Callers add entries, look them up, and set or clear their completion flag.
 * Adding an existing identifier replaces its entry, and marking an unknown identifier does
 * nothing.
 */
using System;
using System.Collections.Generic;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.BinaryFile.Delegate
{
    public class CachePool
    {
        private static readonly object ObjLock = new object();
        private static CachePool _instance;
        private object _poolLocker;
        private IDictionary<Guid, CacheObj> _dictionary;

        private CachePool()
        {
            Init();
        }

        public static CachePool Instance
        {
            get
            {
                // The static lock serializes first access, so concurrent callers can't each
                // construct a separate pool and lose each other's entries.
                using (TimedLock.Lock(ObjLock))
                {
                    return _instance ?? (_instance = new CachePool());
                }
            }
        }

        private void Init()
        {
            // This locker is per pool, separate from the static ObjLock, so dictionary operations
            // don't contend with the Instance getter.
            _poolLocker = new object();
            _dictionary = new Dictionary<Guid, CacheObj>();
        }

        /// <summary>
        /// 缓存文件到Pool
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>缓存中文件个数</returns>
        public int AddCacheObj(CacheObj obj)
        {
            using (TimedLock.Lock(_poolLocker))
            {
                // Indexer assignment rather than Add means re-adding an identifier overwrites
                // instead of throwing; the returned count then stays the same, e.g. still 3 after
                // re-adding one of three.
                _dictionary[obj.BinaryFileId] = obj;
                return _dictionary.Count;
            }
        }

        public CacheObj GetCacheObj(Guid binaryFileId)
        {
            using (TimedLock.Lock(_poolLocker))
            {
                if (_dictionary.TryGetValue(binaryFileId, out var obj))
                {
                    return obj;
                }

                // An unknown identifier gives null rather than throwing, so callers must check the
                // result.
                return null;
            }
        }

        public void MarkAsCompleted(Guid binaryFileId)
        {
            using (TimedLock.Lock(_poolLocker))
            {
                // The flag is changed on the stored object itself, so anyone already holding that
                // CacheObj sees the change.
                if (_dictionary.TryGetValue(binaryFileId, out var obj))
                {
                    obj.IsComplete = true;
                }
            }
        }

        public void MarkAsUnCompleted(Guid binaryFileId)
        {
            using (TimedLock.Lock(_poolLocker))
            {
                if (_dictionary.TryGetValue(binaryFileId, out var obj))
                {
                    obj.IsComplete = false;
                }
            }
        }
    }
}
