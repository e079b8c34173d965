using System;
using System.Drawing;
using System.Windows.Forms;

namespace App
{
    /// <summary>
    /// Status log window: lists the data events the devices report and shows the video-tracking
    /// position that Med-PC sends (arena size, scale and the subject's position).
    /// </summary>
    internal class StatusReporter : Form
    {
        private readonly RichTextBox logTextBox;
        private readonly Panel trackingPanel;
        private Point position;
        private Size arenaSize = new Size(100, 100);
        private int pendingScale = 100;
        private int scale = 100;
        private bool shuttingDown;

        public StatusReporter()
        {
            Text = "Status log";
            ClientSize = new Size(520, 360);
            trackingPanel = new Panel { Dock = DockStyle.Right, Width = 200, BackColor = Color.Black };
            trackingPanel.Paint += OnTrackingPaint;
            logTextBox = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, Font = StationDefaults.DisplayFont };
            Controls.Add(logTextBox);
            Controls.Add(trackingPanel);
            FormClosing += OnFormClosing;
        }

        /// <summary>Lets the window close for good; until then closing only hides it.</summary>
        public void ShutDown()
        {
            shuttingDown = true;
            Close();
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (shuttingDown || Logger.IsShuttingDown)
                return;
            e.Cancel = true;
            Hide();
        }

        public void Clear()
        {
            RunOnUi(() => logTextBox.Clear());
        }

        public void Report(ChannelHub.DataEvent dataEvent)
        {
            string line = Logger.Timestamp() + ": station " + ProgramPreferences.GetBoxIdAt(dataEvent.BoxIndex) +
                " event " + dataEvent.Code + " (" + dataEvent.X + ", " + dataEvent.Y + ") at " + dataEvent.Timestamp + "\n";
            RunOnUi(() => logTextBox.AppendText(line));
        }

        /// <summary>The subject's position in arena units.</summary>
        public void SetPosition(int x, int y)
        {
            position = new Point(x, y);
            RunOnUi(trackingPanel.Invalidate);
        }

        /// <summary>The arena size in arena units.</summary>
        public void SetSize(int width, int height)
        {
            arenaSize = new Size(Math.Max(1, width), Math.Max(1, height));
            RunOnUi(trackingPanel.Invalidate);
        }

        /// <summary>The display scale in percent; it takes effect at ApplyScale.</summary>
        public void SetScale(int percent)
        {
            pendingScale = percent;
        }

        public void ApplyScale()
        {
            scale = pendingScale > 0 ? pendingScale : 100;
            RunOnUi(trackingPanel.Invalidate);
        }

        private void OnTrackingPaint(object sender, PaintEventArgs e)
        {
            // The arena is fitted to the panel, then shrunk or grown by the scale.
            float fit = Math.Min((trackingPanel.Width - 10f) / arenaSize.Width, (trackingPanel.Height - 10f) / arenaSize.Height);
            float k = fit * scale / 100f;
            e.Graphics.DrawRectangle(Pens.Gray, 5, 5, arenaSize.Width * k, arenaSize.Height * k);
            e.Graphics.FillEllipse(Brushes.Lime, 5 + position.X * k - 4, 5 + position.Y * k - 4, 8, 8);
        }

        private void RunOnUi(Action action)
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }

        /// <summary>Asks for a folder, starting at startFolder; null when cancelled.</summary>
        public static string BrowseForFolder(string startFolder)
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = startFolder })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
    }
}
