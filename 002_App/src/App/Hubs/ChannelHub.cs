using System;
using System.Collections.Generic;
using MiteVex.DataStructures;

namespace App
{
	/// <summary>
	/// The program's hub: the hardware manager (AppSession, also read as AppState.Boxes), the
	/// per-box parsers (Parsers, BoxParsers, Devices, BoxSessions, Channels and chambers are one
	/// array), the current selection, and the events the windows exchange. AppState is the same
	/// hub under another name (it derives from this class and adds nothing of its own).
	/// </summary>
	internal partial class ChannelHub
	{
		protected ChannelHub() { }

		public enum ChannelChangeArgs
		{
			Idle, Start, Started, Running, Resumed, Stopped, Reset, StartFailed, AcquisitionFailed,
			OutputStarted, OutputFailed, DAQStarting, DAQRestarting, DAQStopping, Error, DEVICE_REQUESTED_ON,
		}

		/// <summary>Audio and selection commands; every command is posted through PostCommand.</summary>
		public enum MuteState
		{
			Unchanged, Mute, Muted, Unmute, Unmuted, Solo, SelectChannel, PlotSelected, LegacyClickBehavior,
			FocusBox, AllSessionsAndDAQ,
		}

		/// <summary>The device command names of PostCommand's commands.</summary>
		public static class DeviceCommand
		{
			public const MuteState Stop = MuteState.AllSessionsAndDAQ;
		}

		public enum StimulusMode { None, Idle, Periodic, PairedPulse, AntiDromic, Antidromic = AntiDromic }

		/// <summary>An analog output's use: recording/stimulation, or the test waveform it plays.</summary>
		public enum DataChannel { Recording, Stimulation, Sinusoid, SquareWave, WhiteNoise, WavFile }

		public delegate void ChannelsRefreshedHandler(ChannelChangeArgs status, int value);
		public delegate void ChannelInvalidatedHandler(int boxIndex, int channelIndex);
		public delegate void SelectedIndexChangedHandler(int group, int index);

		/// <summary>A behavior event reported by a device (video tracking position, size or scale).</summary>
		public class DataEvent
		{
			public int BoxIndex;
			public int Code;
			public double X, Y;
			public long Timestamp;
		}

		/// <summary>Counts the samples received and lost by the acquisition devices.</summary>
		public class DataLossCounter
		{
			long received, lost, windowReceived, windowLost;

			/// <summary>Data waiting to be processed, as the acquisition devices report it.</summary>
			public double Backlog { get; set; }

			public void Record(long samplesReceived, long samplesLost)
			{
				lock (this)
				{
					received += samplesReceived;
					lost += samplesLost;
					windowReceived += samplesReceived;
					windowLost += samplesLost;
				}
			}

			/// <summary>
			/// The fraction of samples lost, since the display started or (windowed) since the last
			/// windowed read; -1 when the window holds no samples.
			/// </summary>
			public double GetDataLoss(bool windowed, int device)
			{
				lock (this)
				{
					if (windowed)
					{
						double loss = windowReceived + windowLost == 0 ? -1 : (double)windowLost / (windowReceived + windowLost);
						windowReceived = windowLost = 0;
						return loss;
					}
					return received + lost == 0 ? 0 : (double)lost / (received + lost);
				}
			}

			public void Reset()
			{
				lock (this) { received = lost = windowReceived = windowLost = 0; }
			}
		}

		/// <summary>Redraws every display of the main window.</summary>
		public class DisplayRefresher
		{
			public void RefreshAll()
			{
				MainForm form = MainWindow;
				if (form != null && form.IsHandleCreated)
					form.BeginInvoke((Action)(() => form.Invalidate(true)));
			}
		}

		static HardwareManager appSession;
		public static HardwareManager AppSession { get { return appSession; } set { appSession = value; } }
		public static HardwareManager Boxes { get { return appSession; } set { appSession = value; } }

		static BasicParser[] parsers = new BasicParser[0];
		public static BasicParser[] BoxSessions { get { return parsers; } set { parsers = value ?? new BasicParser[0]; } }
		public static BasicParser[] Parsers { get { return parsers; } }
		public static BasicParser[] BoxParsers { get { return parsers; } }
		public static BasicParser[] Devices { get { return parsers; } }
		public static BasicParser[] Channels { get { return parsers; } }
		public static BasicParser[] chambers { get { return parsers; } }

