/*
 * Reads a PLX recording: first the fixed file header, then per-channel spike, event and continuous
 * headers, then every data block after them. ReadDisplayAllHeaders is the entry point. It opens
 * the file, reads each header section in the order it sits in the file, and records where the data
 * blocks start in dataStart. It then calls ScanData, which walks every block from dataStart
 * onward, counting spikes and events and storing timestamps, waveforms and continuous sample
 * locations in DataArray according to a ScanMode. ReadContinuousChannelData later seeks back to a
 * stored block location to reload continuous samples that the scan only indexed. Reading runs on
 * the shared BinaryReader br, so every read advances one shared stream position, and the order of
 * calls decides what gets read.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using GalmevanLibrary;

namespace ClassLibraryShared
{
    /// <summary>
    /// Reader for PLX files built on DataStructuresBase, which supplies br, the header arrays,
    /// DataArray and tmpReadDataBlockHeader. Each Read method consumes a fixed number of bytes from
    /// br, so callers must invoke them in file order.
    /// </summary>
    public class DataFilesPlexon : DataStructuresBase //Class for read and writing a .PLX file
    {
        /// <summary>
        /// Sizing constants for the count arrays in the file header and for loops that read them;
        /// changing them changes how many bytes are consumed and shifts every later read.
        /// </summary>
        public static class PlxGlobals  //Holds constant, mainly for sizing structures.
        {
            /// <summary>
            /// Number of channel rows passed to the base Init for the timestamp and waveform count
            /// tables.
            /// </summary>
            public const int MaxChansInTSCountArray = 130;
            /// <summary>
            /// Unit columns per channel in TSCounts and WFCounts; also the number of template, fit
            /// and box entries read per spike channel header.
            /// </summary>
            public const int PLX_MaxUnitTypesInTSCountArray = 5;
            /// <summary>
            /// Number of event count entries passed to the base Init; ReadHeader loops over
            /// EVCounts.Length.
            /// </summary>
            public const int MaxEventTypesInEVCountArray = 512;
            /// <summary>
            /// Has no initializer, so until something assigns it, it holds the char default '\0',
            /// which Init and the spike header constructor then use as padding.
            /// </summary>
            public static char PadChar;
        };

        #region PlxFileHeader
        /// <summary>
        /// File-level header for PLX files. It adds the magic number, version and the waveform
        /// point counts that this format stores once for all spike channels.
        /// </summary>
        public class PlxFileHeader : DataStructuresBase.FileHeader
        {
            /// <summary>
            /// The default constructor resets all fields via Init so a fresh header can be filled
            /// by ReadHeader.
            /// </summary>
            public PlxFileHeader()
            {
                Init();
            }
            /// <summary>
            /// Builds a header for writing. The base stores the shared fields, and the two
            /// auxiliary point counts are kept here because the per-channel spike headers copy them
            /// in ReadDisplayAllHeaders.
            /// </summary>
            public PlxFileHeader(double adfreq, int numSpikeChans, int numEventchans, int numSlowchans,
                int numPointsWave, int numPointsPreThreshold, byte bitsPerData, UInt16 spikeMagnitudeMV, UInt16 slowMagnitudeMV, UInt16 preAmpGain,
                byte widebandScaleFactorBits, byte trodalness, string comment, DateTime startTime)
            : base(adfreq, numSpikeChans, numEventchans, numSlowchans, bitsPerData, spikeMagnitudeMV,
            slowMagnitudeMV, preAmpGain, widebandScaleFactorBits, trodalness, comment, startTime)
            {
                NumPointsPreThresholdAuxiliary = numPointsPreThreshold;
                NumPointsWaveAuxiliary = numPointsWave;
            }

            /// <summary>
            /// Sets the identifying magic number, version 200 and a 128-character padded comment,
            /// then sizes the base count arrays with the PlxGlobals limits.
            /// </summary>
            override protected void Init()
            {
                // ReadHeader overwrites this with the value found in the file; it is not checked
                // against this constant when reading.
                MagicNumber = 1480936528u;
                Version = 200;
                // Padding to exactly 128 characters matches the 128-byte comment field that
                // ReadHeader consumes.
                Comment = "".PadRight(128, PlxGlobals.PadChar);
                // The first two arguments give the count table dimensions; ReadHeader later
                // iterates TSCounts.GetLength(0) and EVCounts.Length, so these sizes determine how
                // many count bytes are read.
                Init(PlxGlobals.MaxChansInTSCountArray,
                    PlxGlobals.MaxEventTypesInEVCountArray, 256);
            }


            /// <summary>
            /// Reads the fixed file header field by field from br, applies version-dependent
            /// defaults, and leaves the stream at byte 7504 where the first data block starts. Any
            /// exception is reported in a message box and turns into a false return so the caller
            /// can close the file.
            /// </summary>
            override public bool ReadHeader(BinaryReader br)
            {
                try
                {
                    // The first 200 bytes are read unconditionally: 4+4+128 for magic, version and
                    // comment, 16 for frequency and channel counts, 8 for the two point counts, 24
                    // for the date and time, 8 for FastRead and WaveformFreq, and 8 for the last
                    // timestamp.
                    MagicNumber = br.ReadUInt32();
                    Version = br.ReadInt32();
                    Comment = FileBase.ReadString(br, 128);
                    ADFrequency = br.ReadInt32();
                    NumSpikeChannels = br.ReadInt32();
                    NumEventChannels = br.ReadInt32();
                    NumContinuousChannels = br.ReadInt32();
                    NumPointsWaveAuxiliary = br.ReadInt32();  //Currently only used for spike channel some day it should be for both.
                    NumPointsPreThresholdAuxiliary = br.ReadInt32(); //Currently only used for spike channel some day it should be for both.
                    Year = br.ReadInt32();
                    Month = br.ReadInt32();
                    Day = br.ReadInt32();
                    Hour = br.ReadInt32();
                    Minute = br.ReadInt32();
                    Second = br.ReadInt32();
                    FastRead = br.ReadInt32();
                    WaveformFreq = br.ReadInt32();
                    LastTimestampTicks = br.ReadDouble();
                    // Cleared here so any later change to the counts can be detected;
                    // ReadDisplayAllHeaders reprints the headers when it finds the flag set after
                    // the scan.
                    ChangedCountsFlag = false;

                    //Correct old error in datafile header after data collection.
                    //Note: there is a small probability this will cause problems with other data collected at 44.1kHz using plexon.
                    if (ADFrequency % 44100 == 0 && Version == 200 && Year <= 2014 && NumSpikeChannels == 0)
                    {
                        // Applies only when the frequency is a multiple of 44100, the version is
                        // exactly 200, the year is 2014 or earlier and there are no spike
                        // channels. For example, a header saying 88200 under those conditions is
                        // replaced by 10000 after the user is warned.
                        MessageBox.Show("Warning: AD frequency will be corrected from "
                            + ADFrequency + " to 10,000Hz");
                        ADFrequency = 10000;
                    }

                    //Defaults for older versions.  Default includes value for when clipping = 4096 quantized or 3000uV for 12bot data.
                    PreAmpGain = 1000;
                    // These defaults stay in force for versions below 103, which have no fields
                    // for them. Newer versions overwrite them with the values read below.
                    SpikeMaxMagnitudeMV_singleSided = 3000;
                    SlowMaxMagnitudeMV_singleSided = 5000;
                    BitsPerSpikeSample = 12;
                    BitsPerSlowSample = 12;

                    // Fields are layered by version: 103 adds trodalness, bit depths and
                    // magnitudes; 105 adds preamp gain and the count tables; 200 adds the wideband
                    // factor, exact frequency and start milliseconds.
                    if (Version >= 103)
                    {
                        Trodalness = br.ReadByte();
                        // A zero trodalness is treated as 1 so later code never sees a zero
                        // channel grouping.
                        if (Trodalness == 0) Trodalness = 1;
                        DataTrodalness = br.ReadByte();
                        BitsPerSpikeSample = br.ReadByte();
                        BitsPerSlowSample = br.ReadByte();
                        SpikeMaxMagnitudeMV_singleSided = br.ReadUInt16();
                        SlowMaxMagnitudeMV_singleSided = br.ReadUInt16();


                        // Versions 103 and 104 stop after the two magnitude fields, so their
                        // counts stay at whatever Init left; the final seek skips over the unread
                        // bytes.
                        if (Version >= 105)
                        {
                            PreAmpGain = br.ReadUInt16();

                            // Both branches consume 46 bytes: 1+8+2+35 here and 46 of padding in
                            // the else branch, so the count tables always start at byte 256.
                            if (Version >= 200)
                            {
                                WidebandScaleFactorBits = br.ReadByte();
                                ExactAdFrequency = br.ReadDouble();
                                StartTimeMilliseconds = br.ReadUInt16();
                                // Reserved bytes; the string is discarded and only the stream
                                // advance matters.
                                FileBase.ReadString(br, 35);
                            }
                            else
                            {
                                // Older files have no exact frequency, so the integer ADFrequency
                                // is reused as the exact value.
                                WidebandScaleFactorBits = 0;
                                ExactAdFrequency = ADFrequency;
                                FileBase.ReadString(br, 46);  //Must add 46 to bring header to 7504 bytes
                            }

                            //Counts
                            for (int i = 0; i < TSCounts.GetLength(0); i++)
                            {
                                // Each channel row holds PLX_MaxUnitTypesInTSCountArray int32
                                // values, for example 5 units × 4 bytes = 20 bytes per row.
                                for (int j = 0; j < PlxGlobals.PLX_MaxUnitTypesInTSCountArray; j++)
                                {
                                    TSCounts[i, j] = br.ReadInt32();
                                }
                            }

                            // The waveform count table has the same layout as the timestamp table
                            // and follows it directly in the file.
                            for (int i = 0; i < WFCounts.GetLength(0); i++)
                            {
                                for (int j = 0; j < PlxGlobals.PLX_MaxUnitTypesInTSCountArray; j++)
                                {
                                    WFCounts[i, j] = br.ReadInt32();
                                }
                            }

                            // A single run of EVCounts.Length int32 values is split: indexes below
                            // 300 are event counts, and index 300 and above go into
                            // ContinuousCounts at index minus 300, so index 305 lands in
                            // ContinuousCounts[5].
                            for (int i = 0; i < EVCounts.Length; i++)
                            {
                                if (i >= 300) ContinuousCounts[i - 300] = br.ReadInt32();
                                else EVCounts[i] = br.ReadInt32();
                            }
                        }
                    }
                    //Read more later as necessary
                    br.BaseStream.Seek(7504, SeekOrigin.Begin);  //Set to beginning of first datablock.  Future is supposed to be 10208.;
                    // Before this return the stream was moved to absolute byte 7504, so the caller
                    // starts reading channel headers there no matter how many bytes the
                    // version-specific branches consumed.
                    return (true);
                }
                catch (Exception e)
                {
                    // Any read failure, including an end of stream in a short file, is reported
                    // here and returned as false instead of being rethrown.
                    MessageBox.Show("Error: " + e.Message + "\r\nWhile reading PLX file header.");
                    return (false);
                }
            }

        }

        /// <summary>
        /// Continuous channel header for this format; all fields and defaults come from the base,
        /// and ReadContinuousChannelHeader fills them from the file.
        /// </summary>
        public class PlxContinuousChannelHeader : DataStructuresBase.ContinuousChannelHeader //Defaults from base work well here.
        {
            public PlxContinuousChannelHeader()
            {
            }

            /// <summary>
            /// Forwards the name, ID, sample rate and gains to the base without padding the name.
            /// </summary>
            public PlxContinuousChannelHeader(string name, int channelID, double adfreq, int gain, int preampgain)
                : base(name, channelID, adfreq, gain, preampgain)
            {
            }
        }

        /// <summary>
        /// Spike channel header for this format; ReadSpikeChannelHeader fills it, including the
        /// template, fit and box tables.
        /// </summary>
        public class PlxSpikeChanHeader : DataStructuresBase.SpikeChanHeader
        {
            public PlxSpikeChanHeader()
            {
            }

            /// <summary>
            /// The name is padded to 32 characters with PadChar to match the 32-byte name field
            /// read by ReadSpikeChannelHeader; the file header argument is not used by this
            /// constructor.
            /// </summary>
            public PlxSpikeChanHeader(string name, int channelID, int channelSpecificGain, int threshold, PlxFileHeader fh, int referenceChannelID)
                : base(name.PadRight(32, PlxGlobals.PadChar), channelID, channelSpecificGain, threshold, referenceChannelID)
            {
            }
        }
        #endregion

        /// <summary>
        /// Counts active ScanData calls. Application.DoEvents inside the scan can dispatch UI
        /// events that call ScanData again, and a nonzero value makes those nested calls return
        /// ScanUnnecessary at once.
        /// </summary>
        private int entries = 0;    //Used to catch reentry

        #region Constructor and destructor
        /// <summary>
        /// Keeps the text box that ScanData prints block listings into; it may be null, and the
        /// code checks for that before clearing or refreshing it. CurrentReadHeader stays null
        /// until a file is read.
        /// </summary>
        public DataFilesPlexon(RichTextBox rtbDataText)
        {
            rtbData = rtbDataText;
            CurrentReadHeader = null;
        }
        #endregion


        #region Publics
        /// <summary>
        /// Opens a file and reads the file header, then the spike, event and continuous channel
        /// headers in file order, and prints them. It then scans all data blocks to fill DataArray.
        /// Returns false on open failure, bad header, invalid spike channel count, failed
        /// DataArray.Init, user quit or scan error; raises the loaded-file events only on success.
        /// </summary>
        public override bool ReadDisplayAllHeaders(ListBox availableChannels, RichTextBox rtbHeaderText, string filename, FileBase.SelectiveLoadParameters selectiveLoad)
        {
            // Closing first ensures br refers to the new file and no data from a previous file is
            // mixed in.
            CloseFile();  //In case a file is already open.
            if (!OpenForReading(filename)) return (false);
            // A fresh PlxFileHeader is created for each file so Init resets the magic number,
            // version and count tables before ReadHeader fills them.
            CurrentReadHeader = new PlxFileHeader();
            // Cleared because a newly loaded file has no unsaved changes.
            EventAggregator.FileChanged = false;
            if (availableChannels != null) availableChannels.Items.Clear();
            rtbHeaderText.Clear();  //public name for reading headers.
            if (rtbData != null) rtbData.Clear();  //public name for reading headers.

            ReasonForStop mostRecentScanMode = ReasonForStop.NotStopped;

            try
            {

                #region Read Header
                // ReadHeader leaves the stream at byte 7504, which is where the first spike
                // channel header must be read from.
                if (!CurrentReadHeader.ReadHeader(br))
                {
                    CloseFile();
                    return (false);
                }
                //Preliminary checks - don't continue f number of spike channels is weird.
                if (CurrentReadHeader.NumSpikeChannels < 0 || CurrentReadHeader.NumSpikeChannels > 4095)
                {
                    // The limit of 0 to 4095 rejects obviously corrupt counts before they are used
                    // to size arrays.
                    MessageBox.Show("Header has invalid number of spike channels " + CurrentReadHeader.NumSpikeChannels + ", file may be corrupted. Will not read further.");
                    CloseFile();
                    return (false);
                }


                // Array lengths come straight from the header counts; zero-length arrays are valid
                // and skip the matching read loop.
                SpikeHeaderArray = new PlxSpikeChanHeader[CurrentReadHeader.NumSpikeChannels];
                ContinuousHeaderArray = new PlxContinuousChannelHeader[CurrentReadHeader.NumContinuousChannels];
                EventHeaderArray = new EventHeader[CurrentReadHeader.NumEventChannels];

                //Allocate memory data arrays that don't rely on reading data.
                DataArray = new EphysDataArray(CurrentReadHeader);

                //Init may read headers and timestamps in some cases, so do it after headers are read.
                //First read spike headers and setup arrays.
                for (short i = 0; i < CurrentReadHeader.NumSpikeChannels; i++)
                {
                    SpikeHeaderArray[i] = new PlxSpikeChanHeader();
                    // The per-channel point counts are set before the read because the spike
                    // channel record does not contain them; each channel inherits the file-wide
                    // values.
                    SpikeHeaderArray[i].NumPointsWaves = ((PlxFileHeader)CurrentReadHeader).NumPointsWaveAuxiliary;  //Set before read since it's not directly coded in PLX structure
                    SpikeHeaderArray[i].NumPointsPreThreshold = ((PlxFileHeader)CurrentReadHeader).NumPointsPreThresholdAuxiliary; //Set before read since it's not directly coded in PLX structure
                    ReadSpikeChannelHeader(i);
                }

                // Event headers directly follow the spike headers in the file, so this loop must
                // run after the spike loop and before the continuous loop.
                for (short i = 0; i < CurrentReadHeader.NumEventChannels; i++)
                {
                    EventHeaderArray[i] = new EventHeader();
                    ReadEventHeader(i);
                }

                // Continuous headers come last; after this loop the stream is at the first data
                // block.
                for (short i = 0; i < CurrentReadHeader.NumContinuousChannels; i++)
                {
                    ContinuousHeaderArray[i] = new PlxContinuousChannelHeader();
                    ReadContinuousChannelHeader(i);
                }

                // DataArray.Init needs all three header arrays filled, so it is called only after
                // every channel header has been read.
                if (!DataArray.Init(selectiveLoad, CurrentReadHeader, SpikeHeaderArray, EventHeaderArray, ContinuousHeaderArray))
                {
                    return (false);
                }

                // ScanData seeks back to this position on each later call, so rescans start at the
                // first data block instead of reparsing the headers.
                dataStart = br.BaseStream.Position;  //Remember where this is for later scans;

                // The header is printed before scanning so the user sees the counts stored in the
                // file even if the scan stops early.
                PrintAllHeaders(true, rtbHeaderText);
                #endregion

                #region Scan Data and get timestamp counts
                DialogResult quitFromScan;
                try
                {
                    Application.DoEvents();
                    // DoEvents lets pending UI work run before the long scan. Continuous samples
                    // are stored only when the selective load asks for them; otherwise continuous
                    // channels are skipped.
                    mostRecentScanMode = ScanData(false, false, false, false, selectiveLoad.MakeContinuousDataAvailable ? ScanMode.StoreEverything : ScanMode.AllExceptContinuousChannels);
                    // When the scan finds different counts from those in the header, a second
                    // listing is appended below the first, and the original is not cleared.
                    if (CurrentReadHeader.ChangedCountsFlag)
                    {  //Recalculate counts and print second version of header if counts changed by scanning data
                        rtbHeaderText.AppendText("\r\n\r\nTimestamp/event counts in header are missing or inaccurate.  Counts shown below were obtained by scanning entire file.\n\n");
                        PrintAllHeaders(false, rtbHeaderText);
                    }

                    // A user quit returns false but leaves the file open, unlike the error branch
                    // below.
                    if (mostRecentScanMode == ReasonForStop.UserQuit)
                    {
                        return (false);
                    }
                    else if (mostRecentScanMode == ReasonForStop.Error)
                    {
                        // An Error result comes from an Abort answer on a bad unit ID or an
                        // exception inside the block loop; the file is closed.
                        MessageBox.Show("Failed to fully read datablocks for file: \""
                            + filename + "\"\r\nFile may be in use, corrupted, or inaccessible.");
                        CloseFile();
                        return (false);
                    }
                }
                catch (Exception e)
                {
                    // An exception that escapes ScanData lets the user choose: No closes the file
                    // and returns false, Yes logs the error and continues as if the load
                    // succeeded.
                    quitFromScan = MessageBox.Show("Error: " + e.Message + "\r\nwhile scanning datablocks in file: \""
                            + filename + "\"\r\n\r\nAttempt to work with file? (This is not guaranteed to work)", "Error", MessageBoxButtons.YesNo);
                    if (quitFromScan == DialogResult.No)
                    {
                        CloseFile();
                        return (false);
                    }
                    else rtbHeaderText.AppendText("Error reading data blocks : " + e.Message + "\n");
                }

                #endregion
            }
            catch (Exception e)
            {
                // Cleanup errors are swallowed, since the text box may already be gone while the
                // original failure is being reported.
                try
                {
                    CloseFile();
                    rtbHeaderText.AppendText("Error reading headers : " + e.Message + "\n");
                }
                catch
                { }
                return (false);
            }
            finally
            {
                // Runs on every exit path and scrolls the header listing back to the top when the
                // control still exists.
                if (!rtbHeaderText.IsDisposed)
                {
                    rtbHeaderText.SelectionStart = 0;
                    rtbHeaderText.ScrollToCaret();
                }
            }
            // Listeners are notified only after headers and the scan both succeeded or the user
            // chose to continue past a scan error.
            EventAggregator.TriggerUpdateMemoryReport();
            EventAggregator.OnLoadedPlxFile(this);
            return (true);
        }

        //The version inherited from the base can no longer be used because timestamps are longer.
        public void PrintAllHeaders(bool clearOldInfo, RichTextBox rtb)
        {
            // With clearOldInfo false the text is appended, which is how the corrected-count
            // listing ends up below the first one.
            if (clearOldInfo) rtb.Clear();
            // The magic number is printed as eight uppercase hex digits, then the version; the
            // fields shared with other formats follow from the base.
            rtb.AppendText("ID number      : 0x" + ((PlxFileHeader)CurrentReadHeader).MagicNumber.ToString("X8") + "\n");
            rtb.AppendText("Version        : " + ((PlxFileHeader)CurrentReadHeader).Version + "\n");
            base.PrintAllHeaders(false, rtb); //Add in common components
        }

        /// <summary>
        /// Walks every data block from dataStart to the end of the stream, reading each 16-byte
        /// block header and then its sample words. Depending on scanMode and group, it counts
        /// spikes and events, stores timestamps and waveforms, and indexes continuous blocks in
        /// DataArray. It can also print a line per block. Returns EndOfFile after a full pass and
        /// runs PostScan; UserQuit, Error, ScanUnnecessary or a PreScan result mean stopping
        /// without PostScan. Not reentrant: nested calls return ScanUnnecessary.
        /// </summary>
        public override ReasonForStop ScanData(bool printText, bool printWaveformValues, bool printUnsortedUnits, bool printInvalidatedUnits,
            ScanMode scanMode, EphysDataArray.TrodeGroupID group = null)
        {
            // The event checkbox array can be null; the copy is checked before any index is used
            // to filter printed events.
            CheckBox[] cb = EventAggregator.CheckBoxEvents; //Temporary reference so we can check for NULL
            ReasonForStop reasonToStopScan = ReasonForStop.NotStopped;

            // This guard runs before PreScan and before the counter is raised, so a nested call
            // changes no state.
            if (entries > 0) return (ReasonForStop.ScanUnnecessary);  //Reentry! Some evoked by Application.Dopevents() below.

            // PreScan decides whether the requested mode still needs a pass; any result other than
            // NotStopped is returned unchanged.
            if ((reasonToStopScan = PreScan(scanMode, group)) != ReasonForStop.NotStopped)
            {
                return reasonToStopScan;  //Scan for this group may not be necessary if timestamps and waveform introduced by another tetrode display.
            }

            // Raised only after the early returns above; the finally block at the end lowers it,
            // and the null-reader return below lowers it by hand because it sits outside that try.
            entries++;
            bool reported = false;   //Keeps track of reported problems
            // Starts at 128 points and is replaced by a larger array when a block has more
            // samples, so it is reused across blocks.
            short[] waveformPoints = new short[128];
            short[] slowData = null;
            // br is null when no file has been opened, for example before ReadDisplayAllHeaders
            // succeeds or after CloseFile.
            if (br == null)
            {
                MessageBox.Show("No data file has been selected or opened");
                entries--;
                return (ReasonForStop.UserQuit);
            }

            var sw = new Stopwatch();
            sw.Start();
            try
            {
                // Locking on this instance keeps two threads from moving the shared stream
                // position at the same time.
                lock (this)
                {
                    // A trodal group scan is only kept for large files when memory is short;
                    // otherwise all unstored spike channels are loaded in one pass.
                    if (scanMode == ScanMode.StoreTrodalGroup)
                    {  //Look at this file and decide if trodal scan is better/necessary
                        // Example: a 300 MB file always switches to StoreUnstoredSpikeChannels; a
                        // 1 GB file switches only if available virtual memory exceeds 2 GB.
                        if (readFileLength < 500E6 || Tools.GetAvailableVirtualMemory() > (ulong)(readFileLength * 2))  //Tetrodal scan limited to files <500MBytes by design. Also make sure virtual memory is more than double
                        {
                            scanMode = ScanMode.StoreUnstoredSpikeChannels;
                        }
                    }

                    // Files over 2E9 bytes never store continuous samples during a StoreEverything
                    // scan; their blocks are still indexed so ReadContinuousChannelData can load
                    // them later.
                    if (scanMode == ScanMode.StoreEverything && readFileLength > 2E9)
                    { //Note: this will cause loading continuous data crash on some smaller memory PCs when file is >750 MBytes
                        //To explore this idea further, we might also consider lowering the memory demands for displaying continuous data.
                        scanMode = ScanMode.AllExceptContinuousChannels; //Continuous channels can hog up memory on large files.
                    }


                    // BeginInvoke posts the clear to the control's thread without waiting, so the
                    // scan may run on a worker thread.
                    if (printText) rtbData.BeginInvoke(new Clear(rtbData.Clear));

                    // Reset at the start of each scan so a stop request from an earlier scan does
                    // not end this one.
                    StopReadFlag = false;
                    if (printText)
                    {
                        // Tab stops line up the seven columns of the heading sent just after.
                        int[] tabs = { 0, 50, 125, 200, 250, 300, 350 };
                        rtbData.Invoke((MethodInvoker)(() => { rtbData.SelectionTabs = tabs; }));
                        rtbData.BeginInvoke((Action<string>)rtbData.AppendText, new object[] { "Index\tticks\tsecs\tType\tID\tunit\tName\n" });
                    }

                    // Every scan restarts from the first data block, whatever earlier reads left
                    // in the stream position.
                    br.BaseStream.Position = dataStart;
                    StringBuilder sb = new StringBuilder("");
                    bool haveReportedMissingChannelHeader = false;
                    // The value taken from the header is replaced by 0, so the maximum comes only
                    // from the blocks seen in this pass.
                    long maxTimeStamp = (long)CurrentReadHeader.LastTimestampTicks;  //Get count from header.
                    maxTimeStamp = 0;  //We'll count manually
                    // Counts blocks whose text was sent to the control; the batch flush below
                    // fires when it is a multiple of 5000, including 0.
                    int nDisplayedBlocks = 0;
                    int nSingleCh = 0;
                    // nSingleCh bounds every index into SingleWireArray below, and stays 0 when
                    // that array is missing, so no spike block is matched to a channel.
                    if (DataArray.SingleWireArray == null) nSingleCh = 0;
                    else nSingleCh = DataArray.SingleWireArray.Length;

                    StringBuilder dataToPrint = new StringBuilder();
                    try
                    {
                        int blockCount = 0;
                        // The loop ends only through a break: user stop, end of stream, failed
                        // block header, low-memory quit, or an Error result.
                        while (true)
                        {
                            // StopReadFlag can be set from the UI during the DoEvents calls below,
                            // which is how the user cancels a long scan.
                            if (StopReadFlag)
                            {
                                reasonToStopScan = ReasonForStop.UserQuit;
                                MessageBox.Show("Quitting file read.");
                                break;
                            }

                            // Reaching the exact end of the stream is the normal finish and the
                            // only path that leads on to PostScan.
                            if (br.BaseStream.Position == br.BaseStream.Length)
                            {
                                reasonToStopScan = ReasonForStop.EndOfFile;
                                break;
                            }

                            // A block header that cannot be read is treated as the end of the
                            // file, so data before it is kept and PostScan still runs.
                            if (!ReadDataBlockHeader())
                            {
                                MessageBox.Show("File may be corrupted.  Will not continue reading datablocks, but some header data may still be present.");
                                reasonToStopScan = ReasonForStop.EndOfFile;
                                break;
                            }

                            // For sampled blocks the last sample's tick is counted. Example: start
                            // 1000 with 1 waveform of 32 words gives 1000 + 32 - 1 = 1031.
                            long timestamp = tmpReadDataBlockHeader.GetEntireTimestamp();
                            // Only SpikeWaveform and ContinuousWaveform blocks get the length
                            // added; stereotrode, tetrode and event blocks contribute their start
                            // timestamp only.
                            if (tmpReadDataBlockHeader.Type == DataType.ContinuousWaveform || tmpReadDataBlockHeader.Type == DataType.SpikeWaveform)
                                timestamp += tmpReadDataBlockHeader.NumberOfWaveforms * tmpReadDataBlockHeader.NumberOfWordsInWaveform - 1;
                            if (maxTimeStamp < timestamp) maxTimeStamp = timestamp;


                            // Sample words following the block header, each 2 bytes; for example 4
                            // waveforms of 32 words gives 128 words, or 256 bytes.
                            int numToRead = tmpReadDataBlockHeader.NumberOfWaveforms * tmpReadDataBlockHeader.NumberOfWordsInWaveform;

                            //Send a batch of data to the rich text box control for printing the record header information
                            if (nDisplayedBlocks % 5000 == 0)
                            {
                                if (printText)
                                {
                                    //Send text to control using the BeginInvoke method which sends messages to the control
                                    //asynchronously.  This allows faster processing of this function without throttling back
                                    //for the control to print text.
                                    rtbData.BeginInvoke((Action<string>)rtbData.AppendText, new object[] { sb.ToString() });
                                    //Clear out the stringbuilder so we don't repeat lines
                                    sb.Length = 0;

                                    //If the control requires invoking (is not on the same thread)
                                    //then wait for a few milliseconds "just in case"
                                    if (rtbData.InvokeRequired) Thread.Sleep(5);
                                }
                            }

                            // Every 500 blocks the progress bar is updated and UI events are
                            // processed, which is where a stop request or a reentrant call can
                            // arrive.
                            if (blockCount % 500 == 0)
                            {
                                EventAggregator.UpdateProgressBar((double)br.BaseStream.Position / (double)readFileLength);
                                Application.DoEvents();
                                // Every 5000 blocks the memory report is refreshed and free
                                // virtual memory is checked.
                                if (blockCount % 5000 == 0)
                                {
                                    EventAggregator.TriggerUpdateMemoryReport();
                                    long availableMemory;
                                    availableMemory = (long)Tools.GetAvailableVirtualMemory();
                                    // Below 5E7 the user may stop; answering No ends the scan with
                                    // UserQuit, so PostScan does not run.
                                    if (availableMemory < 5E7)
                                    {
                                        DialogResult dr = MessageBox.Show("Available memory is getting low. Continue loading file? (This may fail, and it is recommended you use \"Load Selective\", which allows selective loading of some file components and not others.", "Warning", MessageBoxButtons.YesNo);
                                        if (dr == DialogResult.No)
                                        {
                                            reasonToStopScan = ReasonForStop.UserQuit;
                                            break;
                                        }
                                    }
                                }
                            }



                            #region Read waveform data.

                            //Handle printing and count checks
                            bool shouldPrintCheckedFlag = false;  //Default to no printing for this datablock.  EVENT data is unchecked by default
                            // Decides per block whether spike samples are kept; for continuous
                            // blocks it is recomputed later in that case.
                            bool storeWaveform = false;
                            // Used as the index into the ID-to-header-index lookups, which is why
                            // each case checks it against the lookup length first.
                            short analogChannelID = tmpReadDataBlockHeader.ChannelID;
                            short headerIndex;
                            // Every branch must consume the block's sample words, or the next
                            // block header would be read from the middle of sample data.
                            switch (tmpReadDataBlockHeader.Type)
                            {
                                case DataType.SpikeWaveform:  //Tetrode waveforms
                                case DataType.StereotrodeWaveform:
                                case DataType.TetrodeWaveform:
                                    // A block with words but zero waveforms is read as one
                                    // waveform, so numToRead becomes the word count instead of 0
                                    // and those bytes are consumed.
                                    if (tmpReadDataBlockHeader.NumberOfWaveforms == 0 && tmpReadDataBlockHeader.NumberOfWordsInWaveform > 0)
                                    {
                                        tmpReadDataBlockHeader.NumberOfWaveforms = 1; //Bug in plexon? Known to crash PasTex
                                        numToRead = tmpReadDataBlockHeader.NumberOfWaveforms * tmpReadDataBlockHeader.NumberOfWordsInWaveform;
                                    }

                                    // Without spike channel headers there is no lookup to use, so
                                    // the samples are skipped and nothing is counted.
                                    if (CurrentReadHeader.NumSpikeChannels == 0)
                                    {
                                        if (numToRead > 0) br.ReadBytes(numToRead * 2);
                                        break; //For bizarre situation where file has no spike channel header
                                    }
                                    else
                                    {
                                        // IDs outside the lookup give -1, which the checks below
                                        // treat as a channel missing from the header.
                                        if (analogChannelID < 0 || analogChannelID >= CurrentReadHeader.getIndexFromSpikeChannelID.Length)
                                            headerIndex = -1;
                                        else headerIndex = CurrentReadHeader.getIndexFromSpikeChannelID[analogChannelID];
                                    }

                                    // StoreEverything and StoreUnstoredSpikeChannels keep every
                                    // spike waveform; StoreTrodalGroup keeps only wires of the
                                    // requested group; StoreSingleChannelSpikes keeps only the one
                                    // wire whose ChannelID matches.
                                    storeWaveform = scanMode == ScanMode.StoreEverything
                                        || (scanMode == ScanMode.StoreTrodalGroup && DataArray.TrodeArray[group.TrodalGroupIndex].ContainsWireID(analogChannelID))
                                        || (scanMode == ScanMode.StoreSingleChannelSpikes && DataArray.SingleWireArray[((EphysDataArray.WireID)group).GetWireIndex()].ChannelID == analogChannelID)
                                        || scanMode == ScanMode.StoreUnstoredSpikeChannels;
                                    // A channel whose waveforms are already marked as stored is
                                    // not stored again, which stops repeated scans from adding
                                    // duplicates.
                                    if (storeWaveform && headerIndex >= 0 && headerIndex < nSingleCh && DataArray.SingleWireArray[headerIndex].HaveStoredSpikeWaveforms) storeWaveform = false; //Don't store waveforms if they are already full

                                    if (numToRead > 0)
                                    {
                                        try
                                        {
                                            if (storeWaveform || printWaveformValues)
                                            {
                                                // Example: a 160-word block replaces the 128-point
                                                // buffer with a 160-point one; later smaller blocks
                                                // reuse it.
                                                if (numToRead >= waveformPoints.Length)
                                                    waveformPoints = new short[numToRead];

                                                for (int i = 0; i < numToRead; i++)
                                                {
                                                    waveformPoints[i] = br.ReadInt16();
                                                }
                                            }
                                            else
                                            {
                                                // The sample bytes are skipped without decoding so
                                                // the stream still lands on the next block header.
                                                br.ReadBytes(2 * numToRead);
                                            }
                                        }
                                        catch (IOException)
                                        {
                                            MessageBox.Show("File appears to be truncated.");
                                            reasonToStopScan = ReasonForStop.EndOfFile;
                                            break;
                                        }
                                    }

                                    // Channel IDs with no matching header warn only once per scan;
                                    // the block is still marked for printing.
                                    if (headerIndex < 0 || headerIndex >= nSingleCh)
                                    {
                                        if (!haveReportedMissingChannelHeader) MessageBox.Show("Warning: Found spike data block with channel ID " +
                                            analogChannelID + ", which is not listed in header.");
                                        haveReportedMissingChannelHeader = true;
                                        shouldPrintCheckedFlag = true;
                                    }
                                    else
                                    {
                                        // Only unit numbers -1 through 7 are accepted; any other
                                        // value is treated as a sign of corruption.
                                        if (tmpReadDataBlockHeader.Unit >= -1 && tmpReadDataBlockHeader.Unit < 8)
                                        {
                                            EphysDataArray.SpikeChannel spikeChan = DataArray.SingleWireArray[headerIndex];
                                            if (!spikeChan.HaveCountedSpikes)
                                            {
                                                // The first spike seen on a channel sets its
                                                // trodalness from the block type, for example a
                                                // tetrode block for tetrode data.
                                                if (spikeChan.NumTotalReadSpikes == 0) spikeChan.Trodalness = DataStructuresBase.GetTrodalnessFromType(tmpReadDataBlockHeader.Type);
                                                //Allocate spike array as needed.
                                                if (spikeChan.Spikes == null) spikeChan.Spikes = new EphysDataArray.Spike[CurrentReadHeader.GetTotalSpikeCount(analogChannelID)];
                                                // Timestamps are stored only while the channel has
                                                // not yet been counted, so a rescan for waveforms
                                                // does not add them twice; the last argument records
                                                // whether the block carried samples.
                                                spikeChan.StoreSpikeTimestamp(tmpReadDataBlockHeader.Unit, tmpReadDataBlockHeader.GetEntireTimestamp(), numToRead > 0);
                                            }
                                            // Waveforms are stored even when timestamps were
                                            // already counted, as long as storeWaveform survived
                                            // the checks above.
                                            if (storeWaveform) spikeChan.StoreSpikeWaveform(tmpReadDataBlockHeader.Unit, waveformPoints, numToRead);
                                        }
                                        else
                                        {
                                            if (!reported)
                                            {
                                                // Abort ends the scan with Error once this block has
                                                // been handled; Ignore suppresses further prompts;
                                                // Retry keeps going and asks again at the next bad
                                                // unit.
                                                var response = MessageBox.Show("Warning: Found spike data block with unit ID " + tmpReadDataBlockHeader.Unit +
                                                ", which is not listed in allowed range (0-" + 7.ToString() +
                                                ").  File may be corrupted. Stop, continue, or ignore error?", "Error", MessageBoxButtons.AbortRetryIgnore);
                                                // The Error result is checked after the print step,
                                                // so this block is still printed before the loop
                                                // exits.
                                                if (response == DialogResult.Abort) reasonToStopScan = ReasonForStop.Error;
                                                else if (response == DialogResult.Ignore)  //Tolerate problem blocks
                                                    reported = true;
                                            }
                                        }
                                        shouldPrintCheckedFlag = true;
                                    }

                                    break;  //End case DataType.SpikeWaveform, StereotrodeWaveform, TetrodeWaveform

                                case DataType.Event:
                                    // With no event headers, event blocks are skipped and not
                                    // counted.
                                    if (CurrentReadHeader.NumEventChannels == 0)
                                    {
                                        if (numToRead > 0)
                                            br.ReadBytes(numToRead * 2);
                                        break;
                                    }
                                    else
                                    {
                                        // An ID beyond the lookup gives -1, and that block is then
                                        // neither counted nor printed.
                                        if (analogChannelID < 0 || analogChannelID >= CurrentReadHeader.getIndexFromEventChannelID.Length)
                                            headerIndex = -1;
                                        else
                                        {
                                            // A negative lookup result means the ID is in range
                                            // but has no header, so one is added and the lookup
                                            // repeated.
                                            headerIndex = CurrentReadHeader.getIndexFromEventChannelID[analogChannelID];
                                            if (headerIndex < 0)
                                            {
                                                // The header is created in memory only; the message
                                                // tells the user that saving the file writes it out.
                                                MessageBox.Show("Warning: Found event ID " + analogChannelID + " not listed in header.  Will attempt to create new header entry. Resaving file should fix this.");
                                                AddEventHeader(analogChannelID, "");
                                                headerIndex = CurrentReadHeader.getIndexFromEventChannelID[analogChannelID]; //Should work now that we've added.
                                                haveReportedMissingChannelHeader = true;
                                                shouldPrintCheckedFlag = true;
                                            }
                                            else shouldPrintCheckedFlag = true;

                                            // Events whose checkbox is unchecked are counted but
                                            // not printed.
                                            if (headerIndex >= 0 && cb != null && headerIndex < cb.Length && !cb[headerIndex].Checked) shouldPrintCheckedFlag = false; //Don't print unchecked events

                                            // Counting and timestamp storage run only while event
                                            // counts are not yet valid, so rescans do not double
                                            // them.
                                            if (!DataArray.EventAndContinuousCounts.EventCountsValid)
                                            {
                                                if (headerIndex >= 0 && headerIndex < DataArray.EventAndContinuousCounts.NumCountedEvents.Length)
                                                    DataArray.EventAndContinuousCounts.NumCountedEvents[headerIndex]++;
                                                DataArray.StoreEventTimestamp(headerIndex, tmpReadDataBlockHeader.GetEntireTimestamp());
                                            }
                                        }
                                    }
                                    try
                                    {
                                        // Event blocks usually carry no words, but any present are
                                        // skipped to keep the stream aligned.
                                        if (numToRead > 0) br.ReadBytes(numToRead * 2);
                                    }
                                    catch (IOException)
                                    {
                                        MessageBox.Show("File appears to be truncated.");
                                        reasonToStopScan = ReasonForStop.EndOfFile;
                                        break;  //End case DataType.Event
                                    }

                                    break;

                                case DataType.ContinuousWaveform:
                                    // With no continuous headers, the samples are skipped and the
                                    // block is not indexed.
                                    if (CurrentReadHeader.NumContinuousChannels == 0)
                                    {
                                        try
                                        {
                                            if (numToRead > 0) br.ReadBytes(numToRead * 2);
                                            break;
                                        }
                                        catch (IOException)
                                        {
                                            MessageBox.Show("File appears to be truncated.");
                                            reasonToStopScan = ReasonForStop.EndOfFile;
                                            break;  //End case DataType.ContinuousWaveform
                                        }
                                    }

                                    // Taken before the samples are read, so it points at the first
                                    // sample; ReadContinuousChannelData seeks here to reload the
                                    // block.
                                    long filePosition = br.BaseStream.Position;
                                    // IDs outside the lookup map to -1 and lead to the one-time
                                    // warning below.
                                    if (analogChannelID < 0 || analogChannelID >= CurrentReadHeader.getIndexFromSlowChannelID.Length)
                                        headerIndex = -1;
                                    else headerIndex = CurrentReadHeader.getIndexFromSlowChannelID[analogChannelID];
                                    // Index 1024 and above is also rejected, along with anything
                                    // past the continuous header array.
                                    if (headerIndex < 0 || headerIndex >= 1024 || headerIndex >= ContinuousHeaderArray.Length)
                                    {
                                        //Do something if slow channel waveform has ID that should be a spike waveform ID
                                        if (!haveReportedMissingChannelHeader) MessageBox.Show("Warning: Found slow data block with channel ID " + analogChannelID + " not listed in header.  Will not be displayed.");
                                        haveReportedMissingChannelHeader = true;
                                    }
                                    else
                                    {
                                        // The block's sample count is added to the channel's
                                        // totals before the samples themselves are read.
                                        DataArray.EventAndContinuousCounts.AddContinuousBlockCount(headerIndex, numToRead);
                                        // Starting at the opposite extremes makes the first sample
                                        // become both max and min. If samples are not stored,
                                        // these starting values are passed on unchanged.
                                        short maxValueInBlock = Int16.MinValue;
                                        short minValueInBlock = Int16.MaxValue;

                                        // StoreEverything keeps every block's samples; in other
                                        // modes only the block's location and extremes are
                                        // recorded.
                                        storeWaveform = (printText && shouldPrintCheckedFlag) || scanMode == ScanMode.StoreEverything;

                                        if (numToRead > 0)
                                        {
                                            try
                                            {
                                                if (storeWaveform)
                                                {
                                                    // A new array is allocated per block because it is
                                                    // handed to StoreContinuousBlock and kept there.
                                                    slowData = new short[numToRead];   //Use this parameter to store slow values for examination
                                                    unsafe
                                                    {
                                                        fixed (short* slowPtr = slowData)
                                                        {
                                                            short* slowPtr2 = slowPtr;
                                                            for (int i = 0; i < numToRead; i++)
                                                            {
                                                                short sample = br.ReadInt16();
                                                                *slowPtr2++ = sample;
                                                                if (sample > maxValueInBlock) maxValueInBlock = sample;
                                                                if (sample < minValueInBlock) minValueInBlock = sample;
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                    br.ReadBytes(2 * numToRead);
                                            }
                                            catch (IOException)
                                            {
                                                MessageBox.Show("File appears to be truncated.");
                                                reasonToStopScan = ReasonForStop.EndOfFile;
                                                break;  //End case DataType.ContinuousWaveform
                                            }
                                        }

                                        // Blocks are indexed only while continuous counts are not
                                        // valid. When samples were not kept, null is passed, and
                                        // the stored file position lets the samples be read on
                                        // demand.
                                        if (!DataArray.EventAndContinuousCounts.ContinuousCountsValid)
                                            DataArray.StoreContinuousBlock(headerIndex, analogChannelID, tmpReadDataBlockHeader.NumberOfWordsInWaveform,
                                                filePosition, tmpReadDataBlockHeader.GetEntireTimestamp(), ContinuousHeaderArray[headerIndex].ExactAdFrequency, storeWaveform ? slowData : null, maxValueInBlock, minValueInBlock);
                                    }
                                    break; //End DataType.ContinuousWaveform

                                default:
                                    // Unknown block types share the missing-header warning flag,
                                    // so only the first of these warnings is shown per scan.
                                    if (!haveReportedMissingChannelHeader) MessageBox.Show("Warning: found unrecognized event type " + tmpReadDataBlockHeader.Type);
                                    haveReportedMissingChannelHeader = true;
                                    headerIndex = 0;
                                    break;
                            }

                            // A line is printed only when the case marked the block for printing
                            // and PrintText reports it wrote something; dataToPrint is sent and
                            // cleared each time.
                            if (printText)
                            {
                                if (shouldPrintCheckedFlag && PrintText(ref dataToPrint, blockCount, waveformPoints, slowData, printUnsortedUnits, printInvalidatedUnits, printWaveformValues))
                                {
                                    rtbData.BeginInvoke((Action<string>)rtbData.AppendText, new object[] { dataToPrint.ToString() });
                                    dataToPrint.Clear();
                                    nDisplayedBlocks++;
                                }
                            }

                            // Only Error stops the loop here; EndOfFile results set inside the
                            // switch rely on the loop's next checks.
                            if (reasonToStopScan == ReasonForStop.Error) break;

                            #endregion

                            // Counts every block read, printed or not, and drives the 500 and 5000
                            // block intervals.
                            blockCount++;
                        }

                        // The progress bar is reset on every exit from the loop, including user
                        // quits.
                        EventAggregator.UpdateProgressBar(0);

                        // Anything other than a full pass to the end returns here, skipping
                        // PostScan, so partial results are not treated as complete counts.
                        if (reasonToStopScan != ReasonForStop.EndOfFile) // Stopped prematurely. 
                        {
                            return reasonToStopScan;
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions inside the block loop end the whole scan as Error;
                        // ReadDisplayAllHeaders then closes the file.
                        MessageBox.Show("Error: \"" + e.Message + "\" while reading data blocks. Cannot load file.");
                        EventAggregator.UpdateProgressBar(0);
                        reasonToStopScan = ReasonForStop.Error;
                        return reasonToStopScan;
                    }
                    //Done reading file

                    sw.Stop();
                    // Receives the largest tick seen and the elapsed time; it runs only after a
                    // complete pass.
                    PostScan(scanMode, group, maxTimeStamp, sw.ElapsedMilliseconds);

                    // Sends any batched text still held in sb after the last block.
                    if (sb.Length > 0)  //Print final text
                        if (printText) rtbData.BeginInvoke((Action<string>)rtbData.AppendText, new object[] { sb.ToString() });

                    // The refresh is posted when the control exists, even if nothing was printed.
                    if (rtbData != null) rtbData.BeginInvoke((MethodInvoker)(() => { rtbData.Refresh(); }));

                    // Cleared again so a stop request that arrived at the very end does not cancel
                    // the next scan.
                    StopReadFlag = false;
                }
                EventAggregator.TriggerUpdateMemoryReport();
                // This return is reached only after a full pass, so the value is EndOfFile.
                return reasonToStopScan;
            }
            finally
            {
                // Runs on every return inside the try, keeping the reentry counter balanced, and
                // clears the status text.
                entries--;
                EventAggregator.TriggerSetStatusText("");
            }
        }


        /// <summary>
        /// Loads the samples of one continuous block from the file position recorded by ScanData
        /// and recomputes the block's max and min from them. Returns false, after a message, if the
        /// seek or any read fails.
        /// </summary>
        public override bool ReadContinuousChannelData(EphysDataArray.ContinuousBlockInfo continuousBlockInfo)
        {
            try
            {
                // The stream is moved to the block's first sample, which may leave br positioned
                // anywhere; ScanData seeks back to dataStart before it reads.
                br.BaseStream.Seek(continuousBlockInfo.FileLocation, SeekOrigin.Begin); //Go to beginning of data
                // The buffer is allocated once, with NumSamples entries, and reused on later
                // reloads.
                if (continuousBlockInfo.RawQuantizedValues == null)
                    continuousBlockInfo.RawQuantizedValues = new short[continuousBlockInfo.NumSamples]; //Allocate memory for data
                else
                {
                    // The extremes are reset only when reusing a buffer, so the values recomputed
                    // below reflect this read alone.
                    continuousBlockInfo.MaxSampleValueInBlock = Int16.MinValue;  //Reset max/min so we can recalc now
                    continuousBlockInfo.MinSampleValueInBlock = Int16.MaxValue;
                }
                unsafe
                {
                    // Both extremes are updated through pointers into the block object, comparing
                    // each short sample with the stored double values.
                    fixed (short* buf = continuousBlockInfo.RawQuantizedValues)
                    fixed (double* max = &continuousBlockInfo.MaxSampleValueInBlock, min = &continuousBlockInfo.MinSampleValueInBlock)
                    {
                        short* ptr2 = buf;
                        for (int j = 0; j < continuousBlockInfo.NumSamples; j++)
                        {
                            short sample = br.ReadInt16();
                            *ptr2++ = sample;
                            if (sample > *max) *max = sample;
                            if (sample < *min) *min = sample;
                        }
                    }
                }
                return true;
            }
            catch (Exception e)  //IOException is a subclass of Exception
            {
                MessageBox.Show("Error " + e.Message + " reading sample data");
                return false;
            }
        }


        #region File IO
        #region Headers
        /// <summary>
        /// Fills the spike header at index chan from the current stream position, consuming 1020
        /// bytes: 80 for names and IDs, 20 for gain to unit count, 640 of templates, 20 of fits, 4
        /// of sort width, 80 of boxes, 4 of sort start, and 172 of padding. The caller must have
        /// positioned br at this channel's record.
        /// </summary>
        public override void ReadSpikeChannelHeader(int chan) //Chan numbered from 0
        {
            DataStructuresBase.SpikeChanHeader header = SpikeHeaderArray[chan];
            // Two fixed 32-byte strings come first, the channel name and then the signal name.
            header.Name = FileBase.ReadString(br, 32);
            header.SigName = FileBase.ReadString(br, 32);  //String containing the channel name
            header.ChannelID = br.ReadInt32();
            header.WFRate = br.ReadInt32();
            header.Sig = br.ReadInt32();
            header.RefID = br.ReadInt32();

            header.ChannelSpecificGain = br.ReadInt32();
            header.Filter = br.ReadInt32();  //Not sure how this works
            header.Threshold = br.ReadInt32();
            header.Method = br.ReadInt32();  //Not sure how this works
            header.NUnitTypes = br.ReadInt32();

            //Not sending data explicitly because we won't need it later
            for (int j = 0; j < PlxGlobals.PLX_MaxUnitTypesInTSCountArray; j++)
            {
                // 64 int16 template points per unit, for example 5 units × 64 × 2 = 640 bytes.
                for (int k = 0; k < 64; k++)
                {
                    header.PLX_Template[j, k] = br.ReadInt16();
                }
            }
            for (int j = 0; j < PlxGlobals.PLX_MaxUnitTypesInTSCountArray; j++)
            {
                header.PLX_Fit[j] = br.ReadInt32();
            }
            header.SortWidth = br.ReadInt32();
            // Each unit has 2 boxes of 4 int16 values, 16 bytes per unit.
            for (int j = 0; j < PlxGlobals.PLX_MaxUnitTypesInTSCountArray; j++)
            {
                for (int k = 0; k < 2; k++)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        header.PLX_Boxes[j, k, i] = br.ReadInt16();
                    }
                }
            }
            header.SortBeg = br.ReadInt32();
            // The two reads skip 128 and 44 bytes; only the stream advance matters, since the
            // strings are discarded.
            FileBase.ReadString(br, 128);
            FileBase.ReadString(br, 44);  //if adding in the Trode and Wide.Trode we need to add 8 which is  currently not defined
        }

        /// <summary>
        /// Reads one 296-byte event header: a 32-byte name, a 4-byte event ID, then 128 and 132
        /// bytes that are skipped.
        /// </summary>
        public override void ReadEventHeader(int chan) //Chan numbered from 0
        {
            EventHeaderArray[chan].Name = FileBase.ReadString(br, 32);
            EventHeaderArray[chan].EventID = br.ReadInt32();
            FileBase.ReadString(br, 128);
            // The final skip makes the record end where the next event or continuous header
            // begins.
            FileBase.ReadString(br, 132); //Extra padding
        }

        /// <summary>
        /// Reads one 296-byte continuous header: 32 bytes of name, six int32 fields, a 128-byte
        /// pad, then 112 bytes whose contents depend on the file version.
        /// </summary>
        public override void ReadContinuousChannelHeader(int chan) //Chan numbered from 0
        {
            DataStructuresBase.ContinuousChannelHeader header = ContinuousHeaderArray[chan];
            header.Name = FileBase.ReadString(br, 32); //Read the Name
            header.ChannelID = br.ReadInt32();
            header.AdSampleRateApproximate = br.ReadInt32(); //Ad Channel Frequency
            header.ChannelSpecificGain = br.ReadInt32();
            header.Enabled = br.ReadInt32();
            header.PreAmpGain = br.ReadInt32();
            header.SpikeChannel = br.ReadInt32();

            //Number of bytes read to here is 92.  Later we use 104 or 108 bytes left over. (244 in Version 2)

            FileBase.ReadString(br, 128); //Pad space for future use (256-128 bytes in version 1, 512-128 in version 2)
            //Documentation says 112 bytes.  Known size: "plx_MV_client.cpp" => threeDecFile->Seek(192)
            if (((PlxFileHeader)CurrentReadHeader).Version >= 200)
            {
                // Version 200 and later store an 8-byte exact rate followed by 104 bytes of
                // padding, 112 bytes in all.
                header.ExactAdFrequency = br.ReadDouble();
                FileBase.ReadString(br, 104);
            }
            else  //For earlier versions Exact sample rate was same as approximate and there was extra padding.
            {
                // Earlier versions lack the exact rate, so the integer rate is reused and the same
                // 112 bytes are skipped.
                header.ExactAdFrequency = header.AdSampleRateApproximate;
                FileBase.ReadString(br, 112); //Pad space for future use (256-128 bytes in version 1, 512-128 in version 2)
            }
        }

        #endregion

        #region Read Data Block
        /// <summary>
        /// Reads the 16-byte block header into the shared tmpReadDataBlockHeader, which ScanData
        /// then uses for the samples that follow. Returns false, after a message, when the stream
        /// ends or a read fails partway.
        /// </summary>
        public override bool ReadDataBlockHeader()
        {
            try
            {
                // The type is read as int16 and cast directly, so unknown values reach the default
                // case in ScanData.
                tmpReadDataBlockHeader.Type = (DataStructuresBase.DataType)br.ReadInt16();
                // The timestamp is split into an upper part and a lower 4 bytes;
                // GetEntireTimestamp combines them for callers.
                tmpReadDataBlockHeader.UpperByteOf5ByteTimestamp = br.ReadUInt16();

                tmpReadDataBlockHeader.TimeStampLower4Bytes = br.ReadUInt32();

                // Channel, unit, waveform count and word count are each int16, so negative values
                // from a damaged file pass through to ScanData's range checks.
                tmpReadDataBlockHeader.ChannelID = br.ReadInt16();

                tmpReadDataBlockHeader.Unit = br.ReadInt16();
                tmpReadDataBlockHeader.NumberOfWaveforms = br.ReadInt16();
                tmpReadDataBlockHeader.NumberOfWordsInWaveform = br.ReadInt16();
                return (true);
            }
            catch (Exception e)
            {
                MessageBox.Show("Error: \"" + e.Message + "\"\r\nwhile reading data block header");
                return (false);
            }
        }
        #endregion

        #region Private stuff
        /// <summary>
        /// Returns true if the header has any nonzero timestamp or waveform count for units 0 up to
        /// each spike channel's NUnitTypes, or any nonzero event count; otherwise false.
        /// </summary>
        public bool HaveCounts()
        {
            for (int i = 0; i < CurrentReadHeader.NumSpikeChannels; i++)
            {
                // Only the first NUnitTypes columns are checked. Example: a channel with
                // NUnitTypes 2 and a count only in column 3 does not count.
                for (int j = 0; j < SpikeHeaderArray[i].NUnitTypes; j++)
                {
                    if (CurrentReadHeader.TSCounts[i, j] > 0) return (true);
                    if (CurrentReadHeader.WFCounts[i, j] > 0) return (true);
                }
            }
            // Event counts are checked only for the first NumEventChannels entries, not the whole
            // EVCounts array.
            for (int i = 0; i < CurrentReadHeader.NumEventChannels; i++)
            {
                if (CurrentReadHeader.EVCounts[i] > 0) return (true);
            }
            return (false);
        }
        #endregion

        #endregion
        #endregion
    }
}
