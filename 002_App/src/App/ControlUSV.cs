/*
 * A WinForms side panel, built on SpectrumPlotBase, that lets the user mute audio, set the volume,
 * toggle thresholds and the grid, and step or reset the vertical zoom of the current channel's
 * trace panel. The constructor subscribes to three ChannelHub events, and the handlers mirror hub
 * state back into the controls, marshalling onto the UI thread where needed. User actions go the
 * other way through ChannelHub.ChangeSource, with -1 in the argument slots a handler does not
 * supply. Vertical zoom is held as a power-of-two exponent in CurrentDisplayYZoomBitsValue.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ClassLibraryShared;

namespace App
{
    class ControlUSV : SpectrumPlotBase
    {
        public TextBox StatusBox;
        public CheckBox UseThresholdsCheck;
        public Button ResetZoomGainButton;
        public CheckBox MuteCheck;
        public TrackBar VolumeTrackBar;
        private Button ZoomInButton;
        private Button ZoomOutButton;
        private Label ZoomLabel;
        private Label TimeRangeLabel;
        private Label VoltageRangeLabel;
        public TextBox TimeRangeBox;
        /// <summary>
        /// Both zoom buttons pass this step size to AdjustZoom.
        /// </summary>
        const int ZoomStep = 5;
        private Color trackBarBackColor = Color.Transparent;



        public ControlUSV()
        {
            InitializeComponent();
            // InitializeComponent has already wired CheckedChanged, so this assignment runs
            // MuteCheck_CheckedChanged and asks the hub to mute before any hub events are
            // subscribed.
            MuteCheck.Checked = true;
            ChannelHub.PulseStateChanged += SetMuteIndicator;
            ChannelHub.SourceChanged += OnSourceChanged;
            ChannelHub.ChannelChanged += OnChannelChanged;
        }

        private void OnChannelChanged(int channel, int subChannel)
        {
            if (GraphPanels == null) return;
            if (channel >= GraphPanels.Length ||
                GraphPanels[channel] == null)
            {
                return;
            }
            // Turns the panel's linear YZoom factor into a rounded base-2 exponent, e.g. 256 gives
            // 8 and 48 gives log2 ≈ 5.585, rounded to 6.
            CurrentDisplayYZoomBitsValue = (decimal)(int)Math.Round(
                Math.Log(GraphPanels[channel].layout.YZoom, 2));
        }

        private static int GetSampleBits()
        {
            return 8;
        }

        /// <summary>
        /// Returns 2^8 = 256.
        /// </summary>
        public static double GetDefaultZoomFactor() { return Math.Pow(2, GetSampleBits()); }

        private void OnSourceChanged(ChannelHub.MuteState state)
        {
            // A mute also clears the red over-threshold indicator, but an unmute leaves the
            // indicator alone.
            if (state == ChannelHub.MuteState.Muted)
            {
                SetMuteIndicator(false);
                SetMuteCheck(true);
            }
            else if (state == ChannelHub.MuteState.Unmuted)
            {
                SetMuteCheck(false);
            }
        }

        private void SetMuteCheck(bool muted)
        {
            // Hub events may arrive off the UI thread, so the call is re-queued onto it.
            if (MuteCheck.InvokeRequired)
            {
                BeginInvoke(new Action(() => SetMuteCheck(muted)));
                return;
            }
            // Assigning Checked raises MuteCheck_CheckedChanged, which calls ChangeSource, so the
            // change is bracketed by IgnoreMuteEvents and the flag is cleared again right after.
            ChannelHub.IgnoreMuteEvents = true;
            MuteCheck.Checked = muted;
            ChannelHub.IgnoreMuteEvents = false;
        }

		public override void LoadStations(out GridPanel<TraceChannelControl>[] panels, TabDescriptor tab)
		{
			base.LoadStations(out panels, tab);
			// Once the base has built the panels, the hub starts muted, using the track bar's
			// current volume (30 by default).
			ChannelHub.ChangeSource(ChannelHub.MuteState.Muted,
				VolumeTrackBar.Value, 0, 0);
		}

		private void ResetZoomGainButton_Click(object sender, EventArgs e)
        {
            int channel = ChannelHub.CurrentChannel;

            if (channel < 0 || GraphPanels == null ||
                channel >= GraphPanels.Length || GraphPanels[channel] == null)
            {
                return;
            }

            // reset display scale and zoom in config
            ResetZoom();
            // The view zoom is reset before the channel's stored display settings, and the panel
            // is then reactivated.
            ChannelHub.AppSession.Config.ResetDisplaySettings(channel);

            // The channel was checked above to have a panel.
            GraphPanels[channel].ActivateCurrent();
        }

        protected override void ApplyZoomToPanel()
        {
            int channel = ChannelHub.CurrentChannel;

            // valid channel selected?
            if (channel < 0 || GraphPanels == null ||
                GraphPanels.Length == 0)
            {
                return;
            }

            // Shows the zoom relative to the channel's scale, e.g. exponent 10 with
            // DisplayScaleFactorBits 8 gives 2^2 = "4x". The decimal is truncated by the int cast,
            // and "#.###" renders 0.25 as ".25x".
            ZoomLabel.Text =
                "Zoom: " + Math.Pow(2, ((int)CurrentDisplayYZoomBitsValue -
                                        ChannelHub.AppSession.ChannelSettings[channel]
                                            .DisplayScaleFactorBits)).ToString("#.###") + "x";

            base.ApplyZoomToPanel();
        }

        private void UseThresholdsCheck_CheckedChanged(object sender, EventArgs e)
        {
            int channel = ChannelHub.CurrentChannel;

            if (channel < 0 || GraphPanels == null)
            {
                return;
            }

            // Thresholds are a single hub-wide flag, but only the current channel's panel is
            // redrawn.
            ChannelHub.UseThresholds = UseThresholdsCheck.Checked;
            GraphPanels[channel].RedrawAll();
            GraphPanels[channel].ActivateCurrent();
        }

        private void MuteCheck_CheckedChanged(object sender, EventArgs e)
        {
            ChannelHub.ChangeSource(
                MuteCheck.Checked ?
                ChannelHub.MuteState.Muted :
                ChannelHub.MuteState.Unmuted, -1, -1, -1);
        }

        public void SetMuteIndicator(bool exceeded)
        {
            // BeginInvoke needs a window handle, so a cross-thread call that arrives before the
            // handle exists is dropped.
            if (InvokeRequired)
            {
                if (!IsHandleCreated)
                    return;
                BeginInvoke(new Action(() => SetMuteIndicator(exceeded)));
                return;
            }

            // The parent's colour is captured on first use as the normal track bar colour, and
            // nothing is recoloured until a parent exists.
            if (trackBarBackColor == Color.Transparent && Parent != null)
                trackBarBackColor = Parent.BackColor;

            if (trackBarBackColor != Color.Transparent)
                VolumeTrackBar.BackColor = exceeded ? Color.Red : trackBarBackColor;
        }

        private void VolumeTrackBar_Scroll(object sender, EventArgs e)
        {
            // Moving the slider always sends Unmuted along with the new volume.
            ChannelHub.ChangeSource(
                ChannelHub.MuteState.Unmuted,
                VolumeTrackBar.Value, -1, -1);
        }

        private void ZoomInButton_Click(object sender, EventArgs e)
        {
            AdjustZoom(1, ZoomStep, 0);
        }

        private void ZoomOutButton_Click(object sender, EventArgs e)
        {
            AdjustZoom(-1, ZoomStep, 0);
        }

        private void UseThresholdsCheck_MouseHover(object sender, EventArgs e)
        {
            // The tooltip is shown 50 px right of and 20 px below the check box's origin.
            ToolTip.Show("If checked, will only show signals that exceed threshold", (IWin32Window)sender, 50, 20);
        }

        private void UseThresholdsCheck_MouseLeave(object sender, EventArgs e)
        {
            ToolTip.Hide((IWin32Window)sender);
        }

        private void ShowGridCheck_CheckedChanged(object sender, EventArgs e)
        {
            int channel = ChannelHub.CurrentChannel;

            if (channel < 0 || GraphPanels == null)
            {
                return;
            }

            GraphPanels[channel].RedrawAll();
            GraphPanels[channel].ActivateCurrent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Designer layout: the volume track bar spans 0–100 with ticks every 10, and the
        /// BeginInit/EndInit pair brackets its setup.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ControlUSV));
            this.UseThresholdsCheck = new System.Windows.Forms.CheckBox();
            this.ResetZoomGainButton = new System.Windows.Forms.Button();
            this.StatusBox = new System.Windows.Forms.TextBox();
            this.MuteCheck = new System.Windows.Forms.CheckBox();
            this.VolumeTrackBar = new System.Windows.Forms.TrackBar();
            this.ZoomLabel = new System.Windows.Forms.Label();
            this.ZoomInButton = new System.Windows.Forms.Button();
            this.ZoomOutButton = new System.Windows.Forms.Button();
            this.TimeRangeBox = new System.Windows.Forms.TextBox();
            this.TimeRangeLabel = new System.Windows.Forms.Label();
            this.VoltageRangeLabel = new System.Windows.Forms.Label();
            this.VoltageRangeBox = new System.Windows.Forms.TextBox();
            this.ShowGridCheck = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.VolumeTrackBar)).BeginInit();
            this.SuspendLayout();
            // 
            // checkBoxUseThresholds
            // 
            this.UseThresholdsCheck.AutoSize = true;
            this.UseThresholdsCheck.Location = new System.Drawing.Point(3, 3);
            this.UseThresholdsCheck.Name = "checkBoxUseThresholds";
            this.UseThresholdsCheck.Size = new System.Drawing.Size(96, 17);
            this.UseThresholdsCheck.TabIndex = 14;
            this.UseThresholdsCheck.Text = "Use thresholds";
            this.UseThresholdsCheck.UseVisualStyleBackColor = true;
            this.UseThresholdsCheck.CheckedChanged += new System.EventHandler(this.UseThresholdsCheck_CheckedChanged);
            this.UseThresholdsCheck.MouseLeave += new System.EventHandler(this.UseThresholdsCheck_MouseLeave);
            this.UseThresholdsCheck.MouseHover += new System.EventHandler(this.UseThresholdsCheck_MouseHover);
            // 
            // buttonResetZoomGain
            // 
            this.ResetZoomGainButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ResetZoomGainButton.Location = new System.Drawing.Point(74, 70);
            this.ResetZoomGainButton.Name = "buttonResetZoomGain";
            this.ResetZoomGainButton.Size = new System.Drawing.Size(41, 52);
            this.ResetZoomGainButton.TabIndex = 13;
            this.ResetZoomGainButton.Text = "Reset Zoom, Gain";
            this.ResetZoomGainButton.UseVisualStyleBackColor = true;
            this.ResetZoomGainButton.Click += new System.EventHandler(this.ResetZoomGainButton_Click);
            // 
            // textBoxStatus
            // 
            this.StatusBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.StatusBox.Location = new System.Drawing.Point(3, 283);
            this.StatusBox.Multiline = true;
            this.StatusBox.Name = "textBoxStatus";
            this.StatusBox.ReadOnly = true;
            this.StatusBox.Size = new System.Drawing.Size(108, 214);
            this.StatusBox.TabIndex = 16;
            // 
            // checkBoxMute
            // 
            this.MuteCheck.AutoSize = true;
            this.MuteCheck.Location = new System.Drawing.Point(3, 123);
            this.MuteCheck.Name = "checkBoxMute";
            this.MuteCheck.Size = new System.Drawing.Size(80, 17);
            this.MuteCheck.TabIndex = 19;
            this.MuteCheck.Text = "Mute Audio";
            this.MuteCheck.UseVisualStyleBackColor = true;
            this.MuteCheck.CheckedChanged += new System.EventHandler(this.MuteCheck_CheckedChanged);
            // 
            // trackBarVolume
            // 
            this.VolumeTrackBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.VolumeTrackBar.Location = new System.Drawing.Point(1, 144);
            this.VolumeTrackBar.Maximum = 100;
            this.VolumeTrackBar.Name = "trackBarVolume";
            this.VolumeTrackBar.Size = new System.Drawing.Size(108, 45);
            this.VolumeTrackBar.TabIndex = 20;
            this.VolumeTrackBar.TickFrequency = 10;
            this.VolumeTrackBar.Value = 30;
            this.VolumeTrackBar.Scroll += new System.EventHandler(this.VolumeTrackBar_Scroll);
            // 
            // labelZoom
            // 
            this.ZoomLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.ZoomLabel.Location = new System.Drawing.Point(3, 48);
            this.ZoomLabel.Name = "labelZoom";
            this.ZoomLabel.Size = new System.Drawing.Size(112, 19);
            this.ZoomLabel.TabIndex = 15;
            this.ZoomLabel.Text = "Zoom: 1x";
            this.ZoomLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // buttonZoomIn
            // 
            this.ZoomInButton.BackColor = System.Drawing.Color.Transparent;
            this.ZoomInButton.FlatAppearance.BorderSize = 0;
            this.ZoomInButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.ZoomInButton.ForeColor = System.Drawing.Color.Transparent;
            this.ZoomInButton.Image = ((System.Drawing.Image)(resources.GetObject("buttonZoomIn.Image")));
            this.ZoomInButton.Location = new System.Drawing.Point(4, 73);
            this.ZoomInButton.Name = "buttonZoomIn";
            this.ZoomInButton.Size = new System.Drawing.Size(33, 34);
            this.ZoomInButton.TabIndex = 22;
            this.ZoomInButton.UseVisualStyleBackColor = false;
            this.ZoomInButton.Click += new System.EventHandler(this.ZoomInButton_Click);
            // 
            // buttonZoomOut
            // 
            this.ZoomOutButton.FlatAppearance.BorderSize = 0;
            this.ZoomOutButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.ZoomOutButton.ForeColor = System.Drawing.Color.Transparent;
            this.ZoomOutButton.Image = ((System.Drawing.Image)(resources.GetObject("buttonZoomOut.Image")));
            this.ZoomOutButton.Location = new System.Drawing.Point(38, 73);
            this.ZoomOutButton.Name = "buttonZoomOut";
            this.ZoomOutButton.Size = new System.Drawing.Size(33, 34);
            this.ZoomOutButton.TabIndex = 23;
            this.ZoomOutButton.UseVisualStyleBackColor = true;
            this.ZoomOutButton.Click += new System.EventHandler(this.ZoomOutButton_Click);
            // 
            // textBoxTimeRange
            // 
            this.TimeRangeBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.TimeRangeBox.Location = new System.Drawing.Point(4, 218);
            this.TimeRangeBox.Name = "textBoxTimeRange";
            this.TimeRangeBox.ReadOnly = true;
            this.TimeRangeBox.Size = new System.Drawing.Size(108, 20);
            this.TimeRangeBox.TabIndex = 26;
            // 
            // label1
            // 
            this.TimeRangeLabel.AutoSize = true;
            this.TimeRangeLabel.Location = new System.Drawing.Point(4, 202);
            this.TimeRangeLabel.Name = "label1";
            this.TimeRangeLabel.Size = new System.Drawing.Size(63, 13);
            this.TimeRangeLabel.TabIndex = 27;
            this.TimeRangeLabel.Text = "Time range:";
            // 
            // label3
            // 
            this.VoltageRangeLabel.AutoSize = true;
            this.VoltageRangeLabel.Location = new System.Drawing.Point(7, 241);
            this.VoltageRangeLabel.Name = "label3";
            this.VoltageRangeLabel.Size = new System.Drawing.Size(76, 13);
            this.VoltageRangeLabel.TabIndex = 29;
            this.VoltageRangeLabel.Text = "Voltage range:";
            // 
            // textBoxVoltageRange
            // 
            this.VoltageRangeBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.VoltageRangeBox.Location = new System.Drawing.Point(4, 257);
            this.VoltageRangeBox.Name = "textBoxVoltageRange";
            this.VoltageRangeBox.ReadOnly = true;
            this.VoltageRangeBox.Size = new System.Drawing.Size(108, 20);
            this.VoltageRangeBox.TabIndex = 28;
            // 
            // checkBoxShowGrid
            // 
            this.ShowGridCheck.AutoSize = true;
            this.ShowGridCheck.Location = new System.Drawing.Point(3, 26);
            this.ShowGridCheck.Name = "checkBoxShowGrid";
            this.ShowGridCheck.Size = new System.Drawing.Size(73, 17);
            this.ShowGridCheck.TabIndex = 30;
            this.ShowGridCheck.Text = "Show grid";
            this.ShowGridCheck.UseVisualStyleBackColor = true;
            this.ShowGridCheck.CheckedChanged += new System.EventHandler(this.ShowGridCheck_CheckedChanged);
            // 
            // ControlUSV
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.ShowGridCheck);
            this.Controls.Add(this.VoltageRangeLabel);
            this.Controls.Add(this.VoltageRangeBox);
            this.Controls.Add(this.TimeRangeLabel);
            this.Controls.Add(this.TimeRangeBox);
            this.Controls.Add(this.ZoomOutButton);
            this.Controls.Add(this.ZoomInButton);
            this.Controls.Add(this.StatusBox);
            this.Controls.Add(this.VolumeTrackBar);
            this.Controls.Add(this.MuteCheck);
            this.Controls.Add(this.ZoomLabel);
            this.Controls.Add(this.UseThresholdsCheck);
            this.Controls.Add(this.ResetZoomGainButton);
            this.MinimumSize = new System.Drawing.Size(53, 0);
            this.Name = "ControlUSV";
            this.Size = new System.Drawing.Size(115, 500);
            ((System.ComponentModel.ISupportInitialize)(this.VolumeTrackBar)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        public TextBox VoltageRangeBox;
        public CheckBox ShowGridCheck;
    }
}
