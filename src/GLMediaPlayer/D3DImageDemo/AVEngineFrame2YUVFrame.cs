/*
 * Sets up H.264 and HEVC decoders with default threading and wraps a MemoryStream in a GCHandle
 * whose IntPtr is kept in in_MemoryStreamInstanceIntPtr for use as the opaque argument of
 * read_packet. The static constructor converts that callback to a function pointer once per type,
 * and every instance shares it. Dispose and the finalizer both call Release once through
 * Dispose(bool).
 */
using FFmpeg.AutoGen;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ZENNETRA.AVEngineFFmpeg
{
    public sealed unsafe partial class AVEngineFrame2YUVFrame : IDisposable
    {
        bool disposed;
        private AVEngineIOContext aVEngineIOContext;
        private AVCodec* h264_AVCodec = null;//指向AVCodec指定编码器 
        private AVCodec* h265_AVCodec = null;//指向AVCodec指定编码器 
        private AVCodecContext* h264_AVCodecContext = null;//指向AVCodecContext视频解码器上下文 
        private AVCodecContext* h265_AVCodecContext = null;//指向AVCodecContext视频解码器上下文 
        private AVCodecID selectAVCodecID = AVCodecID.AV_CODEC_ID_NONE;
        private SwsContext* swsContext;
        /// <summary>
        /// 40 KiB: 1024*40 = 40960 bytes.
        /// </summary>
        private int proccess_in_size = 1024 * 40;
        /// <summary>
        /// These static fields keep the delegate and its function-pointer wrapper alive for the
        /// whole process, so FFmpeg can call the callback for any instance.
        /// </summary>
        private static avio_alloc_context_read_packet avio_alloc_context_read_packet_delegate;
        private static avio_alloc_context_read_packet_func avio_alloc_context_read_packet_func;
        private MemoryStream in_MemoryStream;
        private IntPtr in_MemoryStreamInstanceIntPtr;
        static AVEngineFrame2YUVFrame()
        {
            avio_alloc_context_read_packet_delegate = read_packet;
            avio_alloc_context_read_packet_func = new avio_alloc_context_read_packet_func();
            // Marshal.GetFunctionPointerForDelegate gives a native entry point that is valid only
            // while the delegate stays reachable, which the static field above provides.
            avio_alloc_context_read_packet_func.Pointer = Marshal.GetFunctionPointerForDelegate(avio_alloc_context_read_packet_delegate);
            GC.KeepAlive(avio_alloc_context_read_packet_delegate);
        }
        public AVEngineFrame2YUVFrame()
        {
            aVEngineIOContext = new AVEngineIOContext();

            //在程序中实例化数据监听器, 监听视频包， 放入到内存流, 在其他位置去拿数据监听数据进行解码播放
            h264_AVCodec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
            h264_AVCodecContext = ffmpeg.avcodec_alloc_context3(h264_AVCodec);
            //解码器处理的原始数据,包括线程数,图像宽高,颜色格式等 

            h265_AVCodec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_HEVC);
            h265_AVCodecContext = ffmpeg.avcodec_alloc_context3(h265_AVCodec);

            // Both decoders are opened with no options, and the two results are checked only in
            // combination below.
            int h264_oepnResult = ffmpeg.avcodec_open2(h264_AVCodecContext, h264_AVCodec, null);
            int h265_oepnResult = ffmpeg.avcodec_open2(h265_AVCodecContext, h265_AVCodec, null);
            // Release is called only if neither decoder opened; the constructor then carries on
            // and still creates the stream.
            if (h264_oepnResult < 0 && h265_oepnResult < 0)
            {
                Release();
                //打开解码器失败 
            }

            in_MemoryStream = new MemoryStream();
            // A Normal handle keeps the stream alive without pinning it; read_packet casts its
            // IntPtr form back from opaque.
            var handle_in_opaque = GCHandle.Alloc(in_MemoryStream, GCHandleType.Normal);
            in_MemoryStreamInstanceIntPtr = GCHandle.ToIntPtr(handle_in_opaque);
        }

        /// <summary>
        /// 读取in_memorystream数据后填充到buf, 拷贝到ffmpeg封送使用的内存块
        /// </summary>
        /// <param name="opaque"></param>
        /// <param name="buf">ffmpeg封送使用的内存块</param>
        /// <param name="buf_size"></param>
        /// <returns></returns>
        private static int read_packet(void* opaque, byte* buf, int buf_size)
        {
            try
            {
                GCHandle gcHandle = GCHandle.FromIntPtr((IntPtr)opaque);

                if (gcHandle.Target is MemoryStream memoryStream)
                {
                    // Nothing is copied unless the stream is longer than buf_size; otherwise 0
                    // bytes are reported.
                    if (memoryStream.Length > buf_size)
                    {
                        // Each copy starts at offset 0, so repeated calls return the same leading
                        // bytes: with 50000 bytes and buf_size 32768, every call gives bytes 0
                        // through 32767.
                        memoryStream.Position = 0;

                        var span = new Span<byte>(buf, buf_size);
                        return memoryStream.Read(span);
                    }

                    return 0;
                }
                else
                {
                    // Any target other than a MemoryStream, and any exception, is reported as end
                    // of stream.
                    return ffmpeg.AVERROR_EOF;
                }
            }
            catch (Exception)
            {
                return ffmpeg.AVERROR_EOF;
            }
        }

        private void Dispose(bool disposing)
        {
            if (disposed)
                return;

            Release();
            disposed = true;
        }

        /// <summary>
        /// The finalizer takes the same Release path as Dispose.
        /// </summary>
        ~AVEngineFrame2YUVFrame()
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
