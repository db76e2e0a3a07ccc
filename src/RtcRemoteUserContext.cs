/*
 * Tracks one remote participant of an RTC session. It listens to the shared callback events, keeps
 * only reports whose connection id matches its own, and applies them in scheduler tasks as
 * observable settings for status, method, volume and traffic totals. The constructor picks a
 * direct-object or image-based video provider from the RTC system's direct video support, and
 * NotifyEntry binds the direct video object when the user enters. Gain and receive-quality
 * requests are clamped and forwarded to the RTC system, with quality changes rate limited.
 * Shutdown unsubscribes, marks the context Closed and drops the system reference, after which the
 * null checks turn later forwarding into no-ops.
 */
using Velletra.Base.Graphics;
using Velletra.Base.Math;
using Velletra.Base.Scheduler;
using Velletra.Base.Settings;

namespace Velletra.RtcCommon
{
    public class RtcRemoteUserContext : IRtcRemoteUserContext
    {
        private IRtcSystem rtcSystem;
        public RtcModeEnum CurrentRtcMode { get; private set; }
        private RtcSystemCallbackEvents rtcCallback;

        private readonly IScheduler scheduler;


        /// <summary>
        /// Status starts as New; remote reports, NotifyExit (Failed) and Shutdown (Closed) change
        /// it.
        /// </summary>
        public IReadonlySetting<RtcConnectionStatus> ConnectionStatus { get; private set; } = new Setting<RtcConnectionStatus>(RtcConnectionStatus.New);
        public IReadonlySetting<RtcConnectionMethod> ConnectionMethod { get; private set; } = new Setting<RtcConnectionMethod>(RtcConnectionMethod.Unknown);
        /// <summary>
        /// Gain defaults to 1 and is kept within 0..10 by ChangeGain.
        /// </summary>
        public IReadonlySetting<float> CurrentGain { get; private set; } = new Setting<float>(1f);
        public IReadonlySetting<float> CurrentReceivingVolume { get; private set; } = new Setting<float>(0f);

        public IReadonlySetting<int> CurrentMaxQuality { get; private set; } = new Setting<int>(0);
        public string ConnectionId { get; private set; }

        public long TotalBytesSent { get; private set; }
        public long TotalBytesReceived { get; private set; }
        public float TotalSecondsLive { get; private set; }

        public IVideoProvider VideoProvider { get; private set; }
        public RemoteUserReportInfo LastReport { get; private set; }

        public RtcRemoteUserContext(string connectionId, IRtcSystem rtcSystem, RtcSystemCallbackEvents rtcCallback, IScheduler scheduler)
        {
            ConnectionId = connectionId;
            this.rtcSystem = rtcSystem;
            this.rtcCallback = rtcCallback;
            this.scheduler = scheduler;
            CurrentRtcMode = RtcModeEnum.None;


            // The provider type chosen here is later cast back by NotifyEntry and the image
            // callback, so both rely on DirectVideoSupport giving the same answer for the
            // context's lifetime.
            if (rtcSystem.DirectVideoSupport)
            {
                VideoProvider = new DirectObjectVideoProvider();
            }
            else
            {
                VideoProvider = new DirectImageBasedVideoProvider();
            }

            // Both handlers receive events for every connection and filter by ConnectionId;
            // Shutdown removes them.
            rtcCallback.ReportRemoteStatusEvent += RtcCallbackOnReportRemoteStatusEvent;
            rtcCallback.ReportVideoStreamImageEvent += RtcCallbackOnReportVideoStreamImageEvent;
        }

        public void NotifyEntry(RtcModeEnum rtcmode)
        {
            // Pushes the stored gain to the RTC system for this connection on entry.
            rtcSystem.SetOutputGain(ConnectionId, CurrentGain.Value);

            if (rtcSystem.DirectVideoSupport)
            {
                ((VideoProvider as DirectObjectVideoProvider).VideoObject as Setting<object>).BindTo(rtcSystem.GetDirectVideo(ConnectionId));
            }

            this.CurrentRtcMode = rtcmode;
        }

        public void NotifyExit()
        {
            this.ConnectionStatus.AsSetting().Value = RtcConnectionStatus.Failed;
        }

        private void RtcCallbackOnReportVideoStreamImageEvent(string ofConnectionId, int frameIndex, IImage2D image)
        {
            if (rtcSystem.DirectVideoSupport) return;

            if (ofConnectionId == ConnectionId)
            {
                // The image is applied inside a scheduler task inserted with a 0.002 delay, not
                // inside the event handler itself.
                scheduler.InsertTask(2d / 1000d, () =>
                {
                    // When the provider reports NotHandled, the frame is acknowledged to the RTC
                    // system at once; otherwise acknowledgement is left to a later
                    // NotifyVideoImageProcessed call.
                    if ((VideoProvider as DirectImageBasedVideoProvider).SetCurrentImage(image, frameIndex) == DirectImageBasedVideoProvider.FrameHandledState.NotHandled)
                    {
                        NotifyVideoImageProcessed(frameIndex);
                    }
                }, nameof(RtcCallbackOnReportVideoStreamImageEvent));
            }
        }

