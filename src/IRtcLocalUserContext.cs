/*
 * Keeps the local user's RTC session in step with an IRtcSystem. The constructor subscribes to the
 * callback events and calls Establish, which sends mute and gain and asks for authorization
 * through a delegate. An authorization with a usable endpoint enters the session with the current
 * send and receive permissions. It also hooks later permission changes, which are debounced by 0.2
 * s before UpdatePermittedModes is called. Audio-source requests wait by request id until their
 * response fires a callback and updates Enabled. Shutdown unhooks everything and nulls rtcSystem,
 * which Reestablish and the other entry points check to do nothing afterwards.
 */
using System;
using Velletra.Base.Core;
using Velletra.Base.Scheduler;
using Velletra.Base.Settings;

namespace Velletra.RtcCommon
{
    /// <summary>
    /// Contract for the local user's RTC state and controls, implemented by RtcLocalUserContext
    /// below.
    /// </summary>
    public interface IRtcLocalUserContext
    {
        IReadonlySetting<float> CurrentTransmittingVolume { get; }
        IVideoProvider VideoProvider { get; }
        IReadonlySetting<string> CurrentLiveVideoSource { get; }
        LocalUserReportInfo LastReport { get; }
        string LocalConnectionId { get; }
        string LocalUserId { get; }
        IReadonlySetting<bool> Enabled { get; }
        ISetting<float> CurrentGain { get; }
        ISetting<bool> Muted { get; set; }

        void Reestablish();

        void Establish();

        void ReceiveRtcAuthorization(string deviceId, string clientId, RtcAccessInfo rtcAccessInfo);

        /// <summary>
        /// Enables or disables the audio of the local user for others to hear.
        /// </summary>
        void ChangeAudioSourceEnabled(bool enabled, Action<bool> onSuccess, Action<string> onFail);

        void NotifyVideoImageProcessed(int frame);

        void Shutdown();
    }

    /// <summary>
    /// A pending audio-source change, kept in the request dictionary under JobId until the RTC
    /// system answers with that id.
    /// </summary>
    public class ChangeAudioSourceRequest
    {
        public bool Enabled;
        public int JobId;
        public Action<bool> OnSuccess;
        public Action<string> OnFail;

        public ChangeAudioSourceRequest(bool enabled, int jobId, Action<bool> onSuccess, Action<string> onFail)
        {
            Enabled = enabled;
            JobId = jobId;
            OnSuccess = onSuccess;
            OnFail = onFail;
        }
    }

    public class RtcLocalUserContext : IRtcLocalUserContext
    {
        public IReadonlySetting<float> CurrentTransmittingVolume => currentTransmittingVolume;

        private IVideoProvider videoProviderProxy;
        public IVideoProvider VideoProvider => videoProviderProxy;
        
        public IReadonlySetting<string> CurrentLiveVideoSource => currentLiveVideoSource;

        public LocalUserReportInfo LastReport { get; private set; }
        public string LocalConnectionId { get; private set; } = "";
        public string LocalUserId { get; private set; } = "";

        /// <summary>
        /// Holds pending requests by id. Entries are added in ChangeAudioSourceEnabled and removed
        /// when their response arrives. Dictionary.Add throws if an id is already pending.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, ChangeAudioSourceRequest> AudioSourceRequestDictionary = new();

        private Setting<float> currentTransmittingVolume = new(0f);

        private readonly IScheduler scheduler;
        
        /// <summary>
        /// Starts true. Only Recv_ResponseAudioSourceEnabledEvent changes it, by casting back to
        /// Setting&lt;bool&gt;, and only for a known request id.
        /// </summary>
        public IReadonlySetting<bool> Enabled { get; private set; } = new Setting<bool>(true);
        public ISetting<float> CurrentGain { get; } = new Setting<float>(1.0f);

        public ISetting<bool> Muted { get; set; } = new Setting<bool>(false);
        
