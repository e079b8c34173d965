/*
 * Turns raw JAGA device datagrams into fixed-size, interleaved sample buffers for a consumer.
 * ProcessPacket parses each datagram into a shared Packet, updates the device-discard and backlog
 * counters, and checks the channel count, samples per packet and rate. It then either unpacks the
 * datagram directly or, once a CRC datagram has been seen and reconstruction is enabled, routes it
 * through DatagramBacklog, which holds datagrams until parity can rebuild a single lost one and
 * then releases them in order. UnpackPacket decodes samples into a ring of 400 metabuffers,
 * filling timestamp gaps with the previous packet's channel averages and recording gap events, and
 * ReadBuffer drains the ring in the same order.
 */
namespace App
{
	using System;
	internal class JagaDataBuffer
	{
		/// <summary>
		/// Ring length; the arrays and wrap checks below use the literal 400 for the same count.
		/// </summary>
		private const int MetabufferCount = 400;
		private readonly int numChannels;
		public readonly int SamplesPerPacket;
		private readonly int metabufferLength;
		/// <summary>
		/// Set when the first CRC datagram with a positive period creates the backlog; Reset does
		/// not clear it.
		/// </summary>
		private bool crcDetected;
		private int writeBufferIndex;
		private int writePosition;
		/// <summary>
		/// Count of completed metabuffers not yet read; AdvanceMetabuffer raises it and ReadBuffer
		/// lowers it.
		/// </summary>
		private int buffersReady;
		private int readBufferIndex;
		private double[][] metabuffers;
		private App.JagaDataBuffer.BufferSlot[] slots;
		/// <summary>
		/// These totals count samples, not packets: gaps add frame counts, reconstruction adds the
		/// count times SamplesPerPacket, and the logs divide by SamplesPerPacket.
		/// </summary>
		public long TotalPacketsExpected;
		public long TotalPacketsLost;
		public long TotalPacketsMissing;
		public long TotalPacketsReconstructed;
		/// <summary>
		/// Last device discard counter seen, which wraps at 256 as handled in ProcessPacket; -1
		/// until the first packet carrying discard info.
		/// </summary>
		private long lastDiscardedCount;
		/// <summary>
		/// Per-channel mean of the most recently unpacked packet, used by FillGap as the value for
		/// missing frames.
		/// </summary>
		private double[] channelAverages;
		private long consecutivePackets;
		private long consecutivePacketsSinceGap;
		/// <summary>
		/// Sequence number just past the samples of the last non-CRC packet.
		/// </summary>
		private long nextTimestamp;
		private App.JagaDataBuffer.DatagramBacklog datagramBacklog;
		private App.Packet packet;
		private int echelonIndex;
		private int sampleRate;
		private long totalPacketsDiscarded;
		private int backloggedSamples;
		/// <summary>
		/// Zero channels yields 0, which BacklogFraction treats as no backlog.
		/// </summary>
		public int FramesPerBuffer
		{
			get
			{
				if (this.numChannels == 0)
				{
					return 0;
				}
				return this.metabufferLength / this.numChannels;
			}
		}
		public long totalPacketsDiscardedByDevice
		{
			get
			{
				return this.totalPacketsDiscarded;
			}
			private set
			{
				this.totalPacketsDiscarded = value;
			}
		}
		public int BacklogDepth
		{
			get
			{
				if (this.datagramBacklog == null)
				{
					return 0;
				}
				return this.datagramBacklog.Depth;
			}
		}
		public double BacklogFraction
		{
			get
			{
				if (this.datagramBacklog == null || this.FramesPerBuffer == 0)
				{
					return 0.0;
				}
				// Backlog depth in samples relative to one buffer; for example, depth 4 with 10
				// samples per packet and 200 frames per buffer gives 0.2.
				return (double)this.datagramBacklog.Depth * (double)this.SamplesPerPacket / (double)this.FramesPerBuffer;
			}
		}
		public int numBackloggedSamplesOnHeadstage
		{
			get
			{
				return this.backloggedSamples;
			}
			private set
			{
				this.backloggedSamples = value;
			}
		}
		public double BacklogMilliseconds
		{
			get
			{
				if (this.sampleRate == 0)
				{
					return 0.0;
				}
				// sampleRate holds the Divisor recorded from the first data packet, so for example
				// 250 backlogged samples at 500 gives 500 ms.
				return 1000.0 * (double)this.numBackloggedSamplesOnHeadstage / (double)this.sampleRate;
			}
		}
		private int currentBackloggedSamples;
		public int currentNumBackloggedSamplesOnHeadstage
		{
			get
			{
				return this.currentBackloggedSamples;
			}
			private set
			{
				this.currentBackloggedSamples = value;
			}
		}
		public long NextExpectedTimestamp
		{
			get
			{
				// For packets of Type 1 or higher, the expected timestamp is pushed forward by the
				// headstage backlog.
				if (this.packet.Type >= 1)
				{
					return this.nextTimestamp + (long)this.numBackloggedSamplesOnHeadstage;
				}
				return this.nextTimestamp;
			}
		}
		public int PacketSampleCount
		{
			get
			{
				return this.SamplesPerPacket;
			}
		}
		public JagaDataBuffer(int framesPerBuffer, int channelCount, int samplesPerPacket, int echelonIndex)
		{
			this.lastProcessedTimestamp = -1L;
			this.lastRawTimestamp = -1L;
			this.numChannels = channelCount;
			this.SamplesPerPacket = samplesPerPacket;
			this.echelonIndex = echelonIndex;
			// Buffers hold interleaved frames, so the length is frames times channels; for
			// example, 100 frames of 8 channels is 800 doubles.
			this.metabufferLength = framesPerBuffer * channelCount;
			this.metabuffers = new double[400][];
			this.slots = new App.JagaDataBuffer.BufferSlot[400];
			for (int i = 0; i < 400; i++)
			{
				this.metabuffers[i] = new double[this.metabufferLength];
				this.slots[i] = new App.JagaDataBuffer.BufferSlot();
			}
			this.packet = new App.Packet();
			// Reset sets the counters and allocates channelAverages, so it must run after
			// numChannels is assigned.
			this.Reset();
		}
		private long lastProcessedTimestamp;
		private long lastRawTimestamp;
		/// <summary>
		/// Clears the counters and timestamp history but leaves the ring indices, buffersReady and
		/// filled metabuffers as they are, so buffers already completed can still be read; the
		/// backlog object is kept and only emptied.
		/// </summary>
		public void Reset()
		{
			this.sampleRate = 0;
			this.lastRawTimestamp = -1L;
			this.lastProcessedTimestamp = -1L;
			this.lastDiscardedCount = -1L;
			this.TotalPacketsExpected = 0L;
			this.TotalPacketsLost = 0L;
			this.totalPacketsDiscardedByDevice = 0L;
			this.TotalPacketsMissing = 0L;
			this.nextTimestamp = 0L;
			this.consecutivePackets = 0L;
			this.consecutivePacketsSinceGap = 0L;
			this.numBackloggedSamplesOnHeadstage = 0;
			this.currentNumBackloggedSamplesOnHeadstage = 0;
			this.channelAverages = new double[this.numChannels];
			if (this.datagramBacklog != null)
			{
				this.datagramBacklog.Reset();
			}
		}
		/// <summary>
		/// Delegates to the static ChannelInfo.ResetClock; no state of this buffer changes.
		/// </summary>
		public void ResetClock()
		{
			App.ChannelInfo.ResetClock();
		}
		/// <summary>
		/// Returns the number of metabuffers completed by this call, or -1 when a data packet's raw
		/// timestamp restarts near zero. The shared packet is re-parsed for every released
		/// datagram, so afterwards its fields describe the last one unpacked.
		/// </summary>
		public int ProcessPacket(byte[] data, int deviceIndex, App.ChannelInfo channelInfo, int timeScale)
		{
			this.packet.Parse(data);
			if (this.packet.HasDiscardedInfo)
			{
				if (this.lastDiscardedCount >= 0L)
				{
					// The device counter wraps at 256: a last value of 250 and a new value of 3
					// give -247, corrected to 9.
					long discarded = this.packet.DiscardedPackets - this.lastDiscardedCount;
					if (discarded < 0L)
					{
						discarded += 256L;
					}
					if (discarded > 0L)
					{
						this.totalPacketsDiscardedByDevice += discarded;
					}
				}
				this.lastDiscardedCount = this.packet.DiscardedPackets;
			}
			// Queued info sets both backlog figures; a data packet without it sets the current
			// backlog to 1 and keeps the last reported total.
			if (this.packet.HasQueuedInfo)
			{
				this.currentNumBackloggedSamplesOnHeadstage = this.packet.QueuedPackets;
				this.numBackloggedSamplesOnHeadstage = this.packet.QueuedPackets;
			}
			else if (!this.packet.HasCrc)
			{
				this.currentNumBackloggedSamplesOnHeadstage = 1;
			}
			if (this.packet.HasCrc)
			{
				// The backlog is created once, sized by the CRC period of the first CRC packet
				// that reports one.
				if (this.datagramBacklog == null && this.packet.CrcPeriod > 0)
				{
					this.crcDetected = true;
					this.datagramBacklog = new App.JagaDataBuffer.DatagramBacklog(this.packet.CrcPeriod);
				}
			}
			else
			{
				if (this.packet.Tag != this.numChannels)
				{
					throw new System.Exception("Encountered device with wrong number of channels: " + this.packet.Tag.ToString() + " instead of " + this.numChannels.ToString() + ". Did you switch devices? Please restart any ongoing sessions.");
				}
				if (this.packet.SampleCount != this.SamplesPerPacket)
				{
					throw new System.Exception("Encountered device with wrong number of samples: " + this.packet.SampleCount.ToString() + " instead of " + this.SamplesPerPacket.ToString() + ". Did you switch devices? Please restart any ongoing sessions.");
				}
				if (this.sampleRate == 0)
				{
					// The first data packet fixes the expected rate; any later change throws
					// below.
					this.sampleRate = this.packet.Divisor;
				}
				this.nextTimestamp = this.packet.SequenceNumber + (long)this.packet.SampleCount;
				if (this.packet.Divisor != this.sampleRate)
				{
					throw new System.Exception("Sample rate has changed from " + this.sampleRate.ToString() + " to " + this.packet.Divisor.ToString() + ". Did you switch devices? Please restart any ongoing sessions.");
				}
				if (this.lastRawTimestamp >= 0L)
				{
					// Sequence numbers wrap: when the previous one lies in the top tenth of the
					// range and the new one in the bottom tenth, the previous one is shifted down
					// by 65536 times the divisor so that the difference stays small.
					if (this.lastRawTimestamp >= this.packet.MaxSequenceNumber * 9L / 10L && this.packet.SequenceNumber < this.packet.MaxSequenceNumber / 10L)
					{
						this.lastRawTimestamp -= (long)(65536 * this.packet.Divisor);
					}
					// A small timestamp below the previous one is treated as a device restart; -1
					// is returned before lastRawTimestamp is updated, and nothing is unpacked.
					if (this.packet.SequenceNumber >= 0L && this.packet.SequenceNumber < 10000L && this.packet.SequenceNumber < this.lastRawTimestamp)
					{
						return -1;
					}
					int advance = (int)(this.packet.SequenceNumber - this.lastRawTimestamp);
					if (advance < 0)
					{
						App.Logger.Log("Warning: raw JAGA buffer has earlier timestamp than previous: " + this.packet.SequenceNumber.ToString() + " (packet " + (this.packet.SequenceNumber / (long)this.SamplesPerPacket).ToString() + ") is earlier than " + this.lastRawTimestamp.ToString() + "(packet " + (this.lastRawTimestamp / (long)this.SamplesPerPacket).ToString() + ")");
					}
				}
				this.lastRawTimestamp = this.packet.SequenceNumber;
			}
			// With reconstruction active, data is not unpacked on arrival: the backlog holds
			// datagrams until TryAddPacket releases them, and then each released one is parsed and
			// unpacked in order.
			if (this.crcDetected && App.ChannelHub.CrcReconstructionEnabled)
			{
				int reconstructed;
				if (this.datagramBacklog.TryAddPacket(this.packet, data, deviceIndex, channelInfo, this.NextExpectedTimestamp, out reconstructed, this.numBackloggedSamplesOnHeadstage, ref this.consecutivePackets, timeScale))
				{
					if (reconstructed > 0)
					{
						this.TotalPacketsReconstructed += (long)(reconstructed * this.SamplesPerPacket);
						if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.VerboseDiagnosticMode))
						{
							string text = "Packets discarded = " + this.totalPacketsDiscardedByDevice.ToString() + ", lost = " + (this.TotalPacketsLost / (long)this.SamplesPerPacket).ToString() + " (" + ((double)this.TotalPacketsLost / (double)this.TotalPacketsExpected * 100.0).ToString("0.000") + "%). Reconstructed = " + (this.TotalPacketsReconstructed / (long)this.SamplesPerPacket).ToString() + " (" + ((double)this.TotalPacketsReconstructed / (double)this.TotalPacketsExpected * 100.0).ToString("0.000") + "%) after " + this.consecutivePackets.ToString() + " consecutive packets.\r\n";
							if (this.packet.HasQueuedInfo)
							{
								text = text + "Backlog is " + this.packet.QueuedPackets.ToString() + " samples";
							}
							App.Logger.Log(text);
						}
						// A reconstruction restarts the run of consecutive packets reported in
						// later logs.
						this.consecutivePackets = 0L;
					}
					int result = 0;
					while (this.datagramBacklog.HasPendingDatagrams)
					{
						// TakeDatagram skips entries marked absent and returns null when nothing
						// is pending.
						data = this.datagramBacklog.TakeDatagram();
						if (data == null)
						{
							break;
						}
						this.packet.Parse(data);
						result += this.UnpackPacket(data, this.packet.SequenceNumber, deviceIndex, channelInfo, timeScale);
					}
					return result;
				}
				return 0;
			}
			else
			{
				return this.UnpackPacket(data, this.packet.SequenceNumber, deviceIndex, channelInfo, timeScale);
			}
		}
		/// <summary>
		/// Fraction of the current write metabuffer that is filled, from 0 up to just below 1,
		/// because a full buffer advances at once.
		/// </summary>
		public double BufferFillRatio
		{
			get
			{
				return (double)this.writePosition / (double)this.metabufferLength;
			}
		}
		/// <summary>
		/// Decodes one data packet into the write metabuffer, first padding any timestamp gap since
		/// the last processed packet, and returns how many metabuffers became complete. CRC
		/// packets, null data and datagrams too short for the header plus 2 bytes per sample per
		/// channel add nothing.
		/// </summary>
		private int UnpackPacket(byte[] data, long timestamp, int deviceIndex, App.ChannelInfo channelInfo, int timeScale)
		{
			if (data == null)
			{
				return 0;
			}
			if (this.packet.HasCrc)
			{
				return 0;
			}
			int offset = this.packet.HeaderLength;
			if (offset < 0 || (long)data.Length < (long)offset + 2L * (long)this.SamplesPerPacket * (long)this.numChannels)
			{
				return 0;
			}
			int completedBuffers = 0;
			int gap = 0;
			if (this.lastProcessedTimestamp >= 0L)
			{
				if (this.lastProcessedTimestamp >= this.packet.MaxSequenceNumber * 9L / 10L && timestamp < this.packet.MaxSequenceNumber / 10L)
				{
					this.lastProcessedTimestamp -= (long)(65536 * this.packet.Divisor);
				}
				// On a restart near zero, a partly filled buffer is closed, the slot now being
				// written is flagged ready and the counters are reset; this packet is then
				// unpacked as a fresh start.
				if (timestamp >= 0L && timestamp < 10000L && timestamp < this.lastProcessedTimestamp)
				{
					if (this.writePosition != 0)
					{
						this.AdvanceMetabuffer();
						completedBuffers++;
					}
					this.slots[this.writeBufferIndex].IsReady = true;
					this.Reset();
				}
				else
				{
					// Gap in frames between the end of the previous packet and this one; for
					// example, previous 1000, 10 samples per packet and this 1030 give 20 frames,
					// filled from 1010.
					gap = (int)(timestamp - this.lastProcessedTimestamp - (long)this.SamplesPerPacket);
					if (gap < 0)
					{
						throw new System.Exception("JAGA buffer timestamp has gone backwards (or not incremented) from " + this.lastProcessedTimestamp.ToString() + " to " + this.packet.SequenceNumber.ToString() + ". Something is seriously wrong.");
					}
					if (gap > 0)
					{
						this.TotalPacketsExpected += (long)gap;
						this.TotalPacketsLost += (long)gap;
						this.TotalPacketsMissing += (long)gap;
						// FillGap reads channelAverages before they are cleared below, so the fill
						// is the previous packet's per-channel mean.
						completedBuffers += this.FillGap(gap, this.lastProcessedTimestamp + (long)this.SamplesPerPacket);
						if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.VerboseDiagnosticMode))
						{
							string text = "JAGA acquisition gap " + (gap / this.SamplesPerPacket).ToString() + " packets. Latest received packet " + (timestamp / (long)this.SamplesPerPacket).ToString() + ". Discarded " + this.totalPacketsDiscardedByDevice.ToString() + ". Lost " + (this.TotalPacketsLost / (long)this.SamplesPerPacket).ToString() + " (" + ((double)this.TotalPacketsLost / (double)this.TotalPacketsExpected * 100.0).ToString("0.000") + "%). Reconstructed " + (this.TotalPacketsReconstructed / (long)this.SamplesPerPacket).ToString() + " (" + ((double)this.TotalPacketsReconstructed / (double)this.TotalPacketsExpected * 100.0).ToString("0.000") + "%) after " + this.consecutivePacketsSinceGap.ToString() + " consecutive.";
							if (this.packet.HasQueuedInfo)
							{
								text = text + "Backlog " + this.packet.QueuedPackets.ToString() + " samples";
							}
							if (this.echelonIndex > 0)
							{
								text = text + "Echelon device index (0 is master, 1 is slave) " + this.echelonIndex.ToString();
							}
							App.Logger.Log(text);
						}
						// Event markers for the gap's first and last frames are converted to
						// device time with timeScale and a divisor-scaled offset, then to the
						// global clock; echelon index 0 and the other devices use different event
						// codes.
						long gapStart = (long)App.Clock.ToGlobalTimestamp(deviceIndex, channelInfo.ToDeviceTime((timestamp - (long)gap - (long)this.packet.Divisor * 0.0041) * (double)timeScale));
						long gapEnd = (long)App.Clock.ToGlobalTimestamp(deviceIndex, channelInfo.ToDeviceTime((timestamp - 1L - (long)this.packet.Divisor * 0.0041) * (double)timeScale));
						if (this.echelonIndex == 0)
						{
							App.ChannelHub.Devices[deviceIndex].CurrentState.RecordEvent(257, gapStart);
							App.ChannelHub.Devices[deviceIndex].CurrentState.RecordEvent(258, gapEnd);
						}
						else
						{
							App.ChannelHub.Devices[deviceIndex].CurrentState.RecordEvent(261, gapStart);
							App.ChannelHub.Devices[deviceIndex].CurrentState.RecordEvent(262, gapEnd);
						}
						this.consecutivePackets = 0L;
						this.consecutivePacketsSinceGap = 0L;
					}
				}
			}
			int sample = 0;
			for (int i = 0; i < this.numChannels; i++)
			{
				this.channelAverages[i] = 0.0;
			}
			this.TotalPacketsExpected += (long)this.SamplesPerPacket;
			this.consecutivePackets += 1L;
			this.consecutivePacketsSinceGap += 1L;
			int valueCount = this.SamplesPerPacket * this.numChannels;
			for (int j = 0; j < valueCount; j++)
			{
				// Samples are interleaved little-endian unsigned 16-bit values, centred by
				// subtracting 32768: bytes 0x00,0x80 give 0 and 0xFF,0xFF give 32767.
				sample = (int)data[offset] + ((int)data[offset + 1] << 8) - 32768;
				offset += 2;
				this.channelAverages[j % this.numChannels] = this.channelAverages[j % this.numChannels] + (double)sample;
				this.metabuffers[this.writeBufferIndex][this.writePosition++] = (double)sample;
				if (this.writePosition >= this.metabufferLength)
				{
					// The slot timestamp is that of the buffer's first frame: a packet at 990
					// whose frame index 9 completes a 100-frame buffer gives 990+10-100 = 900.
					this.slots[this.writeBufferIndex].Timestamp = timestamp + (long)(j / this.numChannels + 1) - (long)this.FramesPerBuffer;
					if (this.echelonIndex > 0)
					{
						App.Logger.Log("Finished metabuffer. Timestamp is " + (timestamp - (long)this.SamplesPerPacket + (long)(j / this.numChannels)).ToString());
					}
					this.AdvanceMetabuffer();
					completedBuffers++;
				}
			}
			for (int k = 0; k < this.numChannels; k++)
			{
				// The sums are divided by SamplesPerPacket because each packet holds that many
				// frames per channel.
				this.channelAverages[k] /= (double)this.SamplesPerPacket;
			}
			if (timestamp < this.lastProcessedTimestamp)
			{
				throw new System.Exception("Timestamp has gone backwards. Something is seriously wrong.");
			}
			this.lastProcessedTimestamp = timestamp;
			return completedBuffers;
		}
		/// <summary>
		/// Moves writing to the next ring slot and clears that slot's metadata, then throws if 400
		/// completed buffers are already waiting unread.
		/// </summary>
		private bool AdvanceMetabuffer()
		{
			this.writeBufferIndex++;
			this.writePosition = 0;
			if (this.writeBufferIndex >= 400)
			{
				this.writeBufferIndex = 0;
			}
			this.slots[this.writeBufferIndex].Clear();
			if (this.buffersReady >= 400)
			{
				throw new System.Exception("JAGA data has overflowed metabuffer. CPU is seriously lagging.");
			}
			this.buffersReady++;
			return true;
		}
		/// <summary>
		/// Writes frameCount frames of channelAverages at the write position, stamping and
		/// advancing each buffer that fills; startTimestamp is the timestamp of the first filled
		/// frame.
		/// </summary>
		private int FillGap(int frameCount, long startTimestamp)
		{
			int completedBuffers = 0;
			for (int i = 0; i < frameCount; i++)
			{
				for (int j = 0; j < this.numChannels; j++)
				{
					this.metabuffers[this.writeBufferIndex][this.writePosition++] = this.channelAverages[j];
				}
				if (this.writePosition >= this.metabufferLength)
				{
					this.slots[this.writeBufferIndex].Timestamp = startTimestamp + (long)i + 1L - (long)this.FramesPerBuffer;
					this.AdvanceMetabuffer();
					completedBuffers++;
				}
			}
			return completedBuffers;
		}
		/// <summary>
		/// True only when a completed buffer exists and the slot at the read index carries the
		/// IsReady flag.
		/// </summary>
		public bool HasBufferReady()
		{
			return this.buffersReady != 0 && this.slots[this.readBufferIndex].IsReady;
		}
		/// <summary>
		/// Returns the oldest completed metabuffer with its first-frame timestamp and ready flag,
		/// or null with zeros when none is waiting. The array is the ring's own storage and is
		/// overwritten once the writer wraps round to it.
		/// </summary>
		public double[] ReadBuffer(out long timestamp, out bool isReady)
		{
			if (this.buffersReady == 0)
			{
				timestamp = 0L;
				isReady = false;
				return null;
			}
			this.buffersReady--;
			timestamp = this.slots[this.readBufferIndex].Timestamp;
			isReady = this.slots[this.readBufferIndex].IsReady;
			double[] result = this.metabuffers[this.readBufferIndex];
			this.readBufferIndex++;
			if (this.readBufferIndex >= 400)
			{
				this.readBufferIndex = 0;
			}
			return result;
		}
		/// <summary>
		/// Per-metabuffer metadata, kept in parallel with metabuffers at the same index.
		/// </summary>
		private class BufferSlot
		{
			public long Timestamp;
			public bool IsReady;
			public BufferSlot()
			{
			}
			public void Clear()
			{
				this.Timestamp = 0L;
				this.IsReady = false;
			}
		}
		/// <summary>
		/// Circular store of recent datagrams with a present flag per entry, holding Depth+2
		/// entries of 1400 bytes each. Data datagrams are copied in and lost ones are kept as
		/// absent placeholders, so positions stay aligned with packet numbers. A CRC datagram XORed
		/// with the other entries of the newest Depth-entry window rebuilds a single absent one,
		/// and PendingCount tells TakeDatagram how many of the oldest entries may be released.
		/// </summary>
		private class DatagramBacklog
		{
			public readonly int Depth;
			private byte[][] datagrams;
			private bool[] present;
			private int writeIndex;
			private int readIndex;
			private App.Packet templatePacket;
			public int PendingCount;
			private int storedCount;
			/// <summary>
			/// Packet number of the last datagram seen, that is, its sequence number divided by the
			/// template's samples per packet; -1 until the first data datagram.
			/// </summary>
			private long lastPacketNumber;
			public bool HasPendingDatagrams
			{
				get
				{
					return this.PendingCount > 0;
				}
			}
			public int numDatagramsStored
			{
				get
				{
					return this.storedCount;
				}
				private set
				{
					this.storedCount = value;
				}
			}
			public DatagramBacklog(int depth)
			{
				this.lastPacketNumber = -1L;
				this.Depth = depth;
				int capacity = this.Depth + 2;
				this.datagrams = new byte[capacity][];
				this.present = new bool[capacity];
				for (int i = 0; i < capacity; i++)
				{
					this.datagrams[i] = new byte[1400];
				}
			}
			public void Reset()
			{
				this.writeIndex = 0;
				this.readIndex = 0;
				this.numDatagramsStored = 0;
				Array.Clear(this.present, 0, this.present.Length);
				this.PendingCount = 0;
				this.templatePacket = null;
				this.lastPacketNumber = -1L;
			}
			/// <summary>
			/// Returns true when the stored datagrams should now be drained with TakeDatagram. The
			/// first data datagram after a reset is stored and held, and CRC datagrams are ignored
			/// until a data datagram has set the template.
			/// </summary>
			public bool TryAddPacket(App.Packet currentPacket, byte[] data, int deviceIndex, App.ChannelInfo channelInfo, long expectedTimestamp, out int reconstructedCount, int backlogSamples, ref long consecutivePackets, int timeScale)
			{
				reconstructedCount = 0;
				if (!currentPacket.HasCrc)
				{
					if (this.templatePacket == null)
					{
						this.templatePacket = currentPacket.Clone();
					}
					// The template's sample count converts timestamps to packet numbers: timestamp
					// 1230 with 10 samples per packet is packet 123.
					long packetNumber = currentPacket.SequenceNumber / (long)((ulong)this.templatePacket.SampleCount);
					if (this.lastPacketNumber < 0L)
					{
						this.lastPacketNumber = packetNumber;
						this.StoreDatagram(true, data);
						return false;
					}
					int step = (int)(packetNumber - this.lastPacketNumber);
					this.lastPacketNumber = packetNumber;
					if (step == 1)
					{
						this.StoreDatagram(true, data);
						// When more than Depth entries are held without a CRC arriving, all but
						// the newest are released, keeping the newest for the next parity window.
						if (this.numDatagramsStored > this.Depth)
						{
							this.PendingCount = this.numDatagramsStored - 1;
							if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.VerboseDiagnosticMode))
							{
								App.Logger.Log("Missing CRC packet at " + this.lastPacketNumber.ToString() + ", backlog is " + backlogSamples.ToString() + " samples\r\n");
							}
							return true;
						}
						return false;
					}
					else
					{
						if (step == 2)
						{
							// For one missing packet, an absent placeholder keeps its slot so that
							// a later CRC can rebuild it.
							this.StoreDatagram(false, null);
							this.StoreDatagram(true, data);
							if (this.numDatagramsStored > this.Depth)
							{
								this.PendingCount = this.numDatagramsStored - 1;
								return true;
							}
							return false;
						}
						else
						{
							// A larger jump or a backward step is not repaired: everything already
							// held is released and the current datagram starts a new run.
							this.PendingCount = this.numDatagramsStored;
							this.StoreDatagram(true, data);
							return true;
						}
					}
				}
				else
				{
					if (this.templatePacket == null || this.lastPacketNumber < 0L)
					{
						return false;
					}
					long packetNumber = currentPacket.SequenceNumber / (long)((ulong)this.templatePacket.SampleCount);
					int step = (int)(packetNumber - this.lastPacketNumber);
					this.lastPacketNumber = packetNumber;
					if (step == 1)
					{
						// A CRC packet that follows its predecessor by one takes a slot as an
						// absent entry.
						this.StoreDatagram(false, null);
					}
					else if (step > 1)
					{
						// When a gap comes before a CRC packet, everything held is released
						// without reconstruction.
						this.PendingCount = this.numDatagramsStored;
						return true;
					}
					if (this.numDatagramsStored >= this.Depth)
					{
						int missingIndex = this.FindMissingIndex();
						if (missingIndex >= 0)
						{
							reconstructedCount = this.Reconstruct(data, missingIndex);
							if (reconstructedCount > 0)
							{
								int packetsAgo = this.PacketsBeforeNewest(missingIndex);
								// The rebuilt datagram's timestamp counts back from the CRC
								// packet: 3 entries before the newest, at 10 samples each, is 30
								// samples earlier.
								long reconstructedTimestamp = currentPacket.SequenceNumber - (long)(packetsAgo * this.templatePacket.SampleCount);
								// The template header is written over the rebuilt bytes, with its
								// flags masked by the Slot15 mask and the reconstructed sequence
								// number.
								this.templatePacket.Flags = (ushort)((int)this.templatePacket.Flags & (int)App.Packet.GetFlagMask(App.SeverityLevel.Slot15));
								this.templatePacket.SequenceNumber = reconstructedTimestamp;
								App.Packet.WritePacket(this.datagrams[missingIndex], this.templatePacket);
								double gapTime = expectedTimestamp - (double)(packetsAgo + reconstructedCount) * (double)this.templatePacket.SampleCount - (double)currentPacket.Divisor * 0.0041;
								long startMarker = (long)App.Clock.ToGlobalTimestamp(deviceIndex, channelInfo.ToDeviceTime(gapTime * (double)timeScale));
								long endMarker = (long)App.Clock.ToGlobalTimestamp(deviceIndex, channelInfo.ToDeviceTime((gapTime + (double)this.templatePacket.SampleCount) * (double)timeScale));
								App.Logger.Log("Reconstructed " + reconstructedCount.ToString() + " datagram(s) using CRC packet " + this.lastPacketNumber.ToString() + " after " + consecutivePackets.ToString() + " consecutive packets acquired. Timestamp of reconstructed packet is " + reconstructedTimestamp.ToString() + "\r\n");
								if (currentPacket.HasQueuedInfo)
								{
									App.Logger.Log("Backlog is " + currentPacket.QueuedPackets.ToString() + " samples");
								}
								App.ChannelHub.Devices[deviceIndex].CurrentState.RecordEvent(259, startMarker);
								App.ChannelHub.Devices[deviceIndex].CurrentState.RecordEvent(260, endMarker);
							}
						}
					}
					// After a CRC packet reaches this point, all stored entries are released,
					// whether or not one was rebuilt.
					this.PendingCount = this.numDatagramsStored;
					return true;
				}
			}
			private bool IsFull()
			{
				return this.numDatagramsStored >= this.datagrams.Length;
			}
			/// <summary>
			/// Appends at writeIndex, copying the data when it is present and no longer than the
			/// 1400-byte slot and otherwise marking the entry absent; when the ring is full it
			/// stores nothing and returns false.
			/// </summary>
			private bool StoreDatagram(bool isPresent, byte[] data)
			{
				if (this.IsFull())
				{
					return false;
				}
				if (isPresent && data != null && data.Length <= this.datagrams[this.writeIndex].Length)
				{
					Buffer.BlockCopy(data, 0, this.datagrams[this.writeIndex], 0, data.Length);
					this.present[this.writeIndex] = true;
				}
				else
				{
					this.present[this.writeIndex] = false;
				}
				this.writeIndex = (this.writeIndex + 1) % this.datagrams.Length;
				this.numDatagramsStored++;
				return true;
			}
			/// <summary>
			/// Pops entries from the oldest end, using up one PendingCount per entry; absent
			/// entries are skipped, so one call can consume several. The returned array is the
			/// ring's slot and is overwritten once the writer reaches it again.
			/// </summary>
			public byte[] TakeDatagram()
			{
				byte[] result;
				bool isPresent;
				do
				{
					if (this.numDatagramsStored <= 0 || this.PendingCount <= 0)
					{
						return null;
					}
					result = this.datagrams[this.readIndex];
					isPresent = this.present[this.readIndex];
					this.readIndex = (this.readIndex + 1) % this.datagrams.Length;
					this.numDatagramsStored--;
					this.PendingCount--;
				}
				while (!isPresent);
				return result;
			}
			/// <summary>
			/// Scans the newest Depth entries; for example, capacity 6, Depth 4 and writeIndex 1
			/// start at (1+6-4)%6 = 3 and check 3, 4, 5 and 0. Returns the index when exactly one
			/// is absent, -1 for none or too few entries, and -2 for more than one.
			/// </summary>
			private int FindMissingIndex()
			{
				if (this.numDatagramsStored < this.Depth)
				{
					if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.VerboseDiagnosticMode))
					{
						App.Logger.Log("CRC buffer was received, but we only have " + this.numDatagramsStored.ToString() + " packets, not enough to check\r\n");
					}
					return -1;
				}
				int index = (this.writeIndex + this.datagrams.Length - this.Depth) % this.datagrams.Length;
				int missingCount = 0;
				int result = -1;
				for (int i = 0; i < this.Depth; i++)
				{
					if (!this.present[index])
					{
						missingCount++;
						result = index;
					}
					index = (index + 1) % this.datagrams.Length;
				}
				if (missingCount == 1)
				{
					return result;
				}
				if (missingCount == 0)
				{
					return -1;
				}
				if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.VerboseDiagnosticMode))
				{
					App.Logger.Log("CRC arrived, but there are " + missingCount.ToString() + " missing packets. Can't reconstruct.\r\n");
				}
				return -2;
			}
			/// <summary>
			/// Each missing byte is the parity byte XORed with the same byte of every other entry
			/// in the window. The length is capped at the shorter of parity and slot, and the
			/// rebuilt entry is marked present. Returns 1, or 0 when too few entries are held.
			/// </summary>
			private int Reconstruct(byte[] parity, int missingIndex)
			{
				if (this.numDatagramsStored < this.Depth)
				{
					return 0;
				}
				int length = Math.Min(parity.Length, this.datagrams[missingIndex].Length);
				for (int i = 0; i < length; i++)
				{
					byte value = parity[i];
					int index = (this.writeIndex + this.datagrams.Length - this.Depth) % this.datagrams.Length;
					for (int j = 0; j < this.Depth; j++)
					{
						if (index != missingIndex)
						{
							value ^= this.datagrams[index][i];
						}
						index = (index + 1) % this.datagrams.Length;
					}
					this.datagrams[missingIndex][i] = value;
				}
				this.present[missingIndex] = true;
				return 1;
			}
			/// <summary>
			/// Distance of index behind the newest entry, writeIndex-1, unwrapped across the ring
			/// end: with capacity 6, writeIndex 2 and index 4, the index becomes -2, giving 2+2-1 =
			/// 3.
			/// </summary>
			private int PacketsBeforeNewest(int index)
			{
				if (index >= this.writeIndex)
				{
					index -= this.datagrams.Length;
				}
				return this.writeIndex - index - 1;
			}
		}
	}
}
