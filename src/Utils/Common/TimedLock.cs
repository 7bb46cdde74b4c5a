using System;
using System.Threading;

namespace PELDEBEX.Utils.Common
{
    /// <summary>
    /// Holds an object's monitor until disposed; Lock throws TimeoutException when the monitor
    /// cannot be had within the timeout, instead of waiting for ever.
    /// </summary>
    public readonly struct TimedLock : IDisposable
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        private readonly object _target;

        private TimedLock(object target)
        {
            _target = target;
        }

        public static TimedLock Lock(object target)
        {
            if (!Monitor.TryEnter(target, Timeout))
            {
                throw new TimeoutException("Timeout waiting for lock");
            }

            return new TimedLock(target);
        }

        public void Dispose()
        {
            Monitor.Exit(_target);
        }
    }
}
