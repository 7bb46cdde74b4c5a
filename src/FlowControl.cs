/*
 * Adapts the read and write chunk sizes to measured throughput. Each Track call records one
 * transfer's byte count and duration in a short sliding window for that direction. It then
 * recomputes that direction's chunk size from the window totals and stores it on the single shared
 * FlowParameters object. One instance lock guards all of this state, and the process-wide instance
 * is created lazily on first access.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.BinaryFile.Delegate
{
    public class FlowControl
    {
        /// <summary>
        /// Lower bound for the computed rate, and the size returned when no time has been measured.
        /// </summary>
        private const int DEFAULT_CHUNK_SIZE = 32768;
        private const int MAX_CHUNK_SIZE = 1048576;

        private static readonly Microsoft.Extensions.Logging.ILogger Logger;
        private static readonly object SyncRoot;

        private static FlowControl _instance;

        public static FlowControl Instance
        {
            get
            {
                lock (SyncRoot)
                {
                    // Created under SyncRoot, so concurrent first callers all get the same
                    // instance.
                    return _instance ?? (_instance = new FlowControl());
                }
            }
        }

        private readonly object _lock;
        private FlowParameters _flow;

        private Queue<FlowStat> _read;
        private Queue<FlowStat> _write;

        private FlowControl()
        {
            _lock = new object();
            Init();
        }

        /// <summary>
        /// Returns the same object on every call, so holders see sizes the Track methods later
        /// write into it.
        /// </summary>
        public FlowParameters FlowParameters
        {
            get
            {
                lock (_lock)
                {
                    return _flow;
                }
            }
        }

        private void Init()
        {
            _flow = new FlowParameters();
            _read = new Queue<FlowStat>();
            _write = new Queue<FlowStat>();
        }

        public void TrackLastWrite(int size, TimeSpan delay)
        {
            var stat = new FlowStat(size, delay);

            lock (_lock)
            {
                // The oldest sample is dropped before adding: a queue at six goes to five and back
                // to six, so each window holds at most six samples.
                if (Overflow(_write))
                    _write.Dequeue();

                _write.Enqueue(stat);
            
                Logger.LogDebug("Last write statistics: {0} bytes per {1} ms", stat.Bytes, stat.Time.TotalMilliseconds);

                var optimalSize = Optimal(_write);
                // The getter takes _lock again; Monitor locks are reentrant on the same thread, so
                // this does not block.
                FlowParameters.ChunkWriteSize = optimalSize;
            
                Logger.LogDebug("Set optimal chunk read size to {0}", optimalSize);
            }
        }

        public void TrackLastRead(int size, TimeSpan delay)
        {
            var stat = new FlowStat(size, delay);

            lock (_lock)
            {
                if (Overflow(_read))
                    _read.Dequeue();

                _read.Enqueue(stat);
            
                Logger.LogDebug("Last write statistics: {0} bytes per {1} ms", stat.Bytes, stat.Time.TotalMilliseconds);

                var optimalSize = Optimal(_read);
                FlowParameters.ChunkReadSize = optimalSize;
            
                Logger.LogDebug("Set optimal chunk write size to {0}", optimalSize);
            }
        }

        /// <summary>
        /// Divides total bytes by total seconds across the window, clamps the rate, then rounds up
        /// to the next power of two. For example, 100000 bytes over 0.5 s gives 200000 B/s; log2 is
        /// about 17.6, the ceiling is 18, and the result is 262144.
        /// </summary>
        private static int Optimal(IEnumerable<FlowStat> stats)
        {
            long bytes = 0;
            var time = TimeSpan.Zero;
            foreach (var stat in stats)
            {
                bytes += stat.Bytes;
                time += stat.Time;
            }

            // Avoids dividing by zero when every sample reports zero duration.
            if (time == TimeSpan.Zero)
                return DEFAULT_CHUNK_SIZE;

            var bytesPerSecond = bytes / time.TotalSeconds;
            // Both bounds are powers of two, so after rounding up the result stays between 32768
            // and 1048576.
            bytesPerSecond = Math.Max(bytesPerSecond, DEFAULT_CHUNK_SIZE);
            bytesPerSecond = Math.Min(bytesPerSecond, MAX_CHUNK_SIZE);

            return Convert.ToInt32(Math.Pow(2, Math.Ceiling(Math.Log(bytesPerSecond, 2))));
        }

        private static bool Overflow(Queue<FlowStat> stats)
        {
            return stats.Count > 5;
        }

        /// <summary>
        /// Runs before any static member is used, so Logger and SyncRoot exist before Instance
        /// locks on SyncRoot.
        /// </summary>
        static FlowControl()
        {
            Logger = AppLogger.CreateLogger(MethodInfo.GetCurrentMethod()?.DeclaringType);
            SyncRoot = new object();
        }
    }
}
