/*
 * Points FFmpeg.AutoGen's library loading at an FFmpeg folder beside the application, but only
 * when that folder exists; otherwise RootPath is left unchanged.
 */
using FFmpeg.AutoGen;
using System;
using System.IO;

namespace ZENNETRA.AVEngineFFmpeg
{
    public static class FFmpegBinariesHelper
    {
        public static void RegisterFFmpegBinaries()
        {
            var ffmpegBinariesPath = Path.Combine(AppContext.BaseDirectory, "FFmpeg");
            if (Directory.Exists(ffmpegBinariesPath))
            {
                ffmpeg.RootPath = ffmpegBinariesPath;
            }
        }
    }
}
