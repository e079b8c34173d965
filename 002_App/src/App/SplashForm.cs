/*
 * Splash window with a fixed, centred text panel: its title bar shows the current start-up step,
 * and a user close request is turned into a flag while the window stays open.
 */
using System.Windows.Forms;

namespace App
{
    // Splash screen shown at startup, as a standard Windows Forms form.
    class SplashForm : Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TextBox textBox;

        public SplashForm()
        {
            InitializeComponent();
        }

        /// <summary>Set when the user closes the splash during start-up: the program then exits.</summary>
        public bool ApplicationExiting { get; set; }

        /// <summary>Shows the start-up step in the title bar.</summary>
        public void UpdateLabelText(string text, int refreshCount)
        {
            Text = text;
            // Each pass repaints the form at once; a refreshCount of zero or less leaves the new
            // title unpainted until the next normal paint.
            for (int i = 0; i < refreshCount; i++)
                Refresh();
        }

        protected override void WndProc(ref Message m)
        {
            // The mask drops the low four bits of wParam, which Windows uses internally, so
            // SC_CLOSE is matched whatever those bits hold.
            const int WM_SYSCOMMAND = 0x0112, SC_CLOSE = 0xF060;
            // A close from the system menu or Alt+F4 (not the program's own Close call) asks to exit.
            if (m.Msg == WM_SYSCOMMAND && ((int)m.WParam & 0xFFF0) == SC_CLOSE)
            {
                ApplicationExiting = true;
                // Skipping base.WndProc swallows the close message, so the form stays open and
                // only the flag records the request.
                return;
            }
            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the text box is docked to the bottom, and the form has a fixed border
        /// with no control box, taskbar entry or icon.
        /// </summary>
        private void InitializeComponent()
        {
            this.textBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            //
            // textBox
            //
            textBox.BackColor = System.Drawing.Color.FromArgb(192, 192, 255);
            this.textBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.textBox.Font = new System.Drawing.Font("Broadway", 20.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox.Location = new System.Drawing.Point(0, 55);
            this.textBox.Multiline = true;
            this.textBox.Name = "textBox1";
            this.textBox.Size = new System.Drawing.Size(403, 194);
            this.textBox.TabIndex = 0;
            this.textBox.Text = "Neurosys\r\nRecording/Behavior program\r\n\r\n(c) 2009-2014";
            this.textBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            //
            // Splash
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(192, 192, 255);
            this.ClientSize = new System.Drawing.Size(403, 249);
            this.ControlBox = false;
            this.Controls.Add(this.textBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Splash";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Starting up ...";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
