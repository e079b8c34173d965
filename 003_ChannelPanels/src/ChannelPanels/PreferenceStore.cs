/*
 * Keeps program preferences in in-memory tables and saves them as per-user registry values under
 * HKEY_CURRENT_USER\Software, in a vendor subkey with a product subkey beneath it. Initialize
 * opens or creates both keys once, reads the first-run flag, then fills every table entry through
 * LoadPreferences. After that, the Get methods read the cached Value fields, while the Set methods
 * write the registry and update the cache under one shared lock. ResetPreferences recreates the
 * product subkey and returns every entry to its default. Initialize must run before any
 * registry-backed member, because the keys stay null until then.
 */
using Microsoft.Win32;
using MiteVex;
using MiteVex.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ChannelPanels
{
    static class PreferenceStore
    {
        /// <summary>
        /// Name of the vendor subkey under HKCU\Software; entries flagged SharedScope are read from
        /// this key instead of the product key.
        /// </summary>
        public const string VendorFolderName = "BraravexLLC";
        /// <summary>
        /// Appended to the Personal folder to build the default of EphysDataFolder.
        /// </summary>
        public const string PhysDataFolderName = "NeuroPhysData";  // Where standard data for each session is stored

        /// <summary>
        /// Subkey under the vendor key that holds this program's own values; ResetPreferences
        /// deletes and recreates it.
        /// </summary>
        public const string ProductFolderName = "SpikeSorter";

        /// <summary>
        /// All null until Initialize; Initialize treats a non-null productKey as the sign that it
        /// already ran.
        /// </summary>
        static RegistryKey currentUserKey, vendorKey, productKey;
        public const string ProductRegistryPath = VendorFolderName + "\\" + ProductFolderName;
        /// <summary>
        /// Cached copy of the registry FirstRun value, kept in step by the FirstRun setter.
        /// </summary>
        static bool firstRun;
        static private string startupDirectory;  // To remember directory that program started in (in case folder changes)
        /// <summary>
        /// Shared by every setter so that each compare, write and cache update runs as one step;
        /// the getters do not take it.
        /// </summary>
        static object preferenceLock = new object();

        public enum ProgramPreferenceCategory
        {
            None,
            MainSettings,
            // Preferences of no category get no tab in FormPreferences.
            Hidden = None
        };
        /// <summary>
        /// Holds tab titles per category; None has no entry, so looking up None with the indexer
        /// throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<ProgramPreferenceCategory, string> categoryTitles = new Dictionary<ProgramPreferenceCategory, string>
        {
            {ProgramPreferenceCategory.MainSettings,  "Main settings"},
        };
        
        /// <summary>
        /// Keys of booleanPreferences; the enum value itself is never stored, only the entry's
        /// RegistryName.
        /// </summary>
        public enum PreferenceBoolean { SaveCSVtimestampsAsSeconds = 0,  ConvertInvalidToUnsorted, UseAllWAveformsPCA, AutomaticallyRecalculcatePCA, FillHistograms, RememberLayout };
        /// <summary>
        /// Boolean entries keep 1 for true and 0 for false in an int Value, and the DefaultValue
        /// argument follows the same rule.
        /// </summary>
        public static Dictionary<PreferenceBoolean, PreferenceEntry> booleanPreferences = new Dictionary<PreferenceBoolean, PreferenceEntry>
        {
            {PreferenceBoolean.UseAllWAveformsPCA,  new PreferenceEntry("UseAllWaveformsPCA","Perform PCA using all waveforms (instead of a subset). This is not recommended, because it is usually MUCH slower, with negligible increase in accuracy.",0,PreferenceFlags.Basic,ProgramPreferenceCategory.MainSettings)},
            {PreferenceBoolean.AutomaticallyRecalculcatePCA,  new PreferenceEntry("AutoRecalcualtePCA","Recalculate PCA automatically after validation/invalidation.",1,PreferenceFlags.Basic,ProgramPreferenceCategory.MainSettings)},
            {PreferenceBoolean.RememberLayout,  new PreferenceEntry("RememberLayout","Restore previous panel layout configuration when program is relaunched",1, PreferenceFlags.Basic,ProgramPreferenceCategory.MainSettings)},
            {PreferenceBoolean.ConvertInvalidToUnsorted,  new PreferenceEntry("ConvertInvalidToUnsorted","Maintain full compatibility with Plexon's Offline Sorter program? If you check this, you will lose some handy features of NeuroSorter, such as the ability to remember that units have been invalidated when you reload a file.",1, PreferenceFlags.None2,ProgramPreferenceCategory.MainSettings)},
            {PreferenceBoolean.SaveCSVtimestampsAsSeconds,  new PreferenceEntry("SaveCSVTimesAsSeconds","Save timestamps as seconds rather than ticks (applies to CSV file saving only)",0, PreferenceFlags.None2,ProgramPreferenceCategory.MainSettings)},
            {PreferenceBoolean.FillHistograms,  new PreferenceEntry("FillHistogram","Make histogram bars solidly filled in",1, PreferenceFlags.None2,ProgramPreferenceCategory.MainSettings)}
        };

        /// <summary>
        /// Keys of integerPreferences.
        /// </summary>
        public enum PreferenceInteger { NumberOfTimeCursors = 0, MaxDraw };
        /// <summary>
        /// MaximumValue is not passed here, so both entries keep int.MaxValue as their bound.
        /// </summary>
        public static Dictionary<PreferenceInteger, PreferenceEntry> integerPreferences = new Dictionary<PreferenceInteger, PreferenceEntry>
        {
          {PreferenceInteger.MaxDraw, new PreferenceEntry("MaxDraw","Maximum waveforms to draw per window",20000,PreferenceFlags.Basic,ProgramPreferenceCategory.MainSettings)},  
          {PreferenceInteger.NumberOfTimeCursors,  new PreferenceEntry("NumberOfTimeCursors", "Number of Time Cursors to Show", 1, PreferenceFlags.Basic,ProgramPreferenceCategory.MainSettings)}
        };

        /// <summary>
        /// Keys of stringPreferences.
        /// </summary>
        public enum StringPreference { DefaultConfigFile = 0, MostRecentlyAccessedFolder, EphysDataFolder };
        /// <summary>
        /// The EphysDataFolder default is built once, when the class is first used, e.g. the
        /// Personal folder followed by "\NeuroPhysData".
        /// </summary>
        public static Dictionary<StringPreference, StringPreferenceEntry> stringPreferences = new Dictionary<StringPreference, StringPreferenceEntry>
        {
          {StringPreference.DefaultConfigFile, new StringPreferenceEntry("DefaultConfigFile", "Default configuration file", "",PreferenceFlags.None2)},
          {StringPreference.MostRecentlyAccessedFolder,  new StringPreferenceEntry("MostRecentlyAccessedFolder", "Most recently accessed folder", "",PreferenceFlags.None2)},
          {StringPreference.EphysDataFolder,  new StringPreferenceEntry("EphysDataFolder", "Folder where ephys session data is stored", Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" + PhysDataFolderName,PreferenceFlags.SharedScope)}
        };

        /// <summary>
        /// Bit values meant to be combined with | and tested with HasFlag; because None2 is 0,
        /// HasFlag(None2) is true for every entry.
        /// </summary>
        public enum PreferenceFlags : int { None2 = 0, Basic = 1, RestartRequired = 2, Protected = 4, Deprecated = 8, SharedScope = 16, Internal = 32, Secret = 64 };

        /// <summary>
        /// Describes one boolean or integer preference; Value stays 0 until LoadPreferences or a
        /// setter fills it.
        /// </summary>
        public class PreferenceEntry
        {
            /// <summary>
            /// Name of the registry value under the vendor or product key.
            /// </summary>
            public string RegistryName;
            public string Description;
            public int Value;
            public int DefaultValue;
            /// <summary>
            /// Chooses the key (SharedScope) and whether a setter reports that a restart is needed
            /// (RestartRequired).
            /// </summary>
            public PreferenceFlags Flags;
            public ProgramPreferenceCategory Category;
            /// <summary>
            /// Upper bound for the value; it is int.MaxValue unless the constructor is given one.
            /// </summary>
            public int MaximumValue = int.MaxValue;

            public PreferenceEntry(string registryName, string description, int defaultValue, PreferenceFlags flags, ProgramPreferenceCategory category, int maximumValue = int.MaxValue)
            {
                RegistryName = registryName;
                Description = description;
                DefaultValue = defaultValue;
                Flags = flags;
                Category = category;
                MaximumValue = maximumValue;
            }
        }

        /// <summary>
        /// String counterpart of PreferenceEntry, with no category or bound; Value is null until
        /// loaded.
        /// </summary>
        public class StringPreferenceEntry
        {
            public string RegistryName;
            public string Description;
            public string Value;
            public string DefaultValue;
            public PreferenceFlags Flags;
            public StringPreferenceEntry(string registryName, string description, string defaultValue, PreferenceFlags flags)
            {
                RegistryName = registryName;
                Description = description;
                DefaultValue = defaultValue;
                Flags = flags;
            }
        }

        /// <summary>
        /// The setter writes 1 or 0 to the product key before updating the cache, so it throws if
        /// Initialize has not run.
        /// </summary>
        public static bool FirstRun { get { return firstRun; } set { productKey.SetValue("FirstRun", value ? 1 : 0); firstRun = value; } }

        /// <summary>
        /// Runs only once; later calls return at once because productKey is already set. It records
        /// the current directory before anything can change it, then opens the vendor and product
        /// keys with write access, creating any that are missing.
        /// </summary>
        public static void Initialize()
        {
            if (productKey != null) return;
            startupDirectory = Directory.GetCurrentDirectory();
            MiteVex.Properties.Settings settings = MiteVex.Properties.Settings.Default;
            currentUserKey = Registry.CurrentUser;
            // With writable set to true, OpenSubKey returns null when the subkey does not exist,
            // which selects the create branch.
            if (currentUserKey.OpenSubKey("Software\\" + VendorFolderName, true) == null) {
                vendorKey = currentUserKey.CreateSubKey("Software\\" + VendorFolderName, RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
            else {
                vendorKey = currentUserKey.OpenSubKey("Software\\" + VendorFolderName, true);
            }
            if (vendorKey.OpenSubKey(ProductFolderName, true) == null) {
                productKey = vendorKey.CreateSubKey(ProductFolderName, RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
            else {
                productKey = vendorKey.OpenSubKey(ProductFolderName, true);
            }
            // A missing FirstRun value defaults to 1, so a newly created product key reports a
            // first run.
            firstRun = ((int)productKey.GetValue("FirstRun", 1) > 0);
            // The hook runs once both keys exist and before any value is read.
            OnInitialized();
            LoadPreferences();
        }

        /// <summary>
        /// Uses the indexer, so a preference missing from integerPreferences throws
        /// KeyNotFoundException.
        /// </summary>
        public static bool IntegerPreferenceHasFlag(PreferenceInteger preference, PreferenceFlags flag)
        {
            PreferenceEntry entry = integerPreferences[preference];
            return entry.Flags.HasFlag(flag);
        }
        /// <summary>
        /// Refreshes every cached Value from the registry. For each boolean and integer entry, the
        /// key is picked by SharedScope, and GetValue returns DefaultValue when the name is absent.
        /// </summary>
        public static void LoadPreferences()
        {
            BeforeLoadPreferences();
            foreach (KeyValuePair<PreferenceBoolean, PreferenceEntry> booleanPair in booleanPreferences)
            {
                string valueName = booleanPair.Value.RegistryName;
                RegistryKey rkk;
                if (booleanPair.Value.Flags.HasFlag(PreferenceFlags.SharedScope))
                {
                    rkk = vendorKey;
                }
                else
                {
                    rkk = productKey;    // values are stored in current user
                }
                int defaultVal = booleanPair.Value.DefaultValue;
                try
                {
                    // The cast throws when the stored value is not a DWORD, e.g. a string "1"; the
                    // catch then deletes that value and uses the default, so the next load finds
                    // it missing.
                    booleanPair.Value.Value = (int)rkk.GetValue(valueName, defaultVal);
                }
                catch (Exception)
                {
                    rkk.DeleteValue(valueName);
                    booleanPair.Value.Value = defaultVal;
                }
            }
            foreach (KeyValuePair<PreferenceInteger, PreferenceEntry> integerPair in integerPreferences)
            {
                string pn = integerPair.Value.RegistryName;
                int defaultVal = integerPair.Value.DefaultValue;
                RegistryKey integerKey;
                if (integerPair.Value.Flags.HasFlag(PreferenceFlags.SharedScope))
                {
                    integerKey = vendorKey;
                }
                else
                {
                    integerKey = productKey;    // values are stored in current user
                }
                try
                {
                    // A stored value of the wrong type is deleted and replaced by the default here
                    // as well.
                    integerPair.Value.Value = (int)integerKey.GetValue(pn, defaultVal);
                }
                catch (Exception)
                {
                    integerKey.DeleteValue(pn);
                    integerPair.Value.Value = defaultVal;
                }
            }
            foreach (KeyValuePair<StringPreference, StringPreferenceEntry> stringPair in stringPreferences)
            {
                string pn = stringPair.Value.RegistryName;
                string defaultVal = stringPair.Value.DefaultValue;
                RegistryKey stringKey;
                if (stringPair.Value.Flags.HasFlag(PreferenceFlags.SharedScope))
                {
                    stringKey = vendorKey;
                }
                else
                {
                    stringKey = productKey;    // values are stored in current user
                }
                try
                {
                    // A non-string stored value, such as a DWORD, makes the cast throw, and the
                    // catch removes the value and falls back to the default.
                    stringPair.Value.Value = (string)productKey.GetValue(pn, defaultVal);
                }
                catch (Exception)
                {
                    productKey.DeleteValue(pn);
                    stringPair.Value.Value = defaultVal;
                }
            }
        }

        /// <summary>
        /// Returns every entry to its default. Deleting and recreating the product subkey clears
        /// its values at once; vendor-key values are deleted one by one, since dropping the product
        /// subkey leaves them in place.
        /// </summary>
        public static void ResetPreferences()
        {
            BeforeResetPreferences();
            // The false argument stops an exception when the subkey is already missing.
            vendorKey.DeleteSubKey(ProductFolderName, false);
            // productKey now points at the new empty key, so later writes land there and not in
            // the deleted one.
            productKey = vendorKey.CreateSubKey(ProductFolderName, RegistryKeyPermissionCheck.ReadWriteSubTree);
            foreach (KeyValuePair<PreferenceBoolean, PreferenceEntry> booleanPair in booleanPreferences)
            {
                string valueName = booleanPair.Value.RegistryName;
                RegistryKey rkk;
                if (booleanPair.Value.Flags.HasFlag(PreferenceFlags.SharedScope))
                {
                    rkk = vendorKey;
                }
                else
                {
                    rkk = productKey;    // values are stored in current user
                }
                int defaultVal = booleanPair.Value.DefaultValue;
                // The false argument makes a missing value a no-op instead of an error.
                rkk.DeleteValue(valueName, false);
                booleanPair.Value.Value = defaultVal;
            }
            foreach (KeyValuePair<PreferenceInteger, PreferenceEntry> integerPair in integerPreferences)
            {
                string pn = integerPair.Value.RegistryName;
                int defaultVal = integerPair.Value.DefaultValue;
                RegistryKey integerKey;
                if (integerPair.Value.Flags.HasFlag(PreferenceFlags.SharedScope))
                {
                    integerKey = vendorKey;
                }
                else
                {
                    integerKey = productKey;    // values are stored in current user
                }
                integerKey.DeleteValue(pn, false);
                integerPair.Value.Value = defaultVal;
            }
            foreach (KeyValuePair<StringPreference, StringPreferenceEntry> stringPair in stringPreferences)
            {
                string pn = stringPair.Value.RegistryName;
                string defaultVal = stringPair.Value.DefaultValue;
                RegistryKey stringKey;
                if (stringPair.Value.Flags.HasFlag(PreferenceFlags.SharedScope))
                {
                    stringKey = vendorKey;
                }
                else
                {
                    stringKey = productKey;    // values are stored in current user
                }
                productKey.DeleteValue(pn, false);
                stringPair.Value.Value = defaultVal;
            }
        }

        /// <summary>
        /// Holds the directory recorded by Initialize; it is null before Initialize runs.
        /// </summary>
        public static string StartupDirectory { get { return startupDirectory; } }

        public static string GetLocalDataFolder()
        {
            // The path is built from fixed text equal to VendorFolderName and ProductFolderName,
            // e.g. "...\AppData\Local\BraravexLLC\SpikeSorter". It is returned even when creating
            // it failed, so callers may get a folder that does not exist.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\BraravexLLC\\SpikeSorter";
            try
            {
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            }
            catch (Exception ex)
            {
                // The error is shown but not rethrown, so the path is still returned.
                MessageBox.Show("Error creating folder \"" + folder + "\" for storing configuration information. Please contact program developer.\r\n\r\n" + ex.Message);
            }
            return folder;
        }

        /// <summary>
        /// Returns false for a preference missing from the table and for any stored number other
        /// than 1; a stored 2, for example, reads as false.
        /// </summary>
        public static bool GetBooleanPreference(PreferenceBoolean preference)
        {
            return (booleanPreferences.ContainsKey(preference)) && booleanPreferences[preference].Value == 1;
        }

        /// <summary>
        /// Returns true only when the new value was written and the entry is flagged
        /// RestartRequired. In that case the cache keeps the old value, so GetBooleanPreference
        /// returns the old value until the next LoadPreferences. Returns false for an unknown
        /// preference, an unchanged value, or an applied change.
        /// </summary>
        public static bool SetBooleanPreference(PreferenceBoolean preference, bool value)
        {
            if (!booleanPreferences.ContainsKey(preference)) return false;
            lock (preferenceLock)
            {
                int newValue = (value ? 1 : 0);
                if (newValue == booleanPreferences[preference].Value) return false;
                PreferenceEntry item = booleanPreferences[preference];
                productKey.SetValue(item.RegistryName, newValue);
                if (item.Flags.HasFlag(PreferenceFlags.RestartRequired)) return true;
                booleanPreferences[preference].Value = newValue;
            }
            return false;
        }

        /// <summary>
        /// Returns 0 for a preference missing from the table, which is the same as a stored 0.
        /// </summary>
        public static int GetIntegerPreference(PreferenceInteger preference)
        {
	        if (integerPreferences.ContainsKey(preference)) 
		        return integerPreferences[preference].Value;
	        return 0;
        }

        /// <summary>
        /// Reads the live registry value instead of the cache. Unlike LoadPreferences, it leaves a
        /// value of the wrong type in place and just returns the default. Returns 0 for an unknown
        /// preference.
        /// </summary>
        public static int ReadIntegerFromRegistry(PreferenceInteger preference)
        {
            if (integerPreferences.ContainsKey(preference))
            {
                PreferenceEntry item = integerPreferences[preference];
                string valueName = item.RegistryName;
                int defaultValue = item.DefaultValue;
                RegistryKey registry;
                if (item.Flags.HasFlag(PreferenceFlags.SharedScope)) registry = vendorKey;
                else registry = productKey;    // values are stored in current user
                int result;
                try
                {
                    result = (int)registry.GetValue(valueName, defaultValue);
                }
                catch (Exception)
                {
                    result = defaultValue;
                }
                return result;
            }
            return 0;
        }

        /// <summary>
        /// Compares against the registry, not the cache, so after a RestartRequired write a second
        /// call with the same value returns false even though the cache is unchanged. For an
        /// unknown preference, the registry read gives 0: a value of 0 returns false, and any other
        /// value throws at the indexer.
        /// </summary>
        public static bool SetIntegerPreference(PreferenceInteger preference, int value)
        {
	        lock (preferenceLock) {
		        if (value == ReadIntegerFromRegistry(preference)) return false;
		        PreferenceEntry item = integerPreferences[preference];
		        productKey.SetValue(item.RegistryName, value);
		        if (item.Flags.HasFlag(PreferenceFlags.RestartRequired)) return true;
		        integerPreferences[preference].Value = value;
	        }
	        return false;
        }

        /// <summary>
        /// Compares against the cached value, then writes it and updates the cache even for
        /// RestartRequired entries, so the change shows at once; it always returns false. An
        /// unknown preference throws KeyNotFoundException.
        /// </summary>
        public static bool UpdateIntegerPreference(PreferenceInteger preference, int value)
        {
            lock (preferenceLock)
            {
                if (value == integerPreferences[preference].Value) return false;
                PreferenceEntry item = integerPreferences[preference];
                productKey.SetValue(item.RegistryName, value);
                integerPreferences[preference].Value = value;
            }
            return false;
        }

        /// <summary>
        /// Returns null for an unknown preference, and also before loading, while Value is still
        /// null.
        /// </summary>
        public static string GetStringPreference(StringPreference preference)
        {
	        if (stringPreferences.ContainsKey(preference)) 
		        return stringPreferences[preference].Value;
	        return null;
        }

        /// <summary>
        /// Unknown preferences and unchanged values are ignored. A null value that differs from the
        /// cache reaches RegistryKey.SetValue, which throws ArgumentNullException.
        /// </summary>
        public static void SetStringPreference(StringPreference preference, string value)
        {
            lock (preferenceLock)
            {
                if (!stringPreferences.ContainsKey(preference)) return;
                if (value == stringPreferences[preference].Value) return;
                productKey.SetValue(stringPreferences[preference].RegistryName, value);
                stringPreferences[preference].Value = value;
            }
        }

        /// <summary>
        /// Uses the root of the system directory's drive; with a system directory of
        /// C:\Windows\system32 the root is "C:\", and the fixed folder name is appended to it.
        /// </summary>
        public static string MedPcInstallFolder
        {
            get { return System.IO.Path.GetPathRoot(Environment.SystemDirectory) + "MED-PC IV\\"; }
        }

        /// <summary>
        /// The getter stores a value when none exists, so only the first read picks a folder and
        /// later reads return the stored one. The setter stores whatever it is given without
        /// checking it.
        /// </summary>
        public static string ScriptFolder
        {
            get
            {
                if (vendorKey.GetValue("ScriptFolder") == null)
                {
                    // Prefers the install folder's MPC subfolder and falls back to the Personal
                    // folder when that subfolder is missing.
                    string folder = MedPcInstallFolder + "MPC\\";
                    if (!Directory.Exists(folder)) folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    vendorKey.SetValue("ScriptFolder", folder);
                    return folder;
                }
                return (string)vendorKey.GetValue("ScriptFolder", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            }
            set { vendorKey.SetValue("ScriptFolder", value); }
        }

        /// <summary>
        /// On a first run, an existing install folder is taken silently; otherwise the user is told
        /// and browses from the system drive root. On other runs the user can decline, which leaves
        /// ScriptFolder unchanged.
        /// </summary>
        public static void PromptForScriptFolder(bool isFirstRun)
        {
            string folder;
            string startPath = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
            if (isFirstRun)
            {
                folder = MedPcInstallFolder;
                if (Directory.Exists(folder))
                {
                    ScriptFolder = folder;	//Default path for MPCIV folder
                    return;
                }
                else
                {
                    folder = startPath;
                    MessageBox.Show("You are running this editor for the first time, and default Med-PC folder \"" + folder + "\" was not found. You will now be prompted to select a different folder");
                }
            }
            else
            {
                if (MessageBox.Show("You have not specified a script folder where Med-State programs reside.  Would you like to select it now?", "", MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.No) return;
                folder = startPath;
            }
            string selectedFolder = FormPreferences.BrowseForNewFolder(folder);
            // Null, empty or nonexistent choices, such as a cancelled dialog, leave the stored
            // folder as it was.
            if (selectedFolder != null && selectedFolder != "" && Directory.Exists(selectedFolder)) ScriptFolder = selectedFolder;
        }

        /// <summary>
        /// Empty hook that Initialize calls after both keys are open and before preferences load.
        /// </summary>
        static void OnInitialized()
        {
        }

        /// <summary>
        /// Empty hook that LoadPreferences calls before reading any value.
        /// </summary>
        static void BeforeLoadPreferences()
        {
        }

        /// <summary>
        /// Empty hook that ResetPreferences calls before the product subkey is deleted.
        /// </summary>
        static void BeforeResetPreferences()
        {
        }

        /// <summary>
        /// Wraps the MostRecentlyAccessedFolder string preference, so setting an equal value does
        /// not touch the registry.
        /// </summary>
        public static string MostRecentFolder
        {
            get { return GetStringPreference(StringPreference.MostRecentlyAccessedFolder); }
            set { SetStringPreference(StringPreference.MostRecentlyAccessedFolder,value); }
        }

    }
}
