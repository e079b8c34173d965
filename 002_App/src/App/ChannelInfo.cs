using System;
using System.Collections.Generic;
using MiteVex;
using MiteVex.DataStructures;

namespace App
{
    /// <summary>
    /// The acquisition handler of one DAQ device (the base of every device class; the channel
    /// manager and the device facade call it AcquisitionDevice). It holds what all devices share:
    /// the device info, the boxes it serves, the buffer plan, the running state, the read pump that
    /// hands each block of samples to the spike recorder, and the channel settings the channel
    /// manager sends. The devices were written against it under several names for the same hook;
    /// each name calls on to the next, so a device overrides whichever one it knows.
    /// </summary>
    internal partial class ChannelInfo
    {
        #region Construction and identity

        public ParallelPortLatencyTester.DeviceInfo2 DevInfo;
        protected readonly SpikeRecorder spikeRecorder;
        protected readonly DaqDeviceId deviceId;
        protected readonly bool isPacketDevice;
        protected readonly bool bankMode;
        protected ControlRasters rasters;

        public ChannelInfo(ParallelPortLatencyTester.DeviceInfo2 devInfo, SpikeRecorder recorder, int deviceIndex, int deviceInstance, int boxIndex, bool packetDevice, bool bankMode)
        {
            DevInfo = devInfo;
            spikeRecorder = recorder;
            deviceId = new DaqDeviceId(deviceIndex, deviceInstance);
            StartingBoxIndex = boxIndex;
            isPacketDevice = packetDevice;
            this.bankMode = bankMode;
            int groups = Math.Max(1, devInfo.GroupCount);
            BoxCount = bankMode ? groups : 1;
            BanksPerBox = bankMode ? 1 : groups;
            OversampleRate = 1;
            requestedSampleRate = ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.TargetEphysSampleRate);
            AmplifierGain = 1;
            RegisterPhysicalUnits();
        }

        /// <summary>
        /// Enters the device's channels in the channel map's physical units (ChannelMap.PhysicalUnits
        /// [device index][instance]), which the virtual units are mapped onto. Channel i lies in
        /// bank i / ChannelsPerGroup.
        /// </summary>
        void RegisterPhysicalUnits()
        {
            ChannelMap map = ChannelRegistry;
            if (map == null || map.PhysicalUnits == null || deviceId.DeviceIndex >= map.PhysicalUnits.Length)
                return;
            PhysicalUnitInfo[][] instances = map.PhysicalUnits[deviceId.DeviceIndex];
            if (instances == null || instances.Length <= deviceId.DeviceInstance)
            {
                Array.Resize(ref instances, deviceId.DeviceInstance + 1);
                map.PhysicalUnits[deviceId.DeviceIndex] = instances;
            }
            if (instances[deviceId.DeviceInstance] != null)
                return;
            int perGroup = Math.Max(1, DevInfo.ChannelsPerGroup);
            PhysicalUnitInfo[] units = new PhysicalUnitInfo[DevInfo.InputChannelCount];
            for (int i = 0; i < units.Length; i++)
                units[i] = new PhysicalUnitInfo(deviceId.DeviceIndex, deviceId.DeviceInstance, i / perGroup, i);
            instances[deviceId.DeviceInstance] = units;
        }

        public DaqDeviceId DeviceId { get { return deviceId; } }
        public DaqDeviceId DeviceIndex { get { return deviceId; } }
        public DaqDeviceId thisDeviceRefID { get { return deviceId; } }

        public SpikeRecorder DataBuffer { get { return spikeRecorder; } }

        /// <summary>The channel settings of the session (HardwareManager.Config).</summary>
        public ChannelMap ChannelRegistry
        {
            get { return ChannelHub.AppSession == null ? null : ChannelHub.AppSession.Config; }
        }

        public int StartingBoxIndex { get; protected set; }
        public int BoxCount { get; protected set; }
        public int EndBoxIndex { get { return StartingBoxIndex + BoxCount - 1; } }
        public int BanksPerBox { get; protected set; }
        public int BankCount { get { return BanksPerBox; } }
        public int ChannelIndex { get { return StartingBoxIndex; } }

        public virtual int SubdeviceCount { get { return 1; } }
        public virtual bool IsSynchronous { get { return !isPacketDevice; } }
        public virtual bool IsVirtual { get { return false; } }

        #endregion

        #region Rates and the buffer plan

        public int OversampleRate;
        protected double requestedSampleRate;
        protected int bufferCount;
        protected bool isSimulated;
        public double AmplifierGain;
        public double gainFactor { get { return AmplifierGain; } set { AmplifierGain = value; } }

        protected BufferPlan bufferPlan;
        public BufferPlan Buffers { get { return bufferPlan; } }
        protected BufferPlan _bufferPlan { get { return bufferPlan; } set { bufferPlan = value; } }
        protected BufferPlan _deviceTimer { get { return bufferPlan; } set { bufferPlan = value; } }
        protected BufferPlan rateTracker { get { return bufferPlan; } set { bufferPlan = value; } }

