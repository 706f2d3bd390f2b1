using FFmpeg.AutoGen;
using System;

namespace ZENNETRA.AVEngineFFmpeg
{
    public unsafe class AVEngineIOContext
    {
        public static avio_alloc_context_read_packet_func read()
        {
            return new avio_alloc_context_read_packet(read_buffer);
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
            Buffer.MemoryCopy(opaque, buf, buf_size, buf_size);
            return buf_size;
        }
    }
}
