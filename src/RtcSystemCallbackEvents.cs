/*
 * Implements the RTC system callback interface by turning each callback method into a C# event, so
 * several listeners, such as one RtcRemoteUserContext per remote user, can subscribe to the same
 * instance. Each method raises its event with the arguments unchanged and does nothing when no
 * handler is attached, because of the null-conditional Invoke. Handlers run synchronously on
 * whatever thread calls the method, and an exception thrown by a handler propagates back to that
 * caller and skips the handlers after it.
 */
using Velletra.Base.Graphics;

namespace Velletra.RtcCommon
{
    public class RtcSystemCallbackEvents : IRtcSystemCallback
    {
        /// <summary>
        /// Category and message pass through untouched; nothing here filters or formats them.
        /// </summary>
        public delegate void DebugMessageEventDelegate(string category, string message);

        public event DebugMessageEventDelegate DebugMessageEvent;


        public void DebugMessage(string category, string message)
        {
            DebugMessageEvent?.Invoke(category, message);
        }

        /// <summary>
        /// Failure only forwards the location and message; it does not stop or reset anything
        /// itself.
        /// </summary>
        public delegate void FailureEventDelegate(string location, string message);

        public event FailureEventDelegate FailureEvent;


        public void Failure(string location, string message)
        {
            FailureEvent?.Invoke(location, message);
        }

        public delegate void RequestAuthorizationDelegate();

        public event RequestAuthorizationDelegate RequestAuthorizationEvent;

        public void RequestRtcAuthorization()
        {
            RequestAuthorizationEvent?.Invoke();
        }

        public delegate void ReportRemoteUserEntryDelegate(string remoteConnectionId, RtcModeEnum rtcMode);

        public event ReportRemoteUserEntryDelegate ReportRemoteUserEntryEvent;

        /// <summary>
        /// Entry carries the mode the remote user joined with; a listener can pass it on to
        /// RtcRemoteUserContext.NotifyEntry.
        /// </summary>
        public void ReportRemoteUserEntry(string remoteConnectionId, RtcModeEnum rtcMode)
        {
            ReportRemoteUserEntryEvent?.Invoke(remoteConnectionId, rtcMode);
        }

        public delegate void ReportRemoteUserExitDelegate(string remoteConnectionId);

        public event ReportRemoteUserExitDelegate ReportRemoteUserExitEvent;

        public void ReportRemoteUserExit(string remoteConnectionId)
        {
            ReportRemoteUserExitEvent?.Invoke(remoteConnectionId);
        }

        /// <summary>
        /// requestId is passed through unchanged, letting a listener pair this response with the id
        /// it gave to ChangeAudioSourceEnabled.
        /// </summary>
        public delegate void ResponseAudioSourceEnabledEventDelegate(bool changeSucceeded, int requestId, bool isEnabled, string errorMsg);

        public event ResponseAudioSourceEnabledEventDelegate ResponseAudioSourceEnabledEvent;

        public void ResponseAudioSourceEnabled(bool changeSucceeded, int requestId, bool isEnabled, string errorMsg)
        {
            ResponseAudioSourceEnabledEvent?.Invoke(changeSucceeded, requestId, isEnabled, errorMsg);
        }

        public delegate void ResponseChangeAudioInputDeviceEventDelegate(bool changeSucceeded, int requestId, RtcInputSource activeDevice, string errorMsg);

        public event ResponseChangeAudioInputDeviceEventDelegate ResponseChangeAudioInputDeviceEvent;

        public void ResponseChangeAudioInputDevice(bool changeSucceeded, int requestId, RtcInputSource activeDevice, string errorMsg)
        {
            ResponseChangeAudioInputDeviceEvent?.Invoke(changeSucceeded, requestId, activeDevice, errorMsg);
        }

        /// <summary>
        /// activeDevice is an RtcOutputSink, whose Equals compares Id and Name, so a listener can
        /// compare it with the sink it asked for.
        /// </summary>
        public delegate void ResponseChangeAudioOutputDeviceEventDelegate(bool changeSucceeded, int requestId, RtcOutputSink activeDevice, string errorMsg);

        public event ResponseChangeAudioOutputDeviceEventDelegate ResponseChangeAudioOutputDeviceEvent;

