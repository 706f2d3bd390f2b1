// Decodes a raw H.264/H.265 file through the library as an application would, and writes its last picture as a .bmp file.
// dotnet run --project example -- <raw .h264 or .h265 file> <output .bmp>
using D3DImageDemo;
using FFmpeg.AutoGen;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using ZENNETRA.AVEngineFFmpeg;

unsafe
{
    // The provider hands out the YUV and YUV-to-RGB24 factories as singletons, and asking the YUV
    // factory again with the same key gives the same decoder.
    var provider = new ServiceCollection().AddAVEngineFFmpeg().BuildServiceProvider();
    var frame2YUVFrame = provider.GetRequiredService<AVEngineFrame2YUVFrameFactory>().Get("example");
    var yuvFrame2RBG24FrameFactory = provider.GetRequiredService<AVEngineYUVFrame2RBG24FrameFactory>();
    // This factory is made directly, not taken from the provider, and its decoders are keyed by
    // channel name and number.
    var frame2RGB24FrameFactory = new AVEngineFrame2RGB24FrameFactory();

    // The whole file goes into the Pipe at once; its flush is not awaited, since it waits until FFmpeg has read past 64 KiB.
    using var ioContext = new AVEngineYSPipelineIOContext();
    ioContext.Pipe.Writer.Write(File.ReadAllBytes(args[0]));
    _ = ioContext.Pipe.Writer.FlushAsync();
    // Completing the writer lets FFmpeg's reads end once all written bytes are used, so
    // av_read_frame can finish with end-of-file.
    ioContext.Pipe.Writer.Complete();

    var formatContext = ffmpeg.avformat_alloc_context();
    // The custom pb must be in place before avformat_open_input, which is given no URL and no
    // format and so probes the container from the first bytes read through it.
    formatContext->pb = ioContext.CreateAVIOContext();
    var ret = ffmpeg.avformat_open_input(&formatContext, null, null, null);
    // The assignment inside the condition keeps ret as the code of whichever call failed, so
    // av_strerror below describes that one.
    if (ret < 0 || (ret = ffmpeg.avformat_find_stream_info(formatContext, null)) < 0)
    {
        var message = stackalloc byte[256];
        ffmpeg.av_strerror(ret, message, 256);
        Console.Error.WriteLine($"{args[0]} can't be opened as a stream: {Marshal.PtrToStringUTF8((IntPtr)message)}");
        return 1;
    }

    // Only the first stream is used, which is the only one in a raw H.264 or H.265 file; its codec
    // and size set up the channel decoder.
    var codecpar = formatContext->streams[0]->codecpar;
    // The channel's codec must be set before its decoder is used, or that decoder gives no
    // picture; asking for the stream's own size means no scaling.
    frame2RGB24FrameFactory.SetChannelCodecId("example", 1, codecpar->codec_id);
    var frame2RGB24Frame = frame2RGB24FrameFactory.Get("example", 1, codecpar->width, codecpar->height);

    byte[] bmp = null;
    int bmpWidth = 0, bmpHeight = 0;
    var packet = ffmpeg.av_packet_alloc();
    // Loops until av_read_frame returns a negative code, at end-of-file or on an error; number
    // only labels the printed lines.
    for (var number = 1; ffmpeg.av_read_frame(formatContext, packet) >= 0; number++)
    {
        // Size, not the rented array's length, is the byte count passed to both decoders.
        using var videoInfo = new AVEngineYSPipelineIOContext.YSVideoInfo { CodecId = codecpar->codec_id, Size = packet->size, Data = AVEngineFFmpegArrayPool.Rent(packet->size) };
        new ReadOnlySpan<byte>(packet->data, packet->size).CopyTo(videoInfo.Data);
        // av_packet_unref releases the packet's bytes so the next read can refill it, which is why
        // they are copied into the rented array first.
        ffmpeg.av_packet_unref(packet);

        // Each packet feeds the YUV decoder; Successed is false when the decoder needs more data
        // before it gives a picture.
        var yuv = frame2YUVFrame.ToYUV(videoInfo.CodecId, videoInfo.Data, videoInfo.Size);
        var converted = false;
        if (yuv.Successed)
        {
            // The picture is converted at its own size, so no scaling happens.
            var yuvFrame2RBG24Frame = yuvFrame2RBG24FrameFactory.Get(yuv.Width, yuv.Height);
            var rgb24 = AVEngineFFmpegArrayPool.Rent(yuvFrame2RBG24Frame.GetRGB24Size(yuv.Width, yuv.Height));
            yuvFrame2RBG24Frame.ToRGB24(yuv.Width, yuv.Height, yuv.Linesize, yuv.YUV, yuv.Width, yuv.Height, rgb24, out converted);
            AVEngineFFmpegArrayPool.Return(yuv.YUV);
            // Only the newest picture is kept: the previous buffer goes back to the pool, so after
            // the loop bmp holds the last picture decoded.
            if (bmp != null)
            {
                AVEngineFFmpegArrayPool.Return(bmp);
            }
            (bmp, bmpWidth, bmpHeight) = (rgb24, yuv.Width, yuv.Height);
        }

        // The same packet also goes to the separate channel decoder, so both decoders see every
        // packet in order; its picture is only logged and returned.
        var frame = frame2RGB24Frame.ToRGB24(videoInfo.Data, videoInfo.Size, codecpar->width, codecpar->height);
        if (frame.Successed)
        {
            AVEngineFFmpegArrayPool.Return(frame.RGB24);
        }

        Console.WriteLine($"packet {number}: {videoInfo.CodecId} {videoInfo.Size} bytes; YUV {yuv.Width}x{yuv.Height} {yuv.YUVSize} bytes {yuv.Successed}; RGB24 from YUV {converted}; RGB24 {frame.DstWidth}x{frame.DstHeight} {frame.RGB24Size} bytes {frame.Successed}");
    }
    ffmpeg.av_packet_free(&packet);
    ffmpeg.avformat_close_input(&formatContext);

    if (bmp == null)
    {
        Console.Error.WriteLine("no picture decoded");
        return 1;
    }

    // BMP: BGR24 rows, bottom-up, each padded to 4 bytes.
    var stride = (bmpWidth * 3 + 3) & ~3;
    using var writer = new BinaryWriter(File.Create(args[1]));
    writer.Write("BM"u8);
    // File size is the 54-byte header (14-byte file header plus 40-byte info header) plus the
    // padded rows; for example 64x48 gives 54 + 192*48 = 9270.
    writer.Write(54 + stride * bmpHeight);
    // The two reserved 16-bit fields, written together as one zero int.
    writer.Write(0);
    // Offset of the pixel data, which starts right after the header.
    writer.Write(54);
    // Size of the BITMAPINFOHEADER.
    writer.Write(40);
    writer.Write(bmpWidth);
    // A positive height means the rows are stored bottom-up.
    writer.Write(bmpHeight);
    writer.Write((short)1);
    writer.Write((short)24);
    // Compression 0, which means uncompressed BI_RGB.
    writer.Write(0);
    writer.Write(stride * bmpHeight);
    // Horizontal and vertical resolution, palette size and important-colour count, all written as
    // zero.
    writer.Write(new byte[16]);
    // Rows go from last to first; the buffer holds tight rows of width*3 bytes in BGR order, the
    // byte order a 24-bit BMP uses. For example, width 33 gives 99-byte rows, which are padded to
    // a stride of 100.
    for (var y = bmpHeight - 1; y >= 0; y--)
    {
        writer.Write(bmp, y * bmpWidth * 3, bmpWidth * 3);
        // Pads each row with stride - width*3 zero bytes, which is between 0 and 3.
        writer.Write(new byte[stride - bmpWidth * 3]);
    }
    Console.WriteLine($"{args[1]}: {bmpWidth}x{bmpHeight}");
    return 0;
}
