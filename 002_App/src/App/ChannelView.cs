using System;
using System.Drawing;
using System.Windows.Forms;

namespace App
{
	/// <summary>
	/// Host of the "Clusters" grids (SortPolygonOverlay cells): the selected plot's spike count, the
	/// region under the mouse and the cluster zoom, which the mouse wheel on a plot changes.
	/// </summary>
	class ChannelView : PortReader
	{
		public TextBox numSpikesTextBox;
		public TextBox infoTextBox;
		private Label zoomLabel;
		private Label spikesLabel;

		public ChannelView()
		{
			InitializeComponent();
		}

		/// <summary>Wheel zoom of the cluster plots, in powers of two between the two bounds.</summary>
		public void scrollBarSortZoom(double amount, int bound1, int bound2)
		{
			AdjustZoom(amount, Math.Max(bound1, bound2), Math.Min(bound1, bound2));
		}

		protected override void ApplyZoomToPanel()
		{
			// Both sort axes share the zoom; the plots read it from ActiveRecording.
			ActiveRecording.sortXScale = ActiveRecording.sortYScale = (float)Math.Pow(2, (double)CurrentDisplayYZoomBitsValue);
			zoomLabel.Text = "Zoom: " + ActiveRecording.sortYScale.ToString("0.###") + "x";
			int box = ChannelHub.SelectedBoxIndex;
			if (GraphPanels != null && box >= 0 && box < GraphPanels.Length && GraphPanels[box] != null)
			{
				GraphPanels[box].RedrawAll();
			}
		}

		private void InitializeComponent()
		{
			this.spikesLabel = new Label();
			this.numSpikesTextBox = new TextBox();
			this.zoomLabel = new Label();
			this.infoTextBox = new TextBox();
			this.SuspendLayout();
			this.spikesLabel.AutoSize = true;
			this.spikesLabel.Location = new Point(3, 6);
			this.spikesLabel.Text = "Spikes:";
			this.numSpikesTextBox.Location = new Point(50, 3);
			this.numSpikesTextBox.ReadOnly = true;
			this.numSpikesTextBox.Size = new Size(62, 20);
			this.zoomLabel.Location = new Point(3, 30);
			this.zoomLabel.Size = new Size(109, 19);
			this.zoomLabel.Text = "Zoom: 1x";
			this.infoTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.infoTextBox.Location = new Point(3, 55);
			this.infoTextBox.Multiline = true;
			this.infoTextBox.ReadOnly = true;
			this.infoTextBox.Size = new Size(109, 442);
			this.Controls.Add(this.spikesLabel);
			this.Controls.Add(this.numSpikesTextBox);
			this.Controls.Add(this.zoomLabel);
			this.Controls.Add(this.infoTextBox);
			this.Name = "ChannelView";
			this.Size = new Size(115, 500);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
