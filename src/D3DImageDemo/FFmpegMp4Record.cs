/*
 * Declares an empty class, which the DI registration resolves as a singleton.
 */
namespace ZENNETRA.AVEngineFFmpeg
{
    public class FFmpegMp4Record
    {
    }
}
