/*
 * Reads JAGA .dat recordings into the shared ephys data structures as continuous channels. Each
 * packet in these files is an 8-byte prefix, then a datagram header, then interleaved 16-bit
 * samples. ReadDisplayAllHeaders opens the file and lets DatFileHeader.ReadHeader take the channel
 * count and rate from the first packets and rewind. It then builds the channel and data-gap event
 * headers and calls ScanData. ScanData calls ReadDataBlockHeader once per packet, and that call
 * fills tmpReadDataBlockHeader, dgh and the most-recent-block fields that ScanData reads right
 * after, so the two must stay paired in that order. Timestamp jumps become DataGapStart/DataGapEnd
 * event pairs, and the header counts are updated once the file end is reached.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
 

 namespace ClassLibraryShared
{
    /// <summary>
    /// Reader state such as br, rtbData, DataArray, CurrentReadHeader and tmpReadDataBlockHeader is
    /// not declared here and comes from DataStructuresBase; this class supplies the JAGA packet
    /// parsing.
    /// </summary>
    public class DataJAGA_Dat : DataStructuresBase
    {
        /// <summary>Indexes of the two data-gap events in EventHeaderArray.</summary>
        private enum events { DataGapStart = 0, DataGapEnd = 1 }

        /// <summary>
        /// These are bit positions, not masks; HasModeBit and DataGramHeader.GetModeWord shift 1 by
        /// the value, so USING_TTL becomes 0x8000 and IS_CRC 0x4000.
        /// </summary>
        private enum ModeBit :int
        {
            USING_TTL = 15, //bit 15 - TTL acquisition on/off
            IS_CRC = 14, //bit 14 - checksum on/off
            HAS_BACKLOG_INFO = 13, //bit 13 - Backlog counter on/off
            HAS_DISCARDED_INFO = 12 //bit 12 - Discarded packets counter on/off
        }

        public const double WIFI_DELAY_SECONDS = .0041;
        /// <summary>
        /// Values of the packet's format byte. Format 3 has no constant and is tested as a literal:
        /// it moves the channel count to the byte right after the format and builds timestamps from
        /// two 16-bit halves.
        /// </summary>
        public const int JAGA_FORMAT_STANDARD = 0;
        public const int JAGA_FORMAT_CRC = 1;
        public const int JAGA_FORMAT_CRC_EXTENDED = 2;
        #region PRIVATE data members

        /// <summary>
        /// Set by ReadDataBlockHeader and kept across packets. ScanData reads them right after each
        /// call, and a CRC packet is skipped using the counts left by the data packet before it,
        /// which are both zero before the first one.
        /// </summary>
        short numChansMostRecentDataBlock;
        short numSamplesMostRecentDataBlock;
        short mostRecentDataBlockModeWord;

        /// <summary>
        /// Number of ScanData calls in progress; a nonzero value makes a nested call return
        /// ScanUnnecessary. Raised only after PreScan succeeds and lowered in ScanData's finally.
        /// </summary>
        int entries = 0;
        /// <summary>
        /// Only its mode word is assigned, once per packet in ReadDataBlockHeader; ScanData then
        /// checks its IsCRCpacket to pass over CRC packets.
        /// </summary>
        DataGramHeader dgh = new DataGramHeader();
        #endregion

        #region PUBLIC data members


        /// <summary>
        /// Samples per channel in one packet, keyed by channel count. The same pairs are written
        /// out in the switches of ReadDataBlockHeader and DatFileHeader.ReadHeader, so all three
        /// must agree. For example, 8 channels × 86 = 688 samples, or 1376 bytes.
        /// </summary>
        public static readonly Dictionary<ushort, ushort> NSAMPLES_PER_CHAN_LUT = new Dictionary<ushort,ushort>()
        {
            {1,500},{2,250},{4,125},{8,86},{16,43}
        };

        #endregion

        #region PUBLIC methods needed by Spikes++

        // class DataJAGA_Dat constructor
        public DataJAGA_Dat(RichTextBox rtbDataText)
        {
            // ScanData appends its per-packet listing to rtbData when printText is set. The empty
            // header is replaced in ReadDisplayAllHeaders by one filled from the file.
            this.rtbData = rtbDataText;
            this.CurrentReadHeader = new DatFileHeader();
        }

        /// <summary>
        /// The short mode word is sign-extended when promoted to int, which keeps bit 15 intact:
        /// 0x8000 becomes -32768, and -32768 &amp; 0x8000 is 0x8000, so USING_TTL still reads as
        /// set.
        /// </summary>
        private bool HasModeBit(ModeBit bit)
        {
            return ((mostRecentDataBlockModeWord & (1 << (int) bit)) > 0);
        }

        /// <summary>
        /// This function is called before reading the header for each individual
        /// datablock in the DAT file.
        /// Returns false if there was a failure, and file scanning should stop
        /// This sets many properties like most recently saved continuous data info
        /// </summary>
        public override bool ReadDataBlockHeader()
        {
            // Any exception, including indexing past a short read at the end of the file, goes to
            // the catch, which shows it and returns false so ScanData stops.
            try
            {
                //read the datagram header.
                byte[] buf = br.ReadBytes(20);

                // The 20 bytes are the 8-byte prefix followed by the 12-byte datagram header, so
                // datagram offset n is buf[8 + n]: format at 8, mode word at 12-13, rate at 14-15,
                // elapsed seconds at 16-17, sequence number at 18-19.
                byte format = buf[8];

                // Little-endian, with buf[12] as the low byte. It is stored before the CRC test
                // below because both HasModeBit and dgh read it.
                mostRecentDataBlockModeWord = (short)((buf[13] << 8) + buf[12]);

                dgh.mode_word = (ushort)mostRecentDataBlockModeWord;

                // A CRC packet's payload is skipped and true is returned without touching
                // tmpReadDataBlockHeader; ScanData then sees dgh.IsCRCpacket and passes over the
                // rest of its loop body. The length uses the previous data packet's channel and
                // sample counts, plus 2 bytes for the extended diagnostic word.
                if (dgh.IsCRCpacket)
                {
                    int data_bytes = (numChansMostRecentDataBlock * numSamplesMostRecentDataBlock *2) +  (format == JAGA_FORMAT_CRC_EXTENDED ? 2 : 0);
                    br.ReadBytes( data_bytes );
                    return true;
                }

                // Formats 0 to 2 keep the channel count at datagram offset 2, and format 3 and
                // above at offset 1; DatFileHeader.ReadHeader makes the same choice.
                if (format < 3)
                {
                    numChansMostRecentDataBlock = buf[10];
                }
                else
                {
                    numChansMostRecentDataBlock = buf[9];
                }


                int freq = (buf[15] << 8) + buf[14];
                int elapsed_seconds = (buf[17] << 8) + buf[16];
                int sequence_num = (buf[19] << 8) + buf[18];
                

                // Extended packets carry a 2-byte diagnostic word after the 12-byte header, and it
                // has to be consumed so the stream is left on the first sample byte.
                if (format == JAGA_FORMAT_CRC_EXTENDED)
                {
                    br.ReadInt16(); //read and discard diagnostic value in extended format.
                }

                long timestamp;
                // Below format 3 the count is seconds times rate plus a sample index within the
                // second: at 1000 Hz, elapsed 3 and sequence 250 give 3250. From format 3 the two
                // words are halves of one 32-bit count with the low half in elapsed: elapsed 16
                // and sequence 2 give 16 + 2 × 65536 = 131088.
                if (format < 3) 
                {
                     timestamp = (elapsed_seconds * freq + sequence_num); 
                }
                else
                {
                    timestamp = elapsed_seconds + (sequence_num << 16);
                }
                


                // Samples per channel per packet, matching NSAMPLES_PER_CHAN_LUT. Any other
                // channel count falls back to 43 and is then rejected by the channel check below
                // unless the file header holds the same count.
                switch (numChansMostRecentDataBlock)
                {
                    case 8:
                        numSamplesMostRecentDataBlock = 86;
                        break;
                    case 4:
                        numSamplesMostRecentDataBlock = 125;
                        break;
                    case 2:
                        numSamplesMostRecentDataBlock = 250;
                        break;
                    case 1:
                        numSamplesMostRecentDataBlock = 500;
                        break;
                    case 16:
                        numSamplesMostRecentDataBlock = 43;
                        break;
                    default:
                        numSamplesMostRecentDataBlock = 43;
                        break;
                }
                

                // The whole packet is described as one continuous record with ChannelID and Unit
                // at -1. NumberOfWaveforms is the total sample count across channels (8 × 86 =
                // 688), which ScanData doubles to get the byte length.
                tmpReadDataBlockHeader.Type = DataType.ContinuousWaveform;
                tmpReadDataBlockHeader.SetTimestamp(timestamp);
                tmpReadDataBlockHeader.ChannelID = -1; //this is equivalent to a datatype
                tmpReadDataBlockHeader.Unit = -1;
                tmpReadDataBlockHeader.NumberOfWaveforms = (short)(numSamplesMostRecentDataBlock * numChansMostRecentDataBlock);
                tmpReadDataBlockHeader.NumberOfWordsInWaveform = 1; //treat all words in the dat packet as one 'waveform'
                // Every packet must match the channel count and rate that ReadHeader took from the
                // first packets. On a mismatch a message is shown and false is returned, and
                // ScanData then ends the scan as EndOfFile.
                if (numChansMostRecentDataBlock != this.CurrentReadHeader.NumContinuousChannels)
                {
                    MessageBox.Show("Found data packet with wrong number of channels: " + numChansMostRecentDataBlock + " instead of " + this.CurrentReadHeader.NumContinuousChannels);
                    return(false);
                }

                if (freq != this.CurrentReadHeader.ADFrequency)
                {
                    MessageBox.Show("Found data packet with wrong AD frequency: " + freq + " instead of " + this.CurrentReadHeader.ADFrequency);
                    return (false);
                }
                return (true);

            }
            catch (Exception err)
            {
                MessageBox.Show("Error: \"" + err.Message + "\"\r\nwhile reading data block header");
                return (false);
            }
        }

        /// <summary>
        /// This is called when first loading a .dat file, to display all information about it.
        /// This calls the other read and print methods
        /// Returns false if the user quit.
        /// </summary>
        public override bool ReadDisplayAllHeaders(ListBox availableChannels, RichTextBox rtbHeaderText,
                                string filename, FileBase.SelectiveLoadParameters contents)
        {
            // The previous file is closed first so br refers to the new one; if the open fails,
            // false is returned before the display is touched.
            CloseFile();
            if (!OpenForReading(filename))
            {
                return false;
            }

            //create the header
            CurrentReadHeader = new DatFileHeader();
            EventAggregator.FileChanged = false;

            // availableChannels may be null; this method only clears it and never fills it.
            if (availableChannels != null)
            {
                availableChannels.Items.Clear();
            }
            rtbHeaderText.Clear();
            if (rtbData != null)
            {
                rtbData.Clear();
            }
            ReasonForStop scanResult = ReasonForStop.NotStopped;
            try
            {
                // ReadHeader reads the first packets and seeks back to the start, so the scan
                // walks those same packets again.
                if (!CurrentReadHeader.ReadHeader(br))
                {
                    return false;
                }

                //Now we read + interpret all the relevant datablocks.
                SpikeHeaderArray = null;
                // There is no spike data, so SpikeHeaderArray is null and the two event channels
                // are the data-gap markers, in the order fixed by the events enum.
                CurrentReadHeader.NumEventChannels = 2;
                
                this.EventHeaderArray =  new EventHeader[] { new EventHeader("DataGapStart", 200),
											 new EventHeader("DataGapEnd", 201)};

                // One header per channel, named and numbered from 1, with the file's rate and
                // preamp gain. ScanData copies the ID from here into each ContinuousChannel it
                // creates.
                ContinuousHeaderArray = new ContinuousChannelHeader[CurrentReadHeader.NumContinuousChannels];
                for (short i = 0; i < CurrentReadHeader.NumContinuousChannels; i++)
				{
					ContinuousHeaderArray[i] = new ContinuousChannelHeader((i + 1).ToString(), i + 1, CurrentReadHeader.ADFrequency, 1, CurrentReadHeader.PreAmpGain);
				}

                
                DataArray = new EphysDataArray(CurrentReadHeader);
                if (!DataArray.Init(contents, CurrentReadHeader, null, EventHeaderArray, ContinuousHeaderArray))
                {
                    return (false);
                }
                // ScanData seeks back to this position at the start of each scan.
                dataStart = br.BaseStream.Position;
                PrintAllHeaders(true, rtbHeaderText);


                // Application.DoEvents lets the window repaint before the long scan, which stores
                // everything at load.
                try
                {
                    Application.DoEvents();
                    scanResult = ScanData(false, false, false, false, ScanMode.StoreEverything);
                    if (scanResult == ReasonForStop.UserQuit)
                    {
                        return false;
                    }
                    if (scanResult == ReasonForStop.Error)
                    {
                        MessageBox.Show("Failed to fully read datablocks for file: \"" + filename + "\"\r\nFile may be in use, corrupted, or inaccessible.");
                        return (false);
                    }
                }
                catch (Exception err)
                {
                    // If the user chooses Yes, the method continues with whatever was read,
                    // appends the error to the header text and still raises the loaded
                    // notification.
                    DialogResult dr = MessageBox.Show("Error: " + err.Message + "\r\nwhile scanning datablocks in file: \"" + filename + "\"\r\n\r\nAttempt to work with file? (This is not guaranteed to work)", "Error", MessageBoxButtons.YesNo);
                    if (dr == DialogResult.No)
                    {
                        return (false);
                    }
                    rtbHeaderText.AppendText("Error reading data blocks : " + err.Message + "\n");
                }
            }
            catch (Exception err)
            {
                // The append is guarded on its own so that a failure while reporting cannot stop
                // the return of false.
                try
                {
                    rtbHeaderText.AppendText("Error reading headers : " + err.Message + "\n");
                }
                catch
                {
                }
                return false;
            }
            finally
            {
                // This runs on every exit, early returns included, so the header text always ends
                // scrolled to its start.
                rtbHeaderText.SelectionStart = 0;
                rtbHeaderText.ScrollToCaret();
            }
            // These notifications are reached only after a successful scan or one the user chose
            // to keep.
            EventAggregator.TriggerUpdateMemoryReport();
            EventAggregator.OnLoadedPlxFile(this);

            return (true);
        }

        /// <summary>
        /// Declared with new, so a call made through a DataStructuresBase reference reaches the
        /// base version directly. Clearing happens only here, and the base is always told not to
        /// clear.
        /// </summary>
        public new void PrintAllHeaders(bool clearOldInfo, RichTextBox rtb)
        {
            if (clearOldInfo)
            {
                rtb.Clear();
            }
            base.PrintAllHeaders(false, rtb);
        }

        /// <summary>
        /// Walks every packet from dataStart to the end of the file. It rebases timestamps on the
        /// first data packet, records per-channel block counts and, when required, decodes samples
        /// into blocks. EndOfFile covers a normal finish, a rejected packet and a truncated last
        /// packet; UserQuit comes from StopReadFlag and Error from an exception. Only EndOfFile
        /// reaches the header count update and PostScan.
        /// </summary>
        public override ReasonForStop ScanData(bool printText, bool printWaveformValues, bool printUnsortedUnits, bool printInvalidatedUnits, ScanMode scanMode, EphysDataArray.TrodeGroupID group = null)
        {
            bool storeEvents = EventAggregator.CheckBoxEvents != null;         
            if (entries > 0)
            {
                return ReasonForStop.ScanUnnecessary;
            }

            // When PreScan vetoes the scan, its reason is returned before entries is raised and
            // before the try whose finally lowers it.
            ReasonForStop reason = PreScan(scanMode, group);
            if (reason != ReasonForStop.NotStopped)
            {
                return reason;
            }

            entries++;
            Stopwatch sw = new Stopwatch();
            sw.Start();

            long dataGapLost = 0;

            try
            {
                // The lock is reentrant for the same thread, so a nested call, for example one
                // raised while Application.DoEvents runs inside the loop, is turned away by
                // entries rather than by the lock.
                lock (this)
                {
                    if (br == null)
                    {
                        MessageBox.Show("No JAGA .DAT file has been selected");
                        return ReasonForStop.UserQuit;
                    }

                    // The file length is cached as the denominator of the progress fraction.
                    readFileLength = br.BaseStream.Length;

                    if (printText)
                    {
                        // UI updates are marshalled through Invoke or BeginInvoke. The tab stops
                        // use Invoke, so they are in place before the heading line is queued.
                        rtbData.BeginInvoke(new Clear(rtbData.Clear));
                    }
                    StopReadFlag = false;

                    if (printText)
                    {
                        int[] tabs = new int[] { 0, 50, 125, 200, 250, 300, 350};
                        rtbData.Invoke(new MethodInvoker(delegate { rtbData.SelectionTabs = tabs; }));
                        rtbData.BeginInvoke(new Action<String>(rtbData.AppendText),
                            new object[] { "Index\tticks\tsecs\tType\tID\tunit\tName\n" });
                    }
                    
                    // The scan rewinds to the first packet, because ReadHeader or an earlier scan
                    // may have moved the stream.
                    br.BaseStream.Position = dataStart;

                    StringBuilder sbText = new StringBuilder("");

                    bool printedUnrecognized = false;

                    int numPrinted = 0;
                    // lastreadtimestamp holds the rebased timestamp expected for the next packet.
                    // Starting at -1 lets the first packet, rebased to 0, pass the gap test
                    // without an event.
                    long lastreadtimestamp = -1;
                    // A full store drops earlier channel data, so the first decoded packet
                    // allocates a fresh channel array.
                    if (scanMode == ScanMode.StoreEverything)
                    {
                        this.DataArray.ContinuousChanArray = null;
                    }
                    long firsttimestamp = -1;

                    try
                    {

                        int numreadrecords = 0;
                        while (true)
                        {
                            if(StopReadFlag) {
                                reason = ReasonForStop.UserQuit;
                                MessageBox.Show("Quitting file read.");
                                break;
                            }
                            // Reaching the exact end of the stream is the normal way out of the
                            // loop.
                            if (br.BaseStream.Position == br.BaseStream.Length)
                            {
                                reason = ReasonForStop.EndOfFile;
                                break;
                            }

                            // ReadDataBlockHeader has already shown its own message. The scan
                            // keeps what it has read and ends as EndOfFile, so the header counts
                            // are still updated.
                            if (!ReadDataBlockHeader())
                            {
                                MessageBox.Show("File may be corrupted.  Will not continue reading datablocks, but some data may still be readable.");
                                reason = ReasonForStop.EndOfFile;
                                break;
                            }

                            
                           // CRC packets were fully consumed in ReadDataBlockHeader, so for them
                           // only numreadrecords advances.
                           if (!dgh.IsCRCpacket)
                            {
                                // The samples of a truncated last packet are not read. With 8
                                // channels the packet needs 2 × 688 = 1376 bytes, and fewer bytes
                                // remaining ends the scan.
                                if (br.BaseStream.Length - br.BaseStream.Position < 2L * this.tmpReadDataBlockHeader.NumberOfWaveforms)
                                {
                                    //the last packet in the file is incomplete
                                    reason = ReasonForStop.EndOfFile;
                                    break;
                                }
                                
                                // The first data packet's raw timestamp becomes the origin for
                                // every later packet, so rebased times start at 0.
                                if (firsttimestamp < 0)
                                {
                                    firsttimestamp = this.tmpReadDataBlockHeader.GetEntireTimestamp();
                                }
                                //so the JAGA net protocol starts counting at packet 0 in backwards compatible mode
                                //but starts at like 100000000 in crc mode  :(
                                //and either way it starts over here...
                                //just subtract the first count.


                                long timestamp = this.tmpReadDataBlockHeader.GetEntireTimestamp() - firsttimestamp;
                                
                                
                                if (timestamp < 0)
                                {
                                    timestamp++;
                                    
                                }
                                
                                //check for data gaps?
                                if (timestamp > (lastreadtimestamp + 1))
                                {
                                    // calculate the lost time, but only do this on file scanning, or we might doubly count the dropped
                                    DataArray.EventAndContinuousCounts.NumCountedEvents[(int) events.DataGapStart]++;
                                    DataArray.EventAndContinuousCounts.NumCountedEvents[(int) events.DataGapEnd]++;
                                    // A gap becomes one event pair, with the start at the first
                                    // missing sample and the end at the new packet's start. With
                                    // 86 samples per channel, a packet at 0 sets the expected
                                    // start to 86; a packet at 172 then passes 172 > 87 and stores
                                    // start 87 and end 172.
                                    DataArray.StoreEventTimestamp((int)events.DataGapStart, lastreadtimestamp + 1);
									DataArray.StoreEventTimestamp((int) events.DataGapEnd, timestamp);
									
                                    
                                    // The lost count is the distance from the expected start, here
                                    // 172 − 86 = 86 samples. A packet that starts exactly one
                                    // sample late is not treated as a gap, because the test allows
                                    // lastreadtimestamp + 1.
                                    dataGapLost += timestamp - lastreadtimestamp;
                                }

                               
                                int numWaveforms =  this.tmpReadDataBlockHeader.NumberOfWaveforms;
                                // Samples per channel in this packet, for example 688 / 8 = 86.
                                // This is both the block length and the step to the next expected
                                // timestamp.
                                int waveformsPerChan = numWaveforms / numChansMostRecentDataBlock;


                                //this should actually always be the last timestamp plus total samples read
                                if (timestamp >= lastreadtimestamp)
                                {
                                    // A packet that starts before the expected position leaves the
                                    // expectation unchanged. Otherwise the next packet is expected
                                    // at this start plus its samples per channel.
                                    lastreadtimestamp = timestamp + waveformsPerChan; 
                                }

                                // numPrinted grows only while printing, so without printText this
                                // test stays true and the inner block does nothing. With
                                // printText, buffered lines are flushed every 5000 printed
                                // packets.
                                if ((numPrinted % 5000) == 0)
                                {

                                    //print the message every so often - this is slow for large files
                                    if (printText)
                                    {
                                        rtbData.BeginInvoke(new Action<string>(rtbData.AppendText),
                                            new object[] { sbText.ToString() });
                                        sbText.Length = 0;

                                        //this is a code kludge.  since we're spinning many threads that start in the data display list
                                        //too.
                                        //start openning an enormous number of threads, we have to slow down their initiation if they're going to be 
                                        //able to do a lot of work without swamping processing time
                                        if (rtbData.InvokeRequired)
                                        {
                                            System.Threading.Thread.Sleep(5);
                                        }

                                    }
                                    
                                }
                                // The progress fraction is measured in bytes, so 50 MB read of 200
                                // MB reports 0.25. The memory report runs at every 20000th record
                                // that reaches this test.
                                if ((numreadrecords % 5000) == 0)
                                {
                                    EventAggregator.UpdateProgressBar(((double)br.BaseStream.Position) / ((double)readFileLength));
                                    Application.DoEvents();
                                    if( (numreadrecords % 20000) == 0)
                                    {
                                        EventAggregator.TriggerUpdateMemoryReport();
                                    }
                                }

                                // storedEvent is never cleared in this loop, so every data packet
                                // counts as stored in the printing tests below.
                                bool storedEvent = true;

                                bool readContinuousChanDataRequired = false;

                                short chan  = this.tmpReadDataBlockHeader.ChannelID;
                                switch (this.tmpReadDataBlockHeader.Type)
                                {

                                    
                                    case DataStructuresBase.DataType.ContinuousWaveform:
                                        // The offset of this packet's first sample byte, stored in
                                        // every channel's block for this packet.
                                        long bytepos = br.BaseStream.Position;
                                        short channelIndex;
                                        // Channels 0 to numChans − 1 each get this packet's
                                        // per-channel sample count, whether or not the samples are
                                        // decoded.
                                        for (channelIndex = 0; channelIndex < numChansMostRecentDataBlock; channelIndex++)
                                        {
                                            if (channelIndex >= 0 && channelIndex < 1024) //the enum arrays have 1024 entries
                                            {
                                                DataArray.EventAndContinuousCounts.AddContinuousBlockCount(channelIndex,  waveformsPerChan);
                                            }
                                        }
                                        //do this if asked to read the continuous channel data, and also update the
                                        //time stamps even if asked NOT to read the continuous channel data
                                        readContinuousChanDataRequired = !DataArray.EventAndContinuousCounts.ContinuousCountsValid || printText && storedEvent;

                                        // Because && binds tighter than ||, samples are decoded
                                        // when the continuous counts are not yet valid or when
                                        // printing; otherwise the bytes are skipped. Either way 2
                                        // × numWaveforms bytes are consumed, which keeps the
                                        // stream on packet boundaries.
                                        if (numWaveforms > 0)
                                        //we have to read all channels' worth of values - even if we are not storing 
                                        //values for all of them.
                                        {
                                            if (readContinuousChanDataRequired)
                                            {
                                                if (DataArray.ContinuousChanArray == null)
                                                {
                                                    // The array is sized from the file header, whose
                                                    // channel count ReadDataBlockHeader has checked
                                                    // against this packet, so every index f below is in
                                                    // range.
                                                    DataArray.ContinuousChanArray = new EphysDataArray.ContinuousChannel[this.CurrentReadHeader.NumContinuousChannels];

                                                }

                                                int numBytesToRead = numWaveforms * 2;

                                                byte[] data_buffer = br.ReadBytes( numBytesToRead ); //Ok, this step seems like it would be slow - but, I checked, it's pretty much as fast as reading the 
                                                                                                        // spikes by our header alg., if you're only reading a few bytes.
                                                    

                                                int byte_display_diff = numChansMostRecentDataBlock * 2 - 1;
                                                // Samples are interleaved by channel, so sample k of
                                                // channel f starts at byte 2 × (k × channels + f).
                                                // Each channel gets a new block per packet with its
                                                // own decoded values.
                                                for (int f = 0; f < numChansMostRecentDataBlock; f++)
                                                {
                                                    if (DataArray.ContinuousChanArray[f] == null)
                                                    {
                                                        // A channel is created on first use and takes its ID
                                                        // from the matching ContinuousChannelHeader.
                                                        DataArray.ContinuousChanArray[f] = new
                                                            EphysDataArray.ContinuousChannel(this.CurrentReadHeader.ADFrequency);
                                                        DataArray.ContinuousChanArray[f].ChannelID = ContinuousHeaderArray[f].ChannelID;
                                                    }
                                                    EphysDataArray.ContinuousChannel chanData = DataArray.ContinuousChanArray[f];

                                                    if (chanData.blockArray == null)
                                                    {
                                                        chanData.blockArray = new List<EphysDataArray.ContinuousBlockInfo>();
                                                    }

                                                    // The block numbers channels from 1 and uses the
                                                    // rebased timestamp, so block times on every channel
                                                    // start at 0.
                                                    EphysDataArray.ContinuousBlockInfo block = new EphysDataArray.ContinuousBlockInfo((short)(f + 1), timestamp,
                                                        (short)waveformsPerChan, (long)bytepos, this.CurrentReadHeader.ExactAdFrequency, null,
                                                        short.MinValue, short.MaxValue);
                                                    chanData.blockArray.Add(block);

                                                    // The array holds the per-channel sample count,
                                                    // which is how many values the loop below writes for
                                                    // one channel.
                                                    block.RawQuantizedValues = new Int16[numSamplesMostRecentDataBlock];
                                                    
                                                    unsafe
                                                    {
                                                        
                                                        // The arrays and the block's max/min fields are
                                                        // pinned so raw pointers can walk them, and the
                                                        // pointer loop updates the max and min in place.
                                                        fixed (Int16* s = block.RawQuantizedValues)
                                                        fixed (byte* buffer = data_buffer)
                                                        fixed( Double* maxvalue = &block.MaxSampleValueInBlock, minvalue = &block.MinSampleValueInBlock)
                                                        {
                                                            unsafe
                                                            {
                                                                // The walk starts at channel f's first low byte,
                                                                // offset 2 × f.
                                                                byte* bytes_index = buffer + (f << 1);
                                                                Int16* index = s;
                                                                // The end is clamped to the bytes actually read, so
                                                                // a short buffer ends the walk early and leaves the
                                                                // rest of the array at zero.
                                                                byte* endptr = buffer + Math.Min(numWaveforms << 1, data_buffer.Length);
                                                                while((void*) bytes_index < (void*) endptr)
                                                                {
                                                                    // Operands are evaluated left to right, so the
                                                                    // post-increment reaches the high byte before the
                                                                    // second operand reads it. Flipping that byte's top
                                                                    // bit turns the device's offset-binary sample into a
                                                                    // signed one: bytes 0x34, 0x92 give 0x34 + 0x12 ×
                                                                    // 0x100 = 4660, and bytes 0x00, 0x80 give 0.
                                                                    Int16 value = (Int16)(*bytes_index++ + ((*bytes_index ^ 128)) * 0x100); //now that the device codes in+ and ID+, I have to flip the last bit
                                                                    *(index++) = value;
                                                                    if(value > *maxvalue){
                                                                        *maxvalue = value;
                                                                    }
                                                                    
                                                                    if(value < *minvalue) {
                                                                        *minvalue = value;
                                                                    }
                                                               
                                                                    // The increment above leaves the pointer one byte
                                                                    // into the sample, so adding 2 × channels − 1 lands
                                                                    // on the same channel's next sample. With 8
                                                                    // channels, the pointer moves from byte 1 by 15 to
                                                                    // byte 16.
                                                                    bytes_index += byte_display_diff;
                                                                }
                                                            } //unsafe
                                                        } //fixed
                                                    } //unsafe
                                                } //for
                                                
                                            }
                                            else
                                            {
                                                //just advance the read pointer
                                                br.ReadBytes(2 * numWaveforms);
                                            }
                                        }

                                        //Continuous  are a special case, and we might not need to read in all the
                                        //sample data.
                                        //since the Jaga does not post TTL triggering info in the DAT file,
                                        // there's no way to go back to figure out the Jaga's TTL state at the time
                                        // of each sample.

                                        break;
                                    default:

                                        // The warning is shown once per scan; later packets of an
                                        // unknown type are passed over without a message.
                                        if (!printedUnrecognized)
                                        {
                                            MessageBox.Show("Warning: found unrecognized event type " + this.tmpReadDataBlockHeader.Type);
                                        }
                                        printedUnrecognized = true;
                                        chan = 0;
                                        break;

                                }

                                // When bit 15 of the mode word is set, TTL bytes follow the
                                // samples and are skipped as samples / 8 + 1, truncated: 86
                                // samples give 11 bytes and 43 give 6.
                                if(HasModeBit(ModeBit.USING_TTL))
                                {
                                   
                                    
                                    int ttlbytesize = (int) (numSamplesMostRecentDataBlock/8.0 + 1);
                                    this.br.ReadBytes(ttlbytesize);
                                }

                                if (printText)
                                {

                                    if (storedEvent)
                                    {
                                        numPrinted++;
                                        // Seconds come from the raw timestamp, not the rebased
                                        // one, so 3250 ticks at 1000 Hz print as 3.25000.
                                        double time = ((double)tmpReadDataBlockHeader.GetEntireTimestamp()) / this.CurrentReadHeader.ADFrequency;
                                        sbText.Append(numreadrecords + "\t" +
                                                       tmpReadDataBlockHeader.GetEntireTimestamp() + "\t" +
                                                        time.ToString("F5") + "\t");
                                        if (this.tmpReadDataBlockHeader.Type == DataType.ContinuousWaveform)
                                        {
                                            sbText.Append("waveform\t"
                                             + this.tmpReadDataBlockHeader.ChannelID + "\t");
                                            if (this.tmpReadDataBlockHeader.Unit > 0)
                                            {
                                                sbText.Append(this.tmpReadDataBlockHeader.Unit.ToString());
                                            }
                                        }

                                        if (numWaveforms > 0)
                                        {
                                            if (storedEvent)
                                            {
                                                sbText.Append("\t(" + numWaveforms + " samples): ");
                                            }
                                        }

                                        sbText.Append("\n");
                                    }
                                }
                                if (reason == ReasonForStop.Error)
                                {
                                    break;
                                }
                            }   
                            // Every packet, CRC ones included, advances this count, which serves
                            // as the printed index and the progress cadence.
                            numreadrecords++;
                        }
                        // end while

                        EventAggregator.UpdateProgressBar(0);

                        // Only an EndOfFile stop updates the header counts and goes on to PostScan
                        // and the gap report; a UserQuit returns straight from the else.
                        if(reason == ReasonForStop.EndOfFile){
                        
                            //this is a hack: we have to trick NumSpikes in order to add continuous
                            //channel counts
                            //this would be a bad idea if there were any spiking channels in this file
                            //(there aren't!!!!)
                            CurrentReadHeader.UpdateHeaderCountsFromDataArray(DataArray, true);
                        }
                        else
                        {
                            return reason;
                        }

                    }
                    catch (Exception err)
                    {
                        // Any exception in the loop aborts the load and resets the progress bar.
                        MessageBox.Show("Error: \"" + err.Message + "\" while reading data blocks. Cannot load file.");
                        EventAggregator.UpdateProgressBar(0);
                        return (ReasonForStop.Error);
                    }
                    sw.Stop();
                    // lastreadtimestamp now holds the rebased end of the last packet, in samples.
                    PostScan(scanMode, group, lastreadtimestamp, sw.ElapsedMilliseconds);
                    if (sbText.Length > 0)
                    {
                        if (printText)
                        {
                            rtbData.BeginInvoke(new Action<string>(rtbData.AppendText), new object[] { sbText.ToString() });
                        }
                    }

                    if (rtbData != null)
                    rtbData.BeginInvoke(new MethodInvoker(delegate { rtbData.Refresh(); }));
                    ((DatFileHeader)CurrentReadHeader).LostSamples = dataGapLost;

                    // The percentage divides lost samples by that end position, so 86 lost in 8600
                    // shows 1.000.
                    if (dataGapLost > 0)
                    {
                        MessageBox.Show( "There are some data gaps corresonding to " + 
                            ((double)dataGapLost / (double)lastreadtimestamp * 100.0).ToString(".000") + "% of all samples.");
                    }

                    // The flag is reset so that the next scan does not quit at once.
                    StopReadFlag = false;
                }
                EventAggregator.TriggerUpdateMemoryReport();
                return reason;
            }
            finally
            {

                // This runs on every exit after entries was raised, early returns and exceptions
                // included.
                entries--;
                EventAggregator.TriggerSetStatusText("");
            }
        } //ScanData

        #endregion

        /// <summary>
        /// A FileHeader filled from the first JAGA packets, since the file has no separate header.
        /// ReadHeader leaves the stream at the start so the scan reads those packets again.
        /// </summary>
        public class DatFileHeader : FileHeader
        {
            DataGramHeader tmpDataGram = new DataGramHeader();

            /// <summary>
            /// This constructor calls Init itself, which sets the PLX magic number, version and
            /// count tables.
            /// </summary>
            public DatFileHeader() : base()
            {
                
                Init();


            }

            /// <summary>
            /// The given rate, channel count, magnitudes and start time go to the base constructor,
            /// with fixed values for the remaining arguments.
            /// </summary>
            public DatFileHeader(double adfreq, int numSlowchans, UInt16 spikeMagnitudeMV, UInt16 slowMagnitudeMV, DateTime startTime)
                : base(adfreq, 0, 0, numSlowchans, 16, spikeMagnitudeMV, slowMagnitudeMV, 1, 0, 1, "", startTime)
            {
                
            }
            
            protected override void Init()
            {
                // The header is kept as a version-200 .plx header with its count tables, so a
                // save as .plx writes the whole header; the packet format is not the version.
                MagicNumber = 1480936528u;
                Version = 200;
                // The count tables are sized with the PLX maxima from DataFilesPlexon.PlxGlobals.
                Init(DataFilesPlexon.PlxGlobals.MaxChansInTSCountArray, DataFilesPlexon.PlxGlobals.MaxEventTypesInEVCountArray, 256);
            }

            /// <summary>
            /// This function reads the file header information from the datagram headers
            /// at the beginning of the .dat file, then rewinds the file.
            /// Returns false if there was a failure.
            /// </summary>
            /// 
            public override bool ReadHeader(BinaryReader br)
            {
                // Index counts packet headers read. Channel count, mode word and rate are taken
                // from each of the first five packets, so the values from the fifth are the ones
                // kept.
                int Index = 0;
                
                try
                { 
                    while(true)
                    {
                       
                        // Discards the 8-byte prefix that comes before each datagram.
                        br.ReadDouble();

                        Comment = "";


                        // This should let us read older JAGA dat files without choking:
                        int format = br.ReadByte();
                        // The same format rule as ReadDataBlockHeader: below format 3 the count is
                        // the second byte after the format, otherwise the first.
                        if (format < 3)
                        {
                            br.ReadByte();
                            NumContinuousChannels = br.ReadByte();
                        }
                        else
                        {
                            NumContinuousChannels = br.ReadByte();
                            br.ReadByte();
                        }
                        //end line
                        
                        br.ReadByte();

                        // Kept so the TTL bit can decide below whether TTL bytes follow this
                        // packet's samples.
                        tmpDataGram.mode_word = (ushort)br.ReadInt16();


                        //note that we get the ACTUAL sampling 
                        //frequency here

                        ADFrequency = br.ReadInt16();

                        ChangedCountsFlag = false;
                        
                        




                        Index++;


                        // After the fifth header the loop exits before skipping that packet's
                        // body; the seek to 0 below makes where the stream stopped irrelevant.
                        if (Index >= 5)
                        {
                            break;
                        }

                        // Skips the elapsed-seconds and sequence-number words.
                        br.ReadBytes(4);
                        if (format == 2) //crc + extended
                        {
                            br.ReadInt16();
                        }
                    
                    
                        
                        int bytesPerPacket;

                        // bytesPerPacket holds samples per channel, the same table as
                        // NSAMPLES_PER_CHAN_LUT, so the packet body is channels × samples × 2
                        // bytes, for example 4 × 125 × 2 = 1000.
                        switch (NumContinuousChannels)
                        {
                            case 8:
                                bytesPerPacket = 86;
                                break;
                            case 4:
                                bytesPerPacket = 125;
                                break;
                            case 2:
                                bytesPerPacket = 250;
                                break;
                            case 1:
                                bytesPerPacket = 500;
                                break;
                            case 16:
                                bytesPerPacket = 43;
                                break;
                            default:
                                bytesPerPacket = 43;
                                break;
                        }
                        br.ReadBytes(NumContinuousChannels * bytesPerPacket * 2);
                        // The TTL bytes follow the samples, as in the data scan.
                        if (tmpDataGram.AcquiringTTL)
                        {
                            br.ReadBytes((int)(bytesPerPacket / 8.0 + 1));
                        }
                        
                    
                    
                    } //end while(true)
                     
                  
                    //these are just defaults.
                    PreAmpGain = 1000;
                    SpikeMaxMagnitudeMV_singleSided = 0;
                    SlowMaxMagnitudeMV_singleSided = 6250;
                    BitsPerSpikeSample = 0;
                    BitsPerSlowSample = 16;

                    Trodalness = 1;

                    // These values are not in the packets and are fixed here; the exact rate is
                    // set to the integer rate read from the datagram.
                    ExactAdFrequency = ADFrequency;

                    

                    // Rewinds so that ReadDisplayAllHeaders records the file start as dataStart.
                    br.BaseStream.Seek(0, SeekOrigin.Begin);

                    return (true); //Jaga exits from here

                }
                catch (Exception err)
                {
                    // Any read failure ends here with false, including a file with fewer than five
                    // packets, where a read runs past the end of the stream.
                    MessageBox.Show("Error: " + err.Message + "\r\nWhile reading PLX file header.");
                    return false;
                }
            } //ReadHeader
        } //DatFileHeader




        /// <summary>
        /// Models the bare datagram header without the 8-byte prefix, so its offsets are 8 less
        /// than in ReadDataBlockHeader's buffer. Both instances in this file only have mode_word
        /// assigned, so the scan relies on the mode-bit flags.
        /// </summary>
        private class DataGramHeader
        {
            //bytes 0 to 11
            public byte format;
            public byte channels;
            public ushort mode_word;
            public ushort samples_per_second;

            /// <summary>
            /// This becomes 14 when ReadDataGramHeader sees the extended format, and it is
            /// subtracted from the buffer length when deriving samples per packet.
            /// </summary>
            public int HEADER_SIZE = 12;
            private ushort diagnostic;
            private ushort elapsed_seconds;
            private ushort sequence_number;

            /// <summary>
            /// Set by ReadDataGramHeader; used to scale backlog counts that are kept in packets.
            /// </summary>
            public ushort NumSamplesPerPacket;

            /// <summary>
            /// Each flag masks the mode word with its ModeBit; for example, IsCRCpacket tests
            /// 0x4000.
            /// </summary>
            public bool AcquiringTTL
            {
                get
                {
                    return ((mode_word & GetModeWord(ModeBit.USING_TTL)) > 0);
                }
            }

            public bool IsCRCpacket
            {
                get
                {
                    return ((mode_word & GetModeWord(ModeBit.IS_CRC)) > 0);
                }
            }

            public bool HaveBacklogCount
            {
                get
                {
                    return ((mode_word & GetModeWord(ModeBit.HAS_BACKLOG_INFO)) > 0);
                }
            }

            public bool HaveDiscardedCounter
            {
                get
                {
                    return ((mode_word & GetModeWord(ModeBit.HAS_DISCARDED_INFO)) > 0);
                }
            }

            /// <summary>
            /// Only the standard format keeps the bit depth in the low byte of the mode word; for
            /// any other format the getter throws.
            /// </summary>
            public ushort BitsPerSample
            {
                get
                {
                    if (this.format == JAGA_FORMAT_STANDARD)
                    {
                        return (ushort)(mode_word & 0xFF);
                    }
                    else
                    {
                        throw new Exception("Packet does not have info about bits per sample");
                    }
                }
            }

            /// <summary>
            /// The unit depends on the format. CRC keeps a packet count in the low mode byte and
            /// extended keeps one in the diagnostic word, each multiplied by samples per packet,
            /// while format 3 holds a sample count directly. For example, CRC with low byte 3 and
            /// 86 samples gives 258. The getter throws when the backlog bit is clear.
            /// </summary>
            public int NumBackloggedSamples
            {
                get
                {
                    if (HaveBacklogCount)
                    {
                        if (format == JAGA_FORMAT_CRC)
                        {
                            return ((int)(mode_word & 0xFF) * NumSamplesPerPacket);
                        }
                        else if (format == JAGA_FORMAT_CRC_EXTENDED)
                        {
                            return (this.diagnostic * NumSamplesPerPacket);
                        }
                        else if (format == 3)
                        {
                            return (int)this.diagnostic;
                        }
                        else
                        {
                            return 0;
                        }
                    }
                    else
                    {
                        throw new Exception("Packet does not have info about queued packets");
                    }
                }
            }

            /// <summary>
            /// This count shares the low mode byte with the bit depth and the CRC backlog count;
            /// the getter throws when the discarded bit is clear.
            /// </summary>
            public ushort NumDiscardedPackets
            {
                get
                {
                    if (HaveDiscardedCounter)
                    {
                        return (ushort)(mode_word & 0xFF);
                    }
                    else
                    {
                        throw new Exception("Packet does not have info about discarded packets");
                    }
                }
            }

            /// <summary>
            /// The getter uses the same formula as ReadDataBlockHeader, and the setter reverses it:
            /// at 1000 Hz, 3250 splits into elapsed 3 and sequence 250, and from format 3, 131088
            /// splits into 16 and 2. Below format 3 the setter divides by samples_per_second, so it
            /// needs a nonzero rate.
            /// </summary>
            public long TimeStampSamples
            {
                get
                {
                    if( this.format < 3 )
                        return this.elapsed_seconds * this.samples_per_second + this.sequence_number;
                    else
                        return this.elapsed_seconds + (this.sequence_number << 16 );
                }
                set {
                  if( this.format < 3 )
                  {
                    this.elapsed_seconds = (ushort)(value / this.samples_per_second);
                    this.sequence_number = (ushort)(value % this.samples_per_second);
                  }
                  else
                  {
                    this.elapsed_seconds = (ushort)( value & 0xFFFF );
                    this.sequence_number = (ushort)( value >> 16 );
                  }
                }
            }

            /// <summary>
            /// The largest value the fields can encode: at 1000 Hz below format 3, 65535 × 1000 +
            /// 65535 = 65600535; from format 3 it is 2^32 − 1.
            /// </summary>
            public long MaxTimestamp
            {
                get
                {
                    if (this.format < 3)
                    {
                        return 65535 * this.samples_per_second + 65535;
                    }
                    else
                    {
                        return 0xFFFFFFFF;
                    }
                }
            }
            /// <summary>
            /// In CRC packets the channel byte holds the CRC period instead of a channel count; for
            /// other packets the getter throws.
            /// </summary>
            public int CRC_Period
            {
                get
                {
                    if (this.IsCRCpacket)
                    {
                        return this.channels;
                    }
                    else
                    {
                        throw new Exception("Attempted to read CRC Period from a non-CRC packet");
                    }
                }
            }
            

            /// <summary>
            /// The buffer starts at the format byte and every word is little-endian. Extended
            /// packets take the diagnostic word from offset 12, and format 3 takes it from offset
            /// 2, where older formats keep the channel byte.
            /// </summary>
            public void ReadDataGramHeader(byte[] buf)
            {
                this.format = buf[0];
                if (this.format < 3)
                {
                    this.channels = buf[2];
                }
                else
                {

                    this.channels = buf[1];
                }
                this.mode_word = GetUShort(buf, 4);
                this.samples_per_second = GetUShort(buf, 6);
                this.elapsed_seconds = GetUShort(buf, 8);
                this.sequence_number = GetUShort(buf, 10);
                if (this.format == JAGA_FORMAT_CRC_EXTENDED)
                {
                    this.diagnostic = GetUShort(buf, 12);
                    HEADER_SIZE = 14;
                }
                else if (this.format == 3)
                {
                    this.diagnostic = GetUShort(buf, 2);
                }
                else
                {
                    this.diagnostic = 0;
                }

                int numBytesRead = buf.Length;

				// Below 8 channels the count comes from the table, which has entries for 1, 2 and
				// 4. From 8 up it is derived from the buffer: 1390 bytes with a 12-byte header and
				// 8 channels give (1390 − 12) / 2 / 8 = 86.
				if ( this.channels < 8 )
					this.NumSamplesPerPacket = NSAMPLES_PER_CHAN_LUT[(ushort)this.channels];
				else if ( this.channels > 0 )
					this.NumSamplesPerPacket =
						(ushort) ( ( numBytesRead - this.HEADER_SIZE ) / 2 / this.channels );
				else
					this.NumSamplesPerPacket = 0;
            }

            /// <summary>
            /// Turns a bit position into its mask; for example, HAS_BACKLOG_INFO (13) becomes
            /// 0x2000.
            /// </summary>
            public static ushort GetModeWord( ModeBit bit )
            {
                return (ushort) ( 1 << (int) bit );
            }

            /// <summary>
            /// Mirrors ReadDataGramHeader. Format 3 writes format and channels as single bytes with
            /// the diagnostic at 2. Other formats write them as 16-bit words at 0 and 2, which
            /// leaves bytes 1 and 3 zero, and put the diagnostic at 12, so buf must hold at least
            /// 14 bytes.
            /// </summary>
            public static void WriteDataGramHeader(byte[] buf, byte format, byte channels, ushort mode_word, ushort samples_per_second, ushort elapsed_seconds, ushort sequence_number, ushort diagnostic)
            {
                if(format == 3)
                {
                    buf[0] = format;
                    buf[1] = channels;
                    PutUShort( buf, 2, diagnostic );
                }
                else
                {
                    PutUShort(buf, 0, format);
                    PutUShort(buf, 2, channels);
                    PutUShort( buf, 12, diagnostic );
                }
                PutUShort(buf, 4, mode_word);
                PutUShort(buf, 6, samples_per_second);
                PutUShort(buf, 8, elapsed_seconds);
                PutUShort(buf, 10, sequence_number);


                
            }

            /// <summary>
            /// Rewrites the source header's fields into buf using the same layout as
            /// WriteDataGramHeader.
            /// </summary>
            public static void CopyDataGramHeader(byte[] buf, DataGramHeader dgSource)
            {
				DataGramHeader.WriteDataGramHeader( buf, dgSource.format, dgSource.channels, dgSource.mode_word, dgSource.samples_per_second, dgSource.elapsed_seconds, dgSource.sequence_number, dgSource.diagnostic );
            }
            #region Private Methods
            /// <summary>
            /// Little-endian: bytes 0xE8, 0x03 give 1000.
            /// </summary>
            private ushort GetUShort(byte[] buf, int index)
            {
                return (ushort) ( buf[index] + ( buf[index + 1] << 8 ) );
            }

            /// <summary>
            /// The inverse of GetUShort: 1000 is written as 0xE8 and then 0x03.
            /// </summary>
            private static void PutUShort(byte[] buf, int index, ushort value)
            {
                buf[index++] = (byte)(value & 0xFF);
                buf[index] = (byte)(value >> 8);
            }
            #endregion
            /// <summary>
            /// Every field is a value type, so the memberwise copy shares no state with the
            /// original.
            /// </summary>
            public DataGramHeader MakeCopy()
            {
                return (DataGramHeader)this.MemberwiseClone();
            }

        }
        /// <summary>
        /// Matches rtbData.Clear so ScanData can queue it through BeginInvoke.
        /// </summary>
        public delegate void Clear();

    }

}
