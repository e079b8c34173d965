/*
 * Keeps the program's settings in the current user's registry and in the local application data
 * folder, and answers questions about the fixed instrument software folder on the system drive.
 * Initialize opens or creates a company key under HKCU\Software and a product subkey below it,
 * fixes the config file paths, then LoadPreferences copies every registered boolean, integer and
 * path preference into the Value fields of the static tables, so later getters read memory.
 * Setters take syncRoot, write the registry and update memory unless the entry needs a restart.
 * Box, output and tick settings use separate lazily read caches. Initialize must run before any
 * member that touches a registry key.
 */
using App;
using Microsoft.Win32;
using MiteVex;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Threading;
using System.Windows.Forms;

namespace App
{
    static class ProgramPreferences
    {
        /// <summary>
        /// CompanyFolderName and ProductFolderName name the folder under local application data.
        /// ProductFolderName is also the registry subkey name. The company registry path in
        /// Initialize is a separate literal with the same text, so changing this constant alone
        /// does not move the registry key.
        /// </summary>
        public const string CompanyFolderName = "ZenbeRix";
        public const string DataFolderName = "NeuroPhysData";
        public const string ProductFolderName = "NeuroPhys";
        public const string ProductRelativePath = "ZenbeRix\\NeuroPhys";
        /// <summary>
        /// Upper bound for OutputCount, whose setter ignores larger values; it also caps the
        /// default of 16 through Math.Min.
        /// </summary>
        public const int MaxOutputs = 64;
        /// <summary>
        /// Returned by BoxCount whenever USVmode is enabled, in place of the stored box count.
        /// </summary>
        public const int UsvModeBoxCount = 4;
        /// <summary>
        /// Joined to MedPcFolder by plain concatenation, searched for in user.pas, and upper-cased
        /// for the include line that InstallMedPcFiles inserts.
        /// </summary>
        private const string HeaderFileName = "BraravexDLL.hed";
        private const string InstrumentFileName = "MPC2INST.DTA";
        /// <summary>
        /// Searched case-insensitively in the instrument file; the count follows it on the same
        /// line.
        /// </summary>
        private const string NumBoxesKey = "NUMBOXES";

        /// <summary>
        /// Keys into BooleanPreferences. A member with no entry there (PrunePlots, for one) always
        /// reads as disabled through IsEnabled and is ignored by SetBoolean.
        /// </summary>
        public enum PreferenceBoolean
        {
            AllowEnhancedCode,
            AllowSpikePlotResizing,
            AutodetectAmpPoweredOn,
            AutomaticallyStartEphys,
            CaseSensitiveVariables,
            DebugGraphics,
            GetNumBoxesFromMedPC,
            LevelNotToggle,
            PrunePlots,
            RejectClippedSpikes,
            ShowWarnings,
            SuppressDaqProcessing,
            UseThresholdInAllFilteredMode,
            UseUltraPreciseDaqTiming,
            USVmode,
            VerboseDiagnosticMode,
            ActivateDebuggingMessages,
            UsePort55002,
            ResetLfpFilterSettingsUponLaunch,
            ZeroOutReferences,
            AutomaticallyPurgeSelfOnlyReferences,
        }

        /// <summary>
        /// Keys into IntegerPreferences. DefaultFileFormat has no entry, so GetInteger and
        /// ReadInteger give 0 for it, and the members that index the table directly throw
        /// KeyNotFoundException.
        /// </summary>
        public enum PreferenceInteger
        {
            TargetEphysSampleRate,
            SlowTargetSampleRate,
            StartupConfigSource,
            AutoThresholdStandardDeviationsTimeTen,
            SpikeWaveMicroseconds,
            PreSpikeWaveMicroseconds,
            MedCodeScreenUpdateIntervalMilliseconds,
            SpikeEraseInterval,
            PulseDurationMicroseconds,
            PairedPulseIntervalMilliseconds,
            MaxExcessLatencyInAntidromicDetectionMicroseconds,
            AntidromicDescendingIncrementMicroseconds,
            DiagnosticType,
            SkewCalculateMilliseconds,
            DAQoffsetMilliseconds,
            PulseIntervalMilliseconds,
            DAQdiagnosticBufferSize,
            MainsLineFrequency,
            DefaultExperimentType,
            DefaultFileFormat,
            DisplayBufferDurationMilliseconds,
        }

        /// <summary>
        /// Groups preferences for display; None and DebugOnly have no text in CategoryDescriptions.
        /// </summary>
        public enum ProgramPreferenceCategory
        {
            None,
            Ephys,
            Editor,
            Behavior,
            NationalInstrumentsEphys,
            DebugOnly,
        }

        /// <summary>
        /// Covers only four categories, so a lookup for None or DebugOnly must use ContainsKey or
        /// TryGetValue rather than the indexer.
        /// </summary>
        public static Dictionary<ProgramPreferenceCategory, string> CategoryDescriptions = new Dictionary<ProgramPreferenceCategory, string>() {
            { ProgramPreferenceCategory.Ephys,                   "Advanced Electrophysiology settings" },
            { ProgramPreferenceCategory.NationalInstrumentsEphys, "Ephys settings for National Instruments devices" },
            { ProgramPreferenceCategory.Editor,                   "Script settings" },
            { ProgramPreferenceCategory.Behavior,                 "Behavior settings" } };

        public enum DiagnosticMetric
        {
            None2,
            BufferArrivalLatency,
            FilteringDuration,
            GraphicsDurationChannel0,
            AudioBufferFilledPercent,
            SpikeExtractLatency,
            TimerSliceDuration,
            OversampleCalculationDuration,
            AmplifierCheckDuration,
            SpikeExtractDuration,
            StoreOversampleFilterDuration,
            JagaQueueBacklog,
            JagaPacketsDiscarded,
            CpuLag,
            CallbackDuration
        }

        /// <summary>
        /// Holds one text for each of the fifteen DiagnosticMetric members, so the indexer finds a
        /// text for any defined member.
        /// </summary>
        public static Dictionary<DiagnosticMetric, string> DiagnosticDescriptions = new Dictionary<DiagnosticMetric, string>() {
            {               DiagnosticMetric.None2, "None" },
            {               DiagnosticMetric.BufferArrivalLatency, "Buffer arrival latency" },
            {               DiagnosticMetric.FilteringDuration, "Filtering duration" },
            {               DiagnosticMetric.GraphicsDurationChannel0, "Graphics duration for channel 0" },
            {               DiagnosticMetric.AudioBufferFilledPercent, "Audio buffer filled %" },
            {               DiagnosticMetric.SpikeExtractLatency, "Spike extract latency" },
            {               DiagnosticMetric.TimerSliceDuration, "Timer slice duration" },
            {               DiagnosticMetric.OversampleCalculationDuration, "Oversample calculation duration" },
            {               DiagnosticMetric.AmplifierCheckDuration, "Amplifier check duration" },
            {               DiagnosticMetric.SpikeExtractDuration, "Spike extract duration" },
            {               DiagnosticMetric.StoreOversampleFilterDuration, "Store, oversample, and filter duration" },
            {               DiagnosticMetric.JagaQueueBacklog, "JAGA queue backlog, milliseconds" },
            {               DiagnosticMetric.JagaPacketsDiscarded, "Total JAGA packets discarded" },
            {               DiagnosticMetric.CpuLag, "CPU lag, milliseconds" },
            {               DiagnosticMetric.CallbackDuration, "Callback duration" }
        };

