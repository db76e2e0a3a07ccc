// Stand-in for the RTC engine (a commercial SDK with its own servers), not a rebuilt engine: it
// answers through the callback kept at Initialize, records what the library asks of it, and lets
// the example and tests play the other side (the server and the other participants).
using System;
using System.Collections.Generic;
using Velletra.Base.Graphics;
using Velletra.Base.Settings;
using Velletra.RtcCommon;

namespace RtcEngine
{
    public class StandInRtcEngine : IRtcSystemViaProxy
    {
        /// <summary>
        /// A remote participant as the stand-in server sees it.
        /// </summary>
        public class Participant
        {
            public float Level;
            public long SentBytes;
            public long ReceivedBytes;
            public float LiveTimeSeconds;
            public int NextFrame;
        }

        private readonly RtcInputSource[] audioInputs;
        private readonly RtcOutputSink[] audioOutputs;
        private readonly RtcInputSource[] videoInputs;
        private readonly bool directVideo;
        private readonly Dictionary<string, ISetting<object>> directVideos = new Dictionary<string, ISetting<object>>();
        private IRtcSystemCallback callback;
        private RtcInputSource currentAudioInput;
        private RtcOutputSink currentAudioOutput;
        private RtcInputSource currentVideoInput;
        private int nextRequestId;
        private int nextLocalFrame;

        public StandInRtcEngine(RtcInputSource[] audioInputs, RtcOutputSink[] audioOutputs, RtcInputSource[] videoInputs, bool directVideo = false)
        {
            this.audioInputs = audioInputs;
            this.audioOutputs = audioOutputs;
            this.videoInputs = videoInputs;
            this.directVideo = directVideo;
        }

        public event EventHandler ReinitializedEvent;

        /// <summary>
        /// The callback kept at Initialize; null after Shutdown.
        /// </summary>
        public IRtcSystemCallback Callback => callback;
        public bool IsInitialized => callback != null;
        public int InitializeCount { get; private set; }
        public RtcModeEnum SendMode { get; private set; }
        public RtcModeEnum RecvMode { get; private set; }
        public string LicenseKey { get; private set; }
        public RtcInputSource CurrentAudioInput => currentAudioInput;
        public RtcOutputSink CurrentAudioOutput => currentAudioOutput;
        public RtcInputSource CurrentVideoInput => currentVideoInput;

        /// <summary>
        /// The level of the simulated microphone, before the input gain.
        /// </summary>
        public float MicrophoneLevel { get; set; } = 0.5f;
        public bool SelfMuted { get; private set; }
        public float InputGain { get; private set; } = 1f;
        public bool AudioSourceEnabled { get; private set; } = true;

        public bool Entered { get; private set; }
        public int EnterCount { get; private set; }
        public int ExitCount { get; private set; }
        public int ModeUpdateCount { get; private set; }
        public string LocalConnectionId { get; private set; }
        public string ClientId { get; private set; }
        public RtcAccessInfo AccessInfo { get; private set; }
        public RtcModeEnum SendPermitted { get; private set; }
        public RtcModeEnum RecvPermitted { get; private set; }

        private readonly Dictionary<string, Participant> participants = new Dictionary<string, Participant>();
        public readonly Dictionary<string, float> OutputGains = new Dictionary<string, float>();
        public readonly List<(string connectionId, int quality)> ReceiveQualityChanges = new List<(string, int)>();
        public readonly List<(string connectionId, int frame)> ProcessedFrames = new List<(string, int)>();

        public int NextUniqueRequestId()
        {
            return nextRequestId++;
        }

        public string GetDeviceId()
        {
            return Environment.MachineName;
        }

        public void Initialize(IRtcSystemCallback callback, RtcModeEnum sendMode, RtcModeEnum recvMode, RtcInputSource initialAudioInput, RtcOutputSink initialAudioOutput, RtcInputSource initialVideoInput, string licenseKey)
        {
            this.callback = callback;
            SendMode = sendMode;
            RecvMode = recvMode;
            currentAudioInput = initialAudioInput;
            currentAudioOutput = initialAudioOutput;
            currentVideoInput = initialVideoInput;
            LicenseKey = licenseKey;
            InitializeCount++;
        }

        public void Shutdown()
        {
            callback = null;
            Entered = false;
        }

        public void LocalUserEnter(string localConnectionId, string localUserId, string clientId, RtcAccessInfo rtcAccessInfo, RtcModeEnum sendPermitted, RtcModeEnum recvPermitted)
        {
            Entered = true;
            EnterCount++;
            LocalConnectionId = localConnectionId;
            ClientId = clientId;
            AccessInfo = rtcAccessInfo;
            SendPermitted = sendPermitted;
            RecvPermitted = recvPermitted;
        }

        public void UpdatePermittedModes(RtcModeEnum sendPermitted, RtcModeEnum recvPermitted)
        {
            ModeUpdateCount++;
            SendPermitted = sendPermitted;
            RecvPermitted = recvPermitted;
        }

        public void LocalUserExit()
        {
            Entered = false;
            ExitCount++;
        }

