/*
 * Builds small data files byte by byte or through the library's own writers, loads them the way
 * the sorter does, and checks what comes back: spikes, units, waveforms, events and continuous
 * blocks. Most tests chain these steps, for example writing a .plx, resaving it as CSV and loading
 * that, then saving the CSV as .plx again. The constructor and Dispose set and clear the static
 * EventAggregator fields that saves and exports read. The Answerer runs alongside each load or
 * save to close the modal boxes and dialogs they open and to record the message texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using ClassLibraryShared;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The sorter's data-file jobs: NEX, CSV (save and load) and JAGA .dat loads, .csv, .nex and .dat saved as .plx, and the LFP text export.
    /// </summary>
    public class DataFileTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so each test writes into its own
        /// empty folder, which Dispose then deletes with everything in it.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "df" + Guid.NewGuid().ToString("N"));

        public DataFileTests()
        {
            Directory.CreateDirectory(dir);
            // What the sorter window hands the library before a save or an export.
            EventAggregator.progressBar = new ProgressBar();
            // Reading Handle creates the control's native window; the assert makes sure the bar
            // has one before the library gets to use it.
            Assert.NotEqual(IntPtr.Zero, EventAggregator.progressBar.Handle);
            // The region range that SaveSelectedTimeRangeOnly reads;
            // ResaveOptionsLeaveOutInvalidUnsortedAndOutOfWindowSpikes sets its bounds.
            EventAggregator.SelectedFileRegionTrackBarRange = new TrackbarRange();
        }

        public void Dispose()
        {
            // The fields are static, so they are cleared here and one test's bar, range or channel
            // manager does not carry into the next test.
            EventAggregator.progressBar = null;
            EventAggregator.SelectedFileRegionTrackBarRange = null;
            EventAggregator.channelManager = null;
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Answers the modal windows the code opens, as a user would click them: Yes/OK, and the
        /// save button of a file dialog. Collects the texts of the message boxes.
        /// </summary>
        internal sealed class Answerer : IDisposable
        {
            public readonly List<string> Messages = new List<string>();
            /// <summary>
            /// A Windows Forms timer ticks on the UI thread; a modal box runs its own message loop,
            /// so the ticks keep coming while the code under test waits on that box.
            /// </summary>
            readonly Timer timer = new Timer { Interval = 50 };

            public Answerer()
            {
                timer.Tick += (s, e) =>
                {
                    // ToList takes a copy first, because closing a form changes
                    // Application.OpenForms while the loop runs.
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    {
                        // A form that has the private field msgbox_text counts as a message box;
                        // any other modal form gets its accept button clicked, which is how a save
                        // dialog's file name is accepted.
                        FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                        if (text == null)
                        {
                            ((Button)form.AcceptButton).PerformClick();
                            continue;
                        }
                        // The text is saved before the box closes, so tests can assert on what the
                        // user would have been shown, or that nothing was shown.
                        Messages.Add((string)text.GetValue(form));
                        bool yesNo = form.Controls.OfType<Button>().Any(b => b.DialogResult == DialogResult.Yes);
                        // Setting DialogResult on a modal form closes it: Yes when the box has a
                        // Yes button, otherwise OK.
                        form.DialogResult = yesNo ? DialogResult.Yes : DialogResult.OK;
                    }
                };
                timer.Start();
            }

            public void Dispose()
            {
                // After this no more boxes are answered; each using block answers only the boxes
                // opened inside it.
                timer.Dispose();
            }
        }

        /// <summary>
        /// Writes s as ASCII padded with NUL bytes to exactly length bytes; PadRight does not
        /// shorten, so s must be no longer than length or every later offset moves.
        /// </summary>
        static void WriteFixed(BinaryWriter w, string s, int length)
        {
            w.Write(Encoding.ASCII.GetBytes(s.PadRight(length, '\0')));
        }

        /// <summary>
        /// Writes one variable header of 208 bytes: 96 bytes of ints and the 64-byte name, 32 bytes
        /// for the four doubles, 12 for points and two zeros, 16 for two more doubles, then 52 zero
        /// bytes.
        /// </summary>
        static void WriteNexVar(BinaryWriter w, int type, string name, int offset, int n, int wire, int unit, double frequency, int points)
        {
            w.Write(type); w.Write(100); WriteFixed(w, name, 64);
            w.Write(offset); w.Write(n); w.Write(wire); w.Write(unit); w.Write(1); w.Write(0);
            w.Write(0.0); w.Write(0.0); w.Write(frequency); w.Write(1.0);
            w.Write(points); w.Write(0); w.Write(0); w.Write(0.0); w.Write(0.0);
            WriteFixed(w, "", 52);
        }

        /// <summary>
        /// A NEX1 file as the reader takes it: a neuron, a neuron with its waveforms (4-byte points),
        /// waveforms with no neuron, two event variables and two continuous variables (16-bit samples
        /// at the variable's offset).
        /// </summary>
        string WriteNex()
        {
            string name = Path.Combine(dir, "test.nex");
            using (var w = new BinaryWriter(File.Create(name)))
            {
                // The file header comes to 544 bytes: 4 + 4 + 256, then 8 + 3 × 4, then 260 zero
                // bytes.
                w.Write(0x3158454E); w.Write(104); WriteFixed(w, "nex test", 256);
                w.Write(40000.0); w.Write(0); w.Write(200000); w.Write(8);
                WriteFixed(w, "", 260);
                // The headers end at 544 + 8 × 208 = 2208, so the data starts after 5296 zero
                // bytes; each offset below adds the size of the variable before it.
                const int data = 7504;
                WriteNexVar(w, 0, "sig001a", data, 2, 1, 1, 40000, 0);
                WriteNexVar(w, 0, "sig002a", data + 8, 2, 2, 2, 40000, 0);
                // Offset data + 16 holds 2 timestamps (8 bytes) and then 2 × 3 points of 4 bytes
                // (24 bytes), which is why Lever starts at data + 48.
                WriteNexVar(w, 3, "sig002a_wf", data + 16, 2, 2, 2, 40000, 3);
                WriteNexVar(w, 1, "Lever", data + 48, 2, 0, 0, 40000, 0);
                WriteNexVar(w, 1, "Reward", data + 56, 1, 0, 0, 40000, 0);
                // One timestamp and three 4-byte points make 16 bytes, so FP01 starts at data +
                // 76; FP01's three 16-bit samples make 6 bytes, so FP02 starts at data + 82.
                WriteNexVar(w, 3, "sig003a_wf", data + 60, 1, 3, 1, 40000, 3);
                WriteNexVar(w, 5, "FP01", data + 76, 1, 0, 0, 1000, 3);
                WriteNexVar(w, 5, "FP02", data + 82, 1, 0, 0, 1000, 4);
                // data - Position is a long, and new byte[] takes a long length; these bytes fill
                // the gap so the first timestamp lands exactly at the offset the headers give.
                w.Write(new byte[data - w.BaseStream.Position]);
                w.Write(100); w.Write(100000);                  // sig001a
                w.Write(200); w.Write(90000);                   // sig002a (its waveform variable holds them too)
                w.Write(200); w.Write(90000);                   // sig002a_wf: timestamps, then 3 points each
                foreach (int v in new[] { 1, 2, 3, -1, -2, -3 }) w.Write(v);
                w.Write(300); w.Write(400);                     // Lever
                w.Write(500);                                   // Reward
                w.Write(700); w.Write(4); w.Write(5); w.Write(6); // sig003a_wf
                foreach (short v in new short[] { 7, 8, 9 }) w.Write(v);        // FP01
                foreach (short v in new short[] { -4, -5, -6, -7 }) w.Write(v); // FP02
            }
            return name;
        }

        [Fact]
        public void NexFileLoadsSpikesWaveformsEventsAndContinuousBlocks()
        {
            var reader = new DataFilesNex(null);
            var headers = new RichTextBox();
            using (var answerer = new Answerer())
            {
                // No message boxes may appear for a well-formed file; the list box and rich text
                // box get the header listing the way the sorter's window shows it.
                Assert.True(reader.ReadDisplayAllHeaders(new ListBox(), headers, WriteNex(), new FileBase.SelectiveLoadParameters()));
                Assert.Empty(answerer.Messages);
            }

            EphysDataArray data = reader.DataArray;
            Assert.Equal(new long[] { 100, 100000 }, data.SingleWireArray[0].Spikes.Take(2).Select(s => s.TimestampTicks));
            EphysDataArray.SpikeChannel wire2 = data.SingleWireArray[1];
            Assert.Equal(new long[] { 200, 90000 }, wire2.Spikes.Take(2).Select(s => s.TimestampTicks));
            // Both spikes of wire 2 come from sig002a_wf with unit 2; sig002a also has unit 2, so
            // the asserts hold whichever of the two variables gave the spikes.
            Assert.Equal(new short[] { 2, 2 }, wire2.Spikes.Take(2).Select(s => s.SortUnitID));
            // The second spike takes the second group of three points, -1, -2 and -3.
            Assert.Equal(new short[] { -1, -2, -3 }, wire2.Spikes[1].RawWaveform);
            // The waveform panel draws over the point count, scaled to the voltage range at the electrode.
            Assert.Equal(3, reader.SpikeHeaderArray[1].NumPointsWaves);
            Assert.Equal(reader.CurrentReadHeader.GetVoltageRangeTwoSided(), reader.GetVoltageRangeAtElectrode(1));
            Assert.Equal(new long[] { 300, 400 }, data.EventTimestampList[0].Timestamps);
            Assert.Equal(new long[] { 500 }, data.EventTimestampList[1].Timestamps);
            // ContinuousChanArray[1] is FP02: one block holding the four 16-bit samples, at FP02's
            // 1000 Hz rate and not at the file's 40000.
            Assert.Equal(new short[] { -4, -5, -6, -7 }, data.ContinuousChanArray[1].blockArray.Single().RawQuantizedValues);
            Assert.Equal(1000, data.ContinuousChanArray[1].blockArray[0].SlowADfrequency);
            // The header text lists each event variable with its timestamp count in brackets.
            Assert.Contains("Lever\t(2)", headers.Text);
        }

        [Fact]
        public void NexFileOfTheNewerFormatIsRefused()
        {
            string name = WriteNex();
            // Only the first four bytes change: the load is expected to stop at the signature,
            // return false and name the format in its single message box.
            using (var f = new FileStream(name, FileMode.Open))
                f.Write(BitConverter.GetBytes(0x3558454E), 0, 4);   // "NEX5"

            using (var answerer = new Answerer())
            {
                Assert.False(new DataFilesNex(null).ReadDisplayAllHeaders(new ListBox(), new RichTextBox(), name, new FileBase.SelectiveLoadParameters()));
                Assert.Contains("NEX5", answerer.Messages.Single());
            }
        }

        [Fact]
        public void TruncatedNexFileKeepsTheVariablesBeforeTheCut()
        {
            string name = WriteNex();
            // Cutting 4 bytes leaves FP02 with 4 of its 8 bytes; everything before FP02 is still
            // whole, so FP01 keeps its block and wire 2 keeps both spikes.
            using (var f = new FileStream(name, FileMode.Open))
                f.SetLength(f.Length - 4);

            var reader = new DataFilesNex(null);
            using (var answerer = new Answerer())
            {
                Assert.True(reader.ReadDisplayAllHeaders(new ListBox(), new RichTextBox(), name, new FileBase.SelectiveLoadParameters()));
                Assert.Equal(new[] { "File appears to be truncated." }, answerer.Messages);
            }
            Assert.Single(reader.DataArray.ContinuousChanArray[0].blockArray);
            Assert.Empty(reader.DataArray.ContinuousChanArray[1].blockArray);
            Assert.Equal(2, reader.DataArray.SingleWireArray[1].NumTotalReadSpikes);
        }

        /// <summary>
        /// A .plx as a recording writes it (spikes of units 0-2 with waveforms, two named events, LFP
        /// samples on channel 1 of lfpChannels), loaded as the sorter loads it.
        /// </summary>
        DataFilesPlexon WriteAndLoadPlx(RichTextBox dataText = null, int lfpChannels = 1)
        {
            string name = Path.Combine(dir, "source.plx");
            var writer = new DataFilesPlexon(null);
            Assert.True(writer.OpenForWriting(name, false, false, DataStructuresBase.FileFormats.PLX));
            writer.WriteHeader(new DataFilesPlexon.PlxFileHeader(40000, 1, 2, lfpChannels, 3, 1, 16, 3000, 3000, 1, 0, 1, "plx", new DateTime(2026, 1, 2, 3, 4, 5)));
            writer.WriteSpikeChannelHeader(new DataFilesPlexon.PlxSpikeChanHeader("Wire1", 1, 1, 100, null, 0));
            writer.WriteEventHeader(new DataStructuresBase.EventHeader("Lever", 3));
            writer.WriteEventHeader(new DataStructuresBase.EventHeader("Reward", 4));
            // The headers go from channel lfpChannels down to 1, so channel 1 is always the last
            // header; with 65 channels that is header index 64.
            for (int c = lfpChannels; c >= 1; c--)   // the samples below go to the last header's channel, 1
                writer.WriteContinuousChannelHeader(new DataFilesPlexon.PlxContinuousChannelHeader("FP" + c.ToString("00"), c, 1000, 1, 1));
            writer.SignalHeadersFinished();
            short[] units = { 1, 0, 2, 1 };
            for (int i = 0; i < units.Length; i++)
                Assert.True(writer.WriteSpikeData(0, 1, 1, 4000 * (i + 1), new short[] { (short)i, 5, (short)-i }, 3, units[i]));
            writer.WriteEvent(3, 6000);
            writer.WriteEvent(4, 14000);
            // Three LFP samples at timestamp 3000, on channel 1.
            Assert.True(writer.WriteContinuousRawData(1, 3000, new short[] { 10, -20, 30 }, 3, 0, 512));
            // The header is written once more after the data, with the counts the writes added,
            // before the file is read back.
            writer.ReWriteHeaderForCurrentlyOpenFile(true);

            var reader = new DataFilesPlexon(dataText);
            var headers = new RichTextBox();
            Assert.True(reader.ReadDisplayAllHeaders(new ListBox(), headers, name, new FileBase.SelectiveLoadParameters()));
            Assert.DoesNotContain("missing or inaccurate", headers.Text);   // the writer counted everything it wrote
            return reader;
        }

        /// <summary>
        /// The plx file is resaved as CSV with the given options and the CSV is loaded; the message
        /// texts of both steps are appended to messages for the caller's asserts.
        /// </summary>
        DataFilesCSV ResaveAndLoadCsv(DataFilesPlexon plx, FileBase.SelectiveSaveParameters options, List<string> messages)
        {
            string name = Path.Combine(dir, "saved.csv");
            var csv = new DataFilesCSV(null);
            using (var answerer = new Answerer())
            {
                Assert.True(plx.Resave(name, options, false, DataStructuresBase.FileFormats.CSV));
                Assert.True(csv.ReadDisplayAllHeaders(new ListBox(), new RichTextBox(), name, new FileBase.SelectiveLoadParameters()));
                messages.AddRange(answerer.Messages);
            }
            return csv;
        }

        [Fact]
        public void CsvSavedByResaveLoadsTheSameSpikesUnitsAndEvents()
        {
            DataFilesPlexon plx = WriteAndLoadPlx();
            var messages = new List<string>();
            DataFilesCSV csv = ResaveAndLoadCsv(plx, new FileBase.SelectiveSaveParameters(), messages);

            // A save with the default options gives exactly one box, the success message with the
            // full path.
            Assert.Equal(new[] { "Successfully saved file: " + Path.Combine(dir, "saved.csv") }, messages);
            // The file comment from the plx header comes out as a "Comment" line in the CSV text.
            Assert.Contains("\r\nComment, plx\r\n", File.ReadAllText(Path.Combine(dir, "saved.csv")));
            EphysDataArray.Spike[] saved = plx.DataArray.SingleWireArray[0].Spikes.Take(4).ToArray();
            // Only the first NumTotalReadSpikes entries are compared; the expression takes just
            // the spikes that were read from the file.
            EphysDataArray.Spike[] loaded = csv.DataArray.SingleWireArray[0].Spikes.Take(csv.DataArray.SingleWireArray[0].NumTotalReadSpikes).ToArray();
            Assert.Equal(saved.Select(s => s.TimestampTicks), loaded.Select(s => s.TimestampTicks));
            Assert.Equal(saved.Select(s => s.SortUnitID), loaded.Select(s => s.SortUnitID));
            Assert.Equal(saved[2].RawWaveform, loaded[2].RawWaveform);
            Assert.Equal(3, csv.SpikeHeaderArray[0].NumPointsWaves);   // the waveforms are drawn over the file's point count
            Assert.Equal(new[] { "Lever", "Reward" }, csv.EventHeaderArray.Select(e => e.Name));
            // Event ID 3 is Lever, written at 6000 ticks.
            Assert.Equal(new long[] { 6000 }, csv.DataArray.EventTimestampList.Single(e => e.EventID == 3).Timestamps);
            EphysDataArray.ContinuousBlockInfo block = csv.DataArray.ContinuousChanArray[0].blockArray.Single();
            Assert.Equal(3000, block.TimestampInDaqSamples);
            Assert.Equal(new short[] { 10, -20, 30 }, block.RawQuantizedValues);
            // The recording time in the plx header comes through the CSV unchanged, down to the
            // second.
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), new DateTime(csv.CurrentReadHeader.Year, csv.CurrentReadHeader.Month, csv.CurrentReadHeader.Day,
                csv.CurrentReadHeader.Hour, csv.CurrentReadHeader.Minute, csv.CurrentReadHeader.Second));
        }

        [Fact]
        public void ResaveOptionsLeaveOutInvalidUnsortedAndOutOfWindowSpikes()
        {
            DataFilesPlexon plx = WriteAndLoadPlx();
            // The fourth spike (16000 ticks, unit 1) is marked invalid, the way the sorter marks
            // it.
            plx.DataArray.SingleWireArray[0].Spikes[3].SortUnitID = -1;   // invalidated in the sorter
            // The sorter's channel tree with the spike units ticked and the LFP channel not.
            var tree = new TreeView();
            // The tree is built from the loaded file; Nodes[0].Nodes[0] holds the units of the one
            // spike channel, and only those units are ticked, so the LFP channel is left out.
            plx.PopulateTree(tree, true, null, false);
            foreach (TreeNode unit in tree.Nodes[0].Nodes[0].Nodes)
                unit.Checked = true;
            EventAggregator.channelManager = new ChannelManager(null);
            EventAggregator.channelManager.CreateListFromTreeView(tree, true);
            // The window is 2000 to 17000 ticks: it holds every spike and event, so the spikes are
            // dropped only for being invalid or unsorted.
            EventAggregator.SelectedFileRegionTrackBarRange.SelectedMinIndex = 2000;
            EventAggregator.SelectedFileRegionTrackBarRange.SelectedMaxIndex = 17000;
            var options = new FileBase.SelectiveSaveParameters
            {
                SkipInvalid = true, SkipUnsorted = true, SkipUnselectedItems = true, SaveSelectedTimeRangeOnly = true,
                UseSecondsInsteadOfTicks = true, SaveWaveforms = false
            };
            DataFilesCSV csv = ResaveAndLoadCsv(plx, options, new List<string>());

            EphysDataArray.SpikeChannel wire = csv.DataArray.SingleWireArray[0];
            // Of the four spikes, 16000 is invalid and 8000 is unit 0 (unsorted); 4000 in unit 1
            // and 12000 in unit 2 are left.
            Assert.Equal(2, wire.NumTotalReadSpikes);
            // The saved times start at the window's beginning: 4000 - 2000 = 2000 and 12000 - 2000
            // = 10000; they are saved in seconds and come back here in ticks.
            Assert.Equal(new long[] { 2000, 10000 }, wire.Spikes.Take(2).Select(s => s.TimestampTicks));
            Assert.Equal(new short[] { 1, 2 }, wire.Spikes.Take(2).Select(s => s.SortUnitID));
            Assert.Null(wire.Spikes[0].RawWaveform);
            // The events move by the same 2000: Lever from 6000 to 4000 and Reward from 14000 to
            // 12000.
            Assert.Equal(new long[] { 4000 }, csv.DataArray.EventTimestampList.Single(e => e.EventID == 3).Timestamps);
            Assert.Equal(new long[] { 12000 }, csv.DataArray.EventTimestampList.Single(e => e.EventID == 4).Timestamps);
            // SaveWaveforms is false and the LFP channel was not ticked, so there are no waveforms
            // and no continuous block.
            Assert.Empty(csv.DataArray.ContinuousChanArray[0].blockArray);
        }

        [Fact]
        public void ContinuousDataExportsToATextFile()
        {
            var dataText = new RichTextBox();
            // The export writes to this box as well, so it gets its native window before the load.
            Assert.NotEqual(IntPtr.Zero, dataText.Handle);
            DataFilesPlexon plx = WriteAndLoadPlx(dataText, 65);
            string current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;   // the dialog proposes "<file>_LFP.txt" beside the working directory
            try
            {
                // The Answerer accepts the file dialog, which keeps the name it proposes,
                // source_LFP.txt in dir.
                using (new Answerer())
                    plx.ExportContinuousDataToTextFile();
            }
            finally
            {
                Environment.CurrentDirectory = current;
            }

            // Each sample value is multiplied by 3000 / 1 / 32768, about 0.0916; the sample 10
            // becomes about 0.916.
            double voltsPerQuantum = 3000.0 / 1 / 32768;
            // Channel 1 is the last of 65 headers: its header index is 64.
            Assert.Equal(new[] { "Channel\tTimestamp\tVoltage", "64\t0\t" + 10 * voltsPerQuantum, "64\t0.001\t" + -20 * voltsPerQuantum, "64\t0.002\t" + 30 * voltsPerQuantum },
                File.ReadAllLines(Path.Combine(dir, "source_LFP.txt")));
        }

        /// <summary>
        /// A JAGA raw stream as the device code writes it: per packet the arrival time (8-byte double),
        /// then the datagram (12-byte header, samples as offset binary). Two channels at 1000 Hz,
        /// 250 samples per channel a packet; the packet with sequence 1000 never arrived. With TTL
        /// acquisition on, each packet ends with its TTL bytes, one bit a sample.
        /// </summary>
        DataJAGA_Dat WriteAndLoadJagaDat(bool ttl = false)
        {
            string name = Path.Combine(dir, "jaga.dat");
            using (var w = new BinaryWriter(File.Create(name)))
            {
                // Each sequence number is the packet's first sample index, 250 apart; 1000 is left
                // out, which gives the one gap.
                foreach (int sequence in new[] { 0, 250, 500, 750, 1250, 1500 })
                {
                    // The arrival time in seconds; each packet's time is its sequence divided by
                    // the 1000 Hz rate, on top of a fixed start.
                    w.Write(1.7e9 + sequence / 1000.0);
                    w.Write(new byte[] { 0, 0, 2, 0 });                      // format 0, 2 channels
                    // With ttl the word is 0x8010, that is 16 with the top bit set; then come 1000
                    // Hz, a zero and the sequence number.
                    w.Write((ushort)(ttl ? 0x8010 : 16)); w.Write((ushort)1000); w.Write((ushort)0); w.Write((ushort)sequence);
                    for (int i = 0; i < 250; i++)
                    {
                        // The values are stored as offset binary, so subtracting 32768 gives back
                        // sequence + i; the first sample of packet 1250 reads as 1250, and the
                        // largest value, 1500 + 249 + 32768, still fits in a ushort.
                        w.Write((ushort)(sequence + i + 32768));             // channel 1
                        w.Write((ushort)(-i + 32768));                       // channel 2
                    }
                    if (ttl)
                        w.Write(new byte[250 / 8 + 1]);
                }
            }

            var reader = new DataJAGA_Dat(null);
            using (var answerer = new Answerer())
            {
                Assert.True(reader.ReadDisplayAllHeaders(new ListBox(), new RichTextBox(), name, new FileBase.SelectiveLoadParameters()));
                // The missing packet makes the reader show a box about data gaps; the load still
                // succeeds.
                Assert.Contains(answerer.Messages, m => m.StartsWith("There are some data gaps"));
            }
            return reader;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void JagaDatLoadsChannelsSamplesAndDataGaps(bool ttl)
        {
            DataJAGA_Dat reader = WriteAndLoadJagaDat(ttl);
            // The counts are indexed by channel ID: nothing at 0, and 6 packets × 250 = 1500
            // samples for each of channels 1 and 2.
            Assert.Equal(new[] { 0, 1500, 1500 }, reader.CurrentReadHeader.ContinuousCounts.Take(3));   // by channel ID, 1 and 2
            List<EphysDataArray.ContinuousBlockInfo> blocks = reader.DataArray.ContinuousChanArray[0].blockArray;
            // One block per packet, each starting at its sequence number, with no block for the
            // missing 1000.
            Assert.Equal(new long[] { 0, 250, 500, 750, 1250, 1500 }, blocks.Select(b => b.TimestampInDaqSamples));
            Assert.Equal(1250, blocks[4].RawQuantizedValues[0]);
            Assert.Equal(-249, reader.DataArray.ContinuousChanArray[1].blockArray[5].RawQuantizedValues[249]);
            // The gap shows up as events, one at 1001 and one at 1250 where the data starts again.
            Assert.Equal(new long[] { 1001 }, reader.DataArray.EventTimestampList[0].Timestamps);
            Assert.Equal(new long[] { 1250 }, reader.DataArray.EventTimestampList[1].Timestamps);
        }

        /// <summary>Saves a loaded file as .plx and loads the saved file.</summary>
        DataFilesPlexon ResaveAsPlxAndLoad(DataStructuresBase data)
        {
            string name = Path.Combine(dir, "saved.plx");
            var plx = new DataFilesPlexon(null);
            using (var answerer = new Answerer())
            {
                Assert.True(data.Resave(name, new FileBase.SelectiveSaveParameters(), false, DataStructuresBase.FileFormats.PLX));
                // The file just saved is read back in the same Answerer block, so its messages can
                // be checked together.
                Assert.True(plx.ReadDisplayAllHeaders(new ListBox(), new RichTextBox(), name, new FileBase.SelectiveLoadParameters()));
                // The loaded file's header keeps the counts it wrote: the writes did not add to them.
                Assert.Equal(plx.CurrentReadHeader.TSCounts, data.CurrentReadHeader.TSCounts);
                // Exactly one box appears: the success message of the save; reading the saved file
                // shows none.
                Assert.Equal(new[] { "Successfully saved file: " + name }, answerer.Messages);
            }
            return plx;
        }

        [Fact]
        public void CsvSavedAsPlxReopensWithTheSameSpikesAndUnits()
        {
            DataFilesCSV csv = ResaveAndLoadCsv(WriteAndLoadPlx(), new FileBase.SelectiveSaveParameters(), new List<string>());
            DataFilesPlexon plx = ResaveAsPlxAndLoad(csv);

            EphysDataArray.Spike[] saved = csv.DataArray.SingleWireArray[0].Spikes.Take(4).ToArray();
            EphysDataArray.SpikeChannel wire = plx.DataArray.SingleWireArray[0];
            // All four spikes of the CSV come through, since the default save options drop
            // nothing.
            Assert.Equal(4, wire.NumTotalReadSpikes);
            Assert.Equal(saved.Select(s => s.TimestampTicks), wire.Spikes.Take(4).Select(s => s.TimestampTicks));
            Assert.Equal(saved.Select(s => s.SortUnitID), wire.Spikes.Take(4).Select(s => s.SortUnitID));
            Assert.Equal(saved[2].RawWaveform, wire.Spikes[2].RawWaveform);
        }

        [Fact]
        public void NexSavedAsPlxReopensWithTheSameSpikesUnitsAndWaveforms()
        {
            var nex = new DataFilesNex(null);
            using (new Answerer())
                Assert.True(nex.ReadDisplayAllHeaders(new ListBox(), new RichTextBox(), WriteNex(), new FileBase.SelectiveLoadParameters()));
            DataFilesPlexon plx = ResaveAsPlxAndLoad(nex);

            // The spike headers take their channel IDs from the NEX wires, 1 and 2.
            Assert.Equal(new[] { 1, 2 }, plx.SpikeHeaderArray.Select(h => h.ChannelID));
            for (int c = 0; c < 2; c++)
            {
                EphysDataArray.SpikeChannel saved = nex.DataArray.SingleWireArray[c], loaded = plx.DataArray.SingleWireArray[c];
                Assert.Equal(saved.NumTotalReadSpikes, loaded.NumTotalReadSpikes);
                Assert.Equal(saved.Spikes.Take(2).Select(s => s.TimestampTicks), loaded.Spikes.Take(2).Select(s => s.TimestampTicks));
                Assert.Equal(saved.Spikes.Take(2).Select(s => s.SortUnitID), loaded.Spikes.Take(2).Select(s => s.SortUnitID));
            }
            // The second spike of wire 2 keeps the NEX waveform points -1, -2 and -3.
            Assert.Equal(new short[] { -1, -2, -3 }, plx.DataArray.SingleWireArray[1].Spikes[1].RawWaveform);
        }

        [Fact]
        public void JagaDatSavedAsPlxReopensWithItsLfpSamples()
        {
            DataJAGA_Dat dat = WriteAndLoadJagaDat();
            DataFilesPlexon plx = ResaveAsPlxAndLoad(dat);

            Assert.Equal(new[] { 1, 2 }, plx.ContinuousHeaderArray.Select(h => h.ChannelID));
            for (int c = 0; c < 2; c++)
            {
                List<EphysDataArray.ContinuousBlockInfo> saved = dat.DataArray.ContinuousChanArray[c].blockArray, loaded = plx.DataArray.ContinuousChanArray[c].blockArray;
                // Block times and sample values are compared over all six blocks, so the gap at
                // 1000 is also kept in the .plx.
                Assert.Equal(saved.Select(b => b.TimestampInDaqSamples), loaded.Select(b => b.TimestampInDaqSamples));
                Assert.Equal(saved.SelectMany(b => b.RawQuantizedValues), loaded.SelectMany(b => b.RawQuantizedValues));
            }
        }
    }
}