        private IRtcSystem rtcSystem;
        private RtcSystemCallbackEvents rtcCallback;

        private Setting<string> currentLiveVideoSource = new("");
        /// <summary>
        /// Set by a successful ReceiveRtcAuthorization and cleared by the exit in
        /// Recv_RequestAuthorizationEvent. It gates DoUpdateMode and decides whether Shutdown
        /// queues LocalUserExit.
        /// </summary>
        private bool localUserEntered;
        private RequestRtcAccessInfoDelegate requestRtcAuthCb;
        
        private IReadonlySetting<RtcModeEnum> allowedSend;
        private IDisposable allowedSendHook;
        private IReadonlySetting<RtcModeEnum> allowedRecv;
        private IDisposable allowedRecvHook;
        
        /// <summary>
        /// Handle of the pending debounced mode update, or null when none has been scheduled.
        /// </summary>
        private IScheduledHandle scheduledModeUpdate;

        public RtcLocalUserContext(
            string localConnectionId, 
            string localUserId, 
            IRtcSystem          rtcSystem, 
            RtcSystemCallbackEvents rtcCallback,
            IVideoProvider            useThisVideoProvider,
            IScheduler scheduler,
            RequestRtcAccessInfoDelegate requestRtcAuthCb,
            IReadonlySetting<RtcModeEnum> allowedSend,
            IReadonlySetting<RtcModeEnum> allowedRecv)
        {
            this.LocalConnectionId = localConnectionId;
            this.LocalUserId = localUserId;
            
            videoProviderProxy = useThisVideoProvider;

            this.scheduler = scheduler;

            this.rtcSystem = rtcSystem;
            this.rtcCallback = rtcCallback;
            this.requestRtcAuthCb = requestRtcAuthCb;
            this.allowedSend = allowedSend;
            this.allowedRecv = allowedRecv;

            rtcCallback.ReportLocalStatusEvent += Recv_ReportLocalStatusEvent;
            rtcCallback.ResponseAudioSourceEnabledEvent += Recv_ResponseAudioSourceEnabledEvent;
            rtcCallback.RequestAuthorizationEvent += Recv_RequestAuthorizationEvent;

            // Mute and gain changes go straight to the RTC system, until Shutdown. Establish and
            // reinitialization send the current values again.
            Muted.ChangedEvent += (n, o) => this.rtcSystem?.SetSelfMuting(n);
            CurrentGain.ChangedEvent += (n, o) => this.rtcSystem?.SetInputGain(n);
            
            // Only a proxied system reports reinitialization; RtcSystemOnReinitializedEvent then
            // requests authorization again and resends mute and gain.
            if (rtcSystem is IRtcSystemViaProxy proxySystem)
            {
                proxySystem.ReinitializedEvent += RtcSystemOnReinitializedEvent;
            }

            // Runs last, so every field and subscription is set before the first authorization
            // request, whose answer may call ReceiveRtcAuthorization.
            Establish();
        }

        
        public void Reestablish()
        {
            // Sort of a hack.  Right now we assume if the rtcSystem is null we've already shutdown.  We want to avoid
            // rebuilding the local context in that case.  In the future, we should probably have a better way to manage
            // whether or not something is shutdown.
            if (rtcSystem != null)
                Establish();
        }

        /// <summary>
        /// Sends the current mute and gain, then passes ReceiveRtcAuthorization to the delegate to
        /// receive the answer. With a null delegate, only the two settings are sent.
        /// </summary>
        public void Establish()
        {
            rtcSystem.SetSelfMuting(Muted.Value);
            rtcSystem.SetInputGain(CurrentGain.Value);
            requestRtcAuthCb?.Invoke(rtcSystem.GetDeviceId(), LocalUserId, ReceiveRtcAuthorization);
        }
        
