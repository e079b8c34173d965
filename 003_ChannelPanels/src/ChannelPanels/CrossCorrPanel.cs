/*
 * Draws a grid of cross-correlogram cells for the sort units of one trode group and reads out bin
 * values under the mouse. A normal paint calls DrawMeGraphics without the off-screen flag. A paint
 * that follows an erase request redraws into the back buffer with the flag set. DrawHistogramBars
 * and HistogramBinHeight share one cell geometry, and the mouse handler repeats it to map a
 * pointer back to a unit pair, a time lag and a bin. Context.timeHistogramScale holds the
 * horizontal zoom: the wheel changes it, and all drawing and readout math reads it.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using ClassLibraryShared;
using GalmevanLibrary;
using MiteVex;

namespace ChannelPanels
{
	internal partial class CrossCorrPanel : ChannelPanel
	{
		/// <summary>
		/// Set by AttachControl. MouseMove writes bin details into its status box, so it must be
		/// attached before the pointer moves over a populated grid.
		/// </summary>
		private ControlCrossCorrelograms controlCrossCorrelograms;
		/// <summary>
		/// Last pointer position, used to ignore mouse-move events that report no movement.
		/// </summary>
		private int m_lastX;
		private int m_lastY;

		private readonly ToolTip toolTip1 = new ToolTip();

		private StringBuilder cursorReadoutDescription = new StringBuilder(2048);

		/// <summary>
		/// Upper limit that OnMouseWheel enforces on timeHistogramScale.
		/// </summary>
		private int currentMaxTimeScale = 40;

		public CrossCorrPanel()
		{
			// Removed again in Dispose so the aggregator stops calling into a disposed panel.
			EventAggregator.ClosedFile += this.EventAggregator_ClosedFile;
			this.Paint += this.CrossCorrPanel_Paint;
			this.MouseMove += this.CrossCorrPanel_MouseMove;
			this.Overlay = true;
			this.ShowSizeGrip = false;
			this.toolTip1.Active = true;
			this.toolTip1.AutomaticDelay = 150;
			this.toolTip1.AutoPopDelay = 5000;
		}

		protected override void Dispose(bool disposing)
		{
			EventAggregator.ClosedFile -= this.EventAggregator_ClosedFile;
			base.Dispose(disposing);
		}

		private void EventAggregator_ClosedFile()
		{
			// Requesting an erase and refreshing at once clears the grid instead of leaving the
			// closed file's correlograms on screen.
			base.TriggerErase();
			this.Refresh();
		}

		public void AttachControl(UserControl parentUserCntrl)
		{
			this.controlCrossCorrelograms = (ControlCrossCorrelograms)parentUserCntrl;
		}

		public override void Apply()
		{
		}

		private void CrossCorrPanel_Paint(object sender, PaintEventArgs e)
		{
			this.DrawMeGraphics(e.Graphics, false);
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			// Checked before base painting so that a pending erase is taken once. Only then is the
			// full picture redrawn, into the back buffer when Overlay is on.
			bool displayWasCleared = this.ErasePending();
			base.OnPaintBackground(e);
			if (displayWasCleared)
			{
				Graphics gPanel = this.Overlay ? base.GetBackBufferGraphics() : e.Graphics;
				this.DrawMeGraphics(gPanel, true);
			}
		}

		/// <summary>
		/// Draws one correlogram in cell (angleIndex, yIndex) of an angleInterval-square grid,
		/// centred on xmax so that bin NumBins/2 sits at zero lag. Example: Width 400,
		/// angleInterval 4 and angleIndex 1 give xmin 100, xmax 150 and xmax2 200. With 100 bins
		/// and scale 2, xIncrement is 2, bin 25 lands at 100 and bin 75 at 200, so only bins 25 to
		/// 74 are drawn.
		/// </summary>
		protected void DrawHistogramBars(ref Graphics gPanel, int sortUnit, ref Histogram corrHist, int yIndex, int angleIndex, int angleInterval, bool fill)
		{
			int lastX = -1;
			int lastY = 0;
			double xmin = angleIndex * this.Width / angleInterval;
			double xmax = angleIndex * this.Width / angleInterval + this.Width / angleInterval / 2;
			double xmax2 = (angleIndex + 1) * this.Width / angleInterval;
			// Bottom edge of the cell's row, the baseline that bars grow up from.
			int ymin = (yIndex + 1) * (this.Height - 1) / angleInterval;
			double xIncrement = this.Width * this.Context.timeHistogramScale / corrHist.NumBins / angleInterval;
			Pen autoCorrPen = ((sortUnit == 0) ? ChannelPanel.WhitePen : this.GetPen(sortUnit, false));
			Brush autoCorrBrush = null;
			if (fill)
			{
				autoCorrBrush = ((sortUnit == 0) ? ChannelPanel.WhiteBrush : this.GetBrush(sortUnit));
			}
			for (int i = 0; i < corrHist.NumBins; i++)
			{
				double x = (int)(xmax + (i - corrHist.NumBins / 2.0) * xIncrement);
				// Bins left of the cell are skipped and the loop stops at the first bin past its
				// right edge, so zooming in clips both tails.
				if (x < xmin)
				{
					continue;
				}
				if (x >= xmax2)
				{
					break;
				}
				int y = this.HistogramBinHeight(corrHist, i, yIndex, angleInterval);
				if (fill)
				{
					// Width taken from the truncated ends plus one pixel, so neighbouring bars
					// leave no gaps.
					int dX = (int)(x + xIncrement) - (int)x;
					gPanel.FillRectangle(autoCorrBrush, (int)x, y, dX + 1, ymin - y);
				}
				else
				{
					// Outline mode draws a step: a riser from the previous bin's height (not
					// before the first drawn bin), then a flat top.
					if (lastX >= 0)
					{
						gPanel.DrawLine(autoCorrPen, (int)x, lastY, (int)x, y);
					}
					gPanel.DrawLine(autoCorrPen, (int)x, y, (int)(x + xIncrement), y);
				}
				lastX = (int)x;
				lastY = y;
			}
			// Dim vertical line through the cell centre marks zero lag.
			gPanel.DrawLine(ChannelPanel.DimGridPen, (int)xmax, yIndex * (this.Height - 1) / angleInterval, (int)xmax, ymin);
		}

		/// <summary>
		/// Returns the pixel y of a bin's top, scaled so the largest bin reaches 90% of the row
		/// height, using integer division. Example: Height 401, angleInterval 4 and yIndex 0 give
		/// plotHeight and plotBottom 100. With a largest bin of 50, a count of 25 gives 100 -
		/// 25*100*9/50/10 = 55. An empty histogram returns the baseline.
		/// </summary>
		private int HistogramBinHeight(Histogram timeHistogram, int i, int yIndex, int angleInterval)
		{
			if (angleInterval == 0)
			{
				return 0;
			}
			int plotHeight = (this.Height - 1) / angleInterval;
			int plotBottom = (yIndex + 1) * (this.Height - 1) / angleInterval;
			if (timeHistogram.MaxElementsInBin == 0.0)
			{
				return plotBottom;
			}
			return plotBottom - timeHistogram[i] * plotHeight * 9 / (int)timeHistogram.MaxElementsInBin / 10;
		}

		private void CrossCorrPanel_MouseMove(object sender, MouseEventArgs e)
		{
			if (this.Context == null || this.Context.activeData == null || this.Context.activeData.DataArray == null)
			{
				return;
			}
			EphysDataArray.TrodalGroup trodalGroup = this.Context.activeData.DataArray.TrodeArray[this.TrodeIndex];
			if (e.X != this.m_lastX || e.Y != this.m_lastY)
			{
				Histogram[,] currentHistArr = trodalGroup.WireList[0].ChannelRasterData.crossCorrHistogram;
				// With no sorted units there is no grid. This return also leaves m_lastX and
				// m_lastY unchanged.
				int sortUnitTotal = trodalGroup.GetHighestSortUnit();
				if (sortUnitTotal == 0)
				{
					return;
				}
				// The pointer maps to column unit1 and row unit2. Only cells on or above the
				// diagonal are read, and the histogram array is indexed one higher on both axes.
				int unit1 = e.X * sortUnitTotal / this.Width;
				int unit2 = e.Y * sortUnitTotal / this.Height;
				if (unit2 <= unit1)
				{
					Histogram currentHist = currentHistArr[unit2 + 1, unit1 + 1];
					// Same cell-centre and bin-width math as DrawHistogramBars, with unit1 as
					// column and sortUnitTotal as grid size. Pixel offset from the centre divided
					// by bin width gives the lag in bins, which is negative left of centre.
					// Example: xmax 150, xIncrement 2, X 160 and 1 ms bins give 5 ms.
					double xmax = unit1 * this.Width / sortUnitTotal + this.Width / sortUnitTotal / 2;
					double xIncrement = this.Width * this.Context.timeHistogramScale / currentHist.NumBins / sortUnitTotal;

					double cursorMilliseconds = (e.X - xmax) / xIncrement * currentHist.BinWidthMilliseconds;

					double binMin = 0.0;
					int binIndex = 0;
					int sCount = currentHist.GetCountFromMillisecond(cursorMilliseconds, out binMin, out binIndex, default(HistogramMode));
					double binMax = binMin + currentHist.BinWidthMilliseconds;

					int binTop = this.HistogramBinHeight(currentHist, binIndex, unit2, sortUnitTotal);
					// The tooltip shows only when the pointer is below the bin's top, over the bar
					// itself. The status box is updated either way.
					if (e.Y > binTop)
					{
						this.toolTip1.Active = true;
						this.toolTip1.SetToolTip(this, "bin center " + GalmevanLibrary.Tools.formatValue((binMin + currentHist.BinWidthMilliseconds / 2.0) / 1000.0, 2, false) + "s\r\n" + sCount + " spikes");
					}
					else
					{
						this.toolTip1.Active = false;
					}
					this.controlCrossCorrelograms.textBoxStatus.Text = "bin time: " + binMin.ToString("0.0") + " to " + binMax.ToString("0.0") + "ms\r\n" + sCount + " spikes";
				}
			}
			this.m_lastX = e.X;
			this.m_lastY = e.Y;
		}

		/// <summary>
		/// Rebuilds the channel and time readout, but only for the current, visible panel. Time
		/// uses the first ISI histogram's MaxBinMilliseconds. Example: Width 400,
		/// MaxBinMilliseconds 1000, scale 2 and xScaled 200 give 250 ms, passed on as 0.25 s.
		/// </summary>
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
				double cursorMilliseconds = (double)xScaled * ((Histogram)this.Context.activeData.DataArray.TrodeArray[this.TrodeIndex].WireList[0].ChannelRasterData.isiHistogram[0]).MaxBinMilliseconds / this.Context.timeHistogramScale / (double)this.Width;
				this.cursorReadoutDescription.Append("X: " + GalmevanLibrary.Tools.formatValue(cursorMilliseconds / 1000.0, 2, false) + "s\r\n");
			}
		}

		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			// Double-clicks with other buttons are swallowed and never reach the base handler.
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
			// The focus event is raised only when focus moves to this panel, while the channel is
			// selected on every press.
			if (this.Context.activePanelFocus != this.ChannelNumber)
			{
				EventAggregator.OnChangedInterspikePanelFocus(null, this.ChannelNumber);
			}
			this.SelectChannel(true);
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			// Zoom speeds up at high scale: four units per notch above 20, two above 10, otherwise
			// one. Delta/120 is integer division, so scale 25 and one 120 notch add 480/120 = 4,
			// while a scaled delta under 120 adds nothing.
			int deltaClicks = e.Delta;
			if (this.Context.timeHistogramScale > 20.0)
			{
				deltaClicks *= 4;
			}
			else if (this.Context.timeHistogramScale > 10.0)
			{
				deltaClicks *= 2;
			}
			this.Context.timeHistogramScale += deltaClicks / 120;
			// The scale is clamped to 1..currentMaxTimeScale. The erase-and-redraw then repaints
			// the bars at the new zoom through the off-screen path.
			if (this.Context.timeHistogramScale < 1.0)
			{
				this.Context.timeHistogramScale = 1.0;
			}
			if (this.Context.timeHistogramScale > (double)this.currentMaxTimeScale)
			{
				this.Context.timeHistogramScale = this.currentMaxTimeScale;
			}
			this.InvalidateEraseRedraw();
			base.OnMouseWheel(e);
		}
	}
}