		public static MainForm MainWindow;
		public static MainForm mainGUI { get { return MainWindow; } }
		public static ParallelPortLatencyTester LatencyTester;
		public static readonly DataLossCounter DataLossTracker = new DataLossCounter();
		public static readonly DisplayRefresher Display = new DisplayRefresher();
		public static string TestWaveformFilename;

		// The selected box (its device, its panels); the callers name it after their own view.
		static int selectedBox;
		public static int SelectedBox { get { return selectedBox; } set { selectedBox = value; } }
		public static int SelectedBoxIndex { get { return selectedBox; } set { selectedBox = value; } }
		// The station chosen in the Spikes form: none (-1) after a rebuild, until a channel is selected.
		static int selectedStation = -1;
		public static int SelectedStation { get { return selectedStation; } set { selectedStation = value; } }
		public static int ActiveBoxIndex { get { return selectedBox; } }
		public static int CurrentPanelIndex { get { return selectedBox; } }
		public static int CurrentHeadstageIndex { get { return selectedBox; } }
		public static int CurrentChannel { get { return selectedBox; } }
		public static int CurrentGroup { get { return selectedBox; } }
		public static int ActiveChannel { get { return selectedBox; } }
		public static int CurrentDevice { get { return selectedBox; } }
		public static int currentCbusControllerShownInPortViewer { get { return selectedBox; } }

		/// <summary>Per box, the selected channel (also the first cell of the page shown).</summary>
		static int[] selectedChannels = new int[0];
		public static int[] SelectedChannels { get { return selectedChannels; } }
		public static int[] SelectedIndices { get { return selectedChannels; } }
		public static int[] ChannelPositions { get { return selectedChannels; } }
		public static int[] OriginalChannelsPerHeadstage = new int[0];

		static StimulusMode stimulusMode;
		public static StimulusMode CurrentStimulusMode { get { return stimulusMode; } }
		public static StimulusMode ChannelChoice { get { return stimulusMode; } }
		public static double StimulusLatency;

		static ChannelChangeArgs acquisitionStatus = ChannelChangeArgs.Idle;
		public static ChannelChangeArgs AcquisitionState { get { return acquisitionStatus; } }
		public static bool DisplayRunning
		{
			get { return acquisitionStatus == ChannelChangeArgs.Started || acquisitionStatus == ChannelChangeArgs.Running || acquisitionStatus == ChannelChangeArgs.Resumed; }
		}
		public static bool IsIdle { get { return !DisplayRunning; } }
		public static bool EphysIsAvailable { get { return appSession != null && appSession.DeviceCount > 0; } }

		public static bool DisplayFrozen;
		public static bool AutoScroll = true;
		public static bool UseGxData;
		public static bool UseThresholds;
		public static bool CrcReconstructionEnabled;
		public static bool SuppressLaserIndicator;
		public static bool MouseDownOnAutoThreshold;
		public static bool UpdatingMute;
		public static bool IgnoreMuteEvents;
		public static bool IsMuted = true;
		public static int Volume;
		public static bool AnyImportRunning;
		public static bool AnyScanRunning;
		public static bool ApplicationClosing { get { return Logger.IsShuttingDown; } }

		static bool[] preampDisconnected = new bool[0];
		static bool[] laserOnset = new bool[0];

		public static event Action<Action> StationsRebuildRequested;
		public static event Action<bool, int> BoxEnabledChanged;
		public static event Action<int, bool> BoxUpdated;
		public static event Action<int, int> ChannelChanged;
		public static event Action<int, bool> RecordingStateChanged;
		public static event Action<int> PlayerRequested;
		public static event Action<int> DisplayRequested;
		public static event Action<bool> ExternalRecordingControl;
		public static event ChannelsRefreshedHandler ChannelsRefreshed;
		public static event Action<DataEvent> DataEventReceived;
		public static event Action CheckboxesChanged;
		public static event Action<int, bool> BoxSelectionChanged;
		public static event ChannelInvalidatedHandler ChannelInvalidated;
		public static event Action<int, ReferenceID> CrosspointReferenceChanged;
		public static event Action<int, int> ReferenceApplied;
		public static event Action<List<double>, double> GainOptionsChanged;
		public static event Action<bool, int> FlagChanged;
		public static event Action<bool> PulseStateChanged;
		public static event Action<MuteState> SourceChanged;
		public static event Action RefreshEvent;
		public static event Action UsbDevicesChanged;
		public static event SelectedIndexChangedHandler OnSelectedIndexChanged;

