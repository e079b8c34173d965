using System;
using System.Drawing;
using System.Windows.Forms;

namespace App
{
	/// <summary>
	/// Host of the "ISI" grids (HistogramPanel cells): the histogram time zoom, which the mouse wheel
	/// on a plot also changes, and the selected plot's readout.
	/// </summary>
	class InterspikeControl : GraphTabControl<HistogramPanel>
	{
		public NumericUpDown SoftGainUpDown;
		public TextBox StatusTextBox;
		public TextBox PulseErrorsTextBox;
		private Label zoomLabel;

		public InterspikeControl()
		{
			InitializeComponent();
		}

		/// <summary>Wheel zoom of the histograms, in powers of two between the two bounds.</summary>
		public void AdjustPanelZoom(float amount, int bound1, int bound2)
		{
			// AdjustZoom always gets the larger bound first, so callers may pass the bounds in
			// either order.
			AdjustZoom(amount, Math.Max(bound1, bound2), Math.Min(bound1, bound2));
		}

		protected override void ApplyZoomToPanel()
		{
			// The histograms stretch their bins by BinWidth.
			ActiveRecording.BinWidth = Math.Pow(2, (double)CurrentDisplayYZoomBitsValue);
			// The up-down shows only whole zoom steps within 0..10. Setting Value outside
			// Minimum..Maximum throws, so the rounded zoom is clamped first. Example: zoom bits 3
			// give a BinWidth of 2^3 = 8.
			decimal shown = Math.Round(CurrentDisplayYZoomBitsValue);
			SoftGainUpDown.Value = Math.Max(SoftGainUpDown.Minimum, Math.Min(SoftGainUpDown.Maximum, shown));
			int box = ChannelHub.SelectedBoxIndex;
			if (GraphPanels != null && box >= 0 && box < GraphPanels.Length && GraphPanels[box] != null)
			{
				GraphPanels[box].RedrawAll();
			}
		}

		private void SoftGainUpDown_ValueChanged(object sender, EventArgs e)
		{
			// Setting Value in ApplyZoomToPanel raises this event again. This check ends that loop
			// and leaves a fractional zoom untouched when it rounds to the shown step.
			if (Math.Round(CurrentDisplayYZoomBitsValue) == SoftGainUpDown.Value)
			{
				return;
			}
			CurrentDisplayYZoomBitsValue = SoftGainUpDown.Value;
			ApplyZoomToPanel();
		}

		private void InitializeComponent()
		{
			this.zoomLabel = new Label();
			this.SoftGainUpDown = new NumericUpDown();
			this.PulseErrorsTextBox = new TextBox();
			this.StatusTextBox = new TextBox();
			((System.ComponentModel.ISupportInitialize)(this.SoftGainUpDown)).BeginInit();
			this.SuspendLayout();
			this.zoomLabel.AutoSize = true;
			this.zoomLabel.Location = new Point(3, 6);
			this.zoomLabel.Text = "Zoom:";
			this.SoftGainUpDown.Location = new Point(50, 3);
			this.SoftGainUpDown.Minimum = 0;
			this.SoftGainUpDown.Maximum = 10;
			this.SoftGainUpDown.Size = new Size(62, 20);
			this.SoftGainUpDown.ValueChanged += new EventHandler(this.SoftGainUpDown_ValueChanged);
			this.PulseErrorsTextBox.Location = new Point(3, 30);
			this.PulseErrorsTextBox.ReadOnly = true;
			this.PulseErrorsTextBox.Size = new Size(109, 20);
			this.StatusTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.StatusTextBox.Location = new Point(3, 56);
			this.StatusTextBox.Multiline = true;
			this.StatusTextBox.ReadOnly = true;
			this.StatusTextBox.Size = new Size(109, 441);
			this.Controls.Add(this.zoomLabel);
			this.Controls.Add(this.SoftGainUpDown);
			this.Controls.Add(this.PulseErrorsTextBox);
			this.Controls.Add(this.StatusTextBox);
			this.Name = "InterspikeControl";
			this.Size = new Size(115, 500);
			((System.ComponentModel.ISupportInitialize)(this.SoftGainUpDown)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
