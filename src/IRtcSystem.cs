/*
 * Declares the engine-side contract. Calls that take a requestId, and the device-list and status
 * requests, are answered through the matching Response or Report method of the callback passed to
 * Initialize, so answers need Initialize first. The muting, gain and receive-quality setters and
 * the enter, exit and mode updates have no answer method.
 */
using Velletra.Base.Graphics;
using Velletra.Base.Settings;

namespace Velletra.RtcCommon
{
    /// <summary>
    /// The RTC engine. Requests are answered through the IRtcSystemCallback given to Initialize.
    /// </summary>
    public interface IRtcSystem
    {
        /// <summary>
        /// Supplies the id a caller passes to a Change call; the Response for that call carries the
        /// same id back, so the answer can be matched to its request.
        /// </summary>
        int NextUniqueRequestId();

        string GetDeviceId();

        void Initialize(IRtcSystemCallback callback, RtcModeEnum sendMode, RtcModeEnum recvMode, RtcInputSource initialAudioInput, RtcOutputSink initialAudioOutput, RtcInputSource initialVideoInput, string licenseKey);

        void Shutdown();

        void LocalUserEnter(string localConnectionId, string localUserId, string clientId, RtcAccessInfo rtcAccessInfo, RtcModeEnum sendPermitted, RtcModeEnum recvPermitted);

        void UpdatePermittedModes(RtcModeEnum sendPermitted, RtcModeEnum recvPermitted);

        void LocalUserExit();

        void SetSelfMuting(bool muteSelf);

        void SetInputGain(float gain);

        void ChangeAudioSourceEnabled(bool setEnabled, int requestId);

        void SetOutputGain(string remoteConnectionId, float gain);

        void SetReceiveQuality(string remoteConnectionId, int maxQualityLevel);

        void ChangeAudioInput(RtcInputSource input, int requestId);

        void ChangeAudioOutput(RtcOutputSink output, int requestId);

        void ChangeVideoInput(RtcInputSource input, int requestId);

        void RequestAudioInputs();

        void RequestAudioOutputs();

        void RequestVideoInputs();

        void RequestPollStatus();

        bool DirectVideoSupport { get; }

        /// <summary>
        /// The video object of a connection; null means the local user's.
        /// </summary>
        IReadonlySetting<object> GetDirectVideo(string connectionId = null);

        void NotifyVideoStreamImageProcessed(string connectionId, int frame);

        void ProvideImageToImageVideoSource(IImage2D image);
    }
}
