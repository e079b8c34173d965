/*
 * Reads NEX-format files into the shared channel and data structures. ReadDisplayAllHeaders opens
 * the file and has NexFileHeader.ReadHeader parse the file header and the fixed-size variable
 * headers. ReadHeader counts variables by type, gives each neuron, event and continuous variable
 * an index within its own type, and links each neuron with the waveform variable that has the same
 * wire and unit. ReadDisplayAllHeaders then builds the channel headers and runs ScanData, which
 * uses those indexes and links to send each variable's records into DataArray.
 * ReadContinuousChannelData later rereads continuous samples from the offsets recorded during the
 * scan, so ReadDisplayAllHeaders must run before the other readers.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ClassLibraryShared
{
    /// <summary>
    /// Every reader here shares the stream br and moves its position, so a call that seeks or reads
    /// changes where the next call starts.
    /// </summary>
    public class DataFilesNex : DataStructuresBase
    {

        /// <summary>
        /// The text box passed here receives ScanData's printed output. CurrentReadHeader stays
        /// null until ReadDisplayAllHeaders creates one, so ScanData and the header readers need
        /// that call to run first.
        /// </summary>
        public DataFilesNex(RichTextBox rtbDataText)
        {
            rtbData = rtbDataText;
            CurrentReadHeader = null;
        }
        /// <summary>
        /// Counts the ScanData calls in progress. A nonzero value makes any further ScanData call
        /// return ScanUnnecessary at once, and ScanData's finally block lowers the count again.
        /// </summary>
        private int entries = 0;

        public static class NexGlobals
        {
            /// <summary>
            /// These two constants have the same values as the decimal literals 827868494 and
            /// 894977358 that ReadHeader compares the file's first four bytes against.
            /// </summary>
            public const int MagicNumNex1 = 0x3158454E;
            public const int MagicNumNex5 = 0x3558454E;

            /// <summary>
            /// Type codes taken from the first field of each variable header. ReadHeader counts all
            /// seven, while ScanData has cases only for neuron, event, interval, waveform and
            /// continuous.
            /// </summary>
            public const int NexTypeNeuron = 0;
            public const int NexTypeEvent = 1;
            public const int NexTypeInterval = 2;
            public const int NexTypeWaveform = 3;
            public const int NexTypePopulationVector = 4;
            public const int NexTypeContinuous = 5;
            public const int NexTypeMarker = 6;
            /// <summary>
            /// Character used to pad fixed-length strings.
            /// </summary>
            public static char PadChar = (char)0;
        }

        /// <summary>
        /// One variable header as parsed by ReadHeader, plus two fields derived from it.
        /// indexInTypeSpecificArray is set only for neuron, event and continuous variables and
        /// stays 0 for the rest.
        /// </summary>
        public class NexVar
        {
            public int type;// variable type
            public int varVersion;
            public string name;
            /// <summary>
            /// Absolute byte position of the variable's data. ScanData seeks here, FitsInFile
            /// measures the rest of the file from here, and a continuous variable's offset becomes
            /// its block location for ReadContinuousChannelData.
            /// </summary>
            public int offsetInFile;
            /// <summary>
            /// For neurons, events and waveforms, ScanData reads this many 4-byte timestamps.
            /// Continuous variables use nPointsWave as their sample count instead.
            /// </summary>
            public int n;	// number of records
            public int wireNumber;
            public int unitNumber;
            public int gain;
            public int filter;
            public double xPos;
            public double yPos;
            public double WFrequency;
            public double ADtoMV;
            /// <summary>
            /// Points per waveform for waveform variables; in ScanData, also the number of 16-bit
            /// samples in a continuous variable.
            /// </summary>
            public int nPointsWave;
            public int NMarkers;
            public int MarkerLength;
            public double MVOffset;
            public double PreThresholdTimeInSeconds;
            /// <summary>
            /// Position of the variable among the earlier variables of its own type, in file order:
            /// the third neuron gets 2. ReadDisplayAllHeaders fills its header arrays in the same
            /// order, so this value indexes SpikeHeaderArray, EventHeaderArray,
            /// ContinuousHeaderArray and DataArray.SingleWireArray.
            /// </summary>
            public int indexInTypeSpecificArray;
            /// <summary>
            /// ReadHeader sets this in both directions for a linked neuron and waveform pair; it
            /// stays at -1 when no match is found.
            /// </summary>
            public int partnerVariableIndex = -1;
            //index of another variable in file that is waveforms OR units that goes with this one.  Set to negative if none used.
        }


        /// <summary>
        /// Keeps the PLX-style fields of FileHeader that the rest of the program reads, and adds
        /// the NEX counts and variable list. ReadHeader maps NEX variables onto the spike, event
        /// and continuous channel counts.
        /// </summary>
        public class NexFileHeader : FileHeader
        {
            public int t_begin;
            public int t_end;
            /// <summary>
            /// ReadHeader bounds this so that NumVars headers of 208 bytes fit in the rest of the
            /// stream; nexVarArray has exactly this length.
            /// </summary>
            public int NumVars;
            public DataFilesNex.NexVar[] nexVarArray;
            /// <summary>
            /// ScanData stores nothing for interval variables, and population vector and marker
            /// variables reach its default case.
            /// </summary>
            public int NumIntervalChannels;
            public int NumPopulationChannels;
            public int NumMarkerChannels;
            public int NumWaveformChannels;
            
            /// <summary>
            /// Runs Init so that a header built for reading starts from PLX defaults, which
            /// ReadHeader then partly overwrites.
            /// </summary>
            public NexFileHeader()
            {
                Init();
            }

            public NexFileHeader(double adfreq, int numSpikeChans, int numEventchans, int numSlowchans, byte bitsPerData, UInt16 spikeMagnitudeMV, UInt16 slowMagnitudeMV, UInt16 preAmpGain, byte widebandOverheadBits, byte trodalness, string comment, DateTime startTime)
                : base(adfreq, numSpikeChans, numEventchans, numSlowchans, bitsPerData, spikeMagnitudeMV, slowMagnitudeMV, preAmpGain, widebandOverheadBits, trodalness, comment, startTime)
            {
            }

            /// <summary>
            /// Sets the PLX magic number and version and a 256-character comment of pad characters.
            /// It then sizes the base count tables with the Plexon channel and event limits.
            /// </summary>
            protected override void Init()
            {
                MagicNumber = 0x584C4550;
                Version = 200;
                Comment = "".PadRight(256, NexGlobals.PadChar);
                Init(DataFilesPlexon.PlxGlobals.MaxChansInTSCountArray, DataFilesPlexon.PlxGlobals.MaxEventTypesInEVCountArray, 256);
            }

            /// <summary>
            /// Expects br at the start of the file. Parses the file header and NumVars variable
            /// headers, counts variables by type, links neuron and waveform pairs, assigns fixed
            /// PLX-style settings and leaves the stream at offset 7504. Any failure, such as a bad
            /// magic value or an impossible variable count, shows a message box and returns false,
            /// and the counts may then be only partly filled.
            /// </summary>
            public override Boolean ReadHeader(BinaryReader br)
            {
                try
                {
                    // The file's magic number and version stay out of the header, which keeps the .plx
                    // ones of Init, so a save as .plx writes the whole header.
                    uint magic = br.ReadUInt32();
                    // The counts are reset before parsing so that a reused header does not add to
                    // earlier totals; the type switch below then increments them.
                    NumSpikeChannels = 0;
                    NumEventChannels = 0;
                    NumContinuousChannels = 0;
                    NumIntervalChannels = 0;
                    NumPopulationChannels = 0;
                    NumMarkerChannels = 0;
                    NumWaveformChannels = 0;
                    // Only this magic value (NEX1) leads to parsing of the file and variable
                    // headers. Any other value, the newer format's (NEX5) included, is refused.
                    if (magic == 827868494) //start of NexFileHeader -------------------------
                    {
                        int version = br.ReadInt32();
                        Comment = ReadString(br, 256);
                        ExactAdFrequency = br.ReadDouble();
                        // The cast drops the fraction, so an exact rate of 40000.7 gives an
                        // ADFrequency of 40000.
                        ADFrequency = (int)ExactAdFrequency;
                        t_begin = br.ReadInt32();
                        t_end = br.ReadInt32();
                        NumVars = br.ReadInt32();
                        // Reads past the reserved area after NumVars so that the stream reaches
                        // the first variable header.
                        ReadString(br, 256 + 4);

                        // each variable header occupies 208 bytes
                        if (NumVars < 0 || NumVars > (br.BaseStream.Length - br.BaseStream.Position) / 208)
                        {
                            // Worked bound: with 2080 bytes left after the file header, at most
                            // 2080 / 208 = 10 variables pass. A count of 11, or a negative count,
                            // throws here before the array is allocated.
                            throw new Exception("Invalid number of variables " + NumVars + " for NEX file");
                        }
                        nexVarArray = new NexVar[NumVars];
                        for (Int32 nexVar = 0; nexVar < NumVars; nexVar++)
                        {
                            nexVarArray[nexVar] = new NexVar();
                            NexVar newNexVar = nexVarArray[nexVar];

                            newNexVar.type = br.ReadInt32();
                            newNexVar.varVersion = br.ReadInt32();
                            newNexVar.name = ReadString(br, 64);

                            newNexVar.offsetInFile = br.ReadInt32();
                            newNexVar.n = br.ReadInt32();
                            newNexVar.wireNumber = br.ReadInt32();
                            newNexVar.unitNumber = br.ReadInt32();
                            newNexVar.gain = br.ReadInt32();
                            newNexVar.filter = br.ReadInt32();
                            newNexVar.xPos = br.ReadDouble();
                            newNexVar.yPos = br.ReadDouble();
                            newNexVar.WFrequency = br.ReadDouble();
                            newNexVar.ADtoMV = br.ReadDouble();
                            newNexVar.nPointsWave = br.ReadInt32();
                            newNexVar.NMarkers = br.ReadInt32();
                            newNexVar.MarkerLength = br.ReadInt32();
                            newNexVar.MVOffset = br.ReadDouble();
                            newNexVar.PreThresholdTimeInSeconds = br.ReadDouble();
                            // Skips the padding that completes the 208-byte variable header: 4 + 4
                            // + 64 + 6×4 + 4×8 + 3×4 + 2×8 + 52 = 208.
                            ReadString(br, 52);
                            switch (newNexVar.type)
                            {
                                case NexGlobals.NexTypeNeuron:
                                    newNexVar.indexInTypeSpecificArray = NumSpikeChannels;
                                    ++NumSpikeChannels;
                                    // Only earlier variables are searched, so whichever of a
                                    // neuron and its waveform comes later in the file makes the
                                    // link. The first earlier waveform with the same wire and unit
                                    // is taken, and each side then points at the other.
                                    for (Int32 i = 0; i < nexVar; ++i)
                                    {
                                        NexVar previousNexVar = nexVarArray[i];
                                        if (previousNexVar.type == NexGlobals.NexTypeWaveform)
                                        {
                                            if (previousNexVar.wireNumber == newNexVar.wireNumber &&
                                                previousNexVar.unitNumber == newNexVar.unitNumber)
                                            {
                                                previousNexVar.partnerVariableIndex = nexVar;
                                                newNexVar.partnerVariableIndex = i;
                                                break;
                                            }
                                        }
                                    }
                                    break;
                                case NexGlobals.NexTypeEvent:
                                    newNexVar.indexInTypeSpecificArray = NumEventChannels;
                                    ++NumEventChannels;
                                    break;
                                case NexGlobals.NexTypeInterval:
                                    ++NumIntervalChannels;
                                    break;
                                case NexGlobals.NexTypeWaveform:
                                    // Mirrors the neuron search: a waveform links to the first
                                    // earlier neuron with a matching wire and unit. Waveforms get
                                    // no indexInTypeSpecificArray of their own; ScanData reaches
                                    // the spike channel through the partner neuron's index.
                                    for(Int32 i = 0; i < nexVar; ++i)
                                    {
                                        NexVar previousNexVar = nexVarArray[i];
                                        if (previousNexVar.type == NexGlobals.NexTypeNeuron)
                                        {
                                            if (previousNexVar.wireNumber == newNexVar.wireNumber &&
                                                previousNexVar.unitNumber == newNexVar.unitNumber)
                                            {
                                                previousNexVar.partnerVariableIndex = nexVar;
                                                newNexVar.partnerVariableIndex = i;
                                                break;
                                            }
                                        }
                                    }
                                    ++NumWaveformChannels;
                                    // The file header holds the waveform length as the PLX header does.
                                    NumPointsWaveAuxiliary = newNexVar.nPointsWave;
                                    // Each waveform variable overwrites both values, so the last
                                    // one in the file sets them for every spike channel. Example:
                                    // 0.0004 s at 40000 Hz gives Math.Round(16.0) = 16 points.
                                    // Math.Round sends exact halves to the even integer.
                                    NumPointsPreThresholdAuxiliary = (int)Math.Round(newNexVar.PreThresholdTimeInSeconds * newNexVar.WFrequency);
                                    break;
                                case NexGlobals.NexTypePopulationVector:
                                    ++NumPopulationChannels;
                                    break;
                                case NexGlobals.NexTypeContinuous:
                                    newNexVar.indexInTypeSpecificArray = NumContinuousChannels;
                                    ++NumContinuousChannels;
                                    break;
                                case NexGlobals.NexTypeMarker:
                                    ++NumMarkerChannels;
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // The ternary only chooses the message text. Either way the exception
                        // reaches the catch below, which shows it and returns false.
                        throw new Exception((magic == 894977358 ? "Unsupported newer format (NEX5)" : "Wrong magic number " + magic) + " for NEX file");
                    }//-end of NexFileHeader -------------------------

                    // ReadDisplayAllHeaders checks this flag after the scan to decide whether to
                    // print the headers again.
                    ChangedCountsFlag = false;
                    // None of these settings are read from the file. The values in effect on
                    // return come from the second group: 16-bit samples, 3000 mV for both spike
                    // and slow ranges, gain 1 and trodalness 1.
                    PreAmpGain = 1;
                    SpikeMaxMagnitudeMV_singleSided = 3000;
                    SlowMaxMagnitudeMV_singleSided = 5000;
                    BitsPerSpikeSample = 12;
                    BitsPerSlowSample = 12;
                    Trodalness = 1;
                    DataTrodalness = 1;

                    //From the Nex File Format Document
                    BitsPerSpikeSample = 16;
                    BitsPerSlowSample = 16;
                    SpikeMaxMagnitudeMV_singleSided = 3000;
                    SlowMaxMagnitudeMV_singleSided = 3000;
                    PreAmpGain = 1;

                    // Reads two more bytes and skips a further 35 characters. The absolute seek
                    // below then sets the final position, whatever these reads consumed.
                    StartTimeMilliseconds = br.ReadUInt16();
                    ReadString(br, 35);
                    WidebandScaleFactorBits = 0;
                    // ReadDisplayAllHeaders takes dataStart from the stream position, which this
                    // seek sets.
                    br.BaseStream.Seek(7504, SeekOrigin.Begin);

                    return true;
                }
                catch (Exception e)
                {
                    MessageBox.Show("Error: " + e.Message
                        + "\r\nWhile reading PLX file header.");
                    return false;
                }
            }
        }

        public class NexSpikeChanHeader : SpikeChanHeader
        {
            public NexSpikeChanHeader()
                : base()
            {
            }

            /// <summary>
            /// Pads the name to 32 characters with PadChar before the base constructor receives it.
            /// </summary>
            public NexSpikeChanHeader(string name, Int32 channelID, int headstageGain, Int32 threshold, NexFileHeader fh, Int32 referenceChannelID)
                : base(name.PadRight(32, NexGlobals.PadChar), channelID, headstageGain, threshold, referenceChannelID)
            {
            }
        }

        /// <summary>
        /// ReadDisplayAllHeaders creates ContinuousHeaderArray with this element type and fills it
        /// through the five-argument constructor.
        /// </summary>
        public class NexContinuousChannelHeader : ContinuousChannelHeader
        {
            public NexContinuousChannelHeader()
                : base()
            {
            }

            public NexContinuousChannelHeader(string name, Int32 channelID, double adfreq, int gain, int preampgain)
                : base(name, channelID, adfreq, gain, preampgain)
            {
            }
        }

        /// <summary>
        /// Reads the nex file header and spike channel headers and prints them to a text box
        /// </summary>
        public override Boolean ReadDisplayAllHeaders(ListBox availableChannels, RichTextBox rtbHeaderText, string filename, SelectiveLoadParameters selectiveLoad)
        {
            // Closes any previously open file first. Every later failure returns false, most of
            // them after closing the file again. On success the header text box holds the printed
            // headers, the data have been scanned into DataArray, and the load events are raised.
            CloseFile();
            if (!OpenForReading(filename))
            {
                return false;
            }

            // A new header is made for each load. ScanData, PrintAllHeaders and the channel
            // readers cast CurrentReadHeader back to NexFileHeader, so it must be of this type.
            CurrentReadHeader = new NexFileHeader();
            NexFileHeader nfh = (NexFileHeader)CurrentReadHeader;
            EventAggregator.FileChanged = false;

            if (availableChannels != null)
            {
                availableChannels.Items.Clear();
            }
            rtbHeaderText.Clear();
            if (rtbData != null)
            {
                rtbData.Clear();
            }


            ReasonForStop end = ReasonForStop.NotStopped;
            try
            {
                if (!CurrentReadHeader.ReadHeader(br))
                {
                    CloseFile();
                    return false;
                }

                // Caps the length of the spike header array at 4095 channels and stops the load
                // when a count outside 0 to 4095 is found.
                if (CurrentReadHeader.NumSpikeChannels < 0 || CurrentReadHeader.NumSpikeChannels > 4095)
                {
                    MessageBox.Show
                      (("Header has invalid number of spike channels "
                          + CurrentReadHeader.NumSpikeChannels
                          + ", file may be corrupted. Will not read further."));
                    CloseFile();
                    return false;
                }

                // Array lengths equal the type counts from ReadHeader. The three loops below fill
                // them in file order, the same order in which ReadHeader assigned
                // indexInTypeSpecificArray, so slot k and index k refer to the same variable.
                SpikeHeaderArray = new NexSpikeChanHeader[CurrentReadHeader.NumSpikeChannels];
                ContinuousHeaderArray = new NexContinuousChannelHeader[CurrentReadHeader.NumContinuousChannels];
                EventHeaderArray = new EventHeader[CurrentReadHeader.NumEventChannels];
                DataArray = new EphysDataArray(CurrentReadHeader);

                //Read vars to headers
                Int32 spikeChannelIndex = 0;
                for (Int16 nexFileVarIndex = 0; nexFileVarIndex < nfh.NumVars; nexFileVarIndex++)
                {
                    if (nfh.nexVarArray[nexFileVarIndex].type == NexGlobals.NexTypeNeuron)
                    {
                        SpikeHeaderArray[spikeChannelIndex] = new NexSpikeChanHeader();

                        SpikeChanHeader sch = SpikeHeaderArray[spikeChannelIndex];
                        NexVar nv = nfh.nexVarArray[nexFileVarIndex];
                        sch.ChannelID = nv.wireNumber;
                        sch.NexUnit = nv.unitNumber;
                        sch.Name = nv.name;
                        // The gain is 1, as the reader scales no samples; the signal name is empty, as a
                        // variable holds none; a neuron without a waveform variable has no waveform points.
                        sch.ChannelSpecificGain = 1;
                        sch.SigName = "";
                        sch.NumPointsWaves = nv.partnerVariableIndex < 0 ? 0 : nfh.NumPointsWaveAuxiliary;
                        // The pre-threshold count is copied even when NumPointsWaves is 0, because
                        // ReadHeader keeps a single value for the whole file.
                        sch.NumPointsPreThreshold = nfh.NumPointsPreThresholdAuxiliary;

                        spikeChannelIndex++;
                    }
                }

                Int32 eventChannelIndex = 0;
                for (Int16 nexFileVarIndex = 0; nexFileVarIndex < nfh.NumVars; nexFileVarIndex++)
                {
                    if (nfh.nexVarArray[nexFileVarIndex].type == NexGlobals.NexTypeEvent)
                    {
                        EventHeaderArray[eventChannelIndex] = new EventHeader();

                        EventHeader eh = EventHeaderArray[eventChannelIndex];
                        NexVar nv = nfh.nexVarArray[nexFileVarIndex];
                        // Event variables carry no ID of their own; they are numbered from 1 in file order.
                        eh.EventID = eventChannelIndex + 1;
                        eh.Name = nv.name;

                        eventChannelIndex++;
                    }
                }

                Int32 contChannelIndex = 0;
                for (Int16 nexVar = 0; nexVar < nfh.NumVars; nexVar++)
                {
                    if (nfh.nexVarArray[nexVar].type == NexGlobals.NexTypeContinuous)
                    {
                        // Continuous variables are numbered from 1 in file order, and take their
                        // name and sampling rate from the variable header.
                        NexVar nv = nfh.nexVarArray[nexVar];
                        ContinuousHeaderArray[contChannelIndex] = new NexContinuousChannelHeader(nv.name, contChannelIndex + 1, nv.WFrequency, 1, 1);
                        contChannelIndex++;
                    }
                }

                // DataArray.Init receives all three header arrays; a false result ends the load
                // here with false.
                if (!DataArray.Init(selectiveLoad, CurrentReadHeader, SpikeHeaderArray, EventHeaderArray, ContinuousHeaderArray))
                {
                    return false;
                }

                // Records the stream position that ReadHeader's final seek left.
                dataStart = br.BaseStream.Position;
                PrintAllHeaders(true, rtbHeaderText);

                DialogResult ignoreErrorResult;
                try
                {
                    // DoEvents lets the window repaint the printed headers before the scan, which
                    // runs on this same thread.
                    Application.DoEvents();
                    // Scans without printing. Continuous samples are kept only when the
                    // selective-load settings ask for them; in the other mode the scan still
                    // records each continuous block but keeps no samples.
                    end = ScanData(false, false, false, false,
                        selectiveLoad.MakeContinuousDataAvailable ? ScanMode.StoreEverything : ScanMode.AllExceptContinuousChannels, null);

                    if (CurrentReadHeader.ChangedCountsFlag)
                    {
                        rtbHeaderText.AppendText("\r\n\r\nTimestamp/event counts in header are missing or inaccurate.  Counts shown below were obtained by scanning entire file.\n\n");
                        PrintAllHeaders(false, rtbHeaderText);
                    }
                    // EndOfFile, ScanUnnecessary and any other reason not handled here count as
                    // success.
                    if (end == ReasonForStop.UserQuit)
                    {
                        return false;
                    }
                    else if (end == ReasonForStop.Error)
                    {
                        MessageBox.Show("Failed to fully read datablocks for file: \"" + filename + "\"\r\nFile may be in use, corrupted, or inaccessible.");
                        CloseFile();
                        return false;
                    }
                }
                catch (Exception e)
                {
                    // Choosing Yes keeps the file open and carries on as a successful load, with
                    // the error noted in the header text.
                    ignoreErrorResult = MessageBox.Show("Error: " + e.Message
                        + "\r\nwhile scanning datablocks in file: \"" + filename + "\"\r\n\r\nAttempt to work with file? (This is not guaranteed to work)",
                        "Error", MessageBoxButtons.YesNo);
                    if (ignoreErrorResult == DialogResult.No)
                    {
                        CloseFile();
                        return false;
                    }
                    else
                    {
                        rtbHeaderText.AppendText("Error reading data blocks : " + e.Message + "\n");
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from closing or appending is swallowed, so the method still
                // returns false.
                try
                {
                    CloseFile();
                    rtbHeaderText.AppendText("Error reading headers : " + e.Message + "\n");
                }
                catch
                { }
                return false;
            }
            finally
            {
                // Runs on every exit, including the early returns. It scrolls the header text back
                // to the start unless the control was disposed during the load.
                if (!rtbHeaderText.IsDisposed)
                {
                    rtbHeaderText.SelectionStart = 0;
                    rtbHeaderText.ScrollToCaret();
                }
            }
            // Reached only after a successful or user-accepted scan; listeners are then told that
            // a file was loaded.
            EventAggregator.TriggerUpdateMemoryReport();
            EventAggregator.OnLoadedPlxFile(this);
            return true;
        }

        /// <summary>
        /// Prints the header's MagicNumber as eight uppercase hex digits and its Version before the
        /// base printout. With clearOldInfo false the text is appended, as ReadDisplayAllHeaders
        /// does when it reprints after the scan.
        /// </summary>
        public void PrintAllHeaders(Boolean clearOldInfo, RichTextBox rtb)
        {
            if (clearOldInfo)
            {
                rtb.Clear();
            }
            rtb.AppendText("ID number      : 0x"
                + ((NexFileHeader)CurrentReadHeader).MagicNumber.ToString(("X8")) + "\n");
            rtb.AppendText("Version        : "
                + ((NexFileHeader)CurrentReadHeader).Version + "\n");

            base.PrintAllHeaders(false, rtb);
        }

        /// <summary>
        /// Walks through all variables of the file and stores spike timestamps, waveforms and continuous blocks.
        /// </summary>
        public override ReasonForStop ScanData(Boolean printText, Boolean printWaveformValues, Boolean printUnsortedUnits, Boolean printInvalidatedUnits, ScanMode scanMode, EphysDataArray.TrodeGroupID group = null)
        {
            // Needs CurrentReadHeader, the header arrays and DataArray from ReadDisplayAllHeaders.
            // Each variable is reached by an absolute seek to its offset, so the scan does not
            // depend on where the stream was left. group must be non-null when StoreTrodalGroup or
            // StoreSingleChannelSpikes reaches the variable loop.
            NexFileHeader nfh = (NexFileHeader)CurrentReadHeader;
            ReasonForStop reason = ReasonForStop.NotStopped;
            // A nested call, such as one started through Application.DoEvents inside the loop,
            // finds entries above 0 and returns before it touches the stream.
            if (entries > 0)
            {
                return ReasonForStop.ScanUnnecessary;
            }
            reason = PreScan(scanMode, group);
            if (reason != ReasonForStop.NotStopped)
            {
                return reason;
            }
            // The counter rises only after PreScan succeeds. From here every exit must lower it
            // again: the finally block does this for returns inside the try, and the null-stream
            // branch does it itself because it returns before the try.
            entries++;
            // One buffer is reused for every waveform; it is replaced when a variable has as many
            // points as the buffer holds, or more.
            short[] waveformBuffer = new short[128];
            short[] continuousSamples = null;
            if (br == null)
            {
                entries--;
                MessageBox.Show("No data file has been selected or opened");
                return ReasonForStop.UserQuit;
            }
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                // lock(this) blocks other threads that scan the same object. Same-thread re-entry,
                // which a lock allows, is caught by entries above.
                lock (this)
                {
                    if (scanMode == ScanMode.StoreTrodalGroup)
                    {
                        // Worked example: for a 600 MB file, StoreTrodalGroup stays in place only
                        // when available virtual memory is 1.2 GB or less. Any file under 5e8
                        // bytes always switches to StoreUnstoredSpikeChannels.
                        if (readFileLength < 5e8 || GalmevanLibrary.Tools.GetAvailableVirtualMemory() > (ulong)(readFileLength * 2L))
                        {
                            scanMode = ScanMode.StoreUnstoredSpikeChannels;
                        }
                    }
                    // Files over 2e9 bytes never keep continuous samples, whatever the caller
                    // asked for.
                    if (scanMode == ScanMode.StoreEverything && readFileLength > 2e9)
                    {
                        scanMode = ScanMode.AllExceptContinuousChannels;
                    }
                    if (printText)
                    {
                        // The text box is touched only through Invoke or BeginInvoke, so printing
                        // also works when the scan runs off the UI thread.
                        rtbData.BeginInvoke(new DataStructuresBase.Clear(rtbData.Clear));
                    }
                    StopReadFlag = false;
                    if (printText)
                    {
                        int[] tabs = new int[] { 0, 50, 125, 200, 250, 300, 350 };
                        rtbData.Invoke(new MethodInvoker(() => { rtbData.SelectionTabs = tabs; }));
                        rtbData.BeginInvoke(new Action<string>(rtbData.AppendText), new object[] { "Index\tticks\tsecs\tType\tID\tunit\tName\n" });
                    }
                    StringBuilder textBuffer = new StringBuilder("");
                    bool warnedUnknownType = false;
                    // Updated only by waveform variables whose timestamps are read. PostScan
                    // receives the last timestamp of the last such variable, or 0 if there is
                    // none.
                    long lastTimestamp = 0;
                    int index = 0;
                    try
                    {
                        for (int varIndex = 0; varIndex < nfh.NumVars; varIndex++)
                        {
                            // The stop flag is checked once per variable, so a stop request takes
                            // effect only between variables.
                            if (StopReadFlag)
                            {
                                reason = ReasonForStop.UserQuit;
                                MessageBox.Show("Quitting file read.");
                                break;
                            }
                            NexVar nv = nfh.nexVarArray[varIndex];
                            // Because each variable is reached by an absolute seek, neither the
                            // order of variables nor the amount the previous case read matters. A
                            // position mismatch ends the scan as Error.
                            long position = br.BaseStream.Seek(nv.offsetInFile, SeekOrigin.Begin);
                            if (position != nv.offsetInFile)
                            {
                                MessageBox.Show("Unable to seek to position " + nv.offsetInFile + ", instead reached " + position);
                                reason = ReasonForStop.Error;
                                break;
                            }
                            if (index % 5000 == 0)
                            {
                                if (printText)
                                {
                                    rtbData.BeginInvoke(new Action<string>(rtbData.AppendText), new object[] { textBuffer.ToString() });
                                    textBuffer.Length = 0;
                                    if (rtbData.InvokeRequired)
                                    {
                                        Thread.Sleep(5);
                                    }
                                }
                            }
                            // Progress is the stream position as a fraction of the file length;
                            // for example, offset 250000 in a 1000000-byte file shows 0.25.
                            EventAggregator.UpdateProgressBar((double)br.BaseStream.Position / (double)readFileLength);
                            Application.DoEvents();
                            EventAggregator.TriggerUpdateMemoryReport();
                            long availableMemory = (long)GalmevanLibrary.Tools.GetAvailableVirtualMemory();
                            // Below 5e7 bytes of free virtual memory, the user is asked before
                            // each further variable; answering No ends the scan as UserQuit.
                            if (availableMemory < 5e7)
                            {
                                DialogResult continueResult = MessageBox.Show("Available memory is getting low. Continue loading file? (This may fail, and it is recommended you use \"Load Selective\", which allows selective loading of some file components and not others.", "Warning", MessageBoxButtons.YesNo);
                                if (continueResult == DialogResult.No)
                                {
                                    reason = ReasonForStop.UserQuit;
                                    break;
                                }
                            }
                            // Because of short-circuit evaluation, group is dereferenced only in
                            // the two modes that need it. StoreEverything and
                            // StoreUnstoredSpikeChannels store every variable, while the other two
                            // store only variables on the requested wires.
                            bool store = scanMode == ScanMode.StoreEverything
                                || (scanMode == ScanMode.StoreTrodalGroup && DataArray.TrodeArray[group.TrodalGroupIndex].ContainsWireID(nv.wireNumber))
                                || (scanMode == ScanMode.StoreSingleChannelSpikes && DataArray.SingleWireArray[((EphysDataArray.WireID)group).GetWireIndex()].ChannelID == nv.wireNumber)
                                || scanMode == ScanMode.StoreUnstoredSpikeChannels;
                            int channelIndex;
                            switch (nv.type)
                            {
                                case NexGlobals.NexTypeNeuron:
                                    // A neuron with a waveform partner is skipped here. Its
                                    // timestamps are read together with the waveforms in the
                                    // waveform case, so they are not stored twice.
                                    if (nv.partnerVariableIndex >= 0)
                                    {
                                        continue;
                                    }
                                    channelIndex = nv.indexInTypeSpecificArray;
                                    store = scanMode == ScanMode.StoreEverything
                                        || (scanMode == ScanMode.StoreTrodalGroup && DataArray.TrodeArray[group.TrodalGroupIndex].ContainsWireID(nv.wireNumber))
                                        || (scanMode == ScanMode.StoreSingleChannelSpikes && DataArray.SingleWireArray[((EphysDataArray.WireID)group).GetWireIndex()].ChannelID == nv.wireNumber)
                                        || scanMode == ScanMode.StoreUnstoredSpikeChannels;
                                    // Channels that already hold waveforms, or whose spikes were
                                    // already counted, are not stored again.
                                    if (store && DataArray.SingleWireArray[channelIndex].HaveStoredSpikeWaveforms)
                                    {
                                        store = false;
                                    }
                                    if (!store)
                                    {
                                        break;
                                    }
                                    EphysDataArray.SpikeChannel spikeChannel = DataArray.SingleWireArray[channelIndex];
                                    if (spikeChannel.HaveCountedSpikes)
                                    {
                                        break;
                                    }
                                    br.BaseStream.Seek(nv.offsetInFile, SeekOrigin.Begin);
                                    // Checks that n four-byte timestamps fit between the offset
                                    // and the end of the file. If they do not, the
                                    // EndOfStreamException reaches the outer catch and the scan
                                    // ends as Error.
                                    if (!FitsInFile(nv, nv.n, 4))
                                    {
                                        throw new EndOfStreamException();
                                    }
                                    if (spikeChannel.Spikes == null)
                                    {
                                        spikeChannel.Spikes = new EphysDataArray.Spike[nv.n];
                                    }
                                    for (int i = 0; i < nv.n; i++)
                                    {
                                        // The unit number is cast to short for storage.
                                        spikeChannel.StoreSpikeTimestamp((short)nv.unitNumber, br.ReadInt32(), false);
                                    }
                                    break;
                                case NexGlobals.NexTypeWaveform:
                                    int pointsPerWaveform = nv.nPointsWave;
                                    // A waveform variable with no neuron partner has no spike
                                    // channel to be stored in.
                                    if (nv.partnerVariableIndex < 0)
                                    {
                                        break;
                                    }
                                    try
                                    {
                                        // The waveforms are stored in the spike channel of the
                                        // partner neuron, found through that neuron's
                                        // indexInTypeSpecificArray.
                                        channelIndex = nfh.nexVarArray[nv.partnerVariableIndex].indexInTypeSpecificArray;
                                        EphysDataArray.SpikeChannel waveformChannel = DataArray.SingleWireArray[channelIndex];
                                        if (waveformChannel.HaveStoredSpikeWaveforms)
                                        {
                                            store = false;
                                        }
                                        if (store || printWaveformValues)
                                        {
                                            // Two checks: the point count itself must fit, and n
                                            // records of 4 + 4 × points bytes must fit. With 32
                                            // points each record takes 132 bytes, so 1320 bytes
                                            // left allow at most 10 spikes.
                                            if (!FitsInFile(nv, pointsPerWaveform, 4) || !FitsInFile(nv, nv.n, 4 + 4L * pointsPerWaveform))
                                            {
                                                throw new EndOfStreamException();
                                            }
                                            if (pointsPerWaveform >= waveformBuffer.Length)
                                            {
                                                waveformBuffer = new short[pointsPerWaveform];
                                            }
                                            // All n timestamps come before the waveform values, so
                                            // they are read into this array first and then paired
                                            // one by one with the waveforms read below.
                                            int[] timestamps = new int[nv.n];
                                            if (!waveformChannel.HaveCountedSpikes)
                                            {
                                                if (waveformChannel.NumTotalReadSpikes == 0)
                                                {
                                                    waveformChannel.Trodalness = GetTrodalnessFromType(tmpReadDataBlockHeader.Type);
                                                }
                                                if (waveformChannel.Spikes == null)
                                                {
                                                    waveformChannel.Spikes = new EphysDataArray.Spike[nv.n];
                                                }
                                                for (int i = 0; i < nv.n; i++)
                                                {
                                                    timestamps[i] = br.ReadInt32();
                                                }
                                                if (nv.n > 0)
                                                {
                                                    lastTimestamp = timestamps[nv.n - 1];
                                                }
                                            }
                                            for (int spike = 0; spike < nv.n; spike++)
                                            {
                                                waveformChannel.StoreSpikeTimestamp((short)nv.unitNumber, timestamps[spike], true);
                                                for (int point = 0; point < pointsPerWaveform; point++)
                                                {
                                                    // Each point is read as a 4-byte integer and cast to
                                                    // short, which keeps only the low 16 bits: 70000
                                                    // becomes 4464.
                                                    waveformBuffer[point] = (short)br.ReadInt32();
                                                }
                                                waveformChannel.StoreSpikeWaveform((short)nv.unitNumber, waveformBuffer, pointsPerWaveform);
                                            }
                                        }
                                    }
                                    catch (IOException)
                                    {
                                        // The size check throws EndOfStreamException, which is an
                                        // IOException, so a short waveform variable is caught
                                        // here. The scan records EndOfFile and moves on to the
                                        // next variable.
                                        MessageBox.Show("File appears to be truncated.");
                                        reason = ReasonForStop.EndOfFile;
                                    }
                                    break;
                                case NexGlobals.NexTypeContinuous:
                                    // Min and max start at the opposite extremes. When no samples
                                    // are read, including for every variable that is not stored,
                                    // StoreContinuousBlock receives 32767 as the minimum and
                                    // -32768 as the maximum.
                                    short maxSample = -32768;
                                    short minSample = 32767;
                                    // Samples are kept only in StoreEverything; otherwise they are
                                    // skipped with ReadBytes, and only the block's location and
                                    // size are recorded.
                                    store = scanMode == ScanMode.StoreEverything;
                                    try
                                    {
                                        if (!FitsInFile(nv, nv.nPointsWave, 2))
                                        {
                                            throw new EndOfStreamException();
                                        }
                                        if (store)
                                        {
                                            continuousSamples = new short[nv.nPointsWave];
                                            for (int i = 0; i < nv.nPointsWave; i++)
                                            {
                                                short sample = br.ReadInt16();
                                                continuousSamples[i] = sample;
                                                if (sample > maxSample)
                                                {
                                                    maxSample = sample;
                                                }
                                                if (sample < minSample)
                                                {
                                                    minSample = sample;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            br.ReadBytes(2 * nv.nPointsWave);
                                        }
                                    }
                                    catch (IOException)
                                    {
                                        MessageBox.Show("File appears to be truncated.");
                                        reason = ReasonForStop.EndOfFile;
                                        break;
                                    }
                                    // When ContinuousCountsValid is set, no block is added, so a
                                    // later scan does not record the same blocks again.
                                    if (DataArray.EventAndContinuousCounts.ContinuousCountsValid)
                                    {
                                        break;
                                    }
                                    channelIndex = nv.indexInTypeSpecificArray;
                                    // offsetInFile is stored as the block's location, the same
                                    // position ReadContinuousChannelData seeks to when it reloads
                                    // samples that were not kept.
                                    DataArray.StoreContinuousBlock(channelIndex, (short)ContinuousHeaderArray[channelIndex].ChannelID, nv.nPointsWave, nv.offsetInFile,
                                        tmpReadDataBlockHeader.GetEntireTimestamp(), ContinuousHeaderArray[channelIndex].ExactAdFrequency,
                                        store ? continuousSamples : null, maxSample, minSample);
                                    break;
                                case NexGlobals.NexTypeEvent:
                                    // Event timestamps are stored once, like the continuous blocks.
                                    if (DataArray.EventAndContinuousCounts.EventCountsValid || !FitsInFile(nv, nv.n, 4))
                                    {
                                        break;
                                    }
                                    // The count rises by n before the timestamps are stored, and
                                    // only when the whole run of n four-byte values fits in the
                                    // file.
                                    DataArray.EventAndContinuousCounts.NumCountedEvents[nv.indexInTypeSpecificArray] += nv.n;
                                    for (int i = 0; i < nv.n; i++)
                                    {
                                        DataArray.StoreEventTimestamp(nv.indexInTypeSpecificArray, br.ReadInt32());
                                    }
                                    break;
                                case NexGlobals.NexTypeInterval:
                                    break;
                                default:
                                    // Population vector and marker variables, which ReadHeader
                                    // counts, also land here because this switch has no case for
                                    // them. Only the first unknown type in a scan shows a message.
                                    if (!warnedUnknownType)
                                    {
                                        MessageBox.Show("Warning: found unrecognized event type " + nv.type);
                                    }
                                    warnedUnknownType = true;
                                    break;
                            }
                            // Only Error ends the loop early. EndOfFile from a truncated variable
                            // still lets the remaining variables be scanned.
                            if (reason == ReasonForStop.Error)
                            {
                                break;
                            }
                        }
                        // A complete pass has reached the end of the file.
                        if (reason == ReasonForStop.NotStopped)
                        {
                            reason = ReasonForStop.EndOfFile;
                        }
                        EventAggregator.UpdateProgressBar(0d);
                        // Any reason other than EndOfFile returns here, which skips PostScan and
                        // the final text flush.
                        if (reason != ReasonForStop.EndOfFile)
                        {
                            return reason;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error: \"" + ex.Message + "\" while reading data blocks. Cannot load file.");
                        EventAggregator.UpdateProgressBar(0d);
                        return ReasonForStop.Error;
                    }
                    // PostScan runs only after a pass that ends in EndOfFile, and receives the
                    // elapsed scan time in milliseconds.
                    stopwatch.Stop();
                    PostScan(scanMode, group, lastTimestamp, stopwatch.ElapsedMilliseconds);
                    if (textBuffer.Length > 0)
                    {
                        if (printText)
                        {
                            rtbData.BeginInvoke(new Action<string>(rtbData.AppendText), new object[] { textBuffer.ToString() });
                        }
                    }
                    if (rtbData != null)
                    {
                        rtbData.BeginInvoke(new MethodInvoker(() => { rtbData.Refresh(); }));
                    }
                    // The flag is cleared again so that a stop request made during this scan does
                    // not stop the next one.
                    StopReadFlag = false;
                }
                EventAggregator.TriggerUpdateMemoryReport();
                return reason;
            }
            finally
            {
                // Runs for every return inside the try, lowering the re-entry counter and clearing
                // the status text.
                entries--;
                EventAggregator.TriggerSetStatusText("");
            }
        }

        /// <summary>
        /// Integer division gives the number of whole items that fit between the variable's offset
        /// and the end of the file. For example, 1000 bytes left at 4 bytes per item allows counts
        /// from 0 to 250, while any negative count fails.
        /// </summary>
        private bool FitsInFile(NexVar nv, long count, long bytesPerItem)
        {
            return count >= 0 && count <= (readFileLength - nv.offsetInFile) / bytesPerItem;
        }

        /// <summary>
        /// Reloads one block's samples from its recorded file location into RawQuantizedValues,
        /// allocating the array on first use and tracking the block's extreme values. It moves br,
        /// so it must not run while ScanData is reading. A failure shows a message and returns
        /// false, and the values may then be only partly filled.
        /// </summary>
        public override bool ReadContinuousChannelData(EphysDataArray.ContinuousBlockInfo continuousBlockInfo)
        {
            try
            {
                br.BaseStream.Seek(continuousBlockInfo.FileLocation, SeekOrigin.Begin);
                if (continuousBlockInfo.RawQuantizedValues == null)
                {
                    continuousBlockInfo.RawQuantizedValues = new short[continuousBlockInfo.NumSamples];
                }
                else
                {
                    // A reused array has its min and max reset to opposite extremes before the
                    // samples are compared.
                    continuousBlockInfo.MaxSampleValueInBlock = -32768d;
                    continuousBlockInfo.MinSampleValueInBlock = 32767d;
                }
                short[] values = continuousBlockInfo.RawQuantizedValues;
                for (int i = 0; i < continuousBlockInfo.NumSamples; i++)
                {
                    short sample = br.ReadInt16();
                    values[i] = sample;
                    if (sample > continuousBlockInfo.MaxSampleValueInBlock)
                    {
                        continuousBlockInfo.MaxSampleValueInBlock = sample;
                    }
                    if (sample < continuousBlockInfo.MinSampleValueInBlock)
                    {
                        continuousBlockInfo.MinSampleValueInBlock = sample;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error " + ex.Message + " reading sample data");
                return false;
            }
        }

        public override void ReadSpikeChannelHeader(int chan)
        {
        }

        /// <summary>
        /// Reads a name and an ID at the stream's current position into an existing
        /// EventHeaderArray entry, then skips two further fields; the caller must position br
        /// first.
        /// </summary>
        public override void ReadEventHeader(int chan)
        {
            EventHeaderArray[chan].Name = ReadString(br, 32);
            EventHeaderArray[chan].EventID = br.ReadInt32();
            ReadString(br, 128);
            ReadString(br, 132);
        }

        /// <summary>
        /// Reads a fixed-layout channel header at the current position into an existing entry.
        /// Version decides whether the exact rate is read as a double or copied from the integer
        /// rate, and the two skip lengths differ by 8, the size of that double.
        /// </summary>
        public override void ReadContinuousChannelHeader(int chan)
        {
            ContinuousChannelHeader header = ContinuousHeaderArray[chan];
            header.Name = ReadString(br, 32);
            header.ChannelID = br.ReadInt32();
            header.AdSampleRateApproximate = br.ReadInt32();
            header.ChannelSpecificGain = br.ReadInt32();
            header.Enabled = br.ReadInt32();
            header.PreAmpGain = br.ReadInt32();
            header.SpikeChannel = br.ReadInt32();
            ReadString(br, 128);
            if (((NexFileHeader)CurrentReadHeader).Version >= 200)
            {
                header.ExactAdFrequency = br.ReadDouble();
                ReadString(br, 104);
            }
            else
            {
                header.ExactAdFrequency = header.AdSampleRateApproximate;
                ReadString(br, 112);
            }
        }

        /// <summary>
        /// Fills the shared tmpReadDataBlockHeader from the current position: seven fields of 2, 2,
        /// 4, 2, 2, 2 and 2 bytes, 16 bytes in all. A failure shows a message and returns false.
        /// </summary>
        public override bool ReadDataBlockHeader()
        {
            try
            {
                tmpReadDataBlockHeader.Type = (DataType)br.ReadInt16();
                tmpReadDataBlockHeader.UpperByteOf5ByteTimestamp = br.ReadUInt16();
                tmpReadDataBlockHeader.TimeStampLower4Bytes = br.ReadUInt32();
                tmpReadDataBlockHeader.ChannelID = br.ReadInt16();
                tmpReadDataBlockHeader.Unit = br.ReadInt16();
                tmpReadDataBlockHeader.NumberOfWaveforms = br.ReadInt16();
                tmpReadDataBlockHeader.NumberOfWordsInWaveform = br.ReadInt16();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: \"" + ex.Message + "\"\r\nwhile reading data block header");
                return false;
            }
        }

        /// <summary>
        /// Returns true at the first positive timestamp or waveform count among each spike
        /// channel's NUnitTypes units, or at the first positive event count. With no channels, or
        /// with all counts zero, it returns false.
        /// </summary>
        public bool HaveCounts()
        {
            for (int channel = 0; channel < CurrentReadHeader.NumSpikeChannels; channel++)
            {
                for (int unit = 0; unit < SpikeHeaderArray[channel].NUnitTypes; unit++)
                {
                    if (CurrentReadHeader.TSCounts[channel, unit] > 0)
                    {
                        return true;
                    }
                    if (CurrentReadHeader.WFCounts[channel, unit] > 0)
                    {
                        return true;
                    }
                }
            }
            for (int eventChannel = 0; eventChannel < CurrentReadHeader.NumEventChannels; eventChannel++)
            {
                if (CurrentReadHeader.EVCounts[eventChannel] > 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
