using System;
using System.Collections.Generic;
using System.Linq;
using ClassLibraryShared;
using MiteVex;
using MiteVex.DataStructures;
using NationalInstruments;

namespace App
{
    /// <summary>
    /// The ephys data of the session (HardwareManager.EphysData; the devices call it DataBuffer):
    /// takes each block of samples from a device, keeps each channel's state, finds the threshold
    /// crossings, hands the spikes and the signal to the displays and, while the box's session
    /// with ephys has its data file open, writes spikes, LFP and the filtered signal into it.
    /// </summary>
    internal partial class SpikeRecorder
    {
        readonly ChannelMap map;

        /// <summary>Per box and channel, the state the displays read.</summary>
        public ChannelState[][] channelStates = new ChannelState[0][];

        /// <summary>Per box and channel, the filters and the spike window of the detection.</summary>
        Detector[][] detectors = new Detector[0][];

        /// <summary>
        /// Per box and channel, the sample of the channel's device at which the box's session started
        /// (tick 0 of its file): a station's headstages each count their own samples.
        /// </summary>
        long[][] stationStart = new long[0][];
        /// <summary>Per box and channel, the sample of the channel's device after its last block.</summary>
        long[][] lastSample = new long[0][];
        /// <summary>Per box, whether its session's file takes the samples (set behind the licence check).</summary>
        bool[] recording = new bool[0];

        /// <summary>The unit chosen for stimulation (box, channel and sort unit).</summary>
        public VirtualUnitInfo currentUnit;
        public int currentUnitSubIndex;

        readonly Dictionary<int, double> diagnosticValues = new Dictionary<int, double>();

        public SpikeRecorder(ChannelMap channelMap)
        {
            map = channelMap;
        }

        public ChannelState this[int box, int channel]
        {
            get
            {
                ChannelState[][] states = channelStates;
                if (box < 0 || box >= states.Length || states[box] == null || channel < 0 || channel >= states[box].Length)
                    return null;
                return states[box][channel];
            }
        }

        public long TotalSpikeCount
        {
            get
            {
                long total = 0;
                foreach (ChannelState[] box in channelStates)
                    if (box != null)
                        foreach (ChannelState state in box)
                            if (state != null)
                                total += state.SpikeCount;
                return total;
            }
        }

        /// <summary>
        /// Sizes the channel states for the boxes of the channel map. A device (or null for every
        /// one) starting afresh has its boxes' states cleared.
        /// </summary>
        public void ConfigureDevice(DaqDeviceId device)
        {
            lock (this)
            {
                VirtualUnitInfo[][] units = map.VirtualUnits ?? new VirtualUnitInfo[0][];
                ChannelState[][] states = new ChannelState[units.Length][];
                Detector[][] newDetectors = new Detector[units.Length][];
                // A copy: a block being processed keeps the arrays it took (see ProcessChannel).
                long[][] starts = (long[][])stationStart.Clone();
                Array.Resize(ref starts, units.Length);
                Array.Resize(ref lastSample, units.Length);
                for (int box = 0; box < units.Length; box++)
                {
                    int count = units[box] == null ? 0 : units[box].Length;
                    bool keep = device != null && !BelongsTo(box, device) && box < channelStates.Length && channelStates[box] != null && channelStates[box].Length == count;
                    states[box] = keep ? channelStates[box] : new ChannelState[count];
                    newDetectors[box] = keep ? detectors[box] : new Detector[count];
                    if (lastSample[box] == null || lastSample[box].Length != count)
                    {
                        lastSample[box] = new long[count];
                        starts[box] = new long[count];
                    }
                    for (int ch = 0; ch < count; ch++)
                    {
                        if (states[box][ch] == null)
                            states[box][ch] = new ChannelState();
                    }
                }
                Array.Resize(ref recording, units.Length);
                stationStart = starts;
                detectors = newDetectors;
                channelStates = states;
            }
        }

        static bool BelongsTo(int box, DaqDeviceId device)
        {
            ChannelInfo handler = ChannelHub.AppSession == null ? null : ChannelHub.AppSession.GetHandler(box);
            return handler != null && handler.DeviceId.ArrayIndex == device.ArrayIndex;
        }

