/*
 * Pairs the bytes moved with the time taken for one transfer, forming one sample in FlowControl's
 * throughput window.
 */
using System;

namespace PELDEBEX.ServerCluster.BinaryFile.Delegate
{
    public struct FlowStat
    {
        public int Bytes;
        public TimeSpan Time;

        public FlowStat(int bytes, TimeSpan time)
        {
            Bytes = bytes;
            Time = time;
        }
    }
}
