using System;
using System.Collections.Generic;
using ClassLibraryShared;
using MiteVex.DataStructures;

namespace App
{
	/// <summary>
	/// What the live displays read from a channel: the LFP sweep samples, the last spike waveforms
	/// and their units, the spike features for the cluster plot and the auto threshold.
	/// </summary>
	internal partial class ChannelState
	{
		/// <summary>One sample of the LFP sweep.</summary>
		public struct Sample
		{
			public double Value;
			public bool HasSpiked;
		}

		/// <summary>The spikes tab overlays this many of the latest waveforms.</summary>
		const int ShownWaveforms = 20;

		/// <summary>LFP samples not yet drawn (the sweep dequeues them).</summary>
		public RingBuffer<Sample> Samples = new RingBuffer<Sample>(1 << 16) { ContinuousWrite = true };
		/// <summary>The latest waveforms, volts, newest first; NumSamples of them are valid.</summary>
		public double[][] SampleVoltage = new double[ShownWaveforms][];
		/// <summary>The unit of each waveform in SampleVoltage (0 = unsorted).</summary>
		public short[] RawEphysValues = new short[ShownWaveforms];
		public int NumSamples;
		/// <summary>The latest spike fell in a sort polygon.</summary>
		public bool AcceptedSpike;
		/// <summary>Set by each new sample or spike, cleared by the spike panel's paint.</summary>
		public bool NewData;
		/// <summary>Draw a box around the channel's spike panel.</summary>
		public bool ShowBox;
		/// <summary>MainForm erases the channel's statistics and spikes at its next refresh.</summary>
		public bool EraseRequested;
		/// <summary>The auto threshold (the MainForm calls it Statistics).</summary>
		public readonly ChannelStatistics Threshold;
		public ChannelStatistics Statistics { get { return Threshold; } }
		/// <summary>New samples or spikes wait to be drawn.</summary>
		public bool IsLive { get { return NewData; } }
		bool spikePending;

		public ChannelState()
		{
			Threshold = new ChannelStatistics(this);
		}

		/// <summary>The ISI and raster panels' names for History.</summary>
		public SpikeIntervalRecorder spikeBuffer { get { return History; } }
		public SpikeIntervalRecorder myTrace { get { return History; } }

		/// <summary>Samples of the spike-band trace the spikes panel shows.</summary>
		public const int TraceLength = 4096;

		/// <summary>The last TraceLength samples of the spike band, oldest first (zeros before the first).</summary>
		public double[] NumPoints
		{
			get
			{
				double[] recent = RecentFiltered(TraceLength);
				double[] points = new double[TraceLength];
				Array.Copy(recent, 0, points, TraceLength - recent.Length, recent.Length);
				return points;
			}
		}

		readonly double[] wideband = new double[TraceLength];
		long widebandAdded;

		/// <summary>The last TraceLength unfiltered samples, oldest first (zeros before the first).</summary>
		public double[] Wideband()
		{
			double[] points = new double[TraceLength];
			lock (wideband)
			{
				long first = widebandAdded - TraceLength;
				for (int i = 0; i < TraceLength; i++)
					if (first + i >= 0)
						points[i] = wideband[(first + i) % TraceLength];
			}
			return points;
		}

		partial void OnSampleAdded(double value, double filtered, long sample)
		{
			lock (wideband)
				wideband[widebandAdded++ % TraceLength] = value;
			// The LFP is what the spike band's high pass leaves.
			Samples.Enqueue(new Sample { Value = value - filtered, HasSpiked = spikePending });
			spikePending = false;
			NewData = true;
		}

		partial void OnSpikeAdded(SpikeInformation spike)
		{
			lock (SampleVoltage)
			{
				Array.Copy(SampleVoltage, 0, SampleVoltage, 1, ShownWaveforms - 1);
				Array.Copy(RawEphysValues, 0, RawEphysValues, 1, ShownWaveforms - 1);
				SampleVoltage[0] = spike.Waveform;
				RawEphysValues[0] = (short)spike.Unit;
				NumSamples = Math.Min(NumSamples + 1, ShownWaveforms);
			}
			AcceptedSpike = spike.Unit > 0;
			spikePending = true;
			NewData = true;
		}

