// Stand-in for the FFmpeg.AutoGen package, bound to Debian 12's FFmpeg 5.1 (libavcodec.so.59 and its siblings).
// Only the functions and constants that the project calls, each a DllImport of the library that holds it.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace FFmpeg.AutoGen
{
    public static unsafe class ffmpeg
    {
        private const string avcodec = "libavcodec.so.59";
        private const string avformat = "libavformat.so.59";
        private const string avdevice = "libavdevice.so.59";
        private const string swscale = "libswscale.so.6";
        private const string avutil = "libavutil.so.57";

        public const int AV_LOG_QUIET = -8;
        public const int AVERROR_EOF = -('E' | 'O' << 8 | 'F' << 16 | ' ' << 24);
        public const int SWS_BICUBIC = 4;

        /// <summary>Folder the libraries load from; when it names no folder, they load by soname from the system.</summary>
        public static string RootPath { get; set; }

        static ffmpeg()
        {
            NativeLibrary.SetDllImportResolver(typeof(ffmpeg).Assembly, (libraryName, assembly, searchPath) =>
                Directory.Exists(RootPath) ? NativeLibrary.Load(Path.Combine(RootPath, libraryName)) : IntPtr.Zero);
        }

        [DllImport(avformat)] public static extern int avformat_network_init();
        [DllImport(avdevice)] public static extern void avdevice_register_all();
        [DllImport(avutil)] public static extern void av_log_set_level(int level);
        [DllImport(avutil)] public static extern int av_strerror(int errnum, byte* errbuf, ulong errbuf_size);
        [DllImport(avutil)] public static extern void* av_malloc(ulong size);

        [DllImport(avcodec)] public static extern AVCodec* avcodec_find_decoder(AVCodecID id);
        [DllImport(avcodec)] public static extern AVCodecContext* avcodec_alloc_context3(AVCodec* codec);
        [DllImport(avcodec)] public static extern int avcodec_open2(AVCodecContext* avctx, AVCodec* codec, AVDictionary** options);
        [DllImport(avcodec)] public static extern void avcodec_free_context(AVCodecContext** avctx);
        [DllImport(avcodec)] public static extern int avcodec_send_packet(AVCodecContext* avctx, AVPacket* avpkt);
        [DllImport(avcodec)] public static extern int avcodec_receive_frame(AVCodecContext* avctx, AVFrame* frame);
        [DllImport(avcodec)] public static extern AVPacket* av_packet_alloc();
        [DllImport(avcodec)] public static extern void av_packet_unref(AVPacket* pkt);
        [DllImport(avcodec)] public static extern void av_packet_free(AVPacket** pkt);
        [DllImport(avutil)] public static extern AVFrame* av_frame_alloc();
        [DllImport(avutil)] public static extern void av_frame_free(AVFrame** frame);

        [DllImport(avformat)] public static extern AVIOContext* avio_alloc_context(byte* buffer, int buffer_size, int write_flag, void* opaque, avio_alloc_context_read_packet_func read_packet, avio_alloc_context_write_packet_func write_packet, avio_alloc_context_seek_func seek);
        [DllImport(avformat)] public static extern AVFormatContext* avformat_alloc_context();
        [DllImport(avformat)] public static extern int avformat_open_input(AVFormatContext** ps, [MarshalAs(UnmanagedType.LPUTF8Str)] string url, AVInputFormat* fmt, AVDictionary** options);
        [DllImport(avformat)] public static extern int avformat_find_stream_info(AVFormatContext* ic, AVDictionary** options);
        [DllImport(avformat)] public static extern int av_read_frame(AVFormatContext* s, AVPacket* pkt);
        [DllImport(avformat)] public static extern void avformat_close_input(AVFormatContext** s);

        [DllImport(avutil)] public static extern int av_image_get_buffer_size(AVPixelFormat pix_fmt, int width, int height, int align);
        [DllImport(avutil)] public static extern int av_image_fill_arrays(ref byte_ptrArray4 dst_data, ref int_array4 dst_linesize, byte* src, AVPixelFormat pix_fmt, int width, int height, int align);
        [DllImport(swscale)] public static extern SwsContext* sws_getCachedContext(SwsContext* context, int srcW, int srcH, AVPixelFormat srcFormat, int dstW, int dstH, AVPixelFormat dstFormat, int flags, SwsFilter* srcFilter, SwsFilter* dstFilter, double* param);
        [DllImport(swscale)] public static extern int sws_scale(SwsContext* c, byte*[] srcSlice, int[] srcStride, int srcSliceY, int srcSliceH, byte*[] dst, int[] dstStride);
        [DllImport(swscale)] public static extern void sws_freeContext(SwsContext* swsContext);
    }
}
