/*
 * Checks that AddAVEngineFFmpeg registers the two frame-conversion factories and FFmpegMp4Record
 * as singletons. It also checks that the YUV factory hands back one decoder per key, and that this
 * decoder decodes the sample's first packet until it is disposed, after which the same packet
 * gives no picture.
 */
using FFmpeg.AutoGen;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace ZENNETRA.AVEngineFFmpeg.Tests
{
    public class AVEngineFFmpegExtensionsTests
    {
        [Fact]
        public void AddAVEngineFFmpegRegistersSingletonsWhoseDecoderOpensAndDisposes()
        {
            var provider = new ServiceCollection().AddAVEngineFFmpeg().BuildServiceProvider();
            var yuvFactory = provider.GetRequiredService<AVEngineFrame2YUVFrameFactory>();
            Assert.Same(yuvFactory, provider.GetRequiredService<AVEngineFrame2YUVFrameFactory>());
            Assert.Same(provider.GetRequiredService<AVEngineYUVFrame2RBG24FrameFactory>(), provider.GetRequiredService<AVEngineYUVFrame2RBG24FrameFactory>());
            Assert.Same(provider.GetRequiredService<FFmpegMp4Record>(), provider.GetRequiredService<FFmpegMp4Record>());

            var decoder = yuvFactory.Get("registration");
            Assert.Same(decoder, yuvFactory.Get("registration"));
            // The first packet is a key frame, so a fresh decoder can decode it on its own.
            var keyFrame = Demuxer.Packets("sample.h264")[0];
            Assert.True(decoder.ToYUV(AVCodecID.AV_CODEC_ID_H264, keyFrame, keyFrame.Length).Successed);

            decoder.Dispose();
            Assert.False(decoder.ToYUV(AVCodecID.AV_CODEC_ID_H264, keyFrame, keyFrame.Length).Successed);
        }
    }
}
