using D3DImageDemo;
using FFmpeg.AutoGen;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipelines;
using System.Threading.Tasks;

namespace ZENNETRA.AVEngineFFmpeg.Tests
{
    /// <summary>
    /// Writes a sample's bytes, at once or after writeDelay ms, into a pipeline IO context's Pipe, opens it through the context's AVIOContext and reads its packets.
    /// </summary>
    public static unsafe class Demuxer
    {
        public static int ReadPackets(Pipe pipe, AVIOContext* pb, byte[] sample, List<byte[]> packets, int writeDelay = 0)
        {
            void Write()
            {
                pipe.Writer.Write(sample);
                _ = pipe.Writer.FlushAsync();
                pipe.Writer.Complete();
            }

            // As from a live stream, the bytes may come only after FFmpeg has begun to read.
            if (writeDelay > 0)
            {
                // The write runs on the thread pool while avformat_open_input is already blocked
                // waiting for bytes.
                _ = Task.Delay(writeDelay).ContinueWith(_ => Write());
            }
            else
            {
                Write();
            }

            var formatContext = ffmpeg.avformat_alloc_context();
            formatContext->pb = pb;
            var ret = ffmpeg.avformat_open_input(&formatContext, null, null, null);
            if (ret < 0)
            {
                // On failure avformat_open_input frees the context itself, and packets stays
                // empty.
                return ret;
            }

            var packet = ffmpeg.av_packet_alloc();
            while ((ret = ffmpeg.av_read_frame(formatContext, packet)) >= 0)
            {
                // The bytes are copied before unref, which releases them.
                packets.Add(new ReadOnlySpan<byte>(packet->data, packet->size).ToArray());
                ffmpeg.av_packet_unref(packet);
            }
            ffmpeg.av_packet_free(&packet);
            ffmpeg.avformat_close_input(&formatContext);
            // The code that ended the loop is returned, which is AVERROR_EOF at a normal end.
            return ret;
        }

        public static List<byte[]> Packets(string sample)
        {
            var ioContext = new AVEngineYSPipelineIOContext();
            var packets = new List<byte[]>();
            ReadPackets(ioContext.Pipe, ioContext.CreateAVIOContext(), File.ReadAllBytes(sample), packets);
            return packets;
        }
    }
}