        private void RtcCallbackOnReportRemoteStatusEvent(RemoteUserReportInfo remoteStatus)
        {
            if (remoteStatus.ConnectionId == ConnectionId)
            {
                // Zero-delay task, so the report is applied when the scheduler runs it rather than
                // inside the event.
                scheduler.InsertTask(0d, () =>
                {
                    // Shutdown may run before this task does; the context then stays Closed.
                    if (rtcSystem == null) return;
                    LastReport = remoteStatus;


                    if (ConnectionStatus.Value == RtcConnectionStatus.New && remoteStatus.Status != RtcConnectionStatus.New)
                    {
                        //Hackfix: When it first changes out of new, on android and iOS, something goes wrong with the microphone level - it switches back 
                        //   to system default levels - so let's just reset that now that everything is connected.
                        rtcSystem.SetOutputGain(ConnectionId, CurrentGain.Value);
                    }

                    // Status is written before the volume check below, so that check sees the new
                    // status: a report still at New leaves the previous volume in place.
                    this.ConnectionStatus.AsSetting().Value = remoteStatus.Status;
                    this.ConnectionMethod.AsSetting().Value = remoteStatus.Method;


                    if (ConnectionStatus.Value != RtcConnectionStatus.New)
                    {
                        //We don't want to change this when connection is New
                        //then backend applies the last valid value for volume - so we don't see flashes of zero
                        this.CurrentReceivingVolume.AsSetting().Value = remoteStatus.Volume;
                    }

                    // Byte counts and live time are copied as reported totals, not summed across
                    // reports.
                    this.TotalBytesReceived = remoteStatus.ReceivedBytes;
                    this.TotalBytesSent = remoteStatus.SentBytes;
                    this.TotalSecondsLive = remoteStatus.LiveTimeSeconds;
                }, nameof(RtcCallbackOnReportRemoteStatusEvent));
            }
        }

        public void NotifyVideoImageProcessed(int frame)
        {
            // Null-conditional so acknowledgements arriving after Shutdown do nothing.
            rtcSystem?.NotifyVideoStreamImageProcessed(ConnectionId, frame);
        }

        public void Shutdown()
        {
            if (rtcCallback != null)
            {
                rtcCallback.ReportRemoteStatusEvent -= RtcCallbackOnReportRemoteStatusEvent;
                rtcCallback.ReportVideoStreamImageEvent -= RtcCallbackOnReportVideoStreamImageEvent;
            }

            this.ConnectionStatus.AsSetting().Value = RtcConnectionStatus.Closed;

            rtcCallback = null;
            rtcSystem = null;
        }

        public void ChangeGain(float vol)
        {
            // Clamps to 0..10; for example 12 becomes 10.
            var newvol = Helpers.Clamp(vol, 0f, 10f);


            // When the new gain matches the current one within the 0.01 tolerance passed to
            // Helpers.Matches, nothing is stored or sent.
            if (!Helpers.Matches(CurrentGain.Value, newvol, 0.01f))
            {
                CurrentGain.AsSetting().Value = newvol;

                rtcSystem?.SetOutputGain(ConnectionId, CurrentGain.Value);
            }
        }

        /// <summary>
        /// Minimum gap, in scheduler time, between two applied quality changes.
        /// </summary>
        private const double MINTIMEBETWEENQUALITYCHANGES = 2d;
        private double lastScheduledQualityChange = 0d;
        private IScheduledHandle scheduledQualityChange = null;

        public void ChangeMaxQuality(int maxqual)
        {
            if (scheduler == null) return;

            // Levels are limited to 0..3.
            var newqual = Helpers.Clamp(maxqual, 0, 3);

            // While a delayed change is pending, newer requests only replace its value, so only
            // the last one requested is applied.
            if (scheduledQualityChange != null)
            {
                scheduledQualityChangeValue = newqual;
                return;
            }

            // For example, with the last change at 9, a call at 11.5 applies at once; a call at 10
            // stores the level and schedules the delayed change for 2 units later. A call at
            // exactly 11 also waits, since the test is strictly greater.
            if (scheduler.CurrentTime > lastScheduledQualityChange + MINTIMEBETWEENQUALITYCHANGES)
            {
                DoChangeQual(newqual);
                lastScheduledQualityChange = scheduler.CurrentTime;
                return;
            }

            scheduledQualityChangeValue = newqual;
            scheduledQualityChange = scheduler.InsertTask(MINTIMEBETWEENQUALITYCHANGES, DoScheduledQualChange, nameof(ChangeMaxQuality));
        }

        /// <summary>
        /// Level for the pending delayed change; -1 until the first one is stored.
        /// </summary>
        private int scheduledQualityChangeValue = -1;

        private void DoScheduledQualChange()
        {
            if (scheduler == null) return;

            // Clearing the handle first lets the next ChangeMaxQuality call decide afresh, and the
            // fire time becomes the new reference for the gap.
            scheduledQualityChange = null;
            lastScheduledQualityChange = scheduler.CurrentTime;

            // Skipped when the pending level equals the current one, though the gap still restarts
            // from now.
            if (this.CurrentMaxQuality.Value == scheduledQualityChangeValue) return;

            DoChangeQual(scheduledQualityChangeValue);
        }

        private void DoChangeQual(int maxquality)
        {
            this.CurrentMaxQuality.AsSetting().Value = maxquality;

            rtcSystem?.SetReceiveQuality(ConnectionId, maxquality);
        }
    }
}