        /// <summary>
        /// A session starts on the box: its file's ticks count, on each channel, from the current
        /// sample of the channel's device.
        /// Unlicensed the file takes no samples: recording stays behind the same check as the 1 ms tick.
        /// </summary>
        public void PrepareStation(int box)
        {
            lock (this)
            {
                if (box >= 0 && box < stationStart.Length)
                    stationStart[box] = (long[])lastSample[box].Clone();
            }
            if (Logger.Current2.LicenseValid == false && Logger.Current2.IsFreeVersion == false)
                return;
            BeginRecording(box);
        }

        /// <summary>The box's session file takes its spikes, LFP and filtered samples from now on.</summary>
        void BeginRecording(int box)
        {
            lock (this)
            {
                if (box >= 0 && box < recording.Length)
                    recording[box] = true;
            }
        }

        /// <summary>The sample of the box's (first) device at which its session started (tick 0 of its file).</summary>
        public long StationStart(int box)
        {
            long[][] starts = stationStart;
            return box >= 0 && box < starts.Length && starts[box].Length > 0 ? starts[box][0] : 0;
        }

        /// <summary>
        /// One block from a device: numScans scans from data (interleaved, offset on), each scan
        /// holding one value per entry of channelMap (the device's physical channel). timestamp is
        /// the first scan's sample on the device's virtual clock; each value times scale is in
        /// millivolts when inMillivolts, else in volts. The device's oversampling adds that many
        /// interpolated samples per scan.
        /// </summary>
        public bool ProcessBoxData(double[] data, int offset, int numScans, DaqDeviceId device, int[] channelMap, long timestamp, bool interleaved, double scale, bool inMillivolts)
        {
            if (data == null || channelMap == null || numScans <= 0)
                return false;
            ChannelInfo handler = map.GetBoxInfo(device);
            int oversample = handler == null ? 1 : Math.Max(1, handler.OversampleRate);
            int width = channelMap.Length;
            double toVolts = inMillivolts ? scale / 1000.0 : scale;
            // The block's channels move on together, so a session starting meanwhile has them all
            // count from the same block.
            lock (this)
                foreach (int physical in channelMap)
                {
                    VirtualUnitInfo unit = map.GetVirtualUnit(device, physical);
                    if (unit != null && unit.BoxIndex >= 0 && unit.BoxIndex < lastSample.Length && unit.VirtualChannelIndex < lastSample[unit.BoxIndex].Length)
                        lastSample[unit.BoxIndex][unit.VirtualChannelIndex] = timestamp + numScans * oversample;
                }
            for (int c = 0; c < width; c++)
            {
                VirtualUnitInfo unit = map.GetVirtualUnit(device, channelMap[c]);
                if (unit == null)
                    continue;
                double[] volts = new double[numScans * oversample];
                double previous = double.NaN;
                for (int s = 0; s < numScans; s++)
                {
                    int index = interleaved ? offset + s * width + c : offset + c * numScans + s;
                    if (index >= data.Length)
                        break;
                    double value = data[index] * toVolts;
                    if (double.IsNaN(previous))
                        previous = value;
                    for (int k = 1; k <= oversample; k++)
                        volts[s * oversample + k - 1] = previous + (value - previous) * k / oversample;
                    previous = value;
                }
                ProcessChannel(unit, handler, volts, timestamp);
            }
            return true;
        }

        /// <summary>A block from an NI board: one waveform per channel, in volts.</summary>
        public bool ProcessWaveforms(AnalogWaveform<double>[] waveforms, DaqDeviceId device, int[] channelMap, long timestamp)
        {
            if (waveforms == null || waveforms.Length == 0)
                return false;
            int scans = waveforms[0].SampleCount;
            int width = Math.Min(waveforms.Length, channelMap.Length);
            double[] data = new double[scans * width];
            for (int c = 0; c < width; c++)
                for (int s = 0; s < scans; s++)
                    data[s * width + c] = waveforms[c].Samples[s].Value;
            int[] columns = channelMap.Length == width ? channelMap : channelMap.Take(width).ToArray();
            return ProcessBoxData(data, 0, scans, device, columns, timestamp, true, 1.0, false);
        }