		/// <summary>Sizes the per-box state for the stations just built.</summary>
		public static void Initialize(int channelCount)
		{
			int boxes = Math.Max(parsers.Length, appSession != null ? appSession.BoxCount : 0);
			Array.Resize(ref selectedChannels, boxes);
			Array.Resize(ref preampDisconnected, boxes);
			Array.Resize(ref laserOnset, boxes);
			if (OriginalChannelsPerHeadstage.Length != boxes)
			{
				OriginalChannelsPerHeadstage = new int[boxes];
				for (int i = 0; i < boxes; i++)
					OriginalChannelsPerHeadstage[i] = 1;
			}
			if (selectedBox >= boxes)
				selectedBox = 0;
			DataLossTracker.Reset();
		}

		static bool InRange(bool[] flags, int box) { return box >= 0 && box < flags.Length; }

		public static void RequestStationsRebuild(Action onComplete) { StationsRebuildRequested?.Invoke(onComplete); }

		/// <summary>A box's script started or stopped.</summary>
		public static void SetScriptRunning(bool running, int box)
		{
			BoxEnabledChanged?.Invoke(running, box);
			// The session launcher enables a station's Stop cell on this flag.
			FlagChanged?.Invoke(running, box);
			BoxUpdated?.Invoke(box, running);
		}

		/// <summary>A script runs in the box (its parser's state).</summary>
		public static bool IsSessionRunning(int box)
		{
			BasicParser[] boxes = parsers;
			return box >= 0 && box < boxes.Length && boxes[box] != null && boxes[box].CurrentState.IsRunning;
		}

		public static bool isBoxRunning(int box) { return IsSessionRunning(box); }

		public static bool isAnyBoxRunning()
		{
			for (int box = 0; box < parsers.Length; box++)
				if (IsSessionRunning(box))
					return true;
			return false;
		}
		public static bool IsRecording() { return isAnyBoxRunning(); }
		public static bool IsBusy() { return isAnyBoxRunning(); }
		public static bool IsBoxAcquiring(int box) { return DisplayRunning && IsSessionRunning(box); }
		public static bool IsDisplayStarted(int box) { return DisplayRunning; }
		public static bool IsBoxActive(int box) { return DisplayRunning && box >= 0 && box < selectedChannels.Length; }
		public static bool IsBoxSelected(int box) { return box == selectedBox; }
		public static bool IsBoxTriggered(int box) { return InRange(laserOnset, box) && laserOnset[box]; }
		public static bool IsClusterInSortSet(int box) { return IsBoxSelected(box); }

		public static void SetPreampColor(int box, bool disconnected)
		{
			if (InRange(preampDisconnected, box))
				preampDisconnected[box] = disconnected;
			BoxUpdated?.Invoke(box, IsSessionRunning(box));
		}

		public static bool IsPreampDisconnected(int box) { return InRange(preampDisconnected, box) && preampDisconnected[box]; }
		public static bool IsAmplifierOffline(int box) { return IsPreampDisconnected(box); }
		public static bool AnyPreampDisconnected() { return Array.IndexOf(preampDisconnected, true) >= 0; }
		public static bool DidMouseSpikeFalsePositiveOccur() { return MouseDownOnAutoThreshold && AnyPreampDisconnected(); }

		/// <summary>A stimulation pulse went out on a box: its plots show the trigger.</summary>
		public static void MarkLaserOnset(int box)
		{
			if (InRange(laserOnset, box))
				laserOnset[box] = true;
			BoxSelectionChanged?.Invoke(box, true);
		}

		public static void SetStimulusMode(StimulusMode mode, double latency)
		{
			stimulusMode = mode;
			StimulusLatency = latency;
			for (int i = 0; i < laserOnset.Length; i++)
				laserOnset[i] = false;
			PulseStateChanged?.Invoke(mode != StimulusMode.None && mode != StimulusMode.Idle);
		}

