using System;
using Accord.Statistics.Analysis;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;

namespace ClassLibraryShared
{
    /// <summary>
    /// Wrapper class for handling EDA files.  Includes classes for custom data structures, and methods for 
    /// scanning the data from the file into memory (without loading waveforms).
    /// </summary>
    public abstract class DataStructuresBase : FileBase
    {
        /// <summary>
        ///Ity bitty class holds time stamps and associated colors for drawing on event or continuous plots
        /// </summary>
        public class ChanInfo
        {
            /// <summary>
            /// index into the array SpikeHeaderArray or EventHeaderArray or ContinuousHeaderArray array, as appropriate
            /// </summary>
            public int ChannelIndex;
            /// <summary>
            /// Sort unit identifier, where zero is unsorted, and sorted units start at 1 (e.g. 1="a", 2="b", etc.)
            /// </summary>
            public short SortUnitID;
            /// <summary>
            /// Type of channel, e.g. DataType.SpikeWaveform
            /// </summary>
            public DataStructuresBase.DataType ChannelDataType;
            /// <summary>
            /// Text description of the channel, e.g. "Channel 21 element array, unit a"
            /// </summary>
            public string Description;
            /// <summary>
            /// Short (safe for filenames, etc.) text description, e.g. "21a"
            /// </summary>
            public string ShortDescription;
            /// <summary>
            /// Voltage range limits of the headstage (max+ - max-), in mV
            /// </summary>
            public double VoltageRangeAtElectrodeTwoSided;

            /// <summary>
            /// Constructor
            /// </summary>
            public ChanInfo()
            {
                // The default describes an unsorted single-wire channel at index 0.
                ChannelIndex = 0;
                SortUnitID = 0;
                ChannelDataType = DataType.SpikeWaveform;
                Description = "";
            }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="dataType">Type of channel, e.g. DataType.SpikeWaveform</param>
            /// <param name="chanIndex">index into the array SpikeHeaderArray or EventHeaderArray or ContinuousHeaderArray array, as appropriate</param>
            /// <param name="sortUnit">Sort unit identifier, where zero is unsorted, and sorted units start at 1 (e.g. 1="a", 2="b", etc.)</param>
            /// <param name="description">Text description of the channel, e.g. "Channel 21 element array, unit a"</param>
            /// <param name="shortDescription">Short (safe for filenames, etc.) text description, e.g. "21a"</param>
            /// <param name="voltageRangeAtElectrodeTwoSided">Voltage range limits of the headstage (max+ - max-), in mV</param>
            public ChanInfo(DataStructuresBase.DataType dataType, int chanIndex, short sortUnit, string description, string shortDescription, double voltageRangeAtElectrodeTwoSided)
            {
                this.ChannelDataType = dataType;
                this.ChannelIndex = chanIndex;
                this.SortUnitID = sortUnit;
                this.Description = description;
                this.ShortDescription = shortDescription;
                this.VoltageRangeAtElectrodeTwoSided = voltageRangeAtElectrodeTwoSided;
            }
        }

        #region Data structures

        /// <summary>
        /// Types of channel data that can be represented.
        /// </summary>
        public enum DataType : int
        {
            /// <summary>
            /// Single wire spike data
            /// </summary>
            SpikeWaveform = 1,
            /// <summary>
            /// Two wire "stereotrode" type data
            /// </summary>
            StereotrodeWaveform = 2,
            /// <summary>
            /// Four wire "tetrode" type data
            /// </summary>
            TetrodeWaveform = 3,
            /// <summary>
            /// Events.  e.g. Strobed words, start/stop recording, etc.
            /// </summary>
            Event = 4,
            /// <summary>
            /// Continuous analog data, e.g. local field potential (aka "EEG", "LFP", "Slow data").
            /// </summary>
            ContinuousWaveform = 5
        };

        /// <summary>
        /// Internal file format types to be used by derived classes
        /// </summary>
        public enum FileFormats
        {
            /// <summary>
            /// Plexon PL2/PLX/PLZ file format
            /// </summary>
            PLX,
            /// <summary>
            /// "Comma Separated Values" file format
            /// </summary>
            CSV,
            /// <summary>
            /// Neuralynx files
            /// </summary>
            NLX,
            /// <summary>
            /// Tucker-Davis Technologies tank files
            /// </summary>
            TDT,
            /// <summary>
            /// Open Ephys flat binary (.dat) raw streams
            /// </summary>
            BinaryOpenEphys,
            Plexon = PLX,
            Csv = CSV,
            Neuralynx = NLX,
            /// <summary>
            /// The program's own recording format, written by DataFilesPlexon
            /// </summary>
            MiteVex = PLX,
            /// <summary>
            /// Auto is resolved to PLX when saving; it has no extension entry.
            /// </summary>
            Auto = 999
        }

        /// <summary>
        /// Reasons that a data file scan has stopped
        /// </summary>
        public enum ReasonForStop
        {
            /// <summary>
            /// The data file is still being scanned
            /// </summary>
            NotStopped,

            /// <summary>
            /// End of file has been reached
            /// </summary>
            EndOfFile,
            /// <summary>
            /// Stopped by user, e.g. in the middle of reading a huge file
            /// </summary>
            UserQuit,
            /// <summary>
            /// On some kind of error, e.g. malformed datafile
            /// </summary>
            Error,
            /// <summary>
            /// Scan is unnecessary, e.g. channel waveforms are already loaded
            /// </summary>
            ScanUnnecessary
        };

        /// <summary>
        /// The ScanMode determines what type of data should be read from the target
        /// </summary>
        public enum ScanMode
        {
            /// <summary>
            /// Only read the timestamps of the spikes, not waveforms (Produces lightweight data file) 
            /// </summary>
            ScanTimestampsOnly,
            /// <summary>
            /// Read a trodalgroup, including its spike timestamps and waveforms
            /// </summary>
            StoreTrodalGroup,
            /// <summary>
            /// Read a single spike channel, including its spike timestamps and waveforms
            /// </summary>
            StoreSingleChannelSpikes,
            /// <summary>
            /// Store everything, including not only the spikes, but also all continuous analog channels, strobed events, etc.
            /// </summary>
            StoreEverything,
            /// <summary>
            /// All spike channels that have not already been read
            /// </summary>
            StoreUnstoredSpikeChannels,
            /// <summary>
            /// All spike channels, including already-read channels
            /// </summary>
            AllExceptContinuousChannels,
            /// <summary>
            /// Read one trodal group's spikes, leaving spikes of other groups unstored
            /// </summary>
            SingleChannel_SkipStoringLooseSpikes = StoreTrodalGroup
        };

        /// <summary>
        /// Each sortType indicates a different type of metric on which to organize the waveform for display/sorting.
        /// Options depend on whether the data were acquired in Single (1-wire array), Stereo(2-wire array), or Tetrode (4-wire array) mode.
        /// </summary>
        public enum SortType
        {
            /// <summary>
            /// Zero means no metric chosen.
            /// </summary>
            Unknown = 0,

            Cursor1A = 1,
            Cursor2A,
            Cursor1B,
            Cursor2B,
            Cursor1C,
            Cursor2C,
            Cursor1D,
            Cursor2D,

            PCA1A,
            PCA2A,
            PCA1B,
            PCA2B,
            PCA1C,
            PCA2C,
            PCA1D,
            PCA2D,

            ICA1,
            ICA2,

            Timestamp,

            PeakVoltage,
            MinVoltage,
            FileFilterRange
        };

        /// <summary>
        /// Used to call RichTextBox.Clear through BeginInvoke from the export thread.
        /// </summary>
        public delegate void Clear();

        /// <summary>
        /// Header for a data file.  Derived classes implement header structure for different file types
        /// </summary>
        public class FileHeader
        {
            /// <summary>
            /// Maximum allowable value for channel numbers.  This limit comes from Plexon, since channel numbers are stored as short integers.
            /// </summary>
            public const int MaxChannelID = 4095;

            /// <summary>
            /// Value indicating valid file type.  (Can be used to make sure that file was read correctly.)  Read-only in PLX files.
            /// </summary>
            public uint MagicNumber;

            /// <summary>
            /// Index into the SpikeHeaderArray, indexed by ChannelID
            /// </summary>
            public short[] getIndexFromSpikeChannelID;

            /// <summary>
            /// Index into the EventHeaderArray, indexed by ChannelID
            /// </summary>
            public short[] getIndexFromEventChannelID;

            /// <summary>
            /// Index into the ContinuousHeaderArray, indexed by ChannelID
            /// </summary>
            public short[] getIndexFromSlowChannelID;

            /// <summary>
            /// Number of points per spike (num pre-threshold samples to exclude)
            /// </summary>
            public int NumPointsWaveAuxiliary;

            /// <summary>
            /// Number of points pre-threshold to exclude (at beginning of waveform)
            /// </summary>
            public int NumPointsPreThresholdAuxiliary;

            /// <summary>
            /// Version number indicating format of data file.  Versions 103, 105, and 200 are currently known.
            /// </summary>
            public int Version;

            /// <summary>
            /// True if the filereader has calculated new numbers of spike counts, etc., during a data scan.
            /// </summary>
            public bool ChangedCountsFlag;

            /// <summary>
            /// String indicating when/where/how data collected
            /// </summary>
            public string Comment;

            /// <summary>
            /// Frequency of sampling of primary data acquisition: Spikes, Strobed events, etc.
            /// </summary>
            public int ADFrequency;

            /// <summary>
            /// Number of high-bandwith spike acquisition channels in the data file
            /// </summary>
            public int NumSpikeChannels;
            /// <summary>
            /// Number of event channels in the data file
            /// </summary>
            public int NumEventChannels;
            /// <summary>
            /// Number of continuous analog channels in the data file
            /// </summary>
            public int NumContinuousChannels;

            /// <summary>
            /// Year of data file creation
            /// </summary>
            public int Year;
            /// <summary>
            /// Month of data file creation
            /// </summary>
            public int Month;
            /// <summary>
            /// Day of month of data file creation
            /// </summary>
            public int Day;
            /// <summary>
            /// 24-hour time format hour of data file creation
            /// </summary>
            public int Hour;
            /// <summary>
            /// Minute of data file creation
            /// </summary>
            public int Minute;
            /// <summary>
            /// Second of data file creation
            /// </summary>
            public int Second;

            /// <summary>
            /// Speed of display during data acquisition.  Usually zero.
            /// </summary>
            public int FastRead;
            /// <summary>
            ///PLX only: Frequency of sampling for spike waveforms
            /// </summary>
            public int WaveformFreq;

            /// <summary>
            /// Time of last timestamp of data recorded (in ticks)
            /// </summary>
            public double LastTimestampTicks;
            /// <summary>
            /// Number of "wires" in the spike data (PLX)
            /// </summary>
            public byte Trodalness;
            /// <summary>
            /// Number of "wires" actually stored (PLX)
            /// </summary>
            public byte DataTrodalness;
            /// <summary>
            /// Number of bits of dynamic range of spike channel acquisition
            /// </summary>
            public byte BitsPerSpikeSample;
            /// <summary>
            /// Number of bits of dynamic range of continuous data acquisition
            /// </summary>
            public byte BitsPerSlowSample;
            /// <summary>
            /// Maximum safe voltage level of spike data, in mV (one-sided)
            /// </summary>
            public ushort SpikeMaxMagnitudeMV_singleSided;
            /// <summary>
            /// Maximum safe voltage level of continuous data, in mV (one-sided)
            /// </summary>
            public ushort SlowMaxMagnitudeMV_singleSided;
            /// <summary>
            /// Gain of preamplifier (over all channels)
            /// </summary>
            public ushort PreAmpGain;
            /// <summary>
            /// Undecoded, depricated form of channel-specific gain
            /// </summary>
            public byte WidebandScaleFactorBits;
            /// <summary>
            /// Precise data acquisition frequency
            /// </summary>
            public double ExactAdFrequency;
            /// <summary>
            /// Fractional-second component of the start time
            /// </summary>
            public ushort StartTimeMilliseconds;

            /// <summary>
            /// Number of spikes recorded in each sorted unit
            /// </summary>
            public int[,] TSCounts;

            /// <summary>
            /// Number of waveforms captured for each sorted unit
            /// </summary>
            public int[,] WFCounts;

            /// <summary>
            /// Number of event triggers recorded by the data acquisition system
            /// </summary>
            public int[] EVCounts;

            /// <summary>
            /// Number of continuous analog data words collected for each continuous channel
            /// </summary>
            public int[] ContinuousCounts;

            /// <summary>
            /// Number of samples that are "lost in time", either because they weren't recorded, or were discarded by the DSP as invalid
            /// </summary>
            public long LostSamples;

            /// <summary>
            /// Constructor
            /// </summary>
            public FileHeader()
            {
                Init();
            }

            /// <summary>
            /// This gets called by the constructor.  Derived classes use this to populate appropriate bits of TSCounts and WFCounts arrays
            /// </summary>
            protected virtual void Init()
            {
            }

            /// <summary>
            /// Allocates the TSCounts, WFCounts, EVCounts, and ContinuousCounts arrays, according to the specified values
            /// </summary>
            /// <param name="maxSpikeChannels">Number Sort spike channels needed, where (Sort unit 0) = unsorted means unsorted units = "a" to "e"</param>
            /// <param name="maxEventTypes">Number of event types needed, including not only strobed events, but also start/stop recording, etc.</param>
            /// <param name="maxContinuousChannels">Number of continuous channels needed</param>
            protected void Init(int maxSpikeChannels, int maxEventTypes, int maxContinuousChannels)
            {
                // The second dimension gives 8 sort-unit slots per channel ID. Slot 0 is unsorted.
                TSCounts = new int[maxSpikeChannels, 8];
                WFCounts = new int[maxSpikeChannels, 8];
                EVCounts = new int[maxEventTypes];
                ContinuousCounts = new int[maxContinuousChannels];
                // The lookup tables cover every channel ID from 0 to MaxChannelID, so an ID can be
                // used as an index without a resize.
                getIndexFromSpikeChannelID = new short[MaxChannelID + 1];
                getIndexFromEventChannelID = new short[MaxChannelID + 1];
                getIndexFromSlowChannelID = new short[MaxChannelID + 1];

                for (int i = 0; i <= MaxChannelID; i++)
                {
                    // -1 marks a channel ID that is not present in the file. Lookups must test for
                    // it before using the index.
                    getIndexFromSlowChannelID[i] = getIndexFromSpikeChannelID[i] = getIndexFromEventChannelID[i] = -1;
                }
            }

            /// <summary>
            /// Default constructor.   
            /// </summary>
            /// <param name="adfreq">Sampling rate of the data card unit</param>
            /// <param name="numSpikeChans">Number of channels of spike data recording</param>
            /// <param name="numEventchans">Number of channels of event channel (e.g. strobed events, pulse line detectors, start/stop recording)</param>
            /// <param name="numSlowchans">Number of continuous recording channels</param>
            /// <param name="bitsPerData">Dynamic range of the data card (12,14,16,32 bits, etc.)</param>
            /// <param name="spikeMagnitudeMV">Maximum voltage magnitude of spike data (mV, one-sided)</param>
            /// <param name="slowMagnitudeMV">Maximum voltage magnitude of continuous data (mV, one-sided)</param>
            /// <param name="preAmpGain">Gain of preamplifier (for convert back to actual voltages)</param>
            /// <param name="widebandScaleFactorBits">Never used</param>
            /// <param name="trodalness">Number of wires per electrode bundle</param>
            /// <param name="comment">User-supplied string, to hopefully save a bunch of what he/she was thinking when they took the data</param>
            /// <param name="startTime">Date/time of the data acquisition</param>
            public FileHeader(double adfreq, int numSpikeChans, int numEventchans, int numSlowchans,
                        byte bitsPerData, ushort spikeMagnitudeMV, ushort slowMagnitudeMV, ushort preAmpGain,
                        byte widebandScaleFactorBits, byte trodalness,
                        string comment, DateTime startTime)
            {
                Init();
                /// Permanent values that must be entered by the data acquisition system
                ADFrequency = (int)(adfreq);
                NumSpikeChannels = numSpikeChans;
                NumEventChannels = numEventchans;
                NumContinuousChannels = numSlowchans;

                WaveformFreq = (int)(adfreq);
                BitsPerSlowSample = BitsPerSpikeSample = bitsPerData;
                SpikeMaxMagnitudeMV_singleSided = spikeMagnitudeMV;
                SlowMaxMagnitudeMV_singleSided = slowMagnitudeMV;
                PreAmpGain = preAmpGain;
                WidebandScaleFactorBits = widebandScaleFactorBits;

                // A trodalness of 0 is stored as 1, so code that steps through wire groups by
                // Trodalness never steps by zero.
                if (trodalness >= 1)
                    Trodalness = trodalness;
                else
                    Trodalness = 1;

                ExactAdFrequency = adfreq;

                Year = startTime.Year;
                Month = startTime.Month;
                Day = startTime.Day;
                Hour = startTime.Hour;
                Minute = startTime.Minute;
                Second = startTime.Second;
                StartTimeMilliseconds = (ushort)(startTime.Millisecond);

                // An empty or null comment is replaced by the start time, so the header always
                // carries some text.
                if ((comment == null) || (comment.Length == 0))
                    comment = startTime.ToString("yyyy-MM-dd HH:mm:ss.fff");

                Comment = comment;
            }

            /// <summary>
            /// Virtual function that must be implemented by derived class: Reads header from a file
            /// </summary>
            /// <param name="br">Open file reader handle</param>
            /// <returns>True=Success</returns>
            public virtual bool ReadHeader(BinaryReader br)
            {
                return false;
            }

            /// <summary>
            /// Get Total spikes for a channel
            /// </summary>
            /// <param name="channelID">Channel ID number (1-based)</param>
            /// <returns>Total counts</returns>
            public int GetTotalSpikeCount(int channelID)
            {
                // IDs beyond the table count as zero spikes. Only slots 0 to 4 (unsorted plus a to
                // d) are added, even though 8 slots are allocated.
                if (channelID >= TSCounts.GetLength(0))
                    return 0;

                int count = 0;
                for (int i = 0; i <= 4; i++)
                    count += TSCounts[channelID, i];

                return count;
            }

            /// <summary>
            /// Get number of clock ticks of events recorded for an event channel
            /// </summary>
            /// <param name="channelID">Channel number</param>
            /// <returns>Num counts</returns>
            public int GetEventCount(int channelID)
            {
                // EVCounts is indexed by event ID, as the writers and UpdateHeaderCountsFromDataArray fill it.
                if ((channelID < 0) || (channelID >= this.EVCounts.Length))
                    return 0;

                return EVCounts[channelID];
            }

            /// <summary>
            /// Get string of form "a: XX" of format "j: XXX", e.g. for descriptive text for a sort unit
            /// </summary>
            /// <param name="channelID">Channel ID number (1-based)</param>
            /// <param name="unitID">Unit ID number (1 to 5 = unsorted, a, b, c, d, e)</param>
            /// <returns>Descriptive string</returns>
            public string GetSpikeCountString(int channelID, int unitID)
            {
                string prefix;
                
                    // Unit 0 is "unsorted". Unit n maps to the letter 'a' + n - 1, so 1 gives "a"
                    // and 3 gives "c".
                    if (unitID == 0)
                        prefix = "unsorted: ";
                    else
                        prefix = Convert.ToChar(Convert.ToInt16('a') + unitID - 1) + ": ";

                return prefix + TSCounts[channelID, unitID];
            }

