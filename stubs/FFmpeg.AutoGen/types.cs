// Stand-in for the FFmpeg.AutoGen package, bound to Debian 12's FFmpeg 5.1 (libavcodec.so.59 and its siblings).
// Only the types, values and fields that the project uses; each field at FFmpeg 5.1's byte offset (gcc offsetof, x86-64 and arm64 alike).
using System;
using System.Runtime.InteropServices;

namespace FFmpeg.AutoGen
{
    public enum AVCodecID
    {
        AV_CODEC_ID_NONE = 0,
        AV_CODEC_ID_H264 = 27,
        AV_CODEC_ID_HEVC = 173,
    }

    public enum AVPixelFormat
    {
        AV_PIX_FMT_YUV420P = 0,
        AV_PIX_FMT_BGR24 = 3,
    }

    /// <summary>
    /// AVCodec, AVInputFormat and SwsFilter have no fields here, unlike in FFmpeg.AutoGen, where
    /// they carry FFmpeg's fields.
    /// </summary>
    public struct AVCodec { }
    public struct AVDictionary { }
    public struct AVInputFormat { }
    public struct SwsContext { }
    public struct SwsFilter { }

    [StructLayout(LayoutKind.Explicit)]
    public struct AVCodecContext
    {
        [FieldOffset(636)] public int thread_count;
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct AVPacket
    {
        [FieldOffset(24)] public byte* data;
        [FieldOffset(32)] public int size;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct AVFrame
    {
        [FieldOffset(0)] public byte_ptrArray8 data;
        [FieldOffset(64)] public int_array8 linesize;
        [FieldOffset(104)] public int width;
        [FieldOffset(108)] public int height;
        [FieldOffset(116)] public int format;
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct AVFormatContext
    {
        [FieldOffset(32)] public AVIOContext* pb;
        [FieldOffset(48)] public AVStream** streams;
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct AVStream
    {
        [FieldOffset(208)] public AVCodecParameters* codecpar;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct AVCodecParameters
    {
        [FieldOffset(4)] public AVCodecID codec_id;
        [FieldOffset(56)] public int width;
        [FieldOffset(60)] public int height;
    }

    public struct AVIOContext { }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int avio_alloc_context_read_packet(void* opaque, byte* buf, int buf_size);

    public struct avio_alloc_context_read_packet_func
    {
        public IntPtr Pointer;

        public static implicit operator avio_alloc_context_read_packet_func(avio_alloc_context_read_packet func) =>
            new avio_alloc_context_read_packet_func { Pointer = Marshal.GetFunctionPointerForDelegate(func) };
    }

    /// <summary>
    /// No delegate converts to this struct or to the seek struct here, so only a Pointer set by
    /// hand can be passed; FFmpeg.AutoGen converts its matching delegate implicitly.
    /// </summary>
    public struct avio_alloc_context_write_packet_func
    {
        public IntPtr Pointer;
    }

    public struct avio_alloc_context_seek_func
    {
        public IntPtr Pointer;
    }

    public unsafe struct byte_ptrArray4
    {
        public byte* _0, _1, _2, _3;

        public static implicit operator byte*[](byte_ptrArray4 array) => new[] { array._0, array._1, array._2, array._3 };
    }

    public unsafe struct byte_ptrArray8
    {
        public byte* _0, _1, _2, _3, _4, _5, _6, _7;

        public static implicit operator byte*[](byte_ptrArray8 array) => new[] { array._0, array._1, array._2, array._3, array._4, array._5, array._6, array._7 };
    }

    public unsafe struct int_array4
    {
        public fixed int _[4];

        public int this[uint i] => _[i];

        public static implicit operator int[](int_array4 array) => new[] { array._[0], array._[1], array._[2], array._[3] };
    }

    public unsafe struct int_array8
    {
        public fixed int _[8];

        public static implicit operator int[](int_array8 array) => new[] { array._[0], array._[1], array._[2], array._[3], array._[4], array._[5], array._[6], array._[7] };
    }
}