        /// <summary>
        /// Values are distinct bits, so they combine with | in the tables and are tested with
        /// HasFlag. RequiresRestart makes SetBoolean and SetInteger leave the in-memory value
        /// unchanged and return true. SharedAcrossProducts sends loading and resetting to the
        /// company key instead of the product key.
        /// </summary>
        public enum PreferenceFlags // each value must be a power of 2
        {
            None3 = 0x0000,
            Advanced = 0x0001,
            RequiresRestart = 0x0002,
            Hidden = 0x0004,
            Internal = 0x0008,
            SharedAcrossProducts = 0x0010,
            Transient = 0x0020,
            Obsolete = 0x0040
        };

        /// <summary>
        /// Maps each registered switch to its registry value name, help text, default (1 on, 0 off)
        /// and flags. The registry name differs from the enum name in several entries. Renaming an
        /// enum member therefore keeps stored values, but changing the string leaves the old stored
        /// value unread. No entry here carries SharedAcrossProducts, so all of them resolve to the
        /// product key.
        /// </summary>
        public static Dictionary<PreferenceBoolean, PreferenceEntry> BooleanPreferences = new Dictionary<PreferenceBoolean, PreferenceEntry>() {
            { PreferenceBoolean.AutodetectAmpPoweredOn,             new PreferenceEntry("AutodetectAmpPoweredOn", "Autodetect whether preamplifier box is connected and powered on", 1, PreferenceFlags.Advanced, ProgramPreferenceCategory.NationalInstrumentsEphys) } ,
            { PreferenceBoolean.AutomaticallyStartEphys,            new PreferenceEntry("AutoStartEphys", "Start displaying live A/D samples at program launch", 0, PreferenceFlags.Advanced, ProgramPreferenceCategory.Ephys) } ,
            { PreferenceBoolean.RejectClippedSpikes,                new PreferenceEntry("RejectClippedSpikes", "Reject detected spikes if headstage voltage is saturated (these are often movement artifacts)", 1, PreferenceFlags.Advanced, ProgramPreferenceCategory.Ephys) },
            { PreferenceBoolean.UseThresholdInAllFilteredMode,      new PreferenceEntry("UseThresholdInAllFilteredMode", "If true, then \"all samples\" recording only records epochs where some sample exceeds threshold. Otherwise will record all samples.", 0, PreferenceFlags.Advanced, ProgramPreferenceCategory.Ephys) },
            { PreferenceBoolean.UseUltraPreciseDaqTiming,           new PreferenceEntry("UseUltraPreciseDaqTiming", "Obtain extreme timestamp precision by prospectively (instead of retrospectively) compensating for slight differences between DAQ and PC clock rates", 0, PreferenceFlags.Advanced | PreferenceFlags.RequiresRestart, ProgramPreferenceCategory.Ephys) },
            { PreferenceBoolean.USVmode,                            new PreferenceEntry("USVmode", "Ultrasonic vocalization (USV) mode: 4 stations recording all filtered samples at up to 125 kHz", 0, PreferenceFlags.Advanced | PreferenceFlags.RequiresRestart, ProgramPreferenceCategory.Ephys) },
            { PreferenceBoolean.UsePort55002,                       new PreferenceEntry("UsePort55003", "Use Ports 55002/55003 for JAGA16 (instead of 55000/50001)", 0, PreferenceFlags.Advanced, ProgramPreferenceCategory.Ephys) },
            { PreferenceBoolean.ActivateDebuggingMessages,          new PreferenceEntry("ActivateDebuggingMessages", "Turn on diagnostic messages for help with detailed troubleshooting.", 0, PreferenceFlags.Advanced, ProgramPreferenceCategory.Ephys) },
            { PreferenceBoolean.ResetLfpFilterSettingsUponLaunch,   new PreferenceEntry("ResetLfpUponLaunch", "Reset LFP filter settings to default whenever program is launched", 0, PreferenceFlags.Advanced, ProgramPreferenceCategory.Ephys)},
            { PreferenceBoolean.AutomaticallyPurgeSelfOnlyReferences,               new PreferenceEntry("AutoPurgeSelfOnlyRef", "Automatically purge references that are used only for self-reference. (Recommended)", 1, PreferenceFlags.Advanced, ProgramPreferenceCategory.NationalInstrumentsEphys)},
            { PreferenceBoolean.ZeroOutReferences,                  new PreferenceEntry("ZeroOutReferences", "Automatically zero-out reference wire signals. (Recommended, as it reduces noise)", 1, PreferenceFlags.Advanced, ProgramPreferenceCategory.NationalInstrumentsEphys)},
            { PreferenceBoolean.VerboseDiagnosticMode,              new PreferenceEntry("VerboseDiagnosticMode", "1 is true, 0 is false", 1, PreferenceFlags.None3, ProgramPreferenceCategory.Ephys) },
            { PreferenceBoolean.AllowEnhancedCode,                  new PreferenceEntry("EnhancedCode", "Use advanced Med-State Notation.  This enables new features, such as long variable names, that might be available in future generations of MED-PC.", 0, PreferenceFlags.None3, ProgramPreferenceCategory.Editor) },
            { PreferenceBoolean.LevelNotToggle,                     new PreferenceEntry("LevelInsteadOfToggle", "MSN code responds to input level instead of toggle (superseded by RT and RL inputs)", 0, PreferenceFlags.None3, ProgramPreferenceCategory.Editor) },
            { PreferenceBoolean.ShowWarnings,                       new PreferenceEntry("ShowWarnings", "Show warnings if USB hardware not found", 0, PreferenceFlags.Advanced, ProgramPreferenceCategory.Behavior) },
            { PreferenceBoolean.GetNumBoxesFromMedPC,               new PreferenceEntry("GetNumBoxesFromMedPC", "Attempt to determine number of operant chambers by reading Med PC configuration", 1, PreferenceFlags.None3, ProgramPreferenceCategory.None) },
            { PreferenceBoolean.DebugGraphics,                      new PreferenceEntry("DebugGraphics", "Flag that suppresses some graphics, for profiling and optimizing purposes", 0, PreferenceFlags.None3, ProgramPreferenceCategory.DebugOnly) },
            { PreferenceBoolean.SuppressDaqProcessing,              new PreferenceEntry("NoDaqProcessing", "Suppress all DAQ processing, i.e. ephys data sort, filter, and spike extraction, for profiling purposes", 0, PreferenceFlags.None3, ProgramPreferenceCategory.DebugOnly) },
            { PreferenceBoolean.AllowSpikePlotResizing,             new PreferenceEntry("AllowPlotResizing", "Show resize grip in lower right of plot windows", 0, PreferenceFlags.RequiresRestart, ProgramPreferenceCategory.DebugOnly) },
            { PreferenceBoolean.CaseSensitiveVariables,             new PreferenceEntry("CaseSensitiveVariables", "Use case-sensitive Med-State Notation variables", 0, PreferenceFlags.None3, ProgramPreferenceCategory.DebugOnly) }};

