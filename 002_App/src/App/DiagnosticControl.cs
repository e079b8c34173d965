/*
 * Side-panel control for a trace diagnostic view. Its gain spin boxes become power-of-two scale
 * factors that other code reads through XScale and YScale, and it keeps one sample-buffer size per
 * checkbox mode. Choices are stored through ProgramPreferences. The constructor fills and restores
 * the diagnostic-type list, and BindPanel must then attach the trace view. Before that, handlers
 * still update fields and preferences but repaint nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ClassLibraryShared;

namespace App
{
    internal partial class DiagnosticControl : UserControl
    {
        /// <summary>
        /// Stays null until BindPanel runs; every handler checks it before repainting.
        /// </summary>
        private ZoomableTraceView diagnosticPanel;
        public double YScale = 1.0;
        public double XScale = 1.0;
        /// <summary>
        /// One size per checkbox mode; GetBufferSize and the buffer spin box use whichever matches
        /// showNiSkewCheckBox, and only the skew size is saved to preferences.
        /// </summary>
        int bufferSizeForGap = 2000;
        int bufferSizeForSkew = 500;

        public DiagnosticControl()
        {
            InitializeComponent();

            foreach (KeyValuePair<ProgramPreferences.DiagnosticMetric, string> pair in ProgramPreferences.DiagnosticDescriptions)
            {
                comboBoxDiagnosticType.Items.Add(pair.Value);
            }
            // A saved index outside 0 to Count-1 falls back to 0, and that 0 is written back.
            int selIndex = ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.DiagnosticType);
            if((selIndex >= 0) && (selIndex < comboBoxDiagnosticType.Items.Count))
            {
                // Setting SelectedIndex raises SelectedIndexChanged, which stores the index in
                // preferences again.
                comboBoxDiagnosticType.SelectedIndex = selIndex;
                return;
            }
            comboBoxDiagnosticType.SelectedIndex = 0;
            ProgramPreferences.SetInteger(ProgramPreferences.PreferenceInteger.DiagnosticType, 0);
        }

        public void BindPanel(Panel panel)
        {
            // Any panel that is not a ZoomableTraceView makes this cast throw.
            diagnosticPanel = (ZoomableTraceView)panel;
            showNiSkewCheckBox.Checked = ProgramPreferences.ShowNiSkewNotSliceSkew;
            // The skew size is loaded after the checkbox is set, so the next line overwrites
            // whatever a CheckedChanged event put into the spin box.
            bufferSizeForSkew = ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.DAQdiagnosticBufferSize);
            numericUpDownBufferSize.Value = GetBufferSize();
            // Gain is in log2 units: the default value 5 gives YScale = 2^5 = 32.
            YScale = Math.Pow(2, (double)numericUpDownYGain.Value);
            FixLabels();
        }


        private void numericUpDownGain_ValueChanged(object sender, EventArgs e)
        {
            YScale = Math.Pow(2, (double)numericUpDownYGain.Value);
            if (diagnosticPanel != null)
            {
                diagnosticPanel.Invalidate();
            }
        }

        private void checkBoxShowNISkew_CheckedChanged(object sender, EventArgs e)
        {
            ProgramPreferences.ShowNiSkewNotSliceSkew = showNiSkewCheckBox.Checked;

            if (showNiSkewCheckBox.Checked)
            {
                numericUpDownBufferSize.Value = bufferSizeForSkew;
            }
            else
            {
                numericUpDownBufferSize.Value = bufferSizeForGap;
            }
            FixLabels();
           
        }

        private void FixLabels()
        {
            labelChecked.Visible = showNiSkewCheckBox.Checked;
            labelUnchecked.Visible = !showNiSkewCheckBox.Checked;
        }

        public int GetBufferSize()
        {
            if (showNiSkewCheckBox.Checked)
            {
                return bufferSizeForSkew;
            }
            else
            {
                return bufferSizeForGap;
            }
        }

        private void numericUpDownBufferSize_ValueChanged(object sender, EventArgs e)
        {
            // Values under 100 are shown in the box but leave both stored sizes unchanged.
            int newBufferSize = (int)numericUpDownBufferSize.Value;

            //Enforce lower limit to avoid a crash
            if (newBufferSize < 100)
                return;

            if (showNiSkewCheckBox.Checked)
            {
                bufferSizeForSkew = (int)numericUpDownBufferSize.Value;
                ProgramPreferences.SetInteger(ProgramPreferences.PreferenceInteger.DAQdiagnosticBufferSize, bufferSizeForSkew);
                
            }
            else
            {
                bufferSizeForGap = (int)numericUpDownBufferSize.Value;
            }

            if (diagnosticPanel != null)
            {
                diagnosticPanel.InvalidateEraseRedraw();
            }
        }

        private void numericUpDownXGain_ValueChanged(object sender, EventArgs e)
        {
            // DecimalPlaces is 1, so a value of 1.5 gives XScale = 2^1.5, about 2.83; the initial
            // 0 matches XScale = 1.
            XScale = Math.Pow(2, (double)numericUpDownXGain.Value);
            if (diagnosticPanel != null)
            {
                diagnosticPanel.Invalidate();
            }
        }

        private void comboBoxDiagnosticType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, and that is not stored.
            if (comboBoxDiagnosticType.SelectedIndex >= 0)
            {
                ProgramPreferences.SetInteger(ProgramPreferences.PreferenceInteger.DiagnosticType, comboBoxDiagnosticType.SelectedIndex);
            }
        }
        /// <summary>
        /// Increment the XGain
        /// </summary>
        /// <param name="increment"></param>
        public void AdjustXGain(double increment)
        {
            decimal val = numericUpDownXGain.Value;
            // A zero step returns before Value is assigned, so no ValueChanged event or repaint
            // follows.
            if (increment == 0) { return; }
            // Clamping keeps the sum inside the spin box range, since Value rejects numbers
            // outside it; with the default limits of 0 to 100, 0.5 plus -1 becomes 0, and the
            // assignment then updates XScale through ValueChanged.
            val = val + (decimal) increment;
            if (val > numericUpDownXGain.Maximum)
            {
                val = numericUpDownXGain.Maximum;
            }
            if (val < numericUpDownXGain.Minimum)
            {
                val = numericUpDownXGain.Minimum;
            }
            numericUpDownXGain.Value = val;
        }
    }
}