        /// <summary>Rate of the samples handed on: the device rate times the oversampling.</summary>
        public double SampleRate
        {
            get { return bufferPlan == null ? 0 : bufferPlan.SampleRate * OversampleRate; }
        }
        public double VirtualSampleRate { get { return SampleRate; } }
        protected double virtualSampleRate { get { return SampleRate; } }
        public double SampleRateHz { get { return SampleRate; } }
        public double SampleFrequencyHz { get { return SampleRate; } }
        public int varBoxSamplingInterval { get { return OversampleRate; } }

        /// <summary>Rate of the LFP written to the data file: the sample rate cut to about 1 kHz.</summary>
        public double LfpSampleRateHz { get { return SampleRate / LfpDownsampleFactor; } }
        public int LfpDownsampleFactor { get { return Math.Max(1, (int)(SampleRate / 1000.0)); } }

        /// <summary>The file's scale bits: a 16-bit word spans the device's range at this many bits.</summary>
        public int DisplayScaleFactorBits { get { return DevInfo.ResolutionBits - 16 + DevInfo.SaveFileOvervoltageBits + 1; } }

        /// <summary>Volts per 16-bit count of one channel.</summary>
        public double ScaleFactor(VirtualUnitInfo unit)
        {
            double gain = unit == null || unit.DaqGain <= 0 ? 1 : unit.DaqGain;
            return 65536.0 / (VoltageRangeVolts / gain / AmplifierGain);
        }

        /// <summary>The device's input range (VoltageRangeMv) in volts.</summary>
        public double VoltageRangeVolts { get { return DevInfo.VoltageRangeMv / DevInfo.VoltageScale; } }

        public int NumberOfScansPerBox
        {
            get
            {
                int scans = bufferPlan == null ? 0 : bufferPlan.ChunkSize / Math.Max(1, OversampleRate);
                return Math.Max(scans, 16);
            }
        }
        protected int packetBufferSize = JitterBuffer.DefaultPacketsPerFrame;
        /// <summary>Native stream files a session opens: one per subdevice (headstage), at least one.</summary>
        public int NumberOfAdcCardsInBox { get { return Math.Max(1, SubdeviceCount); } }
        public bool IsDiscoveryBoxConfiguration() { return isPacketDevice; }

        #endregion

        #region Running state

        readonly object lockObject = new object();
        protected object _lockDeviceInteraction { get { return lockObject; } }
        protected object _lock { get { return lockObject; } }
        protected object acquisitionLock { get { return lockObject; } }

        protected volatile bool isAcquiring;
        protected bool _DeviceIsRunning { get { return isAcquiring; } set { isAcquiring = value; } }
        protected bool isRunning { get { return isAcquiring; } set { isAcquiring = value; } }
        protected bool _isDeviceInitialized { get { return isAcquiring; } set { isAcquiring = value; } }
        protected bool IsDacqRunningFlag { get { return isAcquiring; } set { isAcquiring = value; } }
        protected bool _hasDaqBeenInitializedAndStarted;
        public bool IsCollecting { get { return isAcquiring; } }
        /// <summary>Samples have arrived since the device started.</summary>
        public bool DataReceived { get { return hasData; } }
        public bool IsConnected() { return isAcquiring && hasData; }
        /// <summary>How long the device has been acquiring.</summary>
        public TimeSpan DisplayTime { get { return isAcquiring ? TimeSpan.FromSeconds(Clock.GetTimeSeconds(deviceId)) : TimeSpan.Zero; } }
        /// <summary>Timestamp ticks per second of the box's data (its samples).</summary>
        public double BoxClockMultiplier { get { return SampleRate; } }

        protected volatile bool stopRequested;
        protected bool _doStopAcquisition { get { return stopRequested; } set { stopRequested = value; } }
        public bool RequestRestartAnalogFlag;
        protected bool readPending;
        protected int readErrorCount;
        protected bool _isZeroPointRegistrationEnabled;
        protected bool _specialWiFiAcquisitionThreadUsed;
        protected bool _firstGoodChunk;
        protected bool _deviceScanIsActive;
        protected bool _dataReadFromDevice;
        protected bool hasData;
        protected bool isAcquisitionStopped;

        /// <summary>
        /// Starts acquisition; the device facade's name. Each start name below calls on to the next,
        /// and a device overrides the one it was written with.
        /// </summary>
        public bool StartAnalogChannels(bool isRestart, bool quiet)
        {
            stopRequested = false;
            return StartAcquisition(isRestart, quiet);
        }

        public virtual bool StartAcquisition(bool isRestart = false, bool quiet = false) { return Start(isRestart, quiet); }

        public virtual bool Start(bool isRestart = false, bool quiet = false) { return StartAcquisitionImmediately2(isRestart, quiet); }

        public virtual bool StartAcquisitionImmediately2(bool isRestart = false, bool quiet = false) { return false; }