        /// <summary>
        /// One channel's block, in volts at the virtual rate: filtered for spikes (low cut) and for
        /// the LFP (high cut), threshold crossings taken as spikes, and all of it handed to the
        /// displays and the box's data file.
        /// </summary>
        void ProcessChannel(VirtualUnitInfo unit, ChannelInfo handler, double[] volts, long timestamp)
        {
            int box = unit.BoxIndex, channel = unit.VirtualChannelIndex;
            // One view of the per-station arrays: the stations can be rebuilt (ConfigureDevice)
            // while a device's last block is still on its way here.
            ChannelState[][] states;
            Detector[][] boxDetectors;
            long[][] starts;
            bool[] boxRecording;
            lock (this)
            {
                states = channelStates;
                boxDetectors = detectors;
                starts = stationStart;
                boxRecording = recording;
            }
            if (box < 0 || box >= states.Length || states[box] == null || channel >= states[box].Length)
                return;
            ChannelState state = states[box][channel];
            double rate = handler == null || handler.SampleRate <= 0 ? 1000 : handler.SampleRate;
            Detector detector = boxDetectors[box][channel];
            if (detector == null || detector.Rate != rate)
            {
                boxDetectors[box][channel] = detector = new Detector(rate, handler);
                state.SetSampleRate(rate);
            }
            if (unit.Exclude)
                return;

            BasicParser parser = box < ChannelHub.BoxParsers.Length ? ChannelHub.BoxParsers[box] : null;
            DataStructuresBase file = null;
            if (parser != null && parser.CurrentState.EphysRecording && boxRecording[box])
            {
                file = parser.CurrentState.GetPrimaryFile();
                if (file != null && !file.allowDataWriting)
                    file = null;
            }
            long fileStart = starts[box][channel];
            double countsPerVolt = handler == null ? 32768 / 0.01 : handler.ScaleFactor(unit);

            double lowCut = unit.UseLowCutFilter ? unit.LowCutFreq : 0;
            double highCutLfp = unit.UseHighCutFilterLfp ? unit.HighCutFreqLfp : 0;
            double[] filtered = new double[volts.Length];
            double threshold = unit.ThresholdVoltage;
            for (int i = 0; i < volts.Length; i++)
            {
                long sample = timestamp + i;
                double value = volts[i];
                double spikeBand = detector.HighPass(value, lowCut);
                filtered[i] = spikeBand;
                state.AddSample(value, spikeBand, sample);

                double lfp = detector.LowPass(value, highCutLfp);
                if (detector.AddLfp(lfp))
                {
                    double[] block = detector.TakeLfp();
                    if (file != null && unit.RecordLfp)
                        WriteLfp(file, block, (short)(channel + 1), sample - fileStart, countsPerVolt, handler);
                }

                SpikeChannelWindow window = detector.Window;
                if (!window.Capturing && window.Crosses(spikeBand, threshold))
                    window.Begin(sample);
                if (window.Capture(spikeBand))
                    RecordSpike(unit, state, window, sample, file, fileStart, countsPerVolt);
            }
            if (file != null && unit.RecordAllFilteredSamples)
            {
                short chanCount = (short)(handler == null || handler.Buffers == null ? 0 : handler.Buffers.ChannelCount);
                for (int start = 0; start < filtered.Length; start += short.MaxValue)
                {
                    int n = Math.Min(short.MaxValue, filtered.Length - start);
                    double[] part = new double[n];
                    Array.Copy(filtered, start, part, 0, n);
                    file.WriteContinuousVoltages((short)(chanCount + channel + 1), timestamp + start - fileStart, part, (short)n, 0, countsPerVolt, 1);
                }
            }
        }

