using System;

namespace App
{
    internal class BasicSetupForm : System.Windows.Forms.Form
    {
        const uint EM_SETTABSTOPS = 0x00CB;

        private System.Collections.Generic.List < System.Collections.Generic.List < ParallelPortLatencyTester.DeviceInfo2>> devices;

        private MiteVex.DataStructures.DaqMap daqMap;
        private MiteVex.DataStructures.DaqMap daqMapOld;

        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Button buttonOK;
        private MiteVex.DisableListBox listBoxDevices;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Panel panelBasicOptions;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.RadioButton radioButtonEEG_LFP;
        private System.Windows.Forms.RadioButton radioButtonSpikeRecordings;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;

        System.Collections.Generic.Dictionary<int, ClassLibraryShared.DataStructuresBase.FileFormats> fieldsFileFormatId
            = new System.Collections.Generic.Dictionary<int, ClassLibraryShared.DataStructuresBase.FileFormats>() { { 0, ClassLibraryShared.DataStructuresBase.FileFormats.MiteVex }, { 1, ClassLibraryShared.DataStructuresBase.FileFormats.TDT } };


        /// <summary>
        /// Form which shows the connected acquisition devices
        /// and the possible indexes that could be assigned to a
        /// producer.
        /// </summary>
        public BasicSetupForm(MiteVex.DataStructures.DaqMap daqMap, System.Collections.Generic.List<System.Collections.Generic.List<ParallelPortLatencyTester.DeviceInfo2>> devInfos) {
            InitializeComponent();
            daqMapOld = daqMap;
            PopulateDevices(devInfos);
        }



        private static void setTabStops(System.Windows.Forms.TextBox textBox, uint[] tabStops) {
            if (null == tabStops || tabStops.Length == 0)
                return;    // nothing to do
            // Set the tab stops and force a redraw.
            if(tabStops.Length == 1) {
                uint tabStop = tabStops[0];
                NativeMethods.SendMessage(textBox.Handle,
                    EM_SETTABSTOPS, (System.IntPtr) 1, ref tabStop);
            }

            textBox.Invalidate();
        }

        private void formBasicSetup_VisibleChanged(object sender, System.EventArgs e) {
            if(this.Visible) {
                LoadDefaults();
            }
        }

