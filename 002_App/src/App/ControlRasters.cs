using System;
using System.Drawing;
using System.Windows.Forms;

namespace App
{
	/// <summary>
	/// Host of the "Rasters" grids (ChannelPlot cells): the raster gain, the selected plot's readout
	/// and what the antidromic stimulation reports (pulse errors, achieved latencies, pulse count).
	/// The NI board reports from its acquisition thread.
	/// </summary>
	class ControlRasters : PortWriter
	{
		public NumericUpDown softGainUpDown;
		public TextBox statusTextBox;
		private TextBox pulseErrorsTextBox;
		private TextBox latencyTextBox;
		private Label stimulationsLabel;
		private Label gainLabel;

		public ControlRasters()
		{
			InitializeComponent();
		}

		/// <summary>The raster's time gain is a power of two.</summary>
		private void softGainUpDown_ValueChanged(object sender, EventArgs e)
		{
			// The range -10..10 gives a factor from 2^-10 to 2^10 = 1024. For example, 3 gives 8.
			ActiveRecording.RasterClock = Math.Pow(2, (double)softGainUpDown.Value);
			int box = ChannelHub.SelectedBoxIndex;
			// Only the selected grid is redrawn. The index is checked because no box may be
			// selected.
			if (GraphPanels != null && box >= 0 && box < GraphPanels.Length && GraphPanels[box] != null)
			{
				GraphPanels[box].RedrawAll();
			}
		}

		public void SetPulseErrors(string text)
		{
			if (InvokeRequired)
			{
				// BeginInvoke does not wait, so the acquisition thread never blocks on the UI.
				// Updates run in call order.
				BeginInvoke(new Action(() => SetPulseErrors(text)));
				return;
			}
			pulseErrorsTextBox.Text = text;
		}

		/// <summary>Add an achieved spike-to-pulse latency (seconds) to the list.</summary>
		public void AppendLatency(double latency)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action(() => AppendLatency(latency)));
				return;
			}
			// For example, 0.0025 s is listed as "2.500 ms".
			latencyTextBox.AppendText((latency * 1000).ToString("0.000") + " ms\r\n");
		}

		public void SetAntidromicStimulationsText(int count)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action(() => SetAntidromicStimulationsText(count)));
				return;
			}
			stimulationsLabel.Text = "Stimulations: " + count;
		}

		private void InitializeComponent()
		{
			this.gainLabel = new Label();
			this.softGainUpDown = new NumericUpDown();
			this.stimulationsLabel = new Label();
			this.pulseErrorsTextBox = new TextBox();
			this.latencyTextBox = new TextBox();
			this.statusTextBox = new TextBox();
			((System.ComponentModel.ISupportInitialize)(this.softGainUpDown)).BeginInit();
			this.SuspendLayout();
			this.gainLabel.AutoSize = true;
			this.gainLabel.Location = new Point(3, 6);
			this.gainLabel.Text = "Gain:";
			this.softGainUpDown.Location = new Point(50, 3);
			this.softGainUpDown.Minimum = -10;
			this.softGainUpDown.Maximum = 10;
			this.softGainUpDown.Size = new Size(62, 20);
			this.softGainUpDown.ValueChanged += new EventHandler(this.softGainUpDown_ValueChanged);
			this.stimulationsLabel.Location = new Point(3, 30);
			this.stimulationsLabel.Size = new Size(109, 19);
			this.stimulationsLabel.Text = "Stimulations: 0";
			this.pulseErrorsTextBox.Location = new Point(3, 52);
			this.pulseErrorsTextBox.ReadOnly = true;
			this.pulseErrorsTextBox.Size = new Size(109, 20);
			this.latencyTextBox.Location = new Point(3, 78);
			this.latencyTextBox.Multiline = true;
			this.latencyTextBox.ReadOnly = true;
			this.latencyTextBox.ScrollBars = ScrollBars.Vertical;
			this.latencyTextBox.Size = new Size(109, 120);
			this.statusTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.statusTextBox.Location = new Point(3, 204);
			this.statusTextBox.Multiline = true;
			this.statusTextBox.ReadOnly = true;
			this.statusTextBox.Size = new Size(109, 293);
			this.Controls.Add(this.gainLabel);
			this.Controls.Add(this.softGainUpDown);
			this.Controls.Add(this.stimulationsLabel);
			this.Controls.Add(this.pulseErrorsTextBox);
			this.Controls.Add(this.latencyTextBox);
			this.Controls.Add(this.statusTextBox);
			this.Name = "ControlRasters";
			this.Size = new Size(115, 500);
			((System.ComponentModel.ISupportInitialize)(this.softGainUpDown)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
