namespace App
{
    partial class DiagnosticLogForm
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
            // The designer puts non-control components in components; controls are disposed
            // through the form's control tree in base.Dispose.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.LogTextBox = new System.Windows.Forms.RichTextBox();
            this.buttonClearLog = new System.Windows.Forms.Button();
            this.tabControlLogWindow = new System.Windows.Forms.TabControl();
            this.tabPageEventLogTab = new System.Windows.Forms.TabPage();
            this.tabPageLatencyGraphTab = new System.Windows.Forms.TabPage();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.DiagnosticControl = new DiagnosticControl();
            this.LatencyGraph = new ZoomableTraceView();
            this.PauseLogCheckBox = new System.Windows.Forms.CheckBox();
            this.checkBoxReportHighSliceLatency = new System.Windows.Forms.CheckBox();
            this.buttonQuery = new System.Windows.Forms.Button();
            this.buttonQuery2 = new System.Windows.Forms.Button();
            this.buttonBrowseLogFiles = new System.Windows.Forms.Button();
            this.SaveRedPlotsCheckBox = new System.Windows.Forms.CheckBox();
            this.button1 = new System.Windows.Forms.Button();
            this.tabControlLogWindow.SuspendLayout();
            this.tabPageEventLogTab.SuspendLayout();
            this.tabPageLatencyGraphTab.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // richTextBoxPopupLog
            // 
            this.LogTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.LogTextBox.Location = new System.Drawing.Point(3, 3);
            this.LogTextBox.Name = "richTextBoxPopupLog";
            this.LogTextBox.Size = new System.Drawing.Size(776, 477);
            this.LogTextBox.TabIndex = 0;
            this.LogTextBox.Text = "";
            // 
            // buttonClearLog
            // 
            this.buttonClearLog.Location = new System.Drawing.Point(3, 5);
            this.buttonClearLog.Name = "buttonClearLog";
            this.buttonClearLog.Size = new System.Drawing.Size(105, 23);
            this.buttonClearLog.TabIndex = 1;
            this.buttonClearLog.Text = "Clear log display";
            this.buttonClearLog.UseVisualStyleBackColor = true;
            this.buttonClearLog.Click += new System.EventHandler(this.cleanClearLogButton);
            // 
            // tabControlLogWindow
            // 
            this.tabControlLogWindow.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControlLogWindow.Controls.Add(this.tabPageEventLogTab);
            this.tabControlLogWindow.Controls.Add(this.tabPageLatencyGraphTab);
            this.tabControlLogWindow.Location = new System.Drawing.Point(-1, 34);
            this.tabControlLogWindow.Name = "tabControlLogWindow";
            this.tabControlLogWindow.SelectedIndex = 0;
            this.tabControlLogWindow.Size = new System.Drawing.Size(790, 509);
            this.tabControlLogWindow.TabIndex = 2;
            // 
            // tabPageEventLogTab
            // 
            this.tabPageEventLogTab.Controls.Add(this.LogTextBox);
            this.tabPageEventLogTab.Location = new System.Drawing.Point(4, 22);
            this.tabPageEventLogTab.Name = "tabPageEventLogTab";
            this.tabPageEventLogTab.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageEventLogTab.Size = new System.Drawing.Size(782, 483);
            this.tabPageEventLogTab.TabIndex = 0;
            this.tabPageEventLogTab.Text = "Event Log";
            this.tabPageEventLogTab.UseVisualStyleBackColor = true;
            // 
            // tabPageLatencyGraphTab
            // 
            this.tabPageLatencyGraphTab.Controls.Add(this.splitContainer1);
            this.tabPageLatencyGraphTab.Location = new System.Drawing.Point(4, 22);
            this.tabPageLatencyGraphTab.Name = "tabPageLatencyGraphTab";
            this.tabPageLatencyGraphTab.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageLatencyGraphTab.Size = new System.Drawing.Size(782, 483);
            this.tabPageLatencyGraphTab.TabIndex = 1;
            this.tabPageLatencyGraphTab.Text = "Latency graphs";
            this.tabPageLatencyGraphTab.UseVisualStyleBackColor = true;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainer1.Location = new System.Drawing.Point(3, 3);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.DiagnosticControl);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.LatencyGraph);
            this.splitContainer1.Size = new System.Drawing.Size(776, 477);
            this.splitContainer1.SplitterDistance = 199;
            this.splitContainer1.TabIndex = 0;
            // 
            // diagnosticControl
            // 
            this.DiagnosticControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DiagnosticControl.Location = new System.Drawing.Point(0, 0);
            this.DiagnosticControl.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.DiagnosticControl.Name = "diagnosticControl";
            this.DiagnosticControl.Size = new System.Drawing.Size(199, 477);
            this.DiagnosticControl.TabIndex = 0;
            // 
            // diagnosticLatencyGraph
            // 
            this.LatencyGraph.BackColor = System.Drawing.Color.Black;
            this.LatencyGraph.Dock = System.Windows.Forms.DockStyle.Fill;
            this.LatencyGraph.Location = new System.Drawing.Point(0, 0);
            this.LatencyGraph.Name = "diagnosticLatencyGraph";
            this.LatencyGraph.Overlay = false;
            this.LatencyGraph.Size = new System.Drawing.Size(573, 477);
            this.LatencyGraph.TabIndex = 1;
            this.LatencyGraph.TabStop = true;
            this.LatencyGraph.ThisDiagnosticControl = null;
            // 
            // checkBoxPauseLog
            // 
            this.PauseLogCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.PauseLogCheckBox.AutoSize = true;
            this.PauseLogCheckBox.Location = new System.Drawing.Point(632, 9);
            this.PauseLogCheckBox.Name = "checkBoxPauseLog";
            this.PauseLogCheckBox.Size = new System.Drawing.Size(56, 17);
            this.PauseLogCheckBox.TabIndex = 3;
            this.PauseLogCheckBox.Text = "Pause";
            this.PauseLogCheckBox.UseVisualStyleBackColor = true;
            // 
            // checkBoxReportHighSliceLatency
            // 
            this.checkBoxReportHighSliceLatency.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.checkBoxReportHighSliceLatency.AutoSize = true;
            this.checkBoxReportHighSliceLatency.Location = new System.Drawing.Point(694, 9);
            this.checkBoxReportHighSliceLatency.Name = "checkBoxReportHighSliceLatency";
            this.checkBoxReportHighSliceLatency.Size = new System.Drawing.Size(82, 17);
            this.checkBoxReportHighSliceLatency.TabIndex = 4;
            this.checkBoxReportHighSliceLatency.Text = "Verbose log";
            this.checkBoxReportHighSliceLatency.UseVisualStyleBackColor = true;
            this.checkBoxReportHighSliceLatency.CheckedChanged += new System.EventHandler(this.reportHighSliceLatencyCheckbox);
            // 
            // buttonQuery
            // 
            this.buttonQuery.Location = new System.Drawing.Point(309, 5);
            this.buttonQuery.Name = "buttonQuery";
            this.buttonQuery.Size = new System.Drawing.Size(75, 23);
            this.buttonQuery.TabIndex = 5;
            this.buttonQuery.Text = "Query1+2";
            this.buttonQuery.UseVisualStyleBackColor = true;
            this.buttonQuery.Click += new System.EventHandler(this.buttonQuery_Click);
            // 
            // buttonQuery2
            // 
            this.buttonQuery2.Location = new System.Drawing.Point(390, 5);
            this.buttonQuery2.Name = "buttonQuery2";
            this.buttonQuery2.Size = new System.Drawing.Size(75, 23);
            this.buttonQuery2.TabIndex = 6;
            this.buttonQuery2.Text = "Query2";
            this.buttonQuery2.UseVisualStyleBackColor = true;
            this.buttonQuery2.Click += new System.EventHandler(this.buttonQuery2_Click);
            // 
            // buttonBrowseLogFiles
            // 
            this.buttonBrowseLogFiles.Location = new System.Drawing.Point(114, 5);
            this.buttonBrowseLogFiles.Name = "buttonBrowseLogFiles";
            this.buttonBrowseLogFiles.Size = new System.Drawing.Size(105, 23);
            this.buttonBrowseLogFiles.TabIndex = 7;
            this.buttonBrowseLogFiles.Text = "Browse log files";
            this.buttonBrowseLogFiles.UseVisualStyleBackColor = true;
            this.buttonBrowseLogFiles.Click += new System.EventHandler(this.buttonBrowseLogFiles_Click);
            // 
            // checkBoxWriteTimingToDisk
            // 
            this.SaveRedPlotsCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.SaveRedPlotsCheckBox.AutoSize = true;
            this.SaveRedPlotsCheckBox.Location = new System.Drawing.Point(471, 9);
            this.SaveRedPlotsCheckBox.Name = "checkBoxWriteTimingToDisk";
            this.SaveRedPlotsCheckBox.Size = new System.Drawing.Size(144, 17);
            this.SaveRedPlotsCheckBox.TabIndex = 8;
            this.SaveRedPlotsCheckBox.Text = "Save red plots to disk file";
            this.SaveRedPlotsCheckBox.UseVisualStyleBackColor = true;
            this.SaveRedPlotsCheckBox.CheckedChanged += new System.EventHandler(this.checkBoxWriteTimingToDisk_CheckedChanged);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(225, 5);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 9;
            this.button1.Text = "FTDI";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // DiagnosticLogForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(788, 543);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.SaveRedPlotsCheckBox);
            this.Controls.Add(this.buttonBrowseLogFiles);
            this.Controls.Add(this.buttonQuery2);
            this.Controls.Add(this.buttonQuery);
            this.Controls.Add(this.checkBoxReportHighSliceLatency);
            this.Controls.Add(this.PauseLogCheckBox);
            this.Controls.Add(this.tabControlLogWindow);
            this.Controls.Add(this.buttonClearLog);
            this.Name = "FormDiagnosticLog";
            this.Text = "Diagnostics";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DiagnosticLog_FormClosing);
            this.tabControlLogWindow.ResumeLayout(false);
            this.tabPageEventLogTab.ResumeLayout(false);
            this.tabPageLatencyGraphTab.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// Public so other code can write log text and read the pause state.
        /// </summary>
        public System.Windows.Forms.RichTextBox LogTextBox;
        private System.Windows.Forms.Button buttonClearLog;
        private System.Windows.Forms.TabControl tabControlLogWindow;
        private System.Windows.Forms.TabPage tabPageEventLogTab;
        private System.Windows.Forms.TabPage tabPageLatencyGraphTab;
        private System.Windows.Forms.SplitContainer splitContainer1;
        public System.Windows.Forms.CheckBox PauseLogCheckBox;
        /// <summary>
        /// Public so code outside the form can reach the graph and add data sources.
        /// </summary>
        public ZoomableTraceView LatencyGraph;
        private System.Windows.Forms.CheckBox checkBoxReportHighSliceLatency;
        private System.Windows.Forms.Button buttonQuery;
        private System.Windows.Forms.Button buttonQuery2;
        private System.Windows.Forms.Button buttonBrowseLogFiles;
        /// <summary>
        /// Public, and it drives SaveTimingToDisk through CheckedChanged, so setting it from
        /// outside updates that flag too.
        /// </summary>
        public System.Windows.Forms.CheckBox SaveRedPlotsCheckBox;
        public DiagnosticControl DiagnosticControl;
        private System.Windows.Forms.Button button1;
    }
}
