/*
 * Carries one converted picture: its target width and height, byte count, pixel buffer and whether
 * conversion succeeded.
 */
namespace ZENNETRA.AVEngineFFmpeg
{
    public sealed class AVEngineRGB24Frame
    {
        public int DstWidth { get; set; }
        public int DstHeight { get; set; }
        public int RGB24Size { get; set; }
        public byte[] RGB24 { get; set; }

        public bool Successed { get; set; }
    }
}