            /// <summary>
            /// The data scanner counts how many timestamps actually exist in the file.  Don't trust the
            /// counts from the data file header, since this number may be bogus.
            /// This method updates the counts with the value obtained during the scan. 
            /// Counts are stored in
            /// EventTimestampArray.Timestamps.Length
            /// TrodeArray[index1].WireArray[index2].Spikes.Length
            /// WireArray[index2].NumTotalReadSpikes
            /// EVCounts, TSCounts, WFCounts
            /// </summary>
            /// <param name="dataArray">EphysData array the to actual sizes of various channels</param>
            /// <param name="showErrors">True to display error messages</param>
            /// <returns>True if data file header needs to be rewritten</returns>
            public virtual bool UpdateHeaderCountsFromDataArray(EphysDataArray dataArray, bool showErrors = true)
            {
                bool showedError = false;
                bool changedCounts = false;
                bool changedWaveformCounts = false;

                /// Spike counts
                if (NumSpikeChannels != dataArray.SingleWireArray.Length)
                    NumSpikeChannels = dataArray.SingleWireArray.Length;

                int numChannelIDs = TSCounts.GetLength(0);
                if (numChannelIDs > 0)
                {
                    for (int i = 0; i < NumSpikeChannels; i++)
                    {
                        EphysDataArray.SpikeChannel wire = dataArray.SingleWireArray[i];
                        int channelID = wire.ChannelID;

                        // Wires whose ID falls outside the count table are reported, not written.
                        // The rest of the wires are still processed.
                        if ((channelID >= 0) && (channelID < numChannelIDs))
                        {
                            for (int sortIndex = 0; sortIndex < this.TSCounts.GetLength(1); sortIndex++)
                            {
                                // Any difference in spike or waveform counts marks the header as
                                // needing a rewrite. The scanned numbers replace those from the
                                // file.
                                if (this.TSCounts[channelID, sortIndex] != wire.NumCountedSpikes[sortIndex])
                                {
                                    changedWaveformCounts = true;
                                    this.TSCounts[channelID, sortIndex] = wire.NumCountedSpikes[sortIndex];
                                }

                                if (this.WFCounts[channelID, sortIndex] != wire.NumCountedWaveforms[sortIndex])
                                {
                                    changedWaveformCounts = true;
                                    this.WFCounts[channelID, sortIndex] = wire.NumCountedWaveforms[sortIndex];
                                }

                            }
                        }
                        else if (showErrors)
                        {
                            MessageBox.Show("Warning: found channel ID " + channelID + " outside acceptable range 0-" + (this.TSCounts.GetLength(0) - 1).ToString() + ".  Data header may be corrupted. Resaving should fix this.");
                        }
                    }
                }

                /// Event counts
                if (dataArray.EventAndContinuousCounts.EventCountsValid)
                {
                    for (int i = 0; i < this.NumEventChannels; i++)
                    {
                        int channelID = dataArray.EventTimestampList[i].EventID;
                        if ((channelID < 0) || (channelID >= this.EVCounts.Length))
                        {
                            // Only the first out-of-range event ID shows a message, so a bad file
                            // gives one dialog, not one per channel.
                            if (!showedError)
                            {
                                MessageBox.Show("Warning: found event ID " + channelID + " that is outside allowed range 0-" + this.EVCounts.Length + ". Data header may be corrupt. Resaving should fix this.");
                                showedError = true;
                            }
                        }
                        else if (this.EVCounts[channelID] != dataArray.EventAndContinuousCounts.NumCountedEvents[i])
                        {
                            this.EVCounts[channelID] = dataArray.EventAndContinuousCounts.NumCountedEvents[i];
                        }
                    }
                }

                if (dataArray.EventAndContinuousCounts.ContinuousCountsValid)
                {
                    /// Continuous counts
                    for (int i = 0; i < NumContinuousChannels; i++)
                    {
                        int channelID = dataArray.ContinuousChanArray[i].ChannelID;
                        // A change in continuous counts sets ChangedCountsFlag but does not change
                        // the return value. Only spike and waveform changes ask for the header to
                        // be rewritten.
                        if (this.ContinuousCounts[channelID] != dataArray.EventAndContinuousCounts.NumCountedContinuousSamples[i])
                        {
                            changedCounts = true;
                            this.ContinuousCounts[channelID] = dataArray.EventAndContinuousCounts.NumCountedContinuousSamples[i];
                        }
                    }
                }

                // ChangedCountsFlag is only ever set here, never cleared, so it stays true once
                // any count has changed.
                if (changedWaveformCounts || changedCounts)
                    ChangedCountsFlag = true;

                return changedWaveformCounts;
            }

            /// <summary>
            /// Return the estimated total memory needed to load ALL channels of data into memory,
            /// according to the data provided in the header.  (8/24/2013)
            /// </summary>
            /// <returns>Estimated total bytes needed to store all data</returns>
            public long EstimateMemoryRequirement()
            {
                long totalMemory = 0L;

                if (this.TSCounts != null)
                {
                    for (int i = 0; i < this.TSCounts.GetLength(0); i++) /// NumSpikeChannelIDs
                    {
                        // Each spike is charged 64 bytes of waveform plus the 22-byte block size.
                        // Example: 1000 spikes on a channel gives 86,000 bytes.
                        totalMemory
                            += (64 /// Waveform size of a single spike
                             + DataBlockHeader.GetSize()
                              ) * GetTotalSpikeCount(i);
                    }
                }

                if (this.EVCounts != null)
                {
                    for (int i = 0; i < this.EVCounts.Length; i++) // NumEvents
                        totalMemory += DataBlockHeader.GetSize() * EVCounts[i];
                }

                if (this.ContinuousCounts != null)
                {
                    for (int i = 0; i < this.ContinuousCounts.Length; i++)
                        totalMemory += ContinuousCounts[i] * 2;
                }

                return totalMemory;
            }

            /// <summary>
            /// Return the estimated total memory needed to spike waveforms from a channel.
            /// </summary>
            /// <param name="channelID">Channel of interest</param>
            /// <returns>Estimated total bytes needed to store all data</returns>
            public long EstimateWaveformMemoryRequirementPerChannel(int channelID)
            {
                // Same per-spike cost as EstimateMemoryRequirement: 22 + 64 = 86 bytes per spike.
                return GetTotalSpikeCount(channelID)
                        * (DataBlockHeader.GetSize() + 64);  // 64 is waveform size of a single spike
            }

            /// <summary>
            /// Return the estimated total memory needed to spike waveforms from a channel.
            /// </summary>
            /// <param name="channelID">Channel of interest</param>
            /// <returns>Estimated total bytes needed to store all data</returns>
            public long EstimateTimestampMemoryRequirementPerChannel(int channelID)
            {
                // Without waveforms, only the 22-byte block is counted per spike.
                return GetTotalSpikeCount(channelID)
                        * DataBlockHeader.GetSize();
            }

            /// <summary>
            /// Voltage range of the spike channels, in one direction (+ or -)
            /// </summary>
            /// <returns></returns>
            public double GetVoltageRangeTwoSided()
            {
                // Returns volts across both polarities. Example: 5000 mV single-sided gives 5000 *
                // 2 / 1000 = 10 V.
                return (double)this.SpikeMaxMagnitudeMV_singleSided * 2 / 1000;
            }

            /// <summary>
            /// The number of converter ticks = 1 quanta = 1 ad_quant; each tick represents a certain number of volts.
            /// On an amplifier with a 16-bit ADC (that's 32768 total quanta), and amplifier that can do
            /// max gain (at the head stage) of 20, and that can generate about +/- 10 volts total on the input,
            /// 1 quanta = (10 volts)/(20 pre amp gain)/(32768 quanta)
            /// </summary>
            /// <returns>The volts per quantum</returns>
            public double GetVoltsPerQuantum()
            {
                // Example: 10 V over 16 bits (65536 steps) at a preamp gain of 20 gives about 7.6
                // microvolts per quantum. A PreAmpGain of 0 makes this an infinite result, not an
                // exception.
                return this.GetVoltageRangeTwoSided() / Math.Pow(2, this.BitsPerSpikeSample) / this.PreAmpGain;
            }

            /// <summary>
            /// Precompute the number of quanta in use
            /// </summary>
            /// <returns>The number of quanta, e.g. 32768</returns>
            public int GetQuantaSpikes() { return 1 << BitsPerSpikeSample; }

            /// <summary>
            /// Precompute the number of quanta in use
            /// </summary>
            /// <returns>The number of quanta, e.g. 32768</returns>
            public int GetQuantaContinuous() { return 1 << BitsPerSlowSample; }
        }

        /// <summary>
        /// Class for holding header information on a spike channel.
        /// </summary>
        public class SpikeChanHeader
        {
            /// <summary>
            /// User-assigned name for the spike channel
            /// </summary>
            public string Name;

            /// <summary>
            /// (PLX Only) Signal name (e.g., "SIG05")
            /// </summary>
            public string SigName;

            /// <summary>
            /// Channel ID (1-based, where 1 is the first channel in the data file) 
            /// </summary>
            public int ChannelID;

            /// <summary>
            /// Rate of the waveform statistics calculations, in Hertz (e.g. 282 Hz)
            /// </summary>
            public int WFRate;

            /// <summary>
            /// Assigned channel for A/B comparison (0 if none)
            /// </summary>
            public int Sig;

            /// <summary>
            /// Reference channel for common mode rejection (0 if none)
            /// </summary>
            public int RefID;

            /// <summary>
            /// Channel-specific gain of the data channel (e.g. if headstage gain is 20x, amplifier gain is 10x, then channel gain is 200X)
            /// </summary>
            public int ChannelSpecificGain;

            /// <summary>
            /// Indicates which type of spike detection filter was used (for later offline sorting): 0=none, 1=low-pass, 2=high-pass, 3=band-pass
            /// </summary>
            public int Filter;

            /// <summary>
            /// Determines if data acquisition system spike detection was turned on: 0=no continuous data, 1=continuous data & thresholds applied offline, 2=thresholding applied online and continuous data collected
            /// </summary>
            public int Threshold;

            /// <summary>
            /// (PLX only) Indicates what kind of Online Sort procedure was used for defining the sort units in the data file:  0=None, 1=Voltage/Time, 2=PCA space
            /// </summary>
            public int Method;

            /// <summary>
            /// Indicates the total number of units sorted online in this channel
            /// </summary>
            public int NUnitTypes;

            /// <summary>
            /// (PLX only) Template[][] is the type of waveform classification used; 0 indicates unused. Not currently used in Rex. Up to for now 5 templates can exist.
            /// </summary>
            public short[,] PLX_Template;

            /// <summary>
            /// Each member indicates fit type used for template[i] for online waveform classification
            /// </summary>
            public int[] PLX_Fit;

            /// <summary>
            /// (PLX only) Is the Template fit width in A/D samples.
            /// </summary>
            public int SortWidth;

            /// <summary>
            /// (PLX only) Is the 12-bit template window for this template.
            /// </summary>
            public short[,,] PLX_Boxes;

            /// <summary>
            /// (PLX only) Is 12-bit sort Beginning.
            /// </summary>
            public int SortBeg;

            /// <summary>
            /// ???
            /// </summary>
            public int NumPointsWaves;

            /// <summary>
            /// ???
            /// </summary>
            public int NumPointsPreThreshold;

            /// <summary>
            /// (PLX only) Unused (has been NexSpikeChannel, specifies the Nex channel of this online channel...)
            /// </summary>
            public int NexUnit = -1;
            /// <summary>
            /// (PLX only) Is a comment used to describe the channel.
            /// </summary>
            public char[] Comment = new char[128];

            /// <summary>
            /// (PLX only) Padding space
            /// </summary>
            public int[] Padding = new int[11];

            /// <summary>
            /// Basic constructor.
            /// </summary>
            public SpikeChanHeader()
            {
                // Five template rows give one unsorted slot plus four sort units. The writer sends
                // exactly these 5 x 64 templates and 5 x 2 x 4 boxes.
                int NumSortTypesSupported = 5;
                PLX_Template = new short[NumSortTypesSupported, 64];
                PLX_Boxes = new short[NumSortTypesSupported, 2, 4];
                PLX_Fit = new int[NumSortTypesSupported];
            }

            /// <summary>
            /// Complete constructor
            /// </summary>
            /// <param name="name">User-assigned name for the spike channel</param>
            /// <param name="channelID">Channel ID (1-based, where 1 is the first channel in the data file)</param>
            /// <param name="channelSpecificGain">Channel-specific gain of the data channel (e.g. if headstage gain is 20x, amplifier gain is 10x, then channel gain is 200X)</param>
            /// <param name="threshold">Determines if data acquisition system spike detection was turned on: 0=no continuous data, 1=continuous data & thresholds applied offline, 2=thresholding applied online and continuous data collected</param>
            /// <param name="referenceChannelID">Reference channel for common mode rejection (0 if none)</param>
            public SpikeChanHeader(string name, int channelID, int channelSpecificGain, int threshold, int referenceChannelID)
            {
                int NumSortTypesSupported = 5;
                PLX_Template = new short[NumSortTypesSupported, 64];
                PLX_Boxes = new short[NumSortTypesSupported, 2, 4];
                PLX_Fit = new int[NumSortTypesSupported];

                ChannelID = channelID;
                RefID = referenceChannelID;
                Name = name;
                SigName = "";
                ChannelSpecificGain = channelSpecificGain;
                Method = 2;
                Threshold = threshold;
                // NUnitTypes counts sort units without the unsorted slot, so it is 4 here.
                NUnitTypes = NumSortTypesSupported - 1;  /// One sort type for unsorted, plus the actual number of sorting units.
            }
        }

        /// <summary>
        /// Header for data recorded as a continuous analog trace.  (e.g. local field potentials [aka LFP, or formerly EEG], ISCPike's SLOW channels, etc.)
        /// </summary>
        public class ContinuousChannelHeader
        {
            /// <summary>
            /// Custom name of the EEG data (from hardware setup)
            /// </summary>
            public string Name;
            /// <summary>
            /// ID of the data channel (1-based; first channel is index 1)
            /// </summary>
            public int ChannelID;
            /// <summary>
            /// Approximate A/D sampling rate for the EEG channel
            /// </summary>
            public int AdSampleRateApproximate;
            /// <summary>
            /// Gain of the data filter (including hardware amplifier) used to record the data
            /// </summary>
            public int ChannelSpecificGain;
            /// <summary>
            /// Reserved
            /// </summary>
            public int Enabled;
            /// <summary>
            /// Gain of the preamplifier (head stage) used to record data
            /// </summary>
            public int PreAmpGain;
            /// <summary>
            /// Indicates which (if any) spike channel was used as the "reference channel" during recording of continuous data
            /// </summary>
            public int SpikeChannel;
            /// <summary>
            /// Precise sampling rate of the data acquisition
            /// </summary>
            public double ExactAdFrequency;
            /// <summary>
            /// A/D sampling rate for slow channel A/D
            /// </summary>
            public char[] Comment = new char[128];
            /// <summary>
            /// Reserved
            /// </summary>
            public int[] Padding = new int[20];

            /// <summary>
            /// Basic construtor
            /// </summary>
            public ContinuousChannelHeader()
            {
            }

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="name">Custom name of the EEG data (from hardware setup)</param>
            /// <param name="channelID">ID of the data channel (1-based; first channel is index 1)</param>
            /// <param name="adfreq">A/D sampling rate for slow channel A/D</param>
            /// <param name="gain">Channel specific gain of EEG/LFP channel</param>
            /// <param name="preampgain">Gain of the preamplifier (head stage) used to record data</param>
            public ContinuousChannelHeader(string name, int channelID, double adfreq, int gain, int preampgain)
            {
                this.Name = name;
                this.ChannelID = channelID;
                // Rounded rather than truncated, so 999.7 Hz is stored as 1000.
                this.AdSampleRateApproximate = (int)(Math.Round(adfreq));

                this.ChannelSpecificGain = gain;
                this.PreAmpGain = preampgain;

                this.ExactAdFrequency = adfreq;
            }
        }

        /// <summary>
        /// Class that contains header information for a strobed trigger event recorded by the data acquisition system.
        ///  This class can be used to store information for any kind discrete data that doesn't have frequent updates, e.g.
        ///  strobed triggers from a reward system, TTL times, start/stop recording, general comments in the data.
        /// </summary>
        public class EventHeader
        {
            /// <summary>
            /// User-assigned name for the type of strobed event, e.g. "Juice reward", "Date Salline injected", etc.
            /// </summary>
            public string Name;
            /// <summary>
            /// Number assigned to this type of strobed event (0-511).  (Numbers in the range 300-511 are reserved for Plexon's use)
            /// </summary>
            public int EventID;
            /// <summary>
            /// Text description of the event
            /// </summary>
            public char[] Comment = new char[128];
            /// <summary>
            /// Unused
            /// </summary>
            public int[] Padding = new int[33];

            /// <summary>
            /// Basic constructor
            /// </summary>
            public EventHeader()
            {
            }

            /// <summary>
            /// Constructor to assign essential information in the header, without descriptive fields
            /// </summary>
            /// <param name="name">User-assigned name for the type of strobed event, e.g. "Juice reward", "Date Salline injected", etc.</param>
            /// <param name="eventID">Number assigned to this type of strobed event (0-511).  (Numbers in the range 300-511 are reserved for Plexon's use)</param>
            public EventHeader(string name, int eventID)
            {
                this.Name = name;
                this.EventID = eventID;
            }
        }

        /// <summary>
        /// Each DataBlockHeader represents a chunk of data to be written to or read from a data file
        /// </summary>
        public class DataBlockHeader
        {
            /// <summary>
            /// Type of data block:  event, spike waveform (1,2, or 4 wires), or continuous waveform
            /// </summary>
            public DataType Type;
            /// <summary>
            /// # clock ticks (DsP clock) into record, high part
            /// </summary>
            public ushort UpperByteOf5ByteTimestamp;
            /// <summary>
            /// # clock ticks (DsP clock) into record, low part
            /// </summary>
            public uint TimeStampLower4Bytes;
            /// <summary>
            /// Identifier of the data channel, 1-based
            /// </summary>
            public short ChannelID;
            /// <summary>
            /// Sort unit classifications: Event code or unit identifier
            /// </summary>
            public short Unit;
            /// <summary>
            /// Only ContinuousWaveform or Spike.  1, 2, or 4 for stereo, or tetro waveform
            /// </summary>
            public short NumberOfWaveforms;
            /// <summary>
            /// Number of data points in each waveform
            /// </summary>
            public int NumberOfWordsInWaveform;

            /// <summary>
            /// Actual waveform data
            /// </summary>
            public short[] waveformData;

            /// <summary>
            /// Basic constructor
            /// </summary>
            public DataBlockHeader()
            {
            }

            /// <summary>
            /// Complete constructor
            /// </summary>
            /// <param name="type">Type of data block:  event, spike waveform (1,2, or 4 wires), or continuous waveform</param>
            /// <param name="timeStampTicks">Ticks (DsP clock) of the timestamp</param>
            /// <param name="zeroBasedChan">Identifier of the data channel, 1-based</param>
            /// <param name="unit">Sort unit classifications: Event code or unit identifier</param>
            /// <param name="numWaveforms">Only ContinuousWaveform or Spike; 1, 2, or 4 for stereo, or tetro waveform</param>
            /// <param name="samplesPerWaveform">Number of data points in each waveform</param>
            public DataBlockHeader(DataType type, long timeStampTicks, short zeroBasedChan, short unit, short numWaveforms, short samplesPerWaveform, bool isOneBased = true)
            {
                Type = type;
                // A timestamp is split into its low 32 bits and the bits above them. Example:
                // 0x1_0000_0005 ticks gives lower = 5 and upper = 1.
                TimeStampLower4Bytes = ((uint)(timeStampTicks & 0xFFFFFFFF));
                UpperByteOf5ByteTimestamp = ((ushort)(timeStampTicks >> 32));

                // Non-event channels given as 0-based are shifted to 1-based. Event IDs are stored
                // exactly as passed.
                if (isOneBased && (type != DataType.Event))
                    zeroBasedChan += 1;

                ChannelID = zeroBasedChan;

                Unit = unit;
                NumberOfWaveforms = numWaveforms;
                NumberOfWordsInWaveform = samplesPerWaveform;
            }