        void Recv_RequestAuthorizationEvent()
        {
            // After 0.5 s, any current session is exited and its hooks disposed, then
            // authorization is requested again. The hooks go with the exit, as an answer with a
            // blank endpoint enters no new session.
            scheduler.InsertTask(0.5, () =>
            {
                if (rtcSystem == null) return;
                if (localUserEntered)
                {
                    localUserEntered = false;
                    if (scheduledModeUpdate != null) scheduler.RemoveTask(scheduledModeUpdate);
                    allowedRecvHook?.Dispose();
                    allowedRecvHook = null;
                    allowedSendHook?.Dispose();
                    allowedSendHook = null;
                    rtcSystem.LocalUserExit();
                }
                requestRtcAuthCb.Invoke(rtcSystem.GetDeviceId(), LocalUserId, ReceiveRtcAuthorization);
            });
        }
        

        public void ReceiveRtcAuthorization(string deviceId, string clientId, RtcAccessInfo rtcAccessInfo)
        {
            if (rtcSystem == null) return;
            // A blank or whitespace endpoint returns before entering, so localUserEntered and the
            // hooks stay as they were.
            if (string.IsNullOrWhiteSpace(rtcAccessInfo.liveSwitchEndpoint))
            {
                DebugOutput.Info($"No Liveswitch Server provided from server. No RTC communication will be available.");
                return;
            }

            localUserEntered = true;
            // The permissions current at entry are passed here. Later changes arrive through the
            // hooks, which replace those of an earlier entry (after a restart or reinitialization).
            rtcSystem.LocalUserEnter(LocalConnectionId, LocalUserId, clientId, rtcAccessInfo, allowedSend.Value, allowedRecv.Value);
            
            // Each old hook is disposed before its replacement is made, so a repeated entry leaves
            // one hook per setting.
            allowedSendHook?.Dispose();
            allowedSendHook = allowedSend.Hook(HandleChanged_AllowedSend);
            allowedRecvHook?.Dispose();
            allowedRecvHook = allowedRecv.Hook(HandleChanged_AllowedRecv);
        }
        
        /// <summary>
        /// Restarts a 0.2 s timer on each change, so changes close together cause one
        /// UpdatePermittedModes call with the values current when it fires. For example, a send
        /// change at t=0 and a receive change at t=0.1 give one update at t=0.3.
        /// </summary>
        void HandleChanged_AllowedSend(RtcModeEnum m)
        {
            if (scheduledModeUpdate != null) scheduler.RemoveTask(scheduledModeUpdate);
            scheduledModeUpdate = null;
            scheduledModeUpdate = scheduler.InsertTask(0.2, DoUpdateMode);
        }

        /// <summary>
        /// Shares scheduledModeUpdate with HandleChanged_AllowedSend, so a receive change also
        /// cancels any pending send-triggered update and merges with it.
        /// </summary>
        void HandleChanged_AllowedRecv(RtcModeEnum m)
        {
            if (scheduledModeUpdate != null) scheduler.RemoveTask(scheduledModeUpdate);
            scheduledModeUpdate = null;
            scheduledModeUpdate = scheduler.InsertTask(0.2, DoUpdateMode);
        }
        
        void DoUpdateMode()
        {
            // Clearing the handle here lets the next change start a fresh timer instead of trying
            // to remove a task that already ran.
            if (scheduledModeUpdate == null) return;
            scheduledModeUpdate = null;
            // Changes seen while not entered are dropped; the next LocalUserEnter passes the
            // current values anyway.
            if (!localUserEntered) return;
            rtcSystem.UpdatePermittedModes(allowedSend.Value, allowedRecv.Value);
        }


        /// <summary>
        /// The answer to this authorization request comes back through ReceiveRtcAuthorization,
        /// which re-enters and replaces the hooks.
        /// </summary>
        private void RtcSystemOnReinitializedEvent(object sender, EventArgs eventArgs)
        {
            if (rtcSystem == null) return;
            requestRtcAuthCb.Invoke(rtcSystem.GetDeviceId(), LocalUserId, ReceiveRtcAuthorization);
            rtcSystem.SetSelfMuting(Muted.Value);
            rtcSystem.SetInputGain(CurrentGain.Value);
        }
        
