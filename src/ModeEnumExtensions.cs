/*
 * Flag helpers over RtcModeEnum that test and combine the Audio and Video bits.
 */
namespace Velletra.RtcCommon
{
    public static class ModeEnumExtensions
    {
        public static bool IsAudioEnabled(this RtcModeEnum rtcMode)
        {
            return (rtcMode & RtcModeEnum.Audio) != 0;
        }

        public static bool IsVideoEnabled(this RtcModeEnum rtcMode)
        {
            return (rtcMode & RtcModeEnum.Video) != 0;
        }

        /// <summary>
        /// This is not an extension method. It keeps only the bits set in both values: Audio|Video
        /// with Audio gives Audio.
        /// </summary>
        public static RtcModeEnum Intersect(RtcModeEnum m1, RtcModeEnum m2)
        {
            return m1 & m2;
        }

        public static RtcModeEnum From(bool enableAudio, bool enableVideo)
        {
            return (enableAudio ? RtcModeEnum.Audio : RtcModeEnum.None) | (enableVideo ? RtcModeEnum.Video : RtcModeEnum.None);
        }
    }
}
