/*
 * Holds one recording in memory: spike channels grouped into single wires, stereotrodes or
 * tetrodes, plus event timestamp lists and continuous (LFP) channels, all sized and indexed from
 * the file header by Init. Data then arrives through StoreSpikeTimestamp, StoreSpikeWaveform,
 * StoreEventTimestamp and StoreContinuousBlock, which fill the per-channel arrays in arrival
 * order. For sorting, RecalculateClusters turns each spike of a TrodalGroup into two plot
 * coordinates: time, voltage extremes, cursor samples or projections on principal components
 * computed per wire. Reclassify then changes unit IDs of spikes picked by a polygon, an intersect
 * segment or a time range, and rebuilds counts and interval histograms. Wires of one group share
 * spike indices, and CheckTrodes and Invalidate mark indices whose wires disagree as unit -1.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ClassLibraryShared
{
    /// <summary>
    /// Works on the FileHeader passed to the constructor: Init and AddEventChannel write channel
    /// counts, Trodalness and ID-to-index maps back into it, so the header and this object must
    /// stay paired.
    /// </summary>
    public class EphysDataArray
    {
        /// <summary>
        /// Upper bound on waveforms fed to PCA when decimation is allowed; SelectWaveformsForPCA
        /// divides the stored count by it to get a stride, so 5000 stored waves give a stride of 2.
        /// </summary>
        public const int MAX_WAVES_FOR_PCA = 2000;
        /// <summary>
        /// Length of every count array in EventAndContinuousCountsTabulator, and the limit at or
        /// above which StoreContinuousBlock drops a block without any message.
        /// </summary>
        public const int MAX_CHANNELS_IN_OFFLINE_DATA = 1024;
        /// <summary>
        /// Span that the time-based sort features in GetSortValue scale timestamps onto.
        /// </summary>
        public const int SORT_POINT_RANGE = 65536;

        public static WaitForCalculation WaitRecalculateForm = null;
        /// <summary>
        /// Volts per A/D step from the file header, before any per-channel gain; each spike channel
        /// divides it by its own gain.
        /// </summary>
        public double GeneralVoltsPerQuantum;

        /// <summary>
        /// Taper weights applied sample by sample to waveforms before PCA and before a spike is
        /// projected onto components; it needs one weight per waveform sample, which
        /// RecalculateClusters checks.
        /// </summary>
        private double[] shapingFilter = null;

        public EventAndContinuousCountsTabulator EventAndContinuousCounts;
        public EventListObject[] EventTimestampList;
        /// <summary>
        /// Each group holds references to entries of SingleWireArray, not copies, so both arrays
        /// reach the same SpikeChannel objects.
        /// </summary>
        public TrodalGroup[] TrodeArray;
        public SpikeChannel[] SingleWireArray;
        public ContinuousChannel[] ContinuousChanArray;

        private readonly DataStructuresBase.FileHeader fhRef;

        /// <summary>
        /// Wires per group (1, 2 or 4 as set by Init); spike channel i falls in group i /
        /// Trodalness.
        /// </summary>
        public int Trodalness = 1;

        // Per wire of the group last recalculated: the mean shaped waveform and the first two principal components.
        private MathNet.Numerics.LinearAlgebra.Vector<double>[] pcaMean = new MathNet.Numerics.LinearAlgebra.Vector<double>[4];
        private MathNet.Numerics.LinearAlgebra.Matrix<double>[] pca = new MathNet.Numerics.LinearAlgebra.Matrix<double>[4];
        /// <summary>
        /// Group whose components are cached in pca and pcaMean; asking RecalculateClusters for
        /// another group forces recomputation.
        /// </summary>
        private TrodeGroupID pcaGroup;
        private Accord.Statistics.Analysis.IndependentComponentAnalysis[] ica = new Accord.Statistics.Analysis.IndependentComponentAnalysis[4];

        /// <summary>
        /// Only stores the header; every channel array stays null until Init runs.
        /// </summary>
        public EphysDataArray(DataStructuresBase.FileHeader fh)
        {
            this.fhRef = fh;
        }

        /// <summary>
        /// Builds the channel arrays from the header arrays and fills the header's ID-to-index
        /// maps, so a channel ID read later can be turned into an array position. Returns false
        /// only when the user declines to continue after a bad or repeated channel ID; arrays built
        /// up to that point are kept.
        /// </summary>
        public bool Init(FileBase.SelectiveLoadParameters contents, DataStructuresBase.FileHeader header,
            DataStructuresBase.SpikeChanHeader[] spikeHeaderArray, DataStructuresBase.EventHeader[] eventHeaderArray,
            DataStructuresBase.ContinuousChannelHeader[] continuousHeaderArray)
        {
            // Trodalness comes from the file header in Auto mode or is forced by the global detect
            // mode; it decides how spike channels are grouped below.
            switch (EventAggregator.TrodalDetectMode)
            {
                case EventAggregator.TrodalDetectModeEnum.Auto:
                    // A header value of zero or less becomes 1, both here and in the header
                    // itself, so later readers of the header also see single wires.
                    if (this.fhRef.Trodalness > 0)
                        this.Trodalness = this.fhRef.Trodalness;
                    else
                    {
                        this.Trodalness = 1;
                        this.fhRef.Trodalness = 1;
                    }
                    break;
                case EventAggregator.TrodalDetectModeEnum.ForceSingle:
                    this.Trodalness = 1;
                    break;
                case EventAggregator.TrodalDetectModeEnum.ForceStereotrode:
                    this.Trodalness = 2;
                    break;
                case EventAggregator.TrodalDetectModeEnum.ForceTetrode:
                    this.Trodalness = 4;
                    break;
                default:
                    this.Trodalness = 1;
                    break;
            }

            double genVoltsPerQuantum = this.fhRef.GetVoltsPerQuantum();
            this.GeneralVoltsPerQuantum = genVoltsPerQuantum;

            if (contents.MakeSpikeDataAvailable)
            {
                // Each wire's volts per quantum is the general value divided by its channel gain:
                // a general step of 0.001 V with gain 1000 gives 1e-6 V per quantum.
                this.SingleWireArray = new SpikeChannel[this.fhRef.NumSpikeChannels];
                for (int i = 0; i < this.fhRef.NumSpikeChannels; i++)
                {
                    if (spikeHeaderArray != null)
                        this.SingleWireArray[i] = new SpikeChannel(spikeHeaderArray[i].ChannelID, genVoltsPerQuantum / spikeHeaderArray[i].ChannelSpecificGain, this.fhRef.ADFrequency, spikeHeaderArray[i].NumPointsWaves, spikeHeaderArray[i].NumPointsPreThreshold);
                    else
                        this.SingleWireArray[i] = new SpikeChannel(spikeHeaderArray[i].ChannelID, genVoltsPerQuantum, this.fhRef.ADFrequency, spikeHeaderArray[i].NumPointsWaves, spikeHeaderArray[i].NumPointsPreThreshold);
                    // The wire keeps its threshold in raw quanta; the group below keeps the same
                    // threshold converted to volts.
                    this.SingleWireArray[i].SetThresholdQuanta(spikeHeaderArray[i].Threshold);
                    // Channel IDs index the header's lookup table, so an ID outside its length
                    // cannot be mapped; the user may skip it and carry on.
                    if (spikeHeaderArray[i].ChannelID < 0 || spikeHeaderArray[i].ChannelID >= header.getIndexFromSpikeChannelID.Length)
                    {
                        if (MessageBox.Show("Error: found channel ID " + spikeHeaderArray[i].ChannelID + " that is out of allowable range 0 - " + header.getIndexFromSpikeChannelID.Length + ".  Continue reading header?",
                            "Error", MessageBoxButtons.YesNo) == DialogResult.No)
                            return false;
                    }
                    else
                    {
                        // A non-negative entry means an earlier channel already claimed this ID;
                        // if the user continues, the later channel overwrites the mapping.
                        if (header.getIndexFromSpikeChannelID[spikeHeaderArray[i].ChannelID] >= 0)
                            if (MessageBox.Show("Error: Spike channel ID " + spikeHeaderArray[i].ChannelID + " occurs more than once in file header.  Header may be corrupted.  Continue reading header?",
                                "Error", MessageBoxButtons.YesNo) == DialogResult.No)
                                return false;

                        // Records the array position for this ID, so a data record carrying the ID
                        // can be stored in the right channel.
                        header.getIndexFromSpikeChannelID[spikeHeaderArray[i].ChannelID] = (short)i;
                    }
                }

                // Integer division drops leftover wires: 10 spike channels with Trodalness 4 give
                // 2 groups covering wires 0 to 7, and wires 8 and 9 belong to no group.
                this.TrodeArray = new TrodalGroup[this.fhRef.NumSpikeChannels / this.Trodalness];

                for (int i = 0; i < this.TrodeArray.Length; i++)
                {
                    // Each group takes its pre-threshold and wave lengths from its first wire and
                    // references the consecutive wires from i * Trodalness on, so SingleWireArray
                    // must be filled before this loop.
                    DataStructuresBase.SpikeChanHeader firstWireHeader = spikeHeaderArray[i * this.Trodalness];
                    this.TrodeArray[i] = new TrodalGroup(this.Trodalness, i * this.Trodalness, this.SingleWireArray, firstWireHeader.NumPointsPreThreshold, firstWireHeader.NumPointsWaves);
                    double VoltsPerQuantum;
                    if (spikeHeaderArray != null)
                        VoltsPerQuantum = genVoltsPerQuantum / spikeHeaderArray[i * this.Trodalness].ChannelSpecificGain;
                    else
                        VoltsPerQuantum = genVoltsPerQuantum;
                    // Threshold in volts is the threshold in quanta times the first wire's volts
                    // per quantum: 50 quanta at 2e-6 V give 1e-4 V.
                    this.TrodeArray[i].ChannelSortInfo.ThresholdVoltage = spikeHeaderArray[i * this.Trodalness].Threshold * VoltsPerQuantum;
                }
            }
            else
            {
                // Without spike data the arrays are empty rather than null and the header's spike
                // channel count is zeroed, so loops over either still run.
                SingleWireArray = new SpikeChannel[0];
                TrodeArray = new TrodalGroup[0];
                header.NumSpikeChannels = 0;
            }

            if (contents.MakeEventDataAvailable)
            {
                // One timestamp list per event channel in header order; the ID map below ties each
                // event ID to its position here, and StoreEventTimestamp takes that position.
                EventTimestampList = new EventListObject[fhRef.NumEventChannels];

                for (int i = 0; i < EventTimestampList.Length; i++)
                {
                    EventTimestampList[i] = new EventListObject();
                    EventTimestampList[i].EventID = eventHeaderArray[i].EventID;
                    EventTimestampList[i].Timestamps = new List<long>();
                    int ch = eventHeaderArray[i].EventID;
                    if (ch < 0 || ch >= header.getIndexFromEventChannelID.Length)
                    {
                        if (MessageBox.Show("Error: found event channel ID " + ch + " that is out of allowable range 0 - " + header.getIndexFromEventChannelID.Length + ".  Continue reading header?",
                            "Error", MessageBoxButtons.YesNo) == DialogResult.No)
                            return false;
                    }
                    else
                    {
                        // Same duplicate check as for spike channels; continuing lets the later
                        // event channel take the ID.
                        if (header.getIndexFromEventChannelID[ch] >= 0)
                            if (MessageBox.Show("Error: Event channel ID " + ch + " occurs more than once in file header.  Header may be corrupted.  Continue reading header?",
                                "Error", MessageBoxButtons.YesNo) == DialogResult.No)
                                return false;

                        header.getIndexFromEventChannelID[ch] = (short)i;
                    }
                }
            }
            else
            {
                // Unlike spike data, skipped event and continuous data leave the arrays null, and
                // StoreEventTimestamp, AddEventChannel and StoreContinuousBlock read their lengths
                // without a null check.
                EventTimestampList = null;
                header.NumEventChannels = 0;
            }

            if (contents.MakeContinuousDataAvailable)
            {
                ContinuousChanArray = new ContinuousChannel[fhRef.NumContinuousChannels];
                for (int i = 0; i < ContinuousChanArray.Length; i++)
                {
                    // Every continuous channel starts with the file's exact A/D rate; each
                    // ContinuousBlockInfo keeps its own rate separately.
                    ContinuousChanArray[i] = new ContinuousChannel(fhRef.ExactAdFrequency);
                    int ch = continuousHeaderArray[i].ChannelID;
                    ContinuousChanArray[i].ChannelID = ch;
                    if (continuousHeaderArray[i].ChannelID < 0 || continuousHeaderArray[i].ChannelID >= header.getIndexFromSlowChannelID.Length)
                    {
                        if (MessageBox.Show("Error: found LFP channel ID " + continuousHeaderArray[i].ChannelID + " that is out of allowable range 0 - " + header.getIndexFromSlowChannelID.Length + ".  Continue reading header?",
                            "Error", MessageBoxButtons.YesNo) == DialogResult.No)
                            return false;
                    }
                    else
                    {
                        if (header.getIndexFromSlowChannelID[continuousHeaderArray[i].ChannelID] >= 0)
                            if (MessageBox.Show("Error: LFP channel ID " + continuousHeaderArray[i].ChannelID + " occurs more than once in file header.  Header may be corrupted.  Continue reading header?",
                                "Error", MessageBoxButtons.YesNo) == DialogResult.No)
                                return false;

                        // The header's per-channel sample counts are indexed by channel ID, not by
                        // position; an ID beyond that table leaves the estimate at 0.
                        if (ch < fhRef.ContinuousCounts.Length)
                            ContinuousChanArray[i].estimatedSamples = fhRef.ContinuousCounts[ch];
                        header.getIndexFromSlowChannelID[continuousHeaderArray[i].ChannelID] = (short)i;
                    }
                }
            }
            else
            {
                ContinuousChanArray = null;
                header.NumContinuousChannels = 0;
            }

            // Counts start empty, with arrays of MAX_CHANNELS_IN_OFFLINE_DATA entries.
            this.EventAndContinuousCounts = new EventAndContinuousCountsTabulator();

            // The filter length here comes from the header's auxiliary waveform length;
            // RecalculateClusters rebuilds the filter if stored waveforms have another length.
            InitShapingFilter(fhRef.NumPointsWaveAuxiliary);
            return true;
        }

        /// <summary>
        /// Builds a window of numPointsWave weights. Above 10 points it ramps up over 5 samples (0,
        /// 0.2, 0.4, 0.6, 0.8), holds 1, and ramps down to 0 at the last sample; at 10 points or
        /// fewer it falls linearly from 1, so 4 points give 1, 0.75, 0.5, 0.25.
        /// </summary>
        public void InitShapingFilter(int numPointsWave)
        {
            shapingFilter = new double[numPointsWave];
            if (numPointsWave > 10)
            {
                for (int i = 0; i < 5; i++)
                    shapingFilter[i] = i / 5.0;
                for (int i = 5; i < numPointsWave - 5; i++)
                    shapingFilter[i] = 1.0;
                // For i = n - 5 the weight is 4/5 = 0.8 and for the last sample, i = n - 1, it is
                // 0, mirroring the opening ramp.
                for (int i = numPointsWave - 5; i < numPointsWave; i++)
                    shapingFilter[i] = (numPointsWave - 1 - i) / 5.0;
            }
            else
            {
                for (int i = 0; i < numPointsWave; i++)
                {
                    shapingFilter[i] = ((double)numPointsWave - i) / (double)numPointsWave;
                }
            }
        }

        /// <summary>
        /// Drops every array and the filter; Init must run again before StoreEventTimestamp or
        /// StoreContinuousBlock, which read array lengths without null checks.
        /// </summary>
        public void Clear()
        {
            this.SingleWireArray = null;
            this.TrodeArray = null;
            this.EventTimestampList = null;
            this.ContinuousChanArray = null;
            this.EventAndContinuousCounts = null;
            this.shapingFilter = null;
        }

        /// <summary>
        /// Frees waveform samples on every wire but keeps timestamps, unit IDs and counts of
        /// spikes; the loop runs to the header's spike channel count, which must not exceed
        /// SingleWireArray's length.
        /// </summary>
        public void PurgeWaveforms()
        {
            for (int i = 0; i < fhRef.NumSpikeChannels; i++)
            {
                if (this.SingleWireArray[i] != null)
                    this.SingleWireArray[i].PurgeWaveforms();
            }
        }

        /// <summary>
        /// Counts groups up to the last wire that has read any spike: if wire 5 is the highest with
        /// spikes and Trodalness is 4, (5 + 1) / 4 gives 1; no spikes on any wire gives 0 /
        /// Trodalness = 0.
        /// </summary>
        public int GetNumTrodes()
        {
            int numWiresFull = -1;
            for (int i = 0; i < this.SingleWireArray.Length; i++)
                if (this.SingleWireArray[i].NumTotalReadSpikes > 0)
                    numWiresFull = i;
            return (numWiresFull + 1) / this.Trodalness;
        }

        /// <summary>
        /// eventIndex is the array position found through the header's event ID map, not the event
        /// ID itself; positions out of range are ignored silently.
        /// </summary>
        public void StoreEventTimestamp(int eventIndex, long timestamp)
        {
            if (eventIndex < 0 || eventIndex >= EventTimestampList.Length)
                return;

            EventTimestampList[eventIndex].Timestamps.Add(timestamp);
        }

        /// <summary>
        /// Appends one block to a channel's list. Positions outside 0 to
        /// MAX_CHANNELS_IN_OFFLINE_DATA - 1 are dropped silently, while positions inside that range
        /// but past the channel array raise a message each time before being dropped.
        /// </summary>
        public void StoreContinuousBlock(int chanIndex, short channelID, int numsamples, long fileLoc, long timestamp, double adFreq, Int16[] dataPoints, Int16 maxValue, Int16 minValue)
        {
            if (chanIndex < 0 || chanIndex >= MAX_CHANNELS_IN_OFFLINE_DATA)
                return;

            if (chanIndex >= ContinuousChanArray.Length)
            {
                MessageBox.Show("Found LFP channel " + chanIndex + " that is higher than expected maximum " + ContinuousChanArray.Length + "\r\nWill not read");
                return;
            }

            ContinuousChanArray[chanIndex].blockArray.Add(new ContinuousBlockInfo(channelID, timestamp, numsamples, fileLoc, adFreq, dataPoints, maxValue, minValue));
        }

        /// <summary>
        /// Reads the tabulated block count, which AddContinuousBlockCount fills, not the length of
        /// blockArray; channelIndex must be below MAX_CHANNELS_IN_OFFLINE_DATA.
        /// </summary>
        public int GetNumSlowDataBlocks(int channelIndex)
        {
            return EventAndContinuousCounts.NumCountedContinuousBlocks[channelIndex];
        }

        /// <summary>
        /// Appends an event channel after the existing ones, so their positions do not change,
        /// starts it with room for 500 timestamps and raises the header's event channel count to
        /// match.
        /// </summary>
        public void AddEventChannel(int eventID)
        {
            int newChan = this.EventTimestampList.Length;
            Array.Resize(ref EventTimestampList, newChan + 1);
            EventTimestampList[newChan] = new EventListObject();
            EventTimestampList[newChan].EventID = eventID;
            EventTimestampList[newChan].Timestamps = new List<long>(500);
            fhRef.NumEventChannels = newChan + 1;
        }

        /// <summary>
        /// Computes each spike's two cluster coordinates for the chosen features and records the
        /// features as the channel's SortType1/2. PCA is recalculated from SelectWaveformsForPCA
        /// when asked (or for a group without components yet); otherwise the previous ones are kept.
        /// </summary>
        public void RecalculateClusters(TrodeGroupID group, bool recalculatePCA, DataStructuresBase.SortType sortType1, DataStructuresBase.SortType sortType2, bool useAllWaveforms)
        {
            // Returns without changes for a null group or an index outside TrodeArray.
            if (TrodeArray == null || group == null || group.TrodalGroupIndex < 0 || group.TrodalGroupIndex >= TrodeArray.Length)
                return;
            TrodalGroup tg = TrodeArray[group.TrodalGroupIndex];
            // The overloaded != compares group indices, so a new TrodeGroupID object with the same
            // index keeps the cached components.
            if (pcaGroup != group)
                recalculatePCA = true;
            pcaGroup = group;
            // Components are cached for at most four wires, the length of pca and pcaMean; wires
            // without stored waveforms are skipped and leave their slot as it was.
            for (int w = 0; w < tg.NumWires && w < pca.Length; w++)
            {
                SpikeChannel sc = tg.WireList[w];
                if (sc.Spikes == null || sc.numTotalStoredSpikeWaveforms == 0 || sc.Spikes[0].RawWaveform == null)
                    continue;
                int numWords = sc.Spikes[0].RawWaveform.Length;
                // The filter needs one weight per sample both for SelectWaveformsForPCA and for
                // the projection in GetSortValue.
                if (shapingFilter == null || shapingFilter.Length != numWords)
                    InitShapingFilter(numWords);
                if (recalculatePCA || pca[w] == null)
                {
                    // useAllWaveforms turns decimation off; otherwise roughly MAX_WAVES_FOR_PCA
                    // waves or more are taken, set by the integer stride.
                    sc.SelectWaveformsForPCA(!useAllWaveforms, shapingFilter);
                    ComputePCA(w, sc.WaveformsForPCA);
                }
            }
            // Sort points are computed once per spike index from the whole group and written to
            // that index on every wire, so all wires of a group plot the same coordinates; the
            // loop runs to the first wire's stored timestamp count.
            SpikeChannel first = tg.WireList[0];
            for (int i = 0; first.Spikes != null && i < first.numTotalStoredSpikeTimestamps; i++)
            {
                double s1 = GetSortValue(tg, i, sortType1), s2 = GetSortValue(tg, i, sortType2);
                foreach (SpikeChannel sc in tg.WireList)
                {
                    if (sc.Spikes == null || i >= sc.Spikes.Length || sc.Spikes[i] == null)
                        continue;
                    if (sc.Spikes[i].SpikeSortPoint == null)
                        sc.Spikes[i].SpikeSortPoint = new SortPoint(s1, s2);
                    else
                        sc.Spikes[i].SpikeSortPoint.SetValue(s1, s2);
                }
            }
            // Set after the points are updated, so each wire names the features its SortPoint
            // values were computed with.
            foreach (SpikeChannel sc in tg.WireList)
            {
                sc.SortType1 = sortType1;
                sc.SortType2 = sortType2;
            }
        }

        /// <summary>
        /// Centers the rows, one shaped waveform each, on their mean, forms the sample covariance
        /// X'X / (rows - 1) and keeps the eigenvectors of the two largest eigenvalues as a
        /// samples-by-2 matrix, column 0 being the first component. Fewer than two waveforms leave
        /// pca[wire] null, which makes the PCA sort values 0.
        /// </summary>
        void ComputePCA(int wire, double[,] waves)
        {
            pca[wire] = null;
            if (waves.GetLength(0) < 2)
                return;
            var x = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(waves);
            pcaMean[wire] = x.ColumnSums() / x.RowCount;
            for (int r = 0; r < x.RowCount; r++)
                x.SetRow(r, x.Row(r) - pcaMean[wire]);
            var evd = (x.TransposeThisAndMultiply(x) / (x.RowCount - 1)).Evd(MathNet.Numerics.LinearAlgebra.Symmetricity.Symmetric);
            // Eigenvalues come in ascending order, so the two largest components are the last two columns.
            int n = evd.EigenVectors.ColumnCount;
            // With a one-sample waveform n - 2 is clamped to 0, so both columns hold the same
            // vector.
            pca[wire] = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfColumnVectors(evd.EigenVectors.Column(n - 1), evd.EigenVectors.Column(Math.Max(0, n - 2)));
        }

        /// <summary>
        /// Returns one coordinate for the spike at index in the group. Time and voltage features
        /// read wire 0; cursor and PCA features take the wire and the cursor or component from the
        /// enum's distance to Cursor1A or PCA1A, and give 0 whenever the wire, spike, waveform or
        /// components are missing.
        /// </summary>
        double GetSortValue(TrodalGroup tg, int index, DataStructuresBase.SortType sortType)
        {
            int wire = 0, cursor = 0, component = -1;
            switch (sortType)
            {
                case DataStructuresBase.SortType.Timestamp:
                case DataStructuresBase.SortType.FileFilterRange:
                    // The file's time span is mapped onto the sort range, as the cluster plot marks the selected region.
                    long ticks = tg.WireList[0].Spikes[index].TimestampTicks;
                    return fhRef.LastTimestampTicks > 0 ? ticks / fhRef.LastTimestampTicks * SORT_POINT_RANGE : ticks;
                case DataStructuresBase.SortType.PeakVoltage:
                case DataStructuresBase.SortType.MinVoltage:
                    // Peak and minimum are taken in raw quanta over the first wire's whole
                    // waveform, without the shaping filter.
                    short[] wave = tg.WireList[0].Spikes[index].RawWaveform;
                    if (wave == null || wave.Length == 0)
                        return 0;
                    short extreme = wave[0];
                    foreach (short v in wave)
                        if (sortType == DataStructuresBase.SortType.PeakVoltage ? v > extreme : v < extreme)
                            extreme = v;
                    return extreme;
                case DataStructuresBase.SortType.Cursor1A: case DataStructuresBase.SortType.Cursor2A:
                case DataStructuresBase.SortType.Cursor1B: case DataStructuresBase.SortType.Cursor2B:
                case DataStructuresBase.SortType.Cursor1C: case DataStructuresBase.SortType.Cursor2C:
                case DataStructuresBase.SortType.Cursor1D: case DataStructuresBase.SortType.Cursor2D:
                    // Needs the eight cursor values to be consecutive in the order listed: an
                    // offset of 3 (Cursor2B) gives wire 1 and cursor 1.
                    int c = sortType - DataStructuresBase.SortType.Cursor1A;
                    wire = c / 2;
                    cursor = c % 2;
                    break;
                case DataStructuresBase.SortType.PCA1A: case DataStructuresBase.SortType.PCA2A:
                case DataStructuresBase.SortType.PCA1B: case DataStructuresBase.SortType.PCA2B:
                case DataStructuresBase.SortType.PCA1C: case DataStructuresBase.SortType.PCA2C:
                case DataStructuresBase.SortType.PCA1D: case DataStructuresBase.SortType.PCA2D:
                    // Same scheme for components: PCA2C is offset 5, giving wire 2 and component
                    // 1, the second largest.
                    int p = sortType - DataStructuresBase.SortType.PCA1A;
                    wire = p / 2;
                    component = p % 2;
                    break;
                default:
                    return 0;
            }
            if (wire >= tg.NumWires)
                return 0;
            Spike s = tg.WireList[wire].Spikes == null || index >= tg.WireList[wire].Spikes.Length ? null : tg.WireList[wire].Spikes[index];
            if (s == null || s.RawWaveform == null)
                return 0;
            if (component < 0)
            {
                // Cursor positions count from the threshold crossing, so the pre-threshold length
                // is added to reach the sample index; a position outside the waveform gives 0.
                int sample = tg.ChannelSortInfo.TimeCursor[wire, cursor] + tg.preSpikeSamples;
                return sample >= 0 && sample < s.RawWaveform.Length ? s.RawWaveform[sample] : 0;
            }
            // Components built from waveforms of another length, or not built at all, give 0
            // instead of a projection with mismatched lengths.
            if (pca[wire] == null || pca[wire].RowCount != s.RawWaveform.Length)
                return 0;
            double sum = 0;
            // Projects the shaped, mean-centered waveform on the chosen eigenvector, preparing the
            // input the same way ComputePCA did.
            for (int j = 0; j < s.RawWaveform.Length; j++)
                sum += (s.RawWaveform[j] * shapingFilter[j] - pcaMean[wire][j]) * pca[wire][j, component];
            return sum;
        }

        /// <summary>
        /// One wire's spikes in arrival order. Timestamps and waveforms are stored through separate
        /// counters into the same Spike slots, so the n-th waveform must belong to the n-th
        /// timestamp. Count arrays have 8 entries, index 0 for unsorted spikes and 1 upward for
        /// units.
        /// </summary>
        public class SpikeChannel
        {
            public Int32 ChannelID;
            /// <summary>
            /// StoreSpikeTimestamp leaves units outside 0 to 7 out of these counts but still adds
            /// them to NumTotalReadSpikes.
            /// </summary>
            public readonly int[] NumCountedSpikes = null;
            public readonly int[] NumCountedWaveforms = null;
            public int NumTotalReadSpikes = 0;
            public Spike[] Spikes = null;
            public double ElectrodeVoltsPerQuantum;
            /// <summary>
            /// Shaped waveforms chosen for PCA, one row per spike; rebuilt by SelectWaveformsForPCA
            /// and cleared by InitSpikeDataArrays and ClearAllData.
            /// </summary>
            public double[,] WaveformsForPCA;
            public int HighestSortUnit = 0;
            private bool errorShown = false;
            public DataStructuresBase.SortType SortType1;
            public DataStructuresBase.SortType SortType2;


            public readonly RasterData ChannelRasterData = new RasterData();
            /// <summary>
            /// Next slot for StoreSpikeTimestamp, and so the number of valid timestamps in Spikes,
            /// whose length may be larger.
            /// </summary>
            public int numTotalStoredSpikeTimestamps { get; private set; }
            /// <summary>
            /// Next slot for StoreSpikeWaveform; it can differ from the timestamp count, and
            /// Reclassify and PCA selection iterate up to this value.
            /// </summary>
            public int numTotalStoredSpikeWaveforms { get; private set; }
            public bool HaveCountedSpikes = false;
            public bool HaveStoredSpikeTimestamps = false;
            public bool HaveStoredSpikeWaveforms = false;
            public double ADfrequency { get; private set; }
            public int thresholdQuanta { get; private set; }
            public int NumPointsWaves = 0;
            public int NumPointsPreThreshold = 0;
            public Int16 Trodalness = 1;

            public SpikeChannel(int chanID, double electrodeVoltsPerQuantum, double adFrequency, int numPointsWaves, int numPointsPreThreshold)
            {
                ChannelID = chanID;
                NumCountedSpikes = new int[8];
                NumCountedWaveforms = new int[8];
                ElectrodeVoltsPerQuantum = electrodeVoltsPerQuantum;
                ADfrequency = adFrequency;
                NumPointsWaves = numPointsWaves;
                NumPointsPreThreshold = numPointsPreThreshold;
            }

            public void SetADfreq(double adFreq)
            {
                ADfrequency = adFreq;
            }

            public void SetThresholdQuanta(int t)
            {
                thresholdQuanta = t;
            }

            /// <summary>
            /// Allocates capacity empty spikes and resets both store counters and flags; counts per
            /// unit are left untouched. Returns bytes estimated as capacity * (4 + Spike.GetSize):
            /// 1000 spikes with 32-sample waves give 1000 * 104 = 104000.
            /// </summary>
            public long InitSpikeDataArrays(int capacity, int waveformSize)
            {
                long estimatedMemory = 0;

                HaveStoredSpikeTimestamps = false;
                HaveStoredSpikeWaveforms = false;
                numTotalStoredSpikeTimestamps = 0;
                numTotalStoredSpikeWaveforms = 0;

                Spikes = new Spike[capacity];
                for (int i = 0; i < capacity; i++)
                    Spikes[i] = new Spike();

                estimatedMemory += capacity * (4 + Spike.GetSize(waveformSize));
                WaveformsForPCA = null;
                return estimatedMemory;
            }

            /// <summary>
            /// Drops spikes and PCA input and zeroes every counter and histogram; with Spikes null,
            /// StoreSpikeTimestamp still counts a spike but only warns and stores nothing until
            /// InitSpikeDataArrays runs.
            /// </summary>
            public void ClearAllData()
            {
                Spikes = null;
                WaveformsForPCA = null;
                ClearSubunitCounts();
                ChannelRasterData.ClearAllHistograms();

                NumTotalReadSpikes = 0;
                numTotalStoredSpikeTimestamps = 0;
                numTotalStoredSpikeWaveforms = 0;
            }

            /// <summary>
            /// Resets unit counts, the highest unit and all raster histograms before a recount;
            /// stored spikes keep their unit IDs.
            /// </summary>
            public void ClearSubunitCounts()
            {
                this.ChannelRasterData.ClearAllHistograms();
                HighestSortUnit = 0;
                for (int i = 0; i < this.NumCountedSpikes.Length; i++)
                {
                    NumCountedSpikes[i] = 0;
                    NumCountedWaveforms[i] = 0;
                }
                errorShown = false;
            }

            /// <summary>
            /// Drops waveform arrays and waveform counts but keeps timestamps, unit IDs, sort
            /// points and the stored-waveform counter.
            /// </summary>
            public void PurgeWaveforms()
            {
                HaveStoredSpikeWaveforms = false;
                for (int i = 0; i < this.NumCountedWaveforms.Length; i++)
                {
                    NumCountedWaveforms[i] = 0;
                }
                if (Spikes == null)
                    return;
                foreach (Spike spike in Spikes)
                {
                    if (spike != null)
                    {
                        spike.RawWaveform = null;
                    }
                }
            }

            /// <summary>
            /// Unit 0 shows as '-', and units from 1 map to letters: 1 gives 'a', 3 gives 'c'.
            /// </summary>
            public char GetSpikeIDChar(int unitID)
            {
                if (unitID == 0)
                    return '-';
                return Convert.ToChar(Convert.ToInt16('a') + unitID - 1);
            }

            /// <summary>
            /// Builds a label with the unit's count, such as "unit b: 42" for unit 2 with
            /// longString or "unsorted: 17" for unit 0; unitID must fall within the 8-entry count
            /// array.
            /// </summary>
            public string GetSpikeCountString(int unitID, bool longString)
            {
                string txt;
                if (unitID == 0)
                {
                    txt = "unsorted: ";
                }
                else
                {
                    txt = Convert.ToChar(Convert.ToInt16('a') + unitID - 1).ToString() + ": ";
                    if (longString)
                        txt = "unit " + txt;
                }
                return txt + this.NumCountedSpikes[unitID].ToString();
            }

            /// <summary>
            /// Counts the spike, writes its time and unit to the next slot, then feeds the ISI
            /// histogram and cross-correlation. Counting happens before the null check, so totals
            /// still rise when no array is allocated.
            /// </summary>
            public void StoreSpikeTimestamp(short sortUnit, long timestampTicks, bool waveformPresent)
            {
                if (sortUnit >= 0 && sortUnit < this.NumCountedSpikes.Length)
                {
                    this.NumCountedSpikes[sortUnit]++;
                    if (waveformPresent)
                        this.NumCountedWaveforms[sortUnit]++;
                }
                NumTotalReadSpikes++;
                if (sortUnit > HighestSortUnit)
                    HighestSortUnit = sortUnit;

                if (Spikes == null)
                {
                    MessageBox.Show("Warning: no data array allocated to store spike timestamps");
                    return;
                }

                // Post-increment: ts is this spike's slot and the counter now points past it.
                int ts = this.numTotalStoredSpikeTimestamps++;
                if (ts >= Spikes.Length)
                {
                    if (!errorShown)
                    {
                        errorShown = true;
                    }
                    // Grows by half plus 100, so 1000 slots become 1600 and repeated appends do
                    // not resize each time.
                    Array.Resize(ref Spikes, Spikes.Length * 3 / 2 + 100);
                }

                if (Spikes[ts] == null)
                    Spikes[ts] = new Spike();

                Spike s = Spikes[ts];

                // A nonzero time in this slot means it was written before; the new spike is still
                // stored over it.
                if (s.TimestampTicks != 0)
                {
                    MessageBox.Show("This spike timestamp was already stored. This is probably due to a programming bug in SpikeSorter", "Warning");
                }

                // Out-of-order times only warn and the spike is kept, though the backward search
                // in the cross-correlation methods expects ascending times.
                if (ts > 0 && timestampTicks < Spikes[ts - 1].TimestampTicks)
                {
                    MessageBox.Show("Timestamps in channel " + ChannelID + " are not in chronological order. Timestamp " + ts + " has value " + timestampTicks + " which is less than previous timestamp " + Spikes[ts - 1].TimestampTicks + "\r\n\r\nChannel may not display correctly", "Warning");
                }
                s.TimestampTicks = timestampTicks;
                s.SortUnitID = sortUnit;
                // Invalidated spikes (unit -1) have no ISI histogram.
                if (sortUnit >= 0 && sortUnit < ChannelRasterData.isiHistogram.Length)
                    ChannelRasterData.isiHistogram[sortUnit].AddTimestampMilliseconds(s.TimestampTicks * 1000.0 / ADfrequency);

                // Must come after the time and unit are set, since it reads both from Spikes[ts].
                AddSpikeForCrossCorr(ts);
            }

            /// <summary>
            /// Copies up to nWords samples into the next waveform slot, reusing its array when the
            /// length already matches. With a shorter or null source, samples past its end keep
            /// what the reused array held, or zero in a new array.
            /// </summary>
            public unsafe void StoreSpikeWaveform(short sortUnit, Int16[] waveform, Int32 nWords)
            {
                if (Spikes == null)
                    return;

                int ts = this.numTotalStoredSpikeWaveforms++;
                if (ts >= Spikes.Length)
                {
                    if (!errorShown)
                    {
                        errorShown = true;
                    }
                    // This path doubles the length instead, but always grows to at least ts + 1
                    // so a zero-length array still gets a slot for the write to Spikes[ts].
                    Array.Resize(ref Spikes, Math.Max(Spikes.Length * 2, ts + 1));
                }
                if (Spikes[ts] == null)
                    Spikes[ts] = new Spike();

                Spike s = Spikes[ts];

                if (nWords > 0)
                {
                    if (s.RawWaveform == null || s.RawWaveform.Length != nWords)
                        s.RawWaveform = new Int16[nWords];
                    int wordsToCopy = waveform == null ? 0 : Math.Min(nWords, waveform.Length);
                    // Pinning both arrays lets the loop copy by pointer; a null source pins as a
                    // null pointer, which is never read because wordsToCopy is then 0.
                    fixed (Int16* w = waveform)
                    fixed (Int16* wdest = s.RawWaveform)
                    {
                        Int16* pRead = w;
                        Int16* pWrite = wdest;
                        for (int i = 0; i < wordsToCopy; i++)
                        {
                            *pWrite++ = *pRead++;
                        }
                    }
                }
            }

            /// <summary>
            /// Same pairing as AddSpikeForCrossCorr but over every stored spike, up to the stored
            /// timestamp count.
            /// </summary>
            public void CalculateCrossCorr()
            {
                for (int i = 0; i < numTotalStoredSpikeTimestamps; i++)
                {
                    Spike spike = Spikes[i];
                    // Unsorted (0) and invalid (negative) spikes take no part, either as the
                    // current spike or as an earlier one.
                    if (spike.SortUnitID <= 0)
                        continue;
                    if (i > 0)
                    {
                        int j = i - 1;
                        while (j >= 0)
                        {
                            Spike spikePrevious = Spikes[j];
                            if (spikePrevious.SortUnitID <= 0)
                            {
                                j--;
                                continue;
                            }
                            // Ticks to milliseconds: 20000 ticks at 40000 Hz give 500 ms, inside
                            // the 1000 ms window; the first sorted earlier spike more than 1000 ms
                            // back ends the search.
                            double diffMs = (spike.TimestampTicks - spikePrevious.TimestampTicks) / ADfrequency * 1000.0;
                            if (diffMs > 1000)
                                break;
                            ChannelRasterData.AddCrossCorr(spikePrevious.SortUnitID, spike.SortUnitID, diffMs);
                            j--;
                        }
                    }
                }
            }

            /// <summary>
            /// Pairs the newest spike with each earlier sorted spike at most 1000 ms before it,
            /// walking back from the newest; each pair adds (earlier unit, later unit, delay) to
            /// the raster data. Calling it for each index in turn yields the same pairs as
            /// CalculateCrossCorr.
            /// </summary>
            public void AddSpikeForCrossCorr(long latestAddedSpikeIndex)
            {
                Spike spike = Spikes[latestAddedSpikeIndex];
                if (spike.SortUnitID <= 0)
                    return;
                if (latestAddedSpikeIndex > 0)
                {
                    long j = latestAddedSpikeIndex - 1;
                    while (j >= 0)
                    {
                        Spike spikePrevious = Spikes[j];
                        if (spikePrevious.SortUnitID <= 0)
                        {
                            j--;
                            continue;
                        }
                        double diffMs = (spike.TimestampTicks - spikePrevious.TimestampTicks) * 1000.0 / ADfrequency;
                        if (diffMs > 1000)
                            break;
                        ChannelRasterData.AddCrossCorr(spikePrevious.SortUnitID, spike.SortUnitID, diffMs);
                        j--;
                    }
                }
            }

            /// <summary>
            /// Two passes over the stored waveforms: the first counts the rows decimation will keep
            /// so the matrix can be sized, the second fills them with shaped samples. Only spikes
            /// with unit 0 or higher are eligible, and every waveform must be as long as the first
            /// one.
            /// </summary>
            public void SelectWaveformsForPCA(bool allowDecimation, double[] shapingFilter)
            {
                if (numTotalStoredSpikeWaveforms <= 0 || Spikes == null || Spikes.Length == 0 || Spikes[0].RawWaveform == null)
                {
                    WaveformsForPCA = new double[0, 0];
                    return;
                }
                int decimate;
                // With decimation, 5000 or 4500 stored waves both give a stride of 2; fewer than
                // 2000 give 0, raised to 1 below, which keeps every wave.
                if (allowDecimation)
                    decimate = this.numTotalStoredSpikeWaveforms / MAX_WAVES_FOR_PCA;
                else
                    decimate = 1;
                if (decimate == 0)
                    decimate = 1;
                int decFrameSize = 0;
                int numWords = Spikes[0].RawWaveform.Length;
                int counter = 0;
                for (int i = 0; i < this.numTotalStoredSpikeWaveforms; i++)
                {
                    if (Spikes[i].SortUnitID >= 0)
                    {
                        counter++;
                        // Takes every decimate-th eligible spike: with a stride of 2 and eligible
                        // spikes 0, 1, 2, 3 it keeps 1 and 3.
                        if (counter >= decimate)
                        {
                            counter = 0;
                            decFrameSize++;
                        }
                    }
                }
                // The second pass repeats the counting rule exactly, so decFrameTotal ends equal
                // to decFrameSize and every row is filled.
                this.WaveformsForPCA = new double[decFrameSize, numWords];
                int decFrameTotal = 0;
                counter = 0;
                for (int i = 0; i < this.numTotalStoredSpikeWaveforms; i++)
                {
                    if (Spikes[i].SortUnitID >= 0)
                    {
                        counter++;
                        if (counter >= decimate)
                        {
                            counter = 0;
                            Int16[] words = Spikes[i].RawWaveform;
                            for (int j = 0; j < numWords; j++)
                            {
                                this.WaveformsForPCA[decFrameTotal, j] = words[j] * shapingFilter[j];
                            }
                            decFrameTotal++;
                        }
                    }
                }
            }


            /// <summary>
            /// Highest unit with a nonzero count, recomputed from the counts, or 0 when only
            /// unsorted spikes or none are counted; unlike the HighestSortUnit field it drops units
            /// whose count has fallen to 0.
            /// </summary>
            public int GetHighestSortUnit()
            {
                int maxSortUnit = 0;
                for (int sortID = 0; sortID < NumCountedSpikes.Length; sortID++)
                    if (NumCountedSpikes[sortID] > 0)
                        maxSortUnit = sortID;
                return maxSortUnit;
            }

            /// <summary>
            /// Copies identity, rate, counters, flags and sort features, then copies each stored
            /// spike into this channel's own Spike objects, reusing the array when it is long
            /// enough; per-unit counts, HighestSortUnit and raster data are not copied.
            /// </summary>
            public void CopyDataFrom(SpikeChannel sc)
            {
                ChannelID = sc.ChannelID;
                ElectrodeVoltsPerQuantum = sc.ElectrodeVoltsPerQuantum;
                ADfrequency = sc.ADfrequency;
                numTotalStoredSpikeTimestamps = sc.numTotalStoredSpikeTimestamps;
                numTotalStoredSpikeWaveforms = sc.numTotalStoredSpikeWaveforms;
                NumTotalReadSpikes = sc.NumTotalReadSpikes;
                HaveStoredSpikeTimestamps = sc.HaveStoredSpikeTimestamps;
                HaveStoredSpikeWaveforms = sc.HaveStoredSpikeWaveforms;
                SortType1 = sc.SortType1;
                SortType2 = sc.SortType2;
                if (Spikes == null || numTotalStoredSpikeTimestamps > Spikes.Length)
                {
                    Spikes = new Spike[numTotalStoredSpikeTimestamps];
                }
                for (int i = 0; i < numTotalStoredSpikeTimestamps; i++)
                {
                    if (Spikes[i] == null)
                        Spikes[i] = new Spike();
                    Spikes[i].CopyFrom(sc.Spikes[i]);
                }
            }

            /// <summary>
            /// Bytes estimated as stored timestamps times the per-spike size for the first spike's
            /// wave length: 500 spikes with 32 samples give 500 * 100 = 50000.
            /// </summary>
            public long GetSize()
            {
                if (Spikes == null || Spikes.Length == 0)
                    return 0;
                // A first spike without a waveform, such as in a purged channel, counts as zero
                // samples per wave.
                int wordsPerWave = (Spikes[0] == null || Spikes[0].RawWaveform == null) ? 0 : Spikes[0].RawWaveform.Length;
                return this.numTotalStoredSpikeTimestamps * Spike.GetSize(wordsPerWave);
            }
        }

        /// <summary>
        /// Identifies a group by its index. The ordering operators, subtraction and == all compare
        /// indices, so two objects for the same group are equal under ==.
        /// </summary>
        public class TrodeGroupID
        {
            protected int trodalGroupIndex = 0;
            protected int wireWithinTrode = 0;

            public TrodeGroupID() { }
            public TrodeGroupID(int TrodeGroupIDValue)
            {
                this.trodalGroupIndex = TrodeGroupIDValue;
            }

            public int TrodalGroupIndex
            {
                get
                {
                    return this.trodalGroupIndex;
                }
            }

            public void SetGroupIndex(int TrodeGroupIDValue)
            {
                this.trodalGroupIndex = TrodeGroupIDValue;
            }

            /// <summary>
            /// Difference of indices: group 5 minus group 2 gives 3.
            /// </summary>
            public static int operator -(TrodeGroupID id1, TrodeGroupID id2)
            {
                return id1.TrodalGroupIndex - id2.TrodalGroupIndex;
            }

            public static bool operator >(TrodeGroupID id1, TrodeGroupID id2)
            {
                return id1.TrodalGroupIndex > id2.TrodalGroupIndex;
            }

            public static bool operator >=(TrodeGroupID id1, TrodeGroupID id2)
            {
                return id1.TrodalGroupIndex >= id2.TrodalGroupIndex;
            }

            public static bool operator <(TrodeGroupID id1, TrodeGroupID id2)
            {
                return id1.TrodalGroupIndex < id2.TrodalGroupIndex;
            }

            public static bool operator <=(TrodeGroupID id1, TrodeGroupID id2)
            {
                return id1.TrodalGroupIndex <= id2.TrodalGroupIndex;
            }

            public static bool operator ==(TrodeGroupID id1, TrodeGroupID id2)
            {
                // Two nulls are equal, and a null and a non-null are not; no index is read from a
                // null.
                if (ReferenceEquals(id1, null))
                    return (ReferenceEquals(id2, null));
                if (ReferenceEquals(id2, null))
                    return false;
                return id1.TrodalGroupIndex == id2.TrodalGroupIndex;
            }

            public static bool operator !=(TrodeGroupID id1, TrodeGroupID id2)
            {
                return !(id1 == id2);
            }

            public override bool Equals(Object obj)
            {
                if (ReferenceEquals(obj, null))
                    return false;
                // An exact type test, so a WireID never Equals a TrodeGroupID, even with the same
                // group index, although == finds them equal.
                if (obj.GetType() != typeof(TrodeGroupID))
                    return false;

                return this.trodalGroupIndex == ((TrodeGroupID)obj).trodalGroupIndex;
            }

            public override string ToString()
            {
                return trodalGroupIndex.ToString();
            }
        }

        public class WireID : TrodeGroupID
        {
            private int trodalness;

            /// <summary>
            /// Splits an absolute wire number into group and position: wire 6 with trodalness 4
            /// gives group 1 and wire 2 within it, and GetWireIndex recombines them into 6.
            /// </summary>
            public WireID(int absoluteWireNumber, int trodalness)
            {
                this.trodalness = trodalness;
                this.trodalGroupIndex = absoluteWireNumber / trodalness;
                this.wireWithinTrode = absoluteWireNumber - (this.trodalGroupIndex * trodalness);
            }

            public int GetWireIndex()
            {
                return this.trodalGroupIndex * this.trodalness + this.wireWithinTrode;
            }
        }

        /// <summary>
        /// Wires recorded together whose spike indices line up: index i on every wire is one event,
        /// and Reclassify keeps unit IDs equal across wires at each index.
        /// </summary>
        public class TrodalGroup
        {
            public int NumWires = 1;
            public SpikeChannel[] WireList;
            public readonly SortInformationTrodalGroup ChannelSortInfo;

            public readonly int preSpikeSamples;
            public readonly int waveformSamples;

            /// <summary>
            /// Takes references to singleWireArray entries offset through offset + trodalness - 1,
            /// so changes through the group reach the same SpikeChannel objects the data array
            /// holds.
            /// </summary>
            public TrodalGroup(int trodalness, int offset, SpikeChannel[] singleWireArray, int preSpikeSamples, int waveformSamples)
            {
                NumWires = trodalness;
                WireList = new SpikeChannel[NumWires];
                for (int i = 0; i < NumWires; i++)
                    WireList[i] = singleWireArray[offset + i];
                ChannelSortInfo = new SortInformationTrodalGroup();
                this.preSpikeSamples = preSpikeSamples;
                this.waveformSamples = waveformSamples;
            }

            /// <summary>
            /// Builds new SpikeChannel objects holding copied spikes, whose waveform arrays are
            /// shared through Spike.CopyFrom, so sort edits on the copy leave the unit IDs in tg2
            /// unchanged.
            /// </summary>
            public TrodalGroup(TrodalGroup tg2)
            {
                NumWires = tg2.NumWires;
                WireList = new SpikeChannel[NumWires];
                for (int i = 0; i < NumWires; i++)
                {
                    WireList[i] = new SpikeChannel(0, tg2.WireList[i].ElectrodeVoltsPerQuantum, 0, tg2.WireList[i].NumPointsWaves, tg2.WireList[i].NumPointsPreThreshold);
                    WireList[i].CopyDataFrom(tg2.WireList[i]);
                }
                ChannelSortInfo = tg2.ChannelSortInfo;
                preSpikeSamples = tg2.preSpikeSamples;
                waveformSamples = tg2.waveformSamples;
            }

            /// <summary>
            /// Matches by ChannelID, not by position in the group.
            /// </summary>
            public bool ContainsWireID(int wireID)
            {
                foreach (SpikeChannel sc in WireList)
                    if (sc.ChannelID == wireID)
                        return true;
                return false;
            }

            /// <summary>
            /// For groups of two or more wires, walks every index up to the longest Spikes array
            /// length and invalidates indices whose timestamps differ from wire 0, returning false
            /// if any did. An index missing on wire 0 is invalidated without changing the result.
            /// </summary>
            public bool CheckTrodes()
            {
                if (NumWires <= 1)
                    return true;

                bool trodesOK = true;

                int NumSpikes = -1;
                for (int wireNum = 0; wireNum < NumWires; wireNum++)
                {
                    if (WireList[wireNum].Spikes != null)
                    {
                        int newNumSpikes = WireList[wireNum].Spikes.Length;
                        if (newNumSpikes > NumSpikes)
                        {
                            NumSpikes = newNumSpikes;
                        }
                    }
                }

                for (int spikeNum = 0; spikeNum < NumSpikes; spikeNum++)
                {
                    long timestamp = -1;
                    if (WireList[0].Spikes == null || spikeNum >= WireList[0].Spikes.Length || WireList[0].Spikes[spikeNum] == null)
                    {
                        Invalidate(spikeNum);
                    }
                    else
                    {
                        timestamp = WireList[0].Spikes[spikeNum].TimestampTicks;
                        for (int wireNum = 1; wireNum < NumWires; wireNum++)
                        {
                            Spike[] spikes = WireList[wireNum].Spikes;
                            // Indices past the end of a shorter wire's array are not compared.
                            if (spikeNum < spikes.Length && spikes[spikeNum].TimestampTicks != timestamp)
                            {
                                Invalidate(spikeNum);
                                trodesOK = false;
                                break;
                            }
                        }
                    }
                }

                return trodesOK;
            }

            /// <summary>
            /// Sets the unit to -1 on every wire that has this index and takes the spike out of its
            /// unit's counts; a count already at 0 is not lowered, and NumTotalReadSpikes falls
            /// only together with the spike count.
            /// </summary>
            public void Invalidate(int index)
            {
                for (int wire = 0; wire < NumWires; wire++)
                {
                    if (WireList[wire].Spikes == null || index >= WireList[wire].Spikes.Length)
                        continue;
                    Spike spike = WireList[wire].Spikes[index];
                    if (spike == null)
                        continue;
                    Int16 sortUnit = spike.SortUnitID;
                    if (sortUnit >= 0 && sortUnit < WireList[wire].NumCountedSpikes.Length)
                    {
                        if (WireList[wire].NumCountedSpikes[sortUnit] > 0)
                        {
                            WireList[wire].NumCountedSpikes[sortUnit]--;
                            WireList[wire].NumTotalReadSpikes--;
                        }
                        if (WireList[wire].NumCountedWaveforms[sortUnit] > 0)
                        {
                            WireList[wire].NumCountedWaveforms[sortUnit]--;
                        }
                    }
                    WireList[wire].Spikes[index].SortUnitID = -1;
                }
            }

            /// <summary>
            /// Sum of each wire's estimate from SpikeChannel.GetSize.
            /// </summary>
            public long GetSize()
            {
                long size = 0;
                for (int i = 0; i < NumWires; i++)
                {
                    size += WireList[i].GetSize();
                }
                return size;
            }

            /// <summary>
            /// Changes unit IDs of spikes on the selected wire that lie in the time range and, for
            /// Region or Intersect, inside the first sort polygon or across the intersect segment;
            /// each change is copied to the same index on every other wire. Counts, ISI histograms
            /// and cross-correlations are then rebuilt from all stored spikes, not just changed
            /// ones. Returns false when there is nothing to act on.
            /// </summary>
            public bool Reclassify(Int16 newUnitID, EventAggregator.UpdateType updateType, EventAggregator.WaveformIdentificationMethod updateRegion, TrackbarRange updateTimeRange, int wireNumber = 0)
            {
                if (WireList[wireNumber].Spikes == null || WireList[wireNumber].Spikes.Length == 0)
                {
                    MessageBox.Show("No spikes to sort");
                    return false;
                }

                {
                    switch (updateType)
                    {
                        case EventAggregator.UpdateType.Add:
                        case EventAggregator.UpdateType.Remove:
                        case EventAggregator.UpdateType.Invalidate:
                            // Add, Remove and Invalidate need the chosen selector to exist; with
                            // none drawn nothing changes and false is returned.
                            if (updateRegion == EventAggregator.WaveformIdentificationMethod.Region)
                            {
                                if (ChannelSortInfo.SortPolygonList.Count == 0)
                                    return false;
                            }
                            else if (updateRegion == EventAggregator.WaveformIdentificationMethod.Intersect)
                            {
                                if (ChannelSortInfo.IntersectionSegment == null)
                                    return false;
                            }
                            break;
                        case EventAggregator.UpdateType.DeleteUnit:
                            // Unit 0 holds unsorted spikes and cannot be deleted.
                            if (newUnitID <= 0)
                                return false;
                            break;
                        case EventAggregator.UpdateType.DeleteChannel:
                            // Empties every wire and returns at once, setting HaveCountedSpikes on
                            // each emptied wire.
                            EventAggregator.FileChanged = true;
                            foreach (SpikeChannel channel in WireList)
                            {
                                channel.ClearAllData();
                                channel.HaveCountedSpikes = true;
                            }
                            return true;
                    }

                    EventAggregator.FileChanged = true;

                    // Counts and histograms are zeroed here and rebuilt in the loop below, so that
                    // loop has to pass over every stored spike.
                    foreach (SpikeChannel channel in WireList)
                    {
                        channel.ClearSubunitCounts();
                    }

                    SpikeChannel selectedWire = WireList[wireNumber];
                    SpikeChannel firstWire = WireList[0];
                    for (int index = 0; index < selectedWire.numTotalStoredSpikeWaveforms; index++)
                    {
                        Spike spike = selectedWire.Spikes[index];
                        bool updateSpike = true;
                        if (updateTimeRange != null)
                        {
                            // Spikes before or after the range are not updated but are still
                            // counted.
                            if (spike.TimestampTicks < updateTimeRange.SelectedMinIndex)
                                updateSpike = false;
                            else if (spike.TimestampTicks > updateTimeRange.SelectedMaxIndex)
                                updateSpike = false;
                        }
                        if (updateSpike && updateRegion == EventAggregator.WaveformIdentificationMethod.Region)
                        {
                            // Invalid spikes are skipped entirely in Region and Intersect modes,
                            // including the copy to other wires and the recount; they carry no
                            // counts, so skipping leaves totals unchanged.
                            if (spike.SortUnitID < 0)
                                continue;
                            // Only the first polygon is tested, against the SortPoint set by
                            // RecalculateClusters, so the points must exist before a Region
                            // update.
                            updateSpike = ChannelSortInfo.SortPolygonList[0].IsInsidePolygon(spike.SpikeSortPoint.Sort1, spike.SpikeSortPoint.Sort2);
                        }
                        else if (updateSpike && updateRegion == EventAggregator.WaveformIdentificationMethod.Intersect)
                        {
                            if (spike.SortUnitID < 0)
                                continue;
                            // The segment test needs the pre-threshold length to place the
                            // waveform's samples in time.
                            updateSpike = ChannelSortInfo.IntersectionSegment.IntersectsWave(spike.RawWaveform, preSpikeSamples);
                        }

                        if (updateSpike)
                        {
                            switch (updateType)
                            {
                                case EventAggregator.UpdateType.Add:
                                    if (spike.SortUnitID == newUnitID)
                                        break;
                                    spike.SortUnitID = newUnitID;
                                    break;
                                case EventAggregator.UpdateType.Remove:
                                    if (spike.SortUnitID != newUnitID)
                                        break;
                                    spike.SortUnitID = 0;
                                    break;
                                case EventAggregator.UpdateType.Invalidate:
                                    spike.SortUnitID = -1;
                                    break;
                                // Revalidate returns invalid spikes to unsorted and leaves valid
                                // ones as they are.
                                case EventAggregator.UpdateType.Revalidate:
                                    if (spike.SortUnitID >= 0)
                                        break;
                                    spike.SortUnitID = 0;
                                    break;
                                // Deleting unit 2 moves its spikes to 0 and renumbers 3 to 2, 4 to
                                // 3 and so on, leaving unit 1 alone; invalid spikes skip the
                                // recount.
                                case EventAggregator.UpdateType.DeleteUnit:
                                    if (spike.SortUnitID < 0)
                                        continue;
                                    else if (spike.SortUnitID == newUnitID)
                                        spike.SortUnitID = 0;
                                    else if (spike.SortUnitID > newUnitID)
                                        spike.SortUnitID = (Int16)(spike.SortUnitID - 1);
                                    break;
                                case EventAggregator.UpdateType.DeleteChannel:
                                    spike.SortUnitID = -1;
                                    break;
                            }
                        }

                        foreach (SpikeChannel channel in WireList)
                        {
                            if (channel != selectedWire)
                            {
                                // Every other wire takes the selected wire's unit at this index,
                                // keeping the group's units in step.
                                channel.Spikes[index].SortUnitID = spike.SortUnitID;
                            }
                            if (spike.SortUnitID >= 0)
                            {
                                channel.NumCountedSpikes[spike.SortUnitID]++;
                                channel.NumCountedWaveforms[spike.SortUnitID]++;
                                if (spike.SortUnitID > channel.HighestSortUnit)
                                    channel.HighestSortUnit = spike.SortUnitID;
                            }
                        }
                        // ISI and cross-correlation are rebuilt only on the first wire, with its
                        // A/D rate: ticks * 1000 / rate gives milliseconds, so 80000 ticks at
                        // 40000 Hz is 2000 ms.
                        if (spike.SortUnitID >= 0)
                        {
                            firstWire.ChannelRasterData.isiHistogram[spike.SortUnitID].AddTimestampMilliseconds(spike.TimestampTicks * 1000.0 / firstWire.ADfrequency);
                            firstWire.AddSpikeForCrossCorr(index);
                        }
                    }
                    return true;
                }
            }

            /// <summary>
            /// Reads wire 0 only, since Reclassify keeps all wires' units equal.
            /// </summary>
            public int GetHighestSortUnit()
            {
                int high = WireList[0].GetHighestSortUnit();
                return high;
            }

            /// <summary>
            /// True only when every wire has stored waveforms.
            /// </summary>
            public bool HaveStoredSpikeWaveforms()
            {
                foreach (SpikeChannel channel in WireList)
                    if (!channel.HaveStoredSpikeWaveforms)
                        return false;
                return true;
            }

            /// <summary>
            /// Reuses the existing wires when their number matches, creating new ones only for
            /// empty slots, then copies each wire's data; ChannelSortInfo and the sample lengths
            /// are left as they were.
            /// </summary>
            public void CopyDataFrom(TrodalGroup tg2)
            {
                NumWires = tg2.NumWires;
                if (WireList == null || WireList.Length != NumWires)
                {
                    WireList = new SpikeChannel[NumWires];
                }
                for (int i = 0; i < NumWires; i++)
                {
                    if (WireList[i] == null)
                    {
                        SpikeChannel sc = tg2.WireList[i];
                        WireList[i] = new SpikeChannel(0, sc.ElectrodeVoltsPerQuantum, 0, sc.NumPointsWaves, sc.NumPointsPreThreshold);
                    }
                    WireList[i].CopyDataFrom(tg2.WireList[i]);
                }
            }
        }

        /// <summary>
        /// A spike's two plot coordinates from RecalculateClusters; GetSize counts the two doubles,
        /// 16 bytes.
        /// </summary>
        public class SortPoint
        {
            public double Sort1;
            public double Sort2;

            public SortPoint(double s1, double s2)
            {
                this.Sort1 = s1;
                this.Sort2 = s2;
            }

            public void SetValue(double s1, double s2)
            {
                this.Sort1 = s1;
                this.Sort2 = s2;
            }

            public static int GetSize()
            {
                return sizeof(double) * 2;
            }
        }


        /// <summary>
        /// One event on one wire: time in A/D ticks, unit (-1 invalid, 0 unsorted, 1 and up
        /// sorted), the waveform in raw quanta and its plot coordinates.
        /// </summary>
        public class Spike
        {
            public long TimestampTicks;
            public Int16 SortUnitID;
            public Int16[] RawWaveform;
            public SortPoint SpikeSortPoint;

            public Spike() { }

            /// <summary>
            /// Estimated bytes per spike: 4 + 8 + 8 + 16 for the SortPoint + 2 per sample, so 32
            /// samples give 100.
            /// </summary>
            public static int GetSize(int waveformSize)
            {
                return sizeof(Int32) + sizeof(Int64) + sizeof(Int64) + SortPoint.GetSize() + waveformSize * sizeof(Int16);
            }

            /// <summary>
            /// The waveform array is shared, not duplicated: sort edits never change it.
            /// </summary>
            public Spike CopyFrom(Spike s)
            {
                this.TimestampTicks = s.TimestampTicks;
                this.SortUnitID = s.SortUnitID;
                this.RawWaveform = s.RawWaveform;
                // A source without a sort point leaves this spike's point as it was, so a reused
                // Spike keeps its previous coordinates until RecalculateClusters runs.
                if (s.SpikeSortPoint != null)
                {
                    this.SpikeSortPoint = new SortPoint(s.SpikeSortPoint.Sort1, s.SpikeSortPoint.Sort2);
                }
                return this;
            }
        }

        /// <summary>
        /// Per-channel tallies of events, continuous blocks and continuous samples, indexed by
        /// channel position, each array MAX_CHANNELS_IN_OFFLINE_DATA long; the Valid flags start
        /// false and are cleared together with the counts.
        /// </summary>
        public class EventAndContinuousCountsTabulator
        {
            public bool EventCountsValid = false;
            public bool ContinuousCountsValid = false;

            public int[] NumCountedEvents = null;
            public int[] NumCountedContinuousBlocks = null;
            public int[] NumCountedContinuousSamples = null;

            public EventAndContinuousCountsTabulator()
            {
                this.ResetCounts();
            }

            public void ResetCounts()
            {
                EventCountsValid = false;
                NumCountedEvents = new int[MAX_CHANNELS_IN_OFFLINE_DATA];
                ContinuousCountsValid = false;
                NumCountedContinuousBlocks = new int[MAX_CHANNELS_IN_OFFLINE_DATA];
                NumCountedContinuousSamples = new int[MAX_CHANNELS_IN_OFFLINE_DATA];
            }

            /// <summary>
            /// Adds one block and its samples to the channel's totals; chanIndex must be below
            /// MAX_CHANNELS_IN_OFFLINE_DATA.
            /// </summary>
            public void AddContinuousBlockCount(int chanIndex, int numSamples)
            {
                NumCountedContinuousBlocks[chanIndex]++;
                NumCountedContinuousSamples[chanIndex] += numSamples;
            }
        }

        public class EventListObject
        {
            public Int32 EventID;
            public List<long> Timestamps;
        }

        /// <summary>
        /// One continuous channel's block list, which StoreContinuousBlock appends to in arrival
        /// order.
        /// </summary>
        public class ContinuousChannel
        {
            public bool Selected = true;
            public int ChannelID;
            public double SlowADfrequency;
            public long estimatedSamples;
            public List<ContinuousBlockInfo> blockArray;

            public ContinuousChannel(double adFrequency)
            {
                this.blockArray = new List<ContinuousBlockInfo>();
                this.SlowADfrequency = adFrequency;
            }

            /// <summary>
            /// Two bytes per estimated sample, so 1,000,000 samples need 2,000,000 bytes; 0 when
            /// Init found no count for the channel's ID.
            /// </summary>
            public long EstimateWaveformMemoryRequirement()
            {
                return estimatedSamples * sizeof(Int16);
            }
        }

        /// <summary>
        /// One block of continuous samples: where it starts in DAQ samples and in the file, its
        /// rate and its value range.
        /// </summary>
        public class ContinuousBlockInfo
        {
            public Int16 ChannelID;
            public long TimestampInDaqSamples;
            public int NumSamples;
            public Int16[] RawQuantizedValues;
            public long FileLocation;
            public double MaxSampleValueInBlock;
            public double MinSampleValueInBlock;
            public double SlowADfrequency;

            public ContinuousBlockInfo(Int16 chanID, long timestamp, Int32 numSamples, Int64 fileLoc, Double adFreq, Int16[] dataPoints, Int16 maxValue = Int16.MinValue, Int16 minValue = Int16.MaxValue)
            {
                this.ChannelID = chanID;
                this.TimestampInDaqSamples = timestamp;
                this.NumSamples = numSamples;
                this.FileLocation = fileLoc;
                this.SlowADfrequency = adFreq;
                // With no sample array the range is set inverted, min at 32767 and max at -32768,
                // so GetMaxAmplitude then returns 32768.
                if (dataPoints != null)
                {
                    this.RawQuantizedValues = dataPoints;
                    this.MaxSampleValueInBlock = maxValue;
                    this.MinSampleValueInBlock = minValue;
                }
                else
                {
                    this.MinSampleValueInBlock = 32767;
                    this.MaxSampleValueInBlock = -32768;
                }
            }

            /// <summary>
            /// Largest magnitude of the two extremes: max 1200 and min -3000 give 3000.
            /// </summary>
            public double GetMaxAmplitude()
            {
                return Math.Max(Math.Abs(MaxSampleValueInBlock), Math.Abs(MinSampleValueInBlock));
            }

            /// <summary>
            /// Estimated bytes per block: 2 + 8 + 4 + 8 + 16 + 8 + 2 = 48.
            /// </summary>
            public static int GetSize()
            {
                return sizeof(Int16) + sizeof(Int64) + sizeof(Int32) + sizeof(Double) + sizeof(Double) * 2 + sizeof(Int64) + sizeof(Int16);
            }
        }
    }


}
