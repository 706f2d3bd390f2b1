/*
 * Decodes the two 64x48 samples through each decoder path and checks sizes and colours against the
 * known sample colour within small tolerances. The paths are ToYUV per packet, the YUV-to-BGR24
 * converter at a smaller size, and the channel decoder at a smaller and a larger size. Each path
 * is also given a case that must yield no picture: an unmatched codec, a null YUV buffer, and a
 * channel with no codec set.
 */
using FFmpeg.AutoGen;
using Microsoft.Extensions.DependencyInjection;
using System;
using Xunit;

namespace ZENNETRA.AVEngineFFmpeg.Tests
{
    public class DecoderTests
    {
        // sample.h264 and sample.h265: 64x48, 10 frames of the colour 0xC86432, which decodes to Y 123, U 91, V 175 and B 48, G 100, R 197.
        private const int Width = 64, Height = 48;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own provider and
        /// therefore its own singleton decoders.
        /// </summary>
        private readonly IServiceProvider provider = new ServiceCollection().AddAVEngineFFmpeg().BuildServiceProvider();

        private static void AssertSampleColour(byte[] bgr24, int size)
        {
            // Checks the first pixel and the last one, which starts at size - 3; each channel must
            // be within 4 of B 48, G 100 and R 197.
            foreach (var pixel in new[] { 0, size - 3 })
            {
                Assert.InRange(bgr24[pixel], 44, 52);
                Assert.InRange(bgr24[pixel + 1], 96, 104);
                Assert.InRange(bgr24[pixel + 2], 193, 201);
            }
        }

        [Theory]
        [InlineData("sample.h264", AVCodecID.AV_CODEC_ID_H264)]
        [InlineData("sample.h265", AVCodecID.AV_CODEC_ID_HEVC)]
        public void ToYUVDecodesEachFrameToPackedYUV420P(string sample, AVCodecID codecId)
        {
            var decoder = provider.GetRequiredService<AVEngineFrame2YUVFrameFactory>().Get($"yuv_{sample}");
            var pictures = 0;
            foreach (var packet in Demuxer.Packets(sample))
            {
                var yuv = decoder.ToYUV(codecId, packet, packet.Length);
                Assert.True(yuv.Successed);
                // For 64x48, packed YUV420P gives a Y row stride of 64 and 64*48*3/2 = 4608 bytes.
                Assert.Equal((Width, Height, Width, Width * Height * 3 / 2), (yuv.Width, yuv.Height, yuv.Linesize, yuv.YUVSize));
                // Byte 0 lies in the Y plane, byte 3072 starts the U plane and the last byte lies
                // in the V plane; each must be within 3 of 123, 91 and 175.
                Assert.InRange(yuv.YUV[0], 120, 126);
                Assert.InRange(yuv.YUV[Width * Height], 88, 94);
                Assert.InRange(yuv.YUV[yuv.YUVSize - 1], 172, 178);
                AVEngineFFmpegArrayPool.Return(yuv.YUV);
                pictures++;
            }
            // All 10 packets give a picture, so for this sample the decoder returns one picture
            // per packet with no delay.
            Assert.Equal(10, pictures);
        }

        [Fact]
        public void ToYUVWithAnotherCodecGivesNoPicture()
        {
            var decoder = provider.GetRequiredService<AVEngineFrame2YUVFrameFactory>().Get("yuv_none");
            var keyFrame = Demuxer.Packets("sample.h264")[0];
            Assert.False(decoder.ToYUV(AVCodecID.AV_CODEC_ID_NONE, keyFrame, keyFrame.Length).Successed);
        }

        [Fact]
        public void YUVFrame2RBG24FrameScalesAPictureToBGR24()
        {
            var keyFrame = Demuxer.Packets("sample.h264")[0];
            var yuv = provider.GetRequiredService<AVEngineFrame2YUVFrameFactory>().Get("yuv_rgb24").ToYUV(AVCodecID.AV_CODEC_ID_H264, keyFrame, keyFrame.Length);
            // Scales the 64x48 picture down to 32x24.
            var converter = provider.GetRequiredService<AVEngineYUVFrame2RBG24FrameFactory>().Get(32, 24);
            var rgb24 = new byte[converter.GetRGB24Size(32, 24)];

            converter.ToRGB24(yuv.Width, yuv.Height, yuv.Linesize, yuv.YUV, 32, 24, rgb24, out var result);
            Assert.True(result);
            Assert.Equal(32 * 24 * 3, rgb24.Length);
            AssertSampleColour(rgb24, rgb24.Length);

            // A null source must report failure through result rather than throw.
            converter.ToRGB24(yuv.Width, yuv.Height, yuv.Linesize, null, 32, 24, rgb24, out result);
            Assert.False(result);
        }

        [Fact]
        public void Frame2RGB24FrameDecodesTheChannelCodecAtTheAskedSize()
        {
            var factory = new AVEngineFrame2RGB24FrameFactory();
            factory.SetChannelCodecId("rgb24", 1, AVCodecID.AV_CODEC_ID_H264);
            // The first round downscales H.264 to 32x24; the second upscales H.265 to 80x60, after
            // the channel's codec is switched at the end of the first round.
            foreach (var (sample, dstWidth, dstHeight) in new[] { ("sample.h264", 32, 24), ("sample.h265", 80, 60) })
            {
                var decoder = factory.Get("rgb24", 1, dstWidth, dstHeight);
                var pictures = 0;
                foreach (var packet in Demuxer.Packets(sample))
                {
                    var rgb24 = decoder.ToRGB24(packet, packet.Length, dstWidth, dstHeight);
                    // Only packets that give a picture are checked, and each round passes when at
                    // least one does.
                    if (rgb24.Successed)
                    {
                        Assert.Equal(dstWidth * dstHeight * 3, rgb24.RGB24Size);
                        AssertSampleColour(rgb24.RGB24, rgb24.RGB24Size);
                        AVEngineFFmpegArrayPool.Return(rgb24.RGB24);
                        pictures++;
                    }
                }
                Assert.True(pictures > 0);
                factory.ChangeChannelCodecId("rgb24", 1, AVCodecID.AV_CODEC_ID_HEVC);
            }
        }

        [Fact]
        public void Frame2RGB24FrameOfAChannelWithoutCodecGivesNoPicture()
        {
            // No codec was set for this channel, so every packet must fail.
            var decoder = new AVEngineFrame2RGB24FrameFactory().Get("rgb24_unset", 1, 32, 24);
            foreach (var packet in Demuxer.Packets("sample.h264"))
            {
                Assert.False(decoder.ToRGB24(packet, packet.Length, 32, 24).Successed);
            }
        }
    }
}