            /// <summary>
            /// Copy data into a data block
            /// </summary>
            /// <param name="channelID">Identifier of the data channel, 1-based</param>
            /// <param name="trodalness">Number of wires in the target.  1, 2, or 4 for stereo, or tetro waveform</param>
            /// <param name="timeStampTicks">Ticks (DsP clock) (#) of the timestamp</param>
            /// <param name="numVoltageSamples">Number of data points in each waveform</param>
            /// <param name="unit">Sort unit classifications: Event code or unit identifier</param>
            public void SetSpikeDatablockItems(short channelID, short trodalness, long timeStampTicks, short numVoltageSamples, short unit)
            {
                // Trodalness 4 maps to tetrode and 2 to stereotrode; any other value is treated as
                // a single wire.
                Type = (trodalness == 4) ? DataType.TetrodeWaveform :
                       ((trodalness == 2) ? DataType.StereotrodeWaveform : DataType.SpikeWaveform);

                ChannelID = channelID;

                NumberOfWordsInWaveform = numVoltageSamples;

                // A block with no samples is marked as carrying zero waveforms, so only the
                // timestamp is written.
                if (numVoltageSamples > 0)
                    NumberOfWaveforms = 1;
                else
                    NumberOfWaveforms = 0;

                // Same split as SetTimestamp. The sum of both parts gives back the tick count for
                // values below 2^48.
                TimeStampLower4Bytes = ((uint)(timeStampTicks & 0xFFFFFFFF));
                UpperByteOf5ByteTimestamp = ((ushort)(timeStampTicks >> 32));

                Unit = unit;
            }

            /// <summary>
            /// Return 5-byte timestamp in ticks
            /// </summary>
            /// <returns>The time (in ticks) of this timestamp</returns>
            public long GetEntireTimestamp()
            {
                // This rebuilds the value split in the constructor and SetTimestamp: (upper << 32)
                // + lower.
                return ((long)UpperByteOf5ByteTimestamp << 32) + TimeStampLower4Bytes;
            }

            /// <summary>
            /// Calculate time in seconds, given the data acquisition sample rate
            /// </summary>
            /// <param name="sampleRate">A/D sampling frequency</param>
            /// <returns>Timestamp value, in seconds</returns>
            public double GetEntireTimestampSeconds(int sampleRate)
            {
                return (double)GetEntireTimestamp() / (double)sampleRate;
            }

            /// <summary>
            /// Set 5-byte timestamp in ticks
            /// </summary>
            /// <returns>The timestamp of this block</returns>
            public void SetTimestamp (long timeStampTicks)
            { 
                TimeStampLower4Bytes = ((uint)(timeStampTicks & 0xFFFFFFFF));
                UpperByteOf5ByteTimestamp = ((ushort)(timeStampTicks >> 32));
            }

            /// <summary>
            /// Number of bytes that this data block will use up in the data file when written
            /// </summary>
            /// <returns></returns>
            public static int GetSize() { return 22; }
        }
        #endregion   /// Data Structures

        /// <summary>
        /// Create a dictionary that links SortType enums to human-readable, text-based representations
        /// </summary>
        public static Dictionary<SortType, String> SortTypeDictionary;

        /// <summary>
        /// Dictionary to link internal text names (Key) to external (user-visible: Value)  for internal file formats supported by the data file class
        /// </summary>
        public static Dictionary<FileFormats, string> extensionDictionary = new Dictionary<FileFormats, string> {
                { FileFormats.PLX, "plx" },
                { FileFormats.CSV, "csv" },
                { FileFormats.NLX, "nlx" },
                { FileFormats.TDT, "tev" },
                { FileFormats.BinaryOpenEphys, "dat" }
            };

        /// <summary>
        /// Dictionary to link user-visible text to SortTypes for two-wire spiking channel classifications
        /// </summary>
        protected static Dictionary<SortType, String> SortTypeDictionaryStereotrode = new Dictionary<SortType, String>
        {
             {SortType.Cursor1A, "Element1 Cursor1"},
             {SortType.Cursor2A, "Element1 Cursor2"},
             {SortType.Cursor1B, "Element2 Cursor1"},
             {SortType.Cursor2B, "Element2 Cursor2"},
             {SortType.PCA1A, "Element1 PCA1"},
             {SortType.PCA2A, "Element1 PCA2"},
             {SortType.PCA1B, "Element2 PCA1"},
             {SortType.PCA2B, "Element2 PCA2"},
             {SortType.Timestamp, "Timestamp"},
             {SortType.PeakVoltage, "Peak Voltage"},
             {SortType.MinVoltage, "Min Voltage"},
             {SortType.FileFilterRange, "Filtered Range"}
         };

        /// <summary>
        /// Dictionary to link user-visible text to SortTypes for four-wire spiking channel classifications
        /// </summary>
        public static Dictionary<SortType, String> SortTypeDictionaryTetrode = new Dictionary<SortType, String>
        {
             {SortType.Cursor1A, "Element1 Cursor1"},
             {SortType.Cursor1B, "Element2 Cursor1"},
             {SortType.Cursor1C, "Element3 Cursor1"},
             {SortType.Cursor1D, "Element4 Cursor1"},

             {SortType.Cursor2A, "Element1 Cursor2"},
             {SortType.Cursor2B, "Element2 Cursor2"},
             {SortType.Cursor2C, "Element3 Cursor2"},
             {SortType.Cursor2D, "Element4 Cursor2"},

             {SortType.PCA1A, "Element1 PCA1"},
             {SortType.PCA1B, "Element2 PCA1"},
             {SortType.PCA1C, "Element3 PCA1"},
             {SortType.PCA1D, "Element4 PCA1"},

             {SortType.PCA2A, "Element1 PCA2"},
             {SortType.PCA2B, "Element2 PCA2"},
             {SortType.PCA2C, "Element3 PCA2"},
             {SortType.PCA2D, "Element4 PCA2"},

             {SortType.Timestamp, "Timestamp"},
             {SortType.PeakVoltage, "Peak Voltage"},
             {SortType.MinVoltage, "Min Voltage"},
             {SortType.FileFilterRange, "Filtered Range"}
         };

        /// <summary>
        /// Dictionary to link user-visible text to SortTypes for single channel spiking channel classifications
        /// </summary>
        public static Dictionary<SortType, String> SortTypeDictionarySingleWire = new Dictionary<SortType, String>
        {
             {SortType.Cursor1A, "Cursor1"},
             {SortType.Cursor2A, "Cursor2"},
             {SortType.PCA1A, "PCA1"},
             {SortType.PCA2A, "PCA2"},
             {SortType.Timestamp, "Timestamp"},
             {SortType.PeakVoltage, "Peak Voltage"},
             {SortType.MinVoltage, "Min Voltage"},
             {SortType.FileFilterRange, "Filtered Range"}
         };

        /// <summary>
        /// Inverted dictionary of SortTypeDictionary
        /// </summary>
        protected static readonly Dictionary<string, SortType> reverseSortTypeDictionary = new Dictionary<string, SortType>();

        /// <summary>
        /// Contains the most recent error message
        /// </summary>
        public string MostRecentErrorString { get; protected set; }

        /// <summary>
        /// Header for all spike channels
        /// </summary>
        public SpikeChanHeader[] SpikeHeaderArray;

        /// <summary>
        /// Header for all continuous channels
        /// </summary>
        public ContinuousChannelHeader[] ContinuousHeaderArray;

        /// <summary>
        /// Header for all event channels (e.g. strobes, start/stop trials, etc.)
        /// </summary>
        public EventHeader[] EventHeaderArray;

        /// <summary>
        /// Set true to stop reading of the entire data file
        /// </summary>
        public bool StopReadFlag;

        /// <summary>
        /// Change the timestamps from ticks to seconds when writing CSV data
        /// </summary>
        public bool ConvertTickToSecondsWhenSavingCSV;

        /// <summary>
        /// Sample rate to calculate seconds from ticks when saving CSV
        /// </summary>
        public int SampleRateForConversion;

        /// <summary>
        /// Storage to place output from header data readers
        /// </summary>
        protected System.Windows.Forms.RichTextBox rtbData;

        /// <summary>
        /// Structed storage area for spike, event and continuous data
        /// </summary>
        public EphysDataArray DataArray;

        /// Max samples during slow data collection is 512*64 / 32 ~ 1024.  But this seems to be the most sensible value....
        public const short MAX_SLOW_BLOCK_SAMPLES = 512;

        /// <summary>
        /// Data file header that contains all information that pertains to the entire file.
        /// </summary>
        public FileHeader CurrentReadHeader;

        /// <summary>
        /// The data header as it exists now in the file.  Can be different from CurrentReadHeader if changes have been made.
        /// </summary>
        protected FileHeader mostRecentlyWrittenHeader;

        /// <summary>
        /// This one is reused for every block read, so each read overwrites the last.
        /// </summary>
        protected DataBlockHeader tmpReadDataBlockHeader = new DataBlockHeader();
        /// <summary>
        /// This one is reused for every write, which is why the writers hold the lock while filling
        /// it.
        /// </summary>
        protected readonly DataBlockHeader tmpWriteBlockHeader = new DataBlockHeader();
        protected readonly UndoRedoInfo undoRedoInfo = new UndoRedoInfo();
        /// <summary>
        /// The spike queue is kept in timestamp order by QueueSpikeVoltages.
        /// </summary>
        protected readonly LinkedList<DataBlockHeader> blocks = new LinkedList<DataBlockHeader>();

        /// <summary>
        /// Whatever file type is being written (e.g. CSV, PLX, etc.)
        /// </summary>
        protected FileFormats saveFormat;

        /// <summary>
        /// Only one worker thread is tracked at a time.
        /// </summary>
        protected Thread th;

        /// <summary>
        /// Total length of file being read.
        /// </summary>
        protected long readFileLength;

        /// <summary>
        /// Constructor
        /// </summary>
        public DataStructuresBase()
        {
            // Undo and redo start out disabled because no history exists yet.
            EventAggregator.SetEnableUndoMenuItem(false);
            EventAggregator.SetEnableRedoMenuItem(false);
        }

        /// <summary>
        /// Build the reverse dictionary that links text names back to their SortTypes (enum)
        /// </summary>
        protected static void BuildReverseSortTypesDictionary()
        {
            // Clearing first means leftover entries from a previous dictionary never survive. A
            // duplicate display name would throw on Add.
            reverseSortTypeDictionary.Clear();
            foreach (KeyValuePair<SortType, String> pair in SortTypeDictionary)
            {
                reverseSortTypeDictionary.Add(pair.Value, pair.Key);
            }
        }

        /// <summary>
        /// This method must be overridden by derived classes.  It should read a continuous data block header and set the tmpReadDataBlockHeader parameter.
        /// </summary>
        /// <returns>True = Success</returns>
        public virtual bool ReadContinuousChannelData(EphysDataArray.ContinuousBlockInfo continuousBlockInfo)
        {
            return false;
        }

        /// <summary>
        /// This method must be overridden by derived classes.  It should read a spike channel header and updates DataArray.spikeChannelArray[].RecordedSpikeArray
        /// </summary>
        /// <param name="chan">Channel to be read</param>
        public virtual void ReadSpikeChannelHeader(int chan)
        {
        }

        /// <summary>
        /// This method must be overridden by derived classes.  It should read an event channel header and updates the DataArray.eventTimestampList array
        /// </summary>
        /// <param name="chan"></param>
        public virtual void ReadEventHeader(int chan)
        {
        }

        /// <summary>
        /// This method must be overridden by derived classes.  It should read a continuous channel header and updates the DataArray.ContinuousChanArray array
        /// </summary>
        /// <param name="chan">Channel to be read</param>
        public virtual void ReadContinuousChannelHeader(int chan)
        {
        }

        /// <summary>
        /// This method must be overridden by derived classes.  It should read a data block header and set the tmpReadDataBlockHeader parameter.
        /// </summary>
        /// <returns>True = Success</returns>
        public virtual bool ReadDataBlockHeader()
        {
            return false;
        }

        /// <summary>
        /// This method must be overridden by derived classes.  It scans portions of a data file:  Either timestamps ("scanMode" = DataArray.ScanMode.ScanTimestampsOnly) or
        ///  real data points & waveforms (see DataArray.ScanMode).
        /// </summary>
        /// <param name="printText"></param>
        /// <param name="printWaveformValues"></param>
        /// <param name="printUnsortedUnits"></param>
        /// <param name="printInvalidatedUnits"></param>
        /// <param name="scanMode">Type of scan</param>
        /// <param name="group">Selected wire and channel groups only</param>
        /// <returns></returns>
        public virtual ReasonForStop ScanData(bool printText, bool printWaveformValues, bool printUnsortedUnits, bool printInvalidatedUnits, ScanMode scanMode, EphysDataArray.TrodeGroupID group = null)
        {
            return ReasonForStop.Error;
        }

        /// <summary>
        /// Common code to use at the beginning of ScanData().  The returned enum indicates if a scan may proceed, and if not why not
        /// </summary>
        /// <param name="scanMode">indicates the parameters of which data to scan</param>
        /// <param name="group">channel of interest</param>
        /// <returns></returns>
        protected ReasonForStop PreScan(ScanMode scanMode, EphysDataArray.TrodeGroupID group)
        {
            // A group whose waveforms are already stored, or that has no spikes, is not rescanned.
            if (scanMode == ScanMode.StoreTrodalGroup)
            {
                EventAggregator.TriggerSetStatusText("Scanning channel " + DataArray.TrodeArray[group.TrodalGroupIndex].WireList[0].ChannelID);
                if (DataArray.TrodeArray[group.TrodalGroupIndex].HaveStoredSpikeWaveforms() ||
                    (DataArray.TrodeArray[group.TrodalGroupIndex].WireList[0].NumTotalReadSpikes == 0))
                {    /// Check even if NumTotalReadSpikes==0 in case there were two trodes loaded with zero counted spikes, 
                     /// then the flag wouldn't be set yet.
                    return ReasonForStop.ScanUnnecessary;
                }
            }
            if (scanMode == ScanMode.StoreSingleChannelSpikes)
            {
                EventAggregator.TriggerSetStatusText("Scanning channel " + DataArray.SingleWireArray[((EphysDataArray.WireID)group).GetWireIndex()].ChannelID);
                if (DataArray.SingleWireArray[((EphysDataArray.WireID)group).GetWireIndex()].HaveStoredSpikeWaveforms ||
                    (DataArray.SingleWireArray[((EphysDataArray.WireID)group).GetWireIndex()].NumTotalReadSpikes == 0))
                {    /// Check even if NumTotalReadSpikes==0 in case there were two trodes loaded with zero counted spikes, 
                     /// then the flag wouldn't be set yet.
                    return ReasonForStop.ScanUnnecessary;
                }
            }
            if (scanMode == ScanMode.ScanTimestampsOnly)
            {
                EventAggregator.TriggerSetStatusText("Scanning timestamps for file: " + CurrentReadFilename);
            }

            long totalMemory = 0;
            // The reader must already be open. The file length is read here and used again by
            // Resave as the expected output size.
            readFileLength = br.BaseStream.Length;
            if (scanMode == ScanMode.StoreTrodalGroup)
            {
                foreach (EphysDataArray.SpikeChannel w in DataArray.TrodeArray[group.TrodalGroupIndex].WireList)
                    totalMemory += CurrentReadHeader.EstimateWaveformMemoryRequirementPerChannel(w.ChannelID);
            }
            else if (scanMode == ScanMode.StoreSingleChannelSpikes)
            {
                int channelID = 0;
                {
                    {
                        // The channel is taken from the first wire of the trodal group: index =
                        // group index * Trodalness.
                        channelID = this.SpikeHeaderArray[group.TrodalGroupIndex * CurrentReadHeader.Trodalness].ChannelID;
                    }
                }
                totalMemory = CurrentReadHeader.EstimateWaveformMemoryRequirementPerChannel(channelID);
            }
            else if (scanMode == ScanMode.AllExceptContinuousChannels)
            {
                totalMemory = CurrentReadHeader.EstimateMemoryRequirement();
            }
            else if (scanMode == ScanMode.StoreEverything)
            {
                totalMemory = CurrentReadHeader.EstimateMemoryRequirement();
                // For a full load, the file size is a lower bound on the memory needed, even when
                // the header counts are smaller.
                if (readFileLength > totalMemory)
                    totalMemory = readFileLength;
            }
            else if (scanMode == ScanMode.StoreUnstoredSpikeChannels)
            {
                // Spike channels not yet loaded are not estimated; only the fixed 50 MB margin is
                // checked.
                totalMemory = 0;
            }

            // A 50,000,000-byte margin is kept above the estimate before any load is allowed.
            long availableMemory = (long)GalmevanLibrary.Tools.GetAvailableVirtualMemory();

            if (availableMemory < 50000000 + totalMemory)
            {
                if (scanMode == ScanMode.StoreEverything)
                {
                    /// If no more memory available, read only timestamps
                    if (!Environment.Is64BitOperatingSystem)
                        MessageBox.Show("You appear to be running a 32-bit version of Windows. Working with large files will be much easier with a 64-bit operating system.");

                    DialogResult result = MessageBox.Show("There isn't enough memory to read entire file into memory. " + "Need  " + ((totalMemory + 50000000) / 1000000.0).ToString("0") + " MB but only have " + (availableMemory / 1000000.0).ToString("0") + " MB available.\r\n\r\nContinue anyway?.\r\n\r\nIf so, will attempt to read timestamps only, and will load waveforms as needed. You could also try \"File->Open Selective\"",
                        "Warning", MessageBoxButtons.YesNo);
                    if (result == DialogResult.No)
                    {
                        return ReasonForStop.UserQuit;
                    }

                    /// Read timestamps only.  No memory needed.  Will load waveforms individually.
                    scanMode = ScanMode.ScanTimestampsOnly;
                }
                else
                {
                    // For partial loads, stored waveforms are dropped first and memory is checked
                    // once more before giving up.
                    DataArray.PurgeWaveforms();
                    availableMemory = (long)GalmevanLibrary.Tools.GetAvailableVirtualMemory();

                    if (availableMemory < 50000000 + totalMemory)
                    {
                        MessageBox.Show("Out of memory, will not load data");
                        return ReasonForStop.UserQuit;
                    }
                }
            }

            return ReasonForStop.NotStopped;
        }

        /// <summary>
        /// Clean-up code to run at the end of a data scan
        /// </summary>
        /// <param name="scanMode"></param>
        /// <param name="group"></param>
        /// <param name="lastTimestamp"></param>
        /// <param name="elapsedMilliseconds"></param>
        protected void PostScan(ScanMode scanMode, EphysDataArray.TrodeGroupID group, long lastTimestamp, long elapsedMilliseconds)
        {
            CurrentReadHeader.LastTimestampTicks = lastTimestamp;
            // After any scan, event and continuous counts are marked valid, so
            // UpdateHeaderCountsFromDataArray will copy them.
            DataArray.EventAndContinuousCounts.EventCountsValid = true;
            DataArray.EventAndContinuousCounts.ContinuousCountsValid = true;

            if (scanMode == ScanMode.ScanTimestampsOnly)
            {

                for (int i = 0; i < CurrentReadHeader.NumSpikeChannels; i++)
                {
                    EphysDataArray.SpikeChannel wire = DataArray.SingleWireArray[i];
                    wire.HaveCountedSpikes = true;
                    // A timestamp-only scan marks every wire as counted, even one with no Spikes
                    // array.
                    wire.HaveStoredSpikeTimestamps = (wire.Spikes != null);	/// No timestamps only in ScanTimestampsOnly mode
                }

                foreach (EphysDataArray.TrodalGroup group2 in DataArray.TrodeArray)
                {
                    // A group whose wires do not all share the same timestamps is reported here,
                    // per group.
                    if (!group2.CheckTrodes())
                        MessageBox.Show("Trode " + group2.WireList[0].ChannelID
                            + " fails trodalness test, i.e. not all timestamps are present on all wires.\r\n\r\nThese timestamps were invalidated");
                }
            }
            else if (scanMode == ScanMode.StoreEverything || scanMode == ScanMode.StoreUnstoredSpikeChannels || scanMode == ScanMode.AllExceptContinuousChannels)
            {
                for (int i = 0; i < CurrentReadHeader.NumSpikeChannels; i++)
                {
                    EphysDataArray.SpikeChannel wire = DataArray.SingleWireArray[i];
                    wire.HaveStoredSpikeTimestamps = (wire.Spikes != null);
                    wire.HaveCountedSpikes = wire.HaveStoredSpikeTimestamps;
                    // Waveforms count as stored when the first spike has a raw waveform. This
                    // reads Spikes[0], so it relies on a non-null Spikes array holding at least
                    // one spike.
                    wire.HaveStoredSpikeWaveforms = (wire.HaveStoredSpikeTimestamps && (wire.Spikes[0].RawWaveform != null));
                }
            }
            else if ((group != null) && (group.TrodalGroupIndex < DataArray.TrodeArray.Length))
            {
                EphysDataArray.TrodalGroup trode = DataArray.TrodeArray[group.TrodalGroupIndex];
                for (int i = 0; i < trode.WireList.Length; i++)
                {
                    trode.WireList[i].HaveStoredSpikeTimestamps = (trode.WireList[i].Spikes != null);
                    trode.WireList[i].HaveCountedSpikes = trode.WireList[i].HaveStoredSpikeTimestamps;
                    trode.WireList[i].HaveStoredSpikeWaveforms = trode.WireList[i].HaveStoredSpikeTimestamps && (trode.WireList[i].Spikes[0].RawWaveform != null);
                }
            }

            // Counts are copied into the header only after the wire flags above are set.
            CurrentReadHeader.UpdateHeaderCountsFromDataArray(DataArray, true);
            EventAggregator.UpdateProgressBar(1.0);
        }