		static int refreshSequence;

		/// <summary>
		/// Changes or reports the display (acquisition) state. A request from a window (a sender)
		/// starts or stops the DAQ channels; then every window that shows channels refreshes,
		/// with a rising sequence number so that late updates can be dropped.
		/// </summary>
		public static void ChangeAcquisitionStatus(object sender, int box, ChannelChangeArgs status)
		{
			if (status == ChannelChangeArgs.Start)
				status = ChannelChangeArgs.Started;
			switch (status)
			{
				case ChannelChangeArgs.Started:
				case ChannelChangeArgs.Running:
				case ChannelChangeArgs.Resumed:
				case ChannelChangeArgs.DAQStarting:
				case ChannelChangeArgs.DAQRestarting:
					if (sender != null && !DisplayRunning && LatencyTester != null)
						LatencyTester.StartAnalogChannels(false, false);
					if (!DisplayRunning)
						DataLossTracker.Reset();
					acquisitionStatus = ChannelChangeArgs.Started;
					// The parallel-port latency thread runs while the acquisition runs.
					if (RunState == PulseKind.Stopped)
						SetRunState(PulseKind.Running, -1d);
					break;
				case ChannelChangeArgs.Stopped:
				case ChannelChangeArgs.StartFailed:
				case ChannelChangeArgs.AcquisitionFailed:
				case ChannelChangeArgs.Error:
				case ChannelChangeArgs.DAQStopping:
					if (sender != null && DisplayRunning && LatencyTester != null)
						LatencyTester.StopAllChannels();
					acquisitionStatus = ChannelChangeArgs.Stopped;
					if (RunState != PulseKind.Stopped)
						SetRunState(PulseKind.Stopped, -1d);
					break;
				case ChannelChangeArgs.Idle:
				case ChannelChangeArgs.Reset:
					acquisitionStatus = ChannelChangeArgs.Idle;
					break;
			}
			ChannelsRefreshed?.Invoke(status, System.Threading.Interlocked.Increment(ref refreshSequence));
		}

		public static void ChangeAcquisition(object sender, int value, ChannelChangeArgs status) { ChangeAcquisitionStatus(sender, value, status); }
		public static void SetAcquisitionStatus(ChannelChangeArgs status) { ChangeAcquisitionStatus(null, -1, status); }
		public static void SetStatus(ChannelChangeArgs status) { ChangeAcquisitionStatus(null, -1, status); }
		public static void SetDeviceRunningMode(ChannelChangeArgs status) { ChangeAcquisitionStatus(null, -1, status); }
		public static void TryToEnableDevice(ChannelChangeArgs status) { ChangeAcquisitionStatus(null, -1, status); }

		/// <summary>
		/// One command of the displays and the audio monitor: mute, unmute, solo, select a
		/// channel, focus a box, or stop every session and the DAQ.
		/// </summary>
		public static void PostCommand(MuteState command, int value, int box, int channel)
		{
			switch (command)
			{
				case MuteState.Mute:
				case MuteState.Muted:
					IsMuted = true;
					break;
				case MuteState.Unmute:
				case MuteState.Unmuted:
				case MuteState.Solo:
					IsMuted = false;
					break;
			}
			if (value >= 0 && (command == MuteState.SelectChannel || command == MuteState.Mute || command == MuteState.Unmute))
				Volume = value;
			if (box >= 0 && command != MuteState.Mute && command != MuteState.Muted)
				SelectChannel(box, channel);
			if (command == MuteState.SelectChannel && box < 0 && channel >= 0)
				SelectChannel(selectedBox, channel);
			if (!IgnoreMuteEvents && !UpdatingMute)
				SourceChanged?.Invoke(command);
		}

		public static void SendCommand(MuteState command, int value, int box, int channel) { PostCommand(command, value, box, channel); }
		public static void SetAudioState(MuteState command, int value, int box, int channel) { PostCommand(command, value, box, channel); }
		public static void ChangeSource(MuteState command, int value, int box, int channel) { PostCommand(command, value, box, channel); }
		public static void SelectChannel(MuteState command, int value, int box, int channel) { PostCommand(command, value, box, channel); }
		public static void CallWhenPlotIsSelected(MuteState command, int value, int box, int channel) { PostCommand(command, value, box, channel); }
		public static void SortStateChanged(MuteState command, int value, int box, int channel) { PostCommand(command, value, box, channel); }
		public static void CurrentStimulationChannel(MuteState command, int value, int box, int channel) { PostCommand(command, value, box, channel); }
		public static void Session_StopAll_UpdateUI(MuteState command, int value, int box, int channel) { PostCommand(command, value, box, channel); }

