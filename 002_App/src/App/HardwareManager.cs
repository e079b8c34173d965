/*
 * Finds the DAQ hardware on this machine, reconciles it with the box-to-device map stored in XML,
 * and builds one acquisition handler per box plus the channel settings and recorder they feed. The
 * constructor loads the map, enumerates device groups into DeviceGroups, then checks the setup or
 * asks for it again. CreateHandlers must run next, because ApplyConfiguration walks DeviceHandlers
 * to fill each box's virtual units. A descriptor's DeviceIndex and DeviceInstance index into
 * DeviceGroups, and DeviceHandlers slots line up with ChannelMap boxes, so changing the
 * enumeration order changes what a saved map refers to. The two setup dialogs are static and
 * shared, and the region at the end only forwards other names to these same members.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GalmevanLibrary;
using MiteVex;
using MiteVex.DataStructures;
using MiteVex.Library;

namespace App
{
    internal partial class HardwareManager
    {

        /// <summary>
        /// Detected devices grouped by type: the outer index is a descriptor's DeviceIndex and the
        /// inner index its DeviceInstance. UpdateAccessibleDaqHardware rebuilds it from scratch,
        /// and CheckHardwareSetup may append placeholder instances to groups that allow several.
        /// </summary>
        public List<List<ParallelPortLatencyTester.DeviceInfo2>> DeviceGroups;
        /// <summary>
        /// CreateHandlers sizes this to ProgramPreferences.BoxCount. Slots for unused or skipped
        /// boxes stay null, and a box with Bank above zero holds the same object as the slot before
        /// it.
        /// </summary>
        public ChannelInfo[] DeviceHandlers; // Acquisition handler for every channel bank and DAQ device
        /// <summary>
        /// Per-box descriptors (DeviceIndex, DeviceInstance, Bank, BankMode, NumChannels).
        /// LoadDaqMap reads them and SaveDaqMap writes them, and CheckHardwareSetup corrects
        /// entries that no longer match the hardware.
        /// </summary>
        public DaqMap ChannelMap;

        /// <summary>
        /// Rebuilt by every ApplyConfiguration call and null before the first one, which is why
        /// ShowConfigurationWindow returns early when it is missing.
        /// </summary>
        public ChannelManagerForm ConfigurationWindow;

        private readonly ControlRasters rasters;
        /// <summary>
        /// Set when NI enumeration threw and the NiDaqDevice group was added in its place; nothing
        /// in this class clears it.
        /// </summary>
        public bool FallbackActive;

        /// <summary>
        /// Both setup forms are static, so every HardwareManager shares them. Each is created on
        /// first use with the ChannelMap and DeviceGroups of the instance that needed it.
        /// </summary>
        public static FormAdvancedSetup DeviceSelector;
        public static BasicSetupForm DeviceConfigurator;

        /// <summary>
        /// The order matters: LoadDaqMap sets ChannelMap before CheckHardwareSetup validates it,
        /// and devices are enumerated before that check counts groups. Config is still null during
        /// the check (IsLoading reports this), and construction carries on to build Config and
        /// EphysData whatever CheckHardwareSetup returns.
        /// </summary>
        public HardwareManager(ControlRasters rasters, bool firstRun)
        {
            this.rasters = rasters;
            bool xmlLoaded = LoadDaqMap();
            if (Logger.SplashScreen != null)
            {
                Logger.SplashScreen.UpdateLabelText("Detecting hardware ....", 1);
            }
            UpdateAccessibleDaqHardware();
            CheckHardwareSetup(firstRun, xmlLoaded);
            if (Logger.SplashScreen != null)
            {
                Logger.SplashScreen.UpdateLabelText("Initializing data structures ....", 1);
            }
            // EphysData takes Config when it is built, so Config has to exist first.
            Config = new ChannelMap();
            EphysData = new SpikeRecorder(Config);
        }

        public ChannelMap Config { get; protected set; }

        public SpikeRecorder EphysData { get; protected set; }

        public int TotalAssignedChannels { get; private set; }

        /// <summary>
        /// Needs CreateHandlers to have run, since HandlerCount reads DeviceHandlers.Length. Boxes
        /// whose descriptor is null or has a negative DeviceIndex keep whatever Config.Initialize
        /// gave them. Every other box gets a new VirtualUnitInfo per slot, then the physical
        /// mapping is applied and the configuration window is rebuilt from the new Config.
        /// </summary>
        public void ApplyConfiguration()
        {
            Config.Initialize(DeviceGroups, ChannelMap);
            EphysData.ConfigureDevice(null);
            for (int iDaq = 0; iDaq < HandlerCount; iDaq++)
            {
                DaqMap.DaqBoxDescriptor p = ChannelMap.DaqBoxDescriptorArray[iDaq];
                if (p == null || p.DeviceIndex < 0)
                {
                    continue;
                }
                double sampleRate = DeviceGroups[p.DeviceIndex][p.DeviceInstance].VoltageRangeMv;
                for (int j = 0; j < Config.VirtualUnits[iDaq].Length; j++)
                {
                    ChannelInfo dao = DeviceHandlers[iDaq];
                    BufferPlan plan = dao.Buffers;
                    var di = dao.DevInfo;

                    // A device reporting zero channels per group would make the division below
                    // throw, so that box's units are left as Initialize made them.
                    if (di.ChannelsPerGroup == 0)
                    {
                        break;
                    }
                    // Units are numbered across the whole box and grouped into local stations of
                    // ChannelsPerGroup each: with 8 per group, unit 19 falls in station 2 (19 / 8,
                    // truncated).
                    int localstation = j / di.ChannelsPerGroup;

                    Config.VirtualUnits[iDaq][j] = new VirtualUnitInfo(iDaq, j, (short)localstation, sampleRate);
                    VirtualUnitInfo v = Config.VirtualUnits[iDaq][j];
                    for (int k = 0; k < v.TimeCursor.Length; k++)
                    {
                        // Both cursors convert a time in seconds to samples and are capped at the
                        // spike window. At 40000 Hz the first is 40000 × 7.5e-05 = 3 samples and
                        // the second 40000 × 0.000225 = 9, unless SpikeWindowSamples is smaller.
                        v.TimeCursor[0] = Math.Min(plan.SpikeWindowSamples, (int)(dao.SampleRate * 7.5e-05));
                        v.TimeCursor[1] = Math.Min(plan.SpikeWindowSamples, (int)(dao.SampleRate * 0.000225));

                    }
                }
            }

            Config.ApplyPhysicalMapping(ChannelMap);

            // A rebuild replaces the window: the old one leaves the hub's events first.
            if (ConfigurationWindow != null)
            {
                ConfigurationWindow.DetachEvents();
                ConfigurationWindow.Dispose();
            }
            ConfigurationWindow = new ChannelManagerForm();
            ConfigurationWindow.LoadBoards(Config);
            ConfigurationWindow.SelectTestTypeRadio(Config);
        }


        // Load hardware info (does not replace Config)
        private void UpdateAccessibleDaqHardware()
        {
            // Starts from an empty list on every call, so group indices depend only on the order
            // below: demo devices first, then NI, Jaga, Jaga Penny and Open Ephys. Each family
            // after the demo devices is added inside its own try, so a family that throws is
            // simply absent and the later ones still run.
            TotalAssignedChannels = 0;
            DeviceGroups = new List<List<ParallelPortLatencyTester.DeviceInfo2>>();

            DemoDeviceHandler.AddDevices(ref DeviceGroups);
            // Masking with 254 keeps bits 1 to 7, so this is true when the program style has none
            // of them set (a value of 0 or 1, for example), or when IsFreeVersion is set. The
            // result is OR-ed with each family's EnabledDeviceTypes entry to form the bool that
            // enumerator receives.
            bool isFreeVersion = ((int)Logger.Current2.EffectiveProgramStyle & 254) == 0 || Logger.Current2.IsFreeVersion;

            try
            {
                NiBoard.EnumerateDevices(ref DeviceGroups, isFreeVersion || Logger.Current2.EnabledDeviceTypes[(int)DaqFamily.NationalInstruments]);
            }
            catch (Exception)
            {
                // If NI enumeration throws, the NiDaqDevice group is added instead and
                // FallbackActive records that.
                NiDaqDevice.AddDeviceGroup(ref DeviceGroups, true);
                FallbackActive = true;
            }
            try
            {
                JagaDevice.AddSubdeviceGroup(ref DeviceGroups, isFreeVersion || Logger.Current2.EnabledDeviceTypes[(int)DaqFamily.Jaga]);
            }
            catch (Exception)
            {
            }
            try
            {
                JagaPennyDevice.AddChannelGroup(ref DeviceGroups, isFreeVersion || Logger.Current2.EnabledDeviceTypes[(int)DaqFamily.Jaga]);
            }
            catch (Exception)
            {
            }
            try
            {
                // Open Ephys always receives false, whatever the free-version flag or enabled
                // settings say.
                OpenEphysDevice.AddDeviceGroup(ref DeviceGroups, false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns false if no usable hardware configuration was chosen
        /// </summary>
        /// <returns></returns>
        public bool CheckHardwareSetup(bool caller_is_first_run, bool xml_loaded_sucessfully)
        {
            // There are three outcomes by group count. No group is fatal, and a single group gets
            // a fresh one-box map. With more groups the method either reruns a setup dialog or
            // repairs the loaded map in place. The map is then grown to BoxCount so every handler
            // slot CreateHandlers makes has a descriptor.
            TotalAssignedChannels = 0;
            if (DeviceGroups.Count == 0)
            {
                MessageBox.Show("No DAQ devices were found, not even simulated device. Please contact software developer for help.");
                return false;
            }

            if (DeviceGroups.Count == 1)
            {
                Logger.ModelessMessageBox("\r\n\r\nYou have not installed a DAQ board on this computer.\r\n\r\nYou will not be able to record electrophysiological signals,\r\nbut this program will still function using demo test waveforms.");


                // Any map loaded from XML is discarded here for a new one-box map built from fixed
                // values.
                ChannelMap = new DaqMap(1);
                ChannelMap.DaqBoxDescriptorArray[0] = new DaqMap.DaqBoxDescriptor(0, 0, 0, 32, false);
            }
            else
            {
                // The first matching reason picks the message, but all three take the same dialog
                // path below. A first run uses the basic setup form; the other two use the
                // advanced selector.
                bool shownew = false;
                if (caller_is_first_run)
                {
                    MessageBox.Show("This appears to be the first time you have run this program.\r\n\r\nYou will now be asked to configure your hardware.\r\n\r\nYou can change this later in the \"Tools\"->\"Basic setup\" menu");
                    shownew = true;
                }
                else if (!xml_loaded_sucessfully)
                {
                    MessageBox.Show("Previous hardware configuration file is missing, invalid, or is for an earlier version.\r\n\r\nYou will now be asked to configure your hardware.\r\n\r\nYou can change this later in the \"Tools\"->\"Basic setup\" menu");
                    shownew = true;
                }
                else if (ChannelMap.CountDevicesInUse() == 0)
                {
                    MessageBox.Show("No hardware is selected.\r\n\r\nYou will now be asked to configure your hardware.\r\n\r\nYou can change this later in the \"Tools\"->\"Basic setup\" menu");
                    shownew = true;
                }
                if (shownew)
                {

                    // The box count comes from the device that will be preselected. If its group's
                    // first entry is an extended device, NiBoard counts the boards, and any
                    // failure there falls back to one box. LoadPreferences runs only after
                    // BoxCount has been set.
                    int deviceIndex = FindEnabledDevice();
                    if (DeviceGroups[deviceIndex][0].IsExtendedDevice())
                    {
                        try
                        {
                            int boardCount;
                            NiBoard.CountDevices(out boardCount);
                            ProgramPreferences.BoxCount = boardCount;
                        }
                        catch
                        {
                            ProgramPreferences.BoxCount = 1;
                        }
                    }
                    else
                    {
                        ProgramPreferences.BoxCount = 1;
                    }
                    ProgramPreferences.LoadPreferences();

                    if (caller_is_first_run)
                    {
                        if (!ShowDeviceConfig(false))
                        {
                            MessageBox.Show("You did not choose any devices. You will not be able to do recordings.");
                            return false;
                        }
                    }
                    else
                    {
                        if (!ShowDeviceSelection(false, false))
                        {
                            MessageBox.Show("You did not choose any devices. You will not be able to do recordings.");
                            return false;
                        }
                    }

                    SaveDaqMap();
                }
                else
                {
                    // Repairs each saved descriptor against the hardware found now, in place and
                    // without asking the user.
                    for (int bit = 0; bit < ChannelMap.DaqBoxDescriptorArray.Length; bit++)
                    {
                        DaqMap.DaqBoxDescriptor daqBox = ChannelMap.DaqBoxDescriptorArray[bit];
                        if (daqBox == null)
                        {
                            continue;
                        }
                        // A group index past the end means that family was not found this time.
                        // The box is marked unused (-1) rather than removed, so the numbering of
                        // the other boxes stays the same.
                        if (daqBox.DeviceIndex >= DeviceGroups.Count)
                        {
                            Logger.Warn("DaqMap object refers to device index " + daqBox.DeviceIndex + " which is no longer available");
                            daqBox.DeviceIndex = -1;
                        }
                        if (daqBox.DeviceIndex < 0) // Not used
                        {
                            continue;
                        }
                        // An instance saved beyond the current group size is filled in with
                        // placeholders, but only for groups whose first entry allows several
                        // instances; for other groups the loop stops at once.
                        while (daqBox.DeviceInstance >= DeviceGroups[daqBox.DeviceIndex].Count)
                        {
                            if (!DeviceGroups[daqBox.DeviceIndex][0].AllowMultiple)
                            {
                                break;
                            }
                            ParallelPortLatencyTester.DeviceInfo2.AddPlaceholderIfNeeded(DeviceGroups[daqBox.DeviceIndex]);
                        }
                        // A negative instance is clamped to 0 before it is used as an index below.
                        if (daqBox.DeviceInstance < 0)
                        {
                            daqBox.DeviceInstance = 0;
                        }
                        ParallelPortLatencyTester.DeviceInfo2 info = DeviceGroups[daqBox.DeviceIndex][daqBox.DeviceInstance];
                        // Bank mode needs more than one group on the device; with one or none it
                        // is turned off and the bank reset to 0.
                        if (info.GroupCount <= 1)
                        { // not bank-capable
                            daqBox.BankMode = false;
                            daqBox.Bank = 0;
                        }
                        // The stored count must equal the bank size in bank mode and the full
                        // input count otherwise. For example, a bank-mode box saved with 32
                        // channels on a device now reporting 16 per group is set back to 16.
                        if (
                            (daqBox.BankMode && daqBox.NumChannels != info.ChannelsPerGroup) ||
                            (!daqBox.BankMode && daqBox.NumChannels != info.InputChannelCount)
                        )
                        {
                            Logger.Warn("DaqMap device " + bit + ", with index " + daqBox.DeviceIndex + " has number of channels " + daqBox.NumChannels
                                + " which is different from current hardware channel count " + info.InputChannelCount);
                            if (daqBox.BankMode)
                            {
                                daqBox.NumChannels = info.ChannelsPerGroup;
                            }
                            else
                            {
                                daqBox.NumChannels = info.InputChannelCount;
                            }
                        }

                    }
                }
            }

            // This only grows the map. A map longer than BoxCount keeps its extra descriptors, and
            // CreateHandlers skips them.
            if (ProgramPreferences.BoxCount > ChannelMap.DaqBoxDescriptorArray.Length)
            {
                ChannelMap.Resize(ProgramPreferences.BoxCount);
            }
            return true;
        }

        /// <summary>
        /// Builds a fresh array of BoxCount slots and walks the map up to that many boxes. Null or
        /// unused boxes leave their slot null. The handler class is chosen by the exact runtime
        /// type of the group entry, so a subclass of a listed info type falls to the warning branch
        /// and gets a demo handler. It adds to TotalAssignedChannels, which only
        /// UpdateAccessibleDaqHardware and CheckHardwareSetup reset.
        /// </summary>
        public bool CreateHandlers()
        {

            DeviceHandlers = new ChannelInfo[ProgramPreferences.BoxCount];
            for (int iDaq = 0; iDaq < ChannelMap.DaqBoxDescriptorArray.Length; iDaq++)
            {
                if (iDaq >= ProgramPreferences.BoxCount)
                {
                    break;
                }
                DaqMap.DaqBoxDescriptor daqBox = ChannelMap.DaqBoxDescriptorArray[iDaq];
                if (daqBox == null)
                {
                    continue;
                }

                // Create DAQ acquisition hardware for simulated devices and actual data aquisition cards
                int devindex = daqBox.DeviceIndex;
                if (devindex < 0) // Not used
                {
                    continue;
                }
                ParallelPortLatencyTester.DeviceInfo2 devinfo = DeviceGroups[devindex][daqBox.DeviceInstance];
                // A box with a bank above 0 shares the handler already made for the box before it,
                // so a device's banks are expected in consecutive boxes with bank 0 first. If the
                // previous slot is null, this one is null too.
                if (daqBox.Bank > 0)
                {
                    DeviceHandlers[iDaq] = DeviceHandlers[iDaq - 1];
                }
                else if (devinfo.GetType() == typeof(NiBoard.NiDevice))
                {
                    DeviceHandlers[iDaq] = new NiBoard(rasters, EphysData, (NiBoard.NiDevice)devinfo, devindex, daqBox.DeviceInstance, iDaq, daqBox.BankMode
                    );
                }
                else if (devinfo.GetType() == typeof(NiDaqDevice.NiDaqDeviceInfo))
                {
                    DeviceHandlers[iDaq] = new NiDaqDevice(EphysData, (NiDaqDevice.NiDaqDeviceInfo)devinfo, devindex, daqBox.DeviceInstance, iDaq, daqBox.BankMode
                    );
                    // Along with the NiDaqDevice handler, a topmost modeless instruction form is
                    // opened, hosting the control Logger.GetSoftwareRequestForm returns.
                    FormNIDaqInstructions f = new FormNIDaqInstructions();
                    f.Controls.Add((Control)Logger.GetSoftwareRequestForm());
                    f.TopMost = true;
                    f.Show();

                }
                else if (devinfo.GetType() == typeof(DemoDeviceHandler.DemoDevice))
                {
                    DeviceHandlers[iDaq] = new DemoDeviceHandler(EphysData, devinfo, devindex, daqBox.DeviceInstance, iDaq, daqBox.BankMode
                    );
                }
                else if (devinfo.GetType() == typeof(JagaDevice.Jaga16Info))
                {
                    DeviceHandlers[iDaq] = new JagaDevice(EphysData, devinfo, devindex, daqBox.DeviceInstance, iDaq, daqBox.BankMode
                    );
                }
                else if (devinfo.GetType() == typeof(JagaPennyDevice.PennyDeviceInfo))
                {
                    DeviceHandlers[iDaq] = new JagaPennyDevice(EphysData, devinfo, devindex, daqBox.DeviceInstance, iDaq, daqBox.BankMode
                    );
                }
                else
                {
                    GalmevanLibrary.Tools.ModelessMessageBox("Warning: Unrecognized DAQ device type " + devinfo.GetType().ToString(), 0, "");
                    DeviceHandlers[iDaq] = new DemoDeviceHandler(EphysData, devinfo, devindex, daqBox.DeviceInstance, iDaq, daqBox.BankMode
                    );
                }

            }


            // Counts every non-null slot, so a handler shared by bank boxes adds its
            // InputChannelCount once for each box that holds it.
            foreach (ChannelInfo a in DeviceHandlers)
            {
                if (a != null)
                {
                    TotalAssignedChannels += a.DevInfo.InputChannelCount;
                }
            }


            return true;
        } // Creates acquisition devices


        /// <summary>
        /// Returns null instead of throwing, both before CreateHandlers and for an index outside
        /// the array. A valid index can still give null for an unused box.
        /// </summary>
        public ChannelInfo GetHandler(int iDaq)
        {
            if (DeviceHandlers == null || iDaq < 0 || iDaq >= DeviceHandlers.Length)
            {
                return null;
            }
            return DeviceHandlers[iDaq];
        }


        /// <summary>
        /// Group 0 is skipped in the search and serves as the fallback. With several groups this
        /// returns the first later group whose first entry is enabled, otherwise 0. For example,
        /// groups [0, disabled, enabled] give 2.
        /// </summary>
        public int FindEnabledDevice()
        {

            if (DeviceGroups.Count == 1)
            {
                return 0;
            }
            for (int i = 1; i < DeviceGroups.Count; i++)
            {
                if (DeviceGroups[i][0].Enabled)
                {
                    return i;
                }
            }
            return 0;
        }

        /// <summary>
        /// Acts only when the map has no boxes at all; a map with boxes, even unused ones, is left
        /// alone. With a single group the device is set directly without asking. Otherwise the
        /// shared selector opens modally with the enabled device preselected, and the result is not
        /// saved here.
        /// </summary>
        public void EnsureDeviceSelected()
        {
            if (ChannelMap.DaqBoxDescriptorArray.Length == 0)
            {
                if (DeviceGroups.Count == 1)
                {
                    ChannelMap.SetDevice(0, 0, 0, 0, 0, false);
                }
                else
                {
                    MessageBox.Show("You will now be prompted to select which hardware acquisition device you wish to use.\r\n\r\nYou can change this later in the \"Tools\"->\"Basic setup\" menu");
                    // DeviceSelector is static and is created here if no earlier call has made it.
                    if (DeviceSelector == null)
                    {
                        DeviceSelector = new FormAdvancedSetup(ChannelMap, DeviceGroups);
                    }
                    DeviceSelector.SelectDevice(FindEnabledDevice());
                    DeviceSelector.ShowDialog();
                }
            }

        } // If no mappings have yet been made, need to select a device

        /// <summary>
        /// Preselects the device of the map's first box if that index is valid, otherwise the first
        /// enabled group. Cancel returns false without writing the file. Any other dialog result
        /// saves the map and, when refreshWindows is set, has ChannelHub notify the windows to
        /// rebuild.
        /// </summary>
        public bool ShowDeviceConfig(bool refreshWindows)
        {
            if (DeviceConfigurator == null)
            {
                DeviceConfigurator = new BasicSetupForm(ChannelMap, DeviceGroups);
            }
            int selectedDevice = -1;
            if (ChannelMap.GetFirstDevice() != null)
            {
                selectedDevice = ChannelMap.GetFirstDevice().DeviceIndex;
            }
            if (selectedDevice < 0 || selectedDevice >= DeviceGroups.Count)
            {
                selectedDevice = FindEnabledDevice();
            }
            DeviceConfigurator.SelectDevice(selectedDevice);
            if (DeviceConfigurator.ShowDialog() == DialogResult.Cancel)
            {
                return false;
            }
            //We've changed the map info!
            SaveDaqMap();

            if (refreshWindows)
            {
                ChannelHub.NotifyConfigurationChanged("You have changed DAQ configuration. Please wait while windows refresh.", null);
            }
            return true;
        }

        /// <summary>
        /// Shows the device selection window and saves the resulting map.
        /// </summary>
        /// <param name="refreshWindows"></param>
        /// <param name="bFirstRun"></param>
        /// <returns></returns>
        public bool ShowDeviceSelection(bool refreshWindows, bool bFirstRun)
        {
            if (DeviceSelector == null)
            {
                DeviceSelector = new FormAdvancedSetup(ChannelMap, DeviceGroups);
            }
            FormAdvancedSetup f = DeviceSelector;
            // On a first run the selector configures its stations automatically before a device is
            // preselected; otherwise this matches ShowDeviceConfig. CheckHardwareSetup always
            // passes false here.
            if (bFirstRun)
            {
                f.AutoConfigureStations();
            }
            int selectedDevice = -1;
            if (ChannelMap.GetFirstDevice() != null)
            {
                selectedDevice = ChannelMap.GetFirstDevice().DeviceIndex;
            }
            if (selectedDevice < 0 || selectedDevice >= DeviceGroups.Count)
            {
                selectedDevice = FindEnabledDevice();
            }
            f.SelectDevice(selectedDevice);
            DialogResult result = f.ShowDialog();
            if (result == DialogResult.Cancel)
            {
                return false;
            }
            //We've changed the map info!
            SaveDaqMap();

            if (refreshWindows)
            {
                ChannelHub.NotifyConfigurationChanged("You have changed the DAQ device. Please wait while windows refresh.", null);
            }
            return true;
        }

        /// <summary>
        /// A map counts as loaded only if the XML yields an object whose descriptor array is
        /// present. Otherwise a default map sized from the current BoxCount replaces ChannelMap and
        /// false is returned, which CheckHardwareSetup treats as a reason to ask for the setup
        /// again.
        /// </summary>
        public bool LoadDaqMap()
        {
            DaqMap s = null;
            Xml.ReadXml(out s, ProgramPreferences.XmlDaqMapFile);
            if (s != null && s.DaqBoxDescriptorArray != null)
            {
                ChannelMap = s;
                return true;
            }
            else
            { // cant read, set default DaqMap based on box count
                ChannelMap = new DaqMap(ProgramPreferences.BoxCount);
            }
            return false;
        }

        /// <summary>
        /// Writes to the same file LoadDaqMap reads.
        /// </summary>
        public void SaveDaqMap()
        {
            Xml.WriteXml(ChannelMap, ProgramPreferences.XmlDaqMapFile);
        }

        /// <summary>
        /// The verbose part lists one line per group, taken from the group's first entry. The
        /// second part needs CreateHandlers to have run, since it reads DeviceHandlers.Length.
        /// </summary>
        public string DescribeDevices(bool bVerbose)
        {
            string output = "";
            if (bVerbose)
            {
                output = "Available devices:\r\n\r\n";
                if (DeviceGroups.Count > 0)
                {
                    output += "Device ID:\tDevice type:\r\n";
                    output += "============\t==============\r\n";
                    foreach (List<ParallelPortLatencyTester.DeviceInfo2> l in DeviceGroups)
                    {
                        output += l[0].Identifier + "\t" + l[0].Subtype + "\r\n";
                    }
                }
                else
                {
                    output += "None\r\n";
                }
                output += "\r\n\r\n";
            }
            output += "Devices in use:\r\n\r\n";
            int offset = 0;
            if (DeviceHandlers.Length > 0)
            {
                output += "Station  range:\tDevice ID:\t Device type:\r\n";
                output += "============\t============\t==============\r\n";
                foreach (ChannelInfo t in DeviceHandlers)
                {
                    if (t != null)
                    {
                        // Station ids advance only for non-null handlers, so unused boxes take no
                        // id. With handlers [a, null, b], a gets FirstBoxId and b gets FirstBoxId
                        // plus 1.
                        BoxID boxid = ProgramPreferences.FirstBoxId.AddOffset(offset);
                        output += "Station : " + boxid.ToString() + "\t";
                        output += t.DevInfo.Identifier + "\t" + t.DevInfo.Subtype + "\r\n";
                        offset++;
                    }
                }

            }
            else
            {
                output += "None\r\n";
            }
            return output;
        }

        public int HandlerCount
        {
            // Throws while DeviceHandlers is still null; DeviceCount is the guarded form.
            get { return DeviceHandlers.Length; }
        }

        /// <summary>
        /// Resets the box's stored channel count from the device groups held by
        /// ChannelHub.AppSession, not this instance's DeviceGroups, and returns it. The descriptor
        /// must exist and point at a valid group and instance; an unused box with DeviceIndex -1
        /// would throw here.
        /// </summary>
        public int UpdateBoxChannels(int iDaq)
        {
            DaqMap.DaqBoxDescriptor info = ChannelMap.DaqBoxDescriptorArray[iDaq];
            ParallelPortLatencyTester.DeviceInfo2 devinfo = ChannelHub.AppSession.DeviceGroups[info.DeviceIndex][info.DeviceInstance];
            if (info.BankMode)
            {
                info.NumChannels = devinfo.ChannelsPerGroup;
            }
            else
            {
                info.NumChannels = devinfo.InputChannelCount;
            }
            return info.NumChannels;
        }

        /// <summary>
        /// In bank mode this also writes the bank size into the descriptor. Outside bank mode it
        /// returns the entry's ChannelCount, not InputChannelCount, and leaves NumChannels as it
        /// is.
        /// </summary>
        public int GetBoxChannelCount(int iDaq)
        {
            DaqMap.DaqBoxDescriptor info = ChannelMap.DaqBoxDescriptorArray[iDaq];
            ParallelPortLatencyTester.DeviceInfo2 devinfo = ChannelHub.AppSession.DeviceGroups[info.DeviceIndex][info.DeviceInstance];
            if (info.BankMode)
            {
                return info.NumChannels = devinfo.ChannelsPerGroup;
            }
            return devinfo.ChannelCount;
        }

        /// <summary>
        /// The first non-null slot in box order, or null before CreateHandlers or when every box is
        /// unused.
        /// </summary>
        public ChannelInfo GetFirstHandler()
        {
            if (DeviceHandlers == null)
            {
                return null;
            }
            foreach (ChannelInfo dao in DeviceHandlers)
            {
                if (dao != null)
                {
                    return dao;
                }
            }
            return null;
        }


        /// <summary>
        /// Does nothing until ApplyConfiguration has built the window. A visible window is restored
        /// and raised without a refresh. A hidden one has its test-type radio reset from Config and
        /// is shown modelessly.
        /// </summary>
        public void ShowConfigurationWindow()
        {
            if (ConfigurationWindow == null)
            {
                return;
            }
            if (ConfigurationWindow.Visible)
            {
                ConfigurationWindow.WindowState = FormWindowState.Normal;
                ConfigurationWindow.BringToFront();
                return;
            }
            ConfigurationWindow.SelectTestTypeRadio(Config);
            ConfigurationWindow.Show();
        }

        #region The names other classes use for the members above

        // The handlers, one per box (bank boxes share theirs).
        public ChannelInfo[] Devices { get { return DeviceHandlers; } }
        public ChannelInfo[] DeviceList { get { return DeviceHandlers; } }
        public ChannelInfo[] varEphysDevicesControlV { get { return DeviceHandlers; } }
        public ChannelInfo[] ChannelInfos { get { return DeviceHandlers; } }
        public ChannelInfo[] Acquisitions { get { return DeviceHandlers; } }
        public ChannelInfo[] Stations { get { return DeviceHandlers; } }
        public ChannelInfo[] Boxes { get { return DeviceHandlers; } }
        public ChannelInfo GetDevice(int iDaq) { return GetHandler(iDaq); }
        public ChannelInfo GetChannelInfo(int iDaq) { return GetHandler(iDaq); }
        public ChannelInfo ReturnCurrentSelectedDeviceControl(int iDaq) { return GetHandler(iDaq); }
        /// <summary>
        /// Uses ChannelHub.SelectedBox as the index, so this returns null when that box has no
        /// handler.
        /// </summary>
        public ChannelInfo GetCurrentDevice() { return GetHandler(ChannelHub.SelectedBox); }

        // The number of boxes.
        public int DeviceCount { get { return DeviceHandlers == null ? 0 : HandlerCount; } }
        /// <summary>
        /// DeviceCount gives 0 before CreateHandlers instead of throwing like HandlerCount; these
        /// names all forward to it.
        /// </summary>
        public int TotalBoxes { get { return DeviceCount; } }
        public int BoxCount { get { return DeviceCount; } }
        public int StationCount { get { return DeviceCount; } }
        public int varNumberOfBoxes { get { return DeviceCount; } }

        // The DAQ map (which device and channels each box uses, and the file format).
        public DaqMap DaqMap { get { return ChannelMap; } }
        public DaqMap Layout { get { return ChannelMap; } }
        public DaqMap Hardware { get { return ChannelMap; } }
        public DaqMap Tabs { get { return ChannelMap; } }
        public DaqMap Ephys { get { return ChannelMap; } }
        public DaqMap varEphysDevicesControl { get { return ChannelMap; } }
        public DaqMap SaveOptions { get { return ChannelMap; } }

        // The channel map, under the names of the devices that refresh it.
        public ChannelMap VirtualChannelInfo { get { return Config; } }
        public ChannelMap Display { get { return Config; } }

        public ChannelInfo[] BoxControllers { get { return DeviceHandlers; } }
        public SpikeRecorder GetRecorder() { return EphysData; }
        /// <summary>True until the constructor has built the channel settings.</summary>
        public bool IsLoading { get { return Config == null; } }
        /// <summary>
        /// The total summed by CreateHandlers; it is zero after the hardware checks reset it and
        /// before handlers are built.
        /// </summary>
        public int ChannelCount { get { return TotalAssignedChannels; } }

        /// <summary>
        /// All three forward to GetBoxChannelCount, so in bank mode a read also rewrites the
        /// descriptor's NumChannels.
        /// </summary>
        public int GetChannelCount(int iDaq) { return GetBoxChannelCount(iDaq); }
        public int getChannelCount(int iDaq) { return GetBoxChannelCount(iDaq); }
        public int nGet_MaxNumOfVirtualDAQsPerArray(int iDaq) { return GetBoxChannelCount(iDaq); }

        /// <summary>Where the devices' diagnostic lines go (ChannelInfo.DiagnosticOut).</summary>
        public System.IO.TextWriter OutputFile
        {
            // Falls back to TextWriter.Null on first read, so writers need no null check;
            // assigning null brings the fallback back on the next read.
            get { return outputFile ?? (outputFile = System.IO.TextWriter.Null); }
            set { outputFile = value; }
        }
        System.IO.TextWriter outputFile;

        #endregion

    }
}