        /// <summary>
        /// Same layout as BooleanPreferences, but Value is any 32-bit integer read from a DWORD.
        /// Defaults apply when the value is absent and after ResetPreferences. No entry passes
        /// maxValue, and nothing in this class checks MaxValue. None of these entries carries
        /// SharedAcrossProducts.
        /// </summary>
        public static Dictionary<PreferenceInteger, PreferenceEntry> IntegerPreferences = new Dictionary<PreferenceInteger, PreferenceEntry>() {
            { PreferenceInteger.StartupConfigSource,                        new PreferenceEntry("StartupConfigSource", "Startup configuration source: 0 = previous config, 1 = default config, 2 = file", 0, PreferenceFlags.None3, ProgramPreferenceCategory.None) },
            { PreferenceInteger.AutoThresholdStandardDeviationsTimeTen,     new PreferenceEntry("AutoThresholdStandardDeviationsTimesTen", "Autothreshold level in standard deviations", -25, PreferenceFlags.Advanced | PreferenceFlags.Hidden | PreferenceFlags.Internal, ProgramPreferenceCategory.Ephys) },
            { PreferenceInteger.DisplayBufferDurationMilliseconds,          new PreferenceEntry("DisplayBufferDuration", "Duration of display buffer (milliseconds)", 50, PreferenceFlags.Advanced | PreferenceFlags.RequiresRestart, ProgramPreferenceCategory.Ephys) },
            { PreferenceInteger.TargetEphysSampleRate,                      new PreferenceEntry("EphysSampleRate", "Target sample rate (Hertz) for ephys data acquisition.  Actual achieved sample rate may be lower - see diagnostic log for true value.", 40000, PreferenceFlags.Advanced | PreferenceFlags.RequiresRestart, ProgramPreferenceCategory.Ephys) },
            { PreferenceInteger.MainsLineFrequency,                         new PreferenceEntry("MainsLineFrequency", "-not autopopulated-", 0, PreferenceFlags.None3, ProgramPreferenceCategory.Ephys) },
            { PreferenceInteger.PreSpikeWaveMicroseconds,                   new PreferenceEntry("PreSpikeWaveMicroseconds", "Duration of recorded spikes prior to threshold (microseconds)", 200, PreferenceFlags.Advanced | PreferenceFlags.RequiresRestart, ProgramPreferenceCategory.Ephys) },
            { PreferenceInteger.SlowTargetSampleRate,                       new PreferenceEntry("SlowTargetSampleRate", "Target sample rate (Hertz) for LFP acquisition.  Actual achieved sample rate may be slightly different.", 1000, PreferenceFlags.Advanced | PreferenceFlags.RequiresRestart, ProgramPreferenceCategory.Ephys) },
            { PreferenceInteger.SpikeEraseInterval,                         new PreferenceEntry("SpikeEraseInterval", "Duration between erasing of spikes on screen (milliseconds)", 2000, PreferenceFlags.Advanced, ProgramPreferenceCategory.Ephys) },
            { PreferenceInteger.SpikeWaveMicroseconds,                      new PreferenceEntry("SpikeWaveMicroseconds", "Duration of recorded spikes (microseconds)", 800, PreferenceFlags.Advanced | PreferenceFlags.RequiresRestart, ProgramPreferenceCategory.Ephys) },
            { PreferenceInteger.AntidromicDescendingIncrementMicroseconds,  new PreferenceEntry("AntidromicDescendingIncrementMicrosec", "Antidromic descending increment, microsec", 200, PreferenceFlags.Advanced, ProgramPreferenceCategory.Ephys) },
            { PreferenceInteger.MaxExcessLatencyInAntidromicDetectionMicroseconds, new PreferenceEntry("MaxExcessAntidromicLatencyMicrosec", "Max allowed delay in spike detection for antidromic stim, microsec", 2000, PreferenceFlags.Advanced, ProgramPreferenceCategory.Ephys) },
            { PreferenceInteger.MedCodeScreenUpdateIntervalMilliseconds,    new PreferenceEntry("ScreenUpdateRate", "How many milliseconds between update of screen text, program states, etc (recommend 50ms)", 50 , PreferenceFlags.Advanced, ProgramPreferenceCategory.Behavior) },
            { PreferenceInteger.PairedPulseIntervalMilliseconds,            new PreferenceEntry("PairedPulseInterval", "Paired pulse interval, in milliseconds", 10, PreferenceFlags.None3, ProgramPreferenceCategory.Ephys) },
            { PreferenceInteger.PulseIntervalMilliseconds,                  new PreferenceEntry("SyncPulseMilliseconds", "How many milliseconds between sync pulse generation", 100, PreferenceFlags.None3, ProgramPreferenceCategory.Ephys) },
            { PreferenceInteger.PulseDurationMicroseconds,                  new PreferenceEntry("PulseDurationMicroseconds", "Stimulation pulse width, in microseconds", 500, PreferenceFlags.None3, ProgramPreferenceCategory.Ephys) },
            { PreferenceInteger.DAQoffsetMilliseconds,                      new PreferenceEntry("DAQoffset", "milliseconds by which DAQ clock is out of date", 0, PreferenceFlags.Advanced, ProgramPreferenceCategory.DebugOnly) },
            { PreferenceInteger.DiagnosticType,                             new PreferenceEntry("DiagnosticType", "-1 = none, 0 = callback duration, 1 = buffer latency, 2 = filter duration, 3 = graphics duration, 4 = audio fraction full, 5 = spike extraction latency, 6 = Timer Slice Duration, 7 = Oversample Duration, 8 = Amplifier Check duration, 9 = ExtractSpikesDuration, 10 = Store, Oversample and Filter duration", 1, PreferenceFlags.Advanced | PreferenceFlags.Hidden, ProgramPreferenceCategory.DebugOnly) },
            { PreferenceInteger.SkewCalculateMilliseconds,                  new PreferenceEntry("SkewCalculateMilliseconds", "How many ms between DAQ clock skew calculations (recommend 200)?", 200, PreferenceFlags.Advanced, ProgramPreferenceCategory.Ephys) },
            { PreferenceInteger.DAQdiagnosticBufferSize,                    new PreferenceEntry("DAQ_diagnosticBufferSize", "# of samples in DAQ diagnostic buffer", 500, PreferenceFlags.None3, ProgramPreferenceCategory.Ephys) },
            { PreferenceInteger.DefaultExperimentType,                      new PreferenceEntry("Default experiment type: 0 = Spike, 1 = EEG/LFP", "Experiment type", 0, PreferenceFlags.None3, ProgramPreferenceCategory.Ephys) },
        };

        /// <summary>
        /// Every member has an entry in PathPreferences, so GetPath returns null only for values
        /// outside the enum.
        /// </summary>
        public enum PathPreference
        {
            DefaultConfigFile,
            DataFolder,
            EphysDataFolder,
            WidebandFolder,
            TestWaveformFilename
        }

        /// <summary>
        /// One registered preference. Value holds the figure in effect this session and stays zero
        /// until LoadPreferences fills it. DefaultValue is the fallback for a missing or unreadable
        /// registry value, and RegistryName is the value name under the chosen key.
        /// </summary>
        public class PreferenceEntry
        {
            public string Description; public int Value; public int DefaultValue; public string RegistryName; public PreferenceFlags Flags; public ProgramPreferenceCategory Category; public int MaxValue = int.MaxValue;
            public PreferenceEntry(string registryName, string description, int defaultValue, PreferenceFlags flags, ProgramPreferenceCategory category, int maxValue = int.MaxValue)
            {
                this.RegistryName = registryName;
                this.Description = description;
                this.DefaultValue = defaultValue;
                this.Flags = flags;
                this.Category = category;
                this.MaxValue = maxValue;
            }
        }

