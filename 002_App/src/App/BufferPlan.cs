/*
 * Sizes the sample buffers for one DAQ box. The constructor looks up the box's device, flags high
 * resolution for a USB-series extended board that is not a parallel device, picks a per-channel
 * rate and passes it to Configure. Configure derives the chunk size, the display buffer size and
 * the spike window sizes from the interleaved rate. SetMode only stores a pending mode, and
 * UpdateBufferLength applies it once to BufferLength and then drops back to Idle, so SetMode has
 * to come first.
 */
using System;
using System.Linq;
using NationalInstruments.DAQmx;
using NationalInstruments;

namespace App
{
    class BufferPlan
    {
        private ParallelPortLatencyTester.DeviceInfo2 device;

        public double SampleRate;
        public int ChunkSize;
        public int BufferLength;
        public int PaddingSamples;
        public int ReserveSamples;
        public int ChannelCount;
        public double WindowMs;
        public int BufferSamples;
        public int SpikeWindowSamples; // spike duration in samples
        public int PreSpikeWindowSamples; // pre-spike duration in samples
        public bool HighResolution;

        private BufferPlan.BufferMode mode;
        public enum BufferMode
        {
            Idle = 0, ChunkOnly = 1, FiveChunks = 2, FullBuffer = 3
        }

        public BufferPlan(int boxIndex, int channelsPerScan)
        {
            this.HighResolution = false;
            MiteVex.DataStructures.DaqMap.DaqBoxDescriptor daqBoxDescriptor = ChannelHub.AppSession.DaqMap.DaqBoxDescriptorArray[boxIndex];
            this.device = ChannelHub.AppSession.DeviceGroups[daqBoxDescriptor.DeviceIndex][daqBoxDescriptor.DeviceInstance];
            this.ChannelCount = daqBoxDescriptor.NumChannels;
            // The cast is reached only after the null and device-type checks pass. High resolution
            // makes each chunk in Configure 10 ms instead of 1 ms.
            if (this.device != null && this.device.IsExtendedDevice() && !this.device.IsParallelDevice() && ((NiBoard.NiDevice)this.device).boardSeries == NiBoard.NiDevice.BoardSeries.UsbSeries)
            {
                this.HighResolution = true;
            }
            this.Configure(this.GetChannelRate(boxIndex), channelsPerScan);
        }

        public double GetChannelRate(int boxIndex)
        {
            // Without a mapped device, use the same default rate as a device without channel info.
            if (this.device == null)
                return 10000;
            // USV mode caps the rate at 125000 without dividing by the channel count.
            if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode))
                return Math.Min(125000, device.MaxMultiChannelRate);

            double perChannelRate = 0;
            int channelCount = ChannelHub.AppSession.DaqMap.GetConfiguredChannelCount(boxIndex);
            // Zero configured channels counts as one, so the division below never divides by zero.
            if (channelCount == 0)
                channelCount = 1;
            if ((double)this.device.InputChannelCount > 0.0 && channelCount > 0)
                perChannelRate = this.device.MaxMultiChannelRate / (double)channelCount;
            else
                perChannelRate = 10000;
            if (this.device.IsExtendedDevice())
                return Math.Min((double)ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.TargetEphysSampleRate), perChannelRate);
            if (channelCount > 0)
                return this.device.MaxMultiChannelRate / (double)channelCount;
            return this.device.MaxMultiChannelRate;
        }

        public void Configure(double sampleRate, int channelsPerScan)
        {
            this.SampleRate = sampleRate;
            double interleavedRate = this.SampleRate * (double)channelsPerScan;
            double chunkMs = 1.0;
            if (this.HighResolution)
                chunkMs *= 10.0;
            // For example, 30000 Hz across 4 channels is an interleaved rate of 120000, so a 1 ms
            // chunk holds 120 samples.
            this.ChunkSize = (int)(interleavedRate * chunkMs / 1000.0);
            if (this.ChunkSize < 5)
                this.ChunkSize = 5;
            // This rounds the chunk up to whole scans: with 4 channels, the minimum of 5 becomes
            // 8. The next line then recomputes the real chunk duration.
            this.ChunkSize = (int)Math.Ceiling(this.ChunkSize / (double)channelsPerScan) * channelsPerScan;
            chunkMs = (double)this.ChunkSize * 1000.0 / interleavedRate;
            // Only whole chunks that fit in the display duration are counted, because the cast
            // truncates. The result can be zero when the display duration is shorter than one
            // chunk.
            this.BufferSamples = this.ChunkSize * (int)((double)StationDefaults.DisplayBufferDuration / chunkMs);
            if (interleavedRate < 5000)
                this.BufferSamples *= 2;
            if (this.BufferSamples == 0)
                this.BufferSamples = this.ChunkSize;
            this.BufferLength = this.BufferSamples;
            // The window is microseconds times the interleaved rate, and never less than 2
            // samples. For example, 1000 µs at 120000 gives 120.
            this.SpikeWindowSamples = Math.Max((int)((double)ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.SpikeWaveMicroseconds) * interleavedRate / 1000000.0), 2);
            this.PreSpikeWindowSamples = Math.Max((int)((double)ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.PreSpikeWaveMicroseconds) * interleavedRate / 1000000.0), 2);
        }

        public bool AllUnitsInBounds(int boxIndex, MiteVex.DataStructures.VirtualUnitInfo[][] units)
        {
            bool anyOutOfBounds = false;
            // Only the first ChannelCount entries of units[boxIndex] are checked, and the loop
            // does not stop at the first failure.
            for (int index = 0; index < this.ChannelCount; ++index)
            {
                MiteVex.DataStructures.VirtualUnitInfo virtualUnitInfo = units[boxIndex][index];
                if (!virtualUnitInfo.CheckCursorBounds(this.PreSpikeWindowSamples, this.SpikeWindowSamples))
                    anyOutOfBounds = true;
            }
            return !anyOutOfBounds;
        }

        public void SetMode(BufferPlan.BufferMode newMode)
        {
            this.mode = newMode;
        }

        public void UpdateBufferLength()
        {
            switch (this.mode)
            {
                case BufferPlan.BufferMode.ChunkOnly:
                    this.BufferLength = this.ChunkSize;
                    break;
                case BufferPlan.BufferMode.FiveChunks:
                    this.BufferLength = this.ChunkSize * 5;
                    break;
                case BufferPlan.BufferMode.FullBuffer:
                    this.BufferLength = this.BufferSamples;
                    break;
            }
            // After the reset, calling again without SetMode leaves BufferLength unchanged, since
            // Idle matches no case.
            this.mode = BufferPlan.BufferMode.Idle;
        }
    }
}
