/*
 * Holds one virtual channel's recording settings: DAQ gain and voltage range, crosspoint
 * reference, exclusion, which outputs are recorded, filter cutoffs and the spike-window time
 * cursors. Most property setters store a backing field and then call ChannelHub.UpdateChannel with
 * BoxIndex and VirtualChannelIndex, so the hub learns of the change. Under the free license,
 * channels with VirtualChannelIndex 4 or more read as not recording and cannot be included. The
 * USV mode preference swaps spike recording for all-filtered-sample recording in both
 * constructors, in SetDefaultConfiguration and in CopyFrom.
 */
using ClassLibraryShared;
using App;

namespace MiteVex.DataStructures {

    /// <summary>
    /// Two negative sentinels; GROUND's -1 matches the default of
    /// SoftwareReferenceVirtualChannelIndex.
    /// </summary>
    public class SoftwareReferenceConstants {
        public const int GROUND = -1;
        public const int AVERAGE = -2;
    }


    public class VirtualUnitInfo: SortInformationChannel {
        public int BoxIndex;
        public int VirtualChannelIndex;
        /// <summary>
        /// Backing field for DaqGain; CopyFrom writes it directly, so copying a gain does not
        /// notify the hub.
        /// </summary>
        double DaqGainingCore;
        public int SoftwareReferenceVirtualChannelIndex = -1;
        public double MaxDaqVoltage;
        public double MinDaqVoltage;
        ReferenceID referenceIdCore = ReferenceID.AnimalGround;
        bool excludeCore;
        bool recordSpikesCore;
        bool recordLfpCore;
        /// <summary>
        /// Starts true, so a new channel joins the average reference unless it is turned off.
        /// </summary>
        bool useForAverageReferenceCore = true;
        bool recordAllFilteredSamplesCore;
        /// <summary>
        /// Set only by the four-argument constructor and read through GetBankWithinBox.
        /// </summary>
        short bankWithinBoxCore;
        public bool UseLowCutFilter;
        public bool UseHighCutFilter;
        public bool UseLowCutFilterLfp;
        public bool UseHighCutFilterLfp;
        double lowCutFreqCore;
        int highCutFreqCore;
        double lowCutFreqLfpCore;
        int highCutFreqLfpCore;

