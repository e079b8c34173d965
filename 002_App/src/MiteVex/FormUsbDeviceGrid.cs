/*
 * Shows a dialog grid that lets the user bind each detected USB device, keyed by serial number, to
 * a station number and a device type, and answers station queries from that binding. AddDevices
 * must run first: it stores the scanner and the current detection set, merges them into the map
 * loaded from the XML device file, programs bit modes and fills the grid. Grid edits stay in the
 * grid until Save changes copies them back into devDic, programs the devices, and writes the XML
 * file and the registry. The query methods only look at devDic entries whose serial is in the
 * current detection set, and closing the window only hides it, so this state lives on between
 * showings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using App;
using MiteVex.Library;

namespace MiteVex
{
    /// <summary>
    /// Holds the remembered device map for the whole session, because FormCloseCleanup hides the
    /// form instead of letting it close.
    /// </summary>
    public class FormUsbDeviceGrid : Form
    {
        /// <summary>
        /// Column Index Constants
        /// </summary>
        private const int NUMBERINGSCHEME_COLUMN_INDEX_BOXNUM = 0;

        /// <summary>
        /// These indices must match the column order given to Columns.AddRange in
        /// InitializeComponent: station, channels, type, serial.
        /// </summary>
        private const int NUMBERINGSCHEME_COLUMN_INDEX_CHANNELS = 1;
        private const int NUMBERINGSCHEME_COLUMN_INDEX_DEVICETYPE = 2;
        private const int NUMBERINGSCHEME_COLUMN_INDEX_SERIALNUM = 3;
        /// <summary>
        /// Every device known by serial number: those loaded from the XML file plus those merged in
        /// by AddDevices, whether or not they are plugged in now.
        /// </summary>
        private Dictionary<string, FTDevices.DeviceMap> devDic = new Dictionary<string, FTDevices.DeviceMap>();
        /// <summary>
        /// Built by SortDetectedBoxIDs from detected devices only; FindFirstFreeBoxID reads it, so
        /// it must be rebuilt before free IDs are looked up.
        /// </summary>
        private Dictionary<int, FTDevices.DeviceMap> boxidDic = new Dictionary<int, FTDevices.DeviceMap>();
        /// <summary>
        /// Scanner passed to AddDevices; it stays null until then, and the refresh and auto-detect
        /// paths check for that.
        /// </summary>
        private FTDevices globalThisUsb;
        /// <summary>
        /// Serials seen by the latest detection, assigned only in AddDevices; every query below
        /// filters devDic against it, so they depend on AddDevices having run.
        /// </summary>
        public Dictionary<string, FTDevices.DeviceMap> DetectedDeviceDictionary;

        private IContainer components;
        private DataGridView dataGridViewDeviceList;
        private Button buttonOK;
        private Button buttonCancel;
        private CheckBox checkBoxShowUninstalledDevices;
        private CheckBox checkBoxAutoDetect;
        private Button buttonRescanDevices;
        private CheckBox checkBoxShowComPort;
        private DataGridViewTextBoxColumn BoxNumber;
        private DataGridViewTextBoxColumn NumChannels;
        private DataGridViewComboBoxColumn DeviceType;
        private DataGridViewTextBoxColumn SerialNumber;

        public FormUsbDeviceGrid()
        {
            InitializeComponent();

            this.dataGridViewDeviceList.DataError += dataGridViewDeviceList_DataError;

            // Box number cells are typed as int, so the column's N0 format and the ascending sort
            // in PopulateGrid work on numbers: 10 sorts after 9, not before 2.
            this.dataGridViewDeviceList.Columns[NUMBERINGSCHEME_COLUMN_INDEX_BOXNUM].ValueType = (typeof(int));

            // Any program-wide refresh makes this form rescan and rebuild its grid.
            ChannelHub.RefreshEvent += RefreshInLineEventHandler;

            // The remembered-devices checkbox is hidden and disabled, so users cannot tick it; its
            // Checked value feeds the first argument of the private PopulateGrid.
            checkBoxShowUninstalledDevices.Enabled = false;
            checkBoxShowUninstalledDevices.Visible = false;
        }

        private void RefreshInLineEventHandler()
        {
            // A refresh that arrives before AddDevices has set the scanner does nothing.
            if (globalThisUsb == null) return; //haven't initialized yet
            globalThisUsb.ScanDevices(0, false);
            PopulateGrid();
        }

        /// <summary>
        /// Rebuilds the grid on the UI thread. When auto-detect is on, it first updates device
        /// types in devDic, then adds rows, sorts them by station, brings the form to the top and
        /// clears the selection.
        /// </summary>
        public void PopulateGrid()
        {
            // Calls from a worker thread, such as refresh events, are marshalled through Invoke
            // and re-enter this method on the UI thread.
            if (InvokeRequired)
            {
                // We're not in the UI thread, so we need to call Invoke
                Invoke((Action)(() =>
                {
                    PopulateGrid();
                }));
                return;
            }

            //Clear Grid
            dataGridViewDeviceList.Rows.Clear();

            if (checkBoxAutoDetect.Checked) AutoDetectDeviceTypes();
            // Ignored devices are always included here, so the user can still see them and change
            // their type.
            PopulateGrid(checkBoxShowUninstalledDevices.Checked, true);

            dataGridViewDeviceList.Sort(dataGridViewDeviceList.Columns[NUMBERINGSCHEME_COLUMN_INDEX_BOXNUM],
                ListSortDirection.Ascending);

            TopMost = true;
            //Deselect
            dataGridViewDeviceList.ClearSelection();
        }

        /// <summary>
        /// A combo cell whose value is not among its Items, for example a stored type that is not
        /// offered for this device's sub-device count, makes the grid raise DataError; the cell is
        /// then reset to the Unknown description.
        /// </summary>
        private void dataGridViewDeviceList_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            if (e.ColumnIndex == NUMBERINGSCHEME_COLUMN_INDEX_DEVICETYPE)
            {
                DataGridViewComboBoxCell cell =
                    (DataGridViewComboBoxCell)
                        dataGridViewDeviceList.Rows[e.RowIndex].Cells[e.ColumnIndex];
                cell.Value = EnumExtensions.GetDescription(FTDevices.DeviceType.Unknown);
            }
        }

        /// <summary>
        /// Merges a fresh detection into the stored map. A known serial keeps its saved station and
        /// type but takes the rest from the new detection; a new serial gets a null station and
        /// Unknown type. If reading the XML fails, devDic starts empty, so every detected device is
        /// treated as new.
        /// </summary>
        public void AddDevices(FTDevices usb, Dictionary<string, FTDevices.DeviceMap> detectedDevices)
        {
            if (InvokeRequired)
            {
                Invoke((Action) (() => AddDevices(usb, detectedDevices)));
                return;
            }

            //Clear Grid
            globalThisUsb = usb;
            DetectedDeviceDictionary = detectedDevices;
            dataGridViewDeviceList.Rows.Clear();

            //Figure previously detected devices
            try
            {
                Xml.ReadXmlDictionary(out devDic, ProgramPreferences.XmlDeviceMapFile);
            }
            catch (Exception) //something went wrong...
            {
                devDic = new Dictionary<string, FTDevices.DeviceMap>();
            }

            //foreach newly detected device, update the currently detected dictionary
            foreach (var kvp in detectedDevices)
            {
                string serialNum = kvp.Key;

                if (devDic.ContainsKey(serialNum))
                {
                    FTDevices.DeviceMap oldMap = devDic[serialNum];
                    var newMap = new FTDevices.DeviceMap(oldMap.DevBoxID, kvp.Value, oldMap.deviceType);
                    devDic[serialNum] = newMap;
                }
                else
                {
                    devDic.Add(serialNum, new FTDevices.DeviceMap((BoxID)null, kvp.Value, FTDevices.DeviceType.Unknown));
                }
            }

            // Bit modes are programmed from the merged types before the grid is shown.
            ProgramDeviceBitBangModes();
            PopulateGrid();
        }

        /// <summary>
        /// Turns a 0-based box index into a station ID and reports whether any detected device is
        /// mapped to that station; devices that are remembered but not present do not count.
        /// </summary>
        public bool DoesBoxHaveInstalledDevice(int boxIndex)
        {
            var boxID = ProgramPreferences.GetBoxIdAt(boxIndex); //convert box index into box id

            foreach (var kvp in devDic)
            {
                if (DetectedDeviceDictionary.ContainsKey(kvp.Key)) //check if current USB dictionary does contain the serial number
                {
                    if (kvp.Value.DevBoxID == boxID) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first detected device mapped to the given station, or null if none is.
        /// </summary>
        public FTDevices.DeviceMap GetDeviceMapFromBoxID(BoxID boxNumber)
        {
            foreach (var kvp in devDic)
            {
                if (DetectedDeviceDictionary.ContainsKey(kvp.Key)) //check if current USB dictionary does contain the serial number
                {
                    var map = kvp.Value;
                    if (map.DevBoxID == boxNumber) return map;
                }
            }
            return null;
        }

        /// <summary>
        /// The first detected device whose DeviceIndexList holds devIndex decides the answer. An
        /// index that no detected device claims is treated as ignored.
        /// </summary>
        public bool IsDeviceIgnored(int devIndex)
        {
            foreach (var kvp in devDic)
            {
                if (DetectedDeviceDictionary.ContainsKey(kvp.Key)) //check if current USB dictionary does contain the serial number
                {
                    var map = kvp.Value;
                    if (map.DeviceIndexList.Contains(devIndex)) return map.deviceType == FTDevices.DeviceType.Ignored;
                }
            }
            return true; // better to block than to let it open
        }

        /// <summary>
        /// Counts detected devices that are not Ignored; Unknown devices are counted as well.
        /// </summary>
        public int CountInstalledUSBDevices()
        {
            var numUsb = 0;
            foreach (var kvp in devDic)
            {
                if (DetectedDeviceDictionary.ContainsKey(kvp.Key))
                {
                    var map = kvp.Value;
                    if (map.deviceType != FTDevices.DeviceType.Ignored) numUsb++;
                }
            }

            return numUsb;
        }

        /// <summary>
        /// Clears the rows and adds one row per devDic entry that passes the filter. The channel
        /// column shows eight per sub-device, so a device with 4 sub-devices shows 32.
        /// </summary>
        private void PopulateGrid(bool IncludeAllDevices, bool IncludeIgnoredDevices)
        {
            dataGridViewDeviceList.Rows.Clear();

            foreach (var kvp in devDic)
            {
                // Without the show-all flag, only devices present now get a row; Ignored devices
                // are included only when the include-ignored flag is set, else they drop out of
                // the grid and out of WriteModifiedDictionarytoDeviceMap.
                if (IncludeAllDevices || (DetectedDeviceDictionary.ContainsKey(kvp.Key) &&
                                          (IncludeIgnoredDevices ||
                                           kvp.Value.deviceType != FTDevices.DeviceType.Ignored)))
                {
                    int selected = dataGridViewDeviceList.Rows.Add(
                        kvp.Value.DevBoxID,
                        kvp.Value.NumSubDevices*8,
                        null, //this is set later below
                        kvp.Key
                        );
                    DataGridViewCellCollection tmpCell = dataGridViewDeviceList.Rows[selected].Cells;

                    var devType = (DataGridViewComboBoxCell) tmpCell[NUMBERINGSCHEME_COLUMN_INDEX_DEVICETYPE];

                    // Each cell offers Unknown and Ignored first, then only the types possible for
                    // this sub-device count; the value is set after the Items are filled so it
                    // matches an entry.
                    devType.Items.Add(EnumExtensions.GetDescription(FTDevices.DeviceType.Unknown));
                    devType.Items.Add(EnumExtensions.GetDescription(FTDevices.DeviceType.Ignored));
                    devType.Items.AddRange(FTDevices.GetPossibleDeviceTypeStrings(kvp.Value.NumSubDevices).ToArray());
                    // With auto-detect on, the type cell is locked because the detected type would
                    // overwrite a manual choice on the next rebuild.
                    if (checkBoxAutoDetect.Checked) devType.ReadOnly = true;
                    devType.Value = EnumExtensions.GetDescription(kvp.Value.deviceType);
                }
            }
        }

        /// <summary>
        /// Writes detected types straight into the devDic entries. An Unknown result keeps the old
        /// type, so a manual choice survives a failed detection, and Ignored devices are never
        /// probed.
        /// </summary>
        private void AutoDetectDeviceTypes()
        {
            if (globalThisUsb == null) return; //haven't initialized yet
            foreach (var kvp in devDic)
            {
                if (DetectedDeviceDictionary.ContainsKey(kvp.Key) &&
                    kvp.Value.deviceType != FTDevices.DeviceType.Ignored)
                {
                    var dtype = globalThisUsb.AutoDetectDeviceType(kvp.Value);
                    if (dtype != FTDevices.DeviceType.Unknown) kvp.Value.deviceType = dtype;
                }
            }
        }

        /// <summary>
        /// Copies the station and type shown in each grid row back into devDic, turning the
        /// description text back into the enum with FromDescription. Serials without a row, such as
        /// ignored devices hidden by the filter, keep their stored values.
        /// </summary>
        private void WriteModifiedDictionarytoDeviceMap()
        {
            int numDevices = dataGridViewDeviceList.Rows.Count;

            for (int i = 0; i < numDevices; i++)
            {
                DataGridViewCellCollection tmpCell = dataGridViewDeviceList.Rows[i].Cells;
                var serialNum = (string) tmpCell[NUMBERINGSCHEME_COLUMN_INDEX_SERIALNUM].Value;

                if (devDic.ContainsKey(serialNum))
                {
                    var oldMap = devDic[serialNum];

                    var boxNum = new BoxID(int.Parse(tmpCell[NUMBERINGSCHEME_COLUMN_INDEX_BOXNUM].Value.ToString()));
                    var devTypeString = (string) tmpCell[NUMBERINGSCHEME_COLUMN_INDEX_DEVICETYPE].Value;
                    FTDevices.DeviceType deviceType = EnumExtensions.FromDescription<FTDevices.DeviceType>(devTypeString);

                    var newMap = new FTDevices.DeviceMap(boxNum, oldMap, deviceType);
                    devDic[serialNum] = newMap;
                }
            }
        }

        /// <summary>
        /// Configures the main window for each station: detected, non-Ignored devices get input and
        /// output counts from their type's maps, and stations with no such device get 0 and 0.
        /// </summary>
        public void UpdateGUI_grid() //updates the status of all channels
        {
            int numDevices = dataGridViewDeviceList.Rows.Count;

            // In this case it logs a message with a callback that runs this method again, and
            // returns without configuring anything.
            if (!Logger.CPPSpikeDetect && numDevices > 0)
            {
                ChannelHub.LogError("Please wait while windows refresh.", () => UpdateGUI_grid());
                return;
            }

            var knownBoxIDs = new List<int>();

            for (int i = 0; i < numDevices; i++)
            {
                DataGridViewCellCollection tmpCell = dataGridViewDeviceList.Rows[i].Cells;
                var serialNum = (string) tmpCell[NUMBERINGSCHEME_COLUMN_INDEX_SERIALNUM].Value;

                if (devDic.ContainsKey(serialNum))
                {
                    FTDevices.DeviceMap devMap = devDic[serialNum];
                    if (devMap.deviceType == FTDevices.DeviceType.Ignored) continue;
                    // Stations become 0-based indexes: with FirstBoxId 1, station 3 becomes index
                    // 2.
                    int boxIndex = devMap.DevBoxID.Value - ProgramPreferences.FirstBoxId.Value;
                    FTDevices.DeviceType deviceType = devMap.deviceType;

                    knownBoxIDs.Add(boxIndex);
                    ChannelHub.mainGUI.ConfigureGUIforDevice(boxIndex,
                        FTDevices.GetInputMap(deviceType).Length,
                        FTDevices.GetOutputMap(deviceType).Length);
                }
            }

            for (int boxIndex = 0; boxIndex < ProgramPreferences.BoxCount; boxIndex++)
            {
                if (!knownBoxIDs.Contains(boxIndex))
                    ChannelHub.mainGUI.ConfigureGUIforDevice(boxIndex, 0, 0);
            }
        }

        /// <summary>
        /// When two detected devices share a station, the first one found keeps the slot and the
        /// other is left out.
        /// </summary>
        private void SortDetectedBoxIDs() //sort the detected complex dictionary by BoxID
        {
            boxidDic.Clear();
            foreach (var kvp in devDic.Where(d => DetectedDeviceDictionary.ContainsKey(d.Key)))
            {
                if (!boxidDic.ContainsKey(kvp.Value.DevBoxID.Value))
                    boxidDic.Add(kvp.Value.DevBoxID.Value, kvp.Value);
            }
        }

        /// <summary>
        /// Scans FirstBoxId through LastBoxId inclusive: with 1 to 4 and stations 1 and 2 taken, it
        /// returns 3. It returns -1 when every station is taken.
        /// </summary>
        public int FindFirstFreeBoxID()
        {
            for (int i = ProgramPreferences.FirstBoxId.Value; i <= ProgramPreferences.LastBoxId.Value; i++)
            {
                if (!(boxidDic.ContainsKey(i))) return i;
            }
            return -1; //unable to find a free boxID
        }

        /// <summary>
        /// Returns false for the first detected, non-Ignored device that has no station or is still
        /// Unknown. A JingaHi device with no station is given the first free one instead, and the
        /// change is saved right away.
        /// </summary>
        public bool AreAllDevicesAssigned() //returns TRUE if all devices in Global Complex Dictionary have a box number
        {
            SortDetectedBoxIDs(); //sort into box IDs
            foreach (var kvp in devDic)
            {
                if (DetectedDeviceDictionary.ContainsKey(kvp.Key))
                {
                    FTDevices.DeviceMap map = kvp.Value;
                    if (map.deviceType != FTDevices.DeviceType.Ignored) //device is ignored by user
                    {
                        if (map.DevBoxID == null || map.DevBoxID.Value < 0)
                        {
                            if (map.deviceType == FTDevices.DeviceType.JingaHi)
                            {
                                int unusedBoxID = FindFirstFreeBoxID();
                                if (unusedBoxID < 0)
                                {
                                    MessageBox.Show("Found possible Jinga Hi TTL interface, but there is no available station to assign it to.");
                                    return false;
                                }
                                map.DevBoxID = new BoxID(unusedBoxID);
                                // Recording the new station in boxidDic stops a later JingaHi
                                // device from being given the same number in this loop.
                                boxidDic.Add(unusedBoxID, map);
                                PopulateGrid();
                                WriteToXml();
                                MessageBox.Show("Congratulations: Found Jinga Hi TTL interface, and assigned it to station " + unusedBoxID.ToString());
                                continue;
                            }
                            return false;
                        }
                        if (kvp.Value.deviceType == FTDevices.DeviceType.Unknown)
                            return false; //device not manually specified yet. This is our default - every device should be fully enabled
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Builds one text line per detected device with its model, type, station and COM port, for
        /// use in messages.
        /// </summary>
        public string GetDeviceMapString()
        {
            SortDetectedBoxIDs();
            string mapStr = "\n\nList of TTL devices:\n";

            foreach (var kvp in devDic)
            {
                if (DetectedDeviceDictionary.ContainsKey(kvp.Key))
                {
                    FTDevices.DeviceMap map = kvp.Value;
                    mapStr += "Device Name: " + map.FTDI_model + "\tDevice Type: " + map.deviceType +
                              "\tStation: " + map.DevBoxID.Value + "\tCOM port: " + map.GetComPortString() + "\n";
                }
            }
            return mapStr + "\n";
        }

        /// <summary>
        /// Bit modes are set from the current types before the map is saved to XML and the registry
        /// is written.
        /// </summary>
        private void WriteToXml()
        {
            ProgramDeviceBitBangModes(); //program the devices first
            Xml.WriteDictionaryToXml(devDic, ProgramPreferences.XmlDeviceMapFile);
            ChannelHub.WriteToRegistry();
        }

        /// <summary>
        /// The grid must be copied into devDic before saving, or the user's edits are lost; the
        /// form is hidden, not closed, so it can be shown again.
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            WriteModifiedDictionarytoDeviceMap();

            //Write devs to XML
            WriteToXml();

            DialogResult = DialogResult.OK;
            Hide();
        }

        /// <summary>
        /// Sets each detected device's bit mode from its type. SmartCtrl gets a list of
        /// per-sub-device values and the other handled types get one value; Unknown, Ignored and
        /// any other type are left alone.
        /// </summary>
        private void ProgramDeviceBitBangModes()
        {
            foreach (var kvp in devDic)
            {
                if (DetectedDeviceDictionary.ContainsKey(kvp.Key))
                {
                    var type = kvp.Value.deviceType;
                    switch (type)
                    {
                        case FTDevices.DeviceType.SmartCtrlMini:
                            globalThisUsb.SetBitMode(kvp.Value.DeviceIndexList, 0x17);
                            break;
                        case FTDevices.DeviceType.SmartCtrl:
                            globalThisUsb.SetBitMode(kvp.Value.DeviceIndexList, new List<byte>() {0xFF, 0x00, 0xFF, 0x00});
                            break;
                        case FTDevices.DeviceType.SuperPortInput:
                            globalThisUsb.SetBitMode(kvp.Value.DeviceIndexList, 0x00);
                            break;
                        case FTDevices.DeviceType.SuperPortOutput:
                            globalThisUsb.SetBitMode(kvp.Value.DeviceIndexList, 0xFF);
                            break;
                        case FTDevices.DeviceType.JingaHi:
                            globalThisUsb.SetBitMode(kvp.Value.DeviceIndexList, 0x00);
                            break;
                        default:
                            break;
                    }
                }
            }
        }


        /// <summary>
        /// Unless the program is exiting, closing is cancelled and the form is hidden, which keeps
        /// devDic and the grid for the next showing.
        /// </summary>
        private void FormCloseCleanup(object sender, FormClosingEventArgs e)
        {
            if (Logger.IsExiting) return;
            e.Cancel = true;

            Hide();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Hide();
        }

        private void checkBoxAutoDetect_CheckedChanged(object sender, EventArgs e)
        {
            PopulateGrid();
        }

        private void checkBoxShowUninstalledDevices_CheckedChanged(object sender, EventArgs e)
        {
            PopulateGrid();
        }

        /// <summary>
        /// Rescans after a short pause, then rebuilds the grid from devDic.
        /// </summary>
        private void buttonRescanDevices_Click(object sender, EventArgs e)
        {
            Thread.Sleep(100);
            globalThisUsb.ScanDevices();
            PopulateGrid();
        }

        private void dataGridViewDeviceList_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
        }

        /// <summary>
        /// Handles the hidden Show Com Port checkbox by rebuilding the grid.
        /// </summary>
        private void dataGridView1_CellValueChanged(object sender, EventArgs e)
        {
            PopulateGrid();
        }

        /// <summary>
        /// Raised from the grid's CellContentClick in InitializeComponent; it only warns the user,
        /// because the type cell is already read-only while auto-detect is on.
        /// </summary>
        private void dataGridViewDeviceList_CellValueChanged_1(object sender, DataGridViewCellEventArgs e)
        {
            if (e.ColumnIndex == NUMBERINGSCHEME_COLUMN_INDEX_DEVICETYPE && checkBoxAutoDetect.Checked)
            {
                MessageBox.Show("Please turn off \"Autodetect Device Type\" if you want to change the device type");
            }
        }

        /// <summary>
        /// Frees the designer component container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls. Auto-detect starts checked, so type cells begin read-only; the
        /// channel and serial columns are always read-only, leaving station and type as the only
        /// editable values.
        /// </summary>
        private void InitializeComponent()
        {
            DataGridViewCellStyle boxNumberCellStyle = new DataGridViewCellStyle();
            this.dataGridViewDeviceList = new DataGridView();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            this.checkBoxShowUninstalledDevices = new CheckBox();
            this.checkBoxAutoDetect = new CheckBox();
            this.buttonRescanDevices = new Button();
            this.checkBoxShowComPort = new CheckBox();
            this.BoxNumber = new DataGridViewTextBoxColumn();
            this.NumChannels = new DataGridViewTextBoxColumn();
            this.DeviceType = new DataGridViewComboBoxColumn();
            this.SerialNumber = new DataGridViewTextBoxColumn();
            ((ISupportInitialize)this.dataGridViewDeviceList).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridViewDeviceList
            // 
            this.dataGridViewDeviceList.AllowUserToAddRows = false;
            this.dataGridViewDeviceList.AllowUserToDeleteRows = false;
            this.dataGridViewDeviceList.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridViewDeviceList.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewDeviceList.Columns.AddRange(new DataGridViewColumn[]
            {
                this.BoxNumber,
                this.NumChannels,
                this.DeviceType,
                this.SerialNumber
            });
            this.dataGridViewDeviceList.Dock = DockStyle.Top;
            this.dataGridViewDeviceList.Location = new Point(0, 0);
            this.dataGridViewDeviceList.Name = "dataGridViewDeviceList";
            this.dataGridViewDeviceList.RowHeadersVisible = false;
            this.dataGridViewDeviceList.Size = new Size(431, 236);
            this.dataGridViewDeviceList.TabIndex = 0;
            this.dataGridViewDeviceList.CellContentClick += new DataGridViewCellEventHandler(this.dataGridViewDeviceList_CellValueChanged_1);
            this.dataGridViewDeviceList.CellValueChanged += new DataGridViewCellEventHandler(this.dataGridViewDeviceList_CellContentClick);
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.buttonOK.Location = new Point(265, 282);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(84, 23);
            this.buttonOK.TabIndex = 1;
            this.buttonOK.Text = "Save changes";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.buttonCancel.Location = new Point(355, 282);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(64, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            // 
            // checkBoxShowUninstalledDevices
            // 
            this.checkBoxShowUninstalledDevices.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.checkBoxShowUninstalledDevices.AutoSize = true;
            this.checkBoxShowUninstalledDevices.Location = new Point(13, 265);
            this.checkBoxShowUninstalledDevices.Name = "checkBoxShowUninstalledDevices";
            this.checkBoxShowUninstalledDevices.Size = new Size(258, 17);
            this.checkBoxShowUninstalledDevices.TabIndex = 3;
            this.checkBoxShowUninstalledDevices.Text = "Show Remembered Devices (even if not present)";
            this.checkBoxShowUninstalledDevices.UseVisualStyleBackColor = true;
            this.checkBoxShowUninstalledDevices.CheckedChanged += new EventHandler(this.checkBoxShowUninstalledDevices_CheckedChanged);
            // 
            // checkBoxAutoDetect
            // 
            this.checkBoxAutoDetect.AutoSize = true;
            this.checkBoxAutoDetect.Checked = true;
            this.checkBoxAutoDetect.CheckState = CheckState.Checked;
            this.checkBoxAutoDetect.Location = new Point(13, 242);
            this.checkBoxAutoDetect.Name = "checkBoxAutoDetect";
            this.checkBoxAutoDetect.Size = new Size(152, 17);
            this.checkBoxAutoDetect.TabIndex = 4;
            this.checkBoxAutoDetect.Text = "Auto Detect Device Types";
            this.checkBoxAutoDetect.UseVisualStyleBackColor = true;
            this.checkBoxAutoDetect.CheckedChanged += new EventHandler(this.checkBoxAutoDetect_CheckedChanged);
            // 
            // buttonRescanDevices
            // 
            this.buttonRescanDevices.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.buttonRescanDevices.AutoSize = true;
            this.buttonRescanDevices.Location = new Point(313, 253);
            this.buttonRescanDevices.Name = "buttonRescanDevices";
            this.buttonRescanDevices.Size = new Size(106, 23);
            this.buttonRescanDevices.TabIndex = 5;
            this.buttonRescanDevices.Text = "Rescan Devices";
            this.buttonRescanDevices.UseVisualStyleBackColor = true;
            this.buttonRescanDevices.Click += new EventHandler(this.buttonRescanDevices_Click);
            // 
            // checkBoxShowComPort
            // 
            this.checkBoxShowComPort.AutoSize = true;
            this.checkBoxShowComPort.Location = new Point(13, 288);
            this.checkBoxShowComPort.Name = "checkBoxShowComPort";
            this.checkBoxShowComPort.Size = new Size(99, 17);
            this.checkBoxShowComPort.TabIndex = 6;
            this.checkBoxShowComPort.Text = "Show Com Port";
            this.checkBoxShowComPort.UseVisualStyleBackColor = true;
            this.checkBoxShowComPort.Visible = false;
            this.checkBoxShowComPort.CheckedChanged += new EventHandler(this.dataGridView1_CellValueChanged);
            // 
            // BoxNumber
            // 
            boxNumberCellStyle.Format = "N0";
            boxNumberCellStyle.NullValue = null;
            this.BoxNumber.DefaultCellStyle = boxNumberCellStyle;
            this.BoxNumber.FillWeight = 52.13379F;
            this.BoxNumber.HeaderText = "Station#";
            this.BoxNumber.Name = "BoxNumber";
            // 
            // NumChannels
            // 
            this.NumChannels.FillWeight = 58.24998F;
            this.NumChannels.HeaderText = "Channels";
            this.NumChannels.Name = "NumChannels";
            this.NumChannels.ReadOnly = true;
            // 
            // DeviceType
            // 
            this.DeviceType.FillWeight = 143.4625F;
            this.DeviceType.HeaderText = "DeviceType";
            this.DeviceType.Name = "DeviceType";
            // 
            // SerialNumber
            // 
            this.SerialNumber.FillWeight = 85.1385F;
            this.SerialNumber.HeaderText = "Serial #";
            this.SerialNumber.Name = "SerialNumber";
            this.SerialNumber.ReadOnly = true;
            // 
            // FormUsbDeviceGrid
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(431, 311);
            this.Controls.Add(this.checkBoxShowComPort);
            this.Controls.Add(this.buttonRescanDevices);
            this.Controls.Add(this.checkBoxAutoDetect);
            this.Controls.Add(this.checkBoxShowUninstalledDevices);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.dataGridViewDeviceList);
            this.Name = "FormUsbDeviceGrid";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "ShowDevices";
            this.FormClosing += new FormClosingEventHandler(this.FormCloseCleanup);
            ((ISupportInitialize)this.dataGridViewDeviceList).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
