/*
 * Converts packed YUV420P pictures into caller-supplied BGR24 buffers with libswscale, scaling
 * bicubically to the requested size. Each instance keeps one scaling context and reuses it through
 * sws_getCachedContext, so calls on the same instance share state and should not overlap. Dispose
 * or the finalizer frees that context once.
 */
using FFmpeg.AutoGen;
using System;

namespace ZENNETRA.AVEngineFFmpeg
{
    public sealed unsafe class AVEngineYUVFrame2RBG24Frame : IDisposable
    {
        bool disposed;
        private SwsContext* swsContext;
        private AVPixelFormat dstPixelFormat;
        private AVPixelFormat srcPixelFormat;
        public AVEngineYUVFrame2RBG24Frame()
        {
            dstPixelFormat = AVPixelFormat.AV_PIX_FMT_BGR24;
            srcPixelFormat = AVPixelFormat.AV_PIX_FMT_YUV420P;
        }

        /// <summary>
        /// Alignment 1 means no row padding: 640x480 needs 640*480*3 = 921600 bytes, which is the
        /// minimum size for dstRGB24.
        /// </summary>
        public int GetRGB24Size(int dstWidth, int dstHeight)
        {
            return ffmpeg.av_image_get_buffer_size(dstPixelFormat, dstWidth, dstHeight, 1);
        }

        public void ToRGB24(int srcWidth, int srcHeight, int srcLinesize, byte[] yuv, int dstWidth, int dstHeight, byte[] dstRGB24, out bool result)
        {
            if (disposed)
            {
                result = false;
                return;
            }

            if (yuv == null)
            {
                result = false;
                return;
            }

            byte_ptrArray4 srcData = new byte_ptrArray4();
            int_array4 srcLinesize1 = new int_array4();

            byte_ptrArray4 dstData = new byte_ptrArray4();
            int_array4 dstLinesize1 = new int_array4();
            try
            {
                // Pinning keeps both arrays at fixed addresses while swscale works. With alignment
                // 1 the source planes are contiguous, so for 640x480 Y fills 307200 bytes, U
                // starts at 307200 and V at 384000, each 76800 bytes.
                fixed (byte* p1 = yuv)
                {
                    fixed (byte* p2 = dstRGB24)
                    {
                        //依照原始视频的长宽为画布提取出源YUV420P数据
                        ffmpeg.av_image_fill_arrays(ref srcData, ref srcLinesize1, p1, srcPixelFormat, srcWidth, srcHeight, 1);
                        //声明目标填充源", 我们写入数据的时候就可以自动把FLAT格式的数据填充到我们写入的地方了
                        ffmpeg.av_image_fill_arrays(ref dstData, ref dstLinesize1, p2, dstPixelFormat, dstWidth, dstHeight, 1);

                        // sws_getCachedContext returns the current context while sizes and formats
                        // still match, and otherwise frees it and builds a new one.
                        swsContext = ffmpeg.sws_getCachedContext(swsContext, srcWidth, srcHeight, srcPixelFormat, dstWidth, dstHeight, dstPixelFormat, ffmpeg.SWS_BICUBIC, null, null, null);

                        var re = ffmpeg.sws_scale(swsContext, srcData, srcLinesize1, 0, srcHeight, dstData, dstLinesize1);
                        // Any non-negative sws_scale result counts as success; a negative result
                        // means scaling failed.
                        if (re >= 0)
                        {
                            result = true;
                        }
                        else
                        {
                            result = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Exceptions from pinning or from FFmpeg report failure instead of propagating.
                result = false;
            }
        }

        /// <summary>
        /// Frees the scaling context at most once; after disposal it returns without touching
        /// native memory.
        /// </summary>
        private int Release()
        {
            if (disposed)
                return 0;

            try
            {
                if ((IntPtr)swsContext != IntPtr.Zero)
                {
                    ffmpeg.sws_freeContext(swsContext);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                swsContext = null;
            }

            return 0;
        }

        private void Dispose(bool disposing)
        {
            if (disposed)
                return;

            Release();
            disposed = true;
        }
        ~AVEngineYUVFrame2RBG24Frame()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
