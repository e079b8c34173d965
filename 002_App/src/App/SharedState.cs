using System;
using System.Drawing;
using System.Windows.Forms;

namespace App
{
	/// <summary>
	/// The wideband viewer, opened from the session grid's wideband column: the selected box's
	/// unfiltered samples as the recorder receives them, and per box whether its sessions record
	/// the device's native streams instead of a raw data file.
	/// </summary>
	internal class SharedState : Form
	{
		private WidebandPlot plot;
		private CheckBox nativeStreamsCheckBox;
		private Timer refreshTimer;
		private bool[] nativeStreams = new bool[0];
		private int selectedBox = -1;

		public void Initialize()
		{
			nativeStreams = new bool[Math.Max(ProgramPreferences.BoxCount, 1)];
			Text = "Wideband";
			Size = new Size(800, 400);
			nativeStreamsCheckBox = new CheckBox();
			nativeStreamsCheckBox.Text = "Record native streams";
			nativeStreamsCheckBox.AutoSize = true;
			nativeStreamsCheckBox.Dock = DockStyle.Top;
			nativeStreamsCheckBox.CheckedChanged += (sender, e) =>
			{
				if (selectedBox >= 0 && selectedBox < nativeStreams.Length)
					nativeStreams[selectedBox] = nativeStreamsCheckBox.Checked;
			};
			plot = new WidebandPlot();
			plot.Dock = DockStyle.Fill;
			plot.ApplyLayout(new PageViewer(), null, 0);
			Controls.Add(plot);
			Controls.Add(nativeStreamsCheckBox);
			refreshTimer = new Timer();
			refreshTimer.Interval = 100;
			refreshTimer.Tick += (sender, e) => { if (Visible) plot.Invalidate(); };
			refreshTimer.Start();
			// Closing only hides the viewer; the MainForm keeps this one instance.
			FormClosing += (sender, e) =>
			{
				if (Logger.IsShuttingDown)
					return;
				e.Cancel = true;
				Hide();
			};
		}

		/// <summary>Show this box's samples from now on.</summary>
		public void SelectBox(int box)
		{
			selectedBox = box;
			plot.Box = box;
			Text = "Wideband: station " + ProgramPreferences.FirstBoxId.AddOffset(box);
			nativeStreamsCheckBox.Checked = box >= 0 && box < nativeStreams.Length && nativeStreams[box];
		}

		public bool UsesNativeStreams(int box)
		{
			return box >= 0 && box < nativeStreams.Length && nativeStreams[box];
		}

		/// <summary>The box's sample buffer, drawn up to the last sample written.</summary>
		private class WidebandPlot : ChartControlBase
		{
			public int Box = -1;

			public WidebandPlot()
			{
				DoubleBuffered = true;
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				e.Graphics.Clear(Color.Black);
				e.Graphics.DrawLine(ZeroLinePen, 0, Height / 2, Width, Height / 2);
				if (Box < 0 || ChannelHub.AppSession == null || ChannelHub.AppSession.GetDevice(Box) == null)
					return;
				SpikeRecorder recorder = ChannelHub.AppSession.EphysData;
				int index = ChannelHub.AppSession.GetDevice(Box).DeviceId.ArrayIndex;
				double[] samples = recorder.boxSampleBuffers[index];
				DrawTrace(e.Graphics, PrimaryTracePen, 0, samples, 0, (int)recorder.boxWriteIndex[index], samples.Length, 2000, 1, 0, true, true, false);
			}
		}
	}
}
