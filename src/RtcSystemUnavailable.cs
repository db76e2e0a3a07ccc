/*
 * Implements IRtcSystem with methods that do nothing and raise no callbacks, reporting no direct
 * video support and the device id "Unavailable".
 */
using Velletra.Base.Graphics;
using Velletra.Base.Settings;

namespace Velletra.RtcCommon
{
    public class RtcSystemUnavailable : IRtcSystem
    {
        /// <summary>
        /// Post-increment returns the current value and then advances it, so calls yield 0, 1, 2
        /// and so on.
        /// </summary>
        int nextRequestId = 0;

        public int NextUniqueRequestId()
        {
            return nextRequestId++;
        }

        public string GetDeviceId()
        {
            return "Unavailable";
        }

        /// <summary>
        /// The callback is not stored, so no Response or Report event ever fires for requests sent
        /// to this class.
        /// </summary>
        public void Initialize(IRtcSystemCallback callback, RtcModeEnum sendMode, RtcModeEnum recvMode, RtcInputSource initialAudioInput, RtcOutputSink initialAudioOutput, RtcInputSource initialVideoInput, string licenseKeyLol)
        {
        }

        public void Shutdown()
        {
        }

        public void LocalUserEnter(string localConnectionId, string localUserId, string clientId, RtcAccessInfo rtcAccessInfo, RtcModeEnum sendPermitted, RtcModeEnum recvPermitted)
        {
        }

        public void UpdatePermittedModes(RtcModeEnum sendPermitted, RtcModeEnum recvPermitted)
        {
        }

        public void LocalUserExit()
        {
        }

        public void SetSelfMuting(bool muteSelf)
        {
        }

        public void SetInputGain(float gain)
        {
        }

        public void ChangeAudioSourceEnabled(bool setEnabled, int requestId)
        {
        }

        public void SetOutputGain(string remoteConnectionId, float gain)
        {

        }

        /// <summary>
        /// Quality and gain calls from RtcRemoteUserContext land here and have no effect.
        /// </summary>
        public void SetReceiveQuality(string remoteConnectionId, int maxQualityLevel)
        {

        }

        public void ChangeAudioInput(RtcInputSource input, int requestId)
        {

        }

        public void ChangeAudioOutput(RtcOutputSink output, int requestId)
        {

        }

        public void ChangeVideoInput(RtcInputSource input, int requestId)
        {

        }

        public void RequestAudioInputs()
        {

        }

        public void RequestAudioOutputs()
        {

        }

        public void RequestVideoInputs()
        {

        }

        public void RequestPollStatus()
        {

        }

        /// <summary>
        /// With false here, RtcRemoteUserContext builds an image-based video provider and never
        /// calls GetDirectVideo.
        /// </summary>
        public bool DirectVideoSupport => false;
        public IReadonlySetting<object> GetDirectVideo(string connectionId)
        {
            return null;
        }

        public void NotifyVideoStreamImageProcessed(string connectionId, int frame)
        {

        }

        public void ProvideImageToImageVideoSource(IImage2D image)
        {

        }
    }
}
