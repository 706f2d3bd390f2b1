/*
 * Provides a static FFmpeg read callback that treats opaque as a raw pointer to the source bytes.
 */
using FFmpeg.AutoGen;
using System;

namespace ZENNETRA.AVEngineFFmpeg
{
    public unsafe class AVEngineIOContext
    {
        // 交给FFmpeg的函数指针要求委托一直存活
        private static readonly avio_alloc_context_read_packet avio_alloc_context_read_packet_delegate = read_buffer;

        /// <summary>
        /// Hands out the same static delegate on each call, converted to FFmpeg's callback type.
        /// </summary>
        public static avio_alloc_context_read_packet_func read()
        {
            return avio_alloc_context_read_packet_delegate;
        }

        /// <summary>
        /// 把opaque指向的流媒体数据，拷贝给解码引擎的入参数
        /// </summary>
        /// <param name="opaque"></param>
        /// <param name="buf"></param>
        /// <param name="buf_size"></param>
        /// <returns></returns>
        public unsafe static int read_buffer(void* opaque, byte* buf, int buf_size)
        {
            // Copies exactly buf_size bytes from opaque, so opaque must point to at least that
            // many readable bytes; the callback always reports a full read.
            Buffer.MemoryCopy(opaque, buf, buf_size, buf_size);
            return buf_size;
        }
    }
}
