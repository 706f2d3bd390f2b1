/*
 * Uses the same Pipe-backed FFmpeg input scheme with a 5 MiB AVIOContext buffer. Producers write
 * to Pipe.Writer, CreateAVIOContext allocates a read-only context whose opaque is a GCHandle to
 * the Pipe, and the static read_buffer drains Pipe.Reader on FFmpeg's reading thread. The nested
 * YSYVideoInfo carries an encoded chunk's codec id, size and bytes, and returns the bytes to
 * AVEngineFFmpegArrayPool when disposed.
 */
using FFmpeg.AutoGen;
using ZENNETRA.AVEngineFFmpeg;
using System;
using System.Buffers;
using System.IO.Pipelines;
using System.Runtime.InteropServices;
using System.Threading;

namespace D3DImageDemo
{
    public unsafe class AVEngineYSYPipelineIOContext : IDisposable
    {
        public Pipe Pipe { get; }

        public CancellationTokenSource Cts { get; }

        private static readonly avio_alloc_context_read_packet avio_alloc_context_read_packet_delegate;
        private static readonly avio_alloc_context_read_packet_func avio_alloc_context_read_packet_func;

        private IntPtr pipeIntptr;

        /// <summary>
        /// 5 MiB: 1024*1024*5 = 5242880 bytes for each AVIOContext buffer.
        /// </summary>
        const int proccess_in_size = 1024 * 1024 * 5;

        public AVEngineYSYPipelineIOContext()
        {
            var pipe = new Pipe();
            Pipe = pipe;
            // Gives the Pipe a stable IntPtr for FFmpeg's opaque argument while keeping it from
            // being collected.
            var pipeGCHandle = GCHandle.Alloc(pipe);
            pipeIntptr = GCHandle.ToIntPtr(pipeGCHandle);

            Cts = new CancellationTokenSource();
        }

        static AVEngineYSYPipelineIOContext()
        {
            // Converted once per type; the static field keeps the delegate alive for as long as
            // FFmpeg may call the shared function pointer.
            avio_alloc_context_read_packet_delegate = read_buffer;
            avio_alloc_context_read_packet_func = new avio_alloc_context_read_packet_func();
            avio_alloc_context_read_packet_func.Pointer = Marshal.GetFunctionPointerForDelegate(avio_alloc_context_read_packet_delegate);
            GC.KeepAlive(avio_alloc_context_read_packet_delegate);
        }

        /// <summary>
        /// 以Pipe为数据源创建FFmpeg的AVIOContext, 设置为AVFormatContext的pb后用avformat_open_input打开
        /// </summary>
        public AVIOContext* CreateAVIOContext()
        {
            var buffer = (byte*)ffmpeg.av_malloc(proccess_in_size);
            // Each call allocates a fresh buffer and context over the same Pipe, so two contexts
            // created here would compete for its bytes.
            return ffmpeg.avio_alloc_context(buffer, proccess_in_size, 0, (void*)pipeIntptr, avio_alloc_context_read_packet_func, default, default);
        }

        private static int read_buffer(void* opaque, byte* buf, int buf_size)
        {
            try
            {
                var gcHandle = GCHandle.FromIntPtr((IntPtr)opaque);
                if (gcHandle.Target is Pipe pipe)
                {
                    // 等待生产者写入数据; 只有读取被取消时才返回0
                    var readResult = pipe.Reader.ReadAsync().AsTask().Result;
                    // Canceled reads return 0 immediately, with no pause.
                    if (!readResult.IsCanceled)
                    {
                        // A non-canceled yet empty result means the writer completed and nothing
                        // remains, so the stream ends.
                        if (readResult.Buffer.Length <= 0)
                        {
                            return ffmpeg.AVERROR_EOF;
                        }
                        else
                        {
                            // With 1200 bytes buffered and buf_size 4096, all 1200 bytes are
                            // copied and consumed; with 9000 buffered, 4096 are copied and 4904
                            // are kept.
                            buf_size = (int)Math.Min(readResult.Buffer.Length, buf_size);
                            var span = new Span<byte>(buf, buf_size);

                            var sliceBufferFrame = readResult.Buffer.Slice(0, buf_size);
                            sliceBufferFrame.CopyTo(span);
                            pipe.Reader.AdvanceTo(sliceBufferFrame.End);

                            return buf_size;
                        }
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    return ffmpeg.AVERROR_EOF;
                }
            }
            catch (Exception)
            {
                // Any exception, such as one from a freed GCHandle, is reported to FFmpeg as end
                // of stream.
                return ffmpeg.AVERROR_EOF;
            }
        }

        /// <summary>
        /// 释放Pipe的GCHandle和Cts, 在关闭用CreateAVIOContext打开的输入之后调用
        /// </summary>
        public void Dispose()
        {
            // Zeroing after Free makes a second Dispose skip it.
            if (pipeIntptr != IntPtr.Zero)
            {
                GCHandle.FromIntPtr(pipeIntptr).Free();
                pipeIntptr = IntPtr.Zero;
            }

            Cts.Dispose();
        }

        private static long seek_buffer(void* opaque, long offset, int whence)
        {
            try
            {
                var gcHandle = GCHandle.FromIntPtr((IntPtr)opaque);
                if (gcHandle.Target is Pipe pipe)
                {

                }

                // Returns AVERROR_EOF for any offset and whence.
                return ffmpeg.AVERROR_EOF;
            }
            catch (Exception)
            {
                return ffmpeg.AVERROR_EOF;
            }
        }

        /// <summary>
        /// Dispose returns Data to AVEngineFFmpegArrayPool, so Data should be a rented array that
        /// nothing touches afterwards.
        /// </summary>
        public class YSYVideoInfo : IDisposable
        {
            private bool disposed;

            public AVCodecID CodecId { get; set; }

            public int Size { get; set; }

            public byte[] Data { get; set; }

            private void Dispose(bool disposing)
            {
                if (disposed)
                    return;

                // Null or empty Data is skipped, and the bytes go back to the pool uncleared.
                if (Data != null && Data.Length > 0)
                {
                    AVEngineFFmpegArrayPool.Return(Data, false);
                }

                disposed = true;
            }
            /// <summary>
            /// Returns Data even when Dispose was never called.
            /// </summary>
            ~YSYVideoInfo()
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
}