        /// <summary>
        /// The end of every start: the device runs, its clock starts at zero, the message is logged
        /// and the displays are told.
        /// </summary>
        protected void OnAcquisitionStarted(bool isRestart, string message)
        {
            isAcquiring = true;
            stopRequested = false;
            RequestRestartAnalogFlag = false;
            readErrorCount = 0;
            Clock.ResetOffset(deviceId);
            if (!isRestart)
                Logger.Log(message);
            ChannelHub.SetDeviceRunningMode(isRestart ? ChannelHub.ChannelChangeArgs.DAQRestarting : ChannelHub.ChannelChangeArgs.DAQStarting);
        }

        protected void FinishStart(bool isRestart, string message) { OnAcquisitionStarted(isRestart, message); }
        protected void LogDeviceOutput(bool isRestart, string message) { OnAcquisitionStarted(isRestart, message); }

        public void StopAllChannels() { StopAcquisition(); }

        /// <summary>Stops acquisition and releases the device's digital lines.</summary>
        public void Shutdown()
        {
            StopAcquisition();
            ReleaseDigitalTasks();
        }

        public virtual void StopAcquisition() { Stop(); }

        public virtual void Stop()
        {
            StopReadTask();
            StopWriteTask();
        }

        public virtual void StopReadTask()
        {
            stopRequested = true;
            if (isAcquiring)
            {
                isAcquiring = false;
                ChannelHub.SetDeviceRunningMode(ChannelHub.ChannelChangeArgs.DAQStopping);
            }
        }

        public virtual void StopWriteTask()
        {
            isGeneratingTest = false;
            testSamplesRemaining = 0;
            GalmevanLibrary.Tools.StopWave();
        }

        public virtual void ReleaseDigitalTasks() { }

        /// <summary>Clears the counters of a new run (called before the first read).</summary>
        public virtual void Reset()
        {
            stopRequested = false;
            hasData = false;
            isAcquisitionStopped = false;
            _firstGoodChunk = false;
            _dataReadFromDevice = false;
            _runningTotalSamples2 = 0;
            _scansRemainingToUpsampleAndPush = 0;
            lastRateTicks = 0;
            cpuLag = 0;
            backloggedSeconds = 0;
            discardBacklogRequested = false;
            scansDelivered = scansLostReported = 0;
            for (int i = 0; i < sampleCounts.Length; i++)
                sampleCounts[i] = -1;
            for (int i = 0; i < _runningTotalOversampledPacketsLossSamples.Length; i++)
                _runningTotalOversampledPacketsLossSamples[i] = -1;
            InitializeBuffers();
        }

        public void ResetCounters() { Reset(); }

        /// <summary>Allocates the per-subdevice timing states.</summary>
        public void InitializeBuffers()
        {
            int n = Math.Max(2, SubdeviceCount);
            if (timingStates == null || timingStates.Length < n)
            {
                timingStates = new TimingState[n];
                _ChannelsToListen_RH2000Ports = timingStates;
            }
            for (int i = 0; i < timingStates.Length; i++)
                timingStates[i] = new TimingState();
        }

        public void ResetBuffers() { InitializeBuffers(); }

        #endregion

        #region The read pump

        /// <summary>Arrival and backlog of one subdevice's data.</summary>
        public class TimingState
        {
            public long LastReceivedTimestamp;
            public long LastReadTime { get { return LastReceivedTimestamp; } set { LastReceivedTimestamp = value; } }
            public double RunningTotalJAGABacklog;
            public long TimestampOffset;
            public double SynchronizationOffsetSamples;
        }

        protected TimingState[] timingStates;
        protected TimingState[] _ChannelsToListen_RH2000Ports;
        protected long[] sampleCounts = new long[4];
        protected long[] _runningTotalOversampledPacketsLossSamples = new long[4];
        protected long lastRateTicks;
        protected long _runningTotalSamples2;
        protected int _scansRemainingToUpsampleAndPush;
        protected double cpuLag;
        double backloggedSeconds;
        bool discardBacklogRequested;

        /// <summary>
        /// Reads one block of samples from the device and hands it to the spike recorder: the
        /// sample count, the block's first sample on the device clock (moved by timeOffset samples)
        /// and the channel map come from the device. skewMilliseconds is the window over which the
        /// caller measures clock skew; the pump itself does not use it.
        /// </summary>
        public void ProcessBuffer(int skewMilliseconds, int deviceSubunit, double timeOffset)
        {
            try
            {
                if (!isAcquiring || stopRequested)
                    return;
                bool syncLost;
                int numScans = CollectSamples(out syncLost, deviceSubunit);
                if (numScans > 0)
                {
                    UpdateTimeOffset();
                    long timestamp = GetSampleTimestamp(deviceSubunit) + (long)timeOffset;
                    ProcessSamples(numScans, GetChannelMap(deviceSubunit), timestamp);
                    ReportLoss(numScans, deviceSubunit);
                    hasData = true;
                    _dataReadFromDevice = true;
                    if (timingStates != null && deviceSubunit < timingStates.Length)
                        timingStates[deviceSubunit].LastReceivedTimestamp = Clock.GetTimestamp(deviceId);
                }
            }
            finally
            {
                if (isAcquiring && !stopRequested)
                    BeginReadSamples();
            }
        }

