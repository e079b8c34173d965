/*
 * Code-behind for the diagnostics window. The constructor ties the latency graph to the diagnostic
 * control and loads the verbose checkbox from preferences. AttachDevice then binds the panel, adds
 * the tester as a data source and stores the owner form, which the FTDI button handler reads.
 * Closing only hides the window unless the logger is shutting down.
 */
using System;
using System.Windows.Forms;

namespace App
{
    /// <summary>
    /// Diagnostic event log window
    /// </summary>
    internal partial class DiagnosticLogForm : Form
    {
        /// <summary>
        /// Static, so every instance shares it; the hidden save-red-plots checkbox sets it.
        /// </summary>
        public static bool SaveTimingToDisk = false;
        private MainForm mainForm;
        public DiagnosticLogForm()
        {
            InitializeComponent();
            // Runs after InitializeComponent, which creates both controls.
            LatencyGraph.Initialize(this.DiagnosticControl);
            this.checkBoxReportHighSliceLatency.Checked = ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.VerboseDiagnosticMode);
            // hide these buttons until QUERY is supported on SB and SC units.
            this.buttonQuery.Visible = false;
            this.buttonQuery2.Visible = false; // Query2, formerly BLT query
            this.SaveRedPlotsCheckBox.Visible = false;
        }

        public void AttachDevice(ParallelPortLatencyTester tester, MainForm owner)
        {
            this.DiagnosticControl.BindPanel(this.LatencyGraph);
            // Add the one default data source.
            PageViewer viewer = new PageViewer();
            viewer.Document = tester;
            viewer.ShowToolbar = false;
            LatencyGraph.AddDataSource(viewer, null, 0);

            this.mainForm = owner;
        }

        private void DiagnosticLog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Just hide this window, rather than closing it.
            if (Logger.IsShuttingDown == true)
                return;

            // Cancelling keeps the form and its controls alive so it can be shown again; during
            // shutdown the close goes ahead.
            e.Cancel = true;
            Hide();
        }

        private void cleanClearLogButton(object sender, EventArgs e)
        {
            this.LogTextBox.Text = "";
            // Clearing also drops the paired delta samples and resets the horizontal scale, so the
            // graph restarts with the text.
            ChannelHub.AppSession.EphysData.ClearPairedDeltaSamples();
            this.DiagnosticControl.XScale = 1;
        }

        private void reportHighSliceLatencyCheckbox(object sender, EventArgs e)
        {
            ProgramPreferences.SetBoolean(ProgramPreferences.PreferenceBoolean.VerboseDiagnosticMode, this.checkBoxReportHighSliceLatency.Checked);
        }

        private void buttonQuery_Click(object sender, EventArgs e)
        {
        }

        private void buttonQuery2_Click(object sender, EventArgs e)
        {
            Logger.QueryRequested = true;
            return;
        }

        /// <summary>
        /// Opens the log file browser
        /// </summary>
        private void buttonBrowseLogFiles_Click(object sender, EventArgs e)
        {
            Logger.BrowseLogFiles();
        }

        private void checkBoxWriteTimingToDisk_CheckedChanged(object sender, EventArgs e)
        {
            SaveTimingToDisk = SaveRedPlotsCheckBox.Checked;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Needs AttachDevice to have run first, or mainForm is still null.
            Logger.Log(mainForm.ftDevices.DeviceDictionaryForm.GetDeviceMapString());
        }
    }
}