        /// <summary>
        /// Prepare the acquisition map and select the preferred experiment type.
        /// </summary>
        public void LoadDefaults() {
            if(daqMap == null) {
                daqMap = new MiteVex.DataStructures.DaqMap(ProgramPreferences.BoxCount);
            }
            if(ProgramPreferences.BoxCount > daqMap.DaqBoxDescriptorArray.Length) {
                daqMap.Resize(ProgramPreferences.BoxCount);
            }
            switch((ProgramPreferences.SwitchState)ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.DefaultExperimentType)) {
                case ProgramPreferences.SwitchState.Off:
                    radioButtonSpikeRecordings.Checked = true;
                    break;
                case ProgramPreferences.SwitchState.On:
                    radioButtonEEG_LFP.Checked = true;
                    break;
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.listBoxDevices = new MiteVex.DisableListBox();
            this.panelBasicOptions = new System.Windows.Forms.Panel();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label2 = new System.Windows.Forms.Label();
            this.radioButtonEEG_LFP = new System.Windows.Forms.RadioButton();
            this.radioButtonSpikeRecordings = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.panelBasicOptions.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom)));
            this.buttonOK.Location = new System.Drawing.Point(80, 365);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 2;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom)));
            this.buttonCancel.Location = new System.Drawing.Point(161, 365);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 7;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // listBoxDevices
            // 
            this.listBoxDevices.DisabledColumn = "";
            this.listBoxDevices.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.listBoxDevices.FormattingEnabled = true;
            this.listBoxDevices.Location = new System.Drawing.Point(0, 0);
            this.listBoxDevices.Name = "listBoxDevices";
            this.listBoxDevices.Prefix = "$$";
            this.listBoxDevices.Size = new System.Drawing.Size(319, 225);
            this.listBoxDevices.TabIndex = 4;
            this.listBoxDevices.SelectedIndexChanged += new System.EventHandler(this.listBoxDevices_SelectedIndexChanged);
            // 
            // panelBasicOptions
            // 
            this.panelBasicOptions.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.panelBasicOptions.Controls.Add(this.listBoxDevices);
            this.panelBasicOptions.Location = new System.Drawing.Point(0, 130);
            this.panelBasicOptions.Name = "panelBasicOptions";
            this.panelBasicOptions.Size = new System.Drawing.Size(319, 229);
            this.panelBasicOptions.TabIndex = 10;
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.radioButtonEEG_LFP);
            this.groupBox1.Controls.Add(this.radioButtonSpikeRecordings);
            this.groupBox1.Location = new System.Drawing.Point(6, 4);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(300, 104);
            this.groupBox1.TabIndex = 12;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Experiment defaults";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(40, 22);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(230, 13);
            this.label2.TabIndex = 4;
            this.label2.Text = "What type of recordings will you do most often?";
            // 
            // radioButtonEEG_LFP
            // 
            this.radioButtonEEG_LFP.AutoSize = true;
            this.radioButtonEEG_LFP.Location = new System.Drawing.Point(43, 64);
            this.radioButtonEEG_LFP.Name = "radioButtonEEG_LFP";
            this.radioButtonEEG_LFP.Size = new System.Drawing.Size(71, 17);
            this.radioButtonEEG_LFP.TabIndex = 1;
            this.radioButtonEEG_LFP.TabStop = true;
            this.radioButtonEEG_LFP.Text = "EEG/LFP";
            this.radioButtonEEG_LFP.UseVisualStyleBackColor = true;
            // 
            // radioButtonSpikeRecordings
            // 
            this.radioButtonSpikeRecordings.AutoSize = true;
            this.radioButtonSpikeRecordings.Location = new System.Drawing.Point(43, 41);
            this.radioButtonSpikeRecordings.Name = "radioButtonSpikeRecordings";
            this.radioButtonSpikeRecordings.Size = new System.Drawing.Size(89, 17);
            this.radioButtonSpikeRecordings.TabIndex = 0;
            this.radioButtonSpikeRecordings.TabStop = true;
            this.radioButtonSpikeRecordings.Text = "Neural spikes";
            this.radioButtonSpikeRecordings.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(2, 111);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(143, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "Select the acquisition device";
            // 
            // FormBasicSetup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(318, 400);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.panelBasicOptions);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.MinimumSize = new System.Drawing.Size(250, 250);
            this.Name = "FormBasicSetup";
            this.Text = "Select basic settings";
            this.VisibleChanged += new System.EventHandler(this.formBasicSetup_VisibleChanged);
            this.panelBasicOptions.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        #region dll imports

        private static class NativeMethods
        {
            [System.Runtime.InteropServices.DllImport("USER32.dll", EntryPoint = "SendMessage")]
            public static extern System.IntPtr SendMessage(System.IntPtr hWnd, uint Msg, System.IntPtr wParam, ref uint lParam);
        }
        #endregion

        #region Dispose
        protected override void Dispose(bool disposing)
        {
            if(disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion


        /// <summary>
        /// Update the list of devices, that is the acquisition boards which it
        /// displays as well as the list of station numbers that it offers for
        /// each of them.
        /// </summary>
        public void PopulateDevices(System.Collections.Generic.List < System.Collections.Generic.List < ParallelPortLatencyTester.DeviceInfo2>> devInfos) {

            listBoxDevices.Items.Clear();

            devices = devInfos;

            foreach(System.Collections.Generic.List < ParallelPortLatencyTester.DeviceInfo2> curDevices in devices) {
                string infoStr = curDevices[0].DeviceCategory;
                if(curDevices[0].Subtype.Length > 0) {
                    infoStr = infoStr + ", (" + curDevices[0].Subtype + ")";
                }
                if(!curDevices[0].Enabled) {
                    infoStr = "$$" + infoStr;
                }
                listBoxDevices.Items.Add(infoStr);
            }

        }

        /*
        * Select the device to start with.
        */
        public void SelectDevice(int ind) {
            listBoxDevices.SelectedIndex = ind;

        }


        /// <summary>
        /// The index in the list of devices of the station that is currently
        /// selected.
        /// </summary>
        int currentDeviceInd { get { return listBoxDevices.SelectedIndex; } set { listBoxDevices.SelectedIndex = value; } }


        public void SetDeviceLabel(string serial) {

        }


        private void listBoxDevices_SelectedIndexChanged(object sender, System.EventArgs e) {
            if(listBoxDevices.SelectedIndex < 0 || devices == null) {
                return;
            }
            ParallelPortLatencyTester.DeviceInfo2 devInfo
                = devices[listBoxDevices.SelectedIndex][0];

            SetDeviceLabel(devInfo.GetDescription());
        }
        #region Actions

        private void buttonOK_Click(object sender, System.EventArgs e) {
            int index = listBoxDevices.SelectedIndex;

            if(index < 0) {
                System.Windows.Forms.MessageBox.Show("Please choose a device.");
                return;
            }

            ParallelPortLatencyTester.DeviceInfo2 devInfo = devices[index][0];

            if(!devInfo.Enabled) {
                System.Windows.Forms.MessageBox.Show("The selected device is not enabled. It may not be installed.");
                return;
            }

            // Determine the number of stations that can be produced based on the 
            // number of physical devices and whether the currently selected device
            // has one or more streaming (analog or digital input) subsystems.
            int numStations;
            if(devInfo.IsExtendedDevice()) {
                if(devInfo.InputChannelCount > 16) {
                    numStations = 2;
                }
                else {
                    numStations = 1;
                }
            }
            else {
                numStations = 1;
            }


            if(ProgramPreferences.BoxCount > numStations) {
                object[] items = new object[5];
                items[0] = "Warning: you are about to reduce the number of configured stations from ";
                items[1] = ProgramPreferences.BoxCount;
                items[2] = " to ";
                items[3] = numStations;
                items[4] = ". If you proceed, configuration for higher station numbers will be lost. Proceed anyway?";
                System.Windows.Forms.DialogResult r = System.Windows.Forms.MessageBox.Show(System.String.Concat(items), "Warning", System.Windows.Forms.MessageBoxButtons.YesNo);
                if(r == System.Windows.Forms.DialogResult.No)
                    return;
            }
            ProgramPreferences.BoxCount = numStations;
            ProgramPreferences.LoadPreferences();

            daqMapOld.Clear(ProgramPreferences.BoxCount);

            if(devInfo.IsExtendedDevice()) {
                daqMapOld.SetDevice(0, listBoxDevices.SelectedIndex, 0, 0, devInfo.ChannelsPerGroup, true);
                if(ProgramPreferences.BoxCount > 1)
                    daqMapOld.SetDevice(1, listBoxDevices.SelectedIndex, 0, 1, devInfo.ChannelsPerGroup, true);
            }
            else {
                daqMapOld.SetDevice(0, listBoxDevices.SelectedIndex, 0, 0, devInfo.ChannelsPerGroup, false);
            }

            daqMapOld.saveFileFormat = ClassLibraryShared.DataStructuresBase.FileFormats.MiteVex;


            // Save to preferences whether this is an EEG/LFP or spike recording experiment
            saveExptTypeToPreferences();

            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        private void buttonCancel_Click(object sender, System.EventArgs e) {
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
        }
        #endregion


        /// <summary>
        /// Save to preferences whether this is an EEG/LFP or spike recording experiment.
        /// </summary>
        private void saveExptTypeToPreferences() {
            // Do nothing if the experiment type did not change
            ProgramPreferences.SwitchState preferredExperimentType =
                (ProgramPreferences.SwitchState)
                ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.DefaultExperimentType);

            ProgramPreferences.SwitchState newExperimentDefaults;

            if(radioButtonSpikeRecordings.Checked == true) {
                newExperimentDefaults = ProgramPreferences.SwitchState.Off;
            }
            else if(radioButtonEEG_LFP.Checked == true) {
                newExperimentDefaults = ProgramPreferences.SwitchState.On;
            }
            else {
                return;
            }

            if(newExperimentDefaults == preferredExperimentType) {
                return;
            }

            ProgramPreferences.SetInteger(ProgramPreferences.PreferenceInteger.DefaultExperimentType,
                   (int)newExperimentDefaults);

            // Reset filter and backup timers
            if(null != ChannelHub.AppSession) {
                ChannelHub.AppSession.Config.ResetTimers(-1);
            }


            if(null != ChannelHub.LatencyTester) {
                ChannelHub.LatencyTester.ApplyLatencyConfig();
            }


        }
    }
}
