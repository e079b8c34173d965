/*
 * A WinForms side panel for the spike view. It passes the user's mute, volume, zoom, grid,
 * thresholded-display, trodalness and auto-threshold actions to ChannelHub and to the GraphPanels
 * entry of the current headstage. It also reflects ChannelHub events back into its own controls.
 * The constructor subscribes to four hub events. Handlers that may run off the UI thread re-enter
 * through BeginInvoke. Many handlers read ChannelHub.CurrentHeadstageIndex and return early when
 * it is negative or when GraphPanels is null, so they do nothing until LoadStations has built the
 * panels.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using Tools = GalmevanLibrary.Tools;

using MiteVex.DataStructures;

namespace App
{
    internal partial class SpikesControl : SpectrumPlotBase
    {
        public const int DefaultStepSize = 5;
        /// <summary>
        /// One-shot flag: only the first check of "Show thresholded" attempts the view-mode switch.
        /// Later toggles just redraw.
        /// </summary>
        private bool backToColorDodgerBlue = true;
        /// <summary>
        /// Cached parent background, used to clear the volume highlight. It stays Transparent until
        /// a Parent exists, and while it does, SetVolumeHighlight leaves the track bar color
        /// untouched.
        /// </summary>
        private Color colorIsTransparent = Color.Transparent;
        /// <summary>
        /// Holds the auto-threshold button's text color while it is pressed, so MouseUp can restore
        /// it.
        /// </summary>
        private Color backC = SystemColors.ButtonFace;

        /// <summary>MainForm renders spike events while "Show thresholded" is checked.</summary>
        public CheckBox SpikesCheckBox { get { return ShowThresholdedCheckBox; } }
        /// <summary>MainForm disables it while the selected box's session runs: thresholds stay fixed during a recording.</summary>
        public Button StartStopButton { get { return buttonAutoThreshold; } }

        public SpikesControl()
            : base()
        {
            this.InitializeComponent();
            // The controls exist only after InitializeComponent. Changing these values fires their
            // handlers here, so the mute box sends a Mute state to ChannelHub before the hub
            // subscriptions below are made.
            this.MuteCheckBox.Checked = true;
            this.TrodalnessComboBox.SelectedIndex = 0;
            ChannelHub.PulseStateChanged += SetVolumeHighlight;
            ChannelHub.SourceChanged += OnSourceChanged;
            ChannelHub.FlagChanged += OnFlagChanged;
            ChannelHub.ChannelChanged += OnChannelChanged;
        }

        /// <summary>
        /// Raised by ChannelHub when the channel changes. It derives the zoom bits as the rounded
        /// log2 of the panel's YGridSize (8 gives 3, 12 gives 4 since log2 12 ≈ 3.58), syncs the
        /// trodalness box, then selects the channel's audio at the current volume.
        /// </summary>
        private void OnChannelChanged(int ch, int subIndex)
        {
            if (GraphPanels == null)
            {
                return;
            }
            if (ch >= GraphPanels.Length || GraphPanels[ch] == null)
            {
                return;
            }
            int bits = (int)Math.Round(Math.Log(GraphPanels[ch].layout.YGridSize, 2.0));
            CurrentDisplayYZoomBitsValue = bits;

            SelectTrodalness(ch, -1);
            ChannelHub.SetAudioState(ChannelHub.MuteState.SelectChannel, VolumeTrackBar.Value, ch, -1);
        }

        private void OnFlagChanged(bool upDown, int currentIndex)
        {
        }

        /// <summary>
        /// Ignored while Logger is replaying. Mute clears the volume highlight and checks the mute
        /// box, Unmute unchecks it, and any other state changes nothing.
        /// </summary>
        private void OnSourceChanged(ChannelHub.MuteState state)
        {
            if (Logger.IsReplaying)
            {
                return;
            }
            switch (state)
            {
                case ChannelHub.MuteState.Mute:
                    SetVolumeHighlight(false);
                    SetMuteChecked(true);
                    break;
                case ChannelHub.MuteState.Unmute:
                    SetMuteChecked(false);
                    break;
            }
        }

        /// <summary>
        /// Marshals to the UI thread when needed. The change is bracketed by
        /// ChannelHub.UpdatingMute, so the SetAudioState call made by checkBoxMute_CheckedChanged
        /// runs while that flag is set.
        /// </summary>
        private void SetMuteChecked(bool isMuted)
        {
            if (MuteCheckBox.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => SetMuteChecked(isMuted)));
                return;
            }

            ChannelHub.UpdatingMute = true;
            MuteCheckBox.Checked = isMuted;
            ChannelHub.UpdatingMute = false;
        }

        /// <summary>
        /// Returns 2 raised to the current device's DisplayScaleFactorBits, for example 3 bits
        /// gives 8. It returns 1 when that handler slot is null.
        /// </summary>
        public static double GetDisplayScale()
        {
            ChannelInfo device = ChannelHub.AppSession.DeviceHandlers[ChannelHub.CurrentHeadstageIndex];
            if (device == null)
            {
                return 1d;
            }
            return Math.Pow(2d, device.DisplayScaleFactorBits);
        }

        /// <summary>
        /// Once the base class has built the panels, audio starts muted at the track bar's volume.
        /// </summary>
        public override void LoadStations(out GridPanel<TraceChannelControl>[] panels, TabDescriptor descriptor)
        {
            base.LoadStations(out panels, descriptor);
            ChannelHub.SetAudioState(ChannelHub.MuteState.Mute, VolumeTrackBar.Value, 0, 0);
        }

        /// <summary>
        /// Selects the item whose text matches the configured trodalness. Any resulting
        /// SelectedIndexChanged writes that value back into Config for the current headstage.
        /// </summary>
        public void SelectTrodalness(int headstageIndex, int newTrodalness)
        {
            TrodalnessComboBox.SelectedItem = ChannelHub.AppSession.Config.Trodalness[headstageIndex].ToString();
        }

        /// <summary>
        /// ResetZoom runs before the guard, so the display zoom resets even without a panel. The
        /// stored gain and zoom are reset only when the current headstage has one.
        /// </summary>
        private void checkBoxZoom_Click(object sender, EventArgs e)
        {
            int ind = ChannelHub.CurrentHeadstageIndex;
            ResetZoom();
            if (ind < 0 || GraphPanels == null || ind >= GraphPanels.Length || GraphPanels[ind] == null)
            {
                return;
            }

            ChannelHub.AppSession.Config.ResetGainZoom(ind);
            GraphPanels[ind].ActivateCurrent();
        }

        protected override void ApplyZoomToPanel()
        {
            int ind = ChannelHub.CurrentHeadstageIndex;
            if (ind < 0 || GraphPanels == null || ind >= GraphPanels.Length || GraphPanels[ind] == null)
            {
                return;
            }
            // Shows zoom relative to the device's own scale as 2^(bits − DisplayScaleFactorBits).
            // Bits 5 with factor 3 gives "Zoom: 4x". Because of the "#.###" format, 0.5 shows as
            // ".5".
            labelZoom.Text = "Zoom: " + Math.Pow(2, (int)CurrentDisplayYZoomBitsValue - ChannelHub.AppSession.DeviceHandlers[ind].DisplayScaleFactorBits).ToString("#.###") + "x";
            base.ApplyZoomToPanel();
        }

        private void checkBoxShowThresholded_CheckedChanged(object sender, EventArgs e)
        {
            int ind = ChannelHub.CurrentHeadstageIndex;
            if (ind < 0 || GraphPanels == null)
            {
                return;
            }
            // The first time the box is checked, the window is asked to switch to Docked mode.
            // DoEvents processes pending UI messages before the notice, which appears only if the
            // mode actually changed.
            if (ShowThresholdedCheckBox.Checked && backToColorDodgerBlue)
            {
                backToColorDodgerBlue = false;
                bool switchedMode = ChannelHub.SetViewMode(MainForm.ChannelConfig.Docked);
                Application.DoEvents();
                if (switchedMode)
                {
                  Tools.ModelessMessageBox("Window has switched to \"Paneled\" mode, which makes spike sorting tools visible (cluster and ISI plots).\r\n\r\nIf you want to revert back, please use the drop-down menu in the upper right", 0, "");
                }
            }

            if (GraphPanels[ind] == null)
            {
                return;
            }
            GraphPanels[ind].RedrawAll();
            GraphPanels[ind].ActivateCurrent();
        }

        /// <summary>
        /// Also fires when the constructor or SetMuteChecked sets Checked, not only on user clicks.
        /// </summary>
        private void checkBoxMute_CheckedChanged(object sender, EventArgs e)
        {
            ChannelHub.SetAudioState(MuteCheckBox.Checked ? ChannelHub.MuteState.Mute : ChannelHub.MuteState.Unmute, -1, -1, -1);
        }

        /// <summary>
        /// Subscribed to ChannelHub.PulseStateChanged, which may arrive on another thread. The call
        /// is dropped if no window handle exists yet, since BeginInvoke needs one. While muted, the
        /// bar is never shown red.
        /// </summary>
        public void SetVolumeHighlight(bool isHighlighted)
        {
            if (this.InvokeRequired)
            {
                if (!this.IsHandleCreated)
                {
                    return;
                }
                this.BeginInvoke(new Action(() => SetVolumeHighlight(isHighlighted)));
                return;
            }
            if (MuteCheckBox.Checked)
            {
                isHighlighted = false;
            }
            if (colorIsTransparent == Color.Transparent && this.Parent != null)
            {
                colorIsTransparent = this.Parent.BackColor;
            }
            if (colorIsTransparent != Color.Transparent)
            {
                VolumeTrackBar.BackColor = isHighlighted ? Color.Red : colorIsTransparent;
            }
        }

        /// <summary>
        /// Dragging the volume also unmutes at the new value. The mute box is not changed here.
        /// </summary>
        private void trackBarVolume_Scroll(object sender, EventArgs e)
        {
            ChannelHub.SetAudioState(ChannelHub.MuteState.Unmute, VolumeTrackBar.Value, -1, -1);
        }

        /// <summary>
        /// Zoom in and zoom out call the base AdjustZoom with opposite signs and the same remaining
        /// arguments.
        /// </summary>
        private void buttonZoomIn_Click(object sender, EventArgs e)
        {
            AdjustZoom(1.0d, 5, 0);
        }

        private void buttonZoomOut_Click(object sender, EventArgs e)
        {
            AdjustZoom(-1.0d, 5, 0);
        }

        private void checkBoxShowThresholded_MouseHover(object sender, EventArgs e)
        {
            ToolTip.Show("If checked, will only show signals that exceed spike threshold", (IWin32Window)sender, 50, 20, 5000);
        }

        private void checkBoxShowThresholded_MouseLeave(object sender, EventArgs e)
        {
            ToolTip.Hide((IWin32Window)sender);
        }

        private void checkBoxShowGrid_CheckedChanged(object sender, EventArgs e)
        {
            int ind = ChannelHub.CurrentHeadstageIndex;
            if (ind < 0 || GraphPanels == null || ind >= GraphPanels.Length || GraphPanels[ind] == null)
            {
                return;
            }
            GraphPanels[ind].RedrawAll();
            GraphPanels[ind].ActivateCurrent();
        }

        /// <summary>
        /// A missing or non-numeric selection fails TryParse and leaves Config unchanged. Otherwise
        /// the value is stored for the current headstage and the hub is told, along with that
        /// headstage's original channel count.
        /// </summary>
        private void comboBoxTrodalness_SelectedIndexChanged(object sender, EventArgs e)
        {
            int ind = ChannelHub.CurrentHeadstageIndex;
            if (ind < 0 || GraphPanels == null)
            {
                return;
            }
            short temp = 0;
            if (short.TryParse((string)TrodalnessComboBox.SelectedItem, out temp))
            {
                ChannelHub.AppSession.Config.Trodalness[ind] = temp;
                ChannelHub.OnTrodalnessChanged(ind, ChannelHub.OriginalChannelsPerHeadstage[ind]);
            }
        }

        /// <summary>
        /// Press-and-hold: ChannelHub.MouseDownOnAutoThreshold stays true from press to release,
        /// and the text turns red during that time.
        /// </summary>
        private void buttonAutoThreshold_MouseDown(object sender, MouseEventArgs e)
        {
            ChannelHub.MouseDownOnAutoThreshold = true;
            backC = buttonAutoThreshold.ForeColor;
            buttonAutoThreshold.ForeColor = Color.Red;
        }

        /// <summary>
        /// On release, the flag and color are restored. AutoThreshold then runs for every channel
        /// of every non-null handler that has a virtual unit.
        /// </summary>
        private void buttonAutoThreshold_MouseUp(object sender, MouseEventArgs e)
        {
            ChannelHub.MouseDownOnAutoThreshold = false;
            buttonAutoThreshold.ForeColor = backC;
            if (GraphPanels != null && GraphPanels.Length > 0)
            {
                HardwareManager session = ChannelHub.AppSession;
                for (int spk = 0; spk < ChannelHub.AppSession.HandlerCount; spk++)
                {
                    ChannelInfo device = session.DeviceHandlers[spk];

                    if (device == null)
                        continue;
                    int channelCount = device.HeadstageType.TotalNeuralChannels;
                    
                    for (int channel = 0; channel < channelCount; channel++)
                    {
                        ChannelState dat = session.EphysData[spk, channel];
                        VirtualUnitInfo unit = session.Config.GetVirtualUnitInfo(spk, channel);
                        if (unit != null)
                        {
                            dat.Threshold.AutoThreshold();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This tooltip is hidden by checkBoxShowThresholded_MouseLeave, which both controls share.
        /// </summary>
        private void buttonAutoThreshold_MouseHover(object sender, EventArgs e)
        {
            ToolTip.Show("Click and HOLD this button for a few seconds to automatically calculate thresholds for all plots", (IWin32Window)sender, 50, 20, 5000);
        }

        private void buttonAutoThreshold_Click(object sender, EventArgs e)
        {
        }
    }
}
