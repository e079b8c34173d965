namespace App
{
    partial class DiagnosticControl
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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.numericUpDownYGain = new System.Windows.Forms.NumericUpDown();
            this.label1 = new System.Windows.Forms.Label();
            this.statusTextBox = new System.Windows.Forms.TextBox();
            this.showNiSkewCheckBox = new System.Windows.Forms.CheckBox();
            this.labelUnchecked = new System.Windows.Forms.Label();
            this.numericUpDownBufferSize = new System.Windows.Forms.NumericUpDown();
            this.label3 = new System.Windows.Forms.Label();
            this.labelChecked = new System.Windows.Forms.Label();
            this.labelRedTraceId = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.numericUpDownXGain = new System.Windows.Forms.NumericUpDown();
            this.comboBoxDiagnosticType = new System.Windows.Forms.ComboBox();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownYGain)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownBufferSize)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownXGain)).BeginInit();
            this.SuspendLayout();
            // 
            // numericUpDownYGain
            // 
            this.numericUpDownYGain.Location = new System.Drawing.Point(4, 44);
            this.numericUpDownYGain.Name = "numericUpDownYGain";
            this.numericUpDownYGain.Size = new System.Drawing.Size(53, 20);
            this.numericUpDownYGain.TabIndex = 1;
            this.numericUpDownYGain.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numericUpDownYGain.Value = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.numericUpDownYGain.ValueChanged += new System.EventHandler(this.numericUpDownGain_ValueChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(63, 50);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(91, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Y mag (log2 units)";
            // 
            // statusTextBox
            // 
            this.statusTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.statusTextBox.Location = new System.Drawing.Point(0, 168);
            this.statusTextBox.Multiline = true;
            this.statusTextBox.Name = "textBoxStatus";
            this.statusTextBox.Size = new System.Drawing.Size(160, 315);
            this.statusTextBox.TabIndex = 3;
            // 
            // showNiSkewCheckBox
            // 
            this.showNiSkewCheckBox.AutoSize = true;
            this.showNiSkewCheckBox.Checked = true;
            this.showNiSkewCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.showNiSkewCheckBox.Location = new System.Drawing.Point(4, 96);
            this.showNiSkewCheckBox.Name = "checkBoxShowNISkew";
            this.showNiSkewCheckBox.Size = new System.Drawing.Size(163, 17);
            this.showNiSkewCheckBox.TabIndex = 4;
            this.showNiSkewCheckBox.Text = "Green = apparent DAQ skew";
            this.showNiSkewCheckBox.UseVisualStyleBackColor = true;
            this.showNiSkewCheckBox.CheckedChanged += new System.EventHandler(this.checkBoxShowNISkew_CheckedChanged);
            // 
            // labelUnchecked
            // 
            this.labelUnchecked.Location = new System.Drawing.Point(3, 118);
            this.labelUnchecked.Name = "labelUnchecked";
            this.labelUnchecked.Size = new System.Drawing.Size(142, 21);
            this.labelUnchecked.TabIndex = 5;
            this.labelUnchecked.Text = "Green = slice gap";
            // 
            // numericUpDownBufferSize
            // 
            this.numericUpDownBufferSize.Location = new System.Drawing.Point(4, 142);
            this.numericUpDownBufferSize.Maximum = new decimal(new int[] {
            100000,
            0,
            0,
            0});
            this.numericUpDownBufferSize.Name = "numericUpDownBufferSize";
            this.numericUpDownBufferSize.Size = new System.Drawing.Size(60, 20);
            this.numericUpDownBufferSize.TabIndex = 6;
            this.numericUpDownBufferSize.Value = new decimal(new int[] {
            2000,
            0,
            0,
            0});
            this.numericUpDownBufferSize.ValueChanged += new System.EventHandler(this.numericUpDownBufferSize_ValueChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(70, 144);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(75, 13);
            this.label3.TabIndex = 7;
            this.label3.Text = "buffer samples";
            // 
            // labelChecked
            // 
            this.labelChecked.Location = new System.Drawing.Point(3, 118);
            this.labelChecked.Name = "labelChecked";
            this.labelChecked.Size = new System.Drawing.Size(149, 21);
            this.labelChecked.TabIndex = 8;
            this.labelChecked.Text = "Green = Apparent DAQ clock skew";
            // 
            // labelRedTraceId
            // 
            this.labelRedTraceId.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelRedTraceId.Location = new System.Drawing.Point(4, 0);
            this.labelRedTraceId.Name = "labelRedTraceId";
            this.labelRedTraceId.Size = new System.Drawing.Size(153, 16);
            this.labelRedTraceId.TabIndex = 10;
            this.labelRedTraceId.Text = "What to plot for red trace:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(63, 76);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(91, 13);
            this.label2.TabIndex = 12;
            this.label2.Text = "X mag (log2 units)";
            // 
            // numericUpDownXGain
            // 
            this.numericUpDownXGain.DecimalPlaces = 1;
            this.numericUpDownXGain.Location = new System.Drawing.Point(4, 70);
            this.numericUpDownXGain.Name = "numericUpDownXGain";
            this.numericUpDownXGain.Size = new System.Drawing.Size(53, 20);
            this.numericUpDownXGain.TabIndex = 11;
            this.numericUpDownXGain.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numericUpDownXGain.ValueChanged += new System.EventHandler(this.numericUpDownXGain_ValueChanged);
            // 
            // comboBoxDiagnosticType
            // 
            this.comboBoxDiagnosticType.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.comboBoxDiagnosticType.FormattingEnabled = true;
            this.comboBoxDiagnosticType.Location = new System.Drawing.Point(4, 19);
            this.comboBoxDiagnosticType.Name = "comboBoxDiagnosticType";
            this.comboBoxDiagnosticType.Size = new System.Drawing.Size(141, 21);
            this.comboBoxDiagnosticType.TabIndex = 13;
            this.comboBoxDiagnosticType.SelectedIndexChanged += new System.EventHandler(this.comboBoxDiagnosticType_SelectedIndexChanged);
            // 
            // DiagnosticControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.comboBoxDiagnosticType);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.numericUpDownXGain);
            this.Controls.Add(this.labelRedTraceId);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.numericUpDownBufferSize);
            this.Controls.Add(this.labelUnchecked);
            this.Controls.Add(this.showNiSkewCheckBox);
            this.Controls.Add(this.statusTextBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.numericUpDownYGain);
            this.Controls.Add(this.labelChecked);
            this.Name = "ControlDiagnostic";
            this.Size = new System.Drawing.Size(160, 486);
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownYGain)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownBufferSize)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownXGain)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.NumericUpDown numericUpDownYGain;
        private System.Windows.Forms.Label label1;
        public   System.Windows.Forms.TextBox statusTextBox;
        public System.Windows.Forms.CheckBox showNiSkewCheckBox;
        private System.Windows.Forms.Label labelUnchecked;
        private System.Windows.Forms.NumericUpDown numericUpDownBufferSize;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label labelChecked;
        private System.Windows.Forms.Label labelRedTraceId;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.NumericUpDown numericUpDownXGain;
        private System.Windows.Forms.ComboBox comboBoxDiagnosticType;
    }
}
