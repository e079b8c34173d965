/*
 * Records spike events and stimulus-aligned time windows, grouping the spikes near each window for
 * raster display and feeding per-channel interval histograms. RecordSpike queues each event in the
 * Events ring buffer and passes its time in milliseconds to the histogram for its channel.
 * AddTimeWindow queues a window and, once two are queued, scans Events and gathers those near the
 * anchor of the window at index 1 into a WindowBucket, which it then queues in Buckets.
 * GetFirstBucket and GetEvent read these buffers back and return null when nothing is there.
 */
using System;
using System.Linq;
using ClassLibraryShared;

namespace App
{
    internal class SpikeIntervalRecorder
    {
        public SpikeIntervalRecorder()
        {
            Events.ContinuousWrite       = true;
            _timeWindows.ContinuousWrite = true;
            Buckets.ContinuousWrite      = true;

            // Fills all eight histogram slots here, so RecordSpike and ClearHistograms never meet
            // a null entry.
            for (int i = 0; i < Histograms.Length; i++)
            {
                Histograms[i] = new ISIhistogram(400, 100);
            }
        }
        
        public void ClearHistograms()
        {
            for (int i = 0; i < Histograms.Length; i++)
            {
                Histograms[i].Clear();
            }
        }
        
        public void AddTimeWindow(double anchor, double before, double after)
        {
            _timeWindows.Enqueue(new TimeWindow(anchor, before, after));

            // Nothing is bucketed on the first call, and the bucket is built for the window at
            // index 1 rather than the one just queued.
            if (_timeWindows.Count < 2) { return; }
            TimeWindow pastWindow = _timeWindows.GetAt(1);
            double pastAnchor = pastWindow.Anchor;
            WindowBucket bucket = new WindowBucket(pastWindow);

            // The scan assumes later indices hold earlier timestamps: events after the window are
            // skipped, and the first one before it ends the loop. With anchor 10000, timestamps
            // from 7000 to 16000 inclusive are kept.
            for (int i = 0; i < Events.Count; i++)
            {
                SpikeEvent eventCandidate = Events.GetAt(i);

                if (eventCandidate.Timestamp > pastAnchor + POST_SPIKE_MICROSECONDS) { continue; }
                if (eventCandidate.Timestamp < pastAnchor - PRE_SPIKE_MICROSECONDS) { break; }
                bucket.AddEvent(eventCandidate);
            }

            Buckets.Enqueue(bucket);
        }

        public void RecordSpike(long sampleTick, short channel, double samplingRateKiloHertz)
        {
            Events.Enqueue(new SpikeEvent(sampleTick, channel));
            
            // Converts sample ticks to milliseconds, so 30000 ticks at 30 kHz gives 1000 ms.
            double sampleTimeElapsedMs       = sampleTick / samplingRateKiloHertz;
            // The channel must be 0 to 7, or indexing the eight-slot array throws.
            Histograms[channel].AddTimestampMilliseconds(sampleTimeElapsedMs);
        }

        public WindowBucket GetFirstBucket()
        {
            return (Buckets.IsEmpty) ? null : Buckets.GetAt(0);
        }

        public SpikeEvent GetEvent(int rawDataIndex)
        {
            // An index at or past Count gives null instead of reading the buffer.
            return (Events.Count <= rawDataIndex) ? null : Events.GetAt(rawDataIndex);
        }
        
        public class SpikeEvent : IMessageSink<SpikeEvent>
        {
            public long  Timestamp;
            public short Channel;
            public SpikeEvent() { }

            /// <summary>The raster's names: the unit slot picks the tick's colour.</summary>
            public int waveformStartIndex { get { return Channel; } }
            public double time { get { return Timestamp; } }

            public SpikeEvent(long timestamp, short channel)
            {
                Timestamp = timestamp;
                Channel   = channel;
            }

            /// <summary>
            /// Overwrites both fields of this instance with those of the given event.
            /// </summary>
            public void Deliver(SpikeEvent toCopyFrom)
            {
                Timestamp = toCopyFrom.Timestamp;
                Channel   = toCopyFrom.Channel;
            }
        }
        
        public class TimeWindow
        {
            public double Anchor;
            public double Before;
            public double After;

            /// <summary>The raster's names: rows are aligned on the anchor, the stimulus.</summary>
            public double time0 { get { return Anchor; } }
            public double stimTime { get { return Anchor; } }

            public TimeWindow(double anchor, double before, double after)
            {
                Anchor = anchor;
                Before = before;
                After  = after;
            }
        }

        public class WindowBucket
        {
            public TimeWindow Window;
            public int EventCount;

            public SpikeEvent[] Events = new SpikeEvent[500];

            public WindowBucket(TimeWindow window)
            {
                Window = window;
            }

            public void AddEvent(SpikeEvent spikeEvent)
            {
                // A bucket keeps at most 500 events, and any later ones are dropped without
                // notice.
                if (EventCount >= Events.Length) { return; }
                Events[EventCount++] = spikeEvent;
            }
        }

        /// <summary>
        /// These two bounds set the bucket scan around each anchor, in the same units as Timestamp;
        /// the Before and After of a window are not used by that scan.
        /// </summary>
        private const int PRE_SPIKE_MICROSECONDS   =   3000;
        private const int POST_SPIKE_MICROSECONDS  =   6000;

        private RingBuffer<TimeWindow>    _timeWindows = new RingBuffer<TimeWindow>(500);
        public  ISIhistogram[]            Histograms   = new ISIhistogram[8];
        public  RingBuffer<SpikeEvent>    Events       = new RingBuffer<SpikeEvent>(2000);
        public  RingBuffer<WindowBucket>  Buckets      = new RingBuffer<WindowBucket>(500);
        private SpikeEvent _spikeInstanceSample = new SpikeEvent();
    }

}
