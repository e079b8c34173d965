/*
 * Hosts the side panel of zoom, time-range and clear buttons for a tab of trace graphs, and keeps
 * the current panel's traces and labels in step with the static ChannelHub. Hub events and button
 * clicks each resolve a panel index, most from ChannelHub.CurrentPanelIndex, check it against
 * GraphPanels, then change that panel's PageViewer zoom or its traces. RefreshTimeRange is the
 * common last step: it recomputes the time-range label from the session's time window and
 * TimeRanges, then redraws the panel and its scales. Hub handlers are attached in the constructor
 * and detached in Dispose.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

using ClassLibraryShared;

namespace App
{
	/// <summary>
	/// Binds GraphTabControl to ChannelTraceControl traces; the constructor only runs the base
	/// constructor.
	/// </summary>
	class CurvePlotBase : GraphTabControl<ChannelTraceControl>
	{
		public CurvePlotBase() : base()
		{
		}
	}

	class FieldPotentialsControl : CurvePlotBase
	{
		private System.ComponentModel.IContainer components = null;

		public FieldPotentialsControl()
		{
			InitializeComponent();

			// The hub is static: Dispose removes these handlers, so that no event reaches a disposed host.
			ChannelHub.ChannelInvalidated += new ChannelHub.ChannelInvalidatedHandler(OnChannelInvalidated);
			ChannelHub.ChannelsRefreshed += new ChannelHub.ChannelsRefreshedHandler(OnChannelsRefreshed);
		}

		/// <summary>
		/// Divisors of a panel's time window, indexed by the viewer's HorizontalZoom. Zoom-in never
		/// goes above index 5, and zoom-out and reset never go below 1. With a time window of 25
		/// and zoom 3, the range shown is 25 / 5 = 5.0s.
		/// </summary>
		public static double[] TimeRanges = new double[] { 1, 1, 2.5, 5, 10, 25 };

		/// <summary>
		/// Only a start or reset of the channels clears the current panel's traces and recomputes
		/// its time range; any other status is ignored.
		/// </summary>
		void OnChannelsRefreshed(ChannelHub.ChannelChangeArgs status, int value)
		{
			if (status == ChannelHub.ChannelChangeArgs.Started || status == ChannelHub.ChannelChangeArgs.Reset)
			{
				InvalidateCurves();
				RefreshTimeRange(ChannelHub.CurrentPanelIndex);
			}
		}

		void OnChannelInvalidated(int panelIndex, int channelIndex)
		{
			// Channel events can arrive before the panels exist, or, during a rebuild, for boxes and
			// channels the panels do not have yet.
			if (GraphPanels == null || panelIndex < 0 || panelIndex >= GraphPanels.Length || GraphPanels[panelIndex] == null) return;
			// Channel -1 stands for every channel of the box.
			if (channelIndex < 0) GraphPanels[panelIndex].InvalidateEraseRedraw();
			else if (channelIndex < GraphPanels[panelIndex].Traces.Length) GraphPanels[panelIndex].Traces[channelIndex].InvalidateEraseRedraw();
		}

		public void ApplyYZoom(int panelIndex)
		{
			// Stores the vertical zoom as a whole power of two: a zoom of 8 gives 3, and 6 gives
			// log2 6 ≈ 2.58, rounded to 3. panelIndex is not range-checked here, so it must name
			// an existing panel.
			CurrentDisplayYZoomBitsValue = (decimal)(int)Math.Round(Math.Log((double)GraphPanels[panelIndex].Viewer.VerticalZoom, 2));
			RefreshTimeRange(panelIndex);
		}

		/// <summary>
		/// Skips the base zoom step when no panel is current or the panel list is empty, then shows
		/// the current panel's vertical zoom, such as "Y-axis zoom: 4x".
		/// </summary>
		protected override void ApplyZoomToPanel()
		{
			int index = ChannelHub.CurrentPanelIndex;
			if (index < 0) return;
			if (GraphPanels == null || GraphPanels.Length == 0 || GraphPanels[index] == null) return;
			base.ApplyZoomToPanel();
			yZoomLabel.Text = "Y-axis zoom: " + GraphPanels[index].Viewer.VerticalZoom.ToString() + "x";
		}

		void zoomInButton_Click(object sender, EventArgs e)
		{
			AdjustZoom(1, 10, 0);
		}

		void zoomOutButton_Click(object sender, EventArgs e)
		{
			AdjustZoom(-1, 10, 0);
		}

		void resetZoomButton_Click(object sender, EventArgs e)
		{
			ResetZoom();
		}

		void timeZoomInButton_Click(object sender, EventArgs e)
		{
			int index = ChannelHub.CurrentPanelIndex;
			if (index < 0) return;
			PageViewer viewer = GraphPanels[index].Viewer;
			// Zoom-in stops at the last TimeRanges entry, so the index never runs past the array.
			if (viewer.HorizontalZoom < TimeRanges.Length - 1) viewer.HorizontalZoom++;
			RefreshTimeRange(index);
		}

		void RefreshTimeRange(int panelIndex)
		{
			if (panelIndex < 0 || GraphPanels == null || panelIndex >= GraphPanels.Length) return;
			if (GraphPanels[panelIndex] == null) return;
			PageViewer viewer = GraphPanels[panelIndex].Viewer;

			// Each panel has its own time window in the session settings; a larger zoom index
			// gives a larger divisor and a shorter range shown.
			double range = ChannelHub.AppSession.PanelSettings[panelIndex].TimeWindow / TimeRanges[(int)viewer.HorizontalZoom];
			timeRangeLabel.Text = "Time range: " + range.ToString("0.0") + "s";

			GraphPanels[panelIndex].RefreshPanel();
			GraphPanels[panelIndex].UpdateScales();
		}

		void timeZoomOutButton_Click(object sender, EventArgs e)
		{
			int index = ChannelHub.CurrentPanelIndex;
			if (index < 0) return;
			PageViewer viewer = GraphPanels[index].Viewer;
			// Zoom-out stops at 1, where the divisor is 1 and the whole time window is shown.
			if (viewer.HorizontalZoom > 1) viewer.HorizontalZoom--;
			RefreshTimeRange(index);
		}

		void resetTimeZoomButton_Click(object sender, EventArgs e)
		{
			int index = ChannelHub.CurrentPanelIndex;
			if (index < 0) return;
			PageViewer viewer = GraphPanels[index].Viewer;
			viewer.HorizontalZoom = 1;
			RefreshTimeRange(index);
		}

		void clearPlotsButton_Click(object sender, EventArgs e)
		{
			InvalidateCurves();
		}

		public void InvalidateCurves()
		{
			int index = ChannelHub.CurrentPanelIndex;
			if (index < 0 || GraphPanels == null || index >= GraphPanels.Length || GraphPanels[index] == null) return;

			// Each trace of the current panel is rebuilt with UpdateTrace(true) and then
			// repainted; other panels keep their curves.
			foreach (ChannelTraceControl p in GraphPanels[index].Traces)
			{
				p.UpdateTrace(true);
				p.InvalidateEraseRedraw();
			}
		}

		protected override void Dispose(bool disposing)
		{
			// The hub handlers are removed before the components and the base control are
			// disposed.
			if (disposing)
			{
				ChannelHub.ChannelInvalidated -= OnChannelInvalidated;
				ChannelHub.ChannelsRefreshed -= OnChannelsRefreshed;
			}
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary>
		/// 设计器支持所需的方法 - 不要修改
		/// 使用代码编辑器修改此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FieldPotentialsControl));
			this.StatusTextBox = new System.Windows.Forms.TextBox();
			this.zoomOutButton = new System.Windows.Forms.Button();
			this.zoomInButton = new System.Windows.Forms.Button();
			this.ResetZoomButton = new System.Windows.Forms.Button();
			this.yZoomLabel = new System.Windows.Forms.Label();
			this.timeRangeLabel = new System.Windows.Forms.Label();
			this.timeZoomOutButton = new System.Windows.Forms.Button();
			this.timeZoomInButton = new System.Windows.Forms.Button();
			this.ResetTimeZoomButton = new System.Windows.Forms.Button();
			this.ClearPlotsButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// textBoxStatus
			// 
			this.StatusTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.StatusTextBox.Location = new System.Drawing.Point(3, 149);
			this.StatusTextBox.Multiline = true;
			this.StatusTextBox.Name = "textBoxStatus";
			this.StatusTextBox.Size = new System.Drawing.Size(119, 348);
			this.StatusTextBox.TabIndex = 16;
			// 
			// buttonZoomOut
			// 
			this.zoomOutButton.FlatAppearance.BorderSize = 0;
			this.zoomOutButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.zoomOutButton.ForeColor = System.Drawing.Color.Transparent;
			this.zoomOutButton.Image = ((System.Drawing.Image)(resources.GetObject("buttonZoomOut.Image")));
			this.zoomOutButton.Location = new System.Drawing.Point(42, 79);
			this.zoomOutButton.Name = "buttonZoomOut";
			this.zoomOutButton.Size = new System.Drawing.Size(33, 34);
			this.zoomOutButton.TabIndex = 26;
			this.zoomOutButton.UseVisualStyleBackColor = true;
			this.zoomOutButton.Click += new System.EventHandler(this.zoomOutButton_Click);
			// 
			// buttonZoomIn
			// 
			this.zoomInButton.BackColor = System.Drawing.Color.Transparent;
			this.zoomInButton.FlatAppearance.BorderSize = 0;
			this.zoomInButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.zoomInButton.ForeColor = System.Drawing.Color.Transparent;
			this.zoomInButton.Image = ((System.Drawing.Image)(resources.GetObject("buttonZoomIn.Image")));
			this.zoomInButton.Location = new System.Drawing.Point(8, 79);
			this.zoomInButton.Name = "buttonZoomIn";
			this.zoomInButton.Size = new System.Drawing.Size(33, 34);
			this.zoomInButton.TabIndex = 25;
			this.zoomInButton.UseVisualStyleBackColor = false;
			this.zoomInButton.Click += new System.EventHandler(this.zoomInButton_Click);
			// 
			// buttonResetZoom
			// 
			this.ResetZoomButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.ResetZoomButton.Location = new System.Drawing.Point(79, 86);
			this.ResetZoomButton.Name = "buttonResetZoom";
			this.ResetZoomButton.Size = new System.Drawing.Size(41, 23);
			this.ResetZoomButton.TabIndex = 24;
			this.ResetZoomButton.Text = "Reset";
			this.ResetZoomButton.UseVisualStyleBackColor = true;
			this.ResetZoomButton.Click += new System.EventHandler(this.resetZoomButton_Click);
			// 
			// labelYZoom
			// 
			this.yZoomLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.yZoomLabel.Location = new System.Drawing.Point(4, 63);
			this.yZoomLabel.Name = "labelYZoom";
			this.yZoomLabel.Size = new System.Drawing.Size(115, 13);
			this.yZoomLabel.TabIndex = 27;
			this.yZoomLabel.Text = "Y-axis zoom: 1x";
			this.yZoomLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// labelXscale
			// 
			this.timeRangeLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.timeRangeLabel.Location = new System.Drawing.Point(4, 10);
			this.timeRangeLabel.Name = "labelXscale";
			this.timeRangeLabel.Size = new System.Drawing.Size(115, 13);
			this.timeRangeLabel.TabIndex = 31;
			this.timeRangeLabel.Text = "Time range: 25s";
			this.timeRangeLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// buttonTimeZoomOut
			// 
			this.timeZoomOutButton.FlatAppearance.BorderSize = 0;
			this.timeZoomOutButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.timeZoomOutButton.ForeColor = System.Drawing.Color.Transparent;
			this.timeZoomOutButton.Image = ((System.Drawing.Image)(resources.GetObject("buttonTimeZoomOut.Image")));
			this.timeZoomOutButton.Location = new System.Drawing.Point(42, 26);
			this.timeZoomOutButton.Name = "buttonTimeZoomOut";
			this.timeZoomOutButton.Size = new System.Drawing.Size(33, 34);
			this.timeZoomOutButton.TabIndex = 30;
			this.timeZoomOutButton.UseVisualStyleBackColor = true;
			this.timeZoomOutButton.Click += new System.EventHandler(this.timeZoomOutButton_Click);
			// 
			// buttonTimeZoomIn
			// 
			this.timeZoomInButton.BackColor = System.Drawing.Color.Transparent;
			this.timeZoomInButton.FlatAppearance.BorderSize = 0;
			this.timeZoomInButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.timeZoomInButton.ForeColor = System.Drawing.Color.Transparent;
			this.timeZoomInButton.Image = ((System.Drawing.Image)(resources.GetObject("buttonTimeZoomIn.Image")));
			this.timeZoomInButton.Location = new System.Drawing.Point(8, 26);
			this.timeZoomInButton.Name = "buttonTimeZoomIn";
			this.timeZoomInButton.Size = new System.Drawing.Size(33, 34);
			this.timeZoomInButton.TabIndex = 29;
			this.timeZoomInButton.UseVisualStyleBackColor = false;
			this.timeZoomInButton.Click += new System.EventHandler(this.timeZoomInButton_Click);
			// 
			// buttonResetTimeZoom
			// 
			this.ResetTimeZoomButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.ResetTimeZoomButton.Location = new System.Drawing.Point(78, 33);
			this.ResetTimeZoomButton.Name = "buttonResetTimeZoom";
			this.ResetTimeZoomButton.Size = new System.Drawing.Size(41, 23);
			this.ResetTimeZoomButton.TabIndex = 28;
			this.ResetTimeZoomButton.Text = "Reset";
			this.ResetTimeZoomButton.UseVisualStyleBackColor = true;
			this.ResetTimeZoomButton.Click += new System.EventHandler(this.resetTimeZoomButton_Click);
			// 
			// buttonRestartPlot
			// 
			this.ClearPlotsButton.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.ClearPlotsButton.Location = new System.Drawing.Point(8, 120);
			this.ClearPlotsButton.Name = "buttonRestartPlot";
			this.ClearPlotsButton.Size = new System.Drawing.Size(111, 23);
			this.ClearPlotsButton.TabIndex = 34;
			this.ClearPlotsButton.Text = "Clear Plots";
			this.ClearPlotsButton.UseVisualStyleBackColor = true;
			this.ClearPlotsButton.Click += new System.EventHandler(this.clearPlotsButton_Click);
			// 
			// ControlFieldPotentials
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.ClearPlotsButton);
			this.Controls.Add(this.timeRangeLabel);
			this.Controls.Add(this.timeZoomOutButton);
			this.Controls.Add(this.timeZoomInButton);
			this.Controls.Add(this.ResetTimeZoomButton);
			this.Controls.Add(this.yZoomLabel);
			this.Controls.Add(this.zoomOutButton);
			this.Controls.Add(this.zoomInButton);
			this.Controls.Add(this.ResetZoomButton);
			this.Controls.Add(this.StatusTextBox);
			this.MinimumSize = new System.Drawing.Size(53, 0);
			this.Name = "ControlFieldPotentials";
			this.Size = new System.Drawing.Size(125, 500);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		public System.Windows.Forms.TextBox StatusTextBox;
		private System.Windows.Forms.Button zoomOutButton;
		private System.Windows.Forms.Button zoomInButton;
		public System.Windows.Forms.Button ResetZoomButton;
		private System.Windows.Forms.Label yZoomLabel;
		private System.Windows.Forms.Label timeRangeLabel;
		private System.Windows.Forms.Button timeZoomOutButton;
		private System.Windows.Forms.Button timeZoomInButton;
		public System.Windows.Forms.Button ResetTimeZoomButton;
		public System.Windows.Forms.Button ClearPlotsButton;
		#endregion
	}
}
