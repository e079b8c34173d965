using System.Drawing;
using System.Text;
using System.Windows.Forms;
using ClassLibraryShared;
using GalmevanLibrary;

namespace ChannelPanels
{
	internal class IsiGridPanel : ChannelPanel
	{
		private int m_lastX;
		private int m_lastY;

		private readonly ToolTip toolTip1 = new ToolTip();

		private readonly StringBuilder cursorReadoutDescription = new StringBuilder(2048);

		public IsiGridPanel()
		{
			this.Paint += this.IsiGridPanel_Paint;
			this.MouseMove += this.IsiGridPanel_MouseMove;
			this.Overlay = true;
			this.ShowSizeGrip = false;
			this.toolTip1.Active = true;
			this.toolTip1.AutomaticDelay = 150;
			this.toolTip1.AutoPopDelay = 5000;
		}

		public override void Apply()
		{
		}

		private void IsiGridPanel_Paint(object sender, PaintEventArgs e)
		{
			this.DrawMeGraphics(e.Graphics, false);
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			// ErasePending is read before the base background paint, so the cleared state is known
			// when deciding whether to rebuild the grid.
			bool displayWasCleared = this.ErasePending();
			base.OnPaintBackground(e);
			if (displayWasCleared)
			{
				Graphics gPanel = this.Overlay ? base.GetBackBufferGraphics() : e.Graphics;
				this.DrawMeGraphics(gPanel, true);
			}
		}

		private void DrawMeGraphics(Graphics gPanel, bool isOffScreenBuffer)
		{
			Rectangle borderRectangle = this.ClientRectangle;
			if (this.Context == null || this.Context.activeData.DataArray == null)
			{
				return;
			}
			borderRectangle.Offset(1, 1);
			borderRectangle.Width -= 2;
			borderRectangle.Height -= 2;
			EphysDataArray dataArray = this.Context.activeData.DataArray;
			// A result of zero means no sorted units, so there is nothing to draw and the division
			// by graphRange below never runs.
			int graphRange = dataArray.TrodeArray[this.TrodeIndex].GetHighestSortUnit();
			if (graphRange == 0)
			{
				return;
			}
			// The grid is drawn only into the off-screen buffer after an erase; ordinary paints
			// just redraw the border over it.
			if (isOffScreenBuffer)
			{
				for (int y = 1; y <= graphRange; y++)
				{
					// Rows span Height - 1 so the last row's bottom edge stays inside the panel;
					// integer division spreads the remainder across cells.
					int ymin = (y - 1) * (this.Height - 1) / graphRange;
					int ymax = y * (this.Height - 1) / graphRange;
					for (int x = 1; x <= graphRange; x++)
					{
						int xmin = (x - 1) * this.Width / graphRange;
						int xmax = x * this.Width / graphRange;
						// Only the upper triangle including the diagonal is outlined, so each
						// unordered pair of units gets one cell.
						if (x >= y)
						{
							gPanel.DrawRectangle(ChannelPanel.WhitePen, xmin, ymin, xmax - xmin, ymax - ymin);
						}
					}
				}
			}
			if (!this.Context.useISISameAxis)
			{
				gPanel.DrawRectangle(this.IsCurrent ? ChannelPanel.WhiteThinPen : Pens.Gray, borderRectangle);
			}
		}

		protected void DrawHistogramBars(ref Graphics gPanel, int sortUnit, ref Histogram isiHistogram, int yIndex, int angleIndex, int angleInterval, bool fill)
		{
			if (sortUnit != 0)
			{
				this.GetPen(sortUnit, false);
			}
			if (fill)
			{
				if (sortUnit != 0)
				{
					this.GetBrush(sortUnit);
				}
			}
		}

		private void IsiGridPanel_MouseMove(object sender, MouseEventArgs e)
		{
			// Both coordinates must change; a purely horizontal or vertical move skips the readout
			// update.
			if (e.X != this.m_lastX && e.Y != this.m_lastY)
			{
				this.Resize(e.X, e.Y);
			}

			this.m_lastX = e.X;
			this.m_lastY = e.Y;
		}

		public override void Resize(int xScaled, int yScaled)
		{
			if (!this.IsCurrent)
			{
				return;
			}

			if (base.Visible)
			{
				this.cursorReadoutDescription.Length = 0;
				this.cursorReadoutDescription.Append("Channel " + (this.ChannelIndex + 1) + "\r\n\r\n");
				// Maps pixel X to milliseconds: with MaxBinMilliseconds 500, scale 2 and Width
				// 500, x = 100 gives 100*500/2/500 = 50 ms.
				double dateUnits = (double)xScaled * ((Histogram)this.Context.activeData.DataArray.TrodeArray[this.TrodeIndex].WireList[0].ChannelRasterData.isiHistogram[0]).MaxBinMilliseconds / this.Context.timeHistogramScale / (double)this.Width;
				this.cursorReadoutDescription.Append("X: " + GalmevanLibrary.Tools.formatValue(dateUnits / 1000.0, 2, false) + "s\r\n");
			}
		}

		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			if (e.Button != MouseButtons.Left)
			{
				return;
			}
			this.BringToFront();
			base.OnMouseDoubleClick(e);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			this.BringToFront();
			if (this.Context.activePanelFocus != this.ChannelNumber)
			{
				EventAggregator.OnChangedInterspikePanelFocus(null, this.ChannelNumber);
			}
			this.SelectChannel(true);
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			// Each 120-unit wheel notch changes the scale by one step; integer division drops
			// partial notches from high-resolution wheels.
			this.Context.timeHistogramScale += e.Delta / 120;
			// The scale is kept within 1 to 10 for this panel.
			if (this.Context.timeHistogramScale < 1.0)
			{
				this.Context.timeHistogramScale = 1.0;
			}
			if (this.Context.timeHistogramScale > 10.0)
			{
				this.Context.timeHistogramScale = 10.0;
			}
			this.InvalidateEraseRedraw();
			base.OnMouseWheel(e);
		}
	}
}