        /// <summary>
        /// String-valued counterpart of PreferenceEntry with no category or maximum; Value stays
        /// null until LoadPreferences runs.
        /// </summary>
        public class PathPreferenceEntry
        {
            public string Description; public string Value; public string DefaultValue; public string RegistryName; public PreferenceFlags Flags;
            public PathPreferenceEntry(string registryName, string description, string defaultValue, PreferenceFlags flags)
            {
                this.RegistryName = registryName;
                this.Description = description;
                this.DefaultValue = defaultValue;
                this.Flags = flags;
            }
        }

        /// <summary>
        /// The three data folders default to DataFolderName under the user's Documents folder, the
        /// same folder EnsureDataFolder creates, and they carry SharedAcrossProducts. These
        /// defaults are computed once, when the static tables are built.
        /// </summary>
        public static Dictionary<PathPreference, PathPreferenceEntry> PathPreferences = new Dictionary<PathPreference, PathPreferenceEntry>() {
            { PathPreference.DefaultConfigFile, new PathPreferenceEntry("DefaultConfigFile", "Default configuration file", "", PreferenceFlags.None3) },
            { PathPreference.DataFolder, new PathPreferenceEntry("DataFolder", "Folder where behavior session data is stored", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), DataFolderName), PreferenceFlags.SharedAcrossProducts) },
            { PathPreference.EphysDataFolder, new PathPreferenceEntry("EphysDataFolder", "Folder where ephys session data is stored", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), DataFolderName), PreferenceFlags.SharedAcrossProducts) },
            { PathPreference.WidebandFolder, new PathPreferenceEntry("WidebandFolder", "Folder where raw ephys data files are stored", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), DataFolderName), PreferenceFlags.SharedAcrossProducts) },
            { PathPreference.TestWaveformFilename, new PathPreferenceEntry("TestWaveformFilename", "WAV file used to generate test waveform", "test.wav", PreferenceFlags.None3) }
        };


        /// <summary>
        /// Opened by Initialize and kept open for the process. ResetPreferences swaps productKey
        /// for a fresh handle, so code here must read the field each time rather than keep a copy.
        /// </summary>
        static RegistryKey currentUserKey;  // CurrentUser
        static RegistryKey companyKey;  // company key under Software
        static RegistryKey productKey;  // product key under the company key

        /// <summary>
        /// Mirrors the registry value FirstRun, which Initialize reads once; an absent value counts
        /// as a first run because the read defaults to 1.
        /// </summary>
        private static bool firstRun = false;
        static string startupDirectory;
        static string configFile;
        static string daqMapFile;
        static string deviceMapFile;

        /// <summary>
        /// Guards the compare-then-write sequence in SetBoolean, SetInteger,
        /// SetIntegerWithoutRestartFlag and SetPath so two threads cannot interleave a change. The
        /// getters and cached properties do not take it.
        /// </summary>
        static object syncRoot = new object();

        /// <summary>
        /// Fixed at 32 slots; nothing in this class reads or writes them.
        /// </summary>
        public static bool[] BoxFlags = new bool[32];
        /// <summary>
        /// Returned by GetScreenUpdateMs. It is not tied to the registry or to the ScreenUpdateRate
        /// preference.
        /// </summary>
        public static int ScreenUpdateMilliseconds = 50;

        public static bool FirstRun  // first run of the program
        {
            get { return firstRun; }
            // Persists the flag as 1 or 0 before updating the field, so it needs the productKey
            // opened by Initialize.
            set { productKey.SetValue("FirstRun", value ? 1 : 0); firstRun = value; }
        }

        public static void Initialize()
        {
            // A non-null productKey means Initialize already ran, so a second call leaves the
            // loaded values and caches as they are.
            if (productKey != null)
                return;

            // Captured first because SetFileNames may save it as the launch working folder, and
            // IsHeaderCurrent and InstallMedPcFiles look for the bundled header under it.
            startupDirectory = System.IO.Directory.GetCurrentDirectory();

            var settings = MiteVex.Properties.Settings.Default;

            currentUserKey = Registry.CurrentUser;
            // OpenSubKey returns null for a missing key, which selects CreateSubKey. Both paths
            // give a writable handle, which the setters need.
            if (currentUserKey.OpenSubKey("Software\\ZenbeRix", true) == null)
                companyKey = currentUserKey.CreateSubKey("Software\\ZenbeRix", RegistryKeyPermissionCheck.ReadWriteSubTree);
            else
                companyKey = currentUserKey.OpenSubKey("Software\\ZenbeRix", true);

            if (companyKey.OpenSubKey(ProgramPreferences.ProductFolderName, true) == null)
                productKey = companyKey.CreateSubKey(ProgramPreferences.ProductFolderName, RegistryKeyPermissionCheck.ReadWriteSubTree);
            else
                productKey = companyKey.OpenSubKey(ProgramPreferences.ProductFolderName, true);

            // The cast expects a DWORD; an absent value reads as 1 and therefore as a first run.
            firstRun = (Int32)productKey.GetValue("FirstRun", 1) > 0;

            SetFileNames();
            // Runs last because it reads through both keys opened above.
            LoadPreferences();
        }

        public static bool IsFlagSet(PreferenceInteger preference, PreferenceFlags flag)
        {
            PreferenceEntry entry = IntegerPreferences[preference];
            return entry.Flags.HasFlag(flag);
        }

        /// <summary>
        /// For each table entry the stored value is read with the entry's default. A value of the
        /// wrong registry type makes the cast throw; the catch deletes that value and uses the
        /// default, so the next load finds nothing stored for it. Example: if AutoStartEphys was
        /// saved as the string "1", the cast fails, the value is deleted, and
        /// AutomaticallyStartEphys reads 0.
        /// </summary>
        public static void LoadPreferences()
        {
            LoadCachedValues();
            foreach (KeyValuePair<PreferenceBoolean, PreferenceEntry> booleanPair in BooleanPreferences)
            {
                string name = booleanPair.Value.RegistryName;
                RegistryKey key;
                // SharedAcrossProducts entries live under the company key so other products can
                // read them.
                if (booleanPair.Value.Flags.HasFlag(PreferenceFlags.SharedAcrossProducts))
                    key = companyKey;
                else
                    key = productKey;
                Int32 defaultValue = booleanPair.Value.DefaultValue;
                try
                {
                    // GetValue returns the default when the value is absent; a DWORD comes back as
                    // Int32, so only a wrongly typed stored value reaches the catch.
                    booleanPair.Value.Value = (Int32)key.GetValue(name, defaultValue);
                }
                catch
                {
                    // The overload without a second argument throws for a missing value, but the
                    // catch is reached only when the value exists, since an absent value yields
                    // the int default.
                    key.DeleteValue(name);
                    booleanPair.Value.Value = defaultValue;
                }
            }

            foreach (KeyValuePair<PreferenceInteger, PreferenceEntry> integerPair in IntegerPreferences)
            {
                string name = integerPair.Value.RegistryName;
                Int32 defaultValue = integerPair.Value.DefaultValue;
                RegistryKey key;
                if (integerPair.Value.Flags.HasFlag(PreferenceFlags.SharedAcrossProducts))
                    key = companyKey;
                else
                    key = productKey;
                try
                {
                    integerPair.Value.Value = (Int32)key.GetValue(name, defaultValue);
                }
                catch
                {
                    key.DeleteValue(name);
                    integerPair.Value.Value = defaultValue;
                }
            }

            foreach (KeyValuePair<PathPreference, PathPreferenceEntry> pathPair in PathPreferences)
            {
                string name = pathPair.Value.RegistryName;
                string defaultValue = pathPair.Value.DefaultValue;
                RegistryKey key;
                if (pathPair.Value.Flags.HasFlag(PreferenceFlags.SharedAcrossProducts))
                    key = companyKey;
                else
                    key = productKey;
                try
                {
                    // Path values must be strings; any other stored type makes the cast throw and
                    // is replaced by the default.
                    pathPair.Value.Value = (String)productKey.GetValue(name, defaultValue);
                }
                catch
                {
                    productKey.DeleteValue(name);
                    pathPair.Value.Value = defaultValue;
                }
            }
        }

        /// <summary>
        /// Restores defaults. It removes the cached box values, deletes the whole product subkey
        /// and recreates it empty, then reloads the caches and sets every table entry's Value back
        /// to its default. The false arguments make missing subkeys and values no error. The
        /// FirstRun value disappears with the subkey, so the next Initialize reads it as 1.
        /// </summary>
        public static void ResetPreferences()
        {
            DeleteCachedValues();
            companyKey.DeleteSubKey(ProgramPreferences.ProductFolderName, false);
            productKey = companyKey.CreateSubKey(ProgramPreferences.ProductFolderName, RegistryKeyPermissionCheck.ReadWriteSubTree);
            // Runs after the subkey is recreated, so every cache takes its default; for example,
            // NumOutputs becomes 16.
            LoadCachedValues();

            foreach (KeyValuePair<PreferenceBoolean, PreferenceEntry> booleanPair in BooleanPreferences)
            {
                string name = booleanPair.Value.RegistryName;
                RegistryKey key;
                if (booleanPair.Value.Flags.HasFlag(PreferenceFlags.SharedAcrossProducts))
                    key = companyKey;
                else
                    key = productKey;
                Int32 defaultValue = booleanPair.Value.DefaultValue;
                key.DeleteValue(name, false);
                // Memory is reset even for RequiresRestart entries, so the defaults take effect in
                // this session.
                booleanPair.Value.Value = defaultValue;
            }
            foreach (KeyValuePair<PreferenceInteger, PreferenceEntry> integerPair in IntegerPreferences)
            {
                string name = integerPair.Value.RegistryName;
                Int32 defaultValue = integerPair.Value.DefaultValue;
                RegistryKey key;
                if (integerPair.Value.Flags.HasFlag(PreferenceFlags.SharedAcrossProducts))
                    key = companyKey;
                else
                    key = productKey;
                key.DeleteValue(name, false);
                integerPair.Value.Value = defaultValue;
            }

            foreach (KeyValuePair<PathPreference, PathPreferenceEntry> pathPair in PathPreferences)
            {
                string name = pathPair.Value.RegistryName;
                string defaultValue = pathPair.Value.DefaultValue;
                RegistryKey key;
                if (pathPair.Value.Flags.HasFlag(PreferenceFlags.SharedAcrossProducts))
                    key = companyKey;
                else
                    key = productKey;
                productKey.DeleteValue(name, false);
                pathPair.Value.Value = defaultValue;
            }
        }

        public static string StartupDirectory  // working directory at launch
        {
            get { return startupDirectory; }
        }

        /// <summary>
        /// Builds CompanyFolderName\ProductFolderName under local application data and creates it
        /// when missing. On failure it only shows a message box and still returns the path, so
        /// callers may get a folder that does not exist. Called on every ConfigFolder read and
        /// three times by SetFileNames.
        /// </summary>
        public static string EnsureConfigFolder()
        {
            string appPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CompanyFolderName, ProductFolderName);
            try
            {
                if (!System.IO.Directory.Exists(appPath))
                    System.IO.Directory.CreateDirectory(appPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error creating folder \"" + appPath + "\" for storing configuration information. Please contact program developer.\r\n\r\n" + ex.Message);
            }
            return appPath;
        }

        /// <summary>
        /// True only for a registered entry whose Value is exactly 1, so a stored 2 reads as
        /// disabled. For RequiresRestart entries it keeps reporting the value loaded at launch even
        /// after SetBoolean has stored a new one.
        /// </summary>
        public static bool IsEnabled(PreferenceBoolean preference)
        {
            return (BooleanPreferences.ContainsKey(preference) && BooleanPreferences[preference].Value == 1);
        }

        /// <summary>
        /// Returns true only when the new value was written and the entry needs a restart; memory
        /// then keeps the old value until the next load. The no-change test compares with the
        /// in-memory Value. An unregistered member returns false without taking the lock.
        /// </summary>
        public static bool SetBoolean(PreferenceBoolean preference, Boolean newValue)
        {
            if (!BooleanPreferences.ContainsKey(preference))
                return false;
            bool lockWasTaken = false;
            var temp = syncRoot;
            try
            {
                // This Enter overload sets the flag only once the lock is held, so the finally
                // block releases it only if it was acquired.
                System.Threading.Monitor.Enter(temp, ref lockWasTaken);
                int value = (newValue ? 1 : 0);
                if (value == BooleanPreferences[preference].Value)
                    return false; // nothing needs to be done
                PreferenceEntry settings = BooleanPreferences[preference];
                productKey.SetValue(settings.RegistryName, value);
                if (settings.Flags.HasFlag(PreferenceFlags.RequiresRestart))
                    return true;
                else
                {
                    BooleanPreferences[preference].Value = value;
                    return false; // no further action needed                                             
                }
            }
            finally
            {
                if (lockWasTaken) System.Threading.Monitor.Exit(temp);
            }
        }

        /// <summary>
        /// Returns the in-memory value, which is 0 for an unregistered member or before
        /// LoadPreferences.
        /// </summary>
        public static Int32 GetInteger(PreferenceInteger preference)
        {
            if (IntegerPreferences.ContainsKey(preference))
                return IntegerPreferences[preference].Value;
            else
                return 0;
        }

        /// <summary>
        /// Reads the registry directly. After SetInteger stores a restart-bound value, this returns
        /// the pending value while GetInteger still returns the one in effect. A wrongly typed
        /// stored value gives the default but, unlike in LoadPreferences, is left in place. An
        /// unregistered member gives 0.
        /// </summary>
        public static Int32 ReadInteger(PreferenceInteger preference)
        {
            PreferenceEntry entry;
            string name;
            Int32 defaultValue;
            RegistryKey key;
            if (IntegerPreferences.ContainsKey(preference))
            {
                entry = IntegerPreferences[preference];
                name = entry.RegistryName;
                defaultValue = entry.DefaultValue;
                if (entry.Flags.HasFlag(PreferenceFlags.SharedAcrossProducts))
                    key = companyKey;
                else
                    key = productKey;
                try
                {
                    return (Int32)key.GetValue(name, defaultValue);
                }
                catch
                {
                    return defaultValue;
                }
            }
            else
                return 0;
        }

        /// <summary>
        /// Compares against the registry through ReadInteger, not against memory. Example:
        /// TargetEphysSampleRate is 40000 in memory. Setting 30000 writes it and returns true while
        /// memory keeps 40000. Setting 30000 again returns false because the registry already
        /// matches, and setting 40000 writes it and returns true. Entries without RequiresRestart
        /// also update memory and return false.
        /// </summary>
        public static bool SetInteger(PreferenceInteger preference, Int32 newValue)
        {
            var lockWasTaken = false;
            var temp = syncRoot;
            try
            {
                System.Threading.Monitor.Enter(temp, ref lockWasTaken);
                if (newValue == ReadInteger(preference))
                    return false; // nothing needs to be done
                // Reached only when the value differs, so an unregistered member with a nonzero
                // value throws KeyNotFoundException here.
                PreferenceEntry settings = IntegerPreferences[preference];
                productKey.SetValue(settings.RegistryName, newValue);
                if (settings.Flags.HasFlag(PreferenceFlags.RequiresRestart))
                    return true;
                else
                {
                    IntegerPreferences[preference].Value = newValue;
                    return false; // no further action needed
                }
            }
            finally
            {
                if (lockWasTaken) System.Threading.Monitor.Exit(temp);
            }
        }

        /// <summary>
        /// Applies the value at once even for RequiresRestart entries. It compares with memory,
        /// writes the registry, updates Value and always returns false. The member must be
        /// registered, since the indexer throws otherwise.
        /// </summary>
        public static Boolean SetIntegerWithoutRestartFlag(PreferenceInteger preference, Int32 newValue)
        {
            bool lockWasTaken = false;
            var temp = syncRoot;
            try
            {
                System.Threading.Monitor.Enter(temp, ref lockWasTaken);
                if (newValue == IntegerPreferences[preference].Value)
                    return false; // nothing needs to be done
                PreferenceEntry settings = IntegerPreferences[preference];
                productKey.SetValue(settings.RegistryName, newValue);
                { IntegerPreferences[preference].Value = newValue; return false; }
            }
            finally
            {
                if (lockWasTaken) System.Threading.Monitor.Exit(temp);
            }
        }

        public static string GetPath(PathPreference preference)
        {
            if (PathPreferences.ContainsKey(preference))
                return PathPreferences[preference].Value;
            else
                return null;
        }

        /// <summary>
        /// Ignores unregistered members and writes only when the string differs by value. The
        /// change takes effect in memory at once, because path entries have no restart handling.
        /// </summary>
        public static void SetPath(PathPreference preference, string newValue)
        {
            var lockWasTaken = false;
            var temp = syncRoot;
            try
            {
                System.Threading.Monitor.Enter(temp, ref lockWasTaken);
                if (!PathPreferences.ContainsKey(preference))
                    return;
                if (newValue != PathPreferences[preference].Value)
                {
                    productKey.SetValue(PathPreferences[preference].RegistryName, newValue);
                    PathPreferences[preference].Value = newValue;
                }
            }
            finally
            {
                if (lockWasTaken) System.Threading.Monitor.Exit(temp);
            }
        }

        /// <summary>The root of the system drive ("C:\\"); where the system folder is not known, the root of the working folder.</summary>
        static string SystemDrive
        {
            get { return Path.GetPathRoot(Environment.SystemDirectory.Length > 0 ? Environment.SystemDirectory : Path.GetFullPath(".")); }
        }

        /// <summary>
        /// The trailing separator matters because callers append file names with + rather than
        /// Path.Combine, as in MedPcFolder + HeaderFileName.
        /// </summary>
        public static string MedPcFolder  // Med-PC IV path.  Unlike ScriptFolder, which can change, this is fixed.
        {
            get { return Path.Combine(SystemDrive, "MED-PC IV") + Path.DirectorySeparatorChar; }
        }

        /// <summary>
        /// Stored under the company key, so it is shared across products. On the first read with no
        /// stored value, it picks the MPC subfolder of MedPcFolder when that exists, otherwise the
        /// user's Documents folder, then saves that choice and returns it. Later reads return the
        /// stored string. The setter stores any string without checking that the folder exists.
        /// </summary>
        public static string ScriptFolder
        {
            get
            {
                object storedValue = companyKey.GetValue("ScriptFolder");
                if (storedValue == null)
                {
                    string folder = Path.Combine(MedPcFolder, "MPC") + Path.DirectorySeparatorChar;
                    if (!System.IO.Directory.Exists(folder))
                        folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    companyKey.SetValue("ScriptFolder", folder);
                    return folder;
                }
                else
                    return (string)companyKey.GetValue("ScriptFolder", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            }

            set
            {
                companyKey.SetValue("ScriptFolder", value);
            }
        }

        /// <summary>
        /// On the editor's first run, an existing MedPcFolder is taken as the script folder itself,
        /// not its MPC subfolder, with no dialog. If it is missing, the user is told, with the
        /// drive root shown, and moves on to the folder browser. Otherwise the user is asked first,
        /// and No leaves the setting unchanged. The browser starts at the system drive root. A null
        /// or empty result, or a folder that does not exist, leaves the setting unchanged.
        /// </summary>
        public static void PromptForScriptFolder(bool editorFirstRun) // editor first run?
        {
            string drive = SystemDrive;
            if (editorFirstRun)
            {
                string medPath = MedPcFolder;
                if (System.IO.Directory.Exists(medPath))
                {
                    ScriptFolder = medPath;
                    return;
                }
                else
                {
                    medPath = drive;
                    MessageBox.Show("You are running this editor for the first time, and default Med-PC folder \"" + medPath + "\" was not found. You will now be prompted to select a different folder");
                }
            }
            else if (MessageBox.Show("You have not specified a script folder where Med-State programs reside.  Would you like to select it now?", "", MessageBoxButtons.YesNo) == DialogResult.No)
                return;
            string newFolder = StatusReporter.BrowseForFolder(drive);
            if (newFolder != null && newFolder != "" && System.IO.Directory.Exists(newFolder))
                ScriptFolder = newFolder;
        }

        public static int DefaultBufferLength
        {
            // 0x400 is 1024.
            get
            { return 0x400; }
        }

        public static string ConfigFile //config file name
        {
            get
            {
                return configFile;
            }
        }

        public static string XmlDaqMapFile
        {
            get { return daqMapFile; }
            private set { daqMapFile = value; }
        }

        public static string XmlDeviceMapFile
        {
            get { return deviceMapFile; }
            private set { deviceMapFile = value; }
        }

        public static string ConfigFolder // application config folder
        {

            get
            {
                // Each read runs EnsureConfigFolder, so it creates the folder when needed and may
                // show that method's error box.
                return EnsureConfigFolder();
            }
        }

        static void SetFileNames() // set file names from program name, called upon launching
        {

            // The names include the machine name, so a machine called LAB1 uses config2_LAB1.xml
            // and daqMap2_LAB1.xml, and machines sharing the folder keep separate files. The
            // device map name is the same on every machine.
            configFile = Path.Combine(EnsureConfigFolder(), "config2_" + Environment.MachineName + ".xml");
            XmlDaqMapFile = Path.Combine(EnsureConfigFolder(), "daqMap2_" + Environment.MachineName + ".xml");
            XmlDeviceMapFile = Path.Combine(EnsureConfigFolder(), "FTDIDeviceMap.xml");


            // Runs only while the stored launch working folder is empty. It stores the startup
            // directory, saves and reloads the settings, and creates the folder if it no longer
            // exists. A creation error only shows a message.
            if (MiteVex.Properties.Settings.Default.LaunchCommandWorkingDirectory == "")
            {
                string workingDirectory = startupDirectory;
                MiteVex.Properties.Settings.Default.LaunchCommandWorkingDirectory = workingDirectory;
                MiteVex.Properties.Settings.Default.Save();
                MiteVex.Properties.Settings.Default.Reload();
                try
                {
                    if (!System.IO.Directory.Exists(workingDirectory))
                        System.IO.Directory.CreateDirectory(workingDirectory);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: " + ex.Message + "\nwhile creating directory \\" + workingDirectory + "\\");
                }
            }
        }

        /// <summary>
        /// Deletes the three config files, resets the registry preferences and the application
        /// settings, then reports what was done. File.Delete does nothing when a file is already
        /// missing.
        /// </summary>
        public static void ResetAllConfiguration(bool markAsFirstRun)
        {
            if (markAsFirstRun)
                FirstRun = true;
            string file = ConfigFile;

            File.Delete(file);
            File.Delete(XmlDaqMapFile);
            File.Delete(XmlDeviceMapFile);
            ResetPreferences();
            MiteVex.Properties.Settings.Default.Reset();
            if (markAsFirstRun)
                MessageBox.Show("All configuration info has been deleted. At next launch, program will behave as if it is being run for the first time.");
            else
                MessageBox.Show("All configuration info has been deleted.");

        }

        /// <summary>
        /// Documents\DataFolderName, the folder the path defaults point to. Unlike
        /// EnsureConfigFolder it has no catch, so a failure to create the folder throws to the
        /// caller.
        /// </summary>
        public static string EnsureDataFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ProgramPreferences.DataFolderName);

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Each cache holds -1 until its registry value is read. The properties below load lazily
        /// on that marker, and LoadCachedValues fills all six at once.
        /// </summary>
        static Int32 firstBoxIdCache = -1;
        static Int32 boxCountCache = -1;
        static Int32 usvBoxCountCache = -1;
        static Int32 outputCountCache = -1;
        static Int32 showNiSkewCache = -1;
        static Int32 tickPeriodCache = -1;

        /// <summary>
        /// Uses the same defaults as the lazy getters: first box 1, one box, one USV box, 16
        /// outputs, NI skew off, tick period 10. Each value is cast to Int32, so a stored value
        /// that is not a DWORD throws here.
        /// </summary>
        private static void LoadCachedValues()
        {

            firstBoxIdCache = (Int32)productKey.GetValue("FirstBoxID", 1);
            boxCountCache = (Int32)productKey.GetValue("NumBoxes", 1);
            usvBoxCountCache = (Int32)productKey.GetValue("NumUsvBoxes", 1);
            outputCountCache = (Int32)productKey.GetValue("NumOutputs", Math.Min(16, MaxOutputs));
            showNiSkewCache = (Int32)productKey.GetValue("ShowNISkewNotSliceSkew", 0);
            tickPeriodCache = (Int32)productKey.GetValue("TickPeriod", 10);
        }


        /// <summary>
        /// Removes the stored values but leaves the caches as they are; ResetPreferences refills
        /// them with LoadCachedValues afterwards.
        /// </summary>
        private static void DeleteCachedValues()
        {
            productKey.DeleteValue("FirstBoxID", false);
            productKey.DeleteValue("NumBoxes", false);
            productKey.DeleteValue("NumUsvBoxes", false);
            productKey.DeleteValue("NumOutputs", false);
            productKey.DeleteValue("ShowNISkewNotSliceSkew", false);
            productKey.DeleteValue("TickPeriod", false);
        }

        /// <summary>
        /// Returns false when the installed header is missing, or when its text differs from the
        /// bundled copy in the Med folder under StartupDirectory. On a difference it also shows a
        /// message, so calling it has a visible side effect. InstallMedPcFiles takes false as the
        /// cue to overwrite the installed copy.
        /// </summary>
        public static bool IsHeaderCurrent()  // current version of header file installed?
        {
            string destFile = MedPcFolder + HeaderFileName;
            if (!File.Exists(destFile))
                return false;
            if (!FilesMatch(Path.Combine(StartupDirectory, "Med", "BraravexDLL.hed"), MedPcFolder + HeaderFileName))
            {
                MessageBox.Show("Med Associates header file is out of date. It will now get updated, after which you should recompile all Med-PC programs.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Searches user.pas case-insensitively for HeaderFileName anywhere in the text. A missing
        /// user.pas makes StreamReader throw, which InstallMedPcFiles catches and reports.
        /// </summary>
        public static bool UserPasIncludesHeader()      //   current integration with Med?
        {
            using (StreamReader sr = new StreamReader(UserPasFile))
            {
                string userPas = sr.ReadToEnd();
                int pos = userPas.IndexOf(HeaderFileName, StringComparison.OrdinalIgnoreCase);
                if (pos < 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns 0 when the file or key is missing, when the text after the key does not parse,
        /// or on any read error. Only the first occurrence of the key counts. The count is the rest
        /// of that line, up to a carriage return or the end of the text. int.TryParse accepts
        /// surrounding spaces, so "NUMBOXES 8" gives 8, while "NUMBOXES=8" leaves "=8", which fails
        /// and gives 0.
        /// </summary>
        public static int ReadNumBoxesFromInstrumentFile()
        {
            string dtaFile = MedPcFolder + InstrumentFileName;
            if (!File.Exists(dtaFile))
                return 0;
            try
            {
                using (StreamReader sr = new StreamReader(dtaFile))
                {
                    string val = sr.ReadToEnd();
                    int pos = val.IndexOf(NumBoxesKey, StringComparison.OrdinalIgnoreCase);
                    if (pos < 0)
                        return 0;
                    pos += NumBoxesKey.Length;
                    int lineEnd = val.IndexOf('\r', pos);
                    if (lineEnd < 0)
                        lineEnd = val.Length;
                    string countText = val.Substring(pos, lineEnd - pos);
                    int count = -1;
                    if (int.TryParse(countText, out count))
                        return count;
                    else
                        return 0;
                }
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Compares the decoded text of both files ordinally; any exception, such as a missing
        /// file, counts as no match.
        /// </summary>
        private static bool FilesMatch(string firstFile, string secondFile)
        {
            try
            {
                using (StreamReader sr1 = new StreamReader(firstFile))
                {
                    using (StreamReader sr2 = new StreamReader(secondFile))
                    {
                        string t1 = sr1.ReadToEnd();
                        string t2 = sr2.ReadToEnd();
                        return (String.CompareOrdinal(t1, t2) == 0);
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        static string UserPasFile
        {
            get { return MedPcFolder + "user.pas"; }
        }

        public static bool MedPcDirectoryExists() // is Med PC installed?
        {
            return Directory.Exists(MedPcFolder);
        }

        /// <summary>
        /// Does nothing when MedPcFolder is absent. Copies the bundled header over the installed
        /// one when IsHeaderCurrent reports it missing or different. Then, if user.pas does not
        /// mention the header, it inserts an include line for it. Any exception stops the remaining
        /// steps and is shown in a message box.
        /// </summary>
        public static void InstallMedPcFiles()  // install Med-PC integration files
        {
            if (!MedPcDirectoryExists())
                return;  // Med isn't installed?

            try
            {
                // install header file?
                if (!IsHeaderCurrent())
                    File.Copy(Path.Combine(StartupDirectory, "Med", "BraravexDLL.hed"), MedPcFolder + HeaderFileName, true);
                // install MED-PC integration reference?
                if (!UserPasIncludesHeader())
                {
                    string userPasFile = UserPasFile;
                    string text = "";
                    using (StreamReader sr = new StreamReader(userPasFile))
                    {
                        text = sr.ReadToEnd();
                        int pos = 0;
                        // The new line goes after the line holding FILENAME.HED and any blank
                        // lines that follow it, or at the end of the text when that name is
                        // absent. A match at index 0 also goes to the end, because the test is
                        // pos2 > 0.
                        int pos2 = text.IndexOf("FILENAME.HED", StringComparison.OrdinalIgnoreCase); // this file should exist
                        if (pos2 > 0)
                            pos = FindNextLineStart(text, pos2); // start new file after $I FILENAME.HED lines
                        else
                            pos = text.Length;
                        // Example: in "...{$I FILENAME.HED}\r\n\r\n{$I X.PAS}" the new include
                        // line, with its own CRLF, lands just before "{$I X.PAS}".
                        text = text.Insert(pos, "{$I " + HeaderFileName.ToUpper() + "}\r\n");
                    }
                    // The reader is closed by this point, so the original can be moved. Any older
                    // backup is deleted first because File.Move fails when the target exists. The
                    // original is kept as .bak before the new text is written.
                    string backupFile = userPasFile + ".bak";
                    if (File.Exists(backupFile))
                        File.Delete(backupFile);
                    File.Move(userPasFile, backupFile);
                    File.WriteAllText(userPasFile, text);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error while installing Med-PC integration files:\r\n\r\n" + ex.Message + "\r\n\r\nPlease contact support@vendor.example");
            }
        }

        /// <summary>
        /// Scans forward from position and returns the index of the first character after at least
        /// one \r or \n, skipping the rest of the current line and any blank lines. Example: in
        /// "AB\r\n\r\nC", starting at 0, it returns 6, the index of C. When no such character
        /// exists it returns text.Length.
        /// </summary>
        static private int FindNextLineStart(string text, int position)
        {
            int lineBreaks = 0; // consecutive carriage returns
            for (; position < text.Length; position++)
            {
                char c = text[position];
                if (c == '\r' || c == '\n')
                    lineBreaks++;
                else if (lineBreaks > 0)
                    return position;
            }
            return text.Length;
        }

        public static BoxID GetBoxIdAt(int index) // effective box ID
        {
            // Offsets FirstBoxId by a zero-based index; ToBoxIndex does the reverse.
            return FirstBoxId.AddOffset(index);
        }

        public static int ToBoxIndex(int boxId) // raw box index
        {
            // Example: with FirstBoxId 3, box ID 5 gives index 2. An ID below the first box gives
            // a negative index, which is not checked.
            return boxId - FirstBoxId.Value;
        }

        public enum SwitchState
        {
            Off,
            On
        }

        public enum MainsFrequency
        {
            Hz60,
            Hz50
        }

        /// <summary>
        /// MainsLineFrequency stores the enum value: 0, the default, is 60 Hz and 1 is 50 Hz, and
        /// any other number falls back to 60 Hz. The period is 60000 ms divided by cycles per
        /// minute, 3600 or 3000.
        /// </summary>
        public static double GetMainsPeriodMs() // mains period, milliseconds
        {
            ProgramPreferences.MainsFrequency mainsFrequency = (MainsFrequency)GetInteger(PreferenceInteger.MainsLineFrequency);
            switch (mainsFrequency)
            {
                case MainsFrequency.Hz60:
                    return 60.0 * 1000 / 3600;  // 16.6666666666666666 ms, 60Hz line
                case MainsFrequency.Hz50:
                    return 60.0 * 1000 / 3000;  // 20 ms, 50Hz line
                default:
                    return 60.0 * 1000 / 3600;  // default to 60Hz line
            }
        }

        public static double GetScreenUpdateMs() // screen update period, milliseconds
        {
            return ScreenUpdateMilliseconds;
        }

        /// <summary>
        /// Read lazily through the cache. The setter ignores IDs of 0 or less and leaves the stored
        /// ID unchanged.
        /// </summary>
        public static BoxID FirstBoxId // first box ID number
        {
            get
            {
                if (firstBoxIdCache < 0)
                    firstBoxIdCache = (Int32)productKey.GetValue("FirstBoxID", 1);
                return new BoxID(firstBoxIdCache);
            }

            set
            {
                if (value.Value <= 0)
                    return;
                productKey.SetValue("FirstBoxID", value.Value);
                firstBoxIdCache = value.Value;
            }
        }

        /// <summary>
        /// Same value as FirstBoxId.
        /// </summary>
        public static BoxID BoxIds { get { return FirstBoxId; } }

        public static BoxID LastBoxId  // last box ID number
        {
            // Inclusive: FirstBoxId 1 with BoxCount 4 gives 4. It follows BoxCount's overrides, so
            // it can differ from what the stored NumBoxes implies.
            get { return new BoxID(FirstBoxId.Value + BoxCount - 1); }
        }

        /// <summary>
        /// Returns 1 when Logger.Current2.IsFreeVersion is true and UsvModeBoxCount when USV mode
        /// is on; both checks come before the stored count. The setter stores any value with no
        /// range check, and that value is used only when neither override applies.
        /// </summary>
        public static int BoxCount // how many boxes?(default 1 box)
        {
            get
            {
                if (Logger.Current2.IsFreeVersion)
                    return 1;
                if (IsEnabled(PreferenceBoolean.USVmode))
                    return UsvModeBoxCount;
                if (boxCountCache < 0)
                    boxCountCache = (Int32)productKey.GetValue("NumBoxes", 1);
                return boxCountCache;
            }

            set
            {
                productKey.SetValue("NumBoxes", value);
                boxCountCache = value;
            }
        }

        /// <summary>
        /// Stored and cached like BoxCount, but without overrides or range checks; the default is
        /// 1.
        /// </summary>
        public static int UsvBoxCount // set by EditorForm when a behavior is parsed, to avoid reparsing
        {
            get
            {
                if (usvBoxCountCache < 0)
                    usvBoxCountCache = (Int32)productKey.GetValue("NumUsvBoxes", 1);
                return usvBoxCountCache;
            }

            set
            {
                productKey.SetValue("NumUsvBoxes", value);
                usvBoxCountCache = value;
            }
        }

        /// <summary>
        /// Defaults to 16. The setter ignores counts above MaxOutputs (64) without reporting it,
        /// and has no lower bound.
        /// </summary>
        public static int OutputCount
        {
            get
            {
                if (outputCountCache < 0)
                    outputCountCache = (Int32)productKey.GetValue("NumOutputs", Math.Min(16, MaxOutputs));
                return outputCountCache;
            }

            set
            {
                if (value > MaxOutputs)
                    return;
                productKey.SetValue("NumOutputs", value);
                outputCountCache = value;
            }
        }


        /// <summary>
        /// Stored as 1 or 0, and only exactly 1 reads as true. The setter updates the cache before
        /// the registry.
        /// </summary>
        public static bool ShowNiSkewNotSliceSkew
        {
            get
            {
                if (showNiSkewCache < 0)
                    showNiSkewCache = (Int32)productKey.GetValue("ShowNISkewNotSliceSkew", 0);
                return showNiSkewCache == 1;
            }

            set
            {
                showNiSkewCache = value ? 1 : 0;
                productKey.SetValue("ShowNISkewNotSliceSkew", showNiSkewCache);
            }
        }

        public static int TickPeriod // DAQclockRate
        {
            get
            {
                if (tickPeriodCache == -1) // -1 indicates value has not been set
                    tickPeriodCache = (Int32)productKey.GetValue("TickPeriod", 10);
                return tickPeriodCache;
            }

            // Clamps before storing: 0 or a negative value becomes 2, and anything above 1000
            // becomes 1000, so 1500 is saved as 1000. After that the cache can never hold the -1
            // marker the getter tests for.
            set
            {
                if (value <= 0)
                    value = 2;
                if (value > 1000)
                    value = 1000;
                productKey.SetValue("TickPeriod", value);
                tickPeriodCache = value;
            }
        }
    }
}