        /// <summary>
        /// Generate human-readable descriptions of spike and continuous data, for diagnostics and validation
        /// </summary>
        /// <param name="tmpstr">String that represents the one-line description of a data block</param>
        /// <param name="iBlock">Index of the block of data</param> 
        /// <param name="spikeWaveform">Array of 16-bit values</param>
        /// <param name="continuousWaveform">Array of 16-bit values</param>
        /// <param name="printUnsortedUnits">If true, return descriptive text of data in unsorted units</param>
        /// <param name="printInvalidatedUnits">Ufff, can really bog things down</param>
        /// <param name="printWaveformValues">Set true to print ENTIRE data values  Use only for small data sets!</param>
        /// <returns>True if OK</returns>
        public bool PrintText(ref System.Text.StringBuilder tmpstr, long iBlock, short[] spikeWaveform, short[] continuousWaveform, bool printUnsortedUnits, bool printInvalidatedUnits, bool printWaveformValues)
        {
            bool ok2Proceed;
            int numVoltages = tmpReadDataBlockHeader.NumberOfWaveforms;
            int chan = tmpReadDataBlockHeader.ChannelID;

            if (tmpReadDataBlockHeader.Type == DataType.SpikeWaveform)
            {
                /// Spike
                ok2Proceed = (tmpReadDataBlockHeader.Unit > 0) || ((tmpReadDataBlockHeader.Unit == 0) && printUnsortedUnits) || ((tmpReadDataBlockHeader.Unit < 0) && printInvalidatedUnits);
                if (!ok2Proceed)
                    return false;
            }

            tmpstr.Clear();

            // Seconds = ticks / ADFrequency. Example: 80,000 ticks at 40,000 Hz gives 2.00000.
            double time = (double)tmpReadDataBlockHeader.GetEntireTimestamp() / CurrentReadHeader.ADFrequency;

            short[] waveform = null;

            /// Write several common pieces of info to tmpstr.  Continue if more, based on which type the block is.
            tmpstr.Append(iBlock + "\t" + tmpReadDataBlockHeader.GetEntireTimestamp() + "\t" + time.ToString("F5") + "\t");

            switch (tmpReadDataBlockHeader.Type)
            {
                case DataType.SpikeWaveform:
                    tmpstr.Append("Spike\t" + chan + "\t");
                    if (tmpReadDataBlockHeader.Unit != 0)
                        tmpstr.Append(tmpReadDataBlockHeader.Unit.ToString());
                    waveform = spikeWaveform;
                    break;

                case DataType.StereotrodeWaveform:
                    tmpstr.Append("Stereotrode\t" + chan + "\t");
                    if (tmpReadDataBlockHeader.Unit != 0)
                        tmpstr.Append(tmpReadDataBlockHeader.Unit.ToString());
                    waveform = spikeWaveform;
                    break;

                case DataType.TetrodeWaveform:
                    tmpstr.Append("Tetrode\t" + chan + "\t");
                    if (tmpReadDataBlockHeader.Unit != 0)
                        tmpstr.Append(tmpReadDataBlockHeader.Unit.ToString());
                    waveform = spikeWaveform;
                    break;

                case DataType.Event:
                    tmpstr.Append("Event\t" + tmpReadDataBlockHeader.ChannelID + "\t");
                    if (tmpReadDataBlockHeader.Unit > 0)
                        tmpstr.Append(tmpReadDataBlockHeader.Unit.ToString());
                    // The event ID is range-checked before the lookup, and the lookup result is
                    // checked again. Unknown events get an empty name column.
                    if ((chan >= 0) && (chan < CurrentReadHeader.getIndexFromEventChannelID.Length))
                    {
                        int index = CurrentReadHeader.getIndexFromEventChannelID[chan];
                        if ((index >= 0) && (index < this.EventHeaderArray.Length))
                        {
                            tmpstr.Append("\t" + EventHeaderArray[index].Name);
                        }
                        else
                        {
                            tmpstr.Append("\t");
                        }
                    }
                    else
                    {
                        tmpstr.Append("\t");
                    }
                    break;

                case DataType.ContinuousWaveform:
                    tmpstr.Append("Slow\t" + tmpReadDataBlockHeader.ChannelID + "\t");
                    if (tmpReadDataBlockHeader.Unit > 0)
                        tmpstr.Append(tmpReadDataBlockHeader.Unit.ToString());
                    waveform = continuousWaveform;
                    break;
            }

            // numVoltages is taken from NumberOfWaveforms, not from NumberOfWordsInWaveform.
            if (tmpReadDataBlockHeader.NumberOfWaveforms > 0)
            {
                tmpstr.Append("\t(" + numVoltages + " samples): ");

                if (printWaveformValues && (waveform != null))
                {
                    tmpstr.Append("\t[");
                    for (int i = 0; i < numVoltages; i++)
                    {
                        tmpstr.Append(waveform[i]);
                        if (i < (numVoltages - 1))
                            tmpstr.Append(", ");
                    }
                    tmpstr.Append("]");
                }
            }

            tmpstr.Append("\n");

            return true;
        }

        /// <summary>
        /// FINALLY -- a utility function that adds an event channel that was not originally present in the data file.
        /// </summary>
        /// <param name="eventID">Event channel identifier</param>
        /// <param name="name">Optional descriptive name of the event channel</param>
        public void AddEventHeader(int eventID, string name = "")
        {
            // IDs outside 0 to 4095 are ignored without a message.
            if ((eventID < 0) || (eventID >= this.CurrentReadHeader.getIndexFromEventChannelID.Length))
                return;

            // The post-increment returns the old count as the new slot index, then raises the
            // channel count by one.
            int index = CurrentReadHeader.NumEventChannels++;
            if (index >= this.EventHeaderArray.Length)
            {
                // The array grows one slot at a time, only when the new index does not fit.
                Array.Resize<EventHeader>(ref EventHeaderArray, index + 1);
            }
            if (name == null || name.Length == 0)
                EventHeaderArray[index] = new EventHeader("Event_" + eventID, eventID);
            else
                EventHeaderArray[index] = new EventHeader(name, eventID);

            // The ID-to-index map is filled in after the slot exists, so lookups never point at an
            // empty slot.
            CurrentReadHeader.getIndexFromEventChannelID[eventID] = (short)index;
            DataArray.AddEventChannel(eventID);
        }

        /// <summary>
        /// After a sort unit has been manually classified, this method updates the number of spikes in each Sort unit.
        /// </summary>
        /// <param name="groupID">Channel group for classification</param>
        /// <param name="sortUnit">Indicates the sort unit ID to which to assign these waveforms. 
        ///   Sort identifier, where zero is unsorted, and sorted units start at 1 (e.g. 1="a", 2="b", etc.).  Wait for it  Be sure to account for negative numbers!</param>
        /// <param name="updateType">Is server update to be based on extema, time, etc.?</param>
        /// <param name="updateTimeRange">Maximum and minimum times to be scanned</param>
        /// <param name="updateRegion">SORT_TYPE bin.  Which method to use on which metric (x-value vs. y-value)</param>
        /// <param name="wireNumber">Which wire do we apply the new classification to?</param>
        public void ReclassifyAndUpdateHeaderCounts(EphysDataArray.TrodeGroupID groupID, short sortUnit, EventAggregator.UpdateType updateType, TrackbarRange updateTimeRange, EventAggregator.WaveformIdentificationMethod updateRegion = EventAggregator.WaveformIdentificationMethod.None, int wireNumber = 0)
        {
            // The undo snapshot is taken before reclassifying, so Undo returns to the state before
            // this change.
            bool couldMakeUndo = undoRedoInfo.SaveUndo(groupID, this.DataArray);
            if (!couldMakeUndo)
            {
                DialogResult result = MessageBox.Show("There is not enough memory to save UNDO information. Proceed anyway?", "Warning", MessageBoxButtons.OKCancel);
                if (result == DialogResult.Cancel)
                    return; /// No memory
            }


            bool reclassified = DataArray.TrodeArray[groupID.TrodalGroupIndex].Reclassify(sortUnit, updateType, updateRegion, updateTimeRange, wireNumber);
            // A reclassification that changed nothing drops its snapshot, so Undo does not step
            // back through a no-op.
            if (!reclassified && couldMakeUndo)
                undoRedoInfo.DiscardLatestUndo();

            CurrentReadHeader.UpdateHeaderCountsFromDataArray(DataArray);
        }

        /// <summary>
        /// Opens a data file for writing.
        /// </summary>
        /// <param name="filename">File to be read</param>
        /// <param name="format">0=.plx, 1=.csv</param>
        /// <param name="immediatelyAllowDataWriting">Allocates space in file.  Must be set CallCloseAfterWriting(false) if you want
        ///  to append data</param>
        /// <param name="autoGenerateUniqueFilename">Generate a unique name for the file that doesn't overlap with an existing name</param>
        /// <returns>True if the file is successfully opened</returns>
        public bool OpenForWriting(string filename, bool immediatelyAllowDataWriting, bool autoGenerateUniqueFilename, FileFormats format)
        {
            // Any queued spikes from an earlier session are dropped before the new file opens.
            this.DiscardSpikeQueue();
            this.saveFormat = format;

            // The extension is looked up only as a check; an unknown format throws here.
            string extension = DataStructuresBase.extensionDictionary[format];
            return OpenForWriting(filename, immediatelyAllowDataWriting, autoGenerateUniqueFilename);
        }

        /// <summary>
        /// Save the currently loaded data to a new file, optionally restricted to selected channels, sort units and time range
        /// </summary>
        /// <param name="filename">Destination file; must differ from the file currently being read</param>
        /// <param name="saveParameters">Options that select which items are saved</param>
        /// <param name="convertInvalidatedToUnsorted">True to save invalidated spikes as unsorted</param>
        /// <param name="format">PLX or CSV (Auto means PLX)</param>
        /// <returns>True if the file was saved</returns>
        public bool Resave(string filename, SelectiveSaveParameters saveParameters, bool convertInvalidatedToUnsorted, FileFormats format)
        {
            if (CurrentReadHeader == null)
                return false;

            if (saveParameters == null)
                saveParameters = new SelectiveSaveParameters();

            // Auto is treated as PLX; only PLX and CSV can be written.
            if (format == FileFormats.Auto)
                format = FileFormats.PLX;

            if ((format != FileFormats.CSV) && (format != FileFormats.PLX))
            {
                MessageBox.Show("File format must be PLX or CSV");
                return false;
            }

            bool isCSV = (format == FileFormats.CSV);
            long expectedFileSize = readFileLength;

            // The same check at the end cannot pass once this one has returned.
            if (filename == CurrentReadFilename)
            {
                MessageBox.Show("Can't save over current file. Please select a new filename.");
                return false;
            }

            if (!OpenForWriting(filename, true, false, format))
                return false;

            // Counts are refreshed from the loaded data before they are written into the new
            // header.
            CurrentReadHeader.UpdateHeaderCountsFromDataArray(DataArray, true);

            long minTicks = EventAggregator.SelectedFileRegionTrackBarRange.SelectedMinIndex;
            long maxTicks = EventAggregator.SelectedFileRegionTrackBarRange.SelectedMaxIndex;
            // Kept so the shared header can be restored after the trimmed copy is written.
            double originalLastTimestamp = CurrentReadHeader.LastTimestampTicks;

            // With a time window, the written last timestamp is cut to the window end, or to its
            // length when timestamps are made relative. The stored header value is restored right
            // after writing.
            if (saveParameters.SaveSelectedTimeRangeOnly)
            {
                long lastTicks = maxTicks;
                if (saveParameters.UseRelativeTimestampsForSelectedTimeRange)
                    lastTicks -= minTicks;

                if (CurrentReadHeader.LastTimestampTicks > lastTicks)
                    CurrentReadHeader.LastTimestampTicks = lastTicks;
            }

            bool headerWritten = WriteHeader(CurrentReadHeader, saveParameters);
            // Restored before checking for failure, so a failed write still leaves the header
            // unchanged.
            CurrentReadHeader.LastTimestampTicks = originalLastTimestamp;
            // The header already holds the counts, so the writes below must not add to it.
            mostRecentlyWrittenHeader = null;
            if (!headerWritten)
                return false;

            /// Channel headers
            for (int i = 0; i < CurrentReadHeader.NumSpikeChannels; i++)
            {
                // In CSV, channels with no spikes get no header line. PLX writes every channel
                // header so the channel count in the file header stays correct.
                if (isCSV && (CurrentReadHeader.GetTotalSpikeCount(SpikeHeaderArray[i].ChannelID) == 0))
                    continue;

                // Skipped channels are taken off the expected size so progress updates stop once
                // the output reaches the smaller total.
                if (saveParameters.SkipUnselectedItems && !EventAggregator.channelManager.IsSpikeChanSelected(i))
                    expectedFileSize -= DataArray.SingleWireArray[i].NumTotalReadSpikes * GetSpikeDataBlockSize(SpikeHeaderArray[i].NumPointsWaves);

                WriteSpikeChannelHeader(SpikeHeaderArray[i]);
            }

            for (int i = 0; i < CurrentReadHeader.NumEventChannels; i++)
            {
                if (!isCSV || (CurrentReadHeader.GetEventCount(EventHeaderArray[i].EventID) != 0))
                    WriteEventHeader(EventHeaderArray[i]);
            }

            for (int i = 0; i < CurrentReadHeader.NumContinuousChannels; i++)
            {
                // Blocks are charged a header with no samples and then 2 bytes per sample; this is
                // only an estimate for the progress bar.
                if (isCSV && (DataArray.EventAndContinuousCounts.NumCountedContinuousBlocks[i] == 0))
                    continue;

                if (saveParameters.SkipUnselectedItems && !EventAggregator.channelManager.IsContinuousChanSelected(i))
                    expectedFileSize -= DataArray.EventAndContinuousCounts.NumCountedContinuousBlocks[i] * GetContinuousDataBlockSize(0)
                        + DataArray.EventAndContinuousCounts.NumCountedContinuousSamples[i] * 2;

                WriteContinuousChannelHeader(ContinuousHeaderArray[i]);
            }

            if (isCSV)
            {
                WriteLine("");
                WriteLine("===============================================");
                WriteLine("Data type, Timestamp, Channel ID, Unit/Name");
                WriteLine("===============================================");
            }

            long numItemsWritten = 0;
            ConvertTickToSecondsWhenSavingCSV = saveParameters.UseSecondsInsteadOfTicks;
            if (saveParameters.UseSecondsInsteadOfTicks)
                SampleRateForConversion = CurrentReadHeader.ADFrequency;
            else
                SampleRateForConversion = 0;

            /// Spikes, one trodal group at a time
            for (int trodeStart = 0; trodeStart < CurrentReadHeader.NumSpikeChannels; trodeStart += CurrentReadHeader.Trodalness)
            {
                if (saveParameters.SkipUnselectedItems && !EventAggregator.channelManager.IsSpikeChanSelected(trodeStart))
                    continue;

                for (int i = trodeStart; i < trodeStart + CurrentReadHeader.Trodalness; i++)
                {
                    EphysDataArray.SpikeChannel wire = DataArray.SingleWireArray[i];
                    // Waveforms not yet in memory are loaded channel by channel. Only an Error
                    // result stops the save.
                    if (!wire.HaveStoredSpikeWaveforms && (wire.NumTotalReadSpikes > 0)
                        && (ScanData(false, false, false, false, ScanMode.StoreSingleChannelSpikes, new EphysDataArray.WireID(i, CurrentReadHeader.Trodalness)) == ReasonForStop.Error))
                        return false;

                    EventAggregator.TriggerSetStatusText("Saving channel ID " + wire.ChannelID + ", " + SpikeHeaderArray[i].Name);
                    short channelID = (short)SpikeHeaderArray[i].ChannelID;

                    for (int j = 0; j < wire.NumTotalReadSpikes; j++)
                    {
                        short unit = wire.Spikes[j].SortUnitID;
                        if (unit < 0)
                        {
                            if (saveParameters.SkipInvalid)
                                continue;
                            if (convertInvalidatedToUnsorted)
                                unit = 0;
                        }

                        // SkipUnsorted tests the original unit, so invalidated spikes turned into
                        // unsorted are still skipped.
                        if (saveParameters.SkipUnsorted && (wire.Spikes[j].SortUnitID <= 0))
                            continue;

                        long timestamp = wire.Spikes[j].TimestampTicks;
                        if (saveParameters.SaveSelectedTimeRangeOnly)
                        {
                            if (timestamp < minTicks)
                                continue;
                            // Leaving at the first timestamp past the window assumes each
                            // channel's spikes are in ascending time order.
                            if (timestamp > maxTicks)
                                break;
                            if (saveParameters.UseRelativeTimestampsForSelectedTimeRange)
                                timestamp -= minTicks;
                        }

                        // When waveforms are not saved, zero samples are written, and the block
                        // records zero waveforms.
                        short numPoints = saveParameters.SaveWaveforms ? (short)wire.NumPointsWaves : (short)0;
                        if (!WriteSpikeData((short)i, channelID, wire.Trodalness, timestamp, wire.Spikes[j].RawWaveform, numPoints, unit))
                        {
                            CloseForWriting();
                            return false;
                        }

                        numItemsWritten++;
                        // Progress is posted every 100 items, only while the output is still
                        // smaller than the expected size. DoEvents keeps the UI responsive during
                        // a save on the UI thread.
                        if ((numItemsWritten % 100 == 0) && (WriteFileSize < expectedFileSize))
                        {
                            EventAggregator.UpdateProgressBar((double)j / (double)wire.NumTotalReadSpikes);
                            Application.DoEvents();
                        }
                    }
                }
            }

            /// Events
            for (int i = 0; i < CurrentReadHeader.NumEventChannels; i++)
            {
                short eventID = (short)EventHeaderArray[i].EventID;
                List<long> timestamps = DataArray.EventTimestampList[i].Timestamps;
                for (int j = 0; j < timestamps.Count; j++)
                {
                    long timestamp = timestamps[j];
                    if (saveParameters.SaveSelectedTimeRangeOnly)
                    {
                        if (timestamp < minTicks)
                            continue;
                        if (timestamp > maxTicks)
                            break;
                        if (saveParameters.UseRelativeTimestampsForSelectedTimeRange)
                            timestamp -= minTicks;
                    }

                    // Only CSV carries the event name on each line; PLX event blocks have no room
                    // for it.
                    if (isCSV)
                        WriteEvent(eventID, timestamp, EventHeaderArray[i].Name);
                    else
                        WriteEvent(eventID, timestamp, null);

                    numItemsWritten++;
                    if ((numItemsWritten % 200 == 0) && (WriteFileSize < expectedFileSize))
                    {
                        EventAggregator.UpdateProgressBar((double)j / (double)timestamps.Count);
                        Application.DoEvents();
                    }
                }
            }

            /// Continuous channels
            for (int i = 0; i < CurrentReadHeader.NumContinuousChannels; i++)
            {
                if (saveParameters.SkipUnselectedItems && !EventAggregator.channelManager.IsContinuousChanSelected(i))
                    continue;

                List<EphysDataArray.ContinuousBlockInfo> blockList = DataArray.ContinuousChanArray[i].blockArray;
                if (blockList.Count > 0)
                    EventAggregator.TriggerSetStatusText("Saving continuous channel ID " + blockList[0].ChannelID + ", " + ContinuousHeaderArray[i].Name);

                int numBlocksWritten = 0;
                foreach (EphysDataArray.ContinuousBlockInfo blockInfo in blockList)
                {
                    long timestamp = blockInfo.TimestampInDaqSamples;
                    if (saveParameters.SaveSelectedTimeRangeOnly)
                    {
                        if (timestamp < minTicks)
                            continue;
                        if (timestamp > maxTicks)
                            break;
                        if (saveParameters.UseRelativeTimestampsForSelectedTimeRange)
                            timestamp -= minTicks;
                    }

                    // Blocks whose samples are not in memory are read from the source file just
                    // before they are written.
                    if (blockInfo.RawQuantizedValues == null)
                        ReadContinuousChannelData(blockInfo);

                    // Large blocks are split into pieces of at most MAX_SLOW_BLOCK_SAMPLES
                    // samples. Unit 0 is used for continuous data.
                    WriteContinuousRawData(blockInfo.ChannelID, timestamp, blockInfo.RawQuantizedValues, blockInfo.NumSamples, 0, MAX_SLOW_BLOCK_SAMPLES);

                    numItemsWritten++;
                    numBlocksWritten++;
                    if ((numItemsWritten % 100 == 0) && (WriteFileSize < expectedFileSize))
                    {
                        EventAggregator.UpdateProgressBar((double)numBlocksWritten / (double)blockList.Count);
                        Application.DoEvents();
                    }
                }
            }

            CloseForWriting();
            // This is set directly, not through BeginInvoke, so it expects the UI thread.
            EventAggregator.progressBar.Value = 0;
            EventAggregator.TriggerSetStatusText("Successfully saved file " + filename);
            MessageBox.Show("Successfully saved file: " + filename);

            if (filename == CurrentReadFilename)
                OpenForReading(filename);

            // The loaded data now matches a saved file, so there are no unsaved changes.
            EventAggregator.FileChanged = false;
            return true;
        }

