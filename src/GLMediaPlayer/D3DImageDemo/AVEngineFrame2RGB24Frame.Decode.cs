/*
 * Decodes one H.264 or H.265 packet with the context that matches the instance's selected codec,
 * and scales its picture to the asked size as BGR24. The decode step is
 * AVEngineFrame2YUVFrame.ReceiveFrame and teardown is AVEngineFrame2YUVFrame.ReleaseDecoders, each
 * run on this instance's own contexts and SwsContext.
 */
using FFmpeg.AutoGen;
using System;

namespace ZENNETRA.AVEngineFFmpeg
{
    public sealed unsafe partial class AVEngineFrame2RGB24Frame
    {
        /// <summary>
        /// 按SelectAVCodecID解码一帧H264/H265数据, 画面缩放为dstWidth x dstHeight的BGR24, 存入从AVEngineFFmpegArrayPool租用的内存, 由调用方归还
        /// </summary>
        public AVEngineRGB24Frame ToRGB24(byte[] frame, int frameSize, int dstWidth, int dstHeight)
        {
            var aVEngineRGB24Frame = new AVEngineRGB24Frame { DstWidth = dstWidth, DstHeight = dstHeight };
            // selectAVCodecID is read but not set here; when it matches neither codec or its
            // context is null, the result carries only the asked size, with Successed false.
            var codecContext = selectAVCodecID == AVCodecID.AV_CODEC_ID_H264 ? h264_AVCodecContext : selectAVCodecID == AVCodecID.AV_CODEC_ID_HEVC ? h265_AVCodecContext : null;
            if ((IntPtr)codecContext == IntPtr.Zero)
            {
                return aVEngineRGB24Frame;
            }

            AVFrame* avFrame = null;
            try
            {
                // Null when the decoder needs more data, in which case RGB24 stays null and
                // RGB24Size stays 0.
                avFrame = AVEngineFrame2YUVFrame.ReceiveFrame(codecContext, frame, frameSize);
                if ((IntPtr)avFrame == IntPtr.Zero)
                {
                    return aVEngineRGB24Frame;
                }

                var dstPixelFormat = AVPixelFormat.AV_PIX_FMT_BGR24;
                // Align 1 gives tight rows, so 32x24 needs 32*24*3 = 2304 bytes.
                aVEngineRGB24Frame.RGB24Size = ffmpeg.av_image_get_buffer_size(dstPixelFormat, dstWidth, dstHeight, 1);
                aVEngineRGB24Frame.RGB24 = AVEngineFFmpegArrayPool.Rent(aVEngineRGB24Frame.RGB24Size);

                byte_ptrArray4 dstData = new byte_ptrArray4();
                int_array4 dstLinesize = new int_array4();
                fixed (byte* p = aVEngineRGB24Frame.RGB24)
                {
                    ffmpeg.av_image_fill_arrays(ref dstData, ref dstLinesize, p, dstPixelFormat, dstWidth, dstHeight, 1);
                    // The source size and format come from the decoded picture, so each call can
                    // scale to a different size; the cached context is replaced only when these
                    // arguments change.
                    swsContext = ffmpeg.sws_getCachedContext(swsContext, avFrame->width, avFrame->height, (AVPixelFormat)avFrame->format, dstWidth, dstHeight, dstPixelFormat, ffmpeg.SWS_BICUBIC, null, null, null);
                    aVEngineRGB24Frame.Successed = ffmpeg.sws_scale(swsContext, avFrame->data, avFrame->linesize, 0, avFrame->height, dstData, dstLinesize) >= 0;
                }
            }
            catch (Exception)
            {
                aVEngineRGB24Frame.Successed = false;
            }
            finally
            {
                // Runs on every path once the try has begun, and av_frame_free on a null frame
                // does nothing.
                ffmpeg.av_frame_free(&avFrame);
            }

            return aVEngineRGB24Frame;
        }

        /// <summary>
        /// Does nothing once disposed is set; otherwise it frees and nulls this instance's two
        /// decoders, its SwsContext and its handle.
        /// </summary>
        private int Release()
        {
            if (disposed)
                return 0;

            AVEngineFrame2YUVFrame.ReleaseDecoders(ref h264_AVCodecContext, ref h265_AVCodecContext, ref swsContext, ref in_MemoryStreamInstanceIntPtr);
            return 0;
        }
    }
}
