namespace App
{
    partial class ChannelManagerForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonSelfTest = new System.Windows.Forms.Button();
            this.buttonOK = new System.Windows.Forms.Button();
            this.radioButtonWaveTest = new System.Windows.Forms.RadioButton();
            this.radioButtonSineTest = new System.Windows.Forms.RadioButton();
            this.numericUpDownTestFrequency = new System.Windows.Forms.NumericUpDown();
            this.label1 = new System.Windows.Forms.Label();
            this.radioButtonSquareWave = new System.Windows.Forms.RadioButton();
            this.checkBoxAdvancedReferencing = new System.Windows.Forms.CheckBox();
            this.tabControlChannelManager = new System.Windows.Forms.TabControl();
            this.radioButtonWhiteNoise = new System.Windows.Forms.RadioButton();
            this.checkBoxInvertTestSignal = new System.Windows.Forms.CheckBox();
            this.checkBoxShowFilterSettings = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownTestFrequency)).BeginInit();
            this.SuspendLayout();
            // 
            // buttonSelfTest
            // 
            this.buttonSelfTest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.buttonSelfTest.Location = new System.Drawing.Point(7, 146);
            this.buttonSelfTest.Name = "buttonSelfTest";
            this.buttonSelfTest.Size = new System.Drawing.Size(189, 23);
            this.buttonSelfTest.TabIndex = 26;
            this.buttonSelfTest.Text = "Start test signal for selected box";
            this.buttonSelfTest.UseVisualStyleBackColor = true;
            this.buttonSelfTest.Click += new System.EventHandler(this.Handler_ButtonSelfTest);
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOK.Location = new System.Drawing.Point(520, 253);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 30;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // radioButtonWaveTest
            // 
            this.radioButtonWaveTest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.radioButtonWaveTest.AutoSize = true;
            this.radioButtonWaveTest.Location = new System.Drawing.Point(8, 198);
            this.radioButtonWaveTest.Name = "radioButtonWaveTest";
            this.radioButtonWaveTest.Size = new System.Drawing.Size(64, 17);
            this.radioButtonWaveTest.TabIndex = 31;
            this.radioButtonWaveTest.TabStop = true;
            this.radioButtonWaveTest.Text = ".wav file";
            this.radioButtonWaveTest.UseVisualStyleBackColor = true;
            this.radioButtonWaveTest.CheckedChanged += new System.EventHandler(this.radioButtonWaveTest_CheckedChanged);
            // 
            // radioButtonSineTest
            // 
            this.radioButtonSineTest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.radioButtonSineTest.AutoSize = true;
            this.radioButtonSineTest.Location = new System.Drawing.Point(8, 219);
            this.radioButtonSineTest.Name = "radioButtonSineTest";
            this.radioButtonSineTest.Size = new System.Drawing.Size(65, 17);
            this.radioButtonSineTest.TabIndex = 32;
            this.radioButtonSineTest.TabStop = true;
            this.radioButtonSineTest.Text = "Sinusoid";
            this.radioButtonSineTest.UseVisualStyleBackColor = true;
            this.radioButtonSineTest.CheckedChanged += new System.EventHandler(this.radioButtonSineTest_CheckedChanged);
            // 
            // numericUpDownTestFrequency
            // 
            this.numericUpDownTestFrequency.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.numericUpDownTestFrequency.Location = new System.Drawing.Point(79, 219);
            this.numericUpDownTestFrequency.Maximum = new decimal(new int[] {
            20000,
            0,
            0,
            0});
            this.numericUpDownTestFrequency.Name = "numericUpDownTestFrequency";
            this.numericUpDownTestFrequency.Size = new System.Drawing.Size(65, 20);
            this.numericUpDownTestFrequency.TabIndex = 33;
            this.numericUpDownTestFrequency.ValueChanged += new System.EventHandler(this.numericUpDownTestFrequency_ValueChanged);
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(150, 221);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(79, 13);
            this.label1.TabIndex = 34;
            this.label1.Text = "Frequency (Hz)";
            this.label1.Visible = false;
            // 
            // radioButtonSquareWave
            // 
            this.radioButtonSquareWave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.radioButtonSquareWave.AutoSize = true;
            this.radioButtonSquareWave.Location = new System.Drawing.Point(8, 240);
            this.radioButtonSquareWave.Name = "radioButtonSquareWave";
            this.radioButtonSquareWave.Size = new System.Drawing.Size(88, 17);
            this.radioButtonSquareWave.TabIndex = 35;
            this.radioButtonSquareWave.TabStop = true;
            this.radioButtonSquareWave.Text = "Square wave";
            this.radioButtonSquareWave.UseVisualStyleBackColor = true;
            this.radioButtonSquareWave.CheckedChanged += new System.EventHandler(this.radioButtonSquareWave_CheckedChanged);
            // 
            // checkBoxAdvancedReferencing
            // 
            this.checkBoxAdvancedReferencing.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.checkBoxAdvancedReferencing.AutoSize = true;
            this.checkBoxAdvancedReferencing.Location = new System.Drawing.Point(118, 198);
            this.checkBoxAdvancedReferencing.Name = "checkBoxAdvancedReferencing";
            this.checkBoxAdvancedReferencing.Size = new System.Drawing.Size(144, 17);
            this.checkBoxAdvancedReferencing.TabIndex = 36;
            this.checkBoxAdvancedReferencing.Text = "Use software referencing";
            this.checkBoxAdvancedReferencing.UseVisualStyleBackColor = true;
            this.checkBoxAdvancedReferencing.CheckedChanged += new System.EventHandler(this.checkBoxAdvancedReferencing_CheckedChanged);
            // 
            // tabControlChannelManager
            // 
            this.tabControlChannelManager.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControlChannelManager.Location = new System.Drawing.Point(0, 1);
            this.tabControlChannelManager.Name = "tabControlChannelManager";
            this.tabControlChannelManager.SelectedIndex = 0;
            this.tabControlChannelManager.Size = new System.Drawing.Size(603, 139);
            this.tabControlChannelManager.TabIndex = 0;
            this.tabControlChannelManager.SelectedIndexChanged += new System.EventHandler(this.tabControlChannelManager_SelectedIndexChanged);
            // 
            // radioButtonWhiteNoise
            // 
            this.radioButtonWhiteNoise.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.radioButtonWhiteNoise.AutoSize = true;
            this.radioButtonWhiteNoise.Location = new System.Drawing.Point(8, 261);
            this.radioButtonWhiteNoise.Name = "radioButtonWhiteNoise";
            this.radioButtonWhiteNoise.Size = new System.Drawing.Size(83, 17);
            this.radioButtonWhiteNoise.TabIndex = 37;
            this.radioButtonWhiteNoise.TabStop = true;
            this.radioButtonWhiteNoise.Text = "White Noise";
            this.radioButtonWhiteNoise.UseVisualStyleBackColor = true;
            this.radioButtonWhiteNoise.CheckedChanged += new System.EventHandler(this.radioButtonWhiteNoise_CheckedChanged);
            // 
            // checkBoxInvertTestSignal
            // 
            this.checkBoxInvertTestSignal.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.checkBoxInvertTestSignal.AutoSize = true;
            this.checkBoxInvertTestSignal.Location = new System.Drawing.Point(8, 175);
            this.checkBoxInvertTestSignal.Name = "checkBoxInvertTestSignal";
            this.checkBoxInvertTestSignal.Size = new System.Drawing.Size(103, 17);
            this.checkBoxInvertTestSignal.TabIndex = 38;
            this.checkBoxInvertTestSignal.Text = "Invert test signal";
            this.checkBoxInvertTestSignal.UseVisualStyleBackColor = true;
            this.checkBoxInvertTestSignal.CheckedChanged += new System.EventHandler(this.checkBoxInvertTestSignal_CheckedChanged);
            // 
            // checkBoxShowFilterSettings
            // 
            this.checkBoxShowFilterSettings.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.checkBoxShowFilterSettings.AutoSize = true;
            this.checkBoxShowFilterSettings.Location = new System.Drawing.Point(118, 175);
            this.checkBoxShowFilterSettings.Name = "checkBoxShowFilterSettings";
            this.checkBoxShowFilterSettings.Size = new System.Drawing.Size(197, 17);
            this.checkBoxShowFilterSettings.TabIndex = 39;
            this.checkBoxShowFilterSettings.Text = "Show advanced settings (filters, etc)";
            this.checkBoxShowFilterSettings.UseVisualStyleBackColor = true;
            this.checkBoxShowFilterSettings.CheckedChanged += new System.EventHandler(this.checkBoxShowFilterSettings_CheckedChanged);
            // 
            // ChannelManagerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(604, 284);
            this.Controls.Add(this.checkBoxShowFilterSettings);
            this.Controls.Add(this.checkBoxInvertTestSignal);
            this.Controls.Add(this.radioButtonWhiteNoise);
            this.Controls.Add(this.checkBoxAdvancedReferencing);
            this.Controls.Add(this.radioButtonSquareWave);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.numericUpDownTestFrequency);
            this.Controls.Add(this.radioButtonSineTest);
            this.Controls.Add(this.radioButtonWaveTest);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonSelfTest);
            this.Controls.Add(this.tabControlChannelManager);
            this.Name = "FormChannelManager";
            this.Text = "FormChannelManager";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ChannelManagerForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownTestFrequency)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Button buttonSelfTest;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.RadioButton radioButtonWaveTest;
        private System.Windows.Forms.RadioButton radioButtonSineTest;
        private System.Windows.Forms.NumericUpDown numericUpDownTestFrequency;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.RadioButton radioButtonSquareWave;
        private System.Windows.Forms.CheckBox checkBoxAdvancedReferencing;
        private System.Windows.Forms.TabControl tabControlChannelManager;
        private System.Windows.Forms.RadioButton radioButtonWhiteNoise;
        private System.Windows.Forms.CheckBox checkBoxInvertTestSignal;
        private System.Windows.Forms.CheckBox checkBoxShowFilterSettings;
    }
}
