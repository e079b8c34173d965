/*
 * Loads a comma-separated export of a recording into the shared EphysDataArray and header
 * structures used by the rest of the library. ReadDisplayAllHeaders opens the file and has
 * CSVFileHeader.ReadHeader parse the "label,value" records up to the second counted "=" line.
 * ReadChannelHeaders then reads the spike, EEG/LFP and event channel lines that follow and trims
 * the header arrays to the channels actually listed. ScanData then rewinds to the top of the text
 * and lets ReadDataBlockHeader turn each "Spike", "Event" or "EEG/LFP" line into
 * tmpReadDataBlockHeader plus the samples in lineValues, storing timestamps, waveforms and
 * continuous blocks according to the scan mode. The StreamReader sr sits on the binary reader br's
 * stream, so the stream position and sr's buffer must be reset together before each pass. Header
 * text, data listings, progress and memory reports go to the UI through the RichTextBoxes and
 * EventAggregator.
 */
using Accord.Statistics;
using GalmevanLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.Threading;

namespace ClassLibraryShared
{
    public class DataFilesCSV : DataStructuresBase
    {
        /// <summary>
        /// Number of ScanData calls in progress. ScanData returns ScanUnnecessary while it is above
        /// zero, raises it only after PreScan succeeds, and lowers it again on its br == null exit
        /// and in its finally block. A nested call, such as one reached through
        /// Application.DoEvents during a scan, therefore does not start a second pass over the same
        /// reader.
        /// </summary>
        int entries;
        /// <summary>Text reader over the open file; the header and the data lines are read through it.</summary>
        StreamReader sr;
        /// <summary>Samples of the data line most recently read by ReadDataBlockHeader.</summary>
        short[] lineValues = new short[128];
        /// <summary>Set when ReadDataBlockHeader finds no further line.</summary>
        bool reachedEnd;

        /// <summary>
        /// Keeps the data text box for ScanData's printed listing; CurrentReadHeader stays null
        /// until ReadDisplayAllHeaders parses a file.
        /// </summary>
        public DataFilesCSV(RichTextBox rtbDataText)
        {
            rtbData = rtbDataText;
            CurrentReadHeader = null;
        }

        /// <summary>
        /// Opens a file and reads it fully: header records, then channel header lines, then a
        /// ScanData pass that counts and stores the data lines. Only the success path raises the
        /// memory report and the loaded-file event. Header-stage failures close the file, write the
        /// message into rtbHeaderText and return false. After a scan exception the user may instead
        /// choose to keep the partly loaded file.
        /// </summary>
        public override bool ReadDisplayAllHeaders(ListBox availableChannels, RichTextBox rtbHeaderText, string filename, FileBase.SelectiveLoadParameters selectiveLoad)
        {
            // Any previously open file is closed first; if OpenForReading fails, the method
            // returns false before any UI is cleared.
            CloseFile();
            if (!OpenForReading(filename)) return false;

            CurrentReadHeader = new CSVFileHeader();
            // Marks the newly loaded file as unmodified before the channel list and text boxes are
            // cleared.
            EventAggregator.FileChanged = false;
            if (availableChannels != null)
                availableChannels.Items.Clear();
            rtbHeaderText.Clear();
            if (rtbData != null) rtbData.Clear();

            ReasonForStop rstop = ReasonForStop.NotStopped;

            try
            {
                // Read header
                sr = new StreamReader(br.BaseStream);
                // ReadHeader consumes lines from sr up to and including the second counted "="
                // line. ReadChannelHeaders below continues from that same reader position, so
                // these two calls must stay in this order and share this sr.
                if (((CSVFileHeader)CurrentReadHeader).ReadHeader(sr) == false)
                {
                    CloseFile();
                    return false;
                }
                // Rejects a spike channel count outside 0 to 4095 before it is used to size
                // SpikeHeaderArray; ReadChannelHeaders can only lower this count afterwards.
                if (CurrentReadHeader.NumSpikeChannels < 0 || CurrentReadHeader.NumSpikeChannels > 4095)
                {
                    MessageBox.Show("Header has invalid number of spike channels " + CurrentReadHeader.NumSpikeChannels + ", file may be corrupted. Will not read further.");
                    CloseFile();
                    return false;
                }
                // The data array is built from the header as read so far; DataArray.Init below
                // receives the channel header arrays only after ReadChannelHeaders has trimmed
                // them.
                DataArray = new EphysDataArray(CurrentReadHeader);

                // These arrays are sized from the header's counts. ReadChannelHeaders replaces the
                // event array outright and shrinks the other two to the channels that have header
                // lines.
                SpikeHeaderArray = new CSVSpikeChanHeader[CurrentReadHeader.NumSpikeChannels];
                ContinuousHeaderArray = new ContinuousChannelHeader[CurrentReadHeader.NumContinuousChannels];
                EventHeaderArray = new EventHeader[CurrentReadHeader.NumEventChannels];

                // Every spike channel takes the same waveform length and pre-threshold point count
                // from the header's auxiliary values, since ReadSpikeChannelHeader reads neither
                // from the channel lines.
                for (short i = 0; i < CurrentReadHeader.NumSpikeChannels; i++)
                    SpikeHeaderArray[i] = new CSVSpikeChanHeader { NumPointsWaves = CurrentReadHeader.NumPointsWaveAuxiliary, NumPointsPreThreshold = CurrentReadHeader.NumPointsPreThresholdAuxiliary };
                for (short i = 0; i < CurrentReadHeader.NumContinuousChannels; i++) ContinuousHeaderArray[i] = new ContinuousChannelHeader();
                // Fills names, IDs and rates from the channel lines and resets NumSpikeChannels,
                // NumEventChannels and NumContinuousChannels to the trimmed array lengths, so Init
                // and ScanData see counts that match the arrays.
                ReadChannelHeaders();

                if (DataArray.Init(selectiveLoad, CurrentReadHeader, SpikeHeaderArray, EventHeaderArray,
                        ContinuousHeaderArray) == false)
                    return false;

                // Scans read the text from its first line; ReadDataBlockHeader passes over the header lines.
                dataStart = 0;
                // Shows the header as parsed before the scan starts, since the scan can take a
                // while on large files.
                PrintAllHeaders(true, rtbHeaderText);

                try
                {
                    // Lets the window repaint the header text before the long scan begins.
                    Application.DoEvents();

                    // Continuous samples are kept only when selective load asks for them.
                    // Otherwise continuous blocks are still counted but recorded without samples.
                    // ScanData may also downgrade StoreEverything itself for files over
                    // 2,000,000,000 bytes.
                    rstop = ScanData(false, false, false, false, (selectiveLoad.MakeContinuousDataAvailable ? ScanMode.StoreEverything : ScanMode.AllExceptContinuousChannels), null);
                    // ReadHeader clears ChangedCountsFlag. If the scan has set it again, the
                    // header is printed a second time below the note, without clearing the first
                    // printout.
                    if (CurrentReadHeader.ChangedCountsFlag)
                    {
                        rtbHeaderText.AppendText("\r\n\r\nTimestamp/event counts in header are missing or inaccurate.  Counts shown below were obtained by scanning entire file.\n\n");
                        PrintAllHeaders(false, rtbHeaderText);
                    }
                    // A user quit returns false without any further message.
                    if (rstop == ReasonForStop.UserQuit)
                    {
                        return false;
                    }
                    // Error is set only when the user picks Abort on an out-of-range unit; the
                    // file is closed here.
                    if (rstop == ReasonForStop.Error)
                    {
                        MessageBox.Show("Failed to fully read datablocks for file: \"" + filename + "\"\r\nFile may be in use, corrupted, or inaccessible.");
                        CloseFile();
                        return false;
                    }
                }
                catch (Exception e)
                {
                    // Choosing Yes keeps the header and whatever the scan stored, notes the error
                    // in the header text and falls through to the success path below.
                    DialogResult dr = MessageBox.Show("Error: " + e.Message + "\r\nwhile scanning datablocks in file: \"" + filename + "\"\r\n\r\nAttempt to work with file? (This is not guaranteed to work)", "Error", MessageBoxButtons.YesNo);
                    if (dr == DialogResult.No)
                    {
                        CloseFile();
                        return false;
                    }
                    else
                        rtbHeaderText.AppendText("Error reading data blocks : " + e.Message + "\n");
                }
            }
            catch (Exception e)
            {
                // Cleanup after a header failure is itself wrapped, so an error while closing or
                // writing the message cannot escape; the method still returns false.
                try
                {
                    CloseFile();
                    rtbHeaderText.AppendText("Error reading headers : " + e.Message + "\n");
                }
                catch { }

                return false;
            }
            finally
            {
                // Runs on every exit, including the early returns, and scrolls the header text
                // back to its start unless the box has been disposed meanwhile.
                if (!rtbHeaderText.IsDisposed)
                {
                    rtbHeaderText.SelectionStart = 0;
                    rtbHeaderText.ScrollToCaret();
                }
            }

            // Reached only after a completed scan, or after the user chose to continue past a scan
            // exception.
            EventAggregator.TriggerUpdateMemoryReport();
            EventAggregator.OnLoadedPlxFile(this);
            return true;
        }