        /// <summary>
        /// Queue up a block of data in case we need to go back and write a new new block with a timestamp before what's currently there.  Call Discard...() in the event
        /// the queue is not needed anymore, and Flush...() to FlushSpikeQueue it to disk.
        /// </summary>
        /// <param name="channelID">Identifier of the channel (1-based)</param>
        /// <param name="trodalness">Number of wires for each electrode.  1, 2, or 4</param>
        /// <param name="timeStampTicks">Timestamp of the threshold crossing or spike sorting hit (ticks)</param>
        /// <param name="waveformVoltages">Array of absolute voltage values for the spike waveform</param>
        /// <param name="numVoltageSamples">Number of samples in the waveform</param>
        /// <param name="unit">Sort unit classification.  0=unsorted, 1="a", 2="b", ...</param>
        /// <param name="scaleFactor">Actual multiplier to convert the absolute voltage to a quantized voltage for the data card</param>
        public void QueueSpikeVoltages(short channelID, short trodalness, long timeStampTicks, double[] waveformVoltages, short numVoltageSamples, short unit, double scaleFactor)
        {
            LinkedListNode<DataBlockHeader> block = blocks.First;
            DataBlockHeader newHeader = new DataBlockHeader();
            newHeader.SetSpikeDatablockItems(channelID, trodalness, timeStampTicks, numVoltageSamples, unit);

            /// Copy the data
            newHeader.waveformData = new short[numVoltageSamples];
            for (int i = 0; i < numVoltageSamples; i++)
            {
                /// Save the quantized voltage
                double quantizedValue = waveformVoltages[i] * scaleFactor;
                // The cast to short would wrap without the clamp. Example: 40000 becomes 32767
                // instead of a negative value.
                if (quantizedValue < Int16.MinValue)
                    quantizedValue = Int16.MinValue;
                else if (quantizedValue > Int16.MaxValue)
                    quantizedValue = Int16.MaxValue;

                newHeader.waveformData[i] = (short)quantizedValue;
            }

            // An empty queue, or one whose first block is later, takes the block first.
            if (block == null || block.Value.GetEntireTimestamp() > timeStampTicks)
            {
                blocks.AddFirst(newHeader);
                return;
            }

            /// Find a block down the list with a timestamp greater than what we want to save
            while (block.Next != null)
            {
                if (block.Next.Value.GetEntireTimestamp() > timeStampTicks)
                    break;
                
                block = block.Next;
            }

            /// Save the block with the timestamp right before 
            blocks.AddAfter(block, newHeader);
        }

        /// <summary>
        /// Discard the queued spike voltages
        /// </summary>
        public void DiscardSpikeQueue()
        {
            blocks.Clear();
        }


        /// <summary>
        /// Flush queued spikes to disk in temporal order
        /// </summary>
        /// <returns>True if (main) file is open for writing</returns>
        public bool FlushSpikeQueue()
        {
            // Flushing holds the lock so writers on other threads cannot interleave blocks. The
            // queue is cleared after the lock is released.
            lock (this)
            {
                if (!this.allowDataWriting)
                    return false;

                if (bw == null)
                    return false;

                LinkedListNode<DataBlockHeader> block = blocks.First;
                while (block != null)
                {
                    DataBlockHeader blockHeader = block.Value;
                    WriteDataBlockHeader(blockHeader);

                    if (saveFormat == FileFormats.PLX)
                    { 
                        // Samples are written as 16-bit values, so the file grows by 2 bytes per
                        // sample.
                        for (int i = 0; i < blockHeader.NumberOfWordsInWaveform; i++)
                            bw.Write(blockHeader.waveformData[i]);

                        IncrementHeaderCounts(block.Value);
                        WriteFileSize += blockHeader.NumberOfWordsInWaveform * 2;
                    }
                    else if (saveFormat == FileFormats.CSV)
                    {
                        // CSV samples follow the block header text on its line, as ExportSpikeDataCSV writes them.
                        for (int i = 0; i < blockHeader.NumberOfWordsInWaveform; i++)
                            WriteBinaryString("," + blockHeader.waveformData[i]);
                        WriteBinaryString("\r\n");
                        IncrementHeaderCounts(block.Value);
                    }

                    block = block.Next;
                }
            }
            blocks.Clear();

            return true;
        }

        /// <summary>
        /// Base class method for closing the currently open datafile.  Clear out local variables.
        /// </summary>
        public override void CloseFile()
        {
            // The queue and header are cleared under the lock, so a writer holding the lock never
            // sees a half-closed file.
            lock (this)
            {
                this.DiscardSpikeQueue();
                this.CurrentReadHeader = null;
                base.CloseFile();
            }
            if (DataArray != null)
                DataArray = null;
            // The undo history belongs to the closed data, so it is dropped too.
            undoRedoInfo.Clear();
        }

        /// <summary>
        /// Print all of the header information in human-readable format to a RichTextBox object
        /// </summary>
        /// <param name="clearOldInfo">Clear the text in rtb before adding new info?</param>
        /// <param name="rtb">The RichTextBox to display information to</param>
        public void PrintAllHeaders(bool clearOldInfo, RichTextBox rtb)
        {
            if (clearOldInfo)
                rtb.Clear();

            rtb.AppendText("Version        : " + CurrentReadHeader.Version + "\n");
            rtb.AppendText("Comment        : " + CurrentReadHeader.Comment + "\n");
            rtb.AppendText("AD frequency   : " + CurrentReadHeader.ADFrequency + "\n");
            rtb.AppendText("DSP chans      : " + CurrentReadHeader.NumSpikeChannels + "\n");
            rtb.AppendText("Event chans    : " + CurrentReadHeader.NumEventChannels + "\n");
            rtb.AppendText("Slow chans     : " + CurrentReadHeader.NumContinuousChannels + "\n");
            rtb.AppendText("Year           : " + CurrentReadHeader.Year + "\n");
            rtb.AppendText("Month          : " + CurrentReadHeader.Month + "\n");
            rtb.AppendText("Day            : " + CurrentReadHeader.Day + "\n");
            rtb.AppendText("Hour           : " + CurrentReadHeader.Hour + "\n");
            rtb.AppendText("Minute         : " + CurrentReadHeader.Minute + "\n");
            rtb.AppendText("Second         : " + CurrentReadHeader.Second + "\n");
            rtb.AppendText("Milliseconds:  : " + CurrentReadHeader.StartTimeMilliseconds + "\n");
            rtb.AppendText("Waveform freq  : " + CurrentReadHeader.WaveformFreq + "\n");
            rtb.AppendText("LastTimeStamp  : " + CurrentReadHeader.LastTimestampTicks + "\n");
            rtb.AppendText("Trodalness     : " + CurrentReadHeader.Trodalness + "\n");
            rtb.AppendText("DataTrodalness : " + CurrentReadHeader.DataTrodalness + "\n");
            rtb.AppendText("Bits/SpikeSamp : " + CurrentReadHeader.BitsPerSpikeSample + "\n");
            rtb.AppendText("Bits/SlowSamp  : " + CurrentReadHeader.BitsPerSlowSample + "\n");
            rtb.AppendText("SpikeMaxMV     : " + CurrentReadHeader.SpikeMaxMagnitudeMV_singleSided + "\n");
            rtb.AppendText("SlowMaxMV      : " + CurrentReadHeader.SlowMaxMagnitudeMV_singleSided + "\n");
            rtb.AppendText("SpikePreampGain: " + CurrentReadHeader.PreAmpGain + "\n");
            rtb.AppendText("WidebandScaleFactorBits:" + CurrentReadHeader.WidebandScaleFactorBits + "\n");

            if (CurrentReadHeader.NumSpikeChannels > 0)
            {
                rtb.AppendText("Points/Wave    : " + SpikeHeaderArray[0].NumPointsWaves + "\n");
                rtb.AppendText("Prethresh pts  : " + SpikeHeaderArray[0].NumPointsPreThreshold + "\n");

                rtb.AppendText("\nSpikes:\nIndex\tChan\tName\tGain\tRef\t# spikes\tThreshold (µV)\n");
                {
                    for (int i = 0; i < CurrentReadHeader.NumSpikeChannels; i++)
                    {
                        SpikeChanHeader header = SpikeHeaderArray[i];
                        int chan = header.ChannelID;
                        rtb.AppendText(i + "\t" + chan + "\t" + header.Name + "\t");
                        rtb.AppendText(header.ChannelSpecificGain
                            + "\t" + header.RefID + "\t(" + "All: " + CurrentReadHeader.GetTotalSpikeCount(chan) + ", "
                            );
                        // The per-unit breakdown is printed only for IDs inside the count table,
                        // and stops at the table's unit width.
                        if ((chan >= 0) && (chan < CurrentReadHeader.TSCounts.GetLength(0)))
                        {
                            for (int j = 0; j <= header.NUnitTypes; j++)
                            {
                                if (j >= CurrentReadHeader.TSCounts.GetLength(1))
                                    break;
                                if (CurrentReadHeader.TSCounts[chan, j] > 0)
                                {
                                    rtb.AppendText(CurrentReadHeader.GetSpikeCountString(chan, j));
                                    if (j < header.NUnitTypes)
                                        rtb.AppendText(", ");
                                }
                            }
                        }
                        rtb.AppendText(")\t");
                        // The threshold in quanta is turned into microvolts: quanta * volts per
                        // quantum / channel gain * 1e6.
                        rtb.AppendText((header.Threshold * CurrentReadHeader.GetVoltsPerQuantum() / header.ChannelSpecificGain * (1000000)).ToString("0.0"));
                        rtb.AppendText("\n");
                    }
                }
            }

            if (CurrentReadHeader.NumEventChannels > 0)
            {
                rtb.AppendText("\nEvents:\nIndex\tChan\tName\t# Events\n");
                {
                    for (int ch = 0; ch < CurrentReadHeader.NumEventChannels; ch++)
                    {
                        rtb.AppendText(ch + "\t" + EventHeaderArray[ch].EventID + "\t" + EventHeaderArray[ch].Name + "\t" + "(" + CurrentReadHeader.GetEventCount(EventHeaderArray[ch].EventID) + ")\n");
                    }
                }
            }
            if (CurrentReadHeader.NumContinuousChannels > 0)
            {
                rtb.AppendText("\nSlow channels:\nIndex\tChan\tName\tChannel Gain\tCommon gain\tFrequency\tExact freq\tNum samples\n");
                {
                    for (int ch = 0; ch < CurrentReadHeader.NumContinuousChannels; ch++)
                    {

                        ContinuousChannelHeader header = ContinuousHeaderArray[ch];

                        rtb.AppendText(ch + "\t" + header.ChannelID + "\t" + header.Name + "\t");
                        rtb.AppendText(header.ChannelSpecificGain
                            + "\t" + header.PreAmpGain
                            + "\t" + header.AdSampleRateApproximate
                            + "\t" + header.ExactAdFrequency
                            + "\t" + (((header.ChannelID >= 0) && (header.ChannelID < this.CurrentReadHeader.ContinuousCounts.Length))
                                        ? CurrentReadHeader.ContinuousCounts[header.ChannelID]
                                        : 0)
                            + "\n");
                    }
                }
            }

            rtb.AppendText("\n");
        }

        /// <summary>
        /// Populate a tree view control with names and control of all channels, units, and colors for display
        /// </summary>
        /// <param name="treeViewPlx">The destination tree view container to be popualted</param>
        /// <param name="showSlowChannels">True if you want the continuous recorded LFP channels added to the channel lists</param>
        /// <param name="colorTable">Array of System.Drawing.Color items used to color-code the waveforms in Plexon output, e.g. to determine organizational color of a channel in the Preview window.  Use null for no colors, and red will be used for all units</param>
        /// <param name="restoreSelectedItems">True = preserve checked items in treeviewplx from before the tree was re-populated with the latest channel information</param>
        public void PopulateTree(TreeView treeViewPlx, bool showSlowChannels, Color[] colorTable, bool restoreSelectedItems)
        {
            List<TreeNode> spikeChannels = new List<TreeNode>();
            List<TreeNode> eventChannels = new List<TreeNode>();
            List<TreeNode> slowChannels = new List<TreeNode>();

            /// Gather strings for all spike channels & units
            for (int i = 0; i < CurrentReadHeader.NumSpikeChannels; ++i)
            {
                // Units are sized from the group's highest sort unit plus one, so slot 0
                // (unsorted) is always there.
                TreeNode[] units = new TreeNode[DataArray.TrodeArray[i / DataArray.Trodalness].GetHighestSortUnit() + 1];
                string desc;
                switch (DataArray.Trodalness)
                {
                    case 2: desc = "Stereotrode "; break;
                    case 4: desc = "Tetrode "; break;
                    default: desc = "Channel "; break;
                }
                desc += SpikeHeaderArray[i].ChannelID.ToString()
                    + " (" + DataArray.SingleWireArray[i].NumTotalReadSpikes + " spikes)";

                string shortDescription = "Unit " + SpikeHeaderArray[i].ChannelID.ToString();

                for (int j = 0; j < units.Length; ++j)
                {
                    units[j] = new TreeNode(DataArray.SingleWireArray[i].GetSpikeCountString(j, true));
                    // Each unit node carries its electrode voltage range: two-sided volts /
                    // channel gain / preamp gain.
                    units[j].Tag = new ChanInfo(DataType.SpikeWaveform, i, (short)j,
                        desc + ", " + units[j].Text, shortDescription + DataArray.SingleWireArray[i].GetSpikeIDChar(j), (CurrentReadHeader.SpikeMaxMagnitudeMV_singleSided * 2.0 / 1000.0 / SpikeHeaderArray[i].ChannelSpecificGain / CurrentReadHeader.PreAmpGain));
                    // The color cycles through the table by wire index, so more wires than colors
                    // reuse entries.
                    if (colorTable != null)
                        units[j].ForeColor = colorTable[i % colorTable.Length];
                    else
                        units[j].ForeColor = Color.Red;
                }

                // Channels with no read spikes are built but never added to the tree.
                if (DataArray.SingleWireArray[i].NumTotalReadSpikes > 0)
                {
                    TreeNode spikeChannelNode;

                    spikeChannelNode = new TreeNode(desc, units);
                    spikeChannelNode.Expand();
                    spikeChannelNode.ForeColor = units[0].ForeColor;
                    spikeChannelNode.Tag = new ChanInfo(DataType.SpikeWaveform, i, (short)0, spikeChannelNode.Text, shortDescription, 0);
                    spikeChannels.Add(spikeChannelNode);
                }

                // After the group's first wire, the loop jumps past the other wires of a
                // stereotrode or tetrode. Only one node per group is shown.
                switch (DataArray.Trodalness)
                {
                    case 2:
                        desc = "Stereotrode ";
                        i += 1;	/// Skip 1 channel
                        break;
                    case 4:
                        desc = "Tetrode ";
                        i += 3;	/// Skip 3 channels
                        break;
                }
            }

            /// Gather strings for all event channels
            for (int i = 0; i < CurrentReadHeader.NumEventChannels; ++i)
            {
                // Event channels with no counted events are left out of the tree.
                if (DataArray.EventAndContinuousCounts.NumCountedEvents[i] > 0)
                {
                    TreeNode eventNode = new TreeNode(EventHeaderArray[i].Name
                        + " (" + DataArray.EventAndContinuousCounts.NumCountedEvents[i] + " events)");
                    eventNode.Tag = new ChanInfo(DataType.Event, i, 0, eventNode.Text, EventHeaderArray[i].Name, 0);
                    eventChannels.Add(eventNode);
                }
            }

            /// Gather strings for all continuous channels
            if (showSlowChannels)
            {
                for (int i = 0; i < CurrentReadHeader.NumContinuousChannels; ++i)
                {
                    if (DataArray.EventAndContinuousCounts.NumCountedContinuousBlocks[i] > 0)
                    {
                        /// If an EEG/LFP channel didn't get a custom gain value in the header, then it reverts
                        /// to the system-wide custom gain value (overall pre-amp gain)
                        double customGain = ContinuousHeaderArray[i].PreAmpGain;
                        // A continuous gain of exactly 1 falls back to the file-wide preamp gain.
                        if (customGain == 1)
                            customGain = CurrentReadHeader.PreAmpGain;

                        TreeNode eventNode = new TreeNode(ContinuousHeaderArray[i].Name
                            + " (" + DataArray.EventAndContinuousCounts.NumCountedContinuousSamples[i] + " samples)");
                        eventNode.Tag = new ChanInfo(DataType.ContinuousWaveform, i, 0, eventNode.Text,
                            ContinuousHeaderArray[i].Name,
                            (CurrentReadHeader.SlowMaxMagnitudeMV_singleSided * 2.0 / 1000.0 / ContinuousHeaderArray[i].ChannelSpecificGain / customGain));
                        slowChannels.Add(eventNode);
                    }
                }
            }

            // Nodes are built in a scratch tree first, so the old tree can still supply its checks
            // before it is cleared.
            TreeView tmpTree = new TreeView();
            TreeNode spikeChannelsNode = new TreeNode("Spike channels", spikeChannels.ToArray());
            tmpTree.Nodes.Add(spikeChannelsNode);

            TreeNode eventChannelsNode = new TreeNode("Event channels", eventChannels.ToArray());
            tmpTree.Nodes.Add(eventChannelsNode);

            if (showSlowChannels && (slowChannels.Count > 0))
            {
                TreeNode slowCahnnelsNode = new TreeNode("Continuous channels", slowChannels.ToArray());
                tmpTree.Nodes.Add(slowCahnnelsNode);
            }

            // Check states are copied by position, not by name. Nodes that moved position may take
            // the wrong state.
            if (restoreSelectedItems)
                this.CopyTreeChecks(tmpTree.Nodes, treeViewPlx.Nodes);

            treeViewPlx.Nodes.Clear();
            treeViewPlx.CheckBoxes = true;

            // The nodes are copied to a list first, because each one is removed from the scratch
            // tree while moving it.
            List<TreeNode> temp = new List<TreeNode>();
            foreach (TreeNode tn in tmpTree.Nodes)
            {
                temp.Add(tn);
            }
            foreach (TreeNode tn in temp)
            {
                tmpTree.Nodes.Remove(tn);
                treeViewPlx.Nodes.Add(tn);
                // Checkboxes are hidden on the top-level nodes and, under "Spike channels", on
                // each channel node. Only the units and the event and continuous entries keep
                // them.
                GalmevanLibrary.Tools.HideCheckBox(treeViewPlx, tn);
                if (tn.Text.StartsWith("Spike"))
                {
                    foreach (TreeNode stn in tn.Nodes)
                        GalmevanLibrary.Tools.HideCheckBox(treeViewPlx, stn);
                }
            }
        }

