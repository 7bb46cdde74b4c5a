/*
 * Checks that FlowControl's shared Instance turns tracked byte counts and durations into read and
 * write chunk sizes, both for a fixed run of samples and under heavy concurrent tracking.
 */
using System;
using System.Threading.Tasks;
using PELDEBEX.ServerCluster.BinaryFile.Delegate;
using Xunit;

namespace PELDEBEX.ServerCluster.Tests
{
    public class FlowControlTests
    {
        /// <summary>
        /// Six samples fill FlowControl's window, so the chunk size depends on these alone.
        /// </summary>
        [Theory]
        [InlineData(200000, 2000, 131072)]
        [InlineData(100, 1000, 32768)]
        [InlineData(100000000, 1000, 1048576)]
        [InlineData(200000, 0, 32768)]
        public void ChunkSizesFollowTheTrackedSamples(int bytes, int milliseconds, int chunkSize)
        {
            // Identical samples go to both trackers, so one expected value checks both sizes; e.g.
            // 200000 bytes over 2000 ms is 100000 bytes per second, expected to give 131072.
            for (int i = 0; i < 6; i++)
            {
                FlowControl.Instance.TrackLastWrite(bytes, TimeSpan.FromMilliseconds(milliseconds));
                FlowControl.Instance.TrackLastRead(bytes, TimeSpan.FromMilliseconds(milliseconds));
            }

            Assert.Equal(chunkSize, FlowControl.Instance.FlowParameters.ChunkWriteSize);
            Assert.Equal(chunkSize, FlowControl.Instance.FlowParameters.ChunkReadSize);
        }

        [Fact]
        public void SamplesTrackedFromManyThreadsAtOnceSetBothChunkSizes()
        {
            // Runs 100000 concurrent iterations on the shared Instance and expects the same 131072
            // that the theory's 200000-byte, two-second row gives single-threaded.
            Parallel.For(0, 100000, i =>
            {
                FlowControl.Instance.TrackLastWrite(200000, TimeSpan.FromSeconds(2));
                FlowControl.Instance.TrackLastRead(200000, TimeSpan.FromSeconds(2));
            });

            Assert.Equal(131072, FlowControl.Instance.FlowParameters.ChunkWriteSize);
            Assert.Equal(131072, FlowControl.Instance.FlowParameters.ChunkReadSize);
        }
    }
}
