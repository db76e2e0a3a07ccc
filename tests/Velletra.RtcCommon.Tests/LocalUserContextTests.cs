/*
 * Runs the local user context end to end through a shared rig. Building the user authorizes it and
 * enters a session. Gain, mute and audio-enable changes then show up in the transmitting volume,
 * permission changes are batched into one update, and reauthorization or destruction drives exits
 * and reentries. Reports and updates appear only after rig.Step moves time forward, so most
 * asserts follow a step.
 */
using System.Collections.Generic;
using Xunit;

namespace Velletra.RtcCommon.Tests
{
    public class LocalUserContextTests
    {
        [Fact]
        public void AuthorizedUserEntersAndMuteGainAndReportsFlowThrough()
        {
            var rig = new Rig();
            var local = rig.BuildLocalUser();

            Assert.True(rig.Engine.Entered);
            Assert.Equal("local-1", rig.Engine.LocalConnectionId);
            Assert.Equal("client-user-1", rig.Engine.ClientId);
            Assert.Equal("https://localhost:8443/rtc", rig.Engine.AccessInfo.liveSwitchEndpoint);
            Assert.Equal(rig.Both, rig.Engine.SendPermitted);

            // The test sets the gain to 2 and expects a transmitting volume of 1. The report is
            // read after one tenth of a second, when the local status has arrived.
            local.CurrentGain.Value = 2f;
            rig.Step(0.1);
            Assert.Equal(1f, local.CurrentTransmittingVolume.Value);
            Assert.Equal("Webcam", local.CurrentLiveVideoSource.Value);

            local.Muted.Value = true;
            rig.Step(0.1);
            Assert.True(rig.Engine.SelfMuted);
            Assert.Equal(0f, local.CurrentTransmittingVolume.Value);

            // Mute is cleared first, so the zero volume asserted below comes from disabling the
            // audio source and not from muting.
            local.Muted.Value = false;
            var answers = new List<bool>();
            // Disabling the source answers false through the success callback once a step runs.
            // The error callback is left empty because this test expects no failure.
            local.ChangeAudioSourceEnabled(false, answers.Add, e => { });
            rig.Step(0.1);
            Assert.Equal(new[] { false }, answers);
            Assert.False(local.Enabled.Value);
            Assert.Equal(0f, local.CurrentTransmittingVolume.Value);

            // Destroying the context exits the session exactly once. The exit shows up after a
            // single short step.
            rig.Rtc.DestroyLocalUserContext();
            rig.Step(0.01);
            Assert.False(rig.Engine.Entered);
            Assert.Equal(1, rig.Engine.ExitCount);
        }

        [Fact]
        public void BlankEndpointKeepsTheUserOutAndAudioSourceChangesFail()
        {
            var rig = new Rig();
            // A whitespace-only endpoint still lets authorization run once but keeps the user from
            // entering. Later calls that need a session fail instead of waiting.
            rig.Endpoint = " ";
            var local = rig.BuildLocalUser();
            var failures = new List<string>();

            // The success callback writes "succeeded" into the failures list, so an unexpected
            // success would make the assert below fail.
            local.ChangeAudioSourceEnabled(false, enabled => failures.Add("succeeded"), failures.Add);
            rig.AllowedSend.Value = RtcModeEnum.Audio;
            rig.Step(0.5);
            local.Shutdown();
            rig.Step(0.01);

            Assert.Equal(1, rig.Authorizations);
            Assert.Equal(0, rig.Engine.EnterCount);
            Assert.Equal(new[] { "The local user has not entered a session." }, failures);
            // Enabled stays true, and no mode update or exit is sent, because the user never
            // entered.
            Assert.True(local.Enabled.Value);
            Assert.Equal(0, rig.Engine.ModeUpdateCount);
            Assert.Equal(0, rig.Engine.ExitCount);
        }

        [Fact]
        public void PermissionChangesWithinAFifthOfASecondBecomeOneUpdate()
        {
            var rig = new Rig();
            rig.BuildLocalUser();

            // The send change happens at 0 and the receive change at 0.1. At 0.25 nothing has been
            // sent, and at 0.35 one update carries both. This fits a fifth-of-a-second window that
            // restarts at the latest change (0.1 + 0.2 = 0.3).
            rig.AllowedSend.Value = RtcModeEnum.Audio;
            rig.Step(0.1);
            rig.AllowedRecv.Value = RtcModeEnum.Video;
            rig.Step(0.15);
            Assert.Equal(0, rig.Engine.ModeUpdateCount);

            rig.Step(0.1);
            Assert.Equal(1, rig.Engine.ModeUpdateCount);
            Assert.Equal(RtcModeEnum.Audio, rig.Engine.SendPermitted);
            Assert.Equal(RtcModeEnum.Video, rig.Engine.RecvPermitted);
        }

        [Fact]
        public void ServerRequestAndProxyReinitializationAuthorizeAgain()
        {
            var rig = new Rig();
            rig.BuildLocalUser();

            // After the server asks for authorization, nothing exits within 0.45 seconds. By 0.55
            // the user has exited once and entered a second time.
            rig.Engine.ServerRequestsAuthorization();
            rig.Step(0.45);
            Assert.Equal(0, rig.Engine.ExitCount);
            rig.Step(0.1);
            Assert.Equal(1, rig.Engine.ExitCount);
            Assert.Equal(2, rig.Engine.EnterCount);
            Assert.True(rig.Engine.Entered);

            // Proxy reinitialization authorizes and enters again at once, with no step needed.
            rig.Engine.ProxyReinitializes();
            Assert.Equal(3, rig.Authorizations);
            Assert.Equal(3, rig.Engine.EnterCount);

            // The permission hooks of the earlier entries are gone once the context is destroyed.
            rig.Rtc.DestroyLocalUserContext();
            rig.AllowedSend.Value = RtcModeEnum.Audio;
            rig.Step(0.3);
            // 0.3 seconds is longer than the batching window, so a live hook would have sent an
            // update by now.
            Assert.Equal(0, rig.Engine.ModeUpdateCount);
        }
    }
}