        /// <summary>
        /// Optionally clears the box itself, then calls the base printer with false. This lets the
        /// second printout after a count change be appended below the first.
        /// </summary>
        public void PrintAllHeaders(bool clearOldInfo, RichTextBox rtb)
        {
            if (clearOldInfo)
                rtb.Clear();

            base.PrintAllHeaders(false, rtb);
        }

        /// <summary>
        /// Reads every data line from the top of the text and, depending on scanMode, counts and
        /// stores spike timestamps and waveforms, event timestamps and continuous blocks in
        /// DataArray. With printText it also streams a listing to rtbData. It returns EndOfFile
        /// after a full pass that ends in PostScan, and UserQuit or Error when stopped early,
        /// without PostScan. It returns ScanUnnecessary while another scan is running, and passes
        /// on PreScan's result when that is not NotStopped.
        /// </summary>
        public override ReasonForStop ScanData(bool printText, bool printWaveformValues, bool printUnsortedUnits, bool printInvalidatedUnits, ScanMode scanMode, EphysDataArray.TrodeGroupID group = null)
        {
            // Event check boxes decide whether an event line appears in the printed listing; a
            // null array shows all events.
            CheckBox[] allCheckBoxes = EventAggregator.CheckBoxEvents;
            ReasonForStop rstop = ReasonForStop.NotStopped;
            if (entries > 0) return ReasonForStop.ScanUnnecessary;

            // PreScan runs before entries is raised, so its early returns need no matching
            // decrement.
            rstop = PreScan(scanMode, group);
            if (rstop != ReasonForStop.NotStopped) return rstop;

            entries++;
            bool errorMessage = false;

            short[] waveformAdBits = new short[128];
            short[] continuousAdBits = null;

            // This exit comes before the try, so it lowers entries itself rather than relying on
            // the finally block.
            if (br == null)
            {
                MessageBox.Show("No data file has been selected or opened");
                entries--;
                return ReasonForStop.UserQuit;
            }

            Stopwatch sw = new Stopwatch();
            sw.Start();
            try
            {
                // Passes on this object are serialized, since the stream position and sr's buffer
                // are shared by every pass and two passes would interleave their reads.
                lock (this)
                {
                    // A trodal-group request is widened to loading every unstored spike channel
                    // when the file is under 500,000,000 bytes or free virtual memory exceeds
                    // twice the file length. For example, a 300,000,000-byte file is always
                    // widened, while a 1,000,000,000-byte file needs more than 2,000,000,000 bytes
                    // free.
                    if (scanMode == ScanMode.StoreTrodalGroup)
                    {
                        // Should change this to be a better estimate of how much RAM will be needed, with some privision for memory fragmentation, etc.
                        // The RAM needed will depend on total number of channels to be stored, which can be changed by Selective Load after scanning has completed
                        if (readFileLength < 500000000 || Tools.GetAvailableVirtualMemory() > (ulong)readFileLength * 2)
                            scanMode = ScanMode.StoreUnstoredSpikeChannels;
                    }

                    // Continuous samples are not stored for files over 2,000,000,000 bytes, but
                    // their blocks are still counted.
                    if (scanMode == ScanMode.StoreEverything && readFileLength > 2000000000) scanMode = ScanMode.AllExceptContinuousChannels;

                    // Text-box calls go through BeginInvoke or Invoke so they run on the control's
                    // own thread.
                    if (printText) rtbData.BeginInvoke(new Clear(rtbData.Clear));

                    // Cleared before the loop, so a stop request left over from an earlier scan
                    // does not end this one at once.
                    StopReadFlag = false;

                    // Tab stops for the seven columns of the listing header appended below.
                    int[] tabs = { 0, 50, 125, 200, 250, 300, 350 };
                    if (printText)
                    {
                        rtbData.Invoke(new MethodInvoker(delegate { rtbData.SelectionTabs = tabs; }));
                        rtbData.BeginInvoke(new Action<string>(rtbData.AppendText), "Index\tticks\tsecs\tType\tID\tunit\tName\n");
                    }

                    // Every scan restarts at the top of the text, so repeated scans see the same
                    // lines.
                    br.BaseStream.Position = dataStart;
                    // DiscardBufferedData drops the text sr read ahead from the old position.
                    // Without it, ReadLine would keep returning lines from wherever the previous
                    // scan or the header read stopped.
                    sr.DiscardBufferedData();

                    StringBuilder screenText = new StringBuilder("");
                    bool alreadyReportedUnusedChannelHeader = false;
                    // The header's last timestamp is overwritten just below, so the final time
                    // always comes from the scan: the largest block timestamp seen, extended to
                    // the last sample of waveform blocks.
                    long finalTimestamp = (long)CurrentReadHeader.LastTimestampTicks;

                    //This can be wrong for continuous timestamps, since Plexon uses the first value in a waveform segment as the timestamp, but that is lower than the push slump timestamp.
                    //We will do a slower scan over the data
                    finalTimestamp = 0;
                    int entriesStoredSinceLastPrintout = 0;
                    // Number of spike channels in DataArray; a spike index at or beyond it is
                    // treated as a channel missing from the header.
                    int totalEntries = DataArray.SingleWireArray.Length;

                    StringBuilder bufferedPrintText = new StringBuilder();
                    try
                    {
                        // One iteration per data line. The counter i drives the progress and
                        // memory checks and is passed to PrintText as the listing index.
                        for (int i = 0; ; i++)
                        {
                            // StopReadFlag is checked once per line, so a stop request takes
                            // effect before the next line is read.
                            if (StopReadFlag == true)
                            {
                                rstop = ReasonForStop.UserQuit;
                                MessageBox.Show("Quitting file read.");
                                break;
                            }
                            // Normal end when no text remains. Trailing lines that are not data
                            // lines instead end through ReadDataBlockHeader returning false with
                            // reachedEnd set.
                            if (sr.EndOfStream)
                            {
                                rstop = ReasonForStop.EndOfFile;
                                break;
                            }
                            // False with reachedEnd clear means a parse failure that
                            // ReadDataBlockHeader has already reported. Either way the pass ends
                            // as EndOfFile, so PostScan still runs on what was read.
                            if (ReadDataBlockHeader() == false)
                            {
                                if (!reachedEnd)
                                    MessageBox.Show("File may be corrupted.  Will not continue reading datablocks, but some header data may still be present.");
                                rstop = ReasonForStop.EndOfFile;
                                break;
                            }
                            long tsTicks = tmpReadDataBlockHeader.GetEntireTimestamp();
                            if (tmpReadDataBlockHeader.Type == DataType.ContinuousWaveform ||
                                tmpReadDataBlockHeader.Type == DataType.SpikeWaveform)
                            {
                                // Waveform blocks end at the first sample's tick plus the sample
                                // count minus one, treating samples as one tick apart; a 32-sample
                                // block at tick 1000 ends at 1031.
                                tsTicks += tmpReadDataBlockHeader.NumberOfWaveforms * tmpReadDataBlockHeader.NumberOfWordsInWaveform - 1;
                            }
                            if (finalTimestamp < tsTicks)
                                finalTimestamp = tsTicks;

                            // ReadDataBlockHeader sets NumberOfWaveforms to 1 whenever a line has
                            // samples, so this product equals the line's sample count.
                            int numWaveformValuesToRead = tmpReadDataBlockHeader.NumberOfWaveforms * tmpReadDataBlockHeader.NumberOfWordsInWaveform;

                            // screenText is flushed whenever the printed-entry count is a multiple
                            // of 5000, including the first line. Off the UI thread a short sleep
                            // lets queued BeginInvoke appends drain.
                            if (entriesStoredSinceLastPrintout % 5000 == 0)
                            {
                                if (printText)
                                {
                                    rtbData.BeginInvoke(new Action<string>(rtbData.AppendText), screenText.ToString());
                                    screenText.Length = 0;

                                    if (rtbData.InvokeRequired) Thread.Sleep(5);//give thread a chance to catch up...
                                }
                            }
                            // Every 500 lines the progress bar gets the byte position over the
                            // file length, and the UI pumps messages. The position includes text
                            // sr has buffered ahead, so it can lead the line being parsed.
                            if (i % 500 == 0)
                            {
                                // update progress bar - it is doubtful that the progress bar itself can be of major timing consequence, but updating only occasionally just to be safe
                                EventAggregator.UpdateProgressBar((double)br.BaseStream.Position / (double)readFileLength);
                                Application.DoEvents();
                                // Every 5000 lines the memory report is refreshed. When available
                                // virtual memory drops below 50,000,000 bytes the user may stop,
                                // and answering No ends the scan as UserQuit without PostScan.
                                if (i % 5000 == 0)
                                {
                                    EventAggregator.TriggerUpdateMemoryReport();
                                    long availableVirtualMemory = (long)Tools.GetAvailableVirtualMemory();
                                    if (availableVirtualMemory < 50000000)
                                    {
                                        DialogResult dr = MessageBox.Show("Available memory is getting low. Continue loading file? (This may fail, and it is recommended you use \"Load Selective\", which allows selective loading of some file components and not others.", "Warning", MessageBoxButtons.YesNo);
                                        if (dr == DialogResult.No)
                                        {
                                            rstop = ReasonForStop.UserQuit;
                                            break;
                                        }
                                    }
                                }
                            }
                            // Both flags start false for each line: valuesWereDisplayed gates
                            // printing of the line, and the store flag decides whether its samples
                            // are kept.
                            bool valuesWereDisplayed = false;
                            bool shouldStoreThisIndividualSpikeOrContinuous = false;
                            int channelID = tmpReadDataBlockHeader.ChannelID;

                            switch (tmpReadDataBlockHeader.Type)
                            {
                                case DataType.SpikeWaveform:
                                case DataType.StereotrodeWaveform:
                                case DataType.TetrodeWaveform:
                                    {
                                        if (tmpReadDataBlockHeader.NumberOfWaveforms == 0 && tmpReadDataBlockHeader.NumberOfWordsInWaveform > 0)
                                        {
                                            tmpReadDataBlockHeader.NumberOfWaveforms = 1;
                                            numWaveformValuesToRead = tmpReadDataBlockHeader.NumberOfWaveforms * tmpReadDataBlockHeader.NumberOfWordsInWaveform;
                                        }

                                        // Files without spike channels skip spike lines entirely;
                                        // they are neither counted, stored nor printed.
                                        if (CurrentReadHeader.NumSpikeChannels > 0)
                                        {
                                            int iChan;
                                            // Channel IDs outside the lookup table map to index
                                            // -1, which is reported below as a channel missing
                                            // from the header.
                                            bool channelIDIsValid = channelID >= 0 && channelID < CurrentReadHeader.getIndexFromSpikeChannelID.Length;
                                            if (channelIDIsValid)
                                                iChan = CurrentReadHeader.getIndexFromSpikeChannelID[channelID];
                                            else
                                                iChan = -1;
                                            // Samples are kept for StoreEverything and
                                            // StoreUnstoredSpikeChannels. For a trodal group they
                                            // are kept only if the group contains this wire, and
                                            // for a single channel only if the selected wire has
                                            // this ID. group must be non-null for those last two
                                            // modes.
                                            shouldStoreThisIndividualSpikeOrContinuous =
                                                scanMode == ScanMode.StoreEverything ||
                                                (scanMode == ScanMode.StoreTrodalGroup && DataArray.TrodeArray[group.TrodalGroupIndex].ContainsWireID((short)channelID)) ||
                                                (scanMode == ScanMode.StoreSingleChannelSpikes && DataArray.SingleWireArray[((EphysDataArray.WireID)group).GetWireIndex()].ChannelID == channelID) ||
                                                scanMode == ScanMode.StoreUnstoredSpikeChannels;

                                            // don't bother loading waveform if we already have loaded waveforms for that channel
                                            if (shouldStoreThisIndividualSpikeOrContinuous && iChan >= 0 && iChan < totalEntries && DataArray.SingleWireArray[iChan].HaveStoredSpikeWaveforms)
                                            {
                                                // A channel whose waveforms were already stored by
                                                // an earlier pass is not stored again.
                                                shouldStoreThisIndividualSpikeOrContinuous = false;
                                            }

                                            if (numWaveformValuesToRead > 0)
                                            {
                                                try
                                                {
                                                    if (shouldStoreThisIndividualSpikeOrContinuous || printWaveformValues)
                                                    {
                                                        // waveformAdBits grows to fit the longest waveform
                                                        // seen and is reused across lines; only the first
                                                        // numWaveformValuesToRead entries belong to the
                                                        // current line.
                                                        if (numWaveformValuesToRead >= waveformAdBits.Length)
                                                            waveformAdBits = new short[numWaveformValuesToRead];
                                                        for (int ib = 0; ib < numWaveformValuesToRead; ib++)
                                                            waveformAdBits[ib] = lineValues[ib];
                                                    }
                                                }
                                                catch (System.IO.IOException)
                                                {
                                                    MessageBox.Show("File appears to be truncated.");
                                                    rstop = ReasonForStop.EndOfFile;
                                                    break;
                                                }
                                            }
                                            // The spike, slow-channel and unknown-type warnings
                                            // share one flag, so at most one of these is shown per
                                            // scan. The line is still marked for printing.
                                            if (iChan < 0 || iChan >= totalEntries)
                                            {
                                                // problem - index not in array table - may be corrupted, and indicate wrong file version
                                                if (!alreadyReportedUnusedChannelHeader)
                                                    MessageBox.Show("Warning: Found spike data block with channel ID " + channelID + ", which is not listed in header.");

                                                alreadyReportedUnusedChannelHeader = true;
                                                valuesWereDisplayed = true;
                                            }
                                            else
                                            {
                                                // Units -1 (invalidated) through 7 are accepted.
                                                // ReadDataBlockHeader maps letters from "a" upward
                                                // to 1 onward, so "g" gives 7 and "h" gives 8, which
                                                // is rejected.
                                                if (tmpReadDataBlockHeader.Unit >= -1 && tmpReadDataBlockHeader.Unit < 8)
                                                {
                                                    EphysDataArray.SpikeChannel spikeChannel = DataArray.SingleWireArray[iChan];
                                                    // Timestamps are counted only while
                                                    // HaveCountedSpikes is unset; once it is set, later
                                                    // passes only add waveforms.
                                                    if (!spikeChannel.HaveCountedSpikes)
                                                    {
                                                        // The first spike on a channel sets its trodalness
                                                        // from the line's type. This reader only ever
                                                        // produces DataType.SpikeWaveform for spike lines.
                                                        if (spikeChannel.NumTotalReadSpikes == 0)
                                                            spikeChannel.Trodalness = GetTrodalnessFromType(tmpReadDataBlockHeader.Type);

                                                        // The spike array is sized once, from the header's
                                                        // total count for this channel ID.
                                                        if (spikeChannel.Spikes == null)
                                                        {
                                                            spikeChannel.Spikes = new EphysDataArray.Spike[CurrentReadHeader.GetTotalSpikeCount(channelID)];
                                                        }
                                                        // The last argument tells the channel whether a
                                                        // waveform accompanies this timestamp.
                                                        spikeChannel.StoreSpikeTimestamp(tmpReadDataBlockHeader.Unit, tmpReadDataBlockHeader.GetEntireTimestamp(), numWaveformValuesToRead > 0);
                                                    }
                                                    // Waveforms are stored even when timestamps were
                                                    // counted earlier, so a later pass can add waveforms
                                                    // to a channel first loaded without them.
                                                    if (shouldStoreThisIndividualSpikeOrContinuous)
                                                        spikeChannel.StoreSpikeWaveform(tmpReadDataBlockHeader.Unit, waveformAdBits, numWaveformValuesToRead);
                                                }
                                                else if (errorMessage == false)
                                                {
                                                    // Abort ends the scan as Error after this line,
                                                    // Ignore suppresses further prompts for this scan,
                                                    // and Retry simply moves on. In every case this
                                                    // spike is not stored.
                                                    DialogResult dr = MessageBox.Show("Warning: Found spike data block with unit ID " + tmpReadDataBlockHeader.Unit + ", which is not listed in allowed range (0-7).  File may be corrupted. Stop, continue, or ignore error?", "Error", MessageBoxButtons.AbortRetryIgnore);
                                                    if (dr == DialogResult.Abort)
                                                        rstop = ReasonForStop.Error;
                                                    else if (dr == DialogResult.Ignore)
                                                        errorMessage = true;
                                                }
                                                // Lines for listed channels are marked for printing
                                                // whether or not their unit was accepted.
                                                valuesWereDisplayed = true;
                                            }
                                        }
                                    }
                                    break;
                                case DataType.Event:
                                    // With no event channels, event lines are skipped with
                                    // continue, bypassing both printing and the Error check for
                                    // that line.
                                    if (CurrentReadHeader.NumEventChannels == 0)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        int iEvent;
                                        // Event IDs outside the lookup table leave iEvent at -1
                                        // and are neither counted, stored nor printed.
                                        if (channelID >= 0 && channelID < CurrentReadHeader.getIndexFromEventChannelID.Length)
                                        {
                                            iEvent = CurrentReadHeader.getIndexFromEventChannelID[channelID];
                                            // An ID inside the table but without a header gets one
                                            // created through AddEventHeader and is then looked up
                                            // again.
                                            if (iEvent < 0)
                                            {
                                                MessageBox.Show("Warning: Found event ID " + channelID + " not listed in header.  Will attempt to create new header entry. Resaving file should fix this.");
                                                AddEventHeader(channelID, "");
                                                iEvent = CurrentReadHeader.getIndexFromEventChannelID[channelID];
                                                alreadyReportedUnusedChannelHeader = true;
                                                valuesWereDisplayed = true;
                                            }
                                            else
                                                valuesWereDisplayed = true;
                                            // An unchecked event check box hides this event from
                                            // the listing but does not stop it being counted.
                                            if (iEvent >= 0 && allCheckBoxes != null && iEvent < allCheckBoxes.Length && allCheckBoxes[iEvent].Checked == false) valuesWereDisplayed = false;
                                            // Counting and storing happen only while the event
                                            // counts are not yet marked valid, so a repeat pass
                                            // does not count events twice.
                                            if (DataArray.EventAndContinuousCounts.EventCountsValid == false)
                                            {
                                                if (iEvent >= 0 && iEvent < DataArray.EventAndContinuousCounts.NumCountedEvents.Length)
                                                    ++DataArray.EventAndContinuousCounts.NumCountedEvents[iEvent];

                                                DataArray.StoreEventTimestamp(iEvent, tmpReadDataBlockHeader.GetEntireTimestamp());
                                            }
                                        }
                                        else
                                            iEvent = -1;
                                    }
                                    break;
                                case DataType.ContinuousWaveform:
                                    // Without continuous channels the line is dropped; it reaches
                                    // the print step with valuesWereDisplayed still false.
                                    if (CurrentReadHeader.NumContinuousChannels == 0)
                                    {
                                        break;
                                    }
                                    else 
                                    {
                                        long fileLocationOfFirstSample = br.BaseStream.Position;
                                        int iSlowChan;
                                        // IDs outside the slow-channel table map to -1; only
                                        // indices 0 through 1023 are handled below.
                                        if (channelID >= 0 && channelID < CurrentReadHeader.getIndexFromSlowChannelID.Length)
                                            iSlowChan = CurrentReadHeader.getIndexFromSlowChannelID[channelID];
                                        else
                                            iSlowChan = -1;

                                        // problem - index not in array table - may be corrupted, and indicate wrong file version
                                        if (iSlowChan >= 0 && iSlowChan < 1024)
                                        {
                                            // note, in rare cases, there can be more data blocks than were indicated in the file header
                                            // so we do NOT fix numChannelHeadersUsed_inUse because in this case we would fix the wrong channel
                                            DataArray.EventAndContinuousCounts.AddContinuousBlockCount(iSlowChan, numWaveformValuesToRead);

                                            // note, in some rare cases (created by OmniPlex during recording?), we get data block which do not have NumberOfWordsInWaveform, but DO have
                                            // actual values (negative number?). Thia means NumberOfdataBlocksInChannelOfUnknownWaveformSize is wrongly too low, and numContinuousSamplesActuallyFound_inUse will then be wrongly too high
                                            // This does not happen very often though, so we will just ignore it.  It is probably not worth the unpredictable amount of time and memory to fix.

                                            short minSampleInThisBlock = short.MaxValue;
                                            // Min and max start at the opposite extremes; when
                                            // samples are not stored, they are passed on
                                            // unchanged.
                                            short maxSampleInThisBlock = short.MinValue;

                                            // valuesWereDisplayed is still false at this point for
                                            // continuous lines, so samples are stored only under
                                            // StoreEverything.
                                            shouldStoreThisIndividualSpikeOrContinuous = printText && valuesWereDisplayed ||
                                                                        scanMode == ScanMode.StoreEverything;

                                            if (numWaveformValuesToRead > 0)
                                            {
                                                try
                                                {
                                                    if (shouldStoreThisIndividualSpikeOrContinuous)
                                                    {
                                                        // Each stored block gets its own new array, which
                                                        // goes to StoreContinuousBlock with that block,
                                                        // unlike the reused waveform buffer.
                                                        continuousAdBits = new short[numWaveformValuesToRead];
                                                        unsafe
                                                        {
                                                            fixed (short* continuousAdBitsPtr = continuousAdBits)
                                                            {
                                                                short* continuousAdBitsPtrCopy = continuousAdBitsPtr;
                                                                // Copies the parsed samples while tracking the
                                                                // block's largest and smallest value; samples 5, -3
                                                                // and 12 give max 12 and min -3.
                                                                for (int ib = 0; ib < numWaveformValuesToRead; ib++)
                                                                {
                                                                    short val = lineValues[ib];
                                                                    *continuousAdBitsPtrCopy++ = val;
                                                                    if (val > maxSampleInThisBlock)
                                                                        maxSampleInThisBlock = val;
                                                                    if (val < minSampleInThisBlock)
                                                                        minSampleInThisBlock = val;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (System.IO.IOException)
                                                {
                                                    MessageBox.Show("File appears to be truncated.");
                                                    rstop = ReasonForStop.EndOfFile;
                                                    break;
                                                }
                                            }

                                            // Timestamp, rate, samples and min/max are recorded
                                            // only while continuous counts are not yet valid; the
                                            // block count above is added on every pass.
                                            if (DataArray.EventAndContinuousCounts.ContinuousCountsValid == false)
                                                DataArray.StoreContinuousBlock(iSlowChan, (short)channelID, tmpReadDataBlockHeader.NumberOfWordsInWaveform,
                                                    fileLocationOfFirstSample,
                                                    tmpReadDataBlockHeader.GetEntireTimestamp(),
                                                    ContinuousHeaderArray[iSlowChan].ExactAdFrequency, shouldStoreThisIndividualSpikeOrContinuous ? continuousAdBits : null
                                                    ,
                                                    maxSampleInThisBlock, minSampleInThisBlock
                                                    );
                                        }
                                        else
                                        {
                                            // An unlisted slow channel is warned about once per
                                            // scan and not stored.
                                            if (!alreadyReportedUnusedChannelHeader)
                                                MessageBox.Show("Warning: Found slow data block with channel ID " + channelID + " not listed in header.  Will not be displayed.");
                                            alreadyReportedUnusedChannelHeader = true;
                                        }
                                        break;
                                    }
                                // Any other type is reported once through the shared flag and is
                                // otherwise ignored.
                                default:
                                    {
                                        if (!alreadyReportedUnusedChannelHeader)
                                            MessageBox.Show("Warning: found unrecognized event type " + tmpReadDataBlockHeader.Type);
                                        alreadyReportedUnusedChannelHeader = true;
                                        channelID = 0;
                                        break;
                                    }
                            }

                            if (printText)
                            {
                                // Only lines that PrintText returns true for are posted to rtbData
                                // and counted toward the 5000-entry flush.
                                if (valuesWereDisplayed && PrintText(ref bufferedPrintText, i, waveformAdBits, continuousAdBits, printUnsortedUnits, printInvalidatedUnits, printWaveformValues))
                                {
                                    rtbData.BeginInvoke(new Action<string>(rtbData.AppendText), bufferedPrintText.ToString());
                                    bufferedPrintText.Clear();
                                    entriesStoredSinceLastPrintout++;
                                }
                            }
                            // Set only by the Abort choice on an out-of-range unit.
                            if (rstop == ReasonForStop.Error)
                                break;

                        } 
                        // Resets the progress bar after a normal loop exit; an exception resets it
                        // in the catch instead.
                        EventAggregator.UpdateProgressBar(0.0f);

                        // Only EndOfFile goes on to PostScan. UserQuit and Error return here and
                        // still lower entries in the finally block.
                        if (rstop != ReasonForStop.EndOfFile)
                            return rstop;
                    }
                    catch (Exception e)
                    {
                        // Any unexpected exception, including one from UI or storage calls, ends
                        // the scan as Error without PostScan.
                        MessageBox.Show("Error: \"" + e.Message + "\" while reading data blocks. Cannot load file.");
                        EventAggregator.UpdateProgressBar(0.0d);
                        return ReasonForStop.Error;
                    }

                    sw.Stop();
                    // PostScan gets the scanned final timestamp and the elapsed time of the whole
                    // pass.
                    PostScan(scanMode, group, finalTimestamp, sw.ElapsedMilliseconds);

                    if (screenText.Length > 0)
                    {
                        if (printText)
                            rtbData.BeginInvoke(new Action<string>(rtbData.AppendText), screenText.ToString());
                    }
                    if (rtbData != null)
                        rtbData.BeginInvoke(new MethodInvoker(delegate { rtbData.Refresh(); }));
                    StopReadFlag = false;
                }
                EventAggregator.TriggerUpdateMemoryReport();
                return rstop;
            }
            finally
            {
                // Every return inside the try passes through here, so entries drops back and the
                // status text is cleared.
                entries--;
                EventAggregator.TriggerSetStatusText("");
            }
        }

        /// <summary>
        /// Re-reads one continuous block's samples from FileLocation as consecutive 16-bit binary
        /// values through br, and recomputes the block's min and max. Returns false after a message
        /// on any exception, such as reading past the end of the stream.
        /// </summary>
        public override bool ReadContinuousChannelData(EphysDataArray.ContinuousBlockInfo continuousBlockInfo)
        {
            try
            {
                br.BaseStream.Seek(continuousBlockInfo.FileLocation, SeekOrigin.Begin);
                // allocate more arrays

                if (continuousBlockInfo.RawQuantizedValues == null)
                {
                    // A missing sample buffer is allocated at NumSamples.
                    continuousBlockInfo.RawQuantizedValues = new short[continuousBlockInfo.NumSamples];
                }
                else
                {
                    // An existing buffer is refilled, so min and max restart from the opposite
                    // extremes before the loop compares against them.
                    continuousBlockInfo.MaxSampleValueInBlock = short.MinValue;
                    continuousBlockInfo.MinSampleValueInBlock = short.MaxValue;
                }
                unsafe
                {
                    fixed (short* adBitArrayPtr = continuousBlockInfo.RawQuantizedValues)
                    {
                        // The pointers write straight into the block's double-typed max and min
                        // fields; each short sample widens to double when compared and assigned.
                        fixed (double* maxSampleInThisBlockPtr = &continuousBlockInfo.MaxSampleValueInBlock, minSampleInThisBlockPtr = &continuousBlockInfo.MinSampleValueInBlock)
                        {
                            short* adBitArrayPtrCopy = adBitArrayPtr;
                            for (int ib = 0; ib < continuousBlockInfo.NumSamples; ib++)
                            {
                                // BinaryReader.ReadInt16 reads a little-endian two-byte value and
                                // advances the stream from the seek position.
                                short val = br.ReadInt16();
                                *adBitArrayPtrCopy++ = val;
                                if (val > *maxSampleInThisBlockPtr)
                                    *maxSampleInThisBlockPtr = val;
                                if (val < *minSampleInThisBlockPtr)
                                    *minSampleInThisBlockPtr = val;
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("Error " + e.Message + " reading sample data");
                return false;
            }
        }

        /// <summary>
        /// Parses one spike channel line into the slot of sha chosen by its channel ID. Values sit
        /// at fields 1, 3, 5 and 7 (name, channel ID, reference ID, threshold), and the fields
        /// between them are not checked. Returns false when the line is not a spike channel line.
        /// Throws on a field count other than 8, a non-integer value, or an ID outside 1 to
        /// sha.Length.
        /// </summary>
        public bool ReadSpikeChannelHeader(SpikeChanHeader[] sha, string s)
        {
            string[] fields = s.Split(',');
            if (fields[0].StartsWith("Spike channel name") == false)
            {
                return false;
            }
            if (fields.Length != 8) throw new Exception("Error: spike channel header has " + fields.Length + " elements instead of 8");
            int chanID;
            // int.TryParse accepts the spaces that follow commas, so " 3" parses; the name, by
            // contrast, is trimmed explicitly.
            if (!int.TryParse(fields[3], out chanID))
                throw new Exception("Error: spike channel header has non-integer channel ID \"" + fields[3] + "\"");
            // IDs are one-based: with sha.Length 4, ID 3 fills sha[2] and ID 5 throws. A repeated
            // ID overwrites the same slot, and ReadChannelHeaders drops any slot whose Name is
            // still null.
            if (chanID < 1 || chanID > sha.Length)
                throw new Exception("Error: spike channel header has channel ID " + chanID + " outside the range of channels in the header");
            SpikeChanHeader shah = sha[chanID - 1];

            shah.Name = fields[1].Trim();
            shah.ChannelID = chanID;
            if (!int.TryParse(fields[5], out shah.RefID))
                throw new Exception("Error: spike channel header for channel " + chanID + " has non-integer reference ID \"" + fields[5] + "\"");
            // The gain is fixed at 1 and the signal name is empty because the line holds neither.
            shah.ChannelSpecificGain = 1;
            shah.SigName = "";
            if (!int.TryParse(fields[7], out shah.Threshold))
                throw new Exception("Error: spike channel header for channel " + chanID + " has non-integer threshold \"" + fields[7] + "\"");
            return true;
        }

        /// <summary>
        /// Reads one event header through the binary reader br: a name via ReadString of length 32,
        /// then a 32-bit ID. Two further ReadString calls of 128 and 132 only advance the reader,
        /// since their results are discarded.
        /// </summary>
        public override void ReadEventHeader(int chan)
        {
            EventHeaderArray[chan].Name = ReadString(br, 32);
            EventHeaderArray[chan].EventID = br.ReadInt32();
            ReadString(br, 128);
            ReadString(br, 132);
        }

        /// <summary>
        /// Fills the first header in cchArray whose Name is still null from an EEG/LFP channel
        /// line, with values at fields 1, 3, 5 and 7. Returns false for other lines, for lines with
        /// fewer than 8 fields, or when every header already has a name, so extra lines are
        /// ignored. Non-numeric values throw from Parse.
        /// </summary>
        public bool ReadContinuousChannelHeader(string s, ContinuousChannelHeader[] cchArray)
        {
            string[] fields = s.Split(',');
            // Headers are filled in the order of their lines: name, ID, approximate rate, exact rate.
            int index = Array.FindIndex(cchArray, h => h.Name == null);
            if (fields[0].StartsWith("EEG/LFP channel name") == false || fields.Length < 8 || index < 0)
            {
                return false;
            }
            ContinuousChannelHeader cch = cchArray[index];
            cch.Name = fields[1].Trim();
            // int.Parse and double.Parse allow surrounding spaces. The exact rate is what ScanData
            // later passes to StoreContinuousBlock for this channel.
            cch.ChannelID = int.Parse(fields[3]);
            cch.AdSampleRateApproximate = int.Parse(fields[5]);
            cch.ExactAdFrequency = double.Parse(fields[7]);
            cch.ChannelSpecificGain = 1;
            // default - assume all channels are enabled
            cch.Enabled = 1;
            return true;
        }

        /// <summary>
        /// Reads the channel header lines that follow the file header. Only channels with a header
        /// line are kept; events the writer left unnamed take their IDs from the header's count lines.
        /// </summary>
        private void ReadChannelHeaders()
        {
            // Named events are collected here; the final event header array is built from this
            // list, not from the array allocated earlier.
            List<EventHeader> events = new List<EventHeader>();
            string s;
            // Stops at the first line beginning "Data type", which is consumed, or at end of text.
            // The two parsers' return values are ignored, but their exceptions reach the outer
            // catch in ReadDisplayAllHeaders.
            while ((s = sr.ReadLine()) != null && !s.StartsWith("Data type"))
            {
                string[] fields = s.Split(',');
                // Spike lines go to their ID slot and EEG/LFP lines to the next free continuous
                // header. Event name lines with at least four fields become event headers named by
                // field 1, with the ID taken from the last field.
                if (fields[0].StartsWith("Spike channel name"))
                    ReadSpikeChannelHeader(SpikeHeaderArray, s);
                else if (fields[0].StartsWith("EEG/LFP channel name"))
                    ReadContinuousChannelHeader(s, ContinuousHeaderArray);
                else if (fields[0].StartsWith("Event channel name") && fields.Length >= 4)
                    events.Add(new EventHeader(fields[1].Trim(), int.Parse(fields[fields.Length - 1])));
            }
            // IDs with a positive count in the header's event records but no name line get a
            // generated name: EVCounts[3] = 12 with no line for ID 3 adds "Event3". Two name lines
            // with the same ID both stay.
            for (int id = 0; id < CurrentReadHeader.EVCounts.Length; id++)
                if (CurrentReadHeader.EVCounts[id] > 0 && !events.Exists(e => e.EventID == id))
                    events.Add(new EventHeader("Event" + id, id));
            // Headers without a Name are dropped, and the counts are reset to the trimmed lengths
            // so later loops over the channel counts stay within the arrays.
            EventHeaderArray = events.ToArray();
            SpikeHeaderArray = SpikeHeaderArray.Where(h => h.Name != null).ToArray();
            ContinuousHeaderArray = ContinuousHeaderArray.Where(h => h.Name != null).ToArray();
            CurrentReadHeader.NumSpikeChannels = SpikeHeaderArray.Length;
            CurrentReadHeader.NumEventChannels = EventHeaderArray.Length;
            CurrentReadHeader.NumContinuousChannels = ContinuousHeaderArray.Length;
        }

        /// <summary>
        /// Reads the next data line as the CSV writer writes it: "Spike, time, channel, unit[,samples]",
        /// "Event, time, ID[, name]" or "EEG/LFP, time, channel[,samples]". Other lines are passed
        /// over. A time with a decimal point is in seconds and is turned back into ticks.
        /// </summary>
        public override bool ReadDataBlockHeader()
        {
            try
            {
                string[] fields;
                do
                {
                    // Reads past any line that is not a data line, meaning one with fewer than
                    // three fields or a first field not exactly "Spike", "Event" or "EEG/LFP".
                    // Header lines such as "Spike channel name,..." fail the exact match, which is
                    // how a scan starting at the top skips the header.
                    string s = sr.ReadLine();
                    // reachedEnd lets ScanData tell running out of text apart from a parse
                    // failure.
                    reachedEnd = (s == null);
                    if (reachedEnd)
                        return false;
                    fields = s.Split(',');
                } while (fields.Length < 3 || (fields[0] != "Spike" && fields[0] != "Event" && fields[0] != "EEG/LFP"));

                // EEG/LFP is the remaining case, since the loop above admits only three first
                // fields.
                tmpReadDataBlockHeader.Type = (fields[0] == "Spike") ? DataType.SpikeWaveform : (fields[0] == "Event") ? DataType.Event : DataType.ContinuousWaveform;
                string time = fields[1].Trim();
                // A time with a decimal point is seconds times ADFrequency, rounded, so "1.5" at
                // 40000 Hz gives 60000 ticks. A time without one is taken as ticks directly.
                tmpReadDataBlockHeader.SetTimestamp(time.Contains(".") ? (long)Math.Round(double.Parse(time) * CurrentReadHeader.ADFrequency) : long.Parse(time));
                // short.Parse throws on a non-numeric or out-of-range ID, which the catch reports
                // and turns into false.
                tmpReadDataBlockHeader.ChannelID = short.Parse(fields[2]);
                tmpReadDataBlockHeader.Unit = 0; // 0 = unsorted
                int firstSample = 3;
                if (tmpReadDataBlockHeader.Type == DataType.SpikeWaveform)
                {
                    string unit = fields[3].Trim();
                    // "unsorted" is 0, "invalidated" is -1, and otherwise the first letter counts
                    // from "a" as 1, so "c" gives 3. A spike line with only three fields throws on
                    // fields[3] and is reported as a read error.
                    tmpReadDataBlockHeader.Unit = (short)((unit == "unsorted") ? 0 : (unit == "invalidated") ? -1 : unit[0] - 'a' + 1);
                    firstSample = 4;
                }
                else if (tmpReadDataBlockHeader.Type == DataType.Event)
                    firstSample = fields.Length; // the rest is the event name
                // Events therefore have no samples, while spike samples start at field 4 and
                // EEG/LFP samples at field 3; "EEG/LFP, 0.5, 2, 10, 11, 12" yields three samples.
                int numSamples = Math.Max(0, fields.Length - firstSample);
                // lineValues only ever grows, so entries past numSamples may hold an earlier
                // longer line's values; callers read only NumberOfWordsInWaveform of them.
                if (numSamples > lineValues.Length)
                    lineValues = new short[numSamples];
                for (int i = 0; i < numSamples; i++)
                    lineValues[i] = short.Parse(fields[firstSample + i]);
                // Every data line counts as one waveform of numSamples words, or as none when it
                // has no samples.
                tmpReadDataBlockHeader.NumberOfWaveforms = (short)(numSamples > 0 ? 1 : 0);
                tmpReadDataBlockHeader.NumberOfWordsInWaveform = numSamples;
            }
            catch (Exception e)
            {
                // A parse failure shows this message and returns false with reachedEnd false, so
                // ScanData also warns of corruption and stops.
                MessageBox.Show("Error: \"" + e.Message + "\"\r\nwhile reading data block header");
                return false;
            }
            return true;
        }


        /// <summary>
        /// Returns true at the first positive timestamp or waveform count over each spike channel's
        /// unit types, or the first positive value among the first NumEventChannels entries of
        /// EVCounts. Returns false when all are zero or there are no channels.
        /// </summary>
        public bool HaveCounts()
        {
            int numSpikeChannels = CurrentReadHeader.NumSpikeChannels;
            int[,] TSCounts = CurrentReadHeader.TSCounts;
            int[,] WFCounts = CurrentReadHeader.WFCounts;
            for (int index = 0; index < numSpikeChannels; ++index)
            {
                int numUnitTypes = SpikeHeaderArray[index].NUnitTypes;
                for (int i = 0; i < numUnitTypes; ++i)
                {
                    if (TSCounts[index, i] > 0 || WFCounts[index, i] > 0)
                        return true;
                }
            }
            int numEventChannels = CurrentReadHeader.NumEventChannels;
            int[] EVCounts = CurrentReadHeader.EVCounts;
            for (int index = 0; index < numEventChannels; ++index)
            {
                if (EVCounts[index] > 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Header parsed from the text records at the top of a CSV file; it reuses the Plexon
        /// header's fields and count array sizes.
        /// </summary>
        public class CSVFileHeader : FileHeader
        {
            /// <summary>
            /// Parses with int.TryParse, which accepts surrounding spaces, and returns defaultVal
            /// on failure; GetInt(" 12") is 12 and GetInt("n/a", 1) is 1.
            /// </summary>
            private static int GetInt(string s, int defaultVal = 0)
            {
                int result;
                if (!int.TryParse(s, out result))
                    result = defaultVal;
                return result;
            }

            /// <summary>
            /// Same as GetInt, for doubles.
            /// </summary>
            private static double GetDouble(string s, double defaultVal = 0)
            {
                double result;
                if (!double.TryParse(s, out result))
                    result = defaultVal;
                return result;
            }

            /// <summary>
            /// Parameterless construction, used when reading; Init sizes the count arrays that
            /// ReadHeader then fills.
            /// </summary>
            public CSVFileHeader() : base()
            {
                Init();
            }
            /// <summary>
            /// Builds a header from explicit values. The two point counts go into the auxiliary
            /// fields that ReadDisplayAllHeaders copies into each spike channel header.
            /// </summary>
            public CSVFileHeader(double adfreq, int numSpikeChans, int numEventchans, int numSlowchans, int numPointsWave, int numPointsPreThreshold, byte bitsPerData, ushort spikeMagnitudeMV, ushort slowMagnitudeMV, ushort preAmpGain,
                byte widebandOverheadBits, byte trodalness, string comment, DateTime startTime)
                : base(adfreq, numSpikeChans, numEventchans, numSlowchans, bitsPerData, spikeMagnitudeMV, slowMagnitudeMV, preAmpGain,
                widebandOverheadBits, trodalness, comment, startTime)
            {
                this.NumPointsWaveAuxiliary = numPointsWave;
                this.NumPointsPreThresholdAuxiliary = numPointsPreThreshold;
            }

            /// <summary>
            /// Count array sizes come from DataFilesPlexon.PlxGlobals, so EVCounts.Length bounds
            /// the event IDs that ReadHeader stores and that ReadChannelHeaders checks.
            /// </summary>
            protected override void Init()
            {
                MagicNumber = 1480936528u;
                Version = 200;
                Comment = "";
                Init(DataFilesPlexon.PlxGlobals.MaxChansInTSCountArray, DataFilesPlexon.PlxGlobals.MaxEventTypesInEVCountArray, 256);
            }

            /// <summary>
            /// Reads in file header represented by plx into PlxFileHeader object.
            /// </summary>
            public bool ReadHeader(System.IO.StreamReader sr)
            {
                try
                {
                    string s;
                    // Counts "=" lines; the second counted one ends the header.
                    int equalRecords = 0;
                    // Index of the line just read, starting at 0.
                    int iLine = -1;
                    // Never changed below, so the test on "=" lines reduces to iLine > 1: an "="
                    // line in the first two lines is not counted.
                    int lastHeaderCommentIndex = -1;
                    // A zero trodalness defaults to 1, and a "Trodalness" record can still
                    // override it.
                    if (Trodalness == 0)
                        Trodalness = 1;

                    while (true)
                    {
                        s = sr.ReadLine();
                        // End of text before the second counted "=" line still returns true, but
                        // it skips clearing ChangedCountsFlag.
                        if (s == null) return true;
                        iLine++;

                        if (s.StartsWith("="))
                        {
                            if (iLine > lastHeaderCommentIndex + 2) // header records are in blocks of 3
                            {
                                equalRecords++;
                                if (equalRecords >= 2)
                                    break;
                            }
                            continue;
                        }
                        // Lines starting with a space are skipped.
                        if (s.StartsWith(" "))
                        {
                            continue;
                        }

                        // Records are "label,value,...", and lines with fewer than two fields are
                        // skipped. Labels are matched by prefix in the order below, so an earlier
                        // prefix wins over a later branch.
                        string[] fields = s.Split(',');
                        if (fields == null) continue;
                        if (fields.Length < 2) continue;
                        string recordType = fields[0];
                        string value = fields[1];
                        // Sample rate sets WaveformFreq and ADFrequency; ReadDataBlockHeader uses
                        // ADFrequency to turn times in seconds into ticks.
                        if (recordType.StartsWith("Sample rate"))
                        { WaveformFreq = ADFrequency = GetInt(value); }
                        else if (recordType.StartsWith("Number of spike channels")) // check smaller first, some sub-strings of larger ones (and this avoids extra comparison for common ones)
                        { NumSpikeChannels = GetInt(value); }
                        else if (recordType.StartsWith("Number of event channels"))
                        { NumEventChannels = GetInt(value); }
                        else if (recordType.StartsWith("Number of EEG"))//actually should be "Number of continuous channels:" but we can't read from files
                        { NumContinuousChannels = GetInt(value); }
                        else if (recordType.StartsWith("Points per spike waveform"))
                        { NumPointsWaveAuxiliary = GetInt(value); }
                        else if (recordType.StartsWith("Spike wave points pre-threshold"))// could have slightly different text to break up double spaces?
                        { NumPointsPreThresholdAuxiliary = GetInt(value); }
                        else if (recordType.StartsWith("Recording Date"))
                        {
                            // The date is month/day/year, as the writer puts it. Parts that fail to
                            // parse default to 1, 1 and 1900. Any count other than 3 parts leaves
                            // the date as it was.
                            string[] dateParts = value.Split('/');
                            if (dateParts.Length == 3)
                            {
                                Month = GetInt(dateParts[0], 1);
                                Day = GetInt(dateParts[1], 1);
                                Year = GetInt(dateParts[2], 1900);
                            }
                        }
                        else if (recordType.StartsWith("Recording Time"))
                        {
                            // hours:minutes:seconds.milliseconds
                            string[] timeParts = value.Split(':', '.');
                            // Splitting on both ":" and "." turns "12:34:56.789" into 12, 34, 56
                            // and 789. Fewer than three parts leaves the time unchanged.
                            if (timeParts.Length >= 3)
                            {
                                Hour = GetInt(timeParts[0], 0);
                                Minute = GetInt(timeParts[1], 0);
                                Second = GetInt(timeParts[2], 0);
                                if (timeParts.Length >= 4) // again, these mat not be included
                                    StartTimeMilliseconds = (ushort)GetInt(timeParts[3], 0);
                            }
                        }
                        else if (recordType.StartsWith("Event channel"))
                        {
                            // "Event channel, ID, total items, count"
                            int id = GetInt(value, -1);
                            // Counts are kept by event ID. A record is ignored if its ID is
                            // negative, non-numeric (GetInt gives -1) or beyond EVCounts, or if it
                            // has fewer than four fields.
                            if (id >= 0 && id < EVCounts.Length && fields.Length >= 4)
                                EVCounts[id] = GetInt(fields[3]);
                        }
                        else if (recordType.StartsWith("Last timestamp in ticks"))
                        { 
                            // ScanData reads this value but then starts its own maximum from zero.
                            LastTimestampTicks = GetDouble(value); 
                        }
                        else if (recordType.StartsWith("Bits per sample (spikes)"))
                        { BitsPerSpikeSample = (byte)GetInt(value); }
                        else if (recordType.StartsWith("Bits per sample (EEG"))
                        { BitsPerSlowSample = (byte)GetInt(value); }
                        else if (recordType.StartsWith("Max voltage for spikes"))
                        {
                            // since the prior version only saved integers for the max voltage, if the value is already and integer, it is probably saved from an early (1.0) crossChecker

                            // standard values
                            // 20 mV
                            // 20000 mV / 1000 = 20 = 10 bits + 4 bits = 14 bits
                            // 40,000 of 65536 values

                            // if the value is an integer, by definition we will lose some fraction of a microvolt, either due to rounding or becuase the voltage cannot be divided equally into whole millivolts
                            // instead, we scale the gain instead

                            // 8.000 mV, -8.000 to 7.999. 16,000 uV /65536 = 0.24 mV
                            // 8,000 mV / 4 = 2 = 6.67 bits + 4 bits = 10.67 bits
                            // 32,000 of 65536 values
                            // 24 uV (!)
                            // On one hand, 24 uV is within the voltage range of our system (unlike 244 uV with 8 bits + 4), which would allow it to work
                            // On the other hand, standard CT signals have 30 - 120 uV of RMS noise (150 - 600 uV peak-to-peak), which is large compared to 24 uV

                            // so we prefer to scale the gain
                            // default gain is 4000 = 4 bits + 10 bits 
                            // 8.000 mV /4 = 2 without scaling the gain
                            // 65536 / 2 = 32768, yaay

                            double d = GetDouble(value);
                            // A whole number becomes the magnitude with gain 1, so 20 gives
                            // magnitude 20. A fraction is scaled into the ushort by 1000 when it
                            // fits, else by 10. So 8.5 gives 8500 with gain 1000, and 70.25 gives
                            // 702 with gain 10, since the cast truncates.
                            if (d == Math.Round(d))
                            {
                                SpikeMaxMagnitudeMV_singleSided = (ushort)d;
                                // scale gain instead
                                PreAmpGain = 1;
                            }
                            // so we do not have saved data with gains > 1000, 1000 = 3 digits, so we check for numbers small enough to allow that
                            // SpikeMaxMagnitudeMV_singleSided * PreAmpGain are still both of type unsigned short
                            else if (d * 1000 < 65535)
                            {
                                PreAmpGain = 1000;
                                SpikeMaxMagnitudeMV_singleSided = (ushort)(d * 1000);
                            }
                            else if (d * 10 < 65535)
                            {
                                PreAmpGain = 10;
                                SpikeMaxMagnitudeMV_singleSided = (ushort)(d * 10);
                            }
                            else
                            {
                                // Fractional values of 6553.5 or more are truncated, with the gain
                                // left as it was.
                                SpikeMaxMagnitudeMV_singleSided = (ushort)d;
                            }
                        }
                        else if (recordType.StartsWith("Max voltage for EEG"))
                        {
                            double d = GetDouble(value);
                            // Same scaling as the spike record, writing the same PreAmpGain, so
                            // whichever voltage record comes later sets the gain for both.
                            if (d == Math.Round(d))
                            {
                                SlowMaxMagnitudeMV_singleSided = (ushort)d;
                                // scale gain instead
                                PreAmpGain = 1;
                            }
                            // so we do not have saved data with gains > 1000, 1000 = 3 digits, so we check for numbers small enough to allow that
                            // SpikeMaxMagnitudeMV_singleSided * PreAmpGain are still both of type unsigned short
                            else if (d * 1000 < 65535)
                            {
                                PreAmpGain = 1000;
                                SlowMaxMagnitudeMV_singleSided = (ushort)(d * 1000);
                            }
                            else if (d * 10 < 65535)
                            {
                                PreAmpGain = 10;
                                SlowMaxMagnitudeMV_singleSided = (ushort)(d * 10);
                            }
                            else
                            {
                                SlowMaxMagnitudeMV_singleSided = (ushort)d;
                            }
                        }
                        else if (recordType.StartsWith("Trodalness"))
                        {
                            // Sets both trodalness fields; a non-numeric value gives 1.
                            Trodalness = DataTrodalness = (byte)GetInt(value, 1);
                        }
                    } // end of while records loop
                    // Reached only through the second counted "=" line.
                    ChangedCountsFlag = false;
                }
                catch (Exception e)
                {
                    // Any exception reports and returns false, and ReadDisplayAllHeaders then
                    // closes the file.
                    MessageBox.Show("Error: " + e.Message + "\r\nWhile reading PLX file header.");
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Spike channel header created for each spike channel of a CSV file; it adds only
        /// constructors to SpikeChanHeader.
        /// </summary>
        public class CSVSpikeChanHeader : SpikeChanHeader
        {
            public CSVSpikeChanHeader()
            { }
            /// <summary>
            /// Passes every value to the base constructor unchanged.
            /// </summary>
            public CSVSpikeChanHeader(string name,
                // Index (starting from zero - - not the same as spike or event header)
                int zeroBasedChan, int headstageGain, int threshold, int zeroBasedReferenceChannel)
                : base(name, zeroBasedChan, headstageGain, threshold, zeroBasedReferenceChannel)
            { }
        }
    }
}
