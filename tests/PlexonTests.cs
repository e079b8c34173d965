/*
 * Writes files with the same writer calls a recording box session makes, then reads them with the
 * readers the sorter uses. The first test writes a .plx in steps (headers, events with a header
 * rewrite between them, queued spikes, continuous samples, a final header rewrite) and checks the
 * counts, event times, spike order and samples. The second sends queued spikes to a CSV file and
 * checks their units and waveforms. Each test makes and deletes its own temp folder, and uses
 * DataFileTests.Answerer to catch any message box the load opens.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClassLibraryShared;
using Xunit;

namespace Tests
{
    public class PlexonTests
    {
        /// <summary>
        /// Writes a .plx the way a box session does (headers, events, queued spikes, tracker samples,
        /// header rewrites) and reads it back as the sorter does.
        /// </summary>
        [Fact]
        public void SessionFileReadsBackWithItsEventsAndSamples()
        {
            string dir = Path.Combine(Path.GetTempPath(), "plx" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string name = Path.Combine(dir, "session.plx");

            var writer = new DataFilesPlexon(null);
            Assert.True(writer.OpenForWriting(name, false, true, DataStructuresBase.FileFormats.Plexon));
            // The header declares one spike channel, three event channels and one continuous
            // channel, which the read-back counts below must match.
            writer.WriteHeader(new DataFilesPlexon.PlxFileHeader(40000, 1, 3, 1, 32, 8, 16, 3000, 3000, 1, 0, 1, "test", new DateTime(2026, 1, 2, 3, 4, 5)), new FileBase.SelectiveSaveParameters());
            writer.WriteSpikeChannelHeader(new DataFilesPlexon.PlxSpikeChanHeader("Spike1", 1, 1, 100, null, 0));
            for (int ev = 0; ev < 3; ev++)
                writer.WriteEventHeader(new DataStructuresBase.EventHeader("Event" + ev, ev));
            writer.WriteContinuousChannelHeader(new DataFilesPlexon.PlxContinuousChannelHeader("VideoTrackX", 1, 1000, 1, 1));
            writer.SignalHeadersFinished();

            // The header is rewritten between the two Lever events; the second event must still
            // land after the rewrite, so both 400 and 800 come back.
            Assert.True(writer.WriteEvent(1, 400));
            writer.ReWriteHeaderForCurrentlyOpenFile(false);
            Assert.True(writer.WriteEvent(1, 800));
            // The spikes are queued late first (900, unit 1) and then early (700, unit 2), and
            // they are read back as 700 then 900.
            writer.QueueSpikeVoltages(1, 1, 900, new double[8], 8, 1, 1);
            writer.QueueSpikeVoltages(1, 1, 700, new double[8], 8, 2, 1);
            Assert.True(writer.FlushSpikeQueue());
            Assert.True(writer.WriteEvent(2, 1200));
            short[] samples = { 5, -6, 7, -8, 9 };
            // Five samples at timestamp 1000; they must come back as one block with the same
            // values.
            Assert.True(writer.WriteContinuousRawData(1, 1000, samples, samples.Length, 0, 100));
            // The last rewrite, with true, is made before reading.
            writer.ReWriteHeaderForCurrentlyOpenFile(true);

            var reader = new DataFilesPlexon(null);
            var headers = new RichTextBox();
            using (var answerer = new DataFileTests.Answerer())
            {
                Assert.True(reader.ReadDisplayAllHeaders(new ListBox(), headers, name, new FileBase.SelectiveLoadParameters()));
                Assert.Empty(answerer.Messages);
            }

            Assert.Equal(1, reader.CurrentReadHeader.NumSpikeChannels);
            Assert.Equal(3, reader.CurrentReadHeader.NumEventChannels);
            Assert.Equal(1, reader.CurrentReadHeader.NumContinuousChannels);
            Assert.Contains("Event2", headers.Text);
            var events = reader.DataArray.EventTimestampList;
            Assert.Equal(new long[] { 400, 800 }, events.First(e => e.EventID == 1).Timestamps);
            Assert.Equal(new long[] { 1200 }, events.First(e => e.EventID == 2).Timestamps);
            Assert.Equal(new long[] { 700, 900 }, reader.DataArray.SingleWireArray[0].Spikes.Take(2).Select(s => s.TimestampTicks));
            var block = reader.DataArray.ContinuousChanArray[0].blockArray.Single();
            Assert.Equal(1000, block.TimestampInDaqSamples);
            Assert.Equal(samples, block.RawQuantizedValues);
            // The reader's file is closed first so the folder and the file in it can be deleted.
            reader.CloseFile();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void QueuedSpikesFlushedToACsvFileReadBackWithTheirWaveforms()
        {
            string dir = Path.Combine(Path.GetTempPath(), "plx" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string name = Path.Combine(dir, "session.csv");

            var writer = new DataFilesPlexon(null);
            Assert.True(writer.OpenForWriting(name, false, true, DataStructuresBase.FileFormats.CSV));
            // The header declares a spike channel and no events or continuous channels, with 3
            // points per waveform to match the queued voltages below.
            writer.WriteHeader(new DataFilesPlexon.PlxFileHeader(40000, 1, 0, 0, 3, 1, 16, 3000, 3000, 1, 0, 1, "test", new DateTime(2026, 1, 2, 3, 4, 5)), new FileBase.SelectiveSaveParameters());
            writer.WriteSpikeChannelHeader(new DataFilesPlexon.PlxSpikeChanHeader("Spike1", 1, 1, 100, null, 0));
            writer.SignalHeadersFinished();
            writer.QueueSpikeVoltages(1, 1, 900, new double[] { 1, 2, 3 }, 3, 1, 1);
            writer.QueueSpikeVoltages(1, 1, 700, new double[] { 4, 5, 6 }, 3, 2, 1);
            Assert.True(writer.FlushSpikeQueue());
            // Closing the writer before the read means everything written is in the file.
            writer.CloseForWriting();

            var reader = new DataFilesCSV(null);
            using (var answerer = new DataFileTests.Answerer())
            {
                Assert.True(reader.ReadDisplayAllHeaders(new ListBox(), new RichTextBox(), name, new FileBase.SelectiveLoadParameters()));
                Assert.Empty(answerer.Messages);
            }
            EphysDataArray.SpikeChannel wire = reader.DataArray.SingleWireArray[0];
            Assert.Equal(2, wire.NumTotalReadSpikes);
            Assert.Equal(new long[] { 700, 900 }, wire.Spikes.Take(2).Select(s => s.TimestampTicks));
            // As in the .plx test, the 700 spike (unit 2) comes back before the 900 spike (unit
            // 1).
            Assert.Equal(new short[] { 2, 1 }, wire.Spikes.Take(2).Select(s => s.SortUnitID));
            // The 900 spike's voltages 1, 2 and 3 come back as the raw values 1, 2 and 3.
            Assert.Equal(new short[] { 1, 2, 3 }, wire.Spikes[1].RawWaveform);
            reader.CloseFile();
            Directory.Delete(dir, true);
        }
    }
}