        long scansDelivered, scansLostReported;

        /// <summary>
        /// Tells the data loss tracker of the block: the device's share of lost samples (the gaps
        /// it filled) turned into the samples lost since the last block.
        /// </summary>
        void ReportLoss(int numScans, int deviceSubunit)
        {
            scansDelivered += numScans;
            double lostShare = GetBufferFill(deviceSubunit, false);
            long lost = double.IsNaN(lostShare) || lostShare <= 0 ? 0 : (long)(lostShare * scansDelivered);
            long newlyLost = Math.Min(numScans, Math.Max(0, lost - scansLostReported));
            scansLostReported += newlyLost;
            ChannelHub.DataLossTracker.Record(numScans - newlyLost, newlyLost);
        }

        public void AcquireIntoBuffers(int skewMilliseconds, int deviceSubunit, double timeOffset) { ProcessBuffer(skewMilliseconds, deviceSubunit, timeOffset); }
        public void ProcessBuffers(int skewMilliseconds, int deviceSubunit, double timeOffset) { ProcessBuffer(skewMilliseconds, deviceSubunit, timeOffset); }

        /// <summary>Queues the next read (devices whose reads are started by the program).</summary>
        public virtual void BeginReadSamples() { }

        // The sample count of the next block, under each device's name.
        public virtual int CollectSamples(out bool syncLost, int deviceSubunit) { return ReadSamples(out syncLost, deviceSubunit); }
        public virtual int ReadSamples(out bool syncLost, int deviceSubunit) { return GetSampleCount(out syncLost, deviceSubunit); }
        public virtual int GetSampleCount(out bool syncLost, int deviceSubunit) { return PollStatus(out syncLost, deviceSubunit); }
        public virtual int PollStatus(out bool syncLost, int deviceSubunit) { syncLost = false; return 0; }

        /// <summary>Samples the device has produced so far.</summary>
        public virtual long GetSampleCount(int deviceSubunit) { return 0; }

        // The block's first sample on the device clock, under each device's name.
        public virtual long GetSampleTimestamp(int deviceSubunit) { return ReadTimestamp(deviceSubunit); }
        protected virtual long ReadTimestamp(int deviceSubunit) { return GetElapsedTicks(deviceSubunit); }
        public virtual long GetElapsedTicks(int deviceSubunit) { return GetTimestamp(deviceSubunit); }
        public virtual long GetTimestamp(int deviceSubunit) { return 0; }

        /// <summary>Called after each read, before the block's timestamp is taken.</summary>
        protected virtual void UpdateTimeOffset() { }

        /// <summary>Physical channel of each column of the block.</summary>
        protected virtual int[] GetChannelMap(int deviceSubunit)
        {
            if (DevInfo.ChannelIndices != null && DevInfo.ChannelIndices.Length > 0)
                return DevInfo.ChannelIndices;
            int[] map = new int[DevInfo.ChannelCount];
            for (int i = 0; i < map.Length; i++)
                map[i] = i;
            return map;
        }

        // Hands the block to the spike recorder, under each device's name.
        public virtual bool ProcessSamples(int numScans, int[] channelMap, long timestamp) { return CopyBlock(numScans, channelMap, timestamp); }
        public virtual bool CopyBlock(int numScans, int[] channelMap, long timestamp) { return ReadSamples(numScans, channelMap, timestamp); }
        public virtual bool ReadSamples(int numScans, int[] channelMap, long timestamp) { return false; }

        /// <summary>A device sample time (in its virtual samples) in seconds.</summary>
        public double ToDeviceTime(double samples) { return SampleRate > 0 ? samples / SampleRate : 0; }
        public double PacketsToTicks(double samples) { return ToDeviceTime(samples); }

        /// <summary>
        /// Seconds of data received ahead of the device's clock: each packet adds its duration
        /// (RunningTotalJAGABacklog) and the elapsed time takes it off.
        /// </summary>
        protected double ComputeCpuLag(int oversampleRate)
        {
            TimingState state = timingStates == null ? null : timingStates[0];
            return state == null ? 0 : state.RunningTotalJAGABacklog - Clock.GetTimeSeconds(deviceId);
        }

        /// <summary>Scans the device is behind by, at the virtual rate.</summary>
        protected int ComputeScansRemainingToUpsample(int oversampleRate)
        {
            TimingState state = timingStates[0];
            double behind = state.RunningTotalJAGABacklog - Clock.GetTimeSeconds(deviceId) - backloggedSeconds;
            return behind <= 0 || bufferPlan == null ? 0 : (int)(behind * bufferPlan.SampleRate * oversampleRate);
        }

