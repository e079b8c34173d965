using System;
using System.Drawing;
using System.Windows.Forms;
using MiteVex.DataStructures;

namespace App
{
	/// <summary>
	/// The wideband viewer, opened from the session grid's wideband column: the selected box's
	/// unfiltered signal, channel by channel, and per box whether its sessions record the
	/// device's native streams instead of a raw data file.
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

		/// <summary>The box's channels one above the other, each over the span its spike panel shows.</summary>
		private class WidebandPlot : Panel
		{
			public int Box = -1;

			public WidebandPlot()
			{
				DoubleBuffered = true;
				BackColor = Color.Black;
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				base.OnPaint(e);
				HardwareManager session = ChannelHub.AppSession;
				if (Box < 0 || session == null || session.EphysData == null || session.Config.GetChannelCount(Box) == 0)
					return;
				int channels = session.Config.GetChannelCount(Box);
				float band = (float)Height / channels;
				for (int c = 0; c < channels; c++)
				{
					ChannelState state = session.EphysData[Box, c];
					VirtualUnitInfo unit = session.Config.VirtualUnits[Box][c];
					double span = unit == null ? 0 : session.Config.GetEphysRange(unit) / ActiveRecording.EphysAcquisitionMaxAnalogVoltage;
					if (state == null || span <= 0 || unit.Exclude)
						continue;
					double[] samples = state.Wideband();
					PointF[] line = new PointF[samples.Length];
					float mid = band * c + band / 2;
					for (int i = 0; i < samples.Length; i++)
						line[i] = new PointF((float)i * Width / samples.Length, mid - (float)(samples[i] / span * band));
					e.Graphics.DrawLines(ChartControlBase.UnitPens[c % ChartControlBase.UnitPens.Length], line);
				}
			}
		}
	}
}
