using System;
using MiteVex;

namespace App
{
	/// <summary>What the live displays read of a device: its spike window, the trace lengths and the time spans of the plots.</summary>
	internal partial class ChannelInfo
	{
		/// <summary>The spike window and the trace the spikes tab draws, in samples.</summary>
		public class SamplingInfo
		{
			readonly ChannelInfo owner;

			public SamplingInfo(ChannelInfo owner)
			{
				this.owner = owner;
			}

			/// <summary>Samples before the threshold crossing in a spike waveform.</summary>
			public int AlignmentSampleNumber
			{
				get { return owner.Buffers == null ? 8 : owner.Buffers.PreSpikeWindowSamples; }
			}

			/// <summary>Samples in a spike waveform (as the spike recorder cuts them).</summary>
			public int AnalogSamples
			{
				get { return owner.Buffers == null ? 32 : Math.Max(owner.Buffers.SpikeWindowSamples, AlignmentSampleNumber + 2); }
			}

			/// <summary>Samples of the spike-band trace shown when the spikes aren't overlaid.</summary>
			public int TraceSamples { get { return App.ChannelState.TraceLength; } }
		}

		/// <summary>The stimulus-aligned span of a raster row, in sample ticks: the spikes from 3000
		/// before to 6000 after the stimulus fill the row, time zero at a quarter of the width.</summary>
		public class RasterSpan
		{
			public double time1 = 12000;
		}

		public SamplingInfo Sampling { get { return new SamplingInfo(this); } }
		public readonly RasterSpan Trace = new RasterSpan();

		/// <summary>The raster row's span in seconds.</summary>
		public double XMax()
		{
			return SampleRate > 0 ? Trace.time1 / SampleRate : 0;
		}

		public double AmpSamplingRate { get { return SampleRate; } }
		public double AnalogSamplingFrequency { get { return SampleRate; } }

		/// <summary>Seconds the LFP sweep spans at time zoom 1.</summary>
		public double DisplayTimeBase { get { return 1.0; } }
		public double TimeWindow { get { return DisplayTimeBase; } }

		public double GetEphysUsecPreview() { return SampleRate > 0 ? Sampling.AnalogSamples / SampleRate : 0; }
		public double GetEphysPreTriggerUsec() { return SampleRate > 0 ? Sampling.AlignmentSampleNumber / SampleRate : 0; }
		public double GetEphysClipWindowUsec() { return SampleRate > 0 ? Sampling.TraceSamples / SampleRate : 0; }

		public int StationDataIndex { get { return StartingBoxIndex; } }

		/// <summary>The paint-time diagnostics are logged against the device.</summary>
		public DaqDeviceId _ChannelData { get { return DeviceId; } }
		public DaqDeviceId dacdata { get { return DeviceId; } }
		public DaqDeviceId _DP_portid { get { return DeviceId; } }
		public DaqDeviceId SortBeginTimestamp { get { return DeviceId; } }

		public class Headstage
		{
			public int TotalNeuralChannels;
		}

		/// <summary>The box's channels, as many as it has channel settings.</summary>
		public Headstage HeadstageType
		{
			get
			{
				ChannelMap map = ChannelRegistry;
				return new Headstage { TotalNeuralChannels = map == null ? 0 : map.GetChannelCount(StartingBoxIndex) };
			}
		}
	}
}
