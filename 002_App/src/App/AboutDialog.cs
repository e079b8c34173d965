using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace App
{
    /// <summary>
    /// Help, About: the program's name and version.
    /// </summary>
    internal class AboutDialog : Form
    {
        private readonly Label infoLabel;

        public AboutDialog()
        {
            Text = "About";
            ClientSize = new Size(340, 140);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            infoLabel = new Label { Location = new Point(12, 12), Size = new Size(316, 80) };
            // DialogResult.OK closes the dialog when it is shown with ShowDialog.
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(253, 105) };
            Controls.Add(infoLabel);
            Controls.Add(okButton);
            AcceptButton = okButton;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The version of the assembly this dialog is built into.
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            infoLabel.Text = Application.ProductName + "\r\nVersion " + version;
        }
    }
}
