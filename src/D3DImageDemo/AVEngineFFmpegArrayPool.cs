/*
 * Exposes one process-wide byte array pool, the runtime's shared ArrayPool, so every caller rents
 * from and returns to the same pool.
 */
using System.Buffers;

namespace ZENNETRA.AVEngineFFmpeg
{
    public static class AVEngineFFmpegArrayPool
    {
        private readonly static ArrayPool<byte> arrayPool;

        public static ArrayPool<byte> ArrayPool => arrayPool;

        static AVEngineFFmpegArrayPool()
        {
            arrayPool = ArrayPool<byte>.Shared;
        }

        /// <summary>
        /// A rented array can be longer than minimumLength.
        /// </summary>
        public static byte[] Rent(int minimumLength) => arrayPool.Rent(minimumLength);
        public static void Return(byte[] array, bool clearArray = true) => arrayPool.Return(array, clearArray);
    }
}
