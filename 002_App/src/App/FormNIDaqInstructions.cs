using System.Drawing;
using System.Windows.Forms;

namespace App
{
    /// <summary>
    /// Shown when an NI board is chosen but the NI-DAQ drivers are missing; the hardware manager
    /// adds the instructions (Logger.GetSoftwareRequestForm) to it.
    /// </summary>
    internal class FormNIDaqInstructions : Form
    {
        public FormNIDaqInstructions()
        {
            Text = "NI-DAQ drivers required";
            ClientSize = new Size(480, 160);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
