/*
 * Wraps an IRtcSystem: it attaches handlers to the system's callback events, forwards device
 * queries and device changes to it, and turns the replies back into caller callbacks and settings.
 * Most replies are moved onto the scheduler before they touch state. A task repeating every 0.1 s
 * asks the system for status reports, which feed the Current* settings. Device changes run one at
 * a time per device kind, with at most one waiting request, and are matched to their replies by
 * request id. A restart shuts the system down, initializes it again with the last devices in use,
 * and replays calls that arrived in between; Initialize must run before use and Shutdown detaches
 * everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velletra.Base.Collections;
using Velletra.Base.Core;
using Velletra.Base.Graphics;
using Velletra.Base.Settings;
using Velletra.Base.Scheduler;
using Velletra.Base.Math;

namespace Velletra.RtcCommon
{
	public class RtcContext : IRtcContext
	{
		#region Constants

		// time between RTC status reports (in seconds)
		private static double reportFrequency = 0.1;

		/// <summary>
		/// Source of the request ids for device changes; it is static, so ids keep increasing
		/// across every RtcContext instance, and each reply is matched by the id handed to the
		/// system.
		/// </summary>
		private static int requestNumber = 0;

		/// <summary>
		/// Callbacks waiting for a device-change reply. Only one of SuccessInput and SuccessOutput
		/// is set, depending on the constructor used; the reply handlers call the one matching
		/// their device kind with ?., so the other being null is fine.
		/// </summary>
		private class JobRequest
		{
			public Action<RtcInputSource> SuccessInput;
			public Action<RtcOutputSink> SuccessOutput;

			public Action<String> Failure;
			
			public JobRequest(Action<RtcInputSource> success,  Action<String> failure)
			{
				this.SuccessInput = success;
				this.Failure = failure;
			}

			public JobRequest(Action<RtcOutputSink> success, Action<String> failure)
			{
				this.SuccessOutput = success;
				this.Failure = failure;
			}
		}

		/// <summary>
		/// A video input change waiting to run, holding the wanted source and the wrapped callbacks
		/// built in ChangeVideoInputDevice.
		/// </summary>
		private class RtcVideoChangeRequest
		{
			public RtcInputSource InputSrc;
			public Action<RtcInputSource> Success;
			public Action<String> Failure;

			public RtcVideoChangeRequest(RtcInputSource inputSrc, Action<RtcInputSource> success, Action<String> failure)
			{
				this.InputSrc = inputSrc;
				this.Success = success;
				this.Failure = failure;
			}
		}

		private class RtcInputChangeRequest
		{
			public RtcInputSource InputSrc;
			public Action<RtcInputSource> Success;
			public Action<String> Failure;

			public RtcInputChangeRequest(RtcInputSource inputSrc, Action<RtcInputSource> success, Action<String> failure)
			{
				this.InputSrc = inputSrc;
				this.Success = success;
				this.Failure = failure;
			}
		}


		private class RtcOutputChangeRequest
		{
			public RtcOutputSink OutputSink;
			public Action<RtcOutputSink> Success;
			public Action<String> Failure;
			
			public RtcOutputChangeRequest(RtcOutputSink outputSink, Action<RtcOutputSink> success, Action<String> failure)
			{
				this.OutputSink = outputSink;
				this.Success = success;
				this.Failure = failure;
			}
		}

		public delegate void ReportStreamStoppedExternallyEventDelegate();

		/// <summary>
		/// Seconds between shutting the system down and initializing it again in
		/// ForceRestartSystem.
		/// </summary>
		public static float RestartDelay = 1F;
		/// <summary>
		/// When true, ExecVideoChange makes the next four local frames after a video input change
		/// be acknowledged and dropped instead of shown.
		/// </summary>
		public static bool DeferImagesOnVideoInputChanges = false;
		#endregion

		#region Fields

		private IRtcSystem rtcSystem;
		private RtcSystemCallbackEvents rtcCallbacks;
		private readonly IScheduler scheduler;

		private IScheduledHandle pollingSchedulerHandle;

		/// <summary>
		/// Devices last requested or last reported as active by a change reply; ForceRestartSystem
		/// initializes the system with these, so a restart keeps the current devices.
		/// </summary>
		private RtcInputSource lastSetAudioSource;
		private RtcOutputSink lastSetAudioOutput;
		private RtcInputSource lastSetVideoSource;
		/// <summary>
		/// When non-null, this object replaces the system's own direct video in LocalVideoProvider;
		/// see OverrideDirectLocalVideoSource.
		/// </summary>
		private readonly ISetting<Object> localDirectVideoOverride = new Setting<Object>(null);

		//RTC statuses

		private List<Action<RtcInputSource[]>> inputSourceCbs = new List<Action<RtcInputSource[]>>();
		/// <summary>
		/// Like inputSourceCbs, holds callers waiting for the next device list; one reply answers
		/// every waiting caller and the list is then emptied.
		/// </summary>
		private List<Action<RtcOutputSink[]>> outputSourceCbs = new List<Action<RtcOutputSink[]>>();
		private List<Action<RtcInputSource[]>> videoInputSourceCbs = new List<Action<RtcInputSource[]>>();

		/// <summary>
		/// Written from the system's local status reports, which DoPollStatus requests; the handler
		/// writes through As() because the public type is read-only.
		/// </summary>
		public IReadonlySetting<RtcInputSource> CurrentAudioInputSource { get; private set; } = new Setting<RtcInputSource>();
		public IReadonlySetting<RtcOutputSink> CurrentAudioOutputSink { get; private set; } = new Setting<RtcOutputSink>();
		public IReadonlySetting<RtcInputSource> CurrentVideoInputSource { get; private set; } = new Setting<RtcInputSource>();
		public IReadonlySetting<Single> CurrentInputVolume { get; private set; } = new Setting<Single>();
		/// <summary>
		/// Chosen in Initialize: a direct-object provider when the system supports direct video,
		/// otherwise an image-based one fed frame by frame by Recv_VideoStreamImage.
		/// </summary>
		public IVideoProvider LocalVideoProvider {get;private set;} = null;

		private RtcModeEnum currentSendMode;
		private RtcModeEnum currentRecvMode;

		/// <summary>
		/// isRestarting covers the time from Shutdown to the new Initialize and makes public calls
		/// queue themselves in afterRestartQueue; restartRecently blocks another restart for 15 s
		/// after one starts; restartPending stops Recv_DebugMessage from scheduling a second
		/// restart before the first runs.
		/// </summary>
		private bool isRestarting = false;
		private bool restartRecently = false;
		private bool restartPending = false;
		/// <summary>
		/// Reply callbacks keyed by request id; an entry is removed when its reply arrives, and
		/// replies with unknown ids are ignored.
		/// </summary>
		private Dictionary<Int32, JobRequest> requestedJobResults = new Dictionary<Int32, JobRequest>();
		private List<Action> afterRestartQueue = new List<Action>();

		//Input and Output Jobs
		private RtcInputChangeRequest queuedInputChangeReq = null;
		/// <summary>
		/// True from the start of an audio input change until its reply's callback runs; while it
		/// is set, a new request waits in queuedInputChangeReq. The output and video flags below
		/// work the same way.
		/// </summary>
		private Boolean execingInputChange = false;
		//Deferring Images After An input Change
		private Int32 videoInputChangeDeferredImageCount = 0;

		private RtcOutputChangeRequest queuedOutChangeReq = null;
		private Boolean execingOutputChange = false;

		private RtcVideoChangeRequest queuedVideoChangeRequest = null;
		private Boolean execingVideoChange = false;

		private IRtcLocalUserContext localRtc;

		/// <summary>
		/// Remote contexts keyed by connection id; FindOrBuildRemoteUserContext builds them on
		/// demand and they stay until Shutdown.
		/// </summary>
		private Dictionary<String, IRtcRemoteUserContext> remoteRtcs = new Dictionary<string, IRtcRemoteUserContext>();

		public string GetDeviceId()
		{
			// Falls back to a fixed text when the system is gone after Shutdown or returns null.
			return rtcSystem?.GetDeviceId() ?? "UnknownDeviceId";
		}

		public IRtcSystem RtcSystem => rtcSystem;
		#endregion

		#region Constructors
		public RtcContext(IRtcSystem sys, IScheduler scheduler)
		{
			// A null system is replaced by RtcSystemUnavailable, so rtcSystem stays non-null until
			// Shutdown clears it.
			this.rtcSystem = sys ?? new RtcSystemUnavailable();
			this.rtcCallbacks = new RtcSystemCallbackEvents();
			this.scheduler = scheduler;
		}

		public void Initialize(RtcInputSource audioInput, RtcOutputSink outputSink, RtcInputSource videoInput, RtcModeEnum sendMode, RtcModeEnum recvMode)
		{
			// Handlers are attached before the system is initialized, so events it raises during
			// Initialize already reach them.
			this.rtcCallbacks.DebugMessageEvent += Recv_DebugMessage;
			this.rtcCallbacks.FailureEvent += Recv_Failure;

			this.rtcCallbacks.ResponseChangeAudioInputDeviceEvent += Recv_ResponseChangeAudioInputDevice;
			this.rtcCallbacks.ResponseChangeAudioOutputDeviceEvent += Recv_ResponseChangeAudioOutputDevice;
			this.rtcCallbacks.ResponseChangeVideoInputDeviceEvent += Recv_ResponseChangeVideoInputDevice;

			this.rtcCallbacks.ReportVideoStreamImageEvent += Recv_VideoStreamImage;

			this.rtcCallbacks.ResponseAvailableVideoInputsEvent += Recv_AvailableVideoInputs;
			this.rtcCallbacks.ResponseAvailableAudioOutputsEvent += Recv_AvailableAudioOutputs;
			this.rtcCallbacks.ResponseAvailableAudioInputsEvent += Recv_AvailableAudioInputs;
			this.rtcCallbacks.ReportLocalStatusEvent += Recv_ReportLocalStatus;

			this.rtcCallbacks.ReportRemoteUserEntryEvent += RtcCallbackOnReportRemoteUserEntryEvent;
			this.rtcCallbacks.ReportRemoteUserExitEvent += RtcCallbackOnReportRemoteUserExitEvent;

			this.rtcCallbacks.ReportStreamStoppedExternallyEvent += RtcCallbackOnReportStreamStoppedExternally;

			// Kept for ForceRestartSystem, which initializes again with the same devices.
			this.lastSetAudioSource = audioInput;
			this.lastSetAudioOutput = outputSink;
			this.lastSetVideoSource = videoInput;

			this.currentSendMode = sendMode;
			this.currentRecvMode = recvMode;

			this.rtcSystem.Initialize(rtcCallbacks, currentSendMode, currentRecvMode, audioInput, outputSink, videoInput, LicenseInfo.fmLicenseKey);

			// With direct video, the shown object is the override when one is set and the system's
			// own direct video otherwise, as picked by ovr ?? lv.
			if (this.rtcSystem.DirectVideoSupport)
			{
				var dvs = new MultiTranslatingSetting<object, object, object>(localDirectVideoOverride,this.rtcSystem.GetDirectVideo(), (object ovr,object lv) => ovr??lv);
				var direct = new DirectObjectVideoProvider();
				LocalVideoProvider = direct;
				direct.VideoObject.BindTo(dvs);
			}
			else
			{
				LocalVideoProvider = new DirectImageBasedVideoProvider();
			}

			// Starts the self-repeating status poll; each DoPollStatus run schedules the next one.
			pollingSchedulerHandle = scheduler.InsertTask(reportFrequency, DoPollStatus, nameof(Initialize));
		}

		void Recv_DebugMessage(String category, String message)
		{
			scheduler.InsertTaskImmediate(() => 
			{
				DebugOutput.Out(category, message);

				// A "Discarding inbound " message, while a local context and at least one remote
				// context exist, schedules a restart only when none is running, pending or recent;
				// restartPending keeps further such messages from scheduling more.
				if (this.isRestarting == false && restartPending == false && this.restartRecently == false &&
					this.localRtc != null && this.rtcSystem != null && this.remoteRtcs.Any() &&
					message.Contains("Discarding inbound "))
				{
					DebugOutput.Warning("Received an RTC failure message; triggering a full RTC Restart in .5 seconds...");

					restartPending = true;
					scheduler.InsertTask(.5, () => ForceRestartSystem(), nameof(Recv_DebugMessage));
				}
			}, nameof(Recv_DebugMessage));
		}

		/// <summary>
		/// Restarts in two steps: Shutdown now, then Initialize after RestartDelay seconds with the
		/// last-used devices and modes. Returns at once if the system is gone, a restart is
		/// running, or one began within the last 15 s.
		/// </summary>
		public void ForceRestartSystem()
		{
			if (this.rtcSystem == null)
				return;

			if (this.isRestarting == true)
			{
				return;
			}

			if (this.restartRecently == true)
			{
				return;
			}

			// Opens a 15 s window in which further restart requests are ignored.
			this.restartRecently = true;
			scheduler.InsertTask(15, () =>
			{
				this.restartRecently = false;
			}, nameof(ForceRestartSystem));

			// From here until the delayed task finishes, public calls queue themselves in
			// afterRestartQueue instead of reaching the stopped system.
			this.isRestarting = true;

			this.rtcSystem.Shutdown();

			scheduler.InsertTask(RestartDelay, () =>
			{
				// Shutdown may have run during the delay.
				if (this.rtcSystem == null)
					return;

				try
				{
					this.rtcSystem.Initialize(rtcCallbacks, currentSendMode, currentRecvMode, this.lastSetAudioSource, this.lastSetAudioOutput, this.lastSetVideoSource, LicenseInfo.fmLicenseKey);
					// The local context is asked to set itself up again on the freshly initialized
					// system.
					this.localRtc?.Reestablish();

					//Resume status polling.
					if (this.pollingSchedulerHandle == null)
					{
						DebugOutput.Log("Restarting RTC status polling after RTC restart.");
						// A DoPollStatus run during a restart clears the handle and stops
						// repeating, so polling is restarted here only in that case.
						this.pollingSchedulerHandle = scheduler.InsertTask(reportFrequency, DoPollStatus, nameof(ForceRestartSystem));
					}
				}
				finally
				{
					// Runs even when initializing throws, so the flags are cleared and queued
					// calls are not lost.
					this.restartPending = false;
					this.isRestarting = false;

					// The queue is swapped for a new list before replaying, so the loop works on
					// its own copy; with isRestarting now false the replayed calls go straight
					// through, and a failing call is logged while the rest still run.
					var calls = this.afterRestartQueue.ToList();
					this.afterRestartQueue = new List<Action>();

					foreach (var c in calls)
					{
						try
						{
							c();
						}
						catch (Exception e)
						{
							DebugOutput.Info($"Error while procesing calls made during an Rtc restart ({c}): {e}");
						}
					}
				}
			}, nameof(ForceRestartSystem));
		}

		private void Recv_Failure(String location, String message)
		{
			scheduler.InsertTaskImmediate(() => DebugOutput.Warning("Rtc System Failure in " + location + ": " + message), nameof(Recv_Failure));
		}

		/// <summary>
		/// Matches the reply to its request by id. The last video source is set to the device the
		/// system reports as active, on failure too, so a later restart uses that device.
		/// </summary>
		void Recv_ResponseChangeVideoInputDevice(Boolean changesucceeded, Int32 requestid, RtcInputSource activedevice, String errormsg)
		{
			scheduler.InsertTaskImmediate(() => 
			{
				if (requestedJobResults.TryGetValue(requestid, out var value))
				{
					requestedJobResults.Remove(requestid);
					this.lastSetVideoSource = activedevice;

					if (changesucceeded)
					{
                        value.SuccessInput?.Invoke(activedevice);
					}
					else
					{
                        value.Failure?.Invoke(errormsg);
					}
				}
			}, nameof(Recv_ResponseChangeVideoInputDevice));
        }

		/// <summary>
		/// Same pattern for the audio output: only known ids are handled, and lastSetAudioOutput is
		/// updated on success and on failure.
		/// </summary>
		void Recv_ResponseChangeAudioOutputDevice(Boolean changesucceeded, Int32 requestid, RtcOutputSink activedevice, String errormsg)
		{
			scheduler.InsertTaskImmediate(() => 
			{
				if (requestedJobResults.TryGetValue(requestid, out var value))
				{
					requestedJobResults.Remove(requestid);
					this.lastSetAudioOutput = activedevice;

					if (changesucceeded)
					{
                        value.SuccessOutput?.Invoke(activedevice);
					}
					else
					{
                        value.Failure?.Invoke(errormsg);
					}
				}
			}, nameof(Recv_ResponseChangeAudioOutputDevice));
        }

		/// <summary>
		/// Same pattern for the audio input; the callbacks invoked are the wrapped ones from
		/// ChangeAudioInputDevice, which clear the busy flag and start any waiting change.
		/// </summary>
		void Recv_ResponseChangeAudioInputDevice(Boolean changesucceeded, Int32 requestid, RtcInputSource activedevice, String errormsg)
		{
			scheduler.InsertTaskImmediate(() => 
			{
				if (requestedJobResults.TryGetValue(requestid, out var value))
				{
					requestedJobResults.Remove(requestid);
					this.lastSetAudioSource = activedevice;

					if (changesucceeded)
					{
                        value.SuccessInput?.Invoke(activedevice);
					}
					else
					{
                        value.Failure?.Invoke(errormsg);
					}
				}
			}, nameof(Recv_ResponseChangeAudioInputDevice));
        }

		/// <summary>
		/// Used only without direct video support. Frames for another connection are dropped here;
		/// a frame with no connection id is treated as local.
		/// </summary>
		private void Recv_VideoStreamImage(String ofconnectionid, Int32 frameindex, IImage2D image)
		{
			if (rtcSystem.DirectVideoSupport)
				return;

			if (string.IsNullOrWhiteSpace(ofconnectionid) == false)
			{
				if (ofconnectionid != this.localRtc?.LocalConnectionId)
				{
					return;
				}
			}

			// The source at arrival is captured so the delayed task can tell whether the input
			// changed in between.
			var videoInputSrc = CurrentVideoInputSource.Value;

			// Handled 2 ms later on the scheduler. Each branch that does not hand the frame to the
			// provider acknowledges it, so the system can move on.
			scheduler.InsertTask(2 / 1000.0, () =>
			{
				if (this.rtcSystem == null)
					return;

				// After a video input change with DeferImagesOnVideoInputChanges set, the counter
				// starts at 4: frames one to four are acknowledged and dropped, and the fifth is
				// shown.
				if (videoInputChangeDeferredImageCount > 0)
				{
					videoInputChangeDeferredImageCount--;
					NotifyLocalVideoImageProcessed(frameindex);
				}
				else
				{
					//Check the video input source for changes, so that we don't process images that we don't need to process any more.
					if (object.Equals(videoInputSrc, this.CurrentVideoInputSource.Value) && execingVideoChange == false)
					{
						//Display the image right away
						if (string.IsNullOrEmpty(ofconnectionid) || ofconnectionid == LocalConnectionId)
						{
							// The cast holds because Initialize chose the image-based provider
							// when direct video is unsupported. A NotHandled result means the
							// provider did not take the frame, so it is acknowledged at once.
							if ((this.LocalVideoProvider as DirectImageBasedVideoProvider).SetCurrentImage(image, frameindex) == DirectImageBasedVideoProvider.FrameHandledState.NotHandled)
								NotifyLocalVideoImageProcessed(frameindex);
						}
					}
					else
					{
						//Notifying here so the RTC will move onto the next frame.
						NotifyLocalVideoImageProcessed(frameindex);
						//Ignore this image because we are strictly displaying the selected video input source.
					}
				}
			}, nameof(Recv_VideoStreamImage));
		}

		void Recv_AvailableVideoInputs(RtcInputSource[] sources)
		{
			// Runs on the calling thread without the scheduler. A null list becomes an empty
			// array; every waiting caller gets the same array, then the waiting list is emptied.
			var cachedVideoInputSources = sources ?? new RtcInputSource[0];
			this.videoInputSourceCbs.ForEach(cb =>
			{
				cb?.Invoke(cachedVideoInputSources);
			});
			this.videoInputSourceCbs.Clear();
		}

		void Recv_AvailableAudioOutputs(RtcOutputSink[] sinks)
		{
			// Same as the video list reply, for audio outputs.
			var cachedOutputSinks = sinks ?? new RtcOutputSink[0];
			outputSourceCbs.ForEach(cb =>
			{
				cb?.Invoke(cachedOutputSinks);
			});
			outputSourceCbs.Clear();
		}

		void Recv_AvailableAudioInputs(RtcInputSource[] sources)
		{
			// Same as the video list reply, for audio inputs.
			var cachedInputSources = sources ?? new RtcInputSource[0];
			
			this.inputSourceCbs.ForEach(cb =>
			{
				cb?.Invoke(cachedInputSources);
			});
			this.inputSourceCbs.Clear();
		}

		void RtcCallbackOnReportRemoteUserEntryEvent(String remoteconnectionid, RtcModeEnum rtcmode)
		{
			// Entry and exit both build a context for an unknown id, so an exit seen first still
			// has a context to notify.
			scheduler.InsertTaskImmediate(()=>FindOrBuildRemoteUserContext(remoteconnectionid).NotifyEntry(rtcmode), nameof(RtcCallbackOnReportRemoteUserEntryEvent));
		}

		void RtcCallbackOnReportRemoteUserExitEvent(String remoteconnectionid)
		{
			scheduler.InsertTaskImmediate(() => FindOrBuildRemoteUserContext(remoteconnectionid).NotifyExit(), nameof(RtcCallbackOnReportRemoteUserExitEvent));
		}

		public event ReportStreamStoppedExternallyEventDelegate ReportStreamStoppedExternallyEvent;

		void RtcCallbackOnReportStreamStoppedExternally()
		{
			scheduler.InsertTaskImmediate(() => ReportStreamStoppedExternallyEvent?.Invoke(), nameof(RtcCallbackOnReportStreamStoppedExternally));
		}

		void Recv_ReportLocalStatus(LocalUserReportInfo localuserreport)
		{
			scheduler.InsertTaskImmediate(() => 
			{
				// While a restart runs the report is ignored, leaving the settings at their last
				// values.
				if (this.isRestarting)
				{
					//This can occur if we crash, and are auto restareted.
					return;
				}

				this.CurrentInputVolume.As().Value = localuserreport.Volume;
				this.CurrentAudioInputSource.As().Value = localuserreport.CurrentInput;
				this.CurrentAudioOutputSink.As().Value = localuserreport.CurrentOutput;
				this.CurrentVideoInputSource.As().Value = localuserreport.CurrentVideoInput;
			}, nameof(Recv_ReportLocalStatus));
		}

		#endregion

		#region Methods

		/// <summary>
		/// During a restart the call is queued and repeated afterwards. Otherwise the callback
		/// waits in inputSourceCbs until Recv_AvailableAudioInputs answers the request.
		/// </summary>
		public void FetchAudioInputOptions(Action<RtcInputSource[]> inputsCb)
		{
			if (this.isRestarting)
			{
				this.afterRestartQueue.Add(()=>FetchAudioInputOptions(inputsCb));
				return;
			}

			inputSourceCbs.Add(inputsCb);
			rtcSystem.RequestAudioInputs();
		}

		public void FetchAudioOutputOptions(Action<RtcOutputSink[]> outputsCb)
		{
			if (this.isRestarting)
			{
				this.afterRestartQueue.Add(()=>FetchAudioOutputOptions(outputsCb));
				return;
			}

			outputSourceCbs.Add(outputsCb);
			rtcSystem.RequestAudioOutputs();
		}

		public void FetchVideoInputOptions(Action<RtcInputSource[]> inputsCb)
		{
			if (this.isRestarting)
			{
				this.afterRestartQueue.Add(() => FetchVideoInputOptions(inputsCb));
				return;
			}

			videoInputSourceCbs.Add(inputsCb);
			rtcSystem.RequestVideoInputs();
		}

		/// <summary>
		/// Acknowledges a local frame so the system can send the next one. Negative frame numbers
		/// are ignored, as is any call after Shutdown; during a restart the acknowledgement is
		/// queued.
		/// </summary>
		public void NotifyLocalVideoImageProcessed(Int32 frame)
		{
			if (frame < 0)
				return;

			if (rtcSystem == null)
				return;

			if (this.isRestarting)
			{
				afterRestartQueue.Add(() => NotifyLocalVideoImageProcessed(frame));
				return;
			}

			rtcSystem.NotifyVideoStreamImageProcessed(LocalConnectionId, frame);
		}

		/// <summary>
		/// Runs one audio input change at a time. Example: A is running and B waits when C arrives;
		/// B fails with a message and C takes its place, then A's reply clears the busy flag, calls
		/// A's callback and starts C.
		/// </summary>
		public void ChangeAudioInputDevice(RtcInputSource inputSource, Action<RtcInputSource> success, Action<String> failure)
		{
			if (this.isRestarting)
			{
				afterRestartQueue.Add(() => ChangeAudioInputDevice(inputSource, success, failure));
				return;
			}

			// On success or failure the queued request, if any, is started.
			void StartQueued()
			{
				if (queuedInputChangeReq != null)
				{
					ExecInputChange(queuedInputChangeReq);
					queuedInputChangeReq = null;
				}
			}

			// These wrapped callbacks are what ExecInputChange registers, so each reply both
			// reports to the caller and advances the queue.
			RtcInputChangeRequest request = new RtcInputChangeRequest(inputSource, (RtcInputSource ris) =>
			{
				execingInputChange = false;
				success(ris);
				StartQueued();
			}, (String err) =>
			{
				execingInputChange = false; failure(err);
				StartQueued();
			});

			if (execingInputChange == false)
			{
				ExecInputChange(request);
			}
			else
			{
				// Only one request can wait. A newer request fails the older waiting one and takes
				// its place. The older one leaves the queue before its failure runs, and the busy
				// flag that this failure clears is set again, as the running change goes on.
				var superseded = queuedInputChangeReq;
				queuedInputChangeReq = null;
				if (superseded != null)
					superseded.Failure($"Another Input Src change request for {inputSource.Name} arrived before the request for {superseded.InputSrc.Name} had time to begin.");
				execingInputChange = true;
				queuedInputChangeReq = request;
			}
		}
		
		/// <summary>
		/// Marks the change as running, registers its callbacks under a fresh id and hands that id
		/// to the system, whose reply Recv_ResponseChangeAudioInputDevice matches.
		/// </summary>
		private void ExecInputChange(RtcInputChangeRequest req)
		{
			execingInputChange = true;
			Int32 requestId = requestNumber++;
			requestedJobResults[requestId] = new JobRequest(req.Success, req.Failure);
			this.rtcSystem.ChangeAudioInput(req.InputSrc, requestId);
		}

		/// <summary>
		/// Same scheme of one running and one waiting request as ChangeAudioInputDevice, for the
		/// audio output.
		/// </summary>
		public void ChangeAudioOutputDevice(RtcOutputSink outputSink, Action<RtcOutputSink> success, Action<String> failure)
		{
			if (this.isRestarting)
			{
				afterRestartQueue.Add(() => ChangeAudioOutputDevice(outputSink, success, failure));
				return;
			}

			void StartQueued()
			{
				if (queuedOutChangeReq != null)
				{
					ExecOutputChange(queuedOutChangeReq);
					queuedOutChangeReq = null;
				}
			}

			RtcOutputChangeRequest request = new RtcOutputChangeRequest(outputSink, (RtcOutputSink ris) =>
			{
				execingOutputChange = false;
				success(ris);
				StartQueued();
			}, (String err) =>
			{
				execingOutputChange = false; failure(err);
				StartQueued();
			});

			if (!execingOutputChange)
			{
				ExecOutputChange(request);
			}
			else
			{
				var superseded = queuedOutChangeReq;
				queuedOutChangeReq = null;
				if (superseded != null)
					superseded.Failure($"Another Output Src change request for {outputSink.Name} arrived before the request for {superseded.OutputSink.Name} had time to begin.");
				execingOutputChange = true;
				queuedOutChangeReq = request;
			}
		}

		private void ExecOutputChange(RtcOutputChangeRequest req)
		{
			execingOutputChange = true;
			Int32 requestId = requestNumber++;
			requestedJobResults[requestId] = new JobRequest(req.Success, req.Failure);
			this.rtcSystem.ChangeAudioOutput(req.OutputSink, requestId);
		}

		/// <summary>
		/// Same scheme for the video input; here StartQueued empties the waiting slot before
		/// starting the request.
		/// </summary>
		public void ChangeVideoInputDevice(RtcInputSource inputSource, Action<RtcInputSource> success, Action<String> failure)
		{
			if (isRestarting)
			{
				afterRestartQueue.Add(() => ChangeVideoInputDevice(inputSource, success, failure));
				return;
			}
			
			void StartQueued()
			{
				if (queuedVideoChangeRequest != null)
				{
					var r = queuedVideoChangeRequest;
					queuedVideoChangeRequest = null;
					ExecVideoChange(r);
				}
			}

			RtcVideoChangeRequest request = new RtcVideoChangeRequest(inputSource, (RtcInputSource ris) =>
			{
				execingVideoChange = false;
				success(ris);
				StartQueued();
			},(String err) => 
			{
				execingVideoChange = false; failure(err);
				StartQueued();
			});

			if (!execingVideoChange)
			{
				ExecVideoChange(request);
			}
			else
			{
				var superseded = queuedVideoChangeRequest;
				queuedVideoChangeRequest = null;
				if (superseded != null)
					superseded.Failure($"Another Video Src change request for {inputSource.Name} arrived before the request for {superseded.InputSrc.Name} had time to begin.");
				execingVideoChange = true;
				queuedVideoChangeRequest = request;
			}
		}

		/// <summary>
		/// Before asking for the new source, the image-based provider gets a blank 16x9 image with
		/// frame index -1, so the old source's last frame is not left showing; with direct video
		/// the cast gives null and the step is skipped.
		/// </summary>
		private void ExecVideoChange(RtcVideoChangeRequest req)
		{
			//Start by erasing the texture so the old video cannot slip through
			(LocalVideoProvider as DirectImageBasedVideoProvider)?.SetCurrentImage(new Image2D(new Int2(16, 9)), -1);

			execingVideoChange = true;
			if (DeferImagesOnVideoInputChanges)
				videoInputChangeDeferredImageCount = 4;

			Int32 requestId = requestNumber++;
			requestedJobResults[requestId] = new JobRequest(req.Success, req.Failure);
			this.rtcSystem.ChangeVideoInput(req.InputSrc, requestId);
		}

		/// <summary>
		/// Empty when no local context exists; Recv_VideoStreamImage compares incoming connection
		/// ids against this.
		/// </summary>
		public String LocalConnectionId
		{
			get
			{
				return localRtc?.LocalConnectionId ?? "";
			}
		}

		/// <summary>
		/// Returns null after Shutdown. The new context replaces localRtc and shares this object's
		/// system, callback events, video provider and scheduler.
		/// </summary>
		public IRtcLocalUserContext BuildLocalUserContext(String localConnectionId, String localUserId, RequestRtcAccessInfoDelegate requestRtcAuthCb, IReadonlySetting<RtcModeEnum> allowedSend, IReadonlySetting<RtcModeEnum> allowedRecv)
		{
			if (rtcSystem == null || rtcCallbacks == null)
				return null;

			localRtc = new RtcLocalUserContext(localConnectionId, localUserId, rtcSystem, rtcCallbacks, LocalVideoProvider, scheduler, requestRtcAuthCb, allowedSend, allowedRecv);
			return localRtc;
		}

		public void DestroyLocalUserContext()
		{
			localRtc?.Shutdown();
			localRtc = null;
		}

		/// <summary>
		/// Returns the stored context for a connection id, or builds and stores one; returns null
		/// after Shutdown.
		/// </summary>
		public IRtcRemoteUserContext FindOrBuildRemoteUserContext(String connectionId)
		{
			if (rtcSystem == null || rtcCallbacks == null)
				return null;

			IRtcRemoteUserContext rtcUser;
			if (remoteRtcs.TryGetValue(connectionId, out rtcUser))
				return rtcUser;

			var rrtc = new RtcRemoteUserContext(connectionId, rtcSystem, rtcCallbacks, scheduler);
			remoteRtcs.Add(connectionId, rrtc);
			return rrtc;
		}

		#endregion


		/// <summary>
		/// Each run asks the system for a status report and schedules the next run 0.1 s later. A
		/// run during a restart clears the handle and stops, which ForceRestartSystem checks to
		/// start polling again; a null handle, as after Shutdown, also ends the chain.
		/// </summary>
		private void DoPollStatus()
		{
			if (isRestarting)
			{
				pollingSchedulerHandle = null;
				return;
			}

			if (pollingSchedulerHandle == null)
				return;

			rtcSystem.RequestPollStatus();
			pollingSchedulerHandle = scheduler.InsertTask(reportFrequency, DoPollStatus, nameof(DoPollStatus));
		}

		public void Shutdown()
		{
			// rtcSystem is cleared first so tasks still on the scheduler see null and return; the
			// saved reference is shut down last, after the contexts and handlers are released.
			var sys = rtcSystem;
			this.rtcSystem = null;

			remoteRtcs.ForEach(r => r.Value.Shutdown());
			remoteRtcs.Clear();
			
			scheduler.RemoveTask(pollingSchedulerHandle);
			pollingSchedulerHandle = null;

			if (localRtc != null)
			{
				localRtc.Shutdown();
				localRtc = null;
			}
		
			if (rtcCallbacks != null)
			{
				this.rtcCallbacks.DebugMessageEvent -= Recv_DebugMessage;
				this.rtcCallbacks.FailureEvent -= Recv_Failure;

				this.rtcCallbacks.ResponseChangeAudioInputDeviceEvent -= Recv_ResponseChangeAudioInputDevice;
				this.rtcCallbacks.ResponseChangeAudioOutputDeviceEvent -= Recv_ResponseChangeAudioOutputDevice;
				this.rtcCallbacks.ResponseChangeVideoInputDeviceEvent -= Recv_ResponseChangeVideoInputDevice;

				this.rtcCallbacks.ReportVideoStreamImageEvent -= Recv_VideoStreamImage;

				this.rtcCallbacks.ResponseAvailableVideoInputsEvent -= Recv_AvailableVideoInputs;
				this.rtcCallbacks.ResponseAvailableAudioOutputsEvent -= Recv_AvailableAudioOutputs;
				this.rtcCallbacks.ResponseAvailableAudioInputsEvent -= Recv_AvailableAudioInputs;
				this.rtcCallbacks.ReportLocalStatusEvent -= Recv_ReportLocalStatus;

				this.rtcCallbacks.ReportRemoteUserEntryEvent -= RtcCallbackOnReportRemoteUserEntryEvent;
				this.rtcCallbacks.ReportRemoteUserExitEvent -= RtcCallbackOnReportRemoteUserExitEvent;

				this.rtcCallbacks.ReportStreamStoppedExternallyEvent -= RtcCallbackOnReportStreamStoppedExternally;
			}

			rtcCallbacks = null;

			sys?.Shutdown();
		}

		/// <summary>
		/// Queued during a restart; after Shutdown the image is dropped.
		/// </summary>
		public void ProvideImageToImageVideoSource(IImage2D image)
		{
			if (isRestarting)
			{
				afterRestartQueue.Add(() => ProvideImageToImageVideoSource(image));
				return;
			}

			rtcSystem?.ProvideImageToImageVideoSource(image);
		}

		/// <summary>
		/// Takes effect only with direct video support; a null value removes the override, so the
		/// system's own direct video is shown again.
		/// </summary>
		public void OverrideDirectLocalVideoSource(object dvs)
		{
			if (this.rtcSystem.DirectVideoSupport)
			{
				localDirectVideoOverride.Value = dvs;
			}
		}
	}
}
