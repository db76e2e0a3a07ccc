/*
 * Runs a scripted RTC session from start to end. It builds devices and an engine that also plays
 * the server and a remote participant, then initializes the context and lists devices. It then
 * switches microphones, enters a session through an access delegate, mutes, admits a remote user,
 * sends a local video frame and shuts down. Requests are followed by a scheduler Update, which
 * runs the tasks due within the given seconds before the state is printed.
 */
using System;
using System.Linq;
using RtcEngine;
using Velletra.Base.Graphics;
using Velletra.Base.Math;
using Velletra.Base.Scheduler;
using Velletra.Base.Settings;
using Velletra.RtcCommon;

// Joins the library's classes as a game would, with the stand-in RTC engine playing the engine,
// its server and one remote participant. The game loop is Update on the scheduler.
var mic1 = new RtcInputSource { Id = "mic-1", Name = "Built-in Microphone" };
var mic2 = new RtcInputSource { Id = "mic-2", Name = "USB Headset Microphone" };
var speakers = new RtcOutputSink { Id = "spk-1", Name = "Speakers" };
var headphones = new RtcOutputSink { Id = "spk-2", Name = "Headphones" };
var camera = new RtcInputSource { Id = "cam-1", Name = "Webcam" };

var scheduler = new Scheduler();
// The engine answers device-list requests with these arrays as given. It accepts a change only to
// a device found in the matching array, so mic-9 is refused.
var engine = new StandInRtcEngine(new[] { mic1, mic2 }, new[] { speakers, headphones }, new[] { camera });
var rtc = new RtcContext(engine, scheduler);
rtc.Initialize(mic1, speakers, camera, RtcModeEnum.Audio | RtcModeEnum.Video, RtcModeEnum.Audio | RtcModeEnum.Video);

rtc.FetchAudioInputOptions(list => Console.WriteLine("Audio inputs:  " + string.Join(", ", list.Select(d => d.Name))));
rtc.FetchAudioOutputOptions(list => Console.WriteLine("Audio outputs: " + string.Join(", ", list.Select(d => d.Name))));
rtc.FetchVideoInputOptions(list => Console.WriteLine("Video inputs:  " + string.Join(", ", list.Select(d => d.Name))));
scheduler.Update(0.05);

Action<RtcInputSource> changed = d => Console.WriteLine("Changed microphone to: " + d.Name);
Action<string> failed = e => Console.WriteLine("Change failed: " + e);
rtc.ChangeAudioInputDevice(mic2, changed, failed);
scheduler.Update(0.05);
// mic-9 is in neither audio input array. The engine's ChangeAudioInput therefore answers with
// changeSucceeded false and an error text, and mic-2 stays current.
rtc.ChangeAudioInputDevice(new RtcInputSource { Id = "mic-9", Name = "Studio Microphone" }, changed, failed);
scheduler.Update(0.1);
Console.WriteLine($"Current microphone: {rtc.CurrentAudioInputSource.Value?.Name}, input volume: {rtc.CurrentInputVolume.Value:0.00}");

// The game fetches access info from its own server; here the delegate answers with a local endpoint.
RequestRtcAccessInfoDelegate requestAccess = (deviceId, userId, onAccessInfo) =>
{
    Console.WriteLine($"Authorizing user {userId} on device {deviceId}");
    onAccessInfo(deviceId, "client-" + userId, new RtcAccessInfo { liveSwitchEndpoint = "https://localhost:8443/rtc", liveSwitchApplicationName = "example", channelAuthToken = "session-token" });
};
// One setting serves as both allowed-send and allowed-receive, so a change to it affects both. Its
// value, Audio | Video, is 3.
var allowed = new Setting<RtcModeEnum>(RtcModeEnum.Audio | RtcModeEnum.Video);
var local = rtc.BuildLocalUserContext("local-1", "player-1", requestAccess, allowed, allowed);
scheduler.Update(0.2);
// The engine's status poll reports the microphone level times the input gain, which is 0.5 × 1 =
// 0.5 at the defaults. The poll reports 0 once self-muting is on.
Console.WriteLine($"Entered session: {engine.Entered} at {engine.AccessInfo?.liveSwitchEndpoint}, transmitting volume: {local.CurrentTransmittingVolume.Value:0.00}");

local.Muted.Value = true;
scheduler.Update(0.2);
Console.WriteLine($"Muted: engine muted {engine.SelfMuted}, transmitting volume: {local.CurrentTransmittingVolume.Value:0.00}");

engine.RemoteUserEnters("remote-7", RtcModeEnum.Audio | RtcModeEnum.Video, 0.8f);
scheduler.Update(0.2);
var remote = rtc.FindOrBuildRemoteUserContext("remote-7");
// The engine's poll scales the participant's level by any output gain recorded for it. That gives
// 0.8 × 0.5 = 0.4 once SetOutputGain gets 0.5, and 0.8 without a gain.
remote.ChangeGain(0.5f);
scheduler.Update(0.2);
Console.WriteLine($"Remote {remote.ConnectionId}: mode {remote.CurrentRtcMode}, status {remote.ConnectionStatus.Value}, method {remote.ConnectionMethod.Value}, receiving volume {remote.CurrentReceivingVolume.Value:0.00}");

var video = (IImageBasedVideoProvider)rtc.LocalVideoProvider;
video.CurrentImageChangedEvent += (image, frame) => Console.WriteLine($"Local video frame {frame}: {image.Size.X}x{image.Size.Y}");
rtc.ProvideImageToImageVideoSource(new Image2D(new Int2(640, 360)));
scheduler.Update(0.1);

// The engine's Shutdown drops the callback that IsInitialized tests and clears Entered, so the
// engine's later reports reach nothing.
rtc.Shutdown();
scheduler.Update(0.1);
Console.WriteLine($"Shut down: remote status {remote.ConnectionStatus.Value}, engine initialized {engine.IsInitialized}, in session {engine.Entered}");
