/*
 * Keeps one YUV-to-RGB24 converter per destination size, so repeated requests for the same size
 * reuse that converter's cached scaling context.
 */
using System.Collections.Concurrent;

namespace ZENNETRA.AVEngineFFmpeg
{
    public class AVEngineYUVFrame2RBG24FrameFactory
    {
        private ConcurrentDictionary<string, AVEngineYUVFrame2RBG24Frame> cache = new ConcurrentDictionary<string, AVEngineYUVFrame2RBG24Frame>();

        public AVEngineYUVFrame2RBG24Frame Get(int dstWidth, int dstHeight)
        {
            // A 1920x1080 target gives the key "1920_1080"; the source size plays no part in it.
            var keyval = $"{dstWidth}_{dstHeight}";
            if (cache.TryGetValue(keyval, out var value))
            {
                return value;
            }
            else
            {
                value = new AVEngineYUVFrame2RBG24Frame();
                cache.TryAdd(keyval, value);
                return value;
            }
        }

        public void Remove(int dstWidth, int dstHeight)
        {
            cache.TryRemove($"{dstWidth}_{dstHeight}", out var value);
        }
    }
}
