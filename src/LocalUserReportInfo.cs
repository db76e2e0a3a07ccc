/*
 * Carries the local user's volume and current audio and video devices.
 */
namespace Velletra.RtcCommon
{
    public class LocalUserReportInfo
    {
        public float Volume;
        public RtcInputSource CurrentInput;
        public RtcOutputSink CurrentOutput;

        public RtcInputSource CurrentVideoInput;
    }
}
