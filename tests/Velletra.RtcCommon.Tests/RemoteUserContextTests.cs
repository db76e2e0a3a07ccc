/*
 * Checks that a remote participant's context, fetched or created by id through RtcContext, follows
 * the engine once the scheduler runs: connection status and method, received volume, byte and time
 * counters, incoming frames, output gain and receive quality. Each test builds a fresh Rig, so no
 * state carries over between tests. Engine-side changes reach the context only after Step advances
 * the scheduler.
 */
using System.Linq;
using Velletra.Base.Graphics;
using Velletra.Base.Math;
using Xunit;

namespace Velletra.RtcCommon.Tests
{
    public class RemoteUserContextTests
    {
        [Fact]
        public void EntryStatusAndExitReachTheParticipantsContext()
        {
            var rig = new Rig();
            var participant = rig.Engine.RemoteUserEnters("remote-1", RtcModeEnum.Audio, 0.6f);
            // The entry is registered with the engine, but the context only takes on the mode and
            // New status after this scheduler step.
            rig.Step(0.01);
            var remote = rig.Rtc.FindOrBuildRemoteUserContext("remote-1");
            Assert.Equal(RtcModeEnum.Audio, remote.CurrentRtcMode);
            Assert.Equal(RtcConnectionStatus.New, remote.ConnectionStatus.Value);

            participant.ReceivedBytes = 4000;
            participant.SentBytes = 3000;
            participant.LiveTimeSeconds = 12f;
            // The expected received volume of 0.3 is the entry volume 0.6 times this gain of 0.5.
            remote.ChangeGain(0.5f);
            rig.Step(0.1);
            Assert.Equal(RtcConnectionStatus.Connected, remote.ConnectionStatus.Value);
            Assert.Equal(RtcConnectionMethod.Direct, remote.ConnectionMethod.Value);
            Assert.Equal(0.3f, remote.CurrentReceivingVolume.Value);
            Assert.Equal(4000, remote.TotalBytesReceived);
            Assert.Equal(3000, remote.TotalBytesSent);
            Assert.Equal(12f, remote.TotalSecondsLive);

            rig.Engine.RemoteUserLeaves("remote-1");
            rig.Step(0.01);
            // Leaving does not drop the context: the same object is returned and only its status
            // turns to Failed.
            Assert.Same(remote, rig.Rtc.FindOrBuildRemoteUserContext("remote-1"));
            Assert.Equal(RtcConnectionStatus.Failed, remote.ConnectionStatus.Value);
        }

        [Fact]
        public void RemoteFrameReachesOnlyThatParticipantsProvider()
        {
            var rig = new Rig();
            rig.Engine.RemoteUserEnters("remote-1", rig.Both, 0.5f);
            rig.Engine.RemoteUserEnters("remote-2", rig.Both, 0.5f);
            rig.Step(0.01);
            var image = new Image2D(new Int2(320, 180));

            rig.Engine.RemoteUserSendsFrame("remote-1", image);
            rig.Step(0.01);

            // Only the sender's provider gets the image; the other remote and the local provider
            // stay empty.
            Assert.Same(image, ((IImageBasedVideoProvider)rig.Rtc.FindOrBuildRemoteUserContext("remote-1").VideoProvider).Current);
            Assert.Null(((IImageBasedVideoProvider)rig.Rtc.FindOrBuildRemoteUserContext("remote-2").VideoProvider).Current);
            Assert.Null(((IImageBasedVideoProvider)rig.Rtc.LocalVideoProvider).Current);
            // ProcessedFrames holds (participant id, frame index) pairs, so this frame counts as
            // frame 0 of remote-1.
            Assert.Equal(new[] { ("remote-1", 0) }, rig.Engine.ProcessedFrames);
        }

        [Fact]
        public void GainIsClampedToTenAndTinyChangesAreIgnored()
        {
            var rig = new Rig();
            var remote = rig.Rtc.FindOrBuildRemoteUserContext("remote-1");

            // Gain is clamped into 0 to 10, so 15 reaches the engine as 10 and -1 as 0.
            remote.ChangeGain(15f);
            Assert.Equal(10f, rig.Engine.OutputGains["remote-1"]);
            remote.ChangeGain(-1f);
            Assert.Equal(0f, rig.Engine.OutputGains["remote-1"]);
            // A step of 0.005 from 0 is too small to apply, so neither the context value nor the
            // engine gain moves.
            remote.ChangeGain(0.005f);
            Assert.Equal(0f, remote.CurrentGain.Value);
            Assert.Equal(0f, rig.Engine.OutputGains["remote-1"]);
        }

        [Fact]
        public void QualityChangesAtMostOncePerTwoSecondsAndTheLatestValueWins()
        {
            var rig = new Rig();
            var remote = rig.Rtc.FindOrBuildRemoteUserContext("remote-1");
            // Three seconds pass first so the two-second window is already clear and the first
            // change goes out at once.
            rig.Step(3);

            remote.ChangeMaxQuality(2);
            // Inside the window this request is held; the later request for 1 replaces it, so 9
            // never reaches the engine.
            remote.ChangeMaxQuality(9);
            rig.Step(1);
            remote.ChangeMaxQuality(1);
            // At 1.9 s after the first change the held value is still waiting.
            rig.Step(0.9);
            Assert.Equal(new[] { 2 }, rig.Engine.ReceiveQualityChanges.Select(c => c.quality));

            // At 2.1 s the held value 1 is sent and becomes the current maximum.
            rig.Step(0.2);
            Assert.Equal(new[] { 2, 1 }, rig.Engine.ReceiveQualityChanges.Select(c => c.quality));
            Assert.Equal(1, remote.CurrentMaxQuality.Value);

            rig.Step(3);
            // With the window clear this goes out at once, but the engine records 3 for a request
            // of 9.
            remote.ChangeMaxQuality(9);
            Assert.Equal(new[] { 2, 1, 3 }, rig.Engine.ReceiveQualityChanges.Select(c => c.quality));
        }
    }
}
