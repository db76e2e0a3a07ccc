/*
 * Builds an RtcContext the way a caller would, on a shared Scheduler and an engine that offers two
 * microphones, two speaker sinks and two cameras. The context starts on Mic1, Speakers and Cam1
 * with audio and video allowed both ways. Tests advance time only through Step. BuildLocalUser
 * hands the context a callback that answers access requests at once.
 */
using RtcEngine;
using Velletra.Base.Scheduler;
using Velletra.Base.Settings;

namespace Velletra.RtcCommon.Tests
{
    /// <summary>
    /// Joins the library as a caller does: a scheduler, the stand-in engine, an initialized RtcContext.
    /// </summary>
    internal class Rig
    {
        public readonly RtcInputSource Mic1 = new RtcInputSource { Id = "mic-1", Name = "Microphone" };
        public readonly RtcInputSource Mic2 = new RtcInputSource { Id = "mic-2", Name = "Headset" };
        public readonly RtcOutputSink Speakers = new RtcOutputSink { Id = "spk-1", Name = "Speakers" };
        public readonly RtcOutputSink Headphones = new RtcOutputSink { Id = "spk-2", Name = "Headphones" };
        public readonly RtcInputSource Cam1 = new RtcInputSource { Id = "cam-1", Name = "Webcam" };
        public readonly RtcInputSource Cam2 = new RtcInputSource { Id = "cam-2", Name = "Document camera" };
        public readonly RtcModeEnum Both = RtcModeEnum.Audio | RtcModeEnum.Video;
        public readonly Scheduler Scheduler = new Scheduler();
        public readonly StandInRtcEngine Engine;
        public readonly RtcContext Rtc;
        public readonly Setting<RtcModeEnum> AllowedSend;
        public readonly Setting<RtcModeEnum> AllowedRecv;
        /// <summary>
        /// Read each time the callback runs, so a test can change it between requests to hand out
        /// different access info.
        /// </summary>
        public string Endpoint = "https://localhost:8443/rtc";
        /// <summary>
        /// Counts every run of the callback, so a test can check when the context asks for access
        /// again.
        /// </summary>
        public int Authorizations;

        public Rig(bool directVideo = false)
        {
            Engine = new StandInRtcEngine(new[] { Mic1, Mic2 }, new[] { Speakers, Headphones }, new[] { Cam1, Cam2 }, directVideo);
            Rtc = new RtcContext(Engine, Scheduler);
            // The second device of each kind is left unused here so tests can switch to it.
            Rtc.Initialize(Mic1, Speakers, Cam1, Both, Both);
            // These settings are passed to each local user built below; a test can change them to
            // narrow what that user may send or receive.
            AllowedSend = new Setting<RtcModeEnum>(Both);
            AllowedRecv = new Setting<RtcModeEnum>(Both);
        }

        public IRtcLocalUserContext BuildLocalUser()
        {
            return Rtc.BuildLocalUserContext("local-1", "user-1", (deviceId, userId, onAccessInfo) =>
            {
                Authorizations++;
                // The callback answers synchronously, passing the device id back unchanged and a
                // client id of "client-" plus the user id, so user-1 gives client-user-1.
                onAccessInfo(deviceId, "client-" + userId, new RtcAccessInfo { liveSwitchEndpoint = Endpoint, channelAuthToken = "token" });
            }, AllowedSend, AllowedRecv);
        }

        public void Step(double seconds)
        {
            // Runs whatever scheduled work falls due as the given number of seconds pass.
            Scheduler.Update(seconds);
        }
    }
}
