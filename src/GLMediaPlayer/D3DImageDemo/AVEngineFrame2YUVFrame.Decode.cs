/*
 * Decodes one H.264 or H.265 packet and converts the picture to tightly packed YUV420P at its own
 * size, in memory rented from AVEngineFFmpegArrayPool. ToYUV picks the decoder context from the
 * codec it is given, feeds the packet through ReceiveFrame, and converts with an SwsContext kept
 * across calls. ReceiveFrame and ReleaseDecoders are static, so AVEngineFrame2RGB24Frame uses them
 * too on its own contexts. ReleaseDecoders frees an instance's native handles and nulls its fields
 * through ref, so a second release finds nothing to free.
 */
using FFmpeg.AutoGen;
using System;
using System.Runtime.InteropServices;

namespace ZENNETRA.AVEngineFFmpeg
{
    public sealed unsafe partial class AVEngineFrame2YUVFrame
    {
        /// <summary>
        /// 解码一帧H264/H265数据, 画面转换为紧凑的YUV420P, 存入从AVEngineFFmpegArrayPool租用的内存, 由调用方归还
        /// </summary>
        public AVEngineYUVFrame ToYUV(AVCodecID codecId, byte[] frame, int frameSize)
        {
            var aVEngineYUVFrame = new AVEngineYUVFrame();
            // The codec is stored on the instance; AV_CODEC_ID_NONE or any other value matches
            // neither context.
            selectAVCodecID = codecId;
            var codecContext = selectAVCodecID == AVCodecID.AV_CODEC_ID_H264 ? h264_AVCodecContext : selectAVCodecID == AVCodecID.AV_CODEC_ID_HEVC ? h265_AVCodecContext : null;
            // A null context, whether from an unmatched codec or after release, gives an empty
            // result with Successed false.
            if ((IntPtr)codecContext == IntPtr.Zero)
            {
                return aVEngineYUVFrame;
            }

            AVFrame* avFrame = null;
            try
            {
                avFrame = ReceiveFrame(codecContext, frame, frameSize);
                // Null when the decoder needs more data or fails, so the result stays empty.
                if ((IntPtr)avFrame == IntPtr.Zero)
                {
                    return aVEngineYUVFrame;
                }

                var dstPixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P;
                aVEngineYUVFrame.Width = avFrame->width;
                aVEngineYUVFrame.Height = avFrame->height;
                // With align 1 the planes are packed: 64x48 needs 3072 bytes of Y plus two 32x24
                // chroma planes of 768 bytes each, 4608 in all, which is width*height*3/2.
                aVEngineYUVFrame.YUVSize = ffmpeg.av_image_get_buffer_size(dstPixelFormat, avFrame->width, avFrame->height, 1);
                aVEngineYUVFrame.YUV = AVEngineFFmpegArrayPool.Rent(aVEngineYUVFrame.YUVSize);

                byte_ptrArray4 dstData = new byte_ptrArray4();
                int_array4 dstLinesize = new int_array4();
                // Pinning keeps the rented array in place while sws_scale writes into it through
                // dstData.
                fixed (byte* p = aVEngineYUVFrame.YUV)
                {
                    ffmpeg.av_image_fill_arrays(ref dstData, ref dstLinesize, p, dstPixelFormat, avFrame->width, avFrame->height, 1);
                    // Source and destination sizes match, so this only changes the pixel format;
                    // sws_getCachedContext reuses the context while its arguments are unchanged
                    // and replaces it otherwise.
                    swsContext = ffmpeg.sws_getCachedContext(swsContext, avFrame->width, avFrame->height, (AVPixelFormat)avFrame->format, avFrame->width, avFrame->height, dstPixelFormat, ffmpeg.SWS_BICUBIC, null, null, null);
                    aVEngineYUVFrame.Successed = ffmpeg.sws_scale(swsContext, avFrame->data, avFrame->linesize, 0, avFrame->height, dstData, dstLinesize) >= 0;
                }
                // The Y row stride, set by av_image_fill_arrays; with align 1 it equals the width.
                aVEngineYUVFrame.Linesize = dstLinesize[0];
            }
            catch (Exception)
            {
                aVEngineYUVFrame.Successed = false;
            }
            finally
            {
                // Frees the frame on every path, including the early return, and av_frame_free on
                // a null frame does nothing.
                ffmpeg.av_frame_free(&avFrame);
            }

            return aVEngineYUVFrame;
        }

        /// <summary>
        /// 把一帧数据作为一个packet送入解码器, 取出一张画面; 解码器还要更多数据时返回null, 画面由调用方av_frame_free释放
        /// </summary>
        internal static AVFrame* ReceiveFrame(AVCodecContext* codecContext, byte[] frame, int frameSize)
        {
            AVPacket* packet = ffmpeg.av_packet_alloc();
            AVFrame* avFrame = ffmpeg.av_frame_alloc();
            try
            {
                // The packet points straight into the pinned managed array and holds no buffer
                // reference, so avcodec_send_packet copies the data, and av_packet_free later
                // frees only the packet struct, not the managed memory.
                fixed (byte* p = frame)
                {
                    packet->data = p;
                    packet->size = frameSize;
                    // There is one send and one receive per call: if a packet leaves more than one
                    // picture ready, only the first is taken, and a receive that asks for more
                    // input ends with null.
                    if (ffmpeg.avcodec_send_packet(codecContext, packet) >= 0 && ffmpeg.avcodec_receive_frame(codecContext, avFrame) >= 0)
                    {
                        return avFrame;
                    }
                }

                ffmpeg.av_frame_free(&avFrame);
                return null;
            }
            finally
            {
                ffmpeg.av_packet_free(&packet);
            }
        }

        /// <summary>
        /// Returns without freeing once disposed is set; otherwise ReleaseDecoders frees and nulls
        /// this instance's handles.
        /// </summary>
        private int Release()
        {
            if (disposed)
                return 0;

            ReleaseDecoders(ref h264_AVCodecContext, ref h265_AVCodecContext, ref swsContext, ref in_MemoryStreamInstanceIntPtr);
            return 0;
        }

        /// <summary>
        /// 释放两个解码器上下文, SwsContext和in_MemoryStream的GCHandle, 并把它们置空
        /// </summary>
        internal static void ReleaseDecoders(ref AVCodecContext* h264_AVCodecContext, ref AVCodecContext* h265_AVCodecContext, ref SwsContext* swsContext, ref IntPtr in_MemoryStreamInstanceIntPtr)
        {
            try
            {
                // avcodec_free_context takes a pointer to a pointer, which a ref parameter cannot
                // give without pinning, so copies in locals are freed and the ref fields are
                // nulled in finally.
                var h264Context = h264_AVCodecContext;
                ffmpeg.avcodec_free_context(&h264Context);
                var h265Context = h265_AVCodecContext;
                ffmpeg.avcodec_free_context(&h265Context);

                if ((IntPtr)swsContext != IntPtr.Zero)
                {
                    ffmpeg.sws_freeContext(swsContext);
                }

                if (in_MemoryStreamInstanceIntPtr != IntPtr.Zero)
                {
                    GCHandle.FromIntPtr(in_MemoryStreamInstanceIntPtr).Free();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Nulling in finally happens even if a free throws, so later calls see null
                // contexts and ToYUV returns unsuccessful results instead of touching freed
                // memory.
                h264_AVCodecContext = null;
                h265_AVCodecContext = null;
                swsContext = null;
                in_MemoryStreamInstanceIntPtr = IntPtr.Zero;
            }
        }
    }
}