        void Recv_ResponseAudioSourceEnabledEvent(bool changesucceeded, int requestid, bool isenabled, string errormsg)
        {
            // Responses for ids not in the dictionary, whether never requested here or already
            // answered, are ignored. So Enabled only follows this context's own requests.
            if (AudioSourceRequestDictionary.ContainsKey(requestid))
            {
                var req = AudioSourceRequestDictionary[requestid];
                if (changesucceeded)
                {
                    req.OnSuccess?.Invoke(isenabled);
                }
                else
                {
                    req.OnFail?.Invoke(errormsg);
                }
                // After removal, Enabled takes the reported state on success and failure alike.
                AudioSourceRequestDictionary.Remove(requestid);
                ((Setting<bool>)Enabled).Value = isenabled;
            }
        }

        
        void Recv_ReportLocalStatusEvent(LocalUserReportInfo localuserreport)
        {
            // With a delay of 0, the copy is queued on the scheduler instead of running in the
            // event handler, so listeners of the settings run from the scheduler.
            scheduler.InsertTask(0, () =>
            {
                this.LastReport = localuserreport;
                currentTransmittingVolume.Value = localuserreport.Volume;
                // A report with no current video input gives an empty source name.
                currentLiveVideoSource.Value = localuserreport.CurrentVideoInput?.Name ?? "";
            });
        }

        /// <summary>
        /// Enables or disables the audio of the local user for others to hear.
        /// </summary>
        public void ChangeAudioSourceEnabled(bool enabled, Action<bool> onSuccess, Action<string> onFail)
        {
            // After Shutdown nothing is registered or sent, and neither callback is ever invoked.
            if (rtcSystem == null) return;
            var rid = rtcSystem.NextUniqueRequestId();
            var req = new ChangeAudioSourceRequest(enabled, rid, onSuccess, onFail);
            // The request is registered before it is sent, so a response that arrives at once
            // still finds its entry.
            AudioSourceRequestDictionary.Add(rid, req);
            
            rtcSystem.ChangeAudioSourceEnabled(enabled, rid);
        }

        public void NotifyVideoImageProcessed(int frame)
        {
            // After Shutdown, frame notifications are dropped.
            if (rtcSystem == null) return;
            rtcSystem.NotifyVideoStreamImageProcessed(LocalConnectionId, frame);
        }

        public void Shutdown()
        {
            // The debounced update is cancelled and the hooks dropped first, so no permission
            // change schedules work after shutdown.
            if (scheduledModeUpdate != null) scheduler.RemoveTask(scheduledModeUpdate);
            
            allowedRecvHook?.Dispose();
            allowedRecvHook = null;
            allowedSendHook?.Dispose();
            allowedSendHook = null;
            
            if (rtcCallback != null)
            {
                // The field is nulled before unsubscribing, so a second Shutdown skips this block.
                var closing = rtcCallback;
                rtcCallback = null;
                
                closing.ReportLocalStatusEvent -= Recv_ReportLocalStatusEvent;
                closing.ResponseAudioSourceEnabledEvent -= Recv_ResponseAudioSourceEnabledEvent;
                closing.RequestAuthorizationEvent -= Recv_RequestAuthorizationEvent;
            }

            if (rtcSystem != null)
            {
                var closing = rtcSystem;
                // Nulling the field is what the Muted and CurrentGain handlers and the other
                // methods check before talking to the system.
                rtcSystem = null;

                if (localUserEntered)
                {
                    // The exit is queued on the scheduler with the local copy, since the field is
                    // already null when it runs.
                    scheduler.InsertTaskImmediate(() => closing.LocalUserExit());
                }

                if (closing is IRtcSystemViaProxy proxySystem)
                {
                    proxySystem.ReinitializedEvent -= RtcSystemOnReinitializedEvent;
                }
            }
        }
    }
}