        void RecordSpike(VirtualUnitInfo unit, ChannelState state, SpikeChannelWindow window, long sample, DataStructuresBase file, long fileStart, double countsPerVolt)
        {
            double[] waveform = window.Waveform();
            long spikeSample = window.ThresholdSample;
            ChannelState.SpikeInformation spike = new ChannelState.SpikeInformation(spikeSample, waveform);
            spike.Classify(unit);
            state.AddSpike(spike, ChannelHub.AppSession == null || ChannelHub.AppSession.GetHandler(unit.BoxIndex) == null ? 1 : ChannelHub.AppSession.GetHandler(unit.BoxIndex).SampleRate / 1000.0);
            if (file != null && map.IsSpikeRecordingEnabled(unit) && spikeSample >= fileStart)
            {
                short[] raw = new short[waveform.Length];
                for (int i = 0; i < raw.Length; i++)
                    raw[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(waveform[i] * countsPerVolt)));
                file.WriteSpikeData((short)unit.VirtualChannelIndex, (short)(unit.VirtualChannelIndex + 1), 1, spikeSample - fileStart, raw, (short)raw.Length, (short)spike.Unit);
            }
            ChannelInfo handler = ChannelHub.AppSession == null ? null : ChannelHub.AppSession.GetHandler(unit.BoxIndex);
            if (handler != null && currentUnit == unit)
                handler.HandleSpike(unit);
        }

        static void WriteLfp(DataStructuresBase file, double[] block, short channelId, long endTick, double countsPerVolt, ChannelInfo handler)
        {
            int factor = handler == null ? 1 : handler.LfpDownsampleFactor;
            file.WriteContinuousVoltages(channelId, endTick - (long)block.Length * factor + 1, block, (short)block.Length, 0, countsPerVolt, factor);
        }

        /// <summary>A diagnostic value of a device (as ProgramPreferences.DiagnosticType chooses).</summary>
        public void AddBoxSample(DaqDeviceId device, double value, bool accumulate)
        {
            lock (diagnosticValues)
            {
                double previous;
                if (accumulate && diagnosticValues.TryGetValue(device.ArrayIndex, out previous))
                    value += previous;
                diagnosticValues[device.ArrayIndex] = value;
            }
            WriteDiagnosticSample(device, value);
        }

        public double GetBoxSample(DaqDeviceId device)
        {
            lock (diagnosticValues)
            {
                double value;
                return diagnosticValues.TryGetValue(device.ArrayIndex, out value) ? value : 0;
            }
        }

        // The diagnostic values the main window records, under its names.
        public void AddEphysDatum(DaqDeviceId device, double value, bool accumulate) { AddBoxSample(device, value, accumulate); }
        public void AddSliceGap(double milliseconds, bool accumulate) { AddBoxSample(DeviceOf(ChannelHub.SelectedBox), milliseconds, accumulate); }
        public void AddProcessingTime(int box, double milliseconds, bool accumulate) { AddBoxSample(DeviceOf(box), milliseconds, accumulate); }

        /// <summary>The device of a box (the first device when the box has none).</summary>
        static DaqDeviceId DeviceOf(int box)
        {
            ChannelInfo handler = ChannelHub.AppSession == null ? null : ChannelHub.AppSession.GetHandler(box);
            return handler == null ? new DaqDeviceId(0, 0) : handler.DeviceId;
        }

        /// <summary>The diagnostic values and the latency graph's traces start again from empty.</summary>
        public void ClearPairedDeltaSamples()
        {
            lock (diagnosticValues)
                diagnosticValues.Clear();
            lock (sampleBuffer)
            {
                sampleWriteIndex = 0;
                Array.Clear(boxWriteIndex, 0, boxWriteIndex.Length);
            }
        }

        /// <summary>The recorder works on the devices' threads, so the main window's thread needs no raised priority.</summary>
        public bool NeedsHighPriority() { return false; }

        /// <summary>Conditioning trials (threshold updates of the conditioning dialog) are not run by the recorder.</summary>
        public bool ConditioningActive;

        /// <summary>A latency the parallel-port thread measured, in timer ticks: a value of the latency graph.</summary>
        public void AddLatency(double counter, int channel, double latencyTicks)
        {
            WriteDiagnosticSample(DeviceOf(ChannelHub.ParallelPortDeviceIndex), latencyTicks);
        }

        /// <summary>Chooses the unit that stimulation follows.</summary>
        public void SelectUnit(int box, int channel, int subIndex)
        {
            currentUnit = map.FindVirtualUnit(box, channel);
            currentUnitSubIndex = subIndex;
        }