        /// <summary>
        /// Copy the check boxes from one list to another.  Useful if you're regenerating a tree of channel descriptions, etc.
        ///  This copy only the first levels, and allows for the tree sizes to be different (while still erring on
        ///  the side of leaving things alone, e.g. if the source doesn't exist.)
        /// </summary>
        /// <param name="dest">The destination nodes that are to receive the new checked property</param>
        /// <param name="src">The source nodes to copy the Checked property from</param>
        public void CopyTreeChecks(TreeNodeCollection dest, TreeNodeCollection src)
        {
            if (dest == null) return;

            for (int i = 0; i < dest.Count; i++)
            {
                if ((src != null) && (i < src.Count))
                {
                    // Positions that exist in both trees take their check state from the old one,
                    // level by level.
                    dest[i].Checked = src[i].Checked;
                    CopyTreeChecks(dest[i].Nodes, src[i].Nodes);
                }
                else
                {
                    // Nodes with no counterpart in the old tree start checked.
                    dest[i].Checked = true;
                    CopyTreeChecks(dest[i].Nodes, null);
                }
            }
        }

        public void UpdateHeaderCountsFromDataArray()
        {
            CurrentReadHeader.UpdateHeaderCountsFromDataArray(DataArray);

            if (SpikeHeaderArray == null) SpikeHeaderArray = new SpikeChanHeader[0];
            // Spike headers are added for wires that have none. IDs here are 0-based indexes and
            // the gain is 1.
            if (DataArray.SingleWireArray.Length > SpikeHeaderArray.Length)
            {
                int oldLength = SpikeHeaderArray.Length;
                Array.Resize(ref this.SpikeHeaderArray, DataArray.SingleWireArray.Length);
                for (int i = oldLength; i < DataArray.SingleWireArray.Length; i++)
                {
                    SpikeHeaderArray[i] = new SpikeChanHeader("Spike" + (i + 1), i, 1, DataArray.SingleWireArray[i].thresholdQuanta, 0);
                }
            }
        }

        /// <summary>
        /// Undo the last sort unit re-assignment
        /// </summary>
        public void Undo()
        {
            // Counts are refreshed only when the undo actually applied.
            if (undoRedoInfo.Undo(ref this.DataArray))
                UpdateHeaderCountsFromDataArray();
        }

        /// <summary>
        /// Redo the last undone re-assignment
        /// </summary>
        public void Redo()
        {
            // Counts are refreshed only when the redo actually applied.
            if (undoRedoInfo.Redo(ref this.DataArray))
                UpdateHeaderCountsFromDataArray();
        }

        /// <summary>
        /// Read the timestamps for all waveform signatures stored in a data file
        /// Creates an eventual thread to do a scan of the data file
        /// </summary>
        /// <param name="showWaveforms">Parser also reads in waveform data into memory</param>
        /// <param name="showUnsortedUnits">Usually, SKIP over any data labeled as unsorted</param>
        /// <param name="showInvalidatedUnits">. Usually, SKIP over any data labeled as invalid.</param>
        /// <returns>True: Th thread for file reading was successfully creaed</returns>
        public bool ReadDisplayDataThreaded(bool showWaveforms, bool showUnsortedUnits, bool showInvalidatedUnits)
        {
            // A scan already running is left alone, and false is returned.
            if ((th != null) && (th.IsAlive))
                return false;

            // The thread runs a timestamp-only scan, which prints text as it goes.
            th = new Thread(()=> ScanData(true, showWaveforms, showUnsortedUnits, showInvalidatedUnits, ScanMode.ScanTimestampsOnly));

            // A background thread does not keep the process alive once the main window closes.
            th.IsBackground = true; /// On close of the mainForm, we don't want the thread to hold up the process from exiting
            th.Start();

            return true;
        }

        /// <summary>
        /// Stop the parsing thread if it's already running
        /// </summary>
        public void StopThread()
        {
            try
            {
                if ((th != null) && (th.IsAlive))
                    th.Abort();
            }
            catch { };
            th = null;
        }

        /// <summary>
        /// Write a line to a Plexon data file in CSV format
        /// </summary>
        /// <param name="s">String to be written, w/o a newline</param>
        public void WriteLine(string s)
        {
            // Lines end with CRLF in every CSV output.
            this.WriteBinaryString(s + "\r\n");
        }

        public void WriteBinaryString(string s)
        {
            if (bw != null)
            {
                /// Changed from Unicode to UTF8 because Plexon's reader can't deal with unicode characters
                bw.Write(System.Text.Encoding.UTF8.GetBytes(s));
                // This adds the character count, which equals the byte count only for ASCII text.
                WriteFileSize += s.Length;
            }
        }

        /// <summary>
        /// Update the counts and last timestamp of the most recently written header after a data block has been written
        /// </summary>
        /// <param name="block">The data block that was written</param>
        /// <param name="timeStampTicks">Timestamp to compare against the last timestamp; negative to use the block's own timestamp</param>
        protected virtual void IncrementHeaderCounts(DataBlockHeader block, long timeStampTicks = -1)
        {
            if (mostRecentlyWrittenHeader == null)
                return;

            if (block.Type == DataType.ContinuousWaveform)
            {
                if ((block.ChannelID >= 0) && (block.ChannelID < mostRecentlyWrittenHeader.ContinuousCounts.Length))
                    mostRecentlyWrittenHeader.ContinuousCounts[block.ChannelID] += block.NumberOfWaveforms * block.NumberOfWordsInWaveform;
            }
            else if (block.Type == DataType.Event)
            {
                // Event counts are updated in the event writers, so here an event block changes
                // neither the counts nor the last timestamp.
                return;
            }
            else if ((block.ChannelID >= 0) && (block.ChannelID < mostRecentlyWrittenHeader.TSCounts.GetLength(0))
                && (block.Unit >= 0) && (block.Unit < mostRecentlyWrittenHeader.TSCounts.GetLength(1)))
            {
                mostRecentlyWrittenHeader.TSCounts[block.ChannelID, block.Unit]++;
                mostRecentlyWrittenHeader.WFCounts[block.ChannelID, block.Unit] += block.NumberOfWaveforms;
            }

            // A negative argument means "use the block's own timestamp".
            if (timeStampTicks < 0)
                timeStampTicks = block.GetEntireTimestamp();

            if (timeStampTicks > mostRecentlyWrittenHeader.LastTimestampTicks)
                mostRecentlyWrittenHeader.LastTimestampTicks = timeStampTicks;
        }

        public void ReWriteHeaderForCurrentlyOpenFile(bool closeAfterWriting, SelectiveSaveParameters saveMode = null)
        {
            // CSV headers are plain text of varying length, so they cannot be rewritten in place.
            if (this.saveFormat == FileFormats.CSV)
                throw new Exception("Can't rewriter header for CSV files");

            if (mostRecentlyWrittenHeader == null)
                return;
            if (bw == null)
                return;

            lock (this)
            {
                // The PLX header has a fixed size, so writing it again from offset 0 overwrites it
                // exactly with the updated counts. Writing then goes on where it was.
                long position = bw.BaseStream.Position, fileSize = WriteFileSize;
                bw.Seek(0, SeekOrigin.Begin);
                WriteHeader(mostRecentlyWrittenHeader, saveMode);
                bw.BaseStream.Position = position;
                WriteFileSize = fileSize;
                if (closeAfterWriting)
                    CloseForWriting();
            }
        }

        /// <summary>
        /// Writes the file header in the current save format.
        /// Sets the total number of wire counts for variable sized items in the header.
        /// </summary>
        /// <returns>True if successful</returns>
        public bool WriteHeader(FileHeader fh, SelectiveSaveParameters saveParameters = null)
        {
            if (saveFormat == FileFormats.CSV)
                return ExportHeaderCSV(fh, saveParameters);
            else if (saveFormat == FileFormats.PLX)
                return ExportHeaderPlx(fh, saveParameters);
            else
            {
                MessageBox.Show("Cannot save to format " + this.saveFormat.ToString());
                return false;
            }
        }

        public void WriteSpikeChannelHeader(SpikeChanHeader ch)
        {
            if (saveFormat == FileFormats.CSV)
                ExportSpikeChannelHeaderCSV(ch);
            else if (saveFormat == FileFormats.PLX)
                ExportSpikeChannelHeaderPLX(ch);
        }

        public void WriteEventHeader(EventHeader eh)
        {
            if (saveFormat == FileFormats.CSV)
                ExportEventHeaderCSV(eh);
            else if (saveFormat == FileFormats.PLX)
                ExportEventHeaderPLX(eh);
        }

        public void WriteContinuousChannelHeader(ContinuousChannelHeader sch)
        {
            if (saveFormat == FileFormats.CSV)
                ExportContinuousChannelHeaderCSV(sch);
            else if (saveFormat == FileFormats.PLX)
                ExportContinuousChannelHeaderPLX(sch);
        }

        /// <summary>
        /// Exports a Plexon-format event to a file opened with openForWriting().
        /// </summary>
        /// <param name="evNumber">Event identifier.  Integer 0-300; others are reserved to Plexon Inc.</param>
        /// <param name="timeStampTicks">Time stamp.  Resolution is 40 kHz clock ticks (not milliseconds!)</param>
        /// <param name="name">Optional descriptor</param>
        /// <returns>True if successful</returns>
        public bool WriteEvent(short evNumber, long timeStampTicks, string name = null)
        {
            if (saveFormat == FileFormats.CSV)
                return ExportNamedEventCSV(evNumber, timeStampTicks, name);
            else if (saveFormat == FileFormats.PLX)
                return ExportEventPLX(evNumber, timeStampTicks);
            else
            {
                MostRecentErrorString = "Cannot write to format " + this.saveFormat.ToString();
                return false;
            }
        }

        /// <summary>
        /// Write a data block header in the current save format
        /// </summary>
        /// <param name="dbh"></param>
        /// <returns></returns>
        public bool WriteDataBlockHeader(DataBlockHeader dbh)
        {
            if (!this.allowDataWriting)
            {
                // Writing disabled gives an empty error message; a closed file says so.
                MostRecentErrorString = "";
                return false;
            }
            if (bw == null)
            {
                MostRecentErrorString = "File is closed";
                return false;
            }

            if (this.saveFormat == FileFormats.CSV)
                return ExportDataBlockHeaderCSV(dbh);
            else if (this.saveFormat == FileFormats.PLX)
                return ExportDataBlockHeaderPLX(dbh);
            else
                return false;
        }

        /// <summary>
        /// Return the size in bytes that a given datablock with its header would consume.  Useful for 
        /// estimating sizes of CSV outputs.
        /// </summary>
        /// <param name="dt">1=Spike, 3=Event, 5=ContinuousWaveform</param>
        /// <returns>Size in bytes</returns>
        public int GetDataBlockHeaderSize(DataType dt)
        {
            if (saveFormat == FileFormats.CSV)
                return GetDatablockHeaderSizeCSV(dt);
            else if (saveFormat == FileFormats.PLX)
                return 16;
            else
                return 0;
        }

        /// <summary>
        /// Write spike data from EphysDataArray.Spike to the current file opened for writing.
        /// </summary>
        /// <param name="zeroBasedChannelIndex"></param>
        /// <param name="channelID"></param>
        /// <param name="trodalness"></param>
        /// <param name="s"></param>
        /// <param name="numVoltageValues"></param>
        /// <returns></returns>
        public bool WriteSpikeData(short zeroBasedChannelIndex, short channelID, short trodalness, EphysDataArray.Spike s, short numVoltageValues)
        {
            lock (this)
            {
                // The sort unit is taken from the spike itself; the lock lets the call nest inside
                // the writer's own lock.
                WriteSpikeData(zeroBasedChannelIndex, channelID, trodalness, s.TimestampTicks, s.RawWaveform, numVoltageValues, s.SortUnitID);
            }
            return true;
        }

        /// <summary>
        /// Exports PLX spike data
        /// </summary>
        /// <param name="zeroBasedChannelIndex">Channel array index, 0-based</param>
        /// <param name="channelID">Channel ID</param>
        /// <param name="trodalness">Num wires for this spike channel: 1, 2, or 4</param>
        /// <param name="timeStampTicks">Ticks at which this spike was recorded, in PLX clock time</param>
        /// <param name="rawWaveform">Array of values to be written</param>
        /// <param name="numVoltageSamples">Number of values per channel</param>
        /// <param name="unit">Unit #, 0=unsorted</param>
        /// <returns>True if successful</returns>
        public bool WriteSpikeData(short zeroBasedChannelIndex, short channelID, short trodalness, long timeStampTicks, short[] rawWaveform, short numVoltageSamples, short unit)
        {
            if (saveFormat == FileFormats.CSV)
                return ExportSpikeDataCSV(zeroBasedChannelIndex, channelID, trodalness, timeStampTicks, rawWaveform, numVoltageSamples, unit);
            else if (saveFormat == FileFormats.PLX)
                return ExportSpikeDataPLX(zeroBasedChannelIndex, channelID, trodalness, timeStampTicks, rawWaveform, numVoltageSamples, unit);
            else
                return false;
        }

        /// <summary>
        /// Estimate the size in bytes of a spike data block for a given number of associated spike waveform data points.
        /// </summary>
        /// <param name="numWaveformSamples">Number of data points (voltage samples) in the waveform for one channel</param>
        /// <returns>Size of block in bytes</returns>
        public int GetSpikeDataBlockSize(int numWaveformSamples)
        {
            if (this.saveFormat == FileFormats.CSV)
                return GetDatablockHeaderSizeCSV(DataType.SpikeWaveform) + numWaveformSamples * 3;
            else if (this.saveFormat == FileFormats.PLX)
                return GetDataBlockHeaderSize(DataType.SpikeWaveform) + 2 * numWaveformSamples;
            return 0;
        }

        /// <summary>
        /// Write out continuous channel data in PL2/PLZ/PLX format.
        /// </summary>
        /// <param name="channelID">1-based channel ID</param>
        /// <param name="timeStampTicks">Timestamp in clock ticks.  For continuous data files: 
        ///  block_timestamp = (sample_number - 1) * clock_rate / wave_sample_rate  Remember that PLZ/PLX has a 40kHz ticker for all recording.</param>
        /// <param name="rawValues">Array of 16-bit quantized values</param>
        /// <param name="totalwords">Number of values to be written</param>
        /// <param name="unit">Sort unit.  0 is usually reserved for unsorted units, and should therefore only be used for continuous data</param>
        /// <param name="maxWordsPerBlock">Maximum number of data samples per data block for continuous data.</param>
        /// <returns>True if successful</returns>
        public bool WriteContinuousRawData(short channelID, long timeStampTicks, short[] rawValues, int totalwords, short unit, short maxWordsPerBlock)
        {
            lock (this)
            {
                if (!this.allowDataWriting)
                    return false;

                if (bw == null)
                    return false;

                // Continuous data with a negative timestamp is refused entirely.
                if (timeStampTicks < 0)
                    return false;

                int wordsRemaining = totalwords;

                int n = 0;
                while (wordsRemaining > 0)
                {
                    // Data is split into blocks of at most maxWordsPerBlock. Example: 1200 words
                    // with a maximum of 512 gives blocks of 512, 512 and 176.
                    int chunkSize = Math.Min(wordsRemaining, maxWordsPerBlock);
                    tmpWriteBlockHeader.Type = DataStructuresBase.DataType.ContinuousWaveform;
                    tmpWriteBlockHeader.ChannelID = channelID;
                    tmpWriteBlockHeader.NumberOfWaveforms = 1;
                    tmpWriteBlockHeader.NumberOfWordsInWaveform = chunkSize;
                    tmpWriteBlockHeader.SetTimestamp(timeStampTicks);
                    tmpWriteBlockHeader.Unit = unit;

                    WriteDataBlockHeader(tmpWriteBlockHeader);

                    if (this.saveFormat == FileFormats.CSV)
                    {
                        for (int i = 0; i < chunkSize; i++)
                        {
                            this.WriteBinaryString(",");
                            string strValue = rawValues[n + i].ToString();
                            this.WriteBinaryString(strValue);
                            this.WriteFileSize += 1 + strValue.Length;
                        }
                        this.WriteBinaryString("\r\n");
                        this.WriteFileSize += 2;
                    }
                    else
                    {
                        for (int i = 0; i < chunkSize; i++)
                            bw.Write(rawValues[n + i]);
                        WriteFileSize += chunkSize * 2;
                    }
                    IncrementHeaderCounts(tmpWriteBlockHeader, timeStampTicks);

                    n += chunkSize;
                    // The next block's timestamp moves one tick per sample. This assumes the tick
                    // rate equals the sample rate.
                    timeStampTicks += chunkSize;
                    wordsRemaining -= chunkSize;
                }

                // The last timestamp recorded is the tick just after the final sample.
                if ((this.mostRecentlyWrittenHeader != null) && (timeStampTicks > this.mostRecentlyWrittenHeader.LastTimestampTicks))
                    this.mostRecentlyWrittenHeader.LastTimestampTicks = timeStampTicks;
             
            }

            return true;
        }

        /// <summary>
        /// Write out voltage data continuous channel data in PL2/PLZ/PLX format.
        /// </summary>
        /// <param name="channelID">1-based channel ID</param>
        /// <param name="timeStampTicks">Timestamp in clock ticks. For continuous data files: 
        ///   block_timestamp = (sample_number-1) * clock_rate / wave_sample_rate. Remember that PLZ/PLX has a 40kHz ticker for all recording.</param>
        /// <param name="voltageValues">Array of continuous data values in absolute volts</param>
        /// <param name="totalwords">Number of values to be written</param>
        /// <param name="unit">Sort unit. 0 is usually reserved for unsorted units, and should therefore only be used for continuous data</param>
        /// <param name="quantaPerVolt">Conversion factor between voltages in the header, and quantized values on the card: Compute my multiplying GetVoltsPerQuantum()</param>
        /// <param name="downsampleFactor">Factor to downsample the image.  Set downsample to 1 for no downsampling: Only one out of N values are saved</param>
        /// <returns>True if successful</returns>
        public bool WriteContinuousVoltages(short channelID, long timeStampTicks, double[] voltageValues, short totalwords, short unit, double quantaPerVolt, int downsampleFactor)
        {
            lock (this)
            {
                if (!this.allowDataWriting)
                    return false;

                if (bw == null)
                    return false;

                short words2process = totalwords;

                int n = 0;
                if (timeStampTicks < 0)
                {
                    // Samples before tick 0 are dropped. Example: tick -10 with a factor of 4
                    // skips ceil(2.5) = 3 samples and starts at tick 2.
                    int voltagesToSkip = (int)Math.Ceiling(-(double)timeStampTicks / downsampleFactor);
                    // If every sample falls before tick 0, nothing is written and false is
                    // returned.
                    if (voltagesToSkip >= totalwords)
                        return false;

                    words2process = (short)(totalwords - voltagesToSkip);
                    timeStampTicks += voltagesToSkip * downsampleFactor;
                    n += voltagesToSkip;
                }

                while (words2process > 0)
                {
                    // Blocks are capped at MAX_SLOW_BLOCK_SAMPLES (512) words.
                    short chunkSize = Math.Min(words2process, DataStructuresBase.MAX_SLOW_BLOCK_SAMPLES);
                    tmpWriteBlockHeader.Type = DataStructuresBase.DataType.ContinuousWaveform;
                    tmpWriteBlockHeader.ChannelID = channelID;
                    tmpWriteBlockHeader.NumberOfWaveforms = 1;
                    tmpWriteBlockHeader.NumberOfWordsInWaveform = chunkSize;
                    tmpWriteBlockHeader.SetTimestamp(timeStampTicks);
                    tmpWriteBlockHeader.Unit = unit;

                    WriteDataBlockHeader(tmpWriteBlockHeader);

                    if (this.saveFormat == FileFormats.CSV)
                    {
                        for (int i = 0; i < chunkSize; i++)
                        {
                            this.WriteBinaryString(",");
                            // CSV writes the scaled value unrounded and unclamped; PLX rounds and
                            // clamps it to 16 bits.
                            string strValue = (voltageValues[n + i] * quantaPerVolt).ToString();
                            this.WriteBinaryString(strValue);
                            this.WriteFileSize += 1 + strValue.Length;
                        }

                        this.WriteBinaryString("\r\n");
                        this.WriteFileSize += 2;
                    }
                    else
                    {
                        for (int i = 0; i < chunkSize; i++)
                        {
                            double quantizedValue = voltageValues[n + i] * quantaPerVolt;
                            if (quantizedValue < Int16.MinValue)
                                quantizedValue = Int16.MinValue;
                            else if (quantizedValue > Int16.MaxValue)
                                quantizedValue = Int16.MaxValue;

                            bw.Write((short)Math.Round(quantizedValue));
                        }
                        WriteFileSize += chunkSize * 2;
                    }

                    n += chunkSize;
                    // Each kept sample stands for downsampleFactor ticks. Example: 512 samples
                    // with a factor of 4 move the timestamp on by 2048.
                    timeStampTicks += chunkSize * downsampleFactor;
                    words2process -= chunkSize;

                    // Counts are updated after the timestamp has moved on, so LastTimestampTicks
                    // is the end of the chunk.
                    IncrementHeaderCounts(tmpWriteBlockHeader, timeStampTicks);
                }

                if ((this.mostRecentlyWrittenHeader != null) && (timeStampTicks > this.mostRecentlyWrittenHeader.LastTimestampTicks))
                    this.mostRecentlyWrittenHeader.LastTimestampTicks = timeStampTicks;
              
            }

            return true;
        }