        public void SetSelfMuting(bool muteSelf)
        {
            SelfMuted = muteSelf;
        }

        public void SetInputGain(float gain)
        {
            InputGain = gain;
        }

        public void ChangeAudioSourceEnabled(bool setEnabled, int requestId)
        {
            if (Entered)
                AudioSourceEnabled = setEnabled;
            callback?.ResponseAudioSourceEnabled(Entered, requestId, AudioSourceEnabled, Entered ? null : "The local user has not entered a session.");
        }

        public void SetOutputGain(string remoteConnectionId, float gain)
        {
            OutputGains[remoteConnectionId] = gain;
        }

        public void SetReceiveQuality(string remoteConnectionId, int maxQualityLevel)
        {
            ReceiveQualityChanges.Add((remoteConnectionId, maxQualityLevel));
        }

        public void ChangeAudioInput(RtcInputSource input, int requestId)
        {
            var error = Select(audioInputs, input, ref currentAudioInput, "audio input");
            callback?.ResponseChangeAudioInputDevice(error == null, requestId, currentAudioInput, error);
        }

        public void ChangeAudioOutput(RtcOutputSink output, int requestId)
        {
            var error = Select(audioOutputs, output, ref currentAudioOutput, "audio output");
            callback?.ResponseChangeAudioOutputDevice(error == null, requestId, currentAudioOutput, error);
        }

        public void ChangeVideoInput(RtcInputSource input, int requestId)
        {
            var error = Select(videoInputs, input, ref currentVideoInput, "video input");
            callback?.ResponseChangeVideoInputDevice(error == null, requestId, currentVideoInput, error);
        }

        /// <summary>
        /// A device the engine has becomes current; for any other the answer is an error message.
        /// </summary>
        private static string Select<T>(T[] devices, T wanted, ref T current, string kind)
        {
            if (Array.IndexOf(devices, wanted) < 0)
                return $"The engine has no {kind} named '{wanted}'.";
            current = wanted;
            return null;
        }

        public void RequestAudioInputs()
        {
            callback?.ResponseAvailableAudioInputs(audioInputs);
        }

        public void RequestAudioOutputs()
        {
            callback?.ResponseAvailableAudioOutputs(audioOutputs);
        }

        public void RequestVideoInputs()
        {
            callback?.ResponseAvailableVideoInputs(videoInputs);
        }

        public void RequestPollStatus()
        {
            callback?.ReportLocalStatus(new LocalUserReportInfo
            {
                Volume = SelfMuted || !AudioSourceEnabled ? 0f : MicrophoneLevel * InputGain,
                CurrentInput = currentAudioInput,
                CurrentOutput = currentAudioOutput,
                CurrentVideoInput = currentVideoInput,
            });
            foreach (var p in participants)
            {
                callback?.ReportRemoteStatus(new RemoteUserReportInfo
                {
                    ConnectionId = p.Key,
                    Status = RtcConnectionStatus.Connected,
                    Method = RtcConnectionMethod.Direct,
                    Volume = p.Value.Level * (OutputGains.TryGetValue(p.Key, out var gain) ? gain : 1f),
                    SentBytes = p.Value.SentBytes,
                    ReceivedBytes = p.Value.ReceivedBytes,
                    LiveTimeSeconds = p.Value.LiveTimeSeconds,
                });
            }
        }

        public bool DirectVideoSupport => directVideo;

        public IReadonlySetting<object> GetDirectVideo(string connectionId = null)
        {
            if (!directVideo)
                return null;
            var key = connectionId ?? "";
            if (!directVideos.TryGetValue(key, out var video))
                directVideos[key] = video = new Setting<object>(new object());
            return video;
        }

        public void NotifyVideoStreamImageProcessed(string connectionId, int frame)
        {
            ProcessedFrames.Add((connectionId, frame));
        }

        public void ProvideImageToImageVideoSource(IImage2D image)
        {
            callback?.ReportVideoStreamImage(LocalConnectionId, nextLocalFrame++, image);
        }

        #region The other side: the server and the other participants

        public Participant RemoteUserEnters(string connectionId, RtcModeEnum mode, float level)
        {
            var participant = new Participant { Level = level };
            participants[connectionId] = participant;
            callback?.ReportRemoteUserEntry(connectionId, mode);
            return participant;
        }

        public void RemoteUserLeaves(string connectionId)
        {
            participants.Remove(connectionId);
            callback?.ReportRemoteUserExit(connectionId);
        }

        public void RemoteUserSendsFrame(string connectionId, IImage2D image)
        {
            callback?.ReportVideoStreamImage(connectionId, participants[connectionId].NextFrame++, image);
        }

        public void ServerRequestsAuthorization()
        {
            callback?.RequestRtcAuthorization();
        }

        public void ProxyReinitializes()
        {
            ReinitializedEvent?.Invoke(this, EventArgs.Empty);
        }

        public void StreamStopsExternally()
        {
            callback?.ReportStreamStoppedExternally();
        }

        public void EngineReportsDebugMessage(string category, string message)
        {
            callback?.DebugMessage(category, message);
        }

        #endregion
    }
}