        public void SetBackloggedSamples(double seconds)
        {
            backloggedSeconds = seconds;
            if (timingStates != null)
                foreach (TimingState state in timingStates)
                    if (state != null)
                        state.RunningTotalJAGABacklog = seconds;
        }

        /// <summary>Asks the next packet to drop the backlog the device has built up.</summary>
        public void RequestDiscardBacklog() { discardBacklogRequested = true; }

        protected void DiscardAllDataBackloggedOnADevIfRequested()
        {
            if (!discardBacklogRequested)
                return;
            discardBacklogRequested = false;
            if (timingStates != null)
                backloggedSeconds = timingStates[0].RunningTotalJAGABacklog - Clock.GetTimeSeconds(deviceId);
        }

        /// <summary>Sets the samples counted in the current 30 s window (0 after a restart).</summary>
        protected void ReportDataRate(double samples)
        {
            sampleCounts[0] = (long)samples;
        }

        /// <summary>Publishes the device's lag (seconds of data not yet processed) as the tracker's backlog.</summary>
        protected void UpdateStatus()
        {
            ChannelHub.DataLossTracker.Backlog = cpuLag;
        }

        /// <summary>
        /// measureRate: the share of the expected samples that arrived in the last 30 s window (-1
        /// before one has passed); otherwise the share of all expected samples that were lost.
        /// </summary>
        public virtual double GetBufferFill(int boxIndex, bool measureRate) { return GetDataRate(boxIndex, measureRate); }
        public virtual double GetDataRate(int deviceSubunit, bool measureRate) { return 0; }

        /// <summary>Every device's clock restarts (a device reset its stream).</summary>
        public static void ResetClock()
        {
            if (ChannelHub.AppSession == null || ChannelHub.AppSession.DeviceHandlers == null)
                return;
            foreach (ChannelInfo device in ChannelHub.AppSession.DeviceHandlers)
                if (device != null)
                    Clock.ResetOffset(device.deviceId);
        }

        public static void ResetAll() { ResetClock(); }

        public static bool EnableDiagnosticOutput;

        public static void DiagnosticOut(string message)
        {
            if (EnableDiagnosticOutput && ChannelHub.AppSession != null)
                ChannelHub.AppSession.OutputFile.WriteLine(message);
        }

        #endregion

        #region Board status, output and stimulation

        /// <summary>The status lines of a board: amplifier power, the TTL input and a pulse seen.</summary>
        public class BoardStatus
        {
            public bool AmpPoweredOn;
            public bool TtlInput;
            /// <summary>The preamplifier answers (its power line is up).</summary>
            public bool PulseDetected { get { return AmpPoweredOn; } }

            public BoardStatus(bool ampPoweredOn, bool ttlInput)
            {
                AmpPoweredOn = ampPoweredOn;
                TtlInput = ttlInput;
            }
        }

        public virtual BoardStatus ReadBoardStatus(int boxIndex) { return new BoardStatus(true, false); }
        public BoardStatus GetChannelFlags(int boxIndex) { return ReadBoardStatus(boxIndex); }

        /// <summary>Progress of an analog output (the test waveform).</summary>
        public class ChannelState
        {
            public long Timestamp;
            public double DeviceTime;
            public long SamplesWritten;
        }

        protected ChannelState[] outputStates = new ChannelState[2];
        protected double[] testWaveform;
        public int testSamplesRemaining;
        public bool isGeneratingTest;
        protected bool audioMonitorOn;
        protected bool testMessageShown;
        protected double lastPulseSample;
        public bool IsGenerateTestWaveform { get { return isGeneratingTest; } }
        public bool IsUseAdvancedReferencing;

        /// <summary>
        /// One period-aligned second of the channel manager's test signal (sine, square, white
        /// noise or the test wave file) at outputRate, scaled by amplitude (negative inverts it).
        /// </summary>
        protected void BuildTestWaveform(ChannelHub.DataChannel channel, ref int outputRate, bool continuous, double amplitude)
        {
            double frequency = Math.Max(1, ChannelHub.varDACFrequency);
            double[] wave = null;
            if (channel == ChannelHub.DataChannel.WavFile)
            {
                wave = ReadWaveFile(ChannelHub.TestWaveformFilename, ref outputRate);
                if (wave == null)
                    channel = ChannelHub.DataChannel.Sinusoid;
            }
            if (wave == null)
            {
                int length = outputRate;
                wave = new double[length];
                Random noise = new Random(1);
                for (int i = 0; i < length; i++)
                {
                    double phase = frequency * i / outputRate;
                    switch (channel)
                    {
                        case ChannelHub.DataChannel.SquareWave:
                            wave[i] = phase - Math.Floor(phase) < 0.5 ? 1 : -1;
                            break;
                        case ChannelHub.DataChannel.WhiteNoise:
                            wave[i] = noise.NextDouble() * 2 - 1;
                            break;
                        default:
                            wave[i] = Math.Sin(2 * Math.PI * phase);
                            break;
                    }
                }
            }
            for (int i = 0; i < wave.Length; i++)
                wave[i] *= amplitude;
            testWaveform = wave;
            if (!continuous && testSamplesRemaining < 0)
                testSamplesRemaining = wave.Length;
        }