        /// <summary>
        /// Estimate the size in bytes of a continuous data block for a given number of data points.
        /// </summary>
        /// <param name="numValues">Number of data points (voltage samples) in the continuous block</param>
        /// <returns>Size of block in bytes</returns>
        public int GetContinuousDataBlockSize(int numValues)
        {
            // The CSV estimate uses 3 characters per sample; PLX uses 2 bytes.
            int byteSize = GetDataBlockHeaderSize(DataType.ContinuousWaveform);
            if (this.saveFormat == FileFormats.CSV)
                byteSize += numValues * 3;
            else
                byteSize += numValues * 2;
            return byteSize;
        }

        private bool ExportHeaderCSV(FileHeader fh, SelectiveSaveParameters saveParameters = null)
        {
            lock (this)
            {
                if (bw == null)
                    return false;

                bool skipUnsorted = false;
                if (saveParameters != null) skipUnsorted = saveParameters.SkipUnsorted;

                // The header being written becomes the one that later writes update.
                mostRecentlyWrittenHeader = fh;

                WriteLine("====================");
                WriteLine("=     HEADER       =");
                WriteLine("====================");
                WriteLine("Sample rate (Hz), " + fh.ADFrequency.ToString());
                WriteLine("Number of spike channels, " + fh.NumSpikeChannels);
                WriteLine("Number of event channels, " + fh.NumEventChannels);
                WriteLine("Number of EEG/LFP channels, " + fh.NumContinuousChannels);
                WriteLine("Points per spike waveform, " + fh.NumPointsWaveAuxiliary);
                WriteLine("Spike wave points pre-threshold, " + fh.NumPointsPreThresholdAuxiliary);
                WriteLine("Recording Date (month/day/year), " + fh.Month + "/" + fh.Day + "/" + fh.Year);
                WriteLine("Recording Time, " + fh.Hour.ToString("00") + ":" + fh.Minute.ToString("00")
                    + ":" + fh.Second.ToString("00") + "." + fh.StartTimeMilliseconds.ToString("000"));

                WriteLine("Last timestamp in ticks, " + fh.LastTimestampTicks);

                if (fh.Trodalness > 1)
                {
                    WriteBinaryString("Trodalness," + fh.Trodalness);
                    if (fh.Trodalness == 2)
                        WriteLine(", (stereotrodes)");
                    else if (fh.Trodalness == 4)
                        WriteLine(", (tetrodes)");
                    else
                        WriteLine("");
                }
                WriteLine("Bits per sample (spikes), " + fh.BitsPerSpikeSample);
                WriteLine("Bits per sample (EEG/LFP), " + fh.BitsPerSlowSample);
                // Max voltages are divided by the preamp gain before printing.
                WriteLine("Max voltage for spikes (+/- mV), " + ((double)fh.SpikeMaxMagnitudeMV_singleSided / (double)fh.PreAmpGain));
                WriteLine("Max voltage for EEG/LFP (+/- mV), " + ((double)fh.SlowMaxMagnitudeMV_singleSided / (double)fh.PreAmpGain));
                /// SpikeHeaderArray.NumPointWaveForms reports wave form points without pre-thresh pts.
                /// fh.NumPointsWaveAuxiliary (same as SpikeHeaderArray.NumPointWaveForms) reports wfpts without pre-thresh pts.
                WriteLine("Comment, " + fh.Comment.TrimEnd('\0'));

                for (int ch = 0; ch < fh.TSCounts.GetLength(0); ch++)			/// For each spike channel
                {
                    for (int unit = 0; unit < fh.TSCounts.GetLength(1); unit++)	/// For each sort unit
                    {
                        // Unit 0 is left out when unsorted spikes are skipped.
                        if (unit > 0 || !skipUnsorted)
                        {
                            if (fh.TSCounts[ch, unit] > 0)
                                WriteLine("Spike channel, " + ch + ", unit, " + GetUnitName(unit, false) + ", total items, " + fh.TSCounts[ch, unit]);
                        }
                    }
                }
                for (int i = 0; i < fh.EVCounts.Length; i++)		/// For each event
                {
                    if (fh.EVCounts[i] > 0)
                        WriteLine("Event channel, " + i + ", total items, " + fh.EVCounts[i]);
                }

                WriteLine("");
                WriteLine("======================");
                WriteLine("=  CHANNEL HEADERS   =");
                WriteLine("======================");
            }

            return true;
        }

        private bool ExportHeaderPlx(FileHeader fh, SelectiveSaveParameters saveParameters = null)
        {
            lock (this)
            {
                if (bw == null)
                    return false;

                bool skipUnsorted = false;
                bool keepEventChannels = true;
                if (saveParameters != null) skipUnsorted = saveParameters.SkipUnsorted;

                mostRecentlyWrittenHeader = fh;

                // The comment is padded so at least 128 characters exist; exactly 128 are written.
                fh.Comment = fh.Comment.PadRight(128, DataFilesPlexon.PlxGlobals.PadChar);

                bw.Write(fh.MagicNumber);
                bw.Write(fh.Version);

                bw.Write(fh.Comment.ToCharArray(), 0, 128);
                bw.Write(fh.ADFrequency);

                bw.Write(fh.NumSpikeChannels);

                if (keepEventChannels)
                    bw.Write(fh.NumEventChannels);
                else
                    bw.Write(0);

                bw.Write(fh.NumContinuousChannels);
                bw.Write(fh.NumPointsWaveAuxiliary);
                bw.Write(fh.NumPointsPreThresholdAuxiliary);
                bw.Write(fh.Year);
                bw.Write(fh.Month);
                bw.Write(fh.Day);
                bw.Write(fh.Hour);
                bw.Write(fh.Minute);
                bw.Write(fh.Second);
                bw.Write(fh.FastRead);
                bw.Write(fh.WaveformFreq);
                bw.Write(fh.LastTimestampTicks);

                // 200 bytes: magic, version, 128-byte comment, nine ints, six date ints and an
                // 8-byte timestamp.
                WriteFileSize += 200;

                if (fh.Version >= 103)
                {
                    bw.Write(fh.Trodalness);
                    bw.Write(fh.DataTrodalness);
                    bw.Write(fh.BitsPerSpikeSample);
                    bw.Write(fh.BitsPerSlowSample);
                    bw.Write(fh.SpikeMaxMagnitudeMV_singleSided);
                    bw.Write(fh.SlowMaxMagnitudeMV_singleSided);

                    // 8 bytes: four 1-byte fields and two ushorts.
                    WriteFileSize += 8;
                }

                if (fh.Version >= 105)
                {
                    bw.Write(fh.PreAmpGain);

                    if (fh.Version >= 200)
                    {
                        bw.Write(fh.WidebandScaleFactorBits);
                        bw.Write(fh.ExactAdFrequency);
                        bw.Write(fh.StartTimeMilliseconds);
                        // Both branches fill the same 48 bytes after the version-103 fields: 2 + 1
                        // + 8 + 2 + 35, or 2 + 46.
                        bw.Write(new char[35]);
                    }
                    else
                    {
                        bw.Write(new char[46]);
                    }
                }

                // The count tables are written at fixed sizes: 130 channels x 5 units, twice, then
                // 512 event slots. This needs TSCounts and WFCounts to have at least 130 rows, and
                // EVCounts at least 300 entries.
                if (fh.Version >= 105)
                {
                    /// Up to 130 spike channels
                    for (int i = 0; i < DataFilesPlexon.PlxGlobals.MaxChansInTSCountArray; i++) // MAX_SPIKE_CHA NNELS
                    {
                        for (int j = 0; j < DataFilesPlexon.PlxGlobals.PLX_MaxUnitTypesInTSCountArray; j++)
                        { /// Just unsorted (0)) and sort units a-d (1-4)
                            if (j == 0 && skipUnsorted != false)
                                bw.Write(0);
                            else
                                bw.Write(fh.TSCounts[i, j]);
                        }
                    }

                    /// Up to 130 spike channels
                    for (int i = 0; i < DataFilesPlexon.PlxGlobals.MaxChansInTSCountArray; i++)
                    {
                        for (int j = 0; j < DataFilesPlexon.PlxGlobals.PLX_MaxUnitTypesInTSCountArray; j++)
                            bw.Write(fh.WFCounts[i, j]);
                    }

                    /// Up to 512 event types
                    for (int i = 0; i < DataFilesPlexon.PlxGlobals.MaxEventTypesInEVCountArray; i++)
                    {
                        int count;
                        // Slots 300 and up hold continuous counts, offset by 300, so slot 301 is
                        // continuous channel ID 1.
                        if (i >= 300)
                            count = fh.ContinuousCounts[i - 300];
                        else
                            count = fh.EVCounts[i];

                        if (keepEventChannels || i >= 300)
                            bw.Write(count);
                        else
                        {
                            bw.Write(0);
                        }
                    }
                    // 2600 + 2600 + 2048 = 7248 bytes of tables, plus the 48 bytes above, gives
                    // 7296.
                    WriteFileSize += 7296;
                }
            }	/// lock

            return true;
        }

        private bool ExportSpikeChannelHeaderCSV(SpikeChanHeader ch)
        {
            lock (this)
            {
                if (bw == null)
                    return false;

                WriteLine("Spike channel name, " + ch.Name.TrimEnd('\0', ' ')
                    + ", channel ID number, " + ch.ChannelID
                    + ", reference channel, " + ch.RefID
                    + ", Spike detection threshold (mV), " + ch.Threshold
                    );
            }

            return true;
        }

        private void ExportSpikeChannelHeaderPLX(SpikeChanHeader ch)
        {
            lock (this)
            {
                if (bw == null)
                    return;

                ch.Name = ch.Name.PadRight(32, DataFilesPlexon.PlxGlobals.PadChar);
                ch.SigName = ch.SigName.PadRight(32, DataFilesPlexon.PlxGlobals.PadChar);

                bw.Write(ch.Name.ToCharArray(), 0, 32);
                bw.Write(ch.SigName.ToCharArray(), 0, 32);

                bw.Write(ch.ChannelID);     //    VARIESSSSSSSSSSSS
                bw.Write(ch.WFRate);
                bw.Write(ch.Sig);
                bw.Write(ch.RefID);
                bw.Write(ch.ChannelSpecificGain);
                bw.Write(ch.Filter);
                bw.Write(ch.Threshold);
                bw.Write(ch.Method);
                bw.Write(ch.NUnitTypes);     //     VARIESSSSSSSSSS
                int NumSortTypesSupported = 5;
                for (int i = 0; i < NumSortTypesSupported; i++)
                {
                    for (int j = 0; j < 64; j++)
                    {
                        bw.Write(ch.PLX_Template[i, j]);
                    }
                }
                for (int i = 0; i < NumSortTypesSupported; i++)
                {
                    bw.Write(ch.PLX_Fit[i]);
                }
                bw.Write(ch.SortWidth);
                for (int i = 0; i < NumSortTypesSupported; i++)
                {
                    for (int j = 0; j < 2; j++)
                    {
                        for (int k = 0; k < 4; k++)
                        {
                            bw.Write(ch.PLX_Boxes[i, j, k]);
                        }
                    }
                }
                bw.Write(ch.SortBeg);

                bw.Write(ch.Comment, 0, 128);
                bw.Write(new char[44]);

                WriteFileSize += 1016;
            }
        }

        private void ExportEventHeaderCSV(EventHeader eh)
        {
            lock (this)
            {
                if (bw == null)
                    return;

                // Event IDs must fit the 512 event slots in the PLX header.
                if (eh.EventID >= 512)
                    throw new Exception("Event number " + eh.EventID + " exceeds maximum 511");

                if ((eh.Name != null) && (eh.Name.Length > 0))
                {
                    // Events still carrying the default "Event<n>" name get no header line in CSV.
                    string defaultName = "Event" + eh.EventID.ToString();
                    if (eh.Name != defaultName)
                        WriteLine("Event channel name, " + eh.Name + ", event ID number, " + eh.EventID);
                }
            }
        }

        private void ExportEventHeaderPLX(EventHeader eh)
        {
            lock (this)
            {
                if (bw == null)
                    return;

                if (eh.EventID >= 512)
                    throw new Exception("Event number " + eh.EventID + " exceeds maximum 511");

                // The name is padded so at least 32 characters exist; exactly 32 are written.
                eh.Name = eh.Name.PadRight(32, DataFilesPlexon.PlxGlobals.PadChar);

                bw.Write(eh.Name.ToCharArray(), 0, 32);
                bw.Write(eh.EventID);
                bw.Write(eh.Comment, 0, 128);
                bw.Write(new char[132]);

                // 296 bytes: 32-byte name, 4-byte ID, 128-byte comment and 132 bytes of padding.
                WriteFileSize += 296;
            }
        }

        private bool ExportDataBlockHeaderCSV(DataBlockHeader dbh, string name = null)
        {
            lock (this)
            {
                try
                {
                    // Spike, stereotrode and tetrode all have enum values below Event, so all are
                    // labelled "Spike".
                    if (dbh.Type < DataType.Event)
                        WriteBinaryString("Spike");
                    else if (dbh.Type == DataType.Event)
                        WriteBinaryString("Event");
                    else if (dbh.Type == DataType.ContinuousWaveform)
                        WriteBinaryString("EEG/LFP");

                    // With seconds conversion on, SampleRateForConversion must be non-zero; Resave
                    // sets it from ADFrequency.
                    if (this.ConvertTickToSecondsWhenSavingCSV)
                        WriteBinaryString(", " + dbh.GetEntireTimestampSeconds(this.SampleRateForConversion).ToString("0.00000"));
                    else
                        WriteBinaryString(", " + dbh.GetEntireTimestamp());

                    if (dbh.Type < DataType.Event)
                    {
                        WriteBinaryString(", " + dbh.ChannelID + ", " + GetUnitName(dbh.Unit, false));
                    }
                    else if ((dbh.Type == DataType.Event) && (name != null))
                    {
                        WriteBinaryString(", " + dbh.ChannelID + ", " + name);
                    }
                    else
                    {
                        WriteBinaryString(", " + dbh.ChannelID);
                    }

                    return true;
                }
                catch (Exception e)
                {
                    MostRecentErrorString = "Error \"" + e.Message + "\" while writing to data file";
                    return false;
                }
            }
        }