        /// <summary>Marks a stimulation on the current unit's channel: the pulse, the spike it followed and the trial end.</summary>
        public void SetCurrentUnitValue(double pulseSample, double spikeSample, double trialEndSample)
        {
            ChannelState state = currentUnit == null ? null : this[currentUnit.BoxIndex, currentUnit.VirtualChannelIndex];
            if (state == null)
                return;
            state.LastPulseSample = pulseSample;
            state.PulseSpikeSample = spikeSample;
            state.TrialEndSample = trialEndSample;
            // Each stimulation opens a raster row aligned on the pulse.
            state.History.AddTimeWindow(pulseSample, 0, 0);
        }

        /// <summary>
        /// Writes a line about a stimulation into the box's log, followed by the unit's last
        /// preSamples + postSamples samples of the filtered signal.
        /// </summary>
        public void WriteWaveformToFile(VirtualUnitInfo unit, BasicParser[] parsers, string text, long timestamp, int preSamples, int postSamples)
        {
            if (unit == null || parsers == null || unit.BoxIndex >= parsers.Length || parsers[unit.BoxIndex] == null)
                return;
            ChannelState state = this[unit.BoxIndex, unit.VirtualChannelIndex];
            double[] recent = state == null ? new double[0] : state.RecentFiltered(preSamples + postSamples);
            System.Text.StringBuilder line = new System.Text.StringBuilder(text);
            foreach (double v in recent)
                line.Append((v * 1e6).ToString("F1")).Append('\t');
            parsers[unit.BoxIndex].CurrentState.Log2(line.ToString() + "\n", false);
        }

        /// <summary>The filters, LFP decimation and spike window of one channel.</summary>
        class Detector
        {
            public readonly double Rate;
            public readonly SpikeChannelWindow Window;
            readonly int lfpFactor;
            double hpOut, hpIn, lpOut;
            bool started;
            double lfpSum;
            int lfpCount;
            readonly List<double> lfp = new List<double>();
            const int LfpBlock = 256;

            public Detector(double rate, ChannelInfo handler)
            {
                Rate = rate;
                Window = handler == null ? new SpikeChannelWindow(8, 32) : new SpikeChannelWindow(handler.Sampling.AlignmentSampleNumber, handler.Sampling.AnalogSamples);
                lfpFactor = handler == null ? 1 : handler.LfpDownsampleFactor;
            }

            /// <summary>First-order high pass at cutoff Hz (0: none).</summary>
            public double HighPass(double x, double cutoff)
            {
                if (!started)
                {
                    started = true;
                    hpIn = x;
                    lpOut = x;
                }
                if (cutoff <= 0)
                    return x;
                double rc = 1.0 / (2 * Math.PI * cutoff);
                double a = rc / (rc + 1.0 / Rate);
                hpOut = a * (hpOut + x - hpIn);
                hpIn = x;
                return hpOut;
            }

            /// <summary>First-order low pass at cutoff Hz (0: none).</summary>
            public double LowPass(double x, double cutoff)
            {
                if (cutoff <= 0)
                    return x;
                double dt = 1.0 / Rate;
                double a = dt / (dt + 1.0 / (2 * Math.PI * cutoff));
                lpOut += a * (x - lpOut);
                return lpOut;
            }

            /// <summary>Averages the LFP down to its rate; true when a block is ready to write.</summary>
            public bool AddLfp(double value)
            {
                lfpSum += value;
                if (++lfpCount < lfpFactor)
                    return false;
                lfp.Add(lfpSum / lfpCount);
                lfpSum = 0;
                lfpCount = 0;
                return lfp.Count >= LfpBlock;
            }

