/*
 * Reports one remote connection's status, volume, method, byte counters and lifetime in seconds.
 */
namespace Velletra.RtcCommon
{
    public class RemoteUserReportInfo
    {
        public string ConnectionId;
        public RtcConnectionStatus Status;
        public float Volume;
        public RtcConnectionMethod Method;
        public long SentBytes;
        public long ReceivedBytes;
        public float LiveTimeSeconds;
    }
}
