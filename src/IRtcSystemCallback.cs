/*
 * Holds the answers to requests and the reports the engine raises on its own. Each change Response
 * carries a success flag, the id given with the request, the state that resulted and an error
 * text. Remote entry and exit, status reports, video frames and stream stops arrive unasked, and
 * the engine can also ask for authorization.
 */
using Velletra.Base.Graphics;

namespace Velletra.RtcCommon
{
    /// <summary>
    /// What an IRtcSystem reports back to its caller.
    /// </summary>
    public interface IRtcSystemCallback
    {
        void DebugMessage(string category, string message);

        void Failure(string location, string message);

        void RequestRtcAuthorization();

        void ReportRemoteUserEntry(string remoteConnectionId, RtcModeEnum rtcMode);

        void ReportRemoteUserExit(string remoteConnectionId);

        void ResponseAudioSourceEnabled(bool changeSucceeded, int requestId, bool isEnabled, string errorMsg);

        void ResponseChangeAudioInputDevice(bool changeSucceeded, int requestId, RtcInputSource activeDevice, string errorMsg);

        void ResponseChangeAudioOutputDevice(bool changeSucceeded, int requestId, RtcOutputSink activeDevice, string errorMsg);

        void ResponseChangeVideoInputDevice(bool changeSucceeded, int requestId, RtcInputSource activeDevice, string errorMsg);

        void ResponseAvailableAudioInputs(RtcInputSource[] sources);

        void ResponseAvailableAudioOutputs(RtcOutputSink[] sinks);

        void ResponseAvailableVideoInputs(RtcInputSource[] sources);

        void ReportLocalStatus(LocalUserReportInfo localUserReport);

        void ReportRemoteStatus(RemoteUserReportInfo remoteUserReport);

        void ReportVideoStreamImage(string ofConnectionId, int frameIndex, IImage2D imageData);

        void ReportStreamStoppedExternally();
    }
}
