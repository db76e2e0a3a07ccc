/*
 * Declares the game-facing RTC surface. It exposes the chosen devices and the input volume as
 * read-only settings, starts and restarts the engine, fetches device lists and changes devices. It
 * also builds the local and remote participant contexts. Device lists and device changes come back
 * through callbacks instead of return values.
 */
using System;
using Velletra.Base.Graphics;
using Velletra.Base.Settings;

namespace Velletra.RtcCommon
{
    public interface IRtcContext
    {
        string GetDeviceId();

        IRtcSystem RtcSystem { get; }

        IReadonlySetting<RtcInputSource> CurrentAudioInputSource { get; }
        IReadonlySetting<RtcOutputSink> CurrentAudioOutputSink { get; }
        IReadonlySetting<RtcInputSource> CurrentVideoInputSource { get; }
        IReadonlySetting<float> CurrentInputVolume { get; }
        IVideoProvider LocalVideoProvider { get; }

        /// <summary>
        /// sendMode and recvMode are RtcModeEnum flags, so Audio | Video (3) asks for both media
        /// each way.
        /// </summary>
        void Initialize(RtcInputSource audioInput, RtcOutputSink outputSink, RtcInputSource videoInput, RtcModeEnum sendMode, RtcModeEnum recvMode);

        void ForceRestartSystem();

        event RtcContext.ReportStreamStoppedExternallyEventDelegate ReportStreamStoppedExternallyEvent;

        void FetchAudioInputOptions(Action<RtcInputSource[]> inputsCb);

        void FetchAudioOutputOptions(Action<RtcOutputSink[]> outputsCb);

        void FetchVideoInputOptions(Action<RtcInputSource[]> inputsCb);

        void NotifyLocalVideoImageProcessed(int frame);

        void ChangeAudioInputDevice(RtcInputSource inputSource, Action<RtcInputSource> success, Action<string> failure);

        void ChangeAudioOutputDevice(RtcOutputSink outputSink, Action<RtcOutputSink> success, Action<string> failure);

        void ChangeVideoInputDevice(RtcInputSource inputSource, Action<RtcInputSource> success, Action<string> failure);

        string LocalConnectionId { get; }

        /// <summary>
        /// requestRtcAuthCb gets a device id and a user id. It passes a client id and the access
        /// info on through its onAccessInfo argument. The allowed modes are settings, so their
        /// later changes can be observed.
        /// </summary>
        IRtcLocalUserContext BuildLocalUserContext(string localConnectionId, string localUserId, RequestRtcAccessInfoDelegate requestRtcAuthCb, IReadonlySetting<RtcModeEnum> allowedSend, IReadonlySetting<RtcModeEnum> allowedRecv);

        void DestroyLocalUserContext();

        IRtcRemoteUserContext FindOrBuildRemoteUserContext(string connectionId);

        void Shutdown();

        void ProvideImageToImageVideoSource(IImage2D image);

        void OverrideDirectLocalVideoSource(object dvs);
    }
}