        /// <summary>The 16-bit PCM samples of a wave file, scaled to ±1; null if it can't be read.</summary>
        static double[] ReadWaveFile(string path, ref int rate)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                    return null;
                using (System.IO.BinaryReader reader = new System.IO.BinaryReader(System.IO.File.OpenRead(path)))
                {
                    reader.ReadBytes(12);
                    int channels = 1, bits = 16;
                    while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
                    {
                        string id = new string(reader.ReadChars(4));
                        int size = reader.ReadInt32();
                        if (id == "fmt ")
                        {
                            reader.ReadInt16();
                            channels = reader.ReadInt16();
                            rate = reader.ReadInt32();
                            reader.ReadBytes(6);
                            bits = reader.ReadInt16();
                            reader.ReadBytes(size - 16);
                        }
                        else if (id == "data" && bits == 16)
                        {
                            int count = size / 2 / channels;
                            double[] wave = new double[count];
                            for (int i = 0; i < count; i++)
                            {
                                wave[i] = reader.ReadInt16() / 32768.0;
                                for (int c = 1; c < channels; c++)
                                    reader.ReadInt16();
                            }
                            return wave;
                        }
                        else
                            reader.ReadBytes(size);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log("Could not read test waveform file " + path + ": " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Plays the test signal for the box through the sound card (devices without analog
        /// outputs; the signal goes to the preamplifier's test input from the headphone jack). A
        /// negative duration plays until stopped.
        /// </summary>
        public virtual void GenerateTestWaveform(ChannelHub.DataChannel channel, int boxIndex, bool continuous, double durationMs = -1.0, double amplitude = 1.0)
        {
            if (boxIndex < StartingBoxIndex || boxIndex > EndBoxIndex)
                return;
            int rate = 44100;
            testSamplesRemaining = durationMs < 0 ? -1 : (int)(durationMs / 1000.0 * rate);
            BuildTestWaveform(channel, ref rate, continuous, amplitude);
            testPosition = 0;
            isGeneratingTest = true;
            GalmevanLibrary.Tools.PlayWave(rate, NextTestSample);
            ChannelHub.SetStatus(ChannelHub.ChannelChangeArgs.OutputStarted);
        }

        long testPosition;

        /// <summary>The next test signal sample; NaN once the signal has ended or was stopped.</summary>
        double NextTestSample()
        {
            if (!isGeneratingTest || testWaveform == null || testWaveform.Length == 0 || testSamplesRemaining == 0)
            {
                isGeneratingTest = false;
                return double.NaN;
            }
            if (testSamplesRemaining > 0)
                testSamplesRemaining--;
            return testWaveform[testPosition++ % testWaveform.Length];
        }

        protected virtual void SetPulseMode(ChannelHub.StimulusMode mode, double latency) { }

        public virtual void HandleSpike(VirtualUnitInfo unit) { }

        /// <summary>
        /// A remote command for a box's channel: Recording sets the amplifier gain, Stimulation the
        /// stimulus latency of the current stimulation mode.
        /// </summary>
        public void ConfigureChannel(ChannelHub.DataChannel dataChannel, int boxIndex, bool enable, double level = -1d, double gain = 1d)
        {
            if (boxIndex < StartingBoxIndex || boxIndex > EndBoxIndex)
                return;
            if (dataChannel == ChannelHub.DataChannel.Stimulation)
                SetPulseMode(ChannelHub.CurrentStimulusMode, level);
            else if (dataChannel == ChannelHub.DataChannel.Recording && gain > 0)
                AmplifierGain = gain;
        }

        #endregion

        #region Channel settings

        public virtual bool UsesSoftwareReference { get { return IsUseAdvancedReferencing && DevInfo.isUseSoftwareReferencing; } }
        public bool UsesCathodalReference() { return !UsesSoftwareReference; }
        public bool IsLft() { return DevInfo.SupportsLfp; }
        public bool SupportsLfpFilters() { return DevInfo.SupportsLfp; }

        /// <summary>The device's channels as the channel map sees them.</summary>
        public class HardwareInfo
        {
            readonly ChannelInfo owner;
            public HardwareInfo(ChannelInfo owner) { this.owner = owner; }
            public int ChannelCount { get { return owner.DevInfo.ChannelCount; } }

            /// <summary>True when any channel of the box is included.</summary>
            public bool IsInUse(int boxIndex, VirtualUnitInfo[][] units)
            {
                if (units == null || boxIndex >= units.Length || units[boxIndex] == null)
                    return false;
                foreach (VirtualUnitInfo unit in units[boxIndex])
                    if (unit != null && !unit.Exclude)
                        return true;
                return false;
            }
        }

        HardwareInfo hardware;
        public HardwareInfo Hardware { get { return hardware ?? (hardware = new HardwareInfo(this)); } }
        public HardwareInfo Settings { get { return Hardware; } }
        public BufferPlan Layout { get { return bufferPlan; } }

        // Whether a channel's reference may change, under each device's name.
        public virtual bool ValidateChannel(int boxIndex, int channel, ReferenceID reference) { return AcceptsChannelRange(boxIndex, channel, reference); }
        public virtual bool AcceptsChannelRange(int boxIndex, int channel, ReferenceID reference) { return AllowChannelChange(boxIndex, channel, reference); }
        public virtual bool AllowChannelChange(int boxIndex, int channel, ReferenceID reference) { return true; }

        public virtual bool ValidateUnit(VirtualUnitInfo unit, ReferenceID reference) { return AcceptsUnit(unit, reference); }
        public virtual bool AcceptsUnit(VirtualUnitInfo unit, ReferenceID reference) { return AllowUnitChange(unit, reference); }
        public virtual bool AllowUnitChange(VirtualUnitInfo unit, ReferenceID reference) { return true; }

        /// <summary>Whether a box and bank of this device can take a crosspoint reference.</summary>
        public virtual bool ValidateChannel(int boxIndex, int bank, int reference)
        {
            return boxIndex >= StartingBoxIndex && boxIndex <= EndBoxIndex && bank >= 0 && bank < BanksPerBox;
        }

        /// <summary>Applies one command of the channel manager's grid.</summary>
        public bool ApplyCommand(ChannelReferenceGrid.ReferenceCommand command)
        {
            lock (lockObject)
                return RouteChannel(command);
        }

        /// <summary>
        /// Sets a channel's value from a grid command: reference, gain, inclusion, what is recorded,
        /// the filters, or a crosspoint (a channel made the bank's reference).
        /// </summary>
        public virtual bool RouteChannel(ChannelReferenceGrid.ReferenceCommand command)
        {
            ChannelMap map = ChannelRegistry;
            if (map == null || map.VirtualUnits == null || command.ChannelIndex < 0 || command.ChannelIndex >= map.VirtualUnits.Length)
                return false;
            VirtualUnitInfo[] units = map.VirtualUnits[command.ChannelIndex];
            VirtualUnitInfo unit = units == null || command.TargetChannel < 0 || command.TargetChannel >= units.Length ? null : units[command.TargetChannel];
            if (command.Operation == ChannelReferenceGrid.ReferenceCommand.ReferenceCommandKind.SetCrosspoint)
            {
                if (!ValidateChannel(command.ChannelIndex, command.BankIndex, (int)command.Reference))
                    return false;
                if (!map.References.AssignUnit(command.ChannelIndex, command.BankIndex, command.Reference, map.GetPhysicalUnit(unit), map))
                    return false;
                WriteBoxLines(command.ChannelIndex);
                return true;
            }
            if (unit == null)
                return false;
            switch (command.Operation)
            {
                case ChannelReferenceGrid.ReferenceCommand.ReferenceCommandKind.SetReference:
                    if (!ValidateUnit(unit, command.Reference))
                        return false;
                    unit.CrosspointReference = command.Reference;
                    ApplyVirtualUnit(unit);
                    break;
                case ChannelReferenceGrid.ReferenceCommand.ReferenceCommandKind.SetDualReference:
                    unit.SoftwareReferenceVirtualChannelIndex = command.SecondaryReference;
                    ChannelHub.UpdateChannel(unit.BoxIndex, unit.VirtualChannelIndex);
                    break;
                case ChannelReferenceGrid.ReferenceCommand.ReferenceCommandKind.SetGain:
                    unit.DaqGain = command.Value;
                    break;
                case ChannelReferenceGrid.ReferenceCommand.ReferenceCommandKind.SetExclude:
                    unit.Exclude = !command.ValueFlag;
                    break;
                case ChannelReferenceGrid.ReferenceCommand.ReferenceCommandKind.SetRecordSpikes:
                    map.SetRecordSpikes(unit, command.ValueFlag);
                    break;
                case ChannelReferenceGrid.ReferenceCommand.ReferenceCommandKind.SetRecordLfp:
                    unit.RecordLfp = command.ValueFlag;
                    break;
                case ChannelReferenceGrid.ReferenceCommand.ReferenceCommandKind.SetRecordAllFilteredSamples:
                    unit.RecordAllFilteredSamples = command.ValueFlag;
                    ChannelHub.UpdateChannel(unit.BoxIndex, unit.VirtualChannelIndex);
                    break;
                case ChannelReferenceGrid.ReferenceCommand.ReferenceCommandKind.SetUseForAverage:
                    unit.UseForAverageReference = command.ValueFlag;
                    break;
                case ChannelReferenceGrid.ReferenceCommand.ReferenceCommandKind.SetLowCutFrequency:
                    unit.UseLowCutFilter = command.ValueFlag;
                    unit.LowCutFreq = command.Value;
                    break;
                case ChannelReferenceGrid.ReferenceCommand.ReferenceCommandKind.SetHighCutFrequency:
                    unit.UseHighCutFilter = command.ValueFlag;
                    unit.HighCutFreq = (int)command.Value;
                    break;
                case ChannelReferenceGrid.ReferenceCommand.ReferenceCommandKind.SetLowCutFrequencyLfp:
                    unit.UseLowCutFilterLfp = command.ValueFlag;
                    unit.LowCutFreqLfp = command.Value;
                    break;
                case ChannelReferenceGrid.ReferenceCommand.ReferenceCommandKind.SetHighCutFrequencyLfp:
                    unit.UseHighCutFilterLfp = command.ValueFlag;
                    unit.HighCutFreqLfp = (int)command.Value;
                    break;
                default:
                    return false;
            }
            ChannelHub.ApplyReference(command.ChannelIndex, command.TargetChannel);
            return true;
        }

        public virtual bool SetCrosspointReference(int boxIndex, int centerChannel, ReferenceID reference)
        {
            ChannelMap map = ChannelRegistry;
            if (map == null || centerChannel < 0)
                return false;
            short bank = (short)(centerChannel / Math.Max(1, DevInfo.ChannelsPerGroup));
            if (!ValidateChannel(boxIndex, bank, (int)reference))
                return false;
            return map.References.AssignUnit(boxIndex, bank, reference, map.GetPhysicalUnit(boxIndex, centerChannel), map);
        }

        public virtual void ResetCrosspoints(int boxIndex) { }

        /// <summary>A preamplifier came back: its register lines are written afresh.</summary>
        public void ClearAllLines(int boxIndex) { WriteBoxLines(boxIndex); }

        /// <summary>The box's included channels changed: the displays follow.</summary>
        public void RebuildChannelMap(int boxIndex)
        {
            if (ChannelRegistry != null)
                ChannelRegistry.UpdateNumAcquiredChannelsInVirtualChannelsDict(boxIndex);
        }
        public virtual bool ApplyVirtualUnit(VirtualUnitInfo unit) { return true; }
        public virtual void RefreshAllBoxes() { }
        public virtual void WriteBoxLines(int boxIndex) { }

        /// <summary>Sets a channel's hardware reference.</summary>
        public void SetChannelReference(int boxIndex, int channel, ReferenceID reference)
        {
            ChannelMap map = ChannelRegistry;
            VirtualUnitInfo unit = map == null ? null : map.FindVirtualUnit(boxIndex, channel);
            if (unit == null || !ValidateChannel(boxIndex, channel, reference))
                return;
            SetVirtualUnit(unit, reference);
        }

        public void SetVirtualUnit(VirtualUnitInfo unit, ReferenceID reference)
        {
            if (unit == null || !ValidateUnit(unit, reference))
                return;
            unit.CrosspointReference = reference;
            ApplyVirtualUnit(unit);
        }

        /// <summary>Sets a channel's gain.</summary>
        public void SetChannelValue(int boxIndex, int channel, int value)
        {
            ChannelMap map = ChannelRegistry;
            VirtualUnitInfo unit = map == null ? null : map.FindVirtualUnit(boxIndex, channel);
            if (unit != null && value > 0)
                unit.DaqGain = value;
        }

        /// <summary>
        /// The share of the expected samples that arrived (exactRate: over the last 30 s window).
        /// </summary>
        public double GetChannelValue(bool exactRate, int boxIndex)
        {
            return GetBufferFill(boxIndex < 0 ? 0 : boxIndex - StartingBoxIndex, exactRate);
        }

        /// <summary>Every channel of the device's boxes back to the default settings.</summary>
        public void ResetChannels()
        {
            for (int box = StartingBoxIndex; box <= EndBoxIndex; box++)
                ResetChannel(box);
        }

        public void ResetChannel(int boxIndex)
        {
            ChannelMap map = ChannelRegistry;
            if (map == null)
                return;
            map.ApplyDefaultConfiguration(boxIndex);
            ResetCrosspoints(boxIndex);
        }

        /// <summary>Writes every channel's settings to the device.</summary>
        public void InitializeChannels()
        {
            ChannelMap map = ChannelRegistry;
            if (map == null || map.VirtualUnits == null)
                return;
            for (int box = StartingBoxIndex; box <= EndBoxIndex && box < map.VirtualUnits.Length; box++)
                if (map.VirtualUnits[box] != null)
                    foreach (VirtualUnitInfo unit in map.VirtualUnits[box])
                        if (unit != null)
                            ApplyVirtualUnit(unit);
            RefreshAllBoxes();
        }

        /// <summary>Saves the channel settings (the settings file of the program).</summary>
        protected void SaveDeviceConfiguration()
        {
            ChannelMap map = ChannelRegistry;
            if (map != null)
                map.WriteConfiguration(ProgramPreferences.ConfigFile, false);
        }

        #endregion
    }
}