        private bool ExportDataBlockHeaderPLX(DataBlockHeader dbh)
        {
            lock (this)
            {
                try
                {
                    bw.Write((short)dbh.Type);
                    bw.Write(dbh.UpperByteOf5ByteTimestamp);
                    bw.Write(dbh.TimeStampLower4Bytes);
                    bw.Write(dbh.ChannelID);      // varies
                    bw.Write(dbh.Unit);           // varies
                    bw.Write(dbh.NumberOfWaveforms);
                    bw.Write((short)dbh.NumberOfWordsInWaveform);

                    // 16 bytes: five shorts, a ushort and a 4-byte uint.
                    WriteFileSize += 16;

                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Return the size in bytes that a given datablock with its header would consume.  Useful for estimating sizes of CSV outputs.
        /// </summary>
        /// <param name="dt">1=Spike, 3=Event, 5=ContinuousWaveform</param>
        /// <returns>Size in bytes</returns>
        private int GetDatablockHeaderSizeCSV(DataType dt)
        {
            int size = 0;
            if (dt < DataType.Event)
                size = "Spike".Length;
            else if (dt == DataType.Event)
                size = "Event".Length;
            else if (dt == DataType.ContinuousWaveform)
                size = "EEG/LFP".Length;
            // The 6 covers ", " and the line break; the per-type extras are fixed guesses for the
            // ID and unit fields.
            size += 6;	// for ", ", "\r\n"
            if (dt < DataType.Event)
            {
                size += 8;	// for including channelID, ", ", unit
            }
            else if (dt == DataType.Event)
            {
                size += 12;
            }
            else
            {
                size += 4;
            }

            return size;
        }

        private void ExportContinuousChannelHeaderCSV(ContinuousChannelHeader sch)
        {
            lock (this)
            {
                if (bw == null)
                    return;

                WriteLine("EEG/LFP channel name, " + sch.Name +
                    ", channel ID number, " + sch.ChannelID +
                    ", Sample rate approximate (Hz), " + sch.AdSampleRateApproximate +
                    ", Sample rate exact (Hz), " + sch.ExactAdFrequency);
            }
        }

        private void ExportContinuousChannelHeaderPLX(ContinuousChannelHeader sch)
        {
            lock (this)
            {
                if (bw == null)
                    return;

                sch.Name = sch.Name.PadRight(32, DataFilesPlexon.PlxGlobals.PadChar);
                bw.Write(sch.Name.ToCharArray(), 0, 32);
                bw.Write(sch.ChannelID);
                bw.Write(sch.AdSampleRateApproximate);
                bw.Write(sch.ChannelSpecificGain);
                bw.Write(sch.Enabled);
                bw.Write(sch.PreAmpGain);
                bw.Write(sch.SpikeChannel);
                bw.Write(sch.Comment, 0, 128);
                bw.Write(sch.ExactAdFrequency);
                bw.Write(new char[104]);

                // 296 bytes: 32-byte name, six ints, 128-byte comment, an 8-byte double and 104
                // bytes of padding.
                WriteFileSize += 296;
            }
        }

        /// <summary>
        /// Write out Event to the current spike file
        /// </summary>
        /// <param name="evNumber">Unique identifier for a strobed event type (by Plexon convention)</param>
        /// <param name="timeStampTicks">Timestamp in PLX (40 kHz clock) ticks since recording began</param>
        /// <param name="name">Descriptive name of the strobe event</param>
        /// <returns>True if (main fil) is open for writing, and not writing is disabled</returns>
        private bool ExportNamedEventCSV(short evNumber, long timeStampTicks, string name)
        {
            lock (this)
            {
                if (!allowDataWriting)
                {
                    MostRecentErrorString = "";
                    return false;
                }
                if (bw == null)
                {
                    MostRecentErrorString = "File is closed";
                    return false;
                }

                // Negative timestamps are dropped but still reported as success, so a caller's
                // loop keeps going.
                if (timeStampTicks < 0)
                {
                    /// Silently abort
                    return true;
                }

                if (this.mostRecentlyWrittenHeader != null)
                {
                    // EVCounts is indexed by event number, so the number must be below the array
                    // length.
                    this.mostRecentlyWrittenHeader.EVCounts[evNumber]++;
                    if (timeStampTicks > this.mostRecentlyWrittenHeader.LastTimestampTicks)
                        this.mostRecentlyWrittenHeader.LastTimestampTicks = timeStampTicks;
                }

                // The event number is passed as the channel, and event channels are not shifted to
                // 1-based.
                bool result = ExportDataBlockHeaderCSV(new DataBlockHeader(DataType.Event, timeStampTicks, evNumber, 0, 0, 0, true), name);
                if (result)
                    this.WriteBinaryString("\r\n");

                return result;
            }
        }

        /// <summary>
        /// Write out Event to the current spike file
        /// </summary>
        /// <param name="evNumber">Unique identifier for a strobed event type (by Plexon convention)</param>
        /// <param name="timeStampTicks">Timestamp in PLX (40 kHz clock) ticks since recording began</param>
        /// <returns>True if (main fil) is open for writing, and not writing is disabled</returns>
        public bool ExportEventPLX(short evNumber, long timeStampTicks)
        {
            lock (this)	/// Since blocks have internal counters, we don't want multiple threads incrementing the counts simultaneously.
            {
                if (!allowDataWriting)
                    return false;

                if (bw == null)
                {
                    MostRecentErrorString = "File is closed";
                    return false;
                }
                if (timeStampTicks < 0)
                {
                    /// Silently abort
                    return true;
                }

                if (this.mostRecentlyWrittenHeader != null)
                {
                    this.mostRecentlyWrittenHeader.EVCounts[evNumber]++;
                    if (timeStampTicks > this.mostRecentlyWrittenHeader.LastTimestampTicks)
                        this.mostRecentlyWrittenHeader.LastTimestampTicks = timeStampTicks;
                }

                return WriteDataBlockHeader(new DataBlockHeader(DataType.Event, timeStampTicks, evNumber, 0, 0, 0, true));
            }
        }

        private bool ExportSpikeDataCSV(short zeroBasedChannelIndex, short channelID, short trodalness, long timeStampTicks, short[] rawWaveform, short numVoltageSamples, short unit)
        {
            lock (this)	/// Since blocks have internal counters, we don't want multiple threads incrementing the counts simultaneously.
            {
                if (!allowDataWriting)
                    return false;

                if (bw == null)
                    return false;

                // The shared block header is reused, which is why the lock is held.
                tmpWriteBlockHeader.SetSpikeDatablockItems(channelID, trodalness, timeStampTicks, numVoltageSamples, unit);
                ExportDataBlockHeaderCSV(tmpWriteBlockHeader);

                // A missing waveform leaves the header text written without a line break and
                // returns false.
                if (rawWaveform == null)
                    return false;

                for (short i = 0; i < numVoltageSamples; i++)
                {
                    WriteBinaryString(",");
                    WriteBinaryString(rawWaveform[i].ToString());
                }
                WriteBinaryString("\r\n");

                IncrementHeaderCounts(tmpWriteBlockHeader, timeStampTicks);
            }

            return true;
        }

        private bool ExportSpikeDataPLX(short zeroBasedChannelIndex, short channelID, short trodalness, long timeStampTicks, short[] rawWaveform, short numVoltageSamples, short unit)
        {
            lock (this)	/// Since blocks have internal counters, we don't want multiple threads incrementing the counts simultaneously.
            {
                if (!allowDataWriting)
                    return false;

                if (bw == null)
                    return false;

                tmpWriteBlockHeader.SetSpikeDatablockItems(channelID, trodalness, timeStampTicks, numVoltageSamples, unit);
                WriteDataBlockHeader(tmpWriteBlockHeader);
                // Counts are updated before the samples are written, so a false return for a
                // missing waveform still counts the spike.
                IncrementHeaderCounts(tmpWriteBlockHeader, timeStampTicks);

                if (numVoltageSamples > 0)
                {
                    if (rawWaveform == null)
                        return false;

                    for (int i = 0; i < numVoltageSamples; i++)
                        bw.Write(rawWaveform[i]);
                    
                    // 2 bytes per 16-bit sample.
                    WriteFileSize += numVoltageSamples * 2;
                }
            }

            return true;
        }

        /// <summary>
        /// Export LFP/slow wave continuous data to a text file.
        /// Threaded function.
        /// </summary>
        public void ExportContinuousDataToTextFileThreaded()
        {
            // Only one worker thread at a time; a call while the thread is alive does nothing.
            if ((th != null) && (th.IsAlive))
                return;

            th = new Thread(()=> ExportContinuousDataToTextFile());
            // The export thread is set to STA because it opens a SaveFileDialog, which Windows
            // Forms requires on an STA thread.
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
        }

        /// <summary>
        /// Export LFP/slow wave continuous data to a text file.
        /// </summary>
        public void ExportContinuousDataToTextFile()
        {
            lock (this)
            {
                const int InitialSampleCapacity = 128;
                // The buffer grows when a block holds more than 128 samples and is never shrunk.
                short[] tmpreadResults = new short[InitialSampleCapacity];
                SaveFileDialog fileDialog = new SaveFileDialog();
                StringBuilder tmpstr = new StringBuilder("");
                int burstCount = 0;
                double[] eventsPerChanArray = new double[ContinuousHeaderArray?.Length ?? 0];
                int selectedContinuousChannelInd = -1;
                bool couldNotHandleMultipleSelectedChannels = false;
                double continuousVoltageMultiplier = 0;

                if (this.br == null)
                {
                    MessageBox.Show("No PLX file has been selected");
                    return;
                }

                fileDialog.Filter = "Text file|*.txt|All files|*.*";
                fileDialog.Title = "Save exported LFP data";
                fileDialog.FileName = Path.GetFileNameWithoutExtension(CurrentReadFilename) + "_LFP" + ".txt";

                if (fileDialog.ShowDialog() == DialogResult.Cancel)
                    return;

                string filename = fileDialog.FileName;
                StreamWriter sw;

                try
                {
                    sw = new StreamWriter(filename);
                }
                catch (Exception e)
                {
                    MessageBox.Show("Error \"" + e.Message + "\" encountered throwing to open \"" + filename + "\" for writing.");
                    return;
                }

                // The rich text box is cleared through BeginInvoke because this may run on the
                // export thread.
                rtbData.BeginInvoke(new Clear(rtbData.Clear));

                StopReadFlag = false;
                long fileLength = this.br.BaseStream.Length;

                // Reading starts at the first data block, after all the headers.
                this.br.BaseStream.Position = dataStart;
                bool badHeaderFile = false;
                sw.WriteLine("Channel" + "\t" + "Timestamp" + "\t" + "Voltage");   /// Header row in text file of data

                // Each pass reads one block header and then its sample words, so the stream stays
                // on the next header. The loop ends on stop request, end of stream, or a failed
                // header read.
                for (int i = 0; !StopReadFlag && (this.br.BaseStream.Position != this.br.BaseStream.Length) && this.ReadDataBlockHeader(); i++)
                {
                    int n = tmpReadDataBlockHeader.NumberOfWaveforms * tmpReadDataBlockHeader.NumberOfWordsInWaveform;

                    if (n > 0)
                    {
                        if (n > tmpreadResults.Length)
                            tmpreadResults = new short[n];

                        // The samples are read before the block type is checked, so blocks that
                        // are skipped below still advance the stream past their data.
                        for (int j = 0; j < n; j++)
                        {
                            tmpreadResults[j] = br.ReadInt16();
                        }
                    }

                    // Progress is posted every 500 blocks, and buffered text every 50000. Both go
                    // through BeginInvoke because this method can run off the UI thread.
                    if (i % 500 == 0)
                    {
                        if (i % 50000 == 0)
                        {
                            rtbData.BeginInvoke(new Action<string>(rtbData.AppendText), tmpstr.ToString());
                            tmpstr.Length = 0;
                        }

                        EventAggregator.progressBar.BeginInvoke((MethodInvoker)(() => EventAggregator.progressBar.Value = (int)(this.br.BaseStream.Position * 100 / fileLength)));
                    }

                    bool continuousWaveformChannelFound = false;
                    int channelID = tmpReadDataBlockHeader.ChannelID;
                    int continuousWaveformIndex = -1;
                    switch (tmpReadDataBlockHeader.Type)
                    {
                        case DataType.ContinuousWaveform:
                            // An unknown channel ID gives -1 and is reported once; the block is
                            // then skipped.
                            continuousWaveformIndex = CurrentReadHeader.getIndexFromSlowChannelID[channelID];
                            if (continuousWaveformIndex < 0)
                            {
                                if (!badHeaderFile)
                                {
                                    MessageBox.Show("Warning: Found slow data block with channel ID " + channelID + ", which is not named in header.");
                                }
                                badHeaderFile = true;
                            }
                            else
                            {
                                continuousWaveformChannelFound = true;
                            }
                            break;
                    }

                    if (n > 0)
                    {
                        if (continuousWaveformChannelFound)
                        {
                            if (selectedContinuousChannelInd < 0)
                            {
                                selectedContinuousChannelInd = continuousWaveformIndex;
                                // Worked out once, from the first exported channel. Example: 5000
                                // mV max, channel gain 1000 and 12 bits gives 5000 / 1000 / 2048,
                                // or about 0.00244 mV per quantum.
                                continuousVoltageMultiplier = (double)CurrentReadHeader.SlowMaxMagnitudeMV_singleSided / ContinuousHeaderArray[continuousWaveformIndex].ChannelSpecificGain / Math.Pow(2, CurrentReadHeader.BitsPerSlowSample - 1);
                            }
                            else
                            {
                                if (continuousWaveformIndex != selectedContinuousChannelInd)
                                {
                                    if (!couldNotHandleMultipleSelectedChannels)
                                        MessageBox.Show("You have selected more than one LFP channel to export.  Will only export channel index " + selectedContinuousChannelInd + ", and will ignore all others");
                                    couldNotHandleMultipleSelectedChannels = true;
                                    // Blocks from any continuous channel other than the first one
                                    // found are skipped; only one channel goes into the text file.
                                    continue;
                                }
                            }

                            for (int j = 0; j < n; j++)
                            {
                                // Time is the running sample count for the channel divided by its
                                // approximate rate. Example: sample 400 at 1000 Hz is written as
                                // 0.4.
                                sw.WriteLine("{0}\t{1:0.#####}\t{2}", continuousWaveformIndex, eventsPerChanArray[continuousWaveformIndex]++ / ContinuousHeaderArray[continuousWaveformIndex].AdSampleRateApproximate, tmpreadResults[j] * continuousVoltageMultiplier);
                            }
                        }
                    }
                }

                if (tmpstr.Length > 0)
                    rtbData.BeginInvoke(new Action<string>(rtbData.AppendText), tmpstr.ToString());

                rtbData.BeginInvoke((MethodInvoker)(()=>rtbData.AppendText("\n\nEvents in bursts: " + burstCount + "\n")));

                EventAggregator.progressBar.BeginInvoke((MethodInvoker)(()=> EventAggregator.progressBar.Value = 100));
                EventAggregator.progressBar.BeginInvoke((MethodInvoker)(() => EventAggregator.progressBar.ForeColor = Color.Red));
                rtbData.BeginInvoke((MethodInvoker)(()=>rtbData.Refresh()));

                sw.Close();
                // The stop flag is cleared so the next read is not stopped at once.
                StopReadFlag = false;
            }   /// lock
        }

        /// <summary>
        /// GetUnitName (int unitNum, bool longForm)
        /// Returns a string containing the unit name for the corresponding number.
        /// If longForm is set to true it will return a descriptive name, "unsorted units", as
        /// opposed to the default "unsorted", and "unit 'a'" instead of 'a'.
        /// </summary>
        /// <param name="unitNum"></param>
        /// <param name="longForm"></param>
        /// <returns></returns>
        public static string GetUnitName(int unitNum, bool longForm = false)
        {
            // Negative units are invalidated, 0 is unsorted, and n maps to the letter 'a' + n - 1.
            if (unitNum < 0)
            {
                if (longForm)
                    return ("invalidated units");
                else
                    return ("invalidated");
            }
            else if (unitNum == 0)
            {
                if (longForm)
                    return ("unsorted units");
                else
                    return ("unsorted");
            }
            else if (longForm)
                return ("unit \"" + ((char)('a' + unitNum - 1)).ToString() + "\"");
            else
                return (((char)('a' + unitNum - 1)).ToString());
        }

        public static short GetTrodalnessFromType(DataType t)
        {
            // Any type that is not stereotrode or tetrode, events included, reports one wire.
            if (t == DataType.TetrodeWaveform)
                return 4;
            else if (t == DataType.StereotrodeWaveform)
                return 2;
            else /// SPike 
                return 1;
        }

        public static DataType GetTypeFromTrodalness(short trodalness)
        {
            switch (trodalness)
            {
                case 4: return DataType.TetrodeWaveform;
                case 2: return DataType.StereotrodeWaveform;
                default: return DataType.SpikeWaveform;
            }
        }

        /// <summary>
        /// Return the 1-based channel number from the 0-based index to the SpikeHeaderArray[] or DataArray.SingleWireArray[] arrays
        /// </summary>
        /// <param name="channelIndex">0-based index</param>
        /// <returns>1-based channel ID number</returns>
        public int GetChannelIDfromIndex(int channelIndex)
        {
            if (SpikeHeaderArray == null)
                return -1;
            // -1 means no header exists for that index.
            if ((channelIndex < 0) || (channelIndex >= SpikeHeaderArray.Length))
                return - 1;
            return SpikeHeaderArray[channelIndex].ChannelID;
        }

        /// <summary>
        /// Retire the main parsing thread, and close a data file.
        /// </summary>
        public void Dispose()
        {
            if ((th != null) && (th.IsAlive))
            {
                // The scan is asked to stop first, given 5 seconds, and aborted only if it is
                // still running.
                StopReadFlag = true;
                th.Join(5000);
                if (th.IsAlive)
                    th.Abort();
            }
            // The file is closed after the thread has stopped, so the scan never reads a closed
            // stream.
            CloseFile();
        }


        /// <summary>
        /// Get a string describing properties of the channel of electrical data waveforms
        /// </summary>
        /// <param name="dataType">Channel type, e.g. DataType.SpikeWaveform</param>
        /// <param name="channelIndex">Channel of interest</param>
        /// <param name="sortUnitID">Unit number.  0 = unsorted, 1..(NumSortUnits-1) = a..Z</param>
        /// <returns>Channel descriptor string</returns>
        public string GetChannelDescriptorString(DataType dataType, int channelIndex, int sortUnitID)
        {
            string output;

            switch (dataType)
            {
                case DataType.SpikeWaveform:
                    output = "Spike";
                    break;
                case DataType.StereotrodeWaveform:
                    // Only single-wire spikes reach the channel text below; other types return
                    // here.
                    return "Stereotrode";
                case DataType.TetrodeWaveform:
                    return "Tetrode";
                case DataType.Event:
                    return "Event ID " + EventHeaderArray[channelIndex].EventID.ToString() + ", " + EventHeaderArray[channelIndex].Name;
                case DataType.ContinuousWaveform:
                    if (this.ContinuousHeaderArray[channelIndex].Name.Length > 0)
                        return "Continuous channel name: " + this.ContinuousHeaderArray[channelIndex].Name;
                    else
                        return "Continuous channel ID " + ContinuousHeaderArray[channelIndex].ChannelID.ToString();
                default:
                    return "Unknown channel type " + dataType.ToString();
            }

            output += " channel ID " + SpikeHeaderArray[channelIndex].ChannelID.ToString()
                + ", " + SpikeHeaderArray[channelIndex].Name
                + ", unit " + DataStructuresBase.GetUnitName(sortUnitID, true);

            return output;
        }

        /// <summary>
        /// From a 3" x 5" index card, convert the total number of data points that occurred before the ADC detected threshold
        ///  to an actual clock time in seconds
        /// </summary>
        /// <param name="channelIndex">Channel of interest</param>
        /// <returns></returns>
        public double GetPreSpikeDurationSeconds(int channelIndex)
        {
            // Seconds = samples / ADFrequency. Example: 8 pre-threshold points at 40,000 Hz gives
            // 0.0002 s.
            return (double)SpikeHeaderArray[channelIndex].NumPointsPreThreshold / CurrentReadHeader.ADFrequency;
        }

        /// <summary>
        ///  From a 3" x 5" index card, convert the total number of data points ina a spike waveform
        ///  to an actual clock time in seconds
        /// </summary>
        /// <param name="channelIndex">channel of interest</param>
        /// <returns>Time in seconds from threshold crossing to end of spike waveform samples</returns>
        public double GetSpikeDurationSeconds(int channelIndex)
        {
            // Example: 32 points at 40,000 Hz gives 0.0008 s.
            return (double)SpikeHeaderArray[channelIndex].NumPointsWaves / CurrentReadHeader.ADFrequency;
        }

        /// <summary>
        /// Convert from human-readable channel descriptor to the enum of metric (XY) types used by waveform sorting
        /// </summary>
        /// <param name="sortTypeName">Description of the metric used to sort.  E.g. "Element1 PCA1" refers to A/D channel 1, and the first principal component</param>
        /// <returns>Enum of SortType</returns>
        public static SortType GetSortTypeByName(string sortTypeName)
        {
            if ((sortTypeName == null) || !reverseSortTypeDictionary.ContainsKey(sortTypeName))
                return SortType.PCA1A;	/// Idk, seems like a sensible default

            return DataStructuresBase.reverseSortTypeDictionary[sortTypeName];
        }

        /// <summary>
        /// Given the gain of a channel, and its pre-amp gain (usually 20), and knowing the data card precision
        ///  (default 16-bits), returns the number of bits of usable resolution.
        ///  Assume that gain=2000 for a 20X preamp and 2x amplifier -->10 bits (plus sign bit) PLUS 16-bits of
        /// </summary>
        /// <param name="chan">The channel of interest</param>
        /// <returns>The number of bits of dynamic range being used in the 16-bit channel</returns>
        public double GetVoltageRangeAtElectrode(int chan)
        {
            // This returns volts at the electrode: two-sided range / preamp gain / channel gain.
            return CurrentReadHeader.GetVoltageRangeTwoSided() / CurrentReadHeader.PreAmpGain / SpikeHeaderArray[chan].ChannelSpecificGain;
        }

        /// <summary>
        /// Return twice the maximum value (Max quanta, x2) possible for the 16-bit values stored in a spike data block.
        ///  The minimum quanta is, of course, -1* value return here.
        /// </summary>
        /// <returns>Actual value (in ENP units = quantized voltage of converter tick/counts) for the maximum allowable quanta</returns>
        public int GetMaxQuanta()
        {
            // Same value as GetQuantaSpikes on the current header.
            return (1 << CurrentReadHeader.BitsPerSpikeSample);
        }

        /// <summary>
        /// Point the reverse and forward translation dictionaries to a Plexon chanhead.MethodFit value: 0=none, 1=single, 2=dual, 3=triple, 4=PCA, 5=IPC, 6=ICA
        /// </summary>
        /// <param name="trodalness">Chans:1 = single, 2=double, 4=quad</param>
        /// <returns>True if trodalness is recognized</returns>
        public static bool SelectDictionary(int trodalness)
        {
            switch (trodalness)
            {
                case 1:
                    SortTypeDictionary = DataStructuresBase.SortTypeDictionarySingleWire;
                    break;

                case 2:
                    SortTypeDictionary = DataStructuresBase.SortTypeDictionaryStereotrode;
                    break;

                case 4:
                    SortTypeDictionary = DataStructuresBase.SortTypeDictionaryTetrode;
                    break;

                default:
                    MessageBox.Show("Warning: header has unrecognized trodalness value " + trodalness + ".\r\n" +
                            "Will default to single wire mode.");
                    // Unrecognized trodalness falls back to single wire. The reverse map is still
                    // rebuilt so name lookups match the chosen dictionary.
                    SortTypeDictionary = DataStructuresBase.SortTypeDictionarySingleWire;
                    BuildReverseSortTypesDictionary();
                    return false;
            }

            // The reverse map is rebuilt every time the forward dictionary changes, so the two
            // always match.
            BuildReverseSortTypesDictionary();
            return true;
        }
    }
}