        public void ResponseChangeAudioOutputDevice(bool changeSucceeded, int requestId, RtcOutputSink activeDevice, string errorMsg)
        {
            ResponseChangeAudioOutputDeviceEvent?.Invoke(changeSucceeded, requestId, activeDevice, errorMsg);
        }

        public delegate void ResponseChangeVideoInputDeviceEventDelegate(bool changeSucceeded, int requestId, RtcInputSource activeDevice, string errorMsg);

        public event ResponseChangeVideoInputDeviceEventDelegate ResponseChangeVideoInputDeviceEvent;

        public void ResponseChangeVideoInputDevice(bool changeSucceeded, int requestId, RtcInputSource activeDevice, string errorMsg)
        {
            ResponseChangeVideoInputDeviceEvent?.Invoke(changeSucceeded, requestId, activeDevice, errorMsg);
        }

        /// <summary>
        /// Device lists arrive as arrays; the same array reference is handed to every handler, so
        /// one handler changing it affects the others.
        /// </summary>
        public delegate void ResponseAvailableAudioInputsEventDelegate(RtcInputSource[] sources);

        public event ResponseAvailableAudioInputsEventDelegate ResponseAvailableAudioInputsEvent;

        public void ResponseAvailableAudioInputs(RtcInputSource[] sources)
        {
            ResponseAvailableAudioInputsEvent?.Invoke(sources);
        }

        public delegate void ResponseAvailableAudioOutputsEventDelegate(RtcOutputSink[] sinks);

        public event ResponseAvailableAudioOutputsEventDelegate ResponseAvailableAudioOutputsEvent;

        public void ResponseAvailableAudioOutputs(RtcOutputSink[] sinks)
        {
            ResponseAvailableAudioOutputsEvent?.Invoke(sinks);
        }

        public delegate void ResponseAvailableVideoInputsEventDelegate(RtcInputSource[] sources);

        public event ResponseAvailableVideoInputsEventDelegate ResponseAvailableVideoInputsEvent;

        public void ResponseAvailableVideoInputs(RtcInputSource[] sources)
        {
            ResponseAvailableVideoInputsEvent?.Invoke(sources);
        }

        /// <summary>
        /// Local status reports are not handled by RtcRemoteUserContext, which listens only to the
        /// remote status event.
        /// </summary>
        public delegate void ReportLocalStatusEventDelegate(LocalUserReportInfo localUserReport);

        public event ReportLocalStatusEventDelegate ReportLocalStatusEvent;

        public void ReportLocalStatus(LocalUserReportInfo localUserReport)
        {
            ReportLocalStatusEvent?.Invoke(localUserReport);
        }

        public delegate void ReportRemoteStatusEventDelegate(RemoteUserReportInfo remoteUserReport);

        /// <summary>
        /// RtcRemoteUserContext subscribes here and ignores reports whose ConnectionId is not its
        /// own.
        /// </summary>
        public event ReportRemoteStatusEventDelegate ReportRemoteStatusEvent;

        public void ReportRemoteStatus(RemoteUserReportInfo remoteUserReport)
        {
            ReportRemoteStatusEvent?.Invoke(remoteUserReport);
        }

        public delegate void ReportVideoStreamImageEventDelegate(string ofConnectionId, int frameIndex, IImage2D imageData);

        /// <summary>
        /// Raised per frame; each RtcRemoteUserContext filters by ofConnectionId and, on
        /// image-based platforms, acknowledges frames its provider did not handle straight back to
        /// the RTC system.
        /// </summary>
        public event ReportVideoStreamImageEventDelegate ReportVideoStreamImageEvent;

        public void ReportVideoStreamImage(string ofConnectionId, int frameIndex, IImage2D imageData)
        {
            ReportVideoStreamImageEvent?.Invoke(ofConnectionId, frameIndex, imageData);
        }

        public delegate void ReportStreamStoppedExternallyDelegate();

        public event ReportStreamStoppedExternallyDelegate ReportStreamStoppedExternallyEvent;

        public void ReportStreamStoppedExternally()
        {
            ReportStreamStoppedExternallyEvent?.Invoke();
        }
    }
}
