/*
 * Turns a stream of raw device bytes into fixed-size frames of multi-band samples held in a
 * 400-slot ring. ReceivePackets passes bytes to ExtractPackets, which finds 36-byte marked
 * packets, carries an incomplete tail over to the next call and repairs a single lost byte at the
 * seam. ReceiveSinglePacket instead reads one packet that is already aligned. Both read a packet
 * counter that wraps at 16384 from the low bits of the words, call FillGap to pad missing packets
 * with per-band averages, and write samples into the current frame, calling AdvanceFrame whenever
 * it fills. A consumer polls HasFrameReady and DequeueFrame, which hand frames back in write order
 * with the sample count at which each was completed.
 */
using System;

namespace App
{
  class JitterBuffer
  {
    /// <summary>
    /// Per-slot metadata kept alongside the sample array at the same ring index.
    /// </summary>
    private class BufferedFrame
    {
      /// <summary>
      /// Value of PacketCounter, or the filler position, when the frame was completed; zero while
      /// the slot is being written.
      /// </summary>
      public long Timestamp;
      /// <summary>
      /// Set by AdvanceFrame when the slot is full, and cleared when the slot next becomes the
      /// write slot.
      /// </summary>
      public bool IsReady;
      public BufferedFrame()
      {
      }

      public void Reset()
      {
        Timestamp = 0L;
        IsReady = false;
      }
    }

    private const int FrameBufferCount = 400;
    public const int DefaultPacketsPerFrame = 30;
    private const int MaxBands = 64;

    public readonly int BandCount;
    /// <summary>
    /// Samples per frame, laid out as packetsPerFrame rows of BandCount values, so sample s of band
    /// b sits at s * BandCount + b.
    /// </summary>
    private readonly int frameSize;

    /// <summary>
    /// Ring slot currently being filled; wraps to 0 after 399.
    /// </summary>
    private int writeIndex;

    /// <summary>
    /// Next free index inside the write slot; reaching frameSize completes the frame.
    /// </summary>
    private int writePosition;

    /// <summary>
    /// Completed frames not yet dequeued; AdvanceFrame raises it and DequeueFrame lowers it.
    /// </summary>
    private int pendingFrames;

    /// <summary>
    /// Next slot DequeueFrame hands out; trails writeIndex by pendingFrames slots.
    /// </summary>
    private int readIndex;

    private double[][] frames;

    private JitterBuffer.BufferedFrame[] frameInfo;

    /// <summary>
    /// Count of real samples written, excluding filler; while it is zero, ReceivePackets ignores a
    /// packet flagged at the seam.
    /// </summary>
    private long processedPackets;

    /// <summary>
    /// Grows only by the number of filler samples in FillGap and is cleared by Reset.
    /// </summary>
    public long TotalSampleTicks;

    private double delay;

    /// <summary>
    /// Position in the sample stream, counting both real and filler samples; used as the frame
    /// timestamp.
    /// </summary>
    public int PacketCounter;

    public int LostPacketCount;

    /// <summary>
    /// Last accepted counter, or -1 before any packet; while it is -1, FillGap does nothing, so the
    /// first packet never produces filler.
    /// </summary>
    private int lastCounter = -1;

    /// <summary>
    /// Bytes after the last whole packet of the previous call; ExtractPackets puts them in front of
    /// the next call's data.
    /// </summary>
    private byte[] leftover;

    private byte[] nextLeftover;

    private int previousCounter;

    /// <summary>
    /// Per-band mean of recent samples, used as the filler value and as the reference for the
    /// outlier check on a seam-flagged word.
    /// </summary>
    private double[] averages;

    /// <summary>
    /// Most recent stored value per band, used in place of a word judged damaged.
    /// </summary>
    private double[] lastValues;

    /// <summary>
    /// Allocates all 400 frame arrays up front, so the write path never allocates sample storage.
    /// </summary>
    public JitterBuffer(int packetsPerFrame, int bandCount, TuningSettings settings)
    {
      BandCount = bandCount;
      delay = settings.DelayMilliseconds;
      frameSize = packetsPerFrame * bandCount;
      frames = new double[FrameBufferCount][];
      frameInfo = new JitterBuffer.BufferedFrame[FrameBufferCount];
      for (int b = 0; b < FrameBufferCount; b++)
      {
        frames[b] = new double[frameSize];
        frameInfo[b] = new BufferedFrame();
      }
      Reset();
    }

