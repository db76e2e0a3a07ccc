using Velletra.Base.Settings;

namespace Velletra.RtcCommon
{
    public interface IRtcRemoteUserContext
    {
        RtcModeEnum CurrentRtcMode { get; }

        IReadonlySetting<RtcConnectionStatus> ConnectionStatus { get; }
        IReadonlySetting<RtcConnectionMethod> ConnectionMethod { get; }
        IReadonlySetting<float> CurrentGain { get; }
        IReadonlySetting<float> CurrentReceivingVolume { get; }
        IReadonlySetting<int> CurrentMaxQuality { get; }
        string ConnectionId { get; }

        long TotalBytesSent { get; }
        long TotalBytesReceived { get; }
        float TotalSecondsLive { get; }

        IVideoProvider VideoProvider { get; }
        RemoteUserReportInfo LastReport { get; }

        void NotifyEntry(RtcModeEnum rtcmode);

        void NotifyExit();

        void NotifyVideoImageProcessed(int frame);

        void Shutdown();

        /// <summary>
        /// Gain is kept in 0..10; a change within 0.01 of the current gain is ignored.
        /// </summary>
        void ChangeGain(float vol);

        /// <summary>
        /// Quality is kept in 0..3 and changes at most once per 2 seconds; the latest value wins.
        /// </summary>
        void ChangeMaxQuality(int maxqual);
    }
}