        /// <summary>
        /// Leaves both indices at -1, so the DaqGain setter notifies the hub for (-1, -1). Filter
        /// flags and cutoffs keep their zero defaults until SetFilterDefaults runs.
        /// </summary>
        public VirtualUnitInfo() {
            this.BoxIndex = -1;
            this.VirtualChannelIndex = -1;
            this.DaqGain = 1;
            this.MaxDaqVoltage = 10; //volts
            this.MinDaqVoltage = -10; //volts

            //for USV mode, recordAllFilteredSamples defaults to true, for all other modes it is false
            if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode)) {
                this.recordSpikesCore = false;
                this.RecordAllFilteredSamples = true;
            }
            else {
                this.recordSpikesCore = true;
                this.RecordAllFilteredSamples = false;
            }
        }

        /// <summary>
        /// The voltage range is split evenly around zero: a range of 20 gives +10 and -10 volts.
        /// GetDevice must return a device for the box, since IsLft is called on it without a null
        /// check.
        /// </summary>
        public VirtualUnitInfo(int _boxIndex, int unitInBox, short _bankWithinBox, double maxVoltageRange) {
            this.BoxIndex = _boxIndex;
            this.VirtualChannelIndex = unitInBox;
            this.bankWithinBoxCore = _bankWithinBox;
            // BoxIndex and VirtualChannelIndex are assigned first, so this setter's hub
            // notification already targets the right channel.
            this.DaqGain = GetDefaultGain();
            this.MaxDaqVoltage = maxVoltageRange / 2; //volts
            this.MinDaqVoltage = -maxVoltageRange / 2; //volts
            this.ThresholdVoltage = -1E-5;

            //for USV mode, recordAllFilteredSamples defaults to true, for all other modes it is false
            if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode)) {
                this.recordSpikesCore = false;
                this.RecordAllFilteredSamples = true;
            }
            else {
                this.recordSpikesCore = true;
                this.RecordAllFilteredSamples = false;
            }

            //if this unit is in an LFT box, then we need to enable LFP filter settings by default.
            //otherwise, they'll be turned off, and subsequent loading of the filters for the entire
            //box could result in a poorly filtered LFP that doesn't actually reflect the individual's electrode's capabilities for recording lfp
            ChannelInfo device = ChannelHub.AppSession.GetDevice(_boxIndex);
            bool boxIsLft = device.IsLft();
            this.SetFilterDefaults(boxIsLft);
        }

        public double DaqGain {
            get { return this.DaqGainingCore; }
            set {
                this.DaqGainingCore = value;
                ChannelHub.UpdateChannel(this.BoxIndex, this.VirtualChannelIndex);
            }
        }

        static public string GetFormattedGainString(double value) {
            return Logger.FormatGain(value, 1, true);
        }

        public ReferenceID CrosspointReference {
            get { return this.referenceIdCore; }
            set {
                this.referenceIdCore = value;
                ChannelHub.UpdateChannel(this.BoxIndex, this.VirtualChannelIndex);
            }
        }

        public bool Exclude {
            get { return this.excludeCore; }
            set {
                // Acts only when the value changes. In the free version, channel 5 stays excluded
                // when set to false, while channel 2 becomes included; both hub calls follow
                // either way.
                if (value != this.excludeCore) {
                    if (Logger.License.IsFreeVersion && this.VirtualChannelIndex >= 4) {
                        //not allowed to include in free version
                        this.excludeCore = true;
                    }
                    else {
                        //change the member variable
                        this.excludeCore = value;
                    }

                    ChannelHub.UpdateChannel(this.BoxIndex, this.VirtualChannelIndex);
                    ChannelHub.UpdateChannelExclusion(this.BoxIndex, this.VirtualChannelIndex);
                }
            }
        }

        public bool RecordSpikes {
            get {
                // Only the reading is masked: a stored true still reads false here, while the
                // field keeps its value.
                if (Logger.License.IsFreeVersion && this.VirtualChannelIndex >= 4) {
                    return false;
                }
                return this.recordSpikesCore;
            }
            set {
                this.recordSpikesCore = value;
                ChannelHub.UpdateChannel(this.BoxIndex, this.VirtualChannelIndex);
            }
        }

        public bool RecordLfp {
            get {
                if (Logger.License.IsFreeVersion && this.VirtualChannelIndex >= 4) {
                    return false;
                }
                return this.recordLfpCore;
            }
            set {
                this.recordLfpCore = value;
                ChannelHub.UpdateChannel(this.BoxIndex, this.VirtualChannelIndex);
            }
        }

        public bool UseForAverageReference {
            get { return this.useForAverageReferenceCore; }
            set {
                this.useForAverageReferenceCore = value;
                ChannelHub.UpdateChannel(this.BoxIndex, this.VirtualChannelIndex);
            }
        }

        public bool RecordAllFilteredSamples {
            get {
                // Its setter, unlike the other record flags, stores the value without notifying
                // the hub.
                if (Logger.License.IsFreeVersion && this.VirtualChannelIndex >= 4) {
                    return false;
                }
                return this.recordAllFilteredSamplesCore;
            }
            set {
                this.recordAllFilteredSamplesCore = value;
            }
        }

        public bool Disabled {
            get {
                // In the free version, channels 4 and up always read as disabled, because all
                // three record getters return false for them.
                return this.Exclude || (!this.RecordSpikes && !this.RecordLfp && !this.RecordAllFilteredSamples);
            }
        }

        public double LowCutFreq {
            get { return this.lowCutFreqCore; }
            set {
                // Zero or negative cutoffs become 1 Hz, so 0 or -5 both store 1; the other three
                // cutoff setters below clamp the same way.
                if (value <= 0) {
                    this.lowCutFreqCore = 1;
                }
                else {
                    this.lowCutFreqCore = value;
                }
                ChannelHub.UpdateChannel(this.BoxIndex, this.VirtualChannelIndex);
            }
        }

        public int HighCutFreq {
            get { return this.highCutFreqCore; }
            set {
                if (value <= 0) {
                    this.highCutFreqCore = 1;
                }
                else {
                    this.highCutFreqCore = value;
                }
                ChannelHub.UpdateChannel(this.BoxIndex, this.VirtualChannelIndex);
            }
        }

        public double LowCutFreqLfp {
            get { return this.lowCutFreqLfpCore; }
            set {
                if (value <= 0) {
                    this.lowCutFreqLfpCore = 1;
                }
                else {
                    this.lowCutFreqLfpCore = value;
                }
                ChannelHub.UpdateChannel(this.BoxIndex, this.VirtualChannelIndex);
            }
        }

        public int HighCutFreqLfp {
            get { return this.highCutFreqLfpCore; }
            set {
                if (value <= 0) {
                    this.highCutFreqLfpCore = 1;
                }
                else {
                    this.highCutFreqLfpCore = value;
                }
                ChannelHub.UpdateChannel(this.BoxIndex, this.VirtualChannelIndex);
            }
        }

        public short GetBankWithinBox() {
            return this.bankWithinBoxCore;
        }

        /// <summary>
        /// Goes through the setters, so each assignment notifies the hub again; in the free
        /// version, Exclude = false leaves channels 4 and up excluded.
        /// </summary>
        public void SetDefaultConfiguration(bool useLftFilters) {
            this.DaqGain = GetDefaultGain();
            this.Exclude = false;
            this.RecordAllFilteredSamples = false;
            this.ThresholdVoltage = -25E-6;

            // On records LFP only and Off records spikes only; any other stored value leaves
            // RecordSpikes and RecordLfp as they were.
            ProgramPreferences.SwitchState experimentTypeCore = (ProgramPreferences.SwitchState) ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.DefaultExperimentType);
            if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode)) {
                this.RecordSpikes = false;
                this.RecordLfp = false;
                this.RecordAllFilteredSamples = true;
            }
            else {
                switch (experimentTypeCore) {
                    case ProgramPreferences.SwitchState.On:
                    this.RecordSpikes = false;
                    this.RecordLfp = true;
                    this.RecordAllFilteredSamples = false;
                    break;
                    case ProgramPreferences.SwitchState.Off:
                    this.RecordSpikes = true;
                    this.RecordLfp = false;
                    this.RecordAllFilteredSamples = false;
                    break;
                }
            }


            this.CrosspointReference = ReferenceID.AnimalGround;
            this.SoftwareReferenceVirtualChannelIndex = -1;

            this.SetFilterDefaults(useLftFilters);
        }

        /// <summary>
        /// The spike band of 300–6000 Hz is always enabled, while the 1–100 Hz LFP band is switched
        /// on only when the flag is true.
        /// </summary>
        public void SetFilterDefaults(bool useLfpFilters) {
            //filters are enabled, so we can still get a good measure of the signal-to-noise on a channel by computing its variance over time, even if the crosspoint configuration is something exotic
            this.UseLowCutFilter = true;
            this.UseHighCutFilter = true;
            this.UseLowCutFilterLfp = useLfpFilters;
            this.UseHighCutFilterLfp = useLfpFilters;
            this.LowCutFreq = 300; //Hz
            this.HighCutFreq = 6000; //Hz
            this.LowCutFreqLfp = 1; //Hz
            this.HighCutFreqLfp = 100; //Hz
        }

        public static double GetDefaultGain() {
            return 1;
        }

        /// <summary>
        /// The gain, reference, exclusion and average-reference values are copied through backing
        /// fields without notifying the hub, but the cutoffs go through setters that notify and
        /// clamp. TimeCursor is an array, so after this both objects share one array and a cursor
        /// clamp on one shows in the other. RecordAllFilteredSamples is not copied.
        /// </summary>
        public void CopyFrom(VirtualUnitInfo src) {
            this.DaqGainingCore = src.DaqGainingCore;

            this.ThresholdVoltage = src.ThresholdVoltage;
            this.SortPolygonList = src.SortPolygonList;
            this.TimeCursor = src.TimeCursor;
            this.UseLowCutFilter = src.UseLowCutFilter;
            this.UseHighCutFilter = src.UseHighCutFilter;
            this.LowCutFreq = src.LowCutFreq;
            this.HighCutFreq = src.HighCutFreq;
            this.referenceIdCore = src.referenceIdCore;
            this.SoftwareReferenceVirtualChannelIndex = src.SoftwareReferenceVirtualChannelIndex;
            this.useForAverageReferenceCore = src.useForAverageReferenceCore;
            this.excludeCore = src.excludeCore;
            // When the reset preference is on, this object keeps its own LFP filter settings
            // instead of the source's.
            if (!ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.ResetLfpFilterSettingsUponLaunch)) {
                this.UseLowCutFilterLfp = src.UseLowCutFilterLfp;
                this.UseHighCutFilterLfp = src.UseHighCutFilterLfp;
                this.LowCutFreqLfp = src.LowCutFreqLfp;
                this.HighCutFreqLfp = src.HighCutFreqLfp;
            }
            if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode)) {
                this.recordSpikesCore = false;
                this.recordLfpCore = false;
                //leave AllFiltered at true
            }
            else {
                this.recordSpikesCore = src.recordSpikesCore;
                this.recordLfpCore = src.recordLfpCore;
                //leave AllFiltered at false
            }
        }

        /// <summary>
        /// The two time cursors of the channel's spike window, in samples from the threshold
        /// crossing (the sorter's cursors are per wire of a trode).
        /// </summary>
        [System.Xml.Serialization.XmlElement("ChannelTimeCursor")]
        public new int[] TimeCursor = new int[2];

        /// <summary>
        /// Moves each cursor into the spike window of preSamples before and spikeSamples in all;
        /// true when both already lay inside it.
        /// </summary>
        public bool CheckCursorBounds(int preSamples, int spikeSamples) {
            bool inBounds = true;
            // For preSamples 10 and spikeSamples 32 the window is -10..21: a cursor at 25 moves to
            // 21, one at -15 moves to -10, and the method returns false.
            int min = -preSamples, max = spikeSamples - preSamples - 1;
            for (int i = 0; i < TimeCursor.Length; i++) {
                if (TimeCursor[i] < min || TimeCursor[i] > max) {
                    inBounds = false;
                    TimeCursor[i] = System.Math.Max(min, System.Math.Min(max, TimeCursor[i]));
                }
            }
            return inBounds;
        }

        /// <summary>
        /// Lets callers notify the hub after changing public fields such as the Use*Filter flags or
        /// SoftwareReferenceVirtualChannelIndex, whose assignments do not notify it.
        /// </summary>
        public void UpdateChannelManager() {
            ChannelHub.UpdateChannel(this.BoxIndex, this.VirtualChannelIndex);
        }
    }

}
