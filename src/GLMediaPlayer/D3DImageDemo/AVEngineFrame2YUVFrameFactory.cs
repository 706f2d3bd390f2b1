/*
 * Hands out one YUV decoder per uid, creating it on the first request and caching it until Remove
 * drops it.
 */
using System.Collections.Concurrent;

namespace ZENNETRA.AVEngineFFmpeg
{
    public class AVEngineFrame2YUVFrameFactory
    {
        private ConcurrentDictionary<string, AVEngineFrame2YUVFrame> cache = new ConcurrentDictionary<string, AVEngineFrame2YUVFrame>();

        public AVEngineFrame2YUVFrame Get(string uid)
        {
            if (cache.TryGetValue(uid, out var value))
            {
                return value;
            }
            else
            {
                value = new AVEngineFrame2YUVFrame();
                cache.TryAdd(uid, value);
                return value;
            }
        }

        public void Remove(string uid)
        {
            // Removing an unknown uid does nothing, and the dropped decoder is not disposed here.
            cache.TryRemove(uid, out var value);
        }
    }
}
