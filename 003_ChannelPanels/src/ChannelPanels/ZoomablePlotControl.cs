using System;

namespace ChannelPanels
{
	/// <summary>Side panel of a zoomable plot grid: zooms the selected panel about a point and shows the zoom.</summary>
	internal class ZoomablePlotControl : SpikeControlBase
	{
		protected PanelGrid<ClusterPlot> panelGrid;
		protected bool zoomAffectsBothDimensions;
		protected double overallMagnificationScale = 1;

		protected virtual double MaximumZoom { get { return double.MaxValue; } }
		protected virtual double MinimumZoom { get { return 0; } }

		protected virtual void SetStatus(string text)
		{
		}

		public void SetOverallMagnificationScale(double scale)
		{
			overallMagnificationScale = scale;
		}

		/// <summary>Shows the zoom, the geometric mean of both axes' scale factors.</summary>
		public void SetZoomTextBoxFromMCS()
		{
			if (panelGrid != null)
				SetStatus(Math.Sqrt(panelGrid.State.PlotInfoAB * panelGrid.State.PlotInfoCD).ToString("0.###"));
		}

		/// <summary>Returns to the unzoomed view.</summary>
		public void ReloadPCAMax()
		{
			if (panelGrid == null)
				return;
			panelGrid.State.PlotInfoAB = panelGrid.State.PlotInfoCD = 1;
			SetZoomTextBoxFromMCS();
			panelGrid.InvalidateSelectedPanel();
		}

		/// <summary>Zooms in (positive amount) or out by that fraction, keeping the data point at (dx, dy) from the centre in place.</summary>
		public void AdjustGraphScale(double amount, double dx, double dy)
		{
			SetClusterPlotMagnification(1 + amount, dx, dy);
		}

		public void ManuallyIncreaseClusterPlotMagnification(double amount, double dx, double dy)
		{
			AdjustGraphScale(amount, dx, dy);
		}

		/// <summary>Multiplies the zoom by factor, within MinimumZoom and MaximumZoom.</summary>
		public void SetClusterPlotMagnification(double factor, double dx, double dy)
		{
			if (panelGrid == null || factor <= 0)
				return;
			DisplayContext state = panelGrid.State;
			double zoom = Math.Sqrt(state.PlotInfoAB * state.PlotInfoCD) * (zoomAffectsBothDimensions ? factor : Math.Sqrt(factor));
			if ((zoom > MaximumZoom && factor > 1) || (zoom < MinimumZoom && factor < 1))
				return;
			state.PlotInfoAB *= factor;
			state.TrodeOffsetXFromDisplay += dx * (1 / factor - 1);
			if (zoomAffectsBothDimensions)
			{
				state.PlotInfoCD *= factor;
				state.TrodeOffsetYFromDisplay += dy * (1 / factor - 1);
			}
			SetZoomTextBoxFromMCS();
			panelGrid.InvalidateSelectedPanel();
		}
	}
}
