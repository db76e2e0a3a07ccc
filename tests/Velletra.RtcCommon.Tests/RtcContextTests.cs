/*
 * Drives RtcContext against an engine object and a scheduler. Initialization hands the engine its
 * devices, send mode and license key, and polling every tenth of a second then fills the
 * observable device and volume values. The tests cover device list fetches, device changes run one
 * at a time, local video frames and providers, restarts after repeated discarded inbound packets,
 * and shutdown. Engine callbacks mostly take effect only when the scheduler runs, so asserts
 * usually follow a step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RtcEngine;
using Velletra.Base.Graphics;
using Velletra.Base.Math;
using Velletra.Base.Scheduler;
using Xunit;

namespace Velletra.RtcCommon.Tests
{
    public class RtcContextTests
    {
        [Fact]
        public void InitializeHandsTheEngineItsDevicesModesAndKeyAndPollsEveryTenthOfASecond()
        {
            var rig = new Rig();

            Assert.True(rig.Engine.IsInitialized);
            Assert.Equal(rig.Mic1, rig.Engine.CurrentAudioInput);
            Assert.Equal(rig.Speakers, rig.Engine.CurrentAudioOutput);
            Assert.Equal(rig.Cam1, rig.Engine.CurrentVideoInput);
            Assert.Equal(rig.Both, rig.Engine.SendMode);
            Assert.Equal(LicenseInfo.fmLicenseKey, rig.Engine.LicenseKey);
            Assert.IsType<DirectImageBasedVideoProvider>(rig.Rtc.LocalVideoProvider);

            // 0.09 seconds comes before the first poll, so the values are still null. The next
            // 0.02 crosses the 0.1 mark and fills them.
            rig.Step(0.09);
            Assert.Null(rig.Rtc.CurrentAudioInputSource.Value);
            rig.Step(0.02);
            Assert.Equal(0.5f, rig.Rtc.CurrentInputVolume.Value);
            Assert.Equal(rig.Mic1, rig.Rtc.CurrentAudioInputSource.Value);
            Assert.Equal(rig.Speakers, rig.Rtc.CurrentAudioOutputSink.Value);
            Assert.Equal(rig.Cam1, rig.Rtc.CurrentVideoInputSource.Value);

            // A new microphone level reaches CurrentInputVolume only after the next poll.
            rig.Engine.MicrophoneLevel = 0.8f;
            rig.Step(0.1);
            Assert.Equal(0.8f, rig.Rtc.CurrentInputVolume.Value);
        }

        [Fact]
        public void WithoutAnEngineTheContextStaysInert()
        {
            var scheduler = new Scheduler();
            // With a null engine, RtcSystem becomes RtcSystemUnavailable. No fetch or change
            // callback runs, even after a full second.
            var rtc = new RtcContext(null, scheduler);
            rtc.Initialize(null, null, null, RtcModeEnum.Audio, RtcModeEnum.Audio);
            var answers = 0;

            rtc.FetchAudioInputOptions(list => answers++);
            rtc.ChangeAudioInputDevice(new RtcInputSource { Id = "mic-1" }, d => answers++, e => answers++);
            scheduler.Update(1);

            Assert.IsType<RtcSystemUnavailable>(rtc.RtcSystem);
            Assert.Equal(0, answers);
            Assert.Null(rtc.CurrentAudioInputSource.Value);
        }

        [Fact]
        public void DeviceListsArriveAndANullListArrivesEmpty()
        {
            var scheduler = new Scheduler();
            // The engine is given null for the video list, and the asserts below show it still
            // arrives as an empty array.
            var engine = new StandInRtcEngine(new[] { new RtcInputSource { Id = "mic-1", Name = "Microphone" } }, new RtcOutputSink[0], null);
            var rtc = new RtcContext(engine, scheduler);
            rtc.Initialize(null, null, null, RtcModeEnum.Audio, RtcModeEnum.Audio);
            RtcInputSource[] inputs = null, videos = null;
            RtcOutputSink[] outputs = null;

            // These answers are asserted without any step, so here they arrive synchronously.
            rtc.FetchAudioInputOptions(list => inputs = list);
            rtc.FetchAudioOutputOptions(list => outputs = list);
            rtc.FetchVideoInputOptions(list => videos = list);

            Assert.Equal(new[] { "mic-1" }, inputs.Select(d => d.Id));
            Assert.Empty(outputs);
            Assert.NotNull(videos);
            Assert.Empty(videos);

            // While the engine does not answer, fetches wait; its next answer serves them all.
            var callback = engine.Callback;
            // The callback is captured before the engine shuts down, so the test can answer the
            // waiting fetches itself.
            engine.Shutdown();
            var answers = 0;
            rtc.FetchAudioInputOptions(list => answers += list.Length);
            rtc.FetchAudioInputOptions(list => answers += list.Length);
            Assert.Equal(0, answers);
            callback.ResponseAvailableAudioInputs(new[] { new RtcInputSource { Id = "mic-2" } });
            // Both waiting fetches received the one-entry list: 1 + 1 = 2.
            Assert.Equal(2, answers);
        }

        [Fact]
        public void DeviceChangesSucceedOrFailNamingTheMissingDevice()
        {
            var rig = new Rig();
            var results = new List<string>();

            rig.Rtc.ChangeAudioOutputDevice(rig.Headphones, d => results.Add("out " + d.Id), e => results.Add("out failed"));
            rig.Rtc.ChangeVideoInputDevice(rig.Cam2, d => results.Add("video " + d.Id), e => results.Add("video failed"));
            // mic-9 is unknown to the engine, so this request fails with a message that uses the
            // device's Name. The output and video changes both succeed within one step.
            rig.Rtc.ChangeAudioInputDevice(new RtcInputSource { Id = "mic-9", Name = "Studio mic" }, d => results.Add("in " + d.Id), e => results.Add(e));
            rig.Step(0.01);

            Assert.Equal(new[] { "out spk-2", "video cam-2", "The engine has no audio input named 'Studio mic'." }, results);
            // The audio input stays on Mic1 after the failed change.
            Assert.Equal(rig.Mic1, rig.Engine.CurrentAudioInput);
            Assert.Equal(rig.Headphones, rig.Engine.CurrentAudioOutput);
        }

        [Fact]
        public void AudioChangesRunOneAtATimeAndANewerWaitingRequestFailsTheOlder()
        {
            var rig = new Rig();
            var results = new List<string>();
            var mic3 = new RtcInputSource { Id = "mic-3", Name = "Mic 3" };

            // The first request starts at once; the engine already reports Mic2 before any step.
            // The second waits, and the third replaces it, failing the second with a message that
            // names the newer and the older device. The fourth fails the third the same way, and
            // after the step only the first and fourth succeed.
            rig.Rtc.ChangeAudioInputDevice(rig.Mic2, d => results.Add("first " + d.Id), e => results.Add("first failed"));
            rig.Rtc.ChangeAudioInputDevice(mic3, d => results.Add("second " + d.Id), e => results.Add(e));
            rig.Rtc.ChangeAudioInputDevice(rig.Mic1, d => results.Add("third " + d.Id), e => results.Add(e));
            Assert.Equal(new[] { "Another Input Src change request for Microphone arrived before the request for Mic 3 had time to begin." }, results);
            rig.Rtc.ChangeAudioInputDevice(rig.Mic2, d => results.Add("fourth " + d.Id), e => results.Add("fourth failed"));
            Assert.Equal("Another Input Src change request for Headset arrived before the request for Microphone had time to begin.", results[1]);
            Assert.Equal(rig.Mic2, rig.Engine.CurrentAudioInput);

            rig.Step(0.01);
            Assert.Equal(new[] { "first mic-2", "fourth mic-2" }, results.Skip(2));
            Assert.Equal(rig.Mic2, rig.Engine.CurrentAudioInput);

            // Output changes queue the same way. Headphones apply at once, speakers wait, and both
            // succeed in order after the step.
            rig.Rtc.ChangeAudioOutputDevice(rig.Headphones, d => results.Add("out " + d.Id), e => results.Add("out failed"));
            rig.Rtc.ChangeAudioOutputDevice(rig.Speakers, d => results.Add("out " + d.Id), e => results.Add("out failed"));
            Assert.Equal(rig.Headphones, rig.Engine.CurrentAudioOutput);
            rig.Step(0.01);
            Assert.Equal(new[] { "out spk-2", "out spk-1" }, results.Skip(4));
        }

        [Fact]
        public void LocalFramesReachTheProviderAndAVideoChangeBlanksItAndDropsOldFrames()
        {
            var rig = new Rig();
            var provider = (DirectImageBasedVideoProvider)rig.Rtc.LocalVideoProvider;
            rig.Step(0.1);

            // The first frame reaches the provider and goes to the engine as frame 0, both after a
            // step.
            rig.Rtc.ProvideImageToImageVideoSource(new Image2D(new Int2(640, 360)));
            rig.Step(0.01);
            Assert.Equal(640, provider.Current.Size.X);
            Assert.Equal(new[] { 0 }, rig.Engine.ProcessedFrames.Select(f => f.frame));

            var shown = new List<int>();
            provider.CurrentImageChangedEvent += (im, frame) => shown.Add(frame);
            // Total time becomes 0.199, so the poll at 0.2 falls inside the next step, after the
            // old camera's frame has been handed in.
            rig.Step(0.089);
            // Changing the camera blanks the provider to a 16 by 9 image right away.
            rig.Rtc.ChangeVideoInputDevice(rig.Cam2, d => { }, e => { });
            Assert.Equal(16, provider.Current.Size.X);
            Assert.Equal(9, provider.Current.Size.Y);
            // This frame arrives from the old camera just before the poll that reports the new one.
            rig.Rtc.ProvideImageToImageVideoSource(new Image2D(new Int2(640, 360)));
            rig.Step(0.01);
            // The provider shows only the blank frame, numbered -1. The old camera's frame still
            // reaches the engine as frame 1.
            Assert.Equal(new[] { -1 }, shown);
            Assert.Equal(new[] { 0, 1 }, rig.Engine.ProcessedFrames.Select(f => f.frame));

            rig.Step(0.1);
            rig.Rtc.ProvideImageToImageVideoSource(new Image2D(new Int2(320, 180)));
            rig.Step(0.01);
            // Once the new camera has been reported, frame 2 is shown and FrameIndex moves to 2.
            // The engine's processed list stays at two entries.
            Assert.Equal(new[] { -1, 2 }, shown);
            Assert.Equal(2, provider.FrameIndex);
            Assert.Equal(2, rig.Engine.ProcessedFrames.Count);
        }

        [Fact]
        public void DeferringImagesDropsFourFramesAfterAVideoChange()
        {
            // The flag is static, so the finally block resets it to keep other tests unaffected.
            RtcContext.DeferImagesOnVideoInputChanges = true;
            try
            {
                var rig = new Rig();
                var shown = new List<int>();
                ((IImageBasedVideoProvider)rig.Rtc.LocalVideoProvider).CurrentImageChangedEvent += (im, frame) => shown.Add(frame);
                rig.Rtc.ChangeVideoInputDevice(rig.Cam2, d => { }, e => { });
                rig.Step(0.2);

                // Of the five frames after the change, the first four go to the engine as 0 to 3
                // and are not shown. Only the fifth is shown, as frame 4.
                for (var i = 0; i < 5; i++)
                {
                    rig.Rtc.ProvideImageToImageVideoSource(new Image2D(new Int2(8, 8)));
                    rig.Step(0.01);
                }

                Assert.Equal(new[] { -1, 4 }, shown);
                Assert.Equal(new[] { 0, 1, 2, 3 }, rig.Engine.ProcessedFrames.Select(f => f.frame));
            }
            finally
            {
                RtcContext.DeferImagesOnVideoInputChanges = false;
            }
        }

        [Fact]
        public void DirectVideoEngineObjectAndTheOverrideReachTheLocalProvider()
        {
            var rig = new Rig(directVideo: true);
            // With direct video, the provider exposes the engine's own object instead of taking
            // images.
            var provider = Assert.IsType<DirectObjectVideoProvider>(rig.Rtc.LocalVideoProvider);
            var engineTexture = rig.Engine.GetDirectVideo().Value;
            Assert.NotNull(engineTexture);
            Assert.Same(engineTexture, provider.VideoObject.Value);

            var overrideTexture = new object();
            // An override replaces the engine object in the provider, and passing null restores
            // the engine object.
            rig.Rtc.OverrideDirectLocalVideoSource(overrideTexture);
            Assert.Same(overrideTexture, provider.VideoObject.Value);
            rig.Rtc.OverrideDirectLocalVideoSource(null);
            Assert.Same(engineTexture, provider.VideoObject.Value);
        }

        [Fact]
        public void DiscardingInboundDuringASessionRestartsTheEngineAndReplaysCallsMadeMeanwhile()
        {
            var rig = new Rig();
            rig.BuildLocalUser();
            // A remote participant is needed for the discard restart; the test below shows that
            // without one nothing restarts.
            rig.Engine.RemoteUserEnters("remote-1", RtcModeEnum.Audio, 0.5f);
            rig.Rtc.ChangeAudioInputDevice(rig.Mic2, d => { }, e => { });
            rig.Step(0.15);
            var callback = rig.Engine.Callback;

            // Two discard messages followed by 0.51 seconds leave the engine shut down. Mic2 was
            // requested before this and is expected to be reapplied later.
            rig.Engine.EngineReportsDebugMessage("RTC", "Discarding inbound packet");
            rig.Engine.EngineReportsDebugMessage("RTC", "Discarding inbound packet");
            rig.Step(0.51);
            Assert.False(rig.Engine.IsInitialized);

            RtcOutputSink changed = null;
            // Calls made while the engine is down are held. The output change gets no answer yet,
            // and a report through the old callback is ignored, so the volume stays 0.5.
            rig.Rtc.ChangeAudioOutputDevice(rig.Headphones, d => changed = d, e => { });
            callback.ReportLocalStatus(new LocalUserReportInfo { Volume = 0.9f });
            rig.Step(0.5);
            Assert.Equal(0.5f, rig.Rtc.CurrentInputVolume.Value);
            Assert.Null(changed);

            // At 1.61 seconds after the discards, the engine has been initialized a second time.
            // It reapplies Mic2, reenters, and completes the held output change.
            rig.Step(0.6);
            Assert.Equal(2, rig.Engine.InitializeCount);
            Assert.Equal(rig.Mic2, rig.Engine.CurrentAudioInput);
            Assert.True(rig.Engine.Entered);
            Assert.Equal(rig.Headphones, changed);
            rig.Engine.MicrophoneLevel = 0.7f;
            rig.Step(0.2);
            Assert.Equal(0.7f, rig.Rtc.CurrentInputVolume.Value);

            // A forced restart soon after the last restart is not carried out, and the count stays
            // 2. After 13 more seconds, a second forced restart raises it to 3.
            rig.Rtc.ForceRestartSystem();
            rig.Step(2);
            Assert.Equal(2, rig.Engine.InitializeCount);
            rig.Step(13);
            rig.Rtc.ForceRestartSystem();
            rig.Step(2);
            Assert.Equal(3, rig.Engine.InitializeCount);
        }

        [Fact]
        public void DiscardingInboundWithoutARemoteParticipantRestartsNothing()
        {
            var rig = new Rig();
            rig.BuildLocalUser();

            // The same message with no remote user leaves the engine running after two seconds.
            rig.Engine.EngineReportsDebugMessage("RTC", "Discarding inbound packet");
            rig.Step(2);

            Assert.Equal(1, rig.Engine.InitializeCount);
            Assert.True(rig.Engine.IsInitialized);
        }

        [Fact]
        public void StreamStoppedExternallyIsRaisedOnTheScheduler()
        {
            var rig = new Rig();
            var raised = 0;
            rig.Rtc.ReportStreamStoppedExternallyEvent += () => raised++;

            // The event is raised on the next scheduler step, not inside the engine call.
            rig.Engine.StreamStopsExternally();
            Assert.Equal(0, raised);
            rig.Step(0.01);
            Assert.Equal(1, raised);
        }

        [Fact]
        public void ShutdownClosesContextsStopsPollingAndIgnoresLaterCallbacks()
        {
            var rig = new Rig();
            rig.BuildLocalUser();
            rig.Engine.RemoteUserEnters("remote-1", RtcModeEnum.Audio, 0.5f);
            rig.Step(0.15);
            var remote = rig.Rtc.FindOrBuildRemoteUserContext("remote-1");
            var callback = rig.Engine.Callback;

            // Shutdown closes remote contexts, shuts down the engine and exits the session once.
            rig.Rtc.Shutdown();
            rig.Step(0.01);
            Assert.Equal(RtcConnectionStatus.Closed, remote.ConnectionStatus.Value);
            Assert.False(rig.Engine.IsInitialized);
            Assert.Equal(1, rig.Engine.ExitCount);

            // Reports through the old callback after shutdown change no volume, create no remote
            // context and leave statuses alone.
            callback.ReportLocalStatus(new LocalUserReportInfo { Volume = 0.9f });
            callback.ReportRemoteUserEntry("remote-2", RtcModeEnum.Audio);
            callback.ReportRemoteStatus(new RemoteUserReportInfo { ConnectionId = "remote-1", Status = RtcConnectionStatus.Connected });
            // A fresh callback object shows whether the context still polls the engine: no local
            // status arrives within a second.
            var probe = new RtcSystemCallbackEvents();
            var polls = 0;
            probe.ReportLocalStatusEvent += r => polls++;
            rig.Engine.Initialize(probe, RtcModeEnum.Audio, RtcModeEnum.Audio, null, null, null, null);
            rig.Step(1);

            Assert.Equal(0.5f, rig.Rtc.CurrentInputVolume.Value);
            Assert.Equal(RtcConnectionStatus.Closed, remote.ConnectionStatus.Value);
            // After shutdown, FindOrBuildRemoteUserContext returns null instead of building a
            // context.
            Assert.Null(rig.Rtc.FindOrBuildRemoteUserContext("remote-2"));
            Assert.Equal(0, polls);
        }
    }
}