    public int PacketSize
    {
      get
      {
        if (BandCount == 0)
        {
          return 0;
        }
        // Equals packetsPerFrame from the constructor.
        return frameSize / BandCount;
      }
    }

    public long TotalFrames
    {
      get
      {
        return processedPackets;
      }
    }

    /// <summary>
    /// Clears counters and per-band statistics but leaves the ring indices and pending frames
    /// alone, so frames already completed can still be dequeued. The fresh zeroed averages make
    /// filler 0 until new averages are computed.
    /// </summary>
    public void Reset()
    {
      TotalSampleTicks = 0L;
      LostPacketCount = 0;
      processedPackets = 0L;
      PacketCounter = 0;
      lastCounter = -1;
      averages = new double[BandCount];
      lastValues = new double[BandCount];
      leftover = null;
    }

    public void ResetEngine()
    {
      ChannelInfo.ResetAll();
    }

    /// <summary>
    /// Fraction of the current write frame already filled, from 0 up to just below 1.
    /// </summary>
    public double FillRatio
    {
      get
      {
        return (double)writePosition / (double)frameSize;
      }
    }

    /// <summary>
    /// Unwraps the counter: a drop of more than 8192 is read as a wrap. For example, previous 16383
    /// and current 0 give -16383, plus 16384, so 1. Smaller drops stay negative, and callers reject
    /// them.
    /// </summary>
    private int CounterDifference(int previous, int current)
    {
      int difference = current - previous;
      if (difference < -8192)
      {
        difference += 16384;
      }
      return difference;
    }

    /// <summary>
    /// Parses up to five packets via ExtractPackets, each holding samplesPerPacket rows of
    /// BandCount words, and returns how many frames were completed, filler frames included.
    /// storedCount receives the number of real rows stored. samplesPerPacket * BandCount must not
    /// exceed a packet's 16 words.
    /// </summary>
    public int ReceivePackets(byte[] data, int channel, ChannelInfo info, int tickScale, int samplesPerPacket, int length, out int storedCount)
    {
      storedCount = 0;
      if (data == null)
      {
        return 0;
      }
      int newFrames = 0;
      int value = 0;
      int counterDiff = 0;
      int counter = 0;
      double[] sums = new double[BandCount];
      for (int m = 0; m < BandCount; m++)
      {
        sums[m] = 0d;
      }
      int[][] packets;
      int[] sequenceOffsets;
      ExtractPackets(data, leftover, out packets, out nextLeftover, length, out sequenceOffsets);
      for (int packetIndex = 0; packetIndex < packets.Length; packetIndex++)
      {
        if (packets[packetIndex] == null)
        {
          break;
        }
        // Before any sample has been stored, a packet flagged at the byte seam is skipped.
        if (processedPackets != 0L || sequenceOffsets[packetIndex] < 0)
        {
          counter = 0;
          // The counter is the low bit of each of the 16 words, with the first word as the most
          // significant bit.
          for (int bit = 0; bit < 16; bit++)
          {
            value = packets[packetIndex][bit];
            counter = counter * 2 + (value & 1);
          }
          int errorWord = -1;
          int errorBit = -1;
          bool corrected = false;
          if (sequenceOffsets[packetIndex] >= 0)
          {
            // sequenceOffsets holds a byte offset into the word area, so halving it gives the word
            // that straddles the seam.
            errorWord = sequenceOffsets[packetIndex] / 2;
          }
          if (lastCounter >= 0)
          {
            counterDiff = CounterDifference(lastCounter, counter);
            // Word w carries counter bit 15 - w, so flipping that one bit tests whether the seam
            // damaged the counter. For example, with lastCounter 100, a read counter of 4197 and
            // errorWord 3, flipping bit 12 (4096) gives 101, which is accepted.
            if (counterDiff != 1 && errorWord >= 0)
            {
              errorBit = 15 - errorWord;
              int candidate = counter ^ 1 << errorBit;
              if (CounterDifference(lastCounter, candidate) == 1)
              {
                counter = candidate;
                corrected = true;
                counterDiff = 1;
              }
            }
            // Packets that go backwards or out of range are dropped whole, and a large jump is
            // distrusted when the packet crossed the seam. A dropped packet leaves lastCounter
            // unchanged.
            if (counterDiff < 0 || counter > 16383 || counterDiff > 10 && sequenceOffsets[packetIndex] >= 0)
            {
              continue;
            }
            newFrames += this.FillGap(counterDiff, channel, info, tickScale);
          }
          for (int sample = 0; sample < samplesPerPacket; sample++)
          {
            for (int band = 0; band < BandCount; band++)
            {
              // Bit 0 carries the counter, so it is masked off before the sample is used.
              value = (packets[packetIndex][sample * BandCount + band] & 65534);
              if (errorWord == sample * BandCount + band)
              {
                // A corrected seam word, or an uncorrected one more than 200 away from the band
                // average, is replaced by the previous value. Its band sum becomes NaN, so that
                // band's average is not updated in this call.
                if (corrected)
                {
                  sums[band] = double.NaN;
                  value = (int)lastValues[band] + 32768;
                }
                else
                {
                  if (System.Math.Abs(value - 32768 - averages[band]) > 200.0)
                  {
                    value = (int)lastValues[band] + 32768;
                    sums[band] = double.NaN;
                  }
                }
              }
              // Stored samples are centred on zero by removing the 32768 offset.
              value -= 32768;
              sums[band] += (double)value;
              lastValues[band] = (double)value;
              frames[writeIndex][writePosition++] = (double)value;
            }
            if (writePosition >= frameSize)
            {
              // The timestamp is the counter value of the last sample in the frame.
              frameInfo[writeIndex].Timestamp = (long)PacketCounter;
              AdvanceFrame();
              newFrames++;
            }
            this.processedPackets += 1L;
            PacketCounter++;
            storedCount = storedCount + 1;
          }
          previousCounter = lastCounter;
          lastCounter = counter;
        }
      }
      leftover = nextLeftover;
      // Averages are refreshed only from at least four rows, so one or two samples cannot set the
      // filler value.
      if (storedCount >= 4)
      {
        for (int band = 0; band < BandCount; band++)
        {
          if (!double.IsNaN(sums[band]))
          {
            averages[band] = sums[band] / (double)storedCount;
          }
        }
      }
      return newFrames;
    }