		/// <summary>Selects a box and, with a channel index of 0 or more, one of its channels.</summary>
		public static void SelectChannel(int box, int channel)
		{
			if (box < 0)
				return;
			bool boxChanged = box != selectedBox;
			// Selecting the selected box again changes nothing (the Spikes tab answers
			// ChannelChanged by pointing the audio at the box, which selects it again).
			if (!boxChanged && channel < 0)
				return;
			selectedBox = selectedStation = box;
			if (channel >= 0 && box < selectedChannels.Length)
				selectedChannels[box] = channel;
			if (boxChanged)
				BoxSelectionChanged?.Invoke(box, IsBoxTriggered(box));
			ChannelChanged?.Invoke(box, channel);
			if (channel >= 0)
				OnSelectedIndexChanged?.Invoke(box, channel);
		}

		/// <summary>Moves the selection of a page (one box's grid) to a cell.</summary>
		public static void SelectIndex(int group, int index)
		{
			if (group >= 0 && group < selectedChannels.Length)
				selectedChannels[group] = index;
			selectedBox = group;
			OnSelectedIndexChanged?.Invoke(group, index);
		}

		public static void SetTimeCursor(int box, int channel) { ChannelInvalidated?.Invoke(box, channel); }
		public static void RefreshChannel(int box, int channel) { ChannelInvalidated?.Invoke(box, channel); }
		/// <summary>A unit not yet placed in a box (box -1, as a configuration file is read) has no view to redraw.</summary>
		public static void UpdateChannel(int box, int channel) { if (box >= 0) ChannelInvalidated?.Invoke(box, channel); }
		public static void NotifyChannelChanged(int box, int channel) { ChannelInvalidated?.Invoke(box, channel); }
		public static void NotifyReferenceTargetChanged(int box, int channel) { ChannelInvalidated?.Invoke(box, channel); }

		/// <summary>A channel's exclusion changed: the channel map and the check boxes follow.</summary>
		public static void UpdateChannelExclusion(int box, int channel)
		{
			ChannelInvalidated?.Invoke(box, channel);
			CheckboxesChanged?.Invoke();
		}

		public static void NotifyChannelsExcluded(int box, int channel) { UpdateChannelExclusion(box, channel); }

		public static void UpdateRecordingChannels(int box, int channel, bool refresh)
		{
			ChannelInvalidated?.Invoke(box, channel);
			if (refresh)
				CheckboxesChanged?.Invoke();
		}

		public static void UpdateBox(int box, int channel, bool refresh) { UpdateRecordingChannels(box, channel, refresh); }

		public static void NotifyReferenceChanged(int box, ReferenceID reference) { CrosspointReferenceChanged?.Invoke(box, reference); }
		public static void ApplyReference(int box, int channel) { ReferenceApplied?.Invoke(box, channel); }
		public static void SetGainOptions(List<double> gainOptions, double fullScaleVoltage) { GainOptionsChanged?.Invoke(gainOptions, fullScaleVoltage); }

		/// <summary>The channels per trode of a headstage changed: its displays are rebuilt.</summary>
		public static void OnTrodalnessChanged(int box, int channelsPerTrode)
		{
			ChannelsRefreshed?.Invoke(ChannelChangeArgs.Reset, System.Threading.Interlocked.Increment(ref refreshSequence));
		}

		public static void SetPointProcessingIndexInUI(int box, int channel) { CheckboxesChanged?.Invoke(); }

		public static bool SetViewMode(MainForm.ChannelConfig mode)
		{
			MainForm form = MainWindow;
			if (form == null)
				return false;
			form.SetViewMode(mode);
			return true;
		}

