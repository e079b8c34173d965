/*
 * Hosts the channel manager window: one tab per box, each holding a ChannelReferenceGrid, plus
 * controls that choose, start and stop a test waveform and toggle software referencing. LoadBoards
 * builds the grid array and tabs from AppState.Boxes and skips boxes whose ChannelInfo is null.
 * Because of that skip, tab indexes and box indexes are mapped through AppState rather than
 * assumed equal, and each tab's Tag keeps its box index. Settings are written into AppState static
 * fields such as DACFunctionType, varDACFrequency and varInvertTestWave, while AppState events
 * flow back to select tabs and to flip the start/stop state held in IsGenerateWaveform. The window
 * is hidden rather than closed, so DetachEvents must run before the instance is dropped, and
 * ClearTabs must run before LoadBoards rebuilds from scratch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;


namespace App
{
    internal partial class ChannelManagerForm : Form
    {
        public static bool IsTestAllowed = false;
        public static bool IsSimulationEnabled = false;

        /// <summary>
        /// Set while UpdateReferencingCheckBox copies a device's flag into the checkbox, so the
        /// CheckedChanged that assignment raises is swallowed instead of being written back to the
        /// device; the handler clears it on the first event it suppresses.
        /// </summary>
        bool PauseUpdateSelectedChannel = false;
        /// <summary>
        /// Space the form needs beyond the tab control, measured once in the constructor from the
        /// designer layout and later added to the largest grid's preferred size.
        /// </summary>
        int MinimumWidthExtra;
        int MinimumHeightExtra;
        /// <summary>
        /// One slot per box, indexed by box index; a slot stays null for a box with no ChannelInfo,
        /// and every loop over it skips nulls.
        /// </summary>
        ChannelReferenceGrid[] varEphysGridPerBox = null;

        /// <summary>
        /// True between an eTestWaveStart and an eTestWaveStop notification; it picks Start or Stop
        /// on the button and decides whether setting changes warn about a restart.
        /// </summary>
        bool IsGenerateWaveform = false;

        int waveformRequestedDCV=-1;

        /// <summary>
        /// Constructor. 
        /// </summary>
        public ChannelManagerForm()
        {
            InitializeComponent();

            buttonSelfTest.Text = "Start test signal for station " + ProgramPreferences.FirstBoxId.Value;

            // Event handlers
            AppState.onUpdateChannelManagerDataGridView += this.MyEventHubForFormSynchronization_onUpdateChannelManagerDataGridView;
            // AppState's events are static, so they keep this form reachable and keep calling it
            // until DetachEvents removes both handlers.
            AppState.onSelectEphysDataGridViewTab += this.MyEventHubForFormSynchronization_onSelectEphysDataGridViewTab;

            radioButtonWaveTest.Select(); // initially, select the radio button for test signal (but the box will not be selected)

            // record initial size for resizing check later
            MinimumWidthExtra = this.Width - tabControlChannelManager.Width + 5;
            // Both extras are the difference between the form and the tab control as laid out by
            // InitializeComponent, plus small fixed margins; the height also adds the non-client
            // height, Height minus ClientRectangle.Height.
            MinimumHeightExtra = this.Height - tabControlChannelManager.Height + 10;
            MinimumHeightExtra += (this.Height - this.ClientRectangle.Height);

            // Keeps the window above non-topmost windows while it is shown.
            TopMost = true;
        }

        /// <summary>
        /// Detaches the event handlers and the grids
        /// </summary>
        public void DetachEvents()
        {
            // Event handlers
            AppState.onUpdateChannelManagerDataGridView -= this.MyEventHubForFormSynchronization_onUpdateChannelManagerDataGridView;
            AppState.onSelectEphysDataGridViewTab -= this.MyEventHubForFormSynchronization_onSelectEphysDataGridViewTab;

            // Destroy grids
            if (varEphysGridPerBox != null)
            {
                // Grids are detached but the tab pages stay; ClearTabs is the variant that also
                // empties the tab control.
                for (int i = 0; i < varEphysGridPerBox.Length; i++)
                {
                    if (varEphysGridPerBox[i] != null)
                    {
                        varEphysGridPerBox[i].Detach();
                    }
                }
            }
        }

        /// <summary>
        /// Commits a cell still being edited (not yet left) in every grid, so a save holds it.
        /// </summary>
        public void CommitEdits()
        {
            foreach (ChannelReferenceGrid grid in varEphysGridPerBox)
            {
                if (grid != null)
                    grid.DataGridViewObject.EndEdit();
            }
        }

        /// <summary>
        /// Selects the tab that belongs to the given box.
        /// </summary>
        /// <param name="BoxIndex">Index of the box.</param>
        /// <param name="Unused">Not used.</param>
        void MyEventHubForFormSynchronization_onSelectEphysDataGridViewTab(int BoxIndex, int Unused)
        {
            // Boxes without a ChannelInfo have no tab, so the box index must be mapped; any result
            // outside the current tab range leaves the selection untouched.
            int EphysGridTabIndex = AppState.Boxes.varEphysDevicesControl.GetEphysTabIndexFromBoxIndex(BoxIndex);
            if (EphysGridTabIndex >= 0 && EphysGridTabIndex < tabControlChannelManager.TabPages.Count)
            {
                tabControlChannelManager.SelectTab(EphysGridTabIndex);
                UpdateTestButtonText ();
                UpdateReferencingCheckBox();
            }
        }

        public void UpdateTestButtonText()
        {
            // Reads the app-wide selected box, not the tab selected in this form's tab control.
            int CurrentBoxIndex = AppState.CurrentSelectedDeviceControlNumber;

            if (CurrentBoxIndex< 0)
            {
                return; 
            }

            // The label is generic when a waveform is running or the selected box is flagged to
            // generate one; otherwise it names the station, for example FirstBoxId offset by 2 for
            // box index 2.
            bool IsASimulatedBoxSelected = false;
            if (IsGenerateWaveform)
            {
                IsASimulatedBoxSelected = true;
            }
            ChannelInfo[] dcv = AppState.Boxes.varEphysDevicesControlV;
            if (dcv.Length > CurrentBoxIndex)
            {
                if ((dcv[CurrentBoxIndex] != null) && ( dcv[CurrentBoxIndex].IsGenerateTestWaveform))
                {
                    IsASimulatedBoxSelected = true;
                }
            }

            string waveIdentity;
            if (IsASimulatedBoxSelected)
            {
                waveIdentity = "test signal";
            }
            else
            {
                waveIdentity = "test signal (station "+ProgramPreferences.FirstBoxId.AddOffset(CurrentBoxIndex).Value+")";
            }

            // The else-if always holds when reached, so the text is exactly Start or Stop followed
            // by the label.
            if (IsGenerateWaveform == false)
            {
                buttonSelfTest.Text = "Start "+ waveIdentity;
            }
            else if (IsGenerateWaveform == true)
            {
                buttonSelfTest.Text = "Stop "+ waveIdentity;
            }
        }

        /// <summary>
        /// Dispose all controls that are related to the specific channel count
        /// </summary>
        public void ClearTabs ()
        {
            if (varEphysGridPerBox != null)
            {
                // Each grid is detached before its tab's controls are cleared, and only tab
                // indexes that exist are touched.
                for (int i = 0; i < varEphysGridPerBox.Length; i++)
                {
                    if (varEphysGridPerBox[i] != null)
                    {
                        varEphysGridPerBox[i].Detach();
                    }
                    if (i < tabControlChannelManager.TabPages.Count)
                    {
                        tabControlChannelManager.TabPages[i].Controls.Clear();
                    }
                }
            }
            tabControlChannelManager.TabPages.Clear();
        }

        /// <summary>
        /// Create the grids and put them on the Tabs
        /// </summary>
        /// <param name="channelMap">The channel map.</param>
        public void LoadBoards(ChannelMap channelMap)
        {
            // Replaces the previous array outright; detaching the old grids is done by ClearTabs.
            varEphysGridPerBox = new ChannelReferenceGrid[ AppState.Boxes.varNumberOfBoxes ];

            // Setting Value raises ValueChanged, which writes the same number back to
            // varDACFrequency and may show the restart warning; a value outside 0 to 20000 makes
            // NumericUpDown throw.
            numericUpDownTestFrequency.Value = AppState.varDACFrequency;

            UpdateTestButtonText();

            // Building starts at the current tab count: after ClearTabs that is 0 and every box is
            // tried, but with 2 tabs already present and 4 boxes only boxes 2 and 3 get a grid and
            // a tab, and slots 0 and 1 stay null in the new array.
            int cIndex = tabControlChannelManager.TabPages.Count;
            for (int i = cIndex; (i<varEphysGridPerBox.Length) && (i< cIndex+ AppState.Boxes.varNumberOfBoxes); i++)
            {
                if (CreateEphysDataGridHelper(i, channelMap))
                {
                    // Only boxes whose helper succeeded get a tab, and Tag records the box index
                    // that tabControlChannelManager_SelectedIndexChanged reads back.
                    System.Windows.Forms.TabPage tabPage = new System.Windows.Forms.TabPage(" < Station  " + ProgramPreferences.FirstBoxId.AddOffset(i).ToString() + " > ");
                    tabPage.Controls.Add(varEphysGridPerBox[i].DataGridViewObject);
                    tabPage.Tag = i;
                    tabControlChannelManager.TabPages.Add(tabPage);
                }
            }
            // Runs once after all grids exist, on top of the resizes done by each helper's
            // UpdateBoardSettings call.
            CalculateAndUpdateMinimumWidth();
        }

        /// <summary>
        /// Helper function for LoadBoards that handles a single tab
        /// </summary>
        private bool CreateEphysDataGridHelper(int Index, ChannelMap channelMap)
        {
            // A null entry marks a box with nothing to show; it gets no grid and no tab.
            ChannelInfo boxV = AppState.Boxes.varEphysDevicesControlV[Index];
            if (boxV == null)
                return false;

            varEphysGridPerBox[Index] = new ChannelReferenceGrid(Index);
            varEphysGridPerBox[Index].Initialize(  Index, boxV, channelMap, checkBoxShowFilterSettings.Checked);
            varEphysGridPerBox[Index].DataGridViewObject.Dock = System.Windows.Forms.DockStyle.Fill;
            // An exact type check, so only NiBoard itself, not a subclass, opens its digital
            // outputs here.
            if (boxV.GetType() == typeof(NiBoard))
            {
                ((NiBoard)boxV).OpenDigitalOutputs();
            }
            boxV.RefreshAllBoxes();
            // The cutoff is half the sample rate divided by the box's sampling interval: 30000
            // samples per second with an interval of 2 gives 30000 / 2 / 2 = 7500.
            UpdateBoardSettings(Index, boxV.DevInfo.AvailableGains, boxV.DevInfo.samplesPerSecond / 2.0 / boxV.varBoxSamplingInterval);  // samplesPerSecond/2 = Nyquist

            return true;
        }

        /// <summary>
        /// Calculates the and update minimum width. Also sets the minimum height of the Form
        /// Get the largest width of individual grid, then infer the minimum width for the Form itself
        /// </summary>
        private void CalculateAndUpdateMinimumWidth()
        {
            // Grid sizes are unknown until LoadBoards has run, so nothing changes before then.
            if (varEphysGridPerBox == null || varEphysGridPerBox.Length == 0)
            {
                return;
            }

            Size s = new Size(0, 0);

            bool gridExists = false;
            int maxWidth = -1;
            int maxHeight = -1;

            // Width and height maxima are taken separately and may come from different grids;
            // grids of 500x200 and 450x260 give 500x260.
            foreach (ChannelReferenceGrid grid in varEphysGridPerBox)
            {
                if (grid == null)
                    continue;
                s = grid.GetPreferredSize();
                if (s.Width > maxWidth)
                {
                    maxWidth = s.Width;
                }
                if (s.Height > maxHeight)
                {
                    maxHeight = s.Height;
                }
                gridExists = true;
            }

            if (!gridExists)
            {
                return; // No grid exists
            }

            // For example, a width extra of 30 and a 500-wide grid give a minimum width of 530.
            this.MinimumSize = new Size(maxWidth + MinimumWidthExtra, maxHeight + MinimumHeightExtra);
            // The form snaps to the minimum on every recalculation, so a size the user enlarged it
            // to is lost the next time this runs.
            Size = this.MinimumSize; // MinimumSize always equals to the actual Size
        }

        /// <summary>
        /// Passes the gain options and the cutoff frequency to the grid of one box, or of all boxes when BoxIndex is negative
        /// </summary>
        public void UpdateBoardSettings(int BoxIndex, List<double> gains, double Fc)
        {
            // A negative index sends the same gains and cutoff to every grid; an index past the
            // end of the array is ignored.
            if (BoxIndex < 0)
            {
                for (int i = 0; i < varEphysGridPerBox.Length; i++)
                {
                    if (varEphysGridPerBox[i] != null)
                    {
                        varEphysGridPerBox[i].SetGainOptions(gains, Fc);
                    }
                }
            }
            else
            {
                if (BoxIndex >= varEphysGridPerBox.Length)
                {
                    return;
                }
                if (varEphysGridPerBox[BoxIndex] != null)
                {
                    varEphysGridPerBox[BoxIndex].SetGainOptions(gains, Fc);
                }
            }
            // New gain options can change grid widths, so the form is resized afterwards.
            CalculateAndUpdateMinimumWidth();
        }

        /// <summary>
        /// Updates the software referencing checkbox for the box on the selected tab
        /// </summary>
        private void UpdateReferencingCheckBox()
        {
            // Raised before the Checked assignment below so the resulting CheckedChanged does not
            // apply the value back to the device.
            PauseUpdateSelectedChannel = true;
            if (tabControlChannelManager.SelectedIndex < 0)
            {
                // With no selection, the first tab is assumed.
                tabControlChannelManager.SelectedIndex = 0;
            }
            int BoxIndex = AppState.Boxes.varEphysDevicesControl.GetBoxIndexFromEphysTabIndex(tabControlChannelManager.SelectedIndex);
            if (BoxIndex < 0)
                return;
            ChannelInfo device = AppState.Boxes.varEphysDevicesControlV[BoxIndex];
            if (device==null)
            {
                checkBoxAdvancedReferencing.Visible = false;
            }
            else
            {
                // The box shows this tab's device, checked or not.
                checkBoxAdvancedReferencing.Checked = device.IsUseAdvancedReferencing;
                // The box is shown only for devices whose DevInfo enables software referencing,
                // but its Checked state is synced either way.
                checkBoxAdvancedReferencing.Visible = device.DevInfo.isUseSoftwareReferencing;
            }
            PauseUpdateSelectedChannel = false;
        }

        /// <summary>
        /// Refreshes the grids and selects the radio button of the current test signal type
        /// </summary>
        public void SelectTestTypeRadio(ChannelMap channelMap)
        {
            if (varEphysGridPerBox == null || varEphysGridPerBox.Length == 0)
            {
                return;
            }
            // Stale references are cleared from the channel map before the grids refresh their
            // virtual units.
            channelMap.PurgeStaleReferences(null);
            UpdateReferencingCheckBox();

            for (int i = 0; i < varEphysGridPerBox.Length; i++)
            {
                if (varEphysGridPerBox[i] != null)
                {
                    varEphysGridPerBox[i].RefreshVirtualUnits();
                }
            }

            // The radio selection follows AppState.DACFunctionType; any type other than the three
            // tested here lands on Square wave.
            if (AppState.DACFunctionType == AppState.DataChannel.WavFile)
            {
                radioButtonWaveTest.Select();
                return;
            }
            if (AppState.DACFunctionType == AppState.DataChannel.Sinusoid)
            {
                radioButtonSineTest.Select();
                return;
            }
            if (AppState.DACFunctionType == AppState.DataChannel.WhiteNoise)
            {
                radioButtonWhiteNoise.Select();
                return;
            }
            radioButtonSquareWave.Select();
        }

        public void ApplyInvertToPanel(int Index)
        {
            // Rebuilds only that box's grid with the current advanced-settings visibility; Index
            // is a box index into the grid array.
            varEphysGridPerBox[Index].RebuildGrid(true, checkBoxShowFilterSettings.Checked);
        }

        /// <summary>
        /// Called by clicking the self test button.
        /// Start or Stop test signal for the selected box
        /// </summary>
        private void  Handler_ButtonSelfTest(object sender, System.EventArgs e)
        {
            // The box comes from the selected tab, unlike UpdateTestButtonText, which reads
            // AppState's current selection.
            int CurrentBoxIndex = AppState.Boxes.varEphysDevicesControl.GetBoxIndexFromEphysTabIndex(tabControlChannelManager.SelectedIndex);
            if (CurrentBoxIndex < 0)
                return;

            ChannelInfo dev_ctrl = AppState.Boxes.ReturnCurrentSelectedDeviceControl(CurrentBoxIndex);
            // Simulated boards already produce waveforms, so the button only informs the user.
            if (dev_ctrl.DevInfo.IsSimulatingData())
            {
                System.Windows.Forms.MessageBox.Show("Simulated board is already generating test waveforms.");
                return;
            }
            // The call toggles generation and a true result is treated as the stop case;
            // IsGenerateWaveform itself is changed by the notification handler, not here.
            if (AppState.StartOrStopGenerateTestWaveformForTheSelectedBoard(CurrentBoxIndex))
            {
                // Stopping the signal
                AppState.SetChannelManagerGenerateWaveTest(this, CurrentBoxIndex, AppState.AcquisitionStatus.eTestWaveStop);
            }
            else
            {
                // Start generate a test signal
                CalculateAndUpdateMinimumWidth();
                AppState.SetChannelManagerGenerateWaveTest(this, CurrentBoxIndex, AppState.AcquisitionStatus.eTestWaveStart);
            }
        }

        /// <summary>
        /// Forms the channel manager closing.
        /// </summary>
        private void ChannelManagerForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A close by the user only hides the form. The instance, its grids and its AppState
            // subscriptions stay alive until DetachEvents is called. Other closes, such as a system
            // shutdown, go through.
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true; // Hide() versus Close()
            this.Hide();
        }

        /// <summary>
        /// Handles the test signal start/stop notification.
        /// </summary>
        /// <param name="WaveForm">The wave form.</param>
        /// <param name="Unused">Not used.</param>
        void MyEventHubForFormSynchronization_onUpdateChannelManagerDataGridView(AppState.AcquisitionStatus WaveForm, int Unused)
        {
            // Notifications may arrive on another thread; BeginInvoke re-enters this method on the
            // UI thread without blocking the caller, and the Unused argument is dropped.
            if ( buttonSelfTest.InvokeRequired == true)
            {
                buttonSelfTest.BeginInvoke(new System.Action(() => MyEventHubForFormSynchronization_onUpdateChannelManagerDataGridView(WaveForm, 0)));
                return;
            }

            switch (WaveForm)
            {
                case AppState.AcquisitionStatus.eTestWaveStart:
                    IsGenerateWaveform = true;
                    // Records which box was selected when generation started.
                    waveformRequestedDCV = AppState.CurrentSelectedDeviceControlNumber;
                 break;

                case AppState.AcquisitionStatus.eTestWaveStop:
                    IsGenerateWaveform = false;
                    break;
            }
               
            // Any other status leaves IsGenerateWaveform unchanged but still refreshes the button
            // text.
            UpdateTestButtonText();
        }

        private void buttonOK_Click(object sender, System.EventArgs e)
        {
            // Hides the form just as a user close does, keeping its grids and subscriptions.
            this.Hide();
        }

        private void WarnRestartTestWaveform()
        {
            // The user is told a change waits for a restart only while a waveform runs; otherwise
            // the change is silent.
            if (IsGenerateWaveform)
            {
                System.Windows.Forms.MessageBox.Show("You must stop and restart test waveform for this change to take effect.");
            }
        }

        /// <summary>
        /// Handler of Radiobutton 'Sinusoid'
        /// </summary>
        private void radioButtonSineTest_CheckedChanged(object sender, System.EventArgs e)
        {
            // CheckedChanged fires on both check and uncheck, so this handler also runs when the
            // button is cleared.
            AppState.DACFunctionType = AppState.DataChannel.Sinusoid;
            numericUpDownTestFrequency.Enabled = true;

            WarnRestartTestWaveform();
        }

        /// <summary>
        /// Handler of Radiobutton 'Wav file'
        /// </summary>
        private void radioButtonWaveTest_CheckedChanged(object sender, System.EventArgs e)
        {
            AppState.DACFunctionType = AppState.DataChannel.WavFile;
            // The frequency box is enabled only for Sinusoid and Square wave.
            numericUpDownTestFrequency.Enabled = false;

            WarnRestartTestWaveform();
        }

        private void numericUpDownTestFrequency_ValueChanged(object sender, System.EventArgs e)
        {
            // The cast truncates the decimal value to whole hertz.
            AppState.varDACFrequency = (int)numericUpDownTestFrequency.Value;
            WarnRestartTestWaveform();
        }

        /// <summary>
        /// Handler of Radiobutton 'Square wave'
        /// </summary>
        private void radioButtonSquareWave_CheckedChanged(object sender, System.EventArgs e)
        {
            AppState.DACFunctionType = AppState.DataChannel.SquareWave;
            numericUpDownTestFrequency.Enabled = true;

            WarnRestartTestWaveform();
        }

        private void tabControlChannelManager_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // SelectedTab is null when there are no tabs, for example during TabPages.Clear.
            // The Tag holds the box index set in LoadBoards.
            if (tabControlChannelManager.SelectedTab == null)
                return;
            AppState.NotifyEphysTabSelected((int)tabControlChannelManager.SelectedTab.Tag, -1);
        }

        private void checkBoxAdvancedReferencing_CheckedChanged(object sender, System.EventArgs e)
        {
            // The flag set by UpdateReferencingCheckBox swallows one event and is cleared here, so
            // the next user click applies normally.
            if (PauseUpdateSelectedChannel)
            {
                PauseUpdateSelectedChannel = false;
                return;
            }
            ApplyReferencingSetting();
        }

        public void ApplyReferencingSetting()
        {
            var useAdvancedReferencing = checkBoxAdvancedReferencing.Checked;
            // The flag is stored on the box at AppState.CurrentSelectedDeviceControlNumber and is
            // also passed to SetInvertWaveVariableInCurrentBoxControl.
            AppState.Boxes.varEphysDevicesControlV[AppState.CurrentSelectedDeviceControlNumber].IsUseAdvancedReferencing = useAdvancedReferencing;

            AppState.SetInvertWaveVariableInCurrentBoxControl(useAdvancedReferencing);
            if (varEphysGridPerBox == null)
            {
                return;
            }

            // Refresh the data grid
            for (int i = 0; i<varEphysGridPerBox.Length; i++)
            {
                if (varEphysGridPerBox[i] != null)
                {
                    // Every grid is rebuilt, not only the current box's, and the form is then
                    // resized to the new preferred sizes.
                    varEphysGridPerBox[i].RebuildGrid(true, checkBoxShowFilterSettings.Checked);
                }
            }

            CalculateAndUpdateMinimumWidth();
        }

        private void radioButtonWhiteNoise_CheckedChanged(object sender, System.EventArgs e)
        {
            AppState.DACFunctionType = AppState.DataChannel.WhiteNoise;
            numericUpDownTestFrequency.Enabled = false;
        }

        private void checkBoxInvertTestSignal_CheckedChanged(object sender, System.EventArgs e)
        {
            // Check button is checked or not
            AppState.varInvertTestWave = checkBoxInvertTestSignal.Checked;
            // Stored as a single app-wide flag in AppState rather than per box.
            WarnRestartTestWaveform();
        }

        private void checkBoxShowFilterSettings_CheckedChanged(object sender, System.EventArgs e)
        {
            System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
            // The form is disabled while every grid rebuilds, which blocks further clicks; the
            // rebuild goes through ApplyReferencingSetting, which also rewrites the current box's
            // referencing flag from the checkbox.
            this.Enabled = false;
            System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
            ApplyReferencingSetting();
            this.Enabled = true;
            System.Windows.Forms.Cursor.Current = Cursors.Default;
        }


    }
}
