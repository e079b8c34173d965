using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace App
{
    /// <summary>
    /// The simulated source, always listed first (device group 0), so the program runs without
    /// hardware. On its own clock it delivers 16-bit samples like a headstage: a little noise, a
    /// slow field potential and each channel's spikes.
    /// </summary>
    internal class DemoDeviceHandler : ChannelInfo
    {
        /// <summary>The simulated device: 32 channels at up to 10 kHz each.</summary>
        public class DemoDevice : ParallelPortLatencyTester.DeviceInfo2
        {
            public DemoDevice() : base("Simulated device", "Demo device generating test waveforms (no hardware needed)", "0", "", true)
            {
                InputChannelCount = 32;
                OutputChannelCount = 0;
                BufferSize = 0;
                // 32 channels × 10 kHz = 320,000 samples a second in all.
                MaxMultiChannelRate = 10000d * InputChannelCount;
                VoltageLimits = new double[] { -6.25, 6.25 };
                AllowMultiple = true;
                isUseSoftwareReferencing = true;
            }

            public override double VoltageScale { get { return 1000d; } }

            public override bool IsSimulatingData() { return true; }
        }

        /// <summary>Adds the demo group; it must be the first group of the list.</summary>
        public static void AddDevices(ref List<List<ParallelPortLatencyTester.DeviceInfo2>> groups)
        {
            // Each call adds a new group. The caller must call this before any other group is
            // added.
            groups.Add(new List<ParallelPortLatencyTester.DeviceInfo2>());
            groups.Last().Add(new DemoDevice());
        }

        const double NoiseMicrovolts = 4, FieldMicrovolts = 30;
        const int BlockMilliseconds = 10;

        Thread clockThread;
        readonly Random random;
        double[] block = new double[0];
        int blockScans;
        long blockStart;
        long samplesProduced;
        double[] nextSpike = new double[0];
        double[] spikeAmplitude = new double[0];
        int[] spikePhase = new int[0];

        public DemoDeviceHandler(SpikeRecorder recorder, ParallelPortLatencyTester.DeviceInfo2 deviceInfo, int deviceIndex, int deviceInstance, int boxIndex, bool bankMode)
            : base(deviceInfo, recorder, deviceIndex, deviceInstance, boxIndex, false, bankMode)
        {
            // Distinct, repeatable seeds per device: index 0, instance 0 gives 1; index 1,
            // instance 0 gives 1001.
            random = new Random(deviceIndex * 1000 + deviceInstance + 1);
            isSimulated = true;
            bufferPlan = new BufferPlan(boxIndex, OversampleRate);
        }

        public override bool StartAcquisition(bool isRestart = false, bool quiet = false)
        {
            lock (acquisitionLock)
            {
                if (isAcquiring || DevInfo == null)
                    return false;
                // At least 1 channel, and never more than the device's 32 or the plan's count.
                int channels = Math.Max(1, Math.Min(DevInfo.InputChannelCount, bufferPlan.ChannelCount));
                DevInfo.ChannelIndices = Enumerable.Range(0, channels).ToArray();
                DataBuffer.ConfigureDevice(DeviceId);
                Reset();
                samplesProduced = 0;
                nextSpike = new double[channels];
                spikeAmplitude = new double[channels];
                spikePhase = new int[channels];
                for (int c = 0; c < channels; c++)
                {
                    // Amplitudes cycle 80, 95, 110, 125, 140 µV across channels.
                    spikeAmplitude[c] = 80 + 15 * (c % 5);
                    nextSpike[c] = NextInterval(c);
                    // -1 means no spike is in progress. Only then does the countdown in nextSpike
                    // run.
                    spikePhase[c] = -1;
                }
                OnAcquisitionStarted(isRestart, "Started simulated device for station " + ProgramPreferences.FirstBoxId.AddOffset(StartingBoxIndex) + " with " + channels + " channels at " + SampleRate + " Hz");
                // A background thread does not keep the process alive after the windows close.
                clockThread = new Thread(RunClock) { IsBackground = true, Name = "Demo device clock" };
                clockThread.Start();
                return true;
            }
        }

        /// <summary>Samples until the channel's next spike: 2 to 6 spikes a second, by channel.</summary>
        double NextInterval(int channel)
        {
            double rate = 2 + channel % 5;
            // Exponential intervals give Poisson spike times. 1 - NextDouble lies in (0, 1], so
            // Log never sees 0. At 10 kHz, rate 3 averages 3333 samples.
            return -Math.Log(1 - random.NextDouble()) / rate * Math.Max(1, bufferPlan.SampleRate);
        }

        /// <summary>Every 10 ms, the samples the clock has produced since the last block go out.</summary>
        void RunClock()
        {
            Stopwatch clock = Stopwatch.StartNew();
            try
            {
                while (isAcquiring && !stopRequested)
                {
                    Thread.Sleep(BlockMilliseconds);
                    // Counted from elapsed time rather than from sleeps, so sleep overshoot does
                    // not make the stream fall behind.
                    long due = (long)(clock.Elapsed.TotalSeconds * bufferPlan.SampleRate);
                    // At most one second of scans per tick, so a long stall is caught up over
                    // several ticks.
                    int scans = (int)Math.Min(due - samplesProduced, (long)bufferPlan.SampleRate);
                    if (scans <= 0)
                        continue;
                    // Generating and processing run under the same lock as StartAcquisition, so
                    // the block is not swapped mid-read.
                    lock (acquisitionLock)
                    {
                        Generate(scans);
                        ProcessBuffer(0, 0, 0.0);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log("Simulated device stopped: " + e.Message);
                StopAcquisition();
            }
        }

        /// <summary>Fills the next block: noise, field potential and spikes.</summary>
        void Generate(int scans)
        {
            int channels = DevInfo.ChannelIndices.Length;
            // The buffer only grows and is reused for every block.
            if (block.Length < scans * channels)
                block = new double[scans * channels];
            // 65536 counts over the full range in µV. For a range of 12.5 mV, that is 65536 /
            // 12500 ≈ 5.24 counts per µV.
            double countsPerMicrovolt = 65536.0 / (DevInfo.VoltageRangeMv * 1000.0);
            double rate = bufferPlan.SampleRate;
            // One millisecond of samples, but never fewer than 4: 10 at 10 kHz, 4 at 2 kHz.
            int spikeLength = Math.Max(4, (int)(rate * 0.001));
            for (int s = 0; s < scans; s++)
            {
                double t = (samplesProduced + s) / rate;
                for (int c = 0; c < channels; c++)
                {
                    double uv = NoiseMicrovolts * (2 * random.NextDouble() - 1)
                        + FieldMicrovolts * Math.Sin(2 * Math.PI * 8 * t + c * 0.3);
                    if (spikePhase[c] < 0 && --nextSpike[c] <= 0)
                        spikePhase[c] = 0;
                    if (spikePhase[c] >= 0)
                    {
                        // A biphasic spike of 1 ms: a sharp trough, then a smaller, slower peak.
                        double x = (double)spikePhase[c] / spikeLength;
                        // The trough fills the first 30 % of the spike. The peak, at 35 % of the
                        // amplitude, fills the remaining 70 %.
                        uv += x < 0.3 ? -spikeAmplitude[c] * Math.Sin(Math.PI * x / 0.3) : 0.35 * spikeAmplitude[c] * Math.Sin(Math.PI * (x - 0.3) / 0.7);
                        if (++spikePhase[c] >= spikeLength)
                        {
                            spikePhase[c] = -1;
                            nextSpike[c] = NextInterval(c);
                        }
                    }
                    // Scan-major interleaving: scan s, channel c sits at s × channels + c.
                    block[s * channels + c] = Math.Round(uv * countsPerMicrovolt);
                }
            }
            // PollStatus and GetTimestamp report this block: its first sample index and its scan
            // count.
            blockStart = samplesProduced;
            blockScans = scans;
            samplesProduced += scans;
        }

        public override int PollStatus(out bool syncLost, int deviceSubunit)
        {
            syncLost = false;
            int scans = blockScans;
            // Each block is reported once. A second poll before the next Generate returns 0.
            blockScans = 0;
            return scans;
        }

        public override long GetTimestamp(int deviceSubunit) { return blockStart; }

        public override long GetSampleCount(int deviceSubunit) { return samplesProduced; }

        public override bool ReadSamples(int numScans, int[] channelMap, long timestamp)
        {
            // The scale turns counts back into volts: the range over amplifier gain, per one of
            // 65536 counts.
            return DataBuffer.ProcessBoxData(block, 0, numScans, DeviceId, channelMap, timestamp, true, DevInfo.VoltageRangeMv / AmplifierGain / 65536.0, true);
        }
    }
}