    /// <summary>
    /// Handles one aligned packet of at least 32 bytes. The counter comes from the low bit of every
    /// second byte, and one row of BandCount samples is taken from the last BandCount byte pairs.
    /// Returns the frames completed, filler frames included.
    /// </summary>
    public int ReceiveSinglePacket(byte[] data, int channel, ChannelInfo info, int tickScale, int length)
    {
      if (data == null)
      {
        return 0;
      }
      int newFrames = 0;
      int value = 0;
      int offset = 0;
      int counter = 0;
      double[] sums = new double[BandCount];
      for (int m = 0; m < BandCount; m++)
      {
        sums[m] = 0d;
      }
      counter = 0;
      offset = 0;
      bool allZero = true;
      for (int bit = 0; bit < 16; bit++)
      {
        if (allZero)
        {
          if (data[offset] > 0)
          {
            allZero = false;
          }
          if (data[offset + 1] > 0)
          {
            allZero = false;
          }
        }
        counter = counter * 2 + (data[offset + 1] & 1);
        offset += 2;
      }
      // All-zero leading 32 bytes count as no packet and change no state.
      if (allZero)
      {
        return 0;
      }
      // Near the wrap, the counter is compared as if moved up by 16384, so a counter of 10 after
      // 16380 gives a gap of 14. lastCounter stays non-negative, so the gap is filled.
      int unwrappedCounter = counter;
      if (counter < 4096 && lastCounter > 12288)
      {
        unwrappedCounter += 16384;
      }
      // A counter that goes backwards after unwrapping is dropped without touching lastCounter.
      if (lastCounter >= 0 && unwrappedCounter - lastCounter < 0)
      {
        return 0;
      }
      if (lastCounter >= 0 && lastCounter > 16000 && unwrappedCounter < 1000)
      {
        return 0;
      }
      if (lastCounter >= 0)
      {
        int gap = unwrappedCounter - lastCounter;
        newFrames += this.FillGap(gap, channel, info, tickScale);
      }
      // The wrapped counter is stored, so the next call compares against it again through the
      // unwrap rule above.
      lastCounter = counter;
      // After the counter loop, offset is 32, so with four bands reading starts at byte 24.
      offset -= BandCount * 2;
      for (int band = 0; band < BandCount; band++)
      {
        // Big-endian word with its counter bit cleared, shifted to a signed value.
        value = ((data[offset + 1] & 254) + ((int)data[offset] << 8) - 32768);
        sums[band] += (double)value;
        frames[writeIndex][writePosition++] = (double)value;
        offset += 2;
      }
      if (writePosition >= frameSize)
      {
        frameInfo[writeIndex].Timestamp = (long)PacketCounter;
        AdvanceFrame();
        newFrames++;
      }
      this.processedPackets += 1L;
      PacketCounter++;
      // Unlike ReceivePackets, this sets the averages to the values of this one row.
      for (int band = 0; band < BandCount; band++)
      {
        averages[band] = sums[band];
      }
      return newFrames;
    }

