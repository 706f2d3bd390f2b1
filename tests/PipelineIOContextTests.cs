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
        private static unsafe int ReadPackets(string ioContext, byte[] bytes, List<byte[]> packets)
        {
            switch (ioContext)
            {
                case nameof(AVEngineNV12PipelineIOContext):
                    var nv12 = new AVEngineNV12PipelineIOContext();
                    return Demuxer.ReadPackets(nv12.Pipe, nv12.CreateAVIOContext(), bytes, packets);
                case nameof(AVEngineYSPipelineIOContext):
                    var ys = new AVEngineYSPipelineIOContext();
                    return Demuxer.ReadPackets(ys.Pipe, ys.CreateAVIOContext(), bytes, packets);
                default:
                    var ysy = new AVEngineYSYPipelineIOContext();
                    return Demuxer.ReadPackets(ysy.Pipe, ysy.CreateAVIOContext(), bytes, packets);
            }
        }

        [Theory]
        [InlineData(nameof(AVEngineNV12PipelineIOContext), "sample.h264", 10)]
        [InlineData(nameof(AVEngineYSPipelineIOContext), "sample.h264", 10)]
        [InlineData(nameof(AVEngineYSYPipelineIOContext), "sample.h264", 10)]
        [InlineData(nameof(AVEngineNV12PipelineIOContext), null, 0)]
        [InlineData(nameof(AVEngineYSPipelineIOContext), null, 0)]
        [InlineData(nameof(AVEngineYSYPipelineIOContext), null, 0)]
        public async Task PipeBytesAreDemuxedUntilTheEnd(string ioContext, string sample, int frames)
        {
            var bytes = sample == null ? Array.Empty<byte>() : File.ReadAllBytes(sample);
            var packets = new List<byte[]>();

            var ret = await Task.Run(() => ReadPackets(ioContext, bytes, packets)).WaitAsync(TimeSpan.FromSeconds(10));

            Assert.Equal(frames, packets.Count);
            Assert.True(ret < 0);
            if (frames > 0)
            {
                Assert.Equal(ffmpeg.AVERROR_EOF, ret);
            }
        }
    }
}
