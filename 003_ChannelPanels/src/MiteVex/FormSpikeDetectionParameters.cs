/*
 * Asks for the channel that detected spikes go into; OK and the close box only hide the form, so
 * it and its value remain readable through ChanToDetectInto.
 */
using System;
using System.Windows.Forms;

namespace MiteVex
{
    public partial class FormSpikeDetectionParameters : Form
    {
        public FormSpikeDetectionParameters()
        {
            InitializeComponent();
        }

        public int ChanToDetectInto()
        {
            return (int)numericUpDownTargetChannel.Value;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            Hide();
        }

        private void FormSpikeDetectionParameters_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Only a user close is cancelled so the form is not disposed; closes for other
                // reasons still go through.
                e.Cancel = true;
                Hide();
            }
        }
    }
}
