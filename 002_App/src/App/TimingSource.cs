using System;
using System.Drawing;
using System.Windows.Forms;

namespace App
{
    /// <summary>
    /// Timing offsets: a station's session clock (OffsetUpDown, the selected station when the
    /// window opens) beside the clock of the station taken as the timing source (BoxNumber), and
    /// the offset between the two, for lining up the events of their data files.
    /// </summary>
    internal class TimingSource : Form
    {
        public readonly NumericUpDown BoxNumber;
        public readonly NumericUpDown OffsetUpDown;
        private readonly Label clockLabel;
        private readonly Timer refreshTimer;
        private BasicParser[] boxes = new BasicParser[0];

        public TimingSource()
        {
            Text = "Timing offset";
            ClientSize = new Size(300, 150);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Controls.Add(new Label { Text = "Timing source", Location = new Point(10, 14), AutoSize = true });
            BoxNumber = new NumericUpDown { Location = new Point(120, 10), Width = 80, Minimum = 1, Maximum = 1 };
            Controls.Add(new Label { Text = "Station", Location = new Point(10, 44), AutoSize = true });
            OffsetUpDown = new NumericUpDown { Location = new Point(120, 40), Width = 80, Minimum = 1, Maximum = 1 };
            clockLabel = new Label { Location = new Point(10, 74), Size = new Size(280, 70) };
            Controls.AddRange(new Control[] { BoxNumber, OffsetUpDown, clockLabel });
            refreshTimer = new Timer { Interval = 100 };
            refreshTimer.Tick += (s, e) => ShowClock();
            // The timer runs only while the window is shown, so a hidden window stops reading the
            // clocks every 100 ms.
            VisibleChanged += (s, e) => refreshTimer.Enabled = Visible;
            FormClosing += OnFormClosing;
        }

        /// <summary>The stations whose clocks are shown.</summary>
        public void Initialize(BasicParser[] stations)
        {
            // A null station list becomes an empty one, so ShowClock reports no station instead of
            // throwing.
            boxes = stations ?? new BasicParser[0];
            // Both selectors take BoxNumber's range, which the caller sets before this call;
            // otherwise both stay at 1..1.
            OffsetUpDown.Minimum = BoxNumber.Minimum;
            OffsetUpDown.Maximum = BoxNumber.Maximum;
            ShowClock();
        }

        private void ShowClock()
        {
            int index = ProgramPreferences.ToBoxIndex((int)OffsetUpDown.Value);
            // An index outside boxes, or a null entry, shows the message and reads no clock.
            BasicParser parser = index >= 0 && index < boxes.Length ? boxes[index] : null;
            if (parser == null)
            {
                clockLabel.Text = "No such station.";
                return;
            }
            double seconds = Clock.GetBoxTimeSeconds(index);
            double sourceSeconds = Clock.GetBoxTimeSeconds(ProgramPreferences.ToBoxIndex((int)BoxNumber.Value));
            // The offset is positive when the station's clock is ahead: 12.3456 s against 12.3401
            // s gives 5.5 ms.
            clockLabel.Text = (parser.CurrentState.IsRunning ? "Session running" : "No session") +
                "\r\nStation clock: " + seconds.ToString("F3") + " s\r\nTiming source clock: " + sourceSeconds.ToString("F3") +
                " s\r\nOffset: " + ((seconds - sourceSeconds) * 1000d).ToString("F1") + " ms";
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing only hides the window, so it can be shown again; during shutdown the close
            // goes through.
            if (Logger.IsShuttingDown)
                return;
            e.Cancel = true;
            Hide();
        }
    }
}
