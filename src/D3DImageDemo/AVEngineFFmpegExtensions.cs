/*
 * Registers the two frame-converter factories and the MP4 recorder as singletons. FFmpeg's global
 * setup runs when this method is called, not when services are resolved, so the native binaries
 * must be locatable at registration time.
 */
using FFmpeg.AutoGen;
using Microsoft.Extensions.DependencyInjection;

namespace ZENNETRA.AVEngineFFmpeg
{
    public static class AVEngineFFmpegExtensions
    {
        public static IServiceCollection AddAVEngineFFmpeg(this IServiceCollection serviceDescriptors, int fflevelog = 40)
        {
            serviceDescriptors.AddSingleton<AVEngineFrame2YUVFrameFactory>();
            serviceDescriptors.AddSingleton<AVEngineYUVFrame2RBG24FrameFactory>();

            serviceDescriptors.AddSingleton<FFmpegMp4Record>();

            FFmpegBinariesHelper.RegisterFFmpegBinaries();
            ffmpeg.avformat_network_init();
            ffmpeg.avdevice_register_all();
            ffmpeg.av_log_set_level(ffmpeg.AV_LOG_QUIET);

            return serviceDescriptors;
        }

        /// <summary>
        /// Runs the same global FFmpeg setup for callers without dependency injection; it leaves
        /// the log level untouched.
        /// </summary>
        public static void AddAVEngineFFmpeg(int fflevelog = 40)
        {
            FFmpegBinariesHelper.RegisterFFmpegBinaries();
            ffmpeg.avformat_network_init();
            ffmpeg.avdevice_register_all();
        }
    }
}
