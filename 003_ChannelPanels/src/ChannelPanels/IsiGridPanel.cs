/*
 * Shows one inter-spike-interval histogram for the sort unit given by ChannelNumber. The data
 * comes from the first wire of the trode group selected in the shared Context. Bars are drawn only
 * when a paint follows an erase and goes into the back buffer; ordinary paints add just the
 * label-free border. Context.timeHistogramScale stretches the bins so fewer fit, and mouse moves
 * rebuild a text readout of the time under the cursor.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using ClassLibraryShared;
using GalmevanLibrary;

namespace ChannelPanels
{
	/// <summary>
	/// One ISI histogram of the selected trode group: the panel number is the sort unit (0 =
	/// unsorted). Clicking a panel selects its unit for sorting.
	/// </summary>
	internal class IsiView : ChannelPanel
	{
		/// <summary>
		/// Last pointer position. The readout is rebuilt only when both coordinates differ from it.
		/// </summary>
		private int m_lastX;
		private int m_lastY;

		private readonly ToolTip toolTip1 = new ToolTip();

		private readonly StringBuilder cursorReadoutDescription = new StringBuilder(2048);

		public IsiView()
		{
			this.Paint += this.IsiView_Paint;
			this.MouseMove += this.IsiView_MouseMove;
			this.Overlay = true;
			this.ShowSizeGrip = false;
			this.toolTip1.Active = true;
			this.toolTip1.AutomaticDelay = 150;
			this.toolTip1.AutoPopDelay = 5000;
		}

		public override void Apply()
		{
		}

		/// <summary>The trode group shown is the grid's selected group, not the panel's own index.</summary>
		private new int TrodeIndex
		{
			get { return this.Context.SelectedTrodeGroup == null ? 0 : this.Context.SelectedTrodeGroup.TrodalGroupIndex; }
		}

		private void IsiView_Paint(object sender, PaintEventArgs e)
		{
			this.DrawMeGraphics(e.Graphics, false);
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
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
			if (this.Context == null || this.Context.activeData == null || this.Context.activeData.DataArray == null)
			{
				return;
			}
			// Inset by one pixel on each side so the border lines fall inside the client area.
			borderRectangle.Offset(1, 1);
			borderRectangle.Width -= 2;
			borderRectangle.Height -= 2;
			EphysDataArray dataArray = this.Context.activeData.DataArray;
			// Nothing is drawn when the selected group index lies outside the trode array.
			if (dataArray.TrodeArray == null || this.TrodeIndex >= dataArray.TrodeArray.Length)
			{
				return;
			}
			EphysDataArray.SpikeChannel wire = dataArray.TrodeArray[this.TrodeIndex].WireList[0];
			// The histogram is drawn only into the off-screen buffer after an erase; ordinary paints
			// just redraw the border over it.
			if (isOffScreenBuffer && this.ChannelNumber >= 0 && this.ChannelNumber < wire.ChannelRasterData.isiHistogram.Length)
			{
				Histogram isiHistogram = wire.ChannelRasterData.isiHistogram[this.ChannelNumber];
				this.DrawHistogramBars(ref gPanel, this.ChannelNumber, ref isiHistogram, 0, 0, 1, PreferenceStore.GetBooleanPreference(PreferenceStore.PreferenceBoolean.FillHistograms));
				// Label reads the unit name and that unit's counted spikes, at the top-left
				// corner.
				gPanel.DrawString(DataStructuresBase.GetUnitName(this.ChannelNumber, true) + ": " + wire.NumCountedSpikes[this.ChannelNumber], ChannelPanel.LabelFont, ChannelPanel.WhiteBrush, 3, 2);
			}
			// The border is left out when histograms share one axis. The current panel gets a
			// white border, others gray.
			if (!this.Context.useISISameAxis)
			{
				gPanel.DrawRectangle(this.IsCurrent ? ChannelPanel.WhiteThinPen : Pens.Gray, borderRectangle);
			}
		}

		/// <summary>
		/// Called here with a single 1-by-1 cell, so the histogram spans the whole panel. Bar
		/// height is scaled so the largest bin reaches 90% of the cell. Example: ybottom 100, ymin
		/// 0, largest bin 50 and count 25 give 25*100*9/50/10 = 45, so y is 55.
		/// </summary>
		protected void DrawHistogramBars(ref Graphics gPanel, int sortUnit, ref Histogram isiHistogram, int yIndex, int angleIndex, int angleInterval, bool fill)
		{
			Pen pen = ChannelPanel.WhitePen;
			Brush brush = ChannelPanel.WhiteBrush;
			if (sortUnit != 0)
			{
				pen = this.GetPen(sortUnit, false);
			}
			if (fill)
			{
				if (sortUnit != 0)
				{
					brush = this.GetBrush(sortUnit);
				}
			}
			// The cell of (angleIndex, yIndex) in an angleInterval-square grid; bins start at its
			// left edge and timeHistogramScale stretches them.
			int xmin = angleIndex * this.Width / angleInterval;
			int xmax = (angleIndex + 1) * this.Width / angleInterval;
			int ymin = yIndex * (this.Height - 1) / angleInterval;
			int ybottom = (yIndex + 1) * (this.Height - 1) / angleInterval;
			// At scale 1 all bins fill the width. With 400 px, 100 bins and scale 2, xIncrement is
			// 8 and the loop stops at bin 50, so only the first half of the intervals shows.
			double xIncrement = (xmax - xmin) * this.Context.timeHistogramScale / isiHistogram.NumBins;
			// Starting at the baseline makes the first outline riser climb from the bottom.
			int lastY = ybottom;
			for (int i = 0; i < isiHistogram.NumBins; i++)
			{
				double x = xmin + i * xIncrement;
				if (x >= xmax)
				{
					break;
				}
				int y = isiHistogram.MaxElementsInBin == 0 ? ybottom : ybottom - (int)(isiHistogram[i] * (ybottom - ymin) * 9 / isiHistogram.MaxElementsInBin / 10);
				if (fill)
				{
					gPanel.FillRectangle(brush, (int)x, y, (int)(x + xIncrement) - (int)x + 1, ybottom - y);
				}
				else
				{
					gPanel.DrawLine(pen, (int)x, lastY, (int)x, y);
					gPanel.DrawLine(pen, (int)x, y, (int)(x + xIncrement), y);
				}
				lastY = y;
			}
		}

		private void IsiView_MouseMove(object sender, MouseEventArgs e)
		{
			// Both X and Y must change, so a purely horizontal or vertical move leaves the readout
			// as it was.
			if (e.X != this.m_lastX && e.Y != this.m_lastY)
			{
				this.Resize(e.X, e.Y);
			}

			this.m_lastX = e.X;
			this.m_lastY = e.Y;
		}

		/// <summary>
		/// Same readout math as the cross-correlogram panel, but TrodeIndex here is the grid's
		/// selected group.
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
			// One unit per full notch (integer Delta/120), clamped to 1..10, then erased and
			// redrawn at the new zoom.
			this.Context.timeHistogramScale += e.Delta / 120;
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
