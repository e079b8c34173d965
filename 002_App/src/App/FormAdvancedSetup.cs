/*
 * Runs a setup dialog that maps the detected DAQ devices onto numbered recording stations
 * ("boxes") and stores the default recording type. The constructor loads the caller's map
 * (outputMap) into a working copy (daqDeviceMap). Auto-configure, assign and remove edit only that
 * working copy. Each edit redraws the grid through UpdateGrid and UpdateStationRow, and
 * UpdateControls re-enables the buttons from the current grid row and list selection. Only the OK
 * button copies the working map back into outputMap and writes the box count and experiment type
 * to ProgramPreferences, so Cancel leaves the caller's map as it was.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using static ClassLibraryShared.DataStructuresBase;
using MiteVex;
using MiteVex.DataStructures;

namespace App {
	internal class FormAdvancedSetup : Form {
		/// <summary>
		/// Win32 edit-control message that sets tab stops in a multiline text box.
		/// </summary>
		private const uint EM_SETTABSTOPS = 203;
		private static class NativeMethods {
			/// <summary>
			/// lParam is passed by ref so a single uint reaches the native side as a pointer, which
			/// is the form EM_SETTABSTOPS expects.
			/// </summary>
			[System.Runtime.InteropServices.DllImport("USER32.dll", EntryPoint = "SendMessage")]
			public static extern IntPtr SendMessage(IntPtr hWnd,
				uint msg, IntPtr wParam, ref uint lParam);
		}

		/// <summary>
		/// The outer index is the device index stored in descriptors as DeviceIndex, and the inner
		/// index is the instance number (DeviceInstance). Entry [0] of each inner list describes
		/// the device and is read for its name, channels and Enabled flag, so every inner list must
		/// hold at least one element.
		/// </summary>
		private List<List<ParallelPortLatencyTester.DeviceInfo2>> availableDevices; // list of available devices
		/// <summary>
		/// Working map that the grid shows and the buttons edit; it is sized to the spinner value
		/// by SyncDaqMap.
		/// </summary>
		private DaqMap daqDeviceMap;
		/// <summary>
		/// The caller's map. SyncDaqMap(false) reads from it, and it is overwritten only in
		/// buttonOK_Click.
		/// </summary>
		private DaqMap outputMap;
		private int numEphysBoxes;
		private BoxID boxIDNumbers;
		/// <summary>
		/// While true, numericUpDownNumEphysBoxes_ValueChanged returns at once. The constructor
		/// uses this so that setting the stored box count does not trigger a sync before the device
		/// list is loaded.
		/// </summary>
		private bool preventNumBoxChange;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Label labelChooseDaq;
		private MiteVex.DisableListBox listBoxDevices;
		private System.Windows.Forms.TextBox textBoxDeviceInfo;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.SplitContainer splitContainer1;
		private System.Windows.Forms.Panel panelBasicOptions;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.RadioButton radioButtonEEG_LFP;
		private System.Windows.Forms.RadioButton radioButtonSpikeRecordings;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ComboBox comboBoxFileformat;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.CheckBox checkBoxUseAllChannelsPerBox;
		private System.Windows.Forms.SplitContainer splitContainer2;
		private System.Windows.Forms.DataGridView dataGridViewChamberMap;
		private System.Windows.Forms.Button buttonSetDeviceToBox;
		private System.Windows.Forms.Button buttonAuto;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.NumericUpDown numericUpDownNumEphysBoxes;
		private System.Windows.Forms.Button buttonRemoveDevice;
		private System.Windows.Forms.Label labelDeviceInfo;
		private System.Windows.Forms.CheckBox checkBoxShowAdvancedInformation;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.DataGridViewTextBoxColumn Chamber;
		private System.Windows.Forms.DataGridViewTextBoxColumn DeviceType;
		private System.Windows.Forms.DataGridViewTextBoxColumn DeviceID;
		private System.Windows.Forms.DataGridViewTextBoxColumn Bank;
		private System.Windows.Forms.DataGridViewTextBoxColumn Channels;
		private System.Windows.Forms.DataGridViewTextBoxColumn MaxSampleRAte;
		private System.Windows.Forms.DataGridViewTextBoxColumn PreampGain;
		private System.Windows.Forms.DataGridViewTextBoxColumn Description;
		/// <summary>
		/// Keys must match the item order of comboBoxFileformat: item 0 is PLX and item 1 is CSV.
		/// </summary>
		private Dictionary<int, FileFormats> fileFormatMap = new Dictionary<int, FileFormats>()
			{{0, FileFormats.Plexon}, {1, FileFormats.Csv}};

		/// <summary>
		/// Order matters: outputMap must be assigned before LoadStationDevices, because that method
		/// ends in SyncDaqMap(false), which reads outputMap.
		/// </summary>
		public FormAdvancedSetup(
			DaqMap daqMap,
			List<List<ParallelPortLatencyTester.DeviceInfo2>> deviceList) {
			InitializeComponent();
			outputMap = daqMap;
			dataGridViewChamberMap.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
			dataGridViewChamberMap.AllowUserToAddRows = false;
			dataGridViewChamberMap.AllowUserToOrderColumns = false;
			textBoxDeviceInfo.WordWrap = false;
			// With one entry, 160 dialog units becomes the spacing between every tab stop. This
			// lines up tab-separated columns in the device description text.
			SetTabStops(textBoxDeviceInfo, new uint[] {160u});
			comboBoxFileformat.SelectedIndex = 0; // default
			preventNumBoxChange = true;
			numericUpDownNumEphysBoxes.Value = (decimal) ProgramPreferences.BoxCount;

			preventNumBoxChange = false;

			LoadStationDevices(deviceList);

			splitContainer2.Visible = true;
		}

		/// <summary>
		/// Only a one-element array is sent. A wParam of 1 tells the edit control to repeat that
		/// single stop across the whole line. Reading textBox.Handle creates the native window if
		/// it does not exist yet.
		/// </summary>
		private static void SetTabStops(TextBox textBox, uint[] tabStops) {
			if (tabStops == null || tabStops.Length == 0) {
				return;
			}

			if (tabStops.Length == 1) {
				uint tabStop = tabStops[0];
				try {
					NativeMethods.SendMessage(textBox.Handle, EM_SETTABSTOPS, new IntPtr(1), ref tabStop);
				}
				catch (DllNotFoundException) {
					// No USER32 outside Windows: the text box keeps its default tab stops.
				}
				catch (EntryPointNotFoundException) {
				}
			}

			textBox.Invalidate();
		}

		/// <summary>
		/// Runs each time the dialog is shown, so reopening it picks up the current preferences and
		/// outputMap.
		/// </summary>
		private void FormAdvancedSetup_VisibleChanged(object sender, EventArgs e) {
			if (Visible) {
				RefreshBoxes();
			}
		}

		/// <summary>
		/// Only grows the working map to the stored box count; SyncDaqMap then sets its exact size
		/// from the spinner. Setting the spinner value here can raise ValueChanged
		/// (SyncDaqMap(true)) before the SyncDaqMap(false) call below reloads the grid from
		/// outputMap.
		/// </summary>
		public void RefreshBoxes() {
			if (daqDeviceMap == null) {
				daqDeviceMap = new DaqMap(ProgramPreferences.BoxCount);
			}

			if (ProgramPreferences.BoxCount
			    > daqDeviceMap.DaqBoxDescriptorArray.Length) {
				daqDeviceMap.Resize(ProgramPreferences.BoxCount);
			}

			checkBoxUseAllChannelsPerBox.Checked = false;


			numEphysBoxes = ProgramPreferences.BoxCount;
			numericUpDownNumEphysBoxes.Value = numEphysBoxes;
			boxIDNumbers = new BoxID(ProgramPreferences.FirstBoxId.Value);
			// visibilities and text
			SyncDaqMap(false);

			// default experiment type
			switch ((ProgramPreferences.SwitchState)
			        ProgramPreferences.GetInteger(
				        ProgramPreferences.PreferenceInteger.DefaultExperimentType)) {
				// A stored value other than Off or On leaves both radio buttons as they were.
				case ProgramPreferences.SwitchState.Off: {
					radioButtonSpikeRecordings.Checked = true;
					break;
				}
				case ProgramPreferences.SwitchState.On: {
					radioButtonEEG_LFP.Checked = true;
					break;
				}
			}
		}

		/// <summary>
		/// Copies the first numEphysBoxes descriptors into outputMap and counts those that hold a
		/// device. For example, boxes holding device 1, nothing and device 2 give assignedCount 2,
		/// so no warning is shown.
		/// </summary>
		private void buttonOK_Click(object sender, EventArgs e) {
			numEphysBoxes = (int) numericUpDownNumEphysBoxes.Value;
			ProgramPreferences.BoxCount = numEphysBoxes;
			outputMap.Clear(numEphysBoxes);
			int assignedCount = 0;
			for (int x = 0; x < numEphysBoxes; x++) {
				outputMap.SetDevice(x, daqDeviceMap.GetDeviceFromBoxIndex(x));

				DaqMap.DaqBoxDescriptor desc = daqDeviceMap.GetDeviceFromBoxIndex(x);
				if (desc != null && desc.DeviceIndex >= 0) {
					assignedCount++;
				}
			}

			// SelectedIndex can be -1; resetting it to 0 keeps the dictionary lookup below from
			// failing on a missing key.
			if (comboBoxFileformat.SelectedIndex < 0) {
				comboBoxFileformat.SelectedIndex = 0;
			}
			outputMap.saveFileFormat = fileFormatMap[comboBoxFileformat.SelectedIndex];

			SaveDefaults();

			if (assignedCount == 0) {
				MessageBox.Show("You did not select any DAQ devices. Ephys recordings will not be possible. Please run setup again if this is not what you intended.");
			}

			DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		/// Adds one list item per device group, taken from its first instance, so list index i
		/// always matches availableDevices[i]. For example, category "Analog" with subtype "A"
		/// gives "Analog, (A)". Disabled devices get the "$$" prefix, which matches the Prefix set
		/// on listBoxDevices.
		/// </summary>
		public void LoadStationDevices(List<List<ParallelPortLatencyTester.DeviceInfo2>> deviceList) {
			listBoxDevices.Items.Clear();
			availableDevices = deviceList;
			foreach (var list in availableDevices) {
				string itemText = list[0].DeviceCategory;
				if (list[0].Subtype.Length > 0) {
					itemText += ", (" + list[0].Subtype + ")";
				}

				if (!list[0].Enabled) {
					itemText = "$$" + itemText;
				}

				listBoxDevices.Items.Add(itemText);
			}

			SyncDaqMap(false);
		}

		/// <summary>
		/// With useLocalMap true, the working map is only resized and redrawn, as on a box-count
		/// change. With false, every box is reloaded from outputMap: descriptors with DeviceIndex
		/// &gt;= 0 are copied and all others become null. For example, a spinner value of 4 with an
		/// outputMap of 2 descriptors leaves boxes 2 and 3 empty.
		/// </summary>
		public void SyncDaqMap(bool useLocalMap) {
			// get a daqmap of the current state of the lists
			if (daqDeviceMap == null) {
				daqDeviceMap = new DaqMap((int) numericUpDownNumEphysBoxes.Value);
			}

			int boxCount = (int) numericUpDownNumEphysBoxes.Value;
			if (boxCount
			    != daqDeviceMap.DaqBoxDescriptorArray.Length) {
				daqDeviceMap.Resize(boxCount);
			}

			DaqMap sourceMap = null;

			if (useLocalMap == true) {
				sourceMap = daqDeviceMap;
			} else {
				sourceMap = outputMap;
			}

			var descriptors = sourceMap.DaqBoxDescriptorArray;
			for (int i = 0; i < boxCount; i++) {
				DaqMap.DaqBoxDescriptor descriptor;
				if (i >= descriptors.Length) {
					descriptor = null;
				} else {
					descriptor = descriptors[i];
				}

				if (useLocalMap == false) {
					if (descriptor != null && descriptor.DeviceIndex >= 0) {
						daqDeviceMap.SetDevice(i, descriptor);
					} else {
						daqDeviceMap.SetDevice(i, (DaqMap.DaqBoxDescriptor) null);
					}
				}
			}

			UpdateGrid(daqDeviceMap);
			UpdateControls();
		}

		/// <summary>
		/// Fills grid row boxIndex from the descriptor in daqMap. When there is no map, no
		/// descriptor or no device, every device column shows "---". The instance is looked up as
		/// availableDevices[DeviceIndex][DeviceInstance].
		/// </summary>
		public void UpdateStationRow(int boxIndex, DaqMap daqMap) {
			var row = dataGridViewChamberMap.Rows[boxIndex];

			DaqMap.DaqBoxDescriptor descriptor = null;
			ParallelPortLatencyTester.DeviceInfo2 device = null;

			if (daqMap != null) {
				descriptor = daqMap.DaqBoxDescriptorArray[boxIndex];
			}

			if (descriptor != null && descriptor.DeviceIndex >= 0) {
				device =
					availableDevices[descriptor.DeviceIndex][
						descriptor.DeviceInstance];
			}

			if (daqMap == null || descriptor == null ||
			    device == null) {
				// clear grid
				row.Cells[1].Value = "---";
				row.Cells[2].Value = "---";
				row.Cells[3].Value = "---";
				row.Cells[4].Value = "---";
				row.Cells[5].Value = "---";
				row.Cells[6].Value = "---";
				row.Cells[7].Value = "---";
			} else {
				row.Cells[1].Value = device.DeviceCategory;
				row.Cells[2].Value = device.Identifier;
				row.Cells[3].Value = descriptor.Bank;
				row.Cells[4].Value = descriptor.NumChannels;
				// Shows the rate per channel: the device's multichannel rate divided by the
				// channels configured for this box. For example, 250000 with 16 channels shows
				// 15625.
				row.Cells[5].Value = device.MaxMultiChannelRate
				                     / daqMap.GetConfiguredChannelCount(
					                     boxIndex);
				row.Cells[6].Value = device.VoltageScale;
				string description = device.Description;
				if (device.Subtype != null && device.Subtype.Length > 0) {
					description += ", " + device.Subtype;
				}

				// The instance is only named when it is not the first one (0). For example,
				// instance 2 appends ", instance 2".
				if (descriptor.DeviceInstance > 0) {
					description += ", instance " + descriptor.DeviceInstance;
				}

				row.Cells[7].Value = description;
			}
		}

		/// <summary>
		/// Assigns devices to boxes in list order, skipping disabled ones. Scanning starts at list
		/// entry 1, so entry 0 is never auto-assigned, and the instance used is always 0. Once the
		/// devices run out, the remaining boxes get -1/-1 with zero channels.
		/// </summary>
		public void AutoConfigureStations() {
			if (daqDeviceMap == null) {
				daqDeviceMap = new DaqMap((int) numericUpDownNumEphysBoxes.Value);
			} else {
				daqDeviceMap.Clear((int) numericUpDownNumEphysBoxes.Value);
			}

			int deviceIndex = 1;
			bool useGroups = false;
			int bank = 0;
			int channels = 0;
			for (int box = 0;
			     (decimal) box < numericUpDownNumEphysBoxes.Value;
			     box++) {
				while (deviceIndex < availableDevices.Count &&
				       !availableDevices[deviceIndex][0].Enabled) {
					deviceIndex++;
				}

				ParallelPortLatencyTester.DeviceInfo2 device;
				if (deviceIndex < availableDevices.Count) {
					device = availableDevices[deviceIndex][0];
					// Banks are used only for 32-input extended devices, and only when "use all
					// channels" is unchecked.
					useGroups = device != null
					            && device.InputChannelCount
					            == 32
					            && device
						            .IsExtendedDevice()
					            && !checkBoxUseAllChannelsPerBox.Checked;
					if (useGroups) {
						channels =
							device.ChannelsPerGroup;
					} else {
						channels = device.InputChannelCount;
					}
				} else {
					device = null;
					useGroups = false;
					bank = 0;
					channels = 0;
				}

				if (device == null) {
					daqDeviceMap.SetDevice(box, -1, -1, bank, channels, useGroups); // no device
				} else {
					daqDeviceMap
						.SetDevice(box, deviceIndex, 0,
							bank, channels, useGroups);
				}

				// A banked device fills consecutive boxes, one bank each, before the next device
				// is taken. For example, with GroupCount 2 and 16 channels per group, box 0 gets
				// bank 0 and box 1 gets bank 1, and box 2 moves on to the next enabled device.
				if (useGroups) {
					bank++;
					if (bank >= device.GroupCount) {
						bank = 0;
						deviceIndex++;
					}
				} else {
					deviceIndex++;
				}
			} // for box...

			UpdateGrid(daqDeviceMap);
			UpdateControls();
		}

		/// <summary>
		/// Rows are rebuilt only when their count differs from the spinner, so row index always
		/// equals box index. Column 0 shows FirstBoxId offset by the row index, and the other
		/// columns come from UpdateStationRow.
		/// </summary>
		private void UpdateGrid(DaqMap daqMap) {
			// go through each line in the grid and update device row
			int boxCount = (int) numericUpDownNumEphysBoxes.Value;
			if (boxCount != dataGridViewChamberMap.Rows.Count) {
				dataGridViewChamberMap.Rows.Clear();
			}

			for (int x = 0; x < boxCount; x++) {
				if (x >= dataGridViewChamberMap.Rows.Count) {
					dataGridViewChamberMap.Rows.Add();
				}

				var row = dataGridViewChamberMap.Rows[x];
				row.Cells[0].Value = ProgramPreferences.FirstBoxId
					.AddOffset(x).Value;
				UpdateStationRow(x, daqMap);
			}
		}

		public void SelectDevice(int index) {
			listBoxDevices.SelectedIndex = index;
		}

		public void SetDeviceInfoText(string text) {
			textBoxDeviceInfo.Text = text;
		}

		/// <summary>
		/// The list index is used directly as the availableDevices index, relying on the order
		/// built in LoadStationDevices.
		/// </summary>
		private void listBoxDevices_SelectedIndexChanged(object sender, EventArgs e) {
			var device = availableDevices[listBoxDevices.SelectedIndex][0];
			SetDeviceInfoText(device.GetDescription());
			UpdateControls();
		}

		/// <summary>
		/// A whole-row selection wins. Otherwise the row of the first selected cell is used, and -1
		/// means nothing is selected.
		/// </summary>
		private int GetSelectedRow() {
			// get selected row
			if (dataGridViewChamberMap.SelectedRows.Count > 0) {
				return dataGridViewChamberMap.SelectedRows[0].Index;
			}

			if (dataGridViewChamberMap.SelectedCells.Count > 0) {
				return dataGridViewChamberMap.SelectedCells[0].RowIndex;
			}

			return -1;
		}

		/// <summary>
		/// Refreshes labels and button states after any selection, map or checkbox change. The
		/// device info pane is collapsed unless advanced information is checked. Indexing
		/// daqDeviceMap by the grid row relies on SyncDaqMap having sized the map to the row count.
		/// </summary>
		private void UpdateControls() {
			// something changed, update labels and buttons
			splitContainer2.Panel2Collapsed = checkBoxShowAdvancedInformation.Checked ? false : true;
			labelDeviceInfo.Visible = checkBoxShowAdvancedInformation.Checked;

			int selectedRow = GetSelectedRow();

			if (selectedRow < 0) {
				buttonSetDeviceToBox.Enabled = false;
				buttonRemoveDevice.Enabled = false;
				return;
			}

			ParallelPortLatencyTester.DeviceInfo2 device = null;
			int deviceIndex = listBoxDevices.SelectedIndex;
			if (deviceIndex >= 0 && deviceIndex < availableDevices.Count) {
				device = availableDevices[deviceIndex][0];
			}

			int boxId = ProgramPreferences.FirstBoxId.AddOffset(selectedRow)
				.Value;
			buttonSetDeviceToBox.Text = "Assign selected device to box " + boxId;
			// Assign needs an enabled device selected in the list. Remove needs the selected box
			// to hold a device (DeviceIndex >= 0).
			buttonSetDeviceToBox.Enabled =
				(device != null && device.Enabled && !(selectedRow < 0));
			buttonRemoveDevice.Text = "Remove device from box " + boxId;
			DaqMap.DaqBoxDescriptor descriptor = daqDeviceMap.DaqBoxDescriptorArray[selectedRow];
			buttonRemoveDevice.Enabled = (descriptor != null && descriptor.DeviceIndex >= 0);

			checkBoxUseAllChannelsPerBox.Enabled =
				(device != null && (device.Enabled && device.IsExtendedDevice()));


			textBoxDeviceInfo.ForeColor = device != null && device.Enabled
				? Color.Black
				: Color.Gray;
		}

		private void buttonCancel_Click(object sender, EventArgs e) {
			DialogResult = DialogResult.Cancel;
			Close();
		}

		/// <summary>
		/// A non-PLX choice only shows the message; the selection itself is kept and saved on OK.
		/// </summary>
		private void comboBoxFileformat_SelectedIndexChanged(object sender, EventArgs e) {
			if (comboBoxFileformat.SelectedIndex < 0) {
				comboBoxFileformat.SelectedIndex = 0;
			}

			if (fileFormatMap[comboBoxFileformat.SelectedIndex] != FileFormats.Plexon) {
				MessageBox.Show("Selected file format is not implemented yet. However, you can export to .CSV using the SpikeSorter program.");
			}
		}

		/// <summary>
		/// Writes the experiment type only when it differs from the stored value. After writing, it
		/// reloads the session config and reapplies the latency config, if those objects exist. If
		/// neither radio button is checked, nothing is saved.
		/// </summary>
		private void SaveDefaults() {
			// update defaults
			ProgramPreferences.SwitchState
				storedType = (ProgramPreferences.SwitchState)ProgramPreferences
					.GetInteger(
						ProgramPreferences.PreferenceInteger
							.DefaultExperimentType);
			ProgramPreferences.SwitchState selectedType;
			if (radioButtonSpikeRecordings.Checked) {
				selectedType = ProgramPreferences.SwitchState.Off;
			} else if (radioButtonEEG_LFP.Checked) {
				selectedType = ProgramPreferences.SwitchState.On;
			} else {
				return;
			}

			// save to preferences
			if (selectedType != storedType) {
				ProgramPreferences
					.SetInteger(ProgramPreferences.PreferenceInteger.DefaultExperimentType,
						(int)selectedType);
				if (ChannelHub.AppSession != null && ChannelHub.AppSession.Config != null)
					ChannelHub.AppSession.Config
						.Reload(-1);
				if (ChannelHub.LatencyTester != null)
					ChannelHub.LatencyTester.ApplyLatencyConfig();
			}
		}

		private void buttonAuto_Click(object sender, EventArgs e) {
			// auto configure grid
			AutoConfigureStations();
		}

		/// <summary>
		/// Before assigning, checks every box for the same device index. A device marked
		/// AllowMultiple gets a placeholder instance added if needed, and the new assignment then
		/// uses the last instance. Any other device already in use stops the action with a message.
		/// </summary>
		private void buttonSetDeviceToBox_Click(object sender, EventArgs e) {
			int selectedRow = GetSelectedRow();
			if (selectedRow < 0) {
				MessageBox.Show("Please select a station (row in grid)");
				return;
			}

			int deviceIndex = listBoxDevices.SelectedIndex;
			if (deviceIndex < 0 || deviceIndex >= availableDevices.Count) {
				MessageBox.Show("Please select a DAQ device");
				return;
			}

			// check if device has already been assigned to a box
			bool useGroups = false;
			int bank = 0;


			var deviceInstances = availableDevices[deviceIndex];
			var device = deviceInstances[0];

			for (int x = 0; x < daqDeviceMap.DaqBoxDescriptorArray.Length; x++) {
				DaqMap.DaqBoxDescriptor desc = daqDeviceMap.DaqBoxDescriptorArray[x];
				if (desc != null && desc.DeviceIndex == deviceIndex) {
					if (deviceInstances[0].AllowMultiple) {
						ParallelPortLatencyTester.DeviceInfo2.AddPlaceholderIfNeeded(deviceInstances);
						break;
					} else {
						string deviceName = device.DeviceCategory;
						if (device.Subtype != null && device.Subtype.Length > 0) {
							deviceName += "/" + device.Subtype;
						}

						MessageBox.Show("Device \"" + deviceName + "\" (" + device.Identifier +
						                ") is already assigned to station " + ProgramPreferences.FirstBoxId.AddOffset(x) +
						                ". Please choose another device");
						return;
					}
				}
			}

			device = deviceInstances.Last();
			// Splitting into banks happens when the device has more inputs than one group,
			// supports extended mode and "use all channels" is unchecked.
			useGroups = device.InputChannelCount >
			            device.ChannelsPerGroup
			            && device.IsExtendedDevice()
			            && !checkBoxUseAllChannelsPerBox.Checked;
			var channels = 0;
			if (useGroups) {
				channels = device.ChannelsPerGroup;
			} else {
				channels = device.InputChannelCount;
			}

			// assign this device to selected box
			do {
				daqDeviceMap.DaqBoxDescriptorArray[selectedRow] =
					new DaqMap.DaqBoxDescriptor(deviceIndex, deviceInstances.Count - 1,
						bank, channels, useGroups);
				if (useGroups == false) {
					break;
				}

				bank++;
				selectedRow++;
			} while (selectedRow < dataGridViewChamberMap.Rows.Count &&
			         bank < device.GroupCount);

			// jump down to next station for convenience
			selectedRow = selectedRow + 1;
			if (selectedRow < dataGridViewChamberMap.Rows.Count) {
				// select first cell of next row
				dataGridViewChamberMap.ClearSelection();
				dataGridViewChamberMap.Rows[selectedRow].Cells[0].Selected = true;
			}

			UpdateGrid(daqDeviceMap);
		}

		/// <summary>
		/// In the free version the count is forced to 1. That assignment raises this handler again
		/// when the value actually changes, and the nested call syncs as well. The working map is
		/// kept and only resized to the new count.
		/// </summary>
		private void numericUpDownNumEphysBoxes_ValueChanged(object sender, EventArgs e) {
			if (preventNumBoxChange) {
				return;
			}

			if (Logger.Current2.IsFreeVersion) {
				if (numericUpDownNumEphysBoxes.Value > 1) {
					MessageBox.Show("Free version is limited to one operant station!");
				}

				numericUpDownNumEphysBoxes.Value = 1;
			}

			// User changed number of ephys boxes, update visibility and text of grid
			SyncDaqMap(true);
		}

		/// <summary>
		/// A box is treated as one bank of a split device when it holds fewer channels than the
		/// device has inputs. In that case the rows below are also cleared while they hold the same
		/// device index and instance, up to GroupCount rows. For example, with a 32-input device
		/// split into rows 2 and 3, selecting row 2 clears both rows. Cleared rows get a -1
		/// descriptor rather than null, and both display as "---".
		/// </summary>
		private void buttonRemoveDevice_Click(object sender, EventArgs e) {
			int selectedRow = GetSelectedRow();
			if (selectedRow < 0) {
				MessageBox.Show("No station has been selected.");
				return;
			}

			bool useGroups = false;
			int bank = 0;


			var descriptor = daqDeviceMap.DaqBoxDescriptorArray[selectedRow];

			if (descriptor == null || descriptor.DeviceIndex < 0) {
				MessageBox.Show("No device is associated with selected box (" +
				                ProgramPreferences.FirstBoxId.AddOffset(selectedRow) + ")");
				return;
			}

			var device =
				availableDevices[descriptor.DeviceIndex][descriptor.DeviceInstance];
			// Removal treats the device as split when the row holds fewer channels than the
			// device has. It then clears the following rows that hold the same device instance.
			useGroups = descriptor.NumChannels < device.InputChannelCount;

			do {
				daqDeviceMap.DaqBoxDescriptorArray[selectedRow] =
					new DaqMap.DaqBoxDescriptor(-1, -1, 0, 0, false);
				if (useGroups == false) {
					break;
				}

				bank++;
				// jump down and clear box below, if it was a multi-box device
				selectedRow++;
			} while (selectedRow < dataGridViewChamberMap.Rows.Count &&
			         bank < device.GroupCount &&
			         daqDeviceMap.DaqBoxDescriptorArray[selectedRow] != null &&
			         daqDeviceMap.DaqBoxDescriptorArray[selectedRow].DeviceIndex == descriptor.DeviceIndex &&
			         daqDeviceMap.DaqBoxDescriptorArray[selectedRow].DeviceInstance == descriptor.DeviceInstance);

			UpdateGrid(daqDeviceMap);
		}

		private void dataGridViewChamberMap_SelectionChanged(object sender, EventArgs e) {
			// Selection of station changed, update controls
			UpdateControls();
		}

		private void checkBoxShowAdvancedInformation_CheckedChanged(object sender, EventArgs e) {
			// show advanced/hide advanced
			UpdateControls();
		}

		/// <summary>
		/// Disposes the designer container, if one was created, before the base Form cleanup.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the controls and wires every event handler used above. The grid column order
		/// (Chamber through Description) matches the Cells[0]..Cells[7] indexes written in
		/// UpdateGrid and UpdateStationRow. The listBoxDevices Prefix "$$" matches the marker added
		/// in LoadStationDevices.
		/// </summary>
		private void InitializeComponent() {
			buttonOK = new Button();
			labelChooseDaq = new Label();
			textBoxDeviceInfo = new TextBox();
			buttonCancel = new Button();
			splitContainer1 = new SplitContainer();
			splitContainer2 = new SplitContainer();
			panel1 = new Panel();
			labelDeviceInfo = new Label();
			dataGridViewChamberMap = new DataGridView();
			Chamber =
				new DataGridViewTextBoxColumn();
			DeviceType = new DataGridViewTextBoxColumn();
			DeviceID =
				new DataGridViewTextBoxColumn();
			Bank = new DataGridViewTextBoxColumn();
			Channels = new DataGridViewTextBoxColumn();
			MaxSampleRAte = new DataGridViewTextBoxColumn();
			PreampGain = new DataGridViewTextBoxColumn();
			Description = new DataGridViewTextBoxColumn();
			panelBasicOptions = new Panel();
			groupBox1 = new GroupBox();
			checkBoxShowAdvancedInformation = new CheckBox();
			buttonRemoveDevice = new Button();
			label3 = new Label();
			numericUpDownNumEphysBoxes = new NumericUpDown();
			buttonSetDeviceToBox = new Button();
			buttonAuto = new Button();
			checkBoxUseAllChannelsPerBox = new CheckBox();
			label2 = new Label();
			label1 = new Label();
			comboBoxFileformat = new ComboBox();
			radioButtonEEG_LFP = new RadioButton();
			radioButtonSpikeRecordings = new RadioButton();
			listBoxDevices = new DisableListBox();
			((System.ComponentModel.ISupportInitialize) (splitContainer1)).BeginInit();
			splitContainer1.Panel1.SuspendLayout();
			splitContainer1.Panel2.SuspendLayout();
			splitContainer1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize) (splitContainer2)).BeginInit();
			splitContainer2.Panel1.SuspendLayout();
			splitContainer2.Panel2.SuspendLayout();
			splitContainer2.SuspendLayout();
			panel1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize) (dataGridViewChamberMap)).BeginInit();
			panelBasicOptions.SuspendLayout();
			groupBox1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize) (numericUpDownNumEphysBoxes)).BeginInit();
			SuspendLayout();
			// 
			// buttonOK
			// 
			buttonOK.Anchor = AnchorStyles.Bottom;
			buttonOK.Location = new System.Drawing.Point(412, 695);
			buttonOK.Margin = new Padding(4, 5, 4, 5);
			buttonOK.Name = "buttonOK";
			buttonOK.Size = new System.Drawing.Size(112, 35);
			buttonOK.TabIndex = 2;
			buttonOK.Text = "OK";
			buttonOK.UseVisualStyleBackColor = true;
			buttonOK.Click += new EventHandler(buttonOK_Click);
			// 
			// labelChooseDaq
			// 
			labelChooseDaq.AutoSize = true;
			labelChooseDaq.Location = new System.Drawing.Point(4, 5);
			labelChooseDaq.Margin = new Padding(4, 0, 4, 0);
			labelChooseDaq.Name = "labelChooseDaq";
			labelChooseDaq.Size = new System.Drawing.Size(131, 20);
			labelChooseDaq.TabIndex = 3;
			labelChooseDaq.Text = "Choose device(s)";
			// 
			// textBoxDeviceInfo
			// 
			textBoxDeviceInfo.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			textBoxDeviceInfo.Location = new System.Drawing.Point(0, 29);
			textBoxDeviceInfo.Margin = new Padding(4, 5, 4, 5);
			textBoxDeviceInfo.Multiline = true;
			textBoxDeviceInfo.Name = "textBoxDeviceInfo";
			textBoxDeviceInfo.ScrollBars = ScrollBars.Both;
			textBoxDeviceInfo.Size = new System.Drawing.Size(666, 153);
			textBoxDeviceInfo.TabIndex = 5;
			// 
			// buttonCancel
			// 
			buttonCancel.Anchor = AnchorStyles.Bottom;
			buttonCancel.Location = new System.Drawing.Point(534, 695);
			buttonCancel.Margin = new Padding(4, 5, 4, 5);
			buttonCancel.Name = "buttonCancel";
			buttonCancel.Size = new System.Drawing.Size(112, 35);
			buttonCancel.TabIndex = 7;
			buttonCancel.Text = "Cancel";
			buttonCancel.UseVisualStyleBackColor = true;
			buttonCancel.Click += new EventHandler(buttonCancel_Click);
			// 
			// splitContainer1
			// 
			splitContainer1.Dock = DockStyle.Fill;
			splitContainer1.FixedPanel = FixedPanel.Panel1;
			splitContainer1.Location = new System.Drawing.Point(0, 0);
			splitContainer1.Margin = new Padding(4, 5, 4, 5);
			splitContainer1.Name = "splitContainer1";
			splitContainer1.Orientation = Orientation.Horizontal;
			// 
			// splitContainer1.Panel1
			// 
			splitContainer1.Panel1.Controls.Add(splitContainer2);
			// 
			// splitContainer1.Panel2
			// 
			splitContainer1.Panel2.Controls.Add(dataGridViewChamberMap);
			splitContainer1.Size = new System.Drawing.Size(1065, 486);
			splitContainer1.SplitterDistance = 184;
			splitContainer1.SplitterWidth = 6;
			splitContainer1.TabIndex = 8;
			// 
			// splitContainer2
			// 
			splitContainer2.Dock = DockStyle.Fill;
			splitContainer2.Location = new System.Drawing.Point(0, 0);
			splitContainer2.Margin = new Padding(4, 5, 4, 5);
			splitContainer2.Name = "splitContainer2";
			// 
			// splitContainer2.Panel1
			// 
			splitContainer2.Panel1.Controls.Add(panel1);
			splitContainer2.Panel1.Controls.Add(labelChooseDaq);
			// 
			// splitContainer2.Panel2
			// 
			splitContainer2.Panel2.Controls.Add(labelDeviceInfo);
			splitContainer2.Panel2.Controls.Add(textBoxDeviceInfo);
			splitContainer2.Size = new System.Drawing.Size(1065, 184);
			splitContainer2.SplitterDistance = 387;
			splitContainer2.SplitterWidth = 6;
			splitContainer2.TabIndex = 0;
			// 
			// panel1
			// 
			panel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			panel1.Controls.Add(listBoxDevices);
			panel1.Location = new System.Drawing.Point(0, 29);
			panel1.Margin = new Padding(4, 5, 4, 5);
			panel1.Name = "panel1";
			panel1.Size = new System.Drawing.Size(386, 153);
			panel1.TabIndex = 4;
			// 
			// labelDeviceInfo
			// 
			labelDeviceInfo.AutoSize = true;
			labelDeviceInfo.Location = new System.Drawing.Point(4, 5);
			labelDeviceInfo.Margin = new Padding(4, 0, 4, 0);
			labelDeviceInfo.Name = "labelDeviceInfo";
			labelDeviceInfo.Size = new System.Drawing.Size(142, 20);
			labelDeviceInfo.TabIndex = 9;
			labelDeviceInfo.Text = "Device Information";
			// 
			// dataGridViewChamberMap
			// 
			dataGridViewChamberMap.AllowUserToAddRows = false;
			dataGridViewChamberMap.AllowUserToDeleteRows = false;
			dataGridViewChamberMap.AllowUserToResizeRows = false;
			dataGridViewChamberMap.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			dataGridViewChamberMap.Columns.AddRange(new DataGridViewColumn[] {Chamber, DeviceType, DeviceID, Bank, Channels, MaxSampleRAte, PreampGain, Description});
			dataGridViewChamberMap.Dock = DockStyle.Fill;
			dataGridViewChamberMap.Location = new System.Drawing.Point(0, 0);
			dataGridViewChamberMap.Margin = new Padding(4, 5, 4, 5);
			dataGridViewChamberMap.Name = "dataGridViewChamberMap";
			dataGridViewChamberMap.Size = new System.Drawing.Size(1065, 296);
			dataGridViewChamberMap.TabIndex = 0;
			dataGridViewChamberMap.SelectionChanged += new EventHandler(dataGridViewChamberMap_SelectionChanged);
			// 
			// Chamber
			// 
			Chamber.HeaderText = "Chamber";
			Chamber.Name = "Chamber";
			Chamber.ReadOnly = true;
			Chamber.SortMode = DataGridViewColumnSortMode.NotSortable;
			Chamber.Width = 60;
			// 
			// DeviceType
			// 
			DeviceType.HeaderText = "Device Type";
			DeviceType.Name = "DeviceType";
			DeviceType.ReadOnly = true;
			DeviceType.SortMode = DataGridViewColumnSortMode.NotSortable;
			DeviceType.Width = 150;
			// 
			// DeviceID
			// 
			DeviceID.HeaderText = "Device ID";
			DeviceID.Name = "DeviceID";
			DeviceID.ReadOnly = true;
			DeviceID.SortMode = DataGridViewColumnSortMode.NotSortable;
			DeviceID.Width = 70;
			// 
			// Bank
			// 
			Bank.HeaderText = "Bank";
			Bank.Name = "Bank";
			Bank.ReadOnly = true;
			Bank.SortMode = DataGridViewColumnSortMode.NotSortable;
			Bank.Width = 50;
			// 
			// Channels
			// 
			Channels.HeaderText = "Channels";
			Channels.Name = "Channels";
			Channels.ReadOnly = true;
			Channels.SortMode = DataGridViewColumnSortMode.NotSortable;
			Channels.Width = 75;
			// 
			// MaxSampleRAte
			// 
			MaxSampleRAte.HeaderText = "Max Sample Rate";
			MaxSampleRAte.Name = "MaxSampleRAte";
			MaxSampleRAte.ReadOnly = true;
			MaxSampleRAte.SortMode = DataGridViewColumnSortMode.NotSortable;
			// 
			// PreampGain
			// 
			PreampGain.HeaderText = "Preamplifier gain";
			PreampGain.Name = "PreampGain";
			PreampGain.SortMode = DataGridViewColumnSortMode.NotSortable;
			// 
			// Description
			// 
			Description.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
			Description.HeaderText = "Description";
			Description.Name = "Description";
			Description.ReadOnly = true;
			Description.SortMode = DataGridViewColumnSortMode.NotSortable;
			// 
			// panelBasicOptions
			// 
			panelBasicOptions.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			panelBasicOptions.Controls.Add(splitContainer1);
			panelBasicOptions.Location = new System.Drawing.Point(0, 200);
			panelBasicOptions.Margin = new Padding(4, 5, 4, 5);
			panelBasicOptions.Name = "panelBasicOptions";
			panelBasicOptions.Size = new System.Drawing.Size(1065, 486);
			panelBasicOptions.TabIndex = 10;
			// 
			// groupBox1
			// 
			groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			groupBox1.Controls.Add(checkBoxShowAdvancedInformation);
			groupBox1.Controls.Add(buttonRemoveDevice);
			groupBox1.Controls.Add(label3);
			groupBox1.Controls.Add(numericUpDownNumEphysBoxes);
			groupBox1.Controls.Add(buttonSetDeviceToBox);
			groupBox1.Controls.Add(buttonAuto);
			groupBox1.Controls.Add(checkBoxUseAllChannelsPerBox);
			groupBox1.Controls.Add(label2);
			groupBox1.Controls.Add(label1);
			groupBox1.Controls.Add(comboBoxFileformat);
			groupBox1.Controls.Add(radioButtonEEG_LFP);
			groupBox1.Controls.Add(radioButtonSpikeRecordings);
			groupBox1.Location = new System.Drawing.Point(9, 6);
			groupBox1.Margin = new Padding(4, 5, 4, 5);
			groupBox1.Name = "groupBox1";
			groupBox1.Padding = new Padding(4, 5, 4, 5);
			groupBox1.Size = new System.Drawing.Size(1036, 185);
			groupBox1.TabIndex = 12;
			groupBox1.TabStop = false;
			groupBox1.Text = "Experiment defaults";
			// 
			// checkBoxShowAdvancedInformation
			// 
			checkBoxShowAdvancedInformation.AutoSize = true;
			checkBoxShowAdvancedInformation.Location = new System.Drawing.Point(273, 88);
			checkBoxShowAdvancedInformation.Margin = new Padding(4, 5, 4, 5);
			checkBoxShowAdvancedInformation.Name = "checkBoxShowAdvancedInformation";
			checkBoxShowAdvancedInformation.Size = new System.Drawing.Size(318, 24);
			checkBoxShowAdvancedInformation.TabIndex = 11;
			checkBoxShowAdvancedInformation.Text = "Show advanced DAQ device information";
			checkBoxShowAdvancedInformation.UseVisualStyleBackColor = true;
			checkBoxShowAdvancedInformation.CheckedChanged += new EventHandler(checkBoxShowAdvancedInformation_CheckedChanged);
			// 
			// buttonRemoveDevice
			// 
			buttonRemoveDevice.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			buttonRemoveDevice.Location = new System.Drawing.Point(669, 112);
			buttonRemoveDevice.Margin = new Padding(4, 5, 4, 5);
			buttonRemoveDevice.Name = "buttonRemoveDevice";
			buttonRemoveDevice.Size = new System.Drawing.Size(352, 35);
			buttonRemoveDevice.TabIndex = 10;
			buttonRemoveDevice.Text = "Remove device from selected station";
			buttonRemoveDevice.UseVisualStyleBackColor = true;
			buttonRemoveDevice.Click += new EventHandler(buttonRemoveDevice_Click);
			// 
			// label3
			// 
			label3.AutoSize = true;
			label3.Location = new System.Drawing.Point(360, 25);
			label3.Margin = new Padding(4, 0, 4, 0);
			label3.Name = "label3";
			label3.Size = new System.Drawing.Size(250, 20);
			label3.TabIndex = 9;
			label3.Text = "Number of chambers for recording";
			// 
			// numericUpDownNumEphysBoxes
			// 
			numericUpDownNumEphysBoxes.Location = new System.Drawing.Point(273, 15);
			numericUpDownNumEphysBoxes.Margin = new Padding(4, 5, 4, 5);
			numericUpDownNumEphysBoxes.Name = "numericUpDownNumEphysBoxes";
			numericUpDownNumEphysBoxes.Size = new System.Drawing.Size(74, 26);
			numericUpDownNumEphysBoxes.TabIndex = 8;
			numericUpDownNumEphysBoxes.ValueChanged += new EventHandler(numericUpDownNumEphysBoxes_ValueChanged);
			// 
			// buttonSetDeviceToBox
			// 
			buttonSetDeviceToBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			buttonSetDeviceToBox.Location = new System.Drawing.Point(669, 68);
			buttonSetDeviceToBox.Margin = new Padding(4, 5, 4, 5);
			buttonSetDeviceToBox.Name = "buttonSetDeviceToBox";
			buttonSetDeviceToBox.Size = new System.Drawing.Size(352, 35);
			buttonSetDeviceToBox.TabIndex = 7;
			buttonSetDeviceToBox.Text = "Set station to use selected device";
			buttonSetDeviceToBox.UseVisualStyleBackColor = true;
			buttonSetDeviceToBox.Click += new EventHandler(buttonSetDeviceToBox_Click);
			// 
			// buttonAuto
			// 
			buttonAuto.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			buttonAuto.Location = new System.Drawing.Point(753, 22);
			buttonAuto.Margin = new Padding(4, 5, 4, 5);
			buttonAuto.Name = "buttonAuto";
			buttonAuto.Size = new System.Drawing.Size(188, 35);
			buttonAuto.TabIndex = 6;
			buttonAuto.Text = "Auto configure";
			buttonAuto.UseVisualStyleBackColor = true;
			buttonAuto.Click += new EventHandler(buttonAuto_Click);
			// 
			// checkBoxUseAllChannelsPerBox
			// 
			checkBoxUseAllChannelsPerBox.AutoSize = true;
			checkBoxUseAllChannelsPerBox.Location = new System.Drawing.Point(273, 54);
			checkBoxUseAllChannelsPerBox.Margin = new Padding(4, 5, 4, 5);
			checkBoxUseAllChannelsPerBox.Name = "checkBoxUseAllChannelsPerBox";
			checkBoxUseAllChannelsPerBox.Size = new System.Drawing.Size(371, 24);
			checkBoxUseAllChannelsPerBox.TabIndex = 5;
			checkBoxUseAllChannelsPerBox.Text = "(NI-DAQ only) Use all 32 channels for single box";
			checkBoxUseAllChannelsPerBox.UseVisualStyleBackColor = true;
			// 
			// label2
			// 
			label2.AutoSize = true;
			label2.Location = new System.Drawing.Point(60, 34);
			label2.Margin = new Padding(4, 0, 4, 0);
			label2.Name = "label2";
			label2.Size = new System.Drawing.Size(165, 20);
			label2.TabIndex = 4;
			label2.Text = "Default recording type";
			// 
			// label1
			// 
			label1.AutoSize = true;
			label1.Location = new System.Drawing.Point(268, 132);
			label1.Margin = new Padding(4, 0, 4, 0);
			label1.Name = "label1";
			label1.Size = new System.Drawing.Size(132, 20);
			label1.TabIndex = 3;
			label1.Text = "Output file format";
			label1.Visible = false;
			// 
			// comboBoxFileformat
			// 
			comboBoxFileformat.FormattingEnabled = true;
			comboBoxFileformat.Items.AddRange(new object[] {"Plexon (*.PLX) file", "Comma separated value (*.CSV) file (text)"});
			comboBoxFileformat.Location = new System.Drawing.Point(417, 128);
			comboBoxFileformat.Margin = new Padding(4, 5, 4, 5);
			comboBoxFileformat.Name = "comboBoxFileformat";
			comboBoxFileformat.Size = new System.Drawing.Size(228, 28);
			comboBoxFileformat.TabIndex = 2;
			comboBoxFileformat.Visible = false;
			comboBoxFileformat.SelectedIndexChanged += new EventHandler(comboBoxFileformat_SelectedIndexChanged);
			// 
			// radioButtonEEG_LFP
			// 
			radioButtonEEG_LFP.AutoSize = true;
			radioButtonEEG_LFP.Location = new System.Drawing.Point(64, 98);
			radioButtonEEG_LFP.Margin = new Padding(4, 5, 4, 5);
			radioButtonEEG_LFP.Name = "radioButtonEEG_LFP";
			radioButtonEEG_LFP.Size = new System.Drawing.Size(101, 24);
			radioButtonEEG_LFP.TabIndex = 1;
			radioButtonEEG_LFP.TabStop = true;
			radioButtonEEG_LFP.Text = "EEG/LFP";
			radioButtonEEG_LFP.UseVisualStyleBackColor = true;
			// 
			// radioButtonSpikeRecordings
			// 
			radioButtonSpikeRecordings.AutoSize = true;
			radioButtonSpikeRecordings.Location = new System.Drawing.Point(64, 63);
			radioButtonSpikeRecordings.Margin = new Padding(4, 5, 4, 5);
			radioButtonSpikeRecordings.Name = "radioButtonSpikeRecordings";
			radioButtonSpikeRecordings.Size = new System.Drawing.Size(128, 24);
			radioButtonSpikeRecordings.TabIndex = 0;
			radioButtonSpikeRecordings.TabStop = true;
			radioButtonSpikeRecordings.Text = "Neural spikes";
			radioButtonSpikeRecordings.UseVisualStyleBackColor = true;
			// 
			// listBoxDevices
			// 
			listBoxDevices.DisabledColumn = "";
			listBoxDevices.Dock = DockStyle.Fill;
			listBoxDevices.DrawMode = DrawMode.OwnerDrawFixed;
			listBoxDevices.FormattingEnabled = true;
			listBoxDevices.Location = new System.Drawing.Point(0, 0);
			listBoxDevices.Margin = new Padding(4, 5, 4, 5);
			listBoxDevices.Name = "listBoxDevices";
			listBoxDevices.Prefix = "$$";
			listBoxDevices.Size = new System.Drawing.Size(386, 153);
			listBoxDevices.TabIndex = 4;
			listBoxDevices.SelectedIndexChanged += new EventHandler(listBoxDevices_SelectedIndexChanged);
			// 
			// FormAdvancedSetup
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(9.0F, 20.0F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new System.Drawing.Size(1072, 749);
			Controls.Add(groupBox1);
			Controls.Add(panelBasicOptions);
			Controls.Add(buttonCancel);
			Controls.Add(buttonOK);
			Margin = new Padding(4, 5, 4, 5);
			MinimumSize = new System.Drawing.Size(1082, 786);
			Name = "FormAdvancedSetup";
			Text = "Select Experiment settings and digital acquisition (DAQ) device";
			VisibleChanged += new EventHandler(FormAdvancedSetup_VisibleChanged);
			splitContainer1.Panel1.ResumeLayout(false);
			splitContainer1.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize) (splitContainer1)).EndInit();
			splitContainer1.ResumeLayout(false);
			splitContainer2.Panel1.ResumeLayout(false);
			splitContainer2.Panel1.PerformLayout();
			splitContainer2.Panel2.ResumeLayout(false);
			splitContainer2.Panel2.PerformLayout();
			((System.ComponentModel.ISupportInitialize) (splitContainer2)).EndInit();
			splitContainer2.ResumeLayout(false);
			panel1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize) (dataGridViewChamberMap)).EndInit();
			panelBasicOptions.ResumeLayout(false);
			groupBox1.ResumeLayout(false);
			groupBox1.PerformLayout();
			((System.ComponentModel.ISupportInitialize) (numericUpDownNumEphysBoxes)).EndInit();
			ResumeLayout(false);
		}
	}
}