		public partial class SpikeInformation
		{
			/// <summary>Cluster-plot features: the waveform's peak and valley, volts.</summary>
			public double spikeX, spikeY;
			/// <summary>The sort unit: 1 + the index of the first sort polygon holding the features, 0 for none.</summary>
			public int Unit;

			/// <summary>Compute the features and sort the spike by the channel's polygons.</summary>
			public void Classify(SortInformationGeneric sort)
			{
				spikeX = spikeY = 0;
				if (Waveform != null && Waveform.Length > 0)
				{
					spikeX = double.MinValue;
					spikeY = double.MaxValue;
					foreach (double v in Waveform)
					{
						spikeX = Math.Max(spikeX, v);
						spikeY = Math.Min(spikeY, v);
					}
				}
				Unit = 0;
				if (sort == null)
					return;
				for (int i = 0; i < sort.SortPolygonList.Count; i++)
				{
					if (sort.SortPolygonList[i].IsInsidePolygon(spikeX, spikeY))
					{
						Unit = i + 1;
						return;
					}
				}
			}
		}

		/// <summary>
		/// The spikes the cluster plot has not drawn yet. It keeps the latest spikes, so a plot
		/// that was erased draws them all again after Open.
		/// </summary>
		public class SpikeQueue
		{
			const int Capacity = 500;
			readonly List<SpikeInformation> kept = new List<SpikeInformation>();
			int next;

			public void Enqueue(SpikeInformation spike)
			{
				lock (kept)
				{
					kept.Add(spike);
					if (kept.Count > Capacity)
					{
						kept.RemoveAt(0);
						next = Math.Max(0, next - 1);
					}
				}
			}

			/// <summary>Spikes not yet taken.</summary>
			public int Count { get { lock (kept) { return kept.Count - next; } } }

			/// <summary>The oldest spike not yet taken, null when none.</summary>
			public SpikeInformation Dequeue()
			{
				lock (kept)
				{
					return next < kept.Count ? kept[next++] : null;
				}
			}

			/// <summary>Start again from the oldest spike kept.</summary>
			public void Open()
			{
				lock (kept) { next = 0; }
			}
		}

		/// <summary>The noise of the channel's spike band, which the auto threshold is set from.</summary>
		public class ChannelStatistics
		{
			readonly ChannelState state;

			public ChannelStatistics(ChannelState state)
			{
				this.state = state;
			}

			/// <summary>
			/// A threshold <paramref name="stdDevs"/> standard deviations of the recent spike band from
			/// zero, on the side of its sign (the preference's -25 gives -2.5 deviations).
			/// </summary>
			public double ComputeThreshold(double stdDevs)
			{
				double[] recent = state.RecentFiltered(TraceLength);
				if (recent.Length == 0)
					return 0;
				double mean = 0, squares = 0;
				foreach (double v in recent)
					mean += v;
				mean /= recent.Length;
				foreach (double v in recent)
					squares += (v - mean) * (v - mean);
				return stdDevs * Math.Sqrt(squares / recent.Length);
			}

			/// <summary>Set the channel's threshold at the preferred number of standard deviations.</summary>
			public void AutoThreshold()
			{
				VirtualUnitInfo unit = FindUnit();
				if (unit == null || state.RecentFiltered(1).Length == 0)
					return;
				double stdDevs = ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.AutoThresholdStandardDeviationsTimeTen) / 10.0;
				unit.ThresholdVoltage = ComputeThreshold(stdDevs);
				ChannelHub.UpdateChannel(unit.BoxIndex, unit.VirtualChannelIndex);
			}

			VirtualUnitInfo FindUnit()
			{
				HardwareManager session = ChannelHub.AppSession;
				if (session == null || session.EphysData == null)
					return null;
				ChannelState[][] states = session.EphysData.channelStates;
				for (int box = 0; box < states.Length; box++)
					for (int channel = 0; states[box] != null && channel < states[box].Length; channel++)
						if (states[box][channel] == state)
							return session.Config.FindVirtualUnit(box, channel);
				return null;
			}
		}
	}
}
