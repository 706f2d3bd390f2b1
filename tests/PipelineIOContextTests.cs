/*
 * Demuxes a sample through each of the three pipeline IO contexts, with the bytes written at once
 * or 200 ms after FFmpeg starts reading, and also demuxes an empty stream. Each run must end with
 * a negative code, which is EOF once packets were read, and must yield the sample's 10 packets. It
 * must also leave the disposed context's Pipe collectable.
 */
using D3DImageDemo;
using FFmpeg.AutoGen;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace ZENNETRA.AVEngineFFmpeg.Tests
{
    public class PipelineIOContextTests
    {
        // Reads through a context that is then disposed; the WeakReference tells whether its Pipe can still be collected.
        private static unsafe (int, WeakReference) ReadPackets(string ioContext, byte[] bytes, List<byte[]> packets, int writeDelay)
        {
            switch (ioContext)
            {
                case nameof(AVEngineNV12PipelineIOContext):
                    using (var nv12 = new AVEngineNV12PipelineIOContext())
                    {
                        return (Demuxer.ReadPackets(nv12.Pipe, nv12.CreateAVIOContext(), bytes, packets, writeDelay), new WeakReference(nv12.Pipe));
                    }
                case nameof(AVEngineYSPipelineIOContext):
                    using (var ys = new AVEngineYSPipelineIOContext())
                    {
                        return (Demuxer.ReadPackets(ys.Pipe, ys.CreateAVIOContext(), bytes, packets, writeDelay), new WeakReference(ys.Pipe));
                    }
                // Any other name uses the YSY context.
                default:
                    using (var ysy = new AVEngineYSYPipelineIOContext())
                    {
                        return (Demuxer.ReadPackets(ysy.Pipe, ysy.CreateAVIOContext(), bytes, packets, writeDelay), new WeakReference(ysy.Pipe));
                    }
            }
        }

        [Theory]
        [InlineData(nameof(AVEngineNV12PipelineIOContext), "sample.h264", 10, 0)]
        [InlineData(nameof(AVEngineYSPipelineIOContext), "sample.h264", 10, 0)]
        [InlineData(nameof(AVEngineYSYPipelineIOContext), "sample.h264", 10, 0)]
        [InlineData(nameof(AVEngineNV12PipelineIOContext), "sample.h264", 10, 200)]
        [InlineData(nameof(AVEngineYSPipelineIOContext), "sample.h264", 10, 200)]
        [InlineData(nameof(AVEngineYSYPipelineIOContext), "sample.h264", 10, 200)]
        [InlineData(nameof(AVEngineNV12PipelineIOContext), null, 0, 0)]
        [InlineData(nameof(AVEngineYSPipelineIOContext), null, 0, 0)]
        [InlineData(nameof(AVEngineYSYPipelineIOContext), null, 0, 0)]
        public async Task PipeBytesAreDemuxedUntilTheEnd(string ioContext, string sample, int frames, int writeDelay)
        {
            // No sample means an empty stream, which gives no packets and a negative code from
            // opening or reading.
            var bytes = sample == null ? Array.Empty<byte>() : File.ReadAllBytes(sample);
            var packets = new List<byte[]>();

            // The read runs off the test thread with a 10-second limit, so a read that never ends
            // fails the test with a timeout instead of hanging it.
            var (ret, pipe) = await Task.Run(() => ReadPackets(ioContext, bytes, packets, writeDelay)).WaitAsync(TimeSpan.FromSeconds(10));
            // Collecting twice around WaitForPendingFinalizers also frees objects that finalizers
            // released.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            Assert.Equal(frames, packets.Count);
            Assert.True(ret < 0);
            if (frames > 0)
            {
                Assert.Equal(ffmpeg.AVERROR_EOF, ret);
            }
            // The Pipe must have been collected, so nothing left behind by the disposed context
            // can still reach it.
            Assert.False(pipe.IsAlive);
        }
    }
}
