/*
 * Carries one decoded YUV picture: width, height, line size, byte count, pixel buffer and a
 * success flag.
 */
namespace ZENNETRA.AVEngineFFmpeg
{
    public sealed class AVEngineYUVFrame
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Linesize { get; set; }
        public int YUVSize { get; set; }
        public byte[] YUV { get; set; }

        public bool Successed { get; set; }
    }
}