    /// <summary>
    /// For gap &gt; 1, treats each of the gap - 1 missing packets as four samples. For example, gap
    /// 3 writes 8 filler rows, advances PacketCounter, LostPacketCount and TotalSampleTicks by 8,
    /// and records event 257 at the start and 258 at the end of the filled span. A gap of 0 or 1
    /// adds nothing.
    /// </summary>
    private int FillGap(int gap, int channel, ChannelInfo info, int tickScale)
    {
      int newFrames = 0;
      if (lastCounter >= 0)
      {
        if (gap < 0)
        {
          return 0;
        }
        if (gap > 1)
        {
          // Filler timestamps start at the old PacketCounter, which is why PacketCounter is raised
          // only afterwards.
          newFrames += this.FillMissing((gap - 1) * 4, PacketCounter);
          PacketCounter += (gap - 1) * 4;
          LostPacketCount += (gap - 1) * 4;
          TotalSampleTicks += (long)((gap - 1) * 4);
          if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.VerboseDiagnosticMode))
          {
            Logger.Log("JAGA Penny acquisition gap is " + gap.ToString() + " packets. Latest received packet # = " + (lastCounter + gap).ToString() + ". Previous packet is " + lastCounter.ToString() + ". Lost = " + this.LostPacketCount.ToString() + " (" + ((double)this.LostPacketCount / (double)this.PacketCounter * 100.0).ToString("0.000") + "%)");
          }
          // Both times are computed after PacketCounter has moved, so the start subtracts the
          // filler count back. Both are shifted earlier by an amount proportional to delay.
          long gapStart = (long)Clock.ToTimestamp(channel, info.PacketsToTicks((PacketCounter - (gap - 1) * 4 - this.delay * 0.0041) * tickScale));
          long gapEnd = (long)Clock.ToTimestamp(channel, info.PacketsToTicks((PacketCounter - this.delay * 0.0041) * tickScale));
          ChannelHub.Channels[channel].CurrentState.RecordEvent(257, gapStart);
          ChannelHub.Channels[channel].CurrentState.RecordEvent(258, gapEnd);
        }
      }
      return newFrames;
    }

    /// <summary>
    /// Writes count rows of the current band averages; a frame completed during row e gets
    /// timestamp firstTimestamp + e.
    /// </summary>
    private int FillMissing(int count, long firstTimestamp)
    {
      int newFrames = 0;
      for (int e = 0; e < count; e++)
      {
        for (int band = 0; band < BandCount; band++)
        {
          frames[writeIndex][writePosition++] = averages[band];
        }
        if (writePosition >= frameSize)
        {
          frameInfo[writeIndex].Timestamp = firstTimestamp + (long)e;
          AdvanceFrame();
          newFrames++;
        }
      }
      return newFrames;
    }

    /// <summary>
    /// The ring holds 400 frames, one of them the slot being written. The method throws, before
    /// the writer moves on, when 399 frames are already pending, since the next slot is then the
    /// oldest unread one.
    /// </summary>
    private bool AdvanceFrame()
    {
      if (pendingFrames >= FrameBufferCount - 1)
      {
        throw new System.Exception("JAGA data has overflowed metabuffer. CPU is seriously lagging.");
      }
      frameInfo[writeIndex].IsReady = true;
      writeIndex++;
      writePosition = 0;
      if (writeIndex >= FrameBufferCount)
      {
        writeIndex = 0;
      }
      // The following slot is reset before use, so its IsReady stays false until it is filled in
      // turn.
      frameInfo[writeIndex].Reset();
      pendingFrames++;
      return true;
    }

    /// <summary>
    /// True only when a completed frame is waiting; the slot check also guards against reading the
    /// write slot, whose IsReady is false.
    /// </summary>
    public bool HasFrameReady()
    {
      return pendingFrames != 0 && frameInfo[readIndex].IsReady;
    }

    /// <summary>
    /// Returns the ring's own array, not a copy, so the caller must finish with it before the
    /// writer comes back round to that slot. Returns null with timestamp 0 when nothing is pending.
    /// </summary>
    public double[] DequeueFrame(out long timestamp, out bool isReady)
    {
      if (pendingFrames == 0)
      {
        timestamp = 0L;
        isReady = false;
        return null;
      }
      pendingFrames--;
      timestamp = frameInfo[readIndex].Timestamp;
      isReady = frameInfo[readIndex].IsReady;
      double[] result = frames[readIndex];
      readIndex++;
      if (readIndex >= FrameBufferCount)
      {
        readIndex = 0;
      }
      return result;
    }

    /// <summary>
    /// With ticksPerMinute set, returns TotalSampleTicks divided by delay and by 60, or -1 when
    /// delay is not positive. Otherwise returns the lost fraction LostPacketCount / PacketCounter,
    /// which is NaN when both are zero.
    /// </summary>
    public double GetRate(bool ticksPerMinute)
    {
      if (ticksPerMinute)
      {
        if (this.TotalSampleTicks >= 0L && this.delay > 0.0)
        {
          return (double)TotalSampleTicks / this.delay / 60.0;
        }
        return -1.0;
      }
      return (double)this.LostPacketCount / (double)this.PacketCounter;
    }

    /// <summary>
    /// Splits bytes into packets of a four-byte marker and 16 big-endian words (36 bytes), at most
    /// five per call, and skips a 13-byte header block after a packet. The tail after the last
    /// packet is returned in nextLeftover. sequenceOffsets has eight entries, but only entry 0 is
    /// ever set, marking the seam with the previous leftover.
    /// </summary>
    private static void ExtractPackets(byte[] data, byte[] leftover, out int[][] packets, out byte[] nextLeftover, int length, out int[] sequenceOffsets)
    {
      int wordsPerPacket = 16;
      sequenceOffsets = new int[8];
      int e;
      for (e = 0; e < sequenceOffsets.Length; e++)
      {
        sequenceOffsets[e] = -1;
      }
      int headerBlockSize = 13;
      int forcedIndex = -1;
      int markerSize = 4;
      if (leftover != null && leftover.Length > 0)
      {
        byte[] merged = new byte[leftover.Length + length];
        System.Array.Copy(leftover, merged, leftover.Length);
        System.Array.Copy(data, 0, merged, leftover.Length, length);
        // firstStart is searched only in the leftover part and secondStart only in the new part,
        // so their distance spans the seam.
        int firstStart = FindPacketStart(leftover.Length, merged, 0, -1);
        int secondStart = FindPacketStart(merged.Length, merged, leftover.Length, -1);
        bool usable = true;
        if (firstStart >= 0 && secondStart >= 0)
        {
          int distance = secondStart - firstStart;
          int packetLength = markerSize + wordsPerPacket * 2;
          // A distance that is a whole number of packets, possibly plus one header, leaves
          // remainder 0 or 13. A remainder of 35 or 12 means one byte was lost at the seam; for
          // example, distance 71 gives 35.
          int remainder = distance % packetLength;
          if (remainder != 0 && remainder != headerBlockSize)
          {
            if (remainder + 1 == packetLength || remainder + 1 == headerBlockSize)
            {
              // A zero byte is inserted at the seam, and that index is exempted from the marker
              // check, so the packets line up again.
              JitterBuffer.InsertByte(ref merged, leftover.Length);
              forcedIndex = leftover.Length;
              // Offset of the seam byte within the first packet's word area; for example,
              // firstStart 0 and 20 leftover bytes give 16, which is word 8. It is also set when
              // no byte was inserted.
              sequenceOffsets[0] = leftover.Length - 4 - firstStart;
              length++;
            }
            else
            {
              // Any other spacing abandons the merge, so the leftover is dropped and only the new
              // data is parsed.
              usable = false;
            }
          }
          else
          {
            sequenceOffsets[0] = leftover.Length - 4 - firstStart;
          }
        }
        if (usable)
        {
          int headerStart = FindHeader(merged.Length, merged);
          if (headerStart >= 0)
          {
            // The first header pair found in the merged bytes is cut out by shifting the rest down
            // 13 bytes. The array keeps its size, and length excludes the stale tail.
            for (int index = headerStart + headerBlockSize; index < merged.Length; index++)
            {
              merged[index - headerBlockSize] = merged[index];
            }
            length -= headerBlockSize;
          }
          data = merged;
          length = leftover.Length + length;
        }
      }
      int packetLengthWithMarker = wordsPerPacket * 2 + markerSize;
      // If no marker is found, no packet is read and no bytes are carried over.
      int start = JitterBuffer.FindPacketStart(length, data, 0, forcedIndex);
      // Five slots cap the packets per call; unused slots stay null, which is where ReceivePackets
      // stops.
      int[][] extracted = new int[5][];
      int packetCount = 0;
      nextLeftover = null;
      int remaining = 0;

      while (start >= 0)
      {
        remaining = length - start;
        // Stops at the cap, at a short tail, or where no marker follows. Whatever remains from
        // start is kept as leftover, even if it does not begin with a marker.
        if (packetCount >= extracted.Length || remaining < packetLengthWithMarker || !JitterBuffer.IsPacketStartAt(data, start, forcedIndex))
        {
          break;
        }
        extracted[packetCount] = new int[wordsPerPacket];
        JitterBuffer.ReadWords(data, extracted[packetCount], start + markerSize, 0, wordsPerPacket);
        start += packetLengthWithMarker;
        packetCount++;
        if (JitterBuffer.IsHeaderAt(data, start))
        {
          start += headerBlockSize;
        }
      }
      if (remaining > 0)
      {
        nextLeftover = new byte[remaining];
        System.Array.Copy(data, start, nextLeftover, 0, remaining);
      }
      // A header skip past the end leaves remaining negative, which is reported as a transfer
      // error.
      if (remaining < 0)
      {
        throw new System.Exception("Please contact program developer - Isochronous data transfer error #1");
      }
      packets = extracted;
    }

    /// <summary>
    /// Grows the array by one and shifts the bytes from index onward up one place, leaving a zero
    /// at index.
    /// </summary>
    private static void InsertByte(ref byte[] buffer, int index)
    {
      System.Array.Resize<byte>(ref buffer, buffer.Length + 1);
      for (int b = buffer.Length - 1; b > index; b--)
      {
        buffer[b] = buffer[b - 1];
      }
      buffer[index] = 0;
    }

    /// <summary>
    /// Returns the first index in start..end-1 where a marker begins, or -1. The marker may extend
    /// past end as long as it fits in the array.
    /// </summary>
    private static int FindPacketStart(int end, byte[] data, int start, int forcedIndex = -1)
    {
      int found = -1;
      for (int index = start; index < end; index++)
      {
        if (JitterBuffer.IsPacketStartAt(data, index, forcedIndex))
        {
          found = index;
          break;
        }
      }
      return found;
    }

    /// <summary>
    /// Considers only the first header marker found, and accepts it only if a second one starts
    /// four bytes after it; otherwise returns -1 without searching further.
    /// </summary>
    private static int FindHeader(int length, byte[] data)
    {
      int found = -1;
      for (int index = 0; index < length; index++)
      {
        if (JitterBuffer.IsHeaderAt(data, index))
        {
          found = index;
          break;
        }
      }
      if (found >= 0 && !JitterBuffer.IsHeaderAt(data, found + 4))
      {
        return -1;
      }
      return found;
    }

    /// <summary>
    /// Reads count big-endian 16-bit words; bytes 1 and 2 give 258, since C# evaluates the left
    /// operand first.
    /// </summary>
    private static void ReadWords(byte[] source, int[] target, int sourceIndex, int targetIndex, int count)
    {
      for (int b = 0; b < count; b++)
      {
        target[targetIndex++] = (int)((int)source[sourceIndex++] << 8) + source[sourceIndex++];
      }
    }

    /// <summary>
    /// Matches a fixed four-byte packet marker. The byte at forcedIndex passes whatever its value,
    /// which lets the byte inserted at a seam pass.
    /// </summary>
    private static bool IsPacketStartAt(byte[] data, int index, int forcedIndex = -1)
    {
      if (data.Length < index + 4)
      {
        return false;
      }
      if (data[index] != 106 && forcedIndex != index)
      {
        return false;
      }
      if (data[index = index + 1] != 97 && index != forcedIndex)
      {
        return false;
      }
      if (data[index = index + 1] != 103 && index != forcedIndex)
      {
        return false;
      }
      if (data[index = index + 1] != 97 && index != forcedIndex)
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Matches the four-byte header marker, a different value from the packet marker.
    /// </summary>
    public static bool IsHeaderAt(byte[] data, int index)
    {
      if (data.Length < index + 4)
      {
        return false;
      }
      if (data[index] != 74)
      {
        return false;
      }
      if (data[index = index + 1] != 65)
      {
        return false;
      }
      if (data[index = index + 1] != 71)
      {
        return false;
      }
      return data[index = index + 1] == 65;
    }
  }
}
