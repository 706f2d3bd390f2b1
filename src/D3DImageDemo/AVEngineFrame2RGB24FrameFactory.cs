/*
 * Caches one RGB24 decoder per source and destination size, and gives each new or still-unset
 * decoder the codec recorded for its channel. Codec ids live in a static map shared by every
 * factory instance and keyed only by uid and channel, so one channel's codec reaches all of its
 * output sizes.
 */
using FFmpeg.AutoGen;
using System.Collections.Concurrent;

namespace ZENNETRA.AVEngineFFmpeg
{
    public class AVEngineFrame2RGB24FrameFactory
    {
        private ConcurrentDictionary<string, AVEngineFrame2RGB24Frame> AVEngineFrame2RGB24FrameDict = new ConcurrentDictionary<string, AVEngineFrame2RGB24Frame>();
        private static ConcurrentDictionary<string, AVCodecID> cacheChannelAVCodecIDDict = new ConcurrentDictionary<string, AVCodecID>();

        public AVEngineFrame2RGB24Frame Get(string uid, int channelNo, int dstWidth, int dstHeight)
        {
            // Key example: uid "cam", channel 2 and 640x480 give "cam_2_640_480", while the codec
            // map uses "cam_2".
            if (AVEngineFrame2RGB24FrameDict.TryGetValue($"{uid}_{channelNo}_{dstWidth}_{dstHeight}", out var value))
            {
                // A decoder created before its channel's codec was known picks the codec up on a
                // later Get; a codec that is already set is never overwritten here.
                if (value.SelectAVCodecID == AVCodecID.AV_CODEC_ID_NONE)
                {
                    if (cacheChannelAVCodecIDDict.TryGetValue($"{uid}_{channelNo}", out var valueAVCodecID))
                    {
                        value.SelectAVCodecID = valueAVCodecID;
                    }
                }

                return value;
            }
            else
            {
                value = new AVEngineFrame2RGB24Frame();
                if (cacheChannelAVCodecIDDict.TryGetValue($"{uid}_{channelNo}", out var valueAVCodecID))
                {
                    value.SelectAVCodecID = valueAVCodecID;
                }
                AVEngineFrame2RGB24FrameDict.TryAdd($"{uid}_{channelNo}_{dstWidth}_{dstHeight}", value);
                return value;
            }
        }

        public void SetChannelCodecId(string uid, int channelNo, AVCodecID aVCodecID)
        {
            // TryAdd keeps the first codec stored for a channel and ignores later calls;
            // ChangeChannelCodecId is the way to replace it.
            cacheChannelAVCodecIDDict.TryAdd($"{uid}_{channelNo}", aVCodecID);
        }

        public void ChangeChannelCodecId(string uid, int channelNo, AVCodecID aVCodecID)
        {
            // Does nothing for a channel with no stored codec; decoders already cached keep their
            // SelectAVCodecID.
            if (cacheChannelAVCodecIDDict.TryGetValue($"{uid}_{channelNo}", out var oldAVCodecID))
            {
                cacheChannelAVCodecIDDict.TryUpdate($"{uid}_{channelNo}", aVCodecID, oldAVCodecID);
            }
        }

        public void Remove(string uid, int channelNo, int dstWidth, int dstHeight)
        {
            AVEngineFrame2RGB24FrameDict.TryRemove($"{uid}_{channelNo}_{dstWidth}_{dstHeight}", out var value);
        }
    }
}
