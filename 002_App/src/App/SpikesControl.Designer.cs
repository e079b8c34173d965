namespace App
{
    partial class SpikesControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SpikesControl));
            this.ShowThresholdedCheckBox = new System.Windows.Forms.CheckBox();
            this.ResetZoomGainButton = new System.Windows.Forms.Button();
            this.StatusTextBox = new System.Windows.Forms.TextBox();
            this.TrodalnessComboBox = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.MuteCheckBox = new System.Windows.Forms.CheckBox();
            this.VolumeTrackBar = new System.Windows.Forms.TrackBar();
            this.labelZoom = new System.Windows.Forms.Label();
            this.buttonZoomIn = new System.Windows.Forms.Button();
            this.buttonZoomOut = new System.Windows.Forms.Button();
            this.TimeRangeTextBox = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.VoltageRangeTextBox = new System.Windows.Forms.TextBox();
            this.ShowGridCheckBox = new System.Windows.Forms.CheckBox();
            this.buttonAutoThreshold = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.VolumeTrackBar)).BeginInit();
            this.SuspendLayout();
            // 
            // ShowThresholdedCheckBox
            // 
            this.ShowThresholdedCheckBox.AutoSize = true;
            this.ShowThresholdedCheckBox.Location = new System.Drawing.Point(3, 3);
            this.ShowThresholdedCheckBox.Name = "checkBoxShowThresholded";
            this.ShowThresholdedCheckBox.Size = new System.Drawing.Size(111, 17);
            this.ShowThresholdedCheckBox.TabIndex = 14;
            this.ShowThresholdedCheckBox.Text = "Show thresholded";
            this.ShowThresholdedCheckBox.UseVisualStyleBackColor = true;
            this.ShowThresholdedCheckBox.CheckedChanged += new System.EventHandler(this.checkBoxShowThresholded_CheckedChanged);
            this.ShowThresholdedCheckBox.MouseHover += new System.EventHandler(this.checkBoxShowThresholded_MouseHover);
            this.ShowThresholdedCheckBox.MouseLeave += new System.EventHandler(this.checkBoxShowThresholded_MouseLeave);
            // 
            // ResetZoomGainButton
            // 
            this.ResetZoomGainButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ResetZoomGainButton.Location = new System.Drawing.Point(74, 105);
            this.ResetZoomGainButton.Name = "buttonResetZoomGain";
            this.ResetZoomGainButton.Size = new System.Drawing.Size(41, 52);
            this.ResetZoomGainButton.TabIndex = 13;
            this.ResetZoomGainButton.Text = "Reset Zoom, Gain";
            this.ResetZoomGainButton.UseVisualStyleBackColor = true;
            this.ResetZoomGainButton.Click += new System.EventHandler(this.checkBoxZoom_Click);
            // 
            // StatusTextBox
            // 
            this.StatusTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.StatusTextBox.Location = new System.Drawing.Point(3, 320);
            this.StatusTextBox.Multiline = true;
            this.StatusTextBox.Name = "textBoxStatus";
            this.StatusTextBox.ReadOnly = true;
            this.StatusTextBox.Size = new System.Drawing.Size(108, 177);
            this.StatusTextBox.TabIndex = 16;
            // 
            // TrodalnessComboBox
            // 
            this.TrodalnessComboBox.DisplayMember = "1";
            this.TrodalnessComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.TrodalnessComboBox.FormattingEnabled = true;
            this.TrodalnessComboBox.Items.AddRange(new object[] {
            "1",
            "2",
            "4"});
            this.TrodalnessComboBox.Location = new System.Drawing.Point(3, 55);
            this.TrodalnessComboBox.Name = "comboBoxTrodalness";
            this.TrodalnessComboBox.Size = new System.Drawing.Size(37, 21);
            this.TrodalnessComboBox.TabIndex = 17;
            this.TrodalnessComboBox.SelectedIndexChanged += new System.EventHandler(this.comboBoxTrodalness_SelectedIndexChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(42, 58);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(59, 13);
            this.label2.TabIndex = 18;
            this.label2.Text = "Trodalness";
            // 
            // MuteCheckBox
            // 
            this.MuteCheckBox.AutoSize = true;
            this.MuteCheckBox.Location = new System.Drawing.Point(3, 158);
            this.MuteCheckBox.Name = "checkBoxMute";
            this.MuteCheckBox.Size = new System.Drawing.Size(80, 17);
            this.MuteCheckBox.TabIndex = 19;
            this.MuteCheckBox.Text = "Mute Audio";
            this.MuteCheckBox.UseVisualStyleBackColor = true;
            this.MuteCheckBox.CheckedChanged += new System.EventHandler(this.checkBoxMute_CheckedChanged);
            // 
            // VolumeTrackBar
            // 
            this.VolumeTrackBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.VolumeTrackBar.Location = new System.Drawing.Point(1, 179);
            this.VolumeTrackBar.Maximum = 100;
            this.VolumeTrackBar.Name = "trackBarVolume";
            this.VolumeTrackBar.Size = new System.Drawing.Size(108, 45);
            this.VolumeTrackBar.TabIndex = 20;
            this.VolumeTrackBar.TickFrequency = 10;
            this.VolumeTrackBar.Value = 30;
            this.VolumeTrackBar.Scroll += new System.EventHandler(this.trackBarVolume_Scroll);
            // 
            // labelZoom
            // 
            this.labelZoom.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelZoom.Location = new System.Drawing.Point(3, 83);
            this.labelZoom.Name = "labelZoom";
            this.labelZoom.Size = new System.Drawing.Size(112, 19);
            this.labelZoom.TabIndex = 15;
            this.labelZoom.Text = "Zoom: 1x";
            this.labelZoom.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // buttonZoomIn
            // 
            this.buttonZoomIn.BackColor = System.Drawing.Color.Transparent;
            this.buttonZoomIn.FlatAppearance.BorderSize = 0;
            this.buttonZoomIn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonZoomIn.ForeColor = System.Drawing.Color.Transparent;
            this.buttonZoomIn.Image = ((System.Drawing.Image)(resources.GetObject("buttonZoomIn.Image")));
            this.buttonZoomIn.Location = new System.Drawing.Point(4, 108);
            this.buttonZoomIn.Name = "buttonZoomIn";
            this.buttonZoomIn.Size = new System.Drawing.Size(33, 34);
            this.buttonZoomIn.TabIndex = 22;
            this.buttonZoomIn.UseVisualStyleBackColor = false;
            this.buttonZoomIn.Click += new System.EventHandler(this.buttonZoomIn_Click);
            // 
            // buttonZoomOut
            // 
            this.buttonZoomOut.FlatAppearance.BorderSize = 0;
            this.buttonZoomOut.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.buttonZoomOut.ForeColor = System.Drawing.Color.Transparent;
            this.buttonZoomOut.Image = ((System.Drawing.Image)(resources.GetObject("buttonZoomOut.Image")));
            this.buttonZoomOut.Location = new System.Drawing.Point(38, 108);
            this.buttonZoomOut.Name = "buttonZoomOut";
            this.buttonZoomOut.Size = new System.Drawing.Size(33, 34);
            this.buttonZoomOut.TabIndex = 23;
            this.buttonZoomOut.UseVisualStyleBackColor = true;
            this.buttonZoomOut.Click += new System.EventHandler(this.buttonZoomOut_Click);
            // 
            // TimeRangeTextBox
            // 
            this.TimeRangeTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.TimeRangeTextBox.Location = new System.Drawing.Point(4, 255);
            this.TimeRangeTextBox.Name = "textBoxTimeRange";
            this.TimeRangeTextBox.ReadOnly = true;
            this.TimeRangeTextBox.Size = new System.Drawing.Size(108, 20);
            this.TimeRangeTextBox.TabIndex = 26;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(4, 239);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(63, 13);
            this.label1.TabIndex = 27;
            this.label1.Text = "Time range:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(7, 278);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(76, 13);
            this.label3.TabIndex = 29;
            this.label3.Text = "Voltage range:";
            // 
            // VoltageRangeTextBox
            // 
            this.VoltageRangeTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.VoltageRangeTextBox.Location = new System.Drawing.Point(4, 294);
            this.VoltageRangeTextBox.Name = "textBoxVoltageRange";
            this.VoltageRangeTextBox.ReadOnly = true;
            this.VoltageRangeTextBox.Size = new System.Drawing.Size(108, 20);
            this.VoltageRangeTextBox.TabIndex = 28;
            // 
            // ShowGridCheckBox
            // 
            this.ShowGridCheckBox.AutoSize = true;
            this.ShowGridCheckBox.Location = new System.Drawing.Point(3, 18);
            this.ShowGridCheckBox.Name = "checkBoxShowGrid";
            this.ShowGridCheckBox.Size = new System.Drawing.Size(73, 17);
            this.ShowGridCheckBox.TabIndex = 30;
            this.ShowGridCheckBox.Text = "Show grid";
            this.ShowGridCheckBox.UseVisualStyleBackColor = true;
            this.ShowGridCheckBox.CheckedChanged += new System.EventHandler(this.checkBoxShowGrid_CheckedChanged);
            // 
            // buttonAutoThreshold
            // 
            this.buttonAutoThreshold.Location = new System.Drawing.Point(7, 211);
            this.buttonAutoThreshold.Name = "buttonAutoThreshold";
            this.buttonAutoThreshold.Size = new System.Drawing.Size(102, 23);
            this.buttonAutoThreshold.TabIndex = 31;
            this.buttonAutoThreshold.Text = "Auto threshold";
            this.buttonAutoThreshold.UseVisualStyleBackColor = true;
            this.buttonAutoThreshold.Click += new System.EventHandler(this.buttonAutoThreshold_Click);
            this.buttonAutoThreshold.MouseDown += new System.Windows.Forms.MouseEventHandler(this.buttonAutoThreshold_MouseDown);
            this.buttonAutoThreshold.MouseUp += new System.Windows.Forms.MouseEventHandler(this.buttonAutoThreshold_MouseUp);
            this.buttonAutoThreshold.MouseLeave += new System.EventHandler(this.checkBoxShowThresholded_MouseLeave);
            this.buttonAutoThreshold.MouseHover += new System.EventHandler(this.buttonAutoThreshold_MouseHover);
            // 
            // SpikesControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.buttonAutoThreshold);
            this.Controls.Add(this.ShowGridCheckBox);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.VoltageRangeTextBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.TimeRangeTextBox);
            this.Controls.Add(this.buttonZoomOut);
            this.Controls.Add(this.buttonZoomIn);
            this.Controls.Add(this.StatusTextBox);
            this.Controls.Add(this.VolumeTrackBar);
            this.Controls.Add(this.MuteCheckBox);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.TrodalnessComboBox);
            this.Controls.Add(this.labelZoom);
            this.Controls.Add(this.ShowThresholdedCheckBox);
            this.Controls.Add(this.ResetZoomGainButton);
            this.MinimumSize = new System.Drawing.Size(53, 0);
            this.Name = "ControlSpikes";
            this.Size = new System.Drawing.Size(115, 500);
            ((System.ComponentModel.ISupportInitialize)(this.VolumeTrackBar)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        
        public System.Windows.Forms.CheckBox ShowThresholdedCheckBox;
        public System.Windows.Forms.Button ResetZoomGainButton;
        private System.Windows.Forms.Label labelZoom;
        public System.Windows.Forms.TextBox StatusTextBox;
        public System.Windows.Forms.ComboBox TrodalnessComboBox;
        private System.Windows.Forms.Label label2;
        public System.Windows.Forms.CheckBox MuteCheckBox;
        public System.Windows.Forms.TrackBar VolumeTrackBar;
        private System.Windows.Forms.Button buttonZoomIn;
        private System.Windows.Forms.Button buttonZoomOut;
        public System.Windows.Forms.TextBox TimeRangeTextBox;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label3;
        public System.Windows.Forms.TextBox VoltageRangeTextBox;
        public System.Windows.Forms.CheckBox ShowGridCheckBox;
        private System.Windows.Forms.Button buttonAutoThreshold;
    }
}