            public double[] TakeLfp()
            {
                double[] block = lfp.ToArray();
                lfp.Clear();
                return block;
            }
        }
    }

    /// <summary>
    /// The spike window of a channel: the last samples before a threshold crossing, then the
    /// crossing sample and the samples after it until the window is full. A new crossing counts
    /// only once the window has been recorded and the signal has gone back over the threshold.
    /// </summary>
    internal class SpikeChannelWindow
    {
        public readonly int PreSamples, TotalSamples;
        readonly double[] history;
        int historyPosition;
        double[] capture;
        int captured;
        bool armed = true;
        public long ThresholdSample;

        public SpikeChannelWindow(int preSamples, int totalSamples)
        {
            PreSamples = Math.Max(1, preSamples);
            TotalSamples = Math.Max(PreSamples + 1, totalSamples);
            history = new double[PreSamples];
        }

        public bool Capturing { get { return capture != null; } }

        /// <summary>True at a crossing of the threshold (below a negative one, above a positive one).</summary>
        public bool Crosses(double value, double threshold)
        {
            bool beyond = threshold < 0 ? value < threshold : value > threshold;
            if (!beyond)
            {
                armed = true;
                Remember(value);
                return false;
            }
            if (!armed)
            {
                Remember(value);
                return false;
            }
            armed = false;
            return true;
        }

        public void Begin(long sample)
        {
            ThresholdSample = sample;
            capture = new double[TotalSamples];
            for (int i = 0; i < PreSamples; i++)
                capture[i] = history[(historyPosition + i) % PreSamples];
            captured = PreSamples;
        }

        /// <summary>Adds a sample to a window being recorded; true when the window is full.</summary>
        public bool Capture(double value)
        {
            if (capture == null)
                return false;
            capture[captured++] = value;
            Remember(value);
            return captured >= TotalSamples;
        }

        public double[] Waveform()
        {
            double[] waveform = capture;
            capture = null;
            return waveform;
        }

        void Remember(double value)
        {
            history[historyPosition] = value;
            historyPosition = (historyPosition + 1) % PreSamples;
        }
    }

    /// <summary>
    /// What the displays read of one channel: the spike count, the last spike, the spike history
    /// (for intervals and stimulation), the spikes not yet drawn and the recent signal.
    /// </summary>
    internal partial class ChannelState
    {
        public long SpikeCount;
        public long LastSpikeSample = -1;
        public readonly SpikeIntervalRecorder History = new SpikeIntervalRecorder();
        public readonly SpikeQueue SpikeList = new SpikeQueue();
        public double LastPulseSample = -1, PulseSpikeSample = -1, TrialEndSample = -1;
        public double LastValue, LastFilteredValue;

        const int RecentLength = 4096;
        readonly double[] recentFiltered = new double[RecentLength];
        long samplesAdded;

        /// <summary>The channel's sample rate, which the trace displays read from Samples.</summary>
        public void SetSampleRate(double rate)
        {
            Samples.SampleRate = rate;
        }

        public partial class SpikeInformation
        {
            public readonly long Timestamp;
            public readonly double[] Waveform;

            public SpikeInformation(long timestamp, double[] waveform)
            {
                Timestamp = timestamp;
                Waveform = waveform;
            }
        }

        /// <summary>One sample of the channel: raw and spike-band filtered, in volts.</summary>
        public void AddSample(double value, double filtered, long sample)
        {
            LastValue = value;
            LastFilteredValue = filtered;
            recentFiltered[samplesAdded++ % RecentLength] = filtered;
            OnSampleAdded(value, filtered, sample);
        }

        partial void OnSampleAdded(double value, double filtered, long sample);

        /// <summary>A spike found on the channel; sampleRateKHz times its interval from the last one.</summary>
        public void AddSpike(SpikeInformation spike, double sampleRateKHz)
        {
            SpikeCount++;
            LastSpikeSample = spike.Timestamp;
            SpikeList.Enqueue(spike);
            History.RecordSpike(spike.Timestamp, (short)spike.Unit, sampleRateKHz);
            OnSpikeAdded(spike);
        }

        partial void OnSpikeAdded(SpikeInformation spike);

        /// <summary>The channel's last count samples of the filtered signal, oldest first.</summary>
        public double[] RecentFiltered(int count)
        {
            count = (int)Math.Min(Math.Min(count, RecentLength), samplesAdded);
            double[] recent = new double[Math.Max(0, count)];
            for (int i = 0; i < recent.Length; i++)
                recent[i] = recentFiltered[(samplesAdded - count + i) % RecentLength];
            return recent;
        }
    }
}