		/// <summary>
		/// The DAQ configuration changed: the message is logged and the stations are rebuilt, then
		/// onComplete runs.
		/// </summary>
		public static void NotifyConfigurationChanged(string message, Action onComplete)
		{
			Logger.Log(message + "\r\n");
			MainForm form = MainWindow;
			// Once the windows are refreshed the main screen counts as ready (Logger.CPPSpikeDetect),
			// so a callback that asked for the refresh (the USB device grid) does not ask again.
			if (form != null && form.IsHandleCreated)
				form.BeginInvoke((Action)(() => { RequestStationsRebuild(null); Logger.CPPSpikeDetect = true; onComplete?.Invoke(); }));
			else
			{
				Logger.CPPSpikeDetect = true;
				onComplete?.Invoke();
			}
		}

		public static void LogError(string message, Action onComplete) { NotifyConfigurationChanged(message, onComplete); }

		public static void NotifyDeviceError()
		{
			UsbDevicesChanged?.Invoke();
		}

		/// <summary>The USB device map changed: the device windows refresh.</summary>
		public static void SendAppGlobalSigDeviceAreaUpdated()
		{
			RefreshEvent?.Invoke();
			UsbDevicesChanged?.Invoke();
		}

		public static void WriteToRegistry() { SendAppGlobalSigDeviceAreaUpdated(); }

		/// <summary>Stops every box's session (used when the program closes).</summary>
		public static void RemoveSessions()
		{
			foreach (BasicParser parser in parsers)
			{
				if (parser != null && parser.CurrentState.IsRunning)
					parser.CurrentState.IsRunning = false;
			}
		}
	}

	partial class ChannelHub
	{
		/// <summary>The state of a recording run, as the parallel-port latency thread sees it.</summary>
		public enum PulseKind { Stopped, Running, Saving, Disconnected }
		public enum AcquisitionStatus { eTestWaveStart, eTestWaveStop }
		public delegate void RunStateHandler(PulseKind state, double time);

		static PulseKind runState = PulseKind.Stopped;
		public static PulseKind RunState { get { return runState; } }
		public static event RunStateHandler RunStateChanged;
		public static event Action<AcquisitionStatus, int> onUpdateChannelManagerDataGridView;
		public static event Action<int, int> onSelectEphysDataGridViewTab;
		/// <summary>A marker the latency thread saw on the parallel port (code, 0 = sync pulse).</summary>
		public static event Action<int> EventSignaled;

		public static int CurrentSelectedDeviceControlNumber { get { return selectedBox; } set { selectedBox = value; } }
		public static int ParallelPortDeviceIndex;
		/// <summary>The channel manager's test waveform: its shape, frequency (Hz) and polarity.</summary>
		public static DataChannel DACFunctionType = DataChannel.Sinusoid;
		public static int varDACFrequency = 1000;
		public static bool varInvertTestWave;

		public static void SetRunState(PulseKind state, double time)
		{
			runState = state;
			RunStateChanged?.Invoke(state, time);
		}

		public static void SignalEvent(int code) { EventSignaled?.Invoke(code); }

		public static void NotifyEphysTabSelected(int box, int value)
		{
			if (box >= 0)
				CurrentSelectedDeviceControlNumber = box;
			onSelectEphysDataGridViewTab?.Invoke(box, value);
		}

		public static void SetChannelManagerGenerateWaveTest(object sender, int box, AcquisitionStatus status)
		{
			onUpdateChannelManagerDataGridView?.Invoke(status, box);
		}

		public static void SetInvertWaveVariableInCurrentBoxControl(bool invert) { varInvertTestWave = invert; }

		/// <summary>
		/// Toggles the test waveform of the box's DAQ: true when it was playing and is now
		/// stopped, false when it starts.
		/// </summary>
		public static bool StartOrStopGenerateTestWaveformForTheSelectedBoard(int box)
		{
			ChannelInfo device = appSession.ReturnCurrentSelectedDeviceControl(box);
			if (device.isGeneratingTest)
			{
				device.testSamplesRemaining = 0;
				return true;
			}
			device.GenerateTestWaveform(DACFunctionType, box, true, -1.0, varInvertTestWave ? -1.0 : 1.0);
			return false;
		}
	}

	/// <summary>The hub under the name the channel manager and the device classes use.</summary>
	internal class AppState : ChannelHub
	{
		AppState() { }
	}
}
