/*
 * Draws per-channel interspike-interval histograms in a WinForms chart panel, and counts values in
 * fixed-width bins with a percentile lookup. HistogramPanel paints on Paint events. It also paints
 * during background erase when ErasePending reports one, drawing to the back buffer in overlay
 * mode or to the event graphics otherwise. Each paint reads the channel's spike buffer from
 * ChannelHub.AppSession.EphysData by station and channel index, draws up to eight unit curves, and
 * then stacks count labels. Mouse, wheel and zoom handlers cast the static HostControl to
 * InterspikeControl, so SetHostControl must be called with one first. LinearHistogram is a
 * standalone counter that drops out-of-range values.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO.Ports;
using System.Runtime;
using System.Drawing.Drawing2D;
using System.Text;

using ClassLibraryShared;

namespace App
{
    internal class HistogramPanel : ChartControlBase
    {
        /// <summary>
        /// Static, so every HistogramPanel shares one host and the latest SetHostControl call wins
        /// for all of them.
        /// </summary>
        public static UserControl HostControl;
        private readonly int PADDING = 3;
        /// <summary>
        /// Reused and cleared on each UpdateInfoText call, which runs on every mouse move.
        /// </summary>
        private readonly StringBuilder builder = new StringBuilder(2048);
        
        public HistogramPanel() {
            Paint += this.OnPaintHistogram;
            MouseMove += this.PlotISITime;
            Overlay = false;
            DoubleBuffered = true;
            ShowSizeGrip = false;
            ShowCheckBox = false;
        }

        public override void SetHostControl(UserControl parent)
        {
            HostControl = parent;
        }

        private void OnPaintHistogram(object sender, PaintEventArgs e)
        {
            paintHistogram(e.Graphics);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Read before the base fill, so the histogram is redrawn over the fresh background
            // only when an erase was pending.
            bool eraseBackground = ErasePending();
            base.OnPaintBackground(e);
            if (eraseBackground)
            {
                Graphics g = (Overlay ? GetBackBufferGraphics() : e.Graphics);
                paintHistogram(g);
            }
        }

        private void paintHistogram(Graphics g)
        {
            // Start time kept for the diagnostic latency report at the end of painting.
            double currentSampleTime = Clock.GetSampleTimeMilliseconds();

            ChannelState data = ChannelHub.AppSession.EphysData[mStationInd, mChannelInd];

            Rectangle r = ClientRectangle;
            // Shrunk by one because DrawRectangle covers Width+1 by Height+1 pixels, which keeps
            // the right and bottom border edges visible.
            r.Width -= 1; r.Height -= 1;
            if (ChannelSettings.Exclude)
            {
                g.FillRectangle(BackgroundBrush, r);
                g.DrawRectangle(mHighlighted ? Pens.Red : Pens.DimGray, r);
            }
            else
            {
                if (!ChannelSettings.Exclude)
                {
                    // showAll is true when spike recording is off and is passed through to
                    // GetPenForUnit.
                    DrawHistogramCurves(ref g, mChannelInd, !(ChannelSettings.RecordSpikes), data.spikeBuffer);
                    if (!ActiveRecording.IsNetworkConnectionAlive)
                    {
                        g.DrawRectangle(mHighlighted ? Pens.Red : Pens.Gray, r);
                    }

                    // Dark box in the top-right corner behind the channel number.
                    g.FillRectangle(Brushes.DimGray, Width - 20, 0, 20, 16);

                    int channelNumber = mChannelInd + 1;
                    StringBuilder topLine = new StringBuilder();
                    topLine.Append(channelNumber);
                    topLine.Append("\r\n");

                    SizeF textSize = g.MeasureString(topLine.ToString(), ChartControlBase.DefaultTextFont);
                    int h = 2;
                    g.DrawString(topLine.ToString(), ChartControlBase.DefaultTextFont, ChartControlBase.TextBrush, Width - textSize.Width - PADDING, h);

                    // h moves down by each label's height plus PADDING, starting from y=2, so
                    // labels stack under the channel number.
                    h += (int)textSize.Height + PADDING;
                    // Histogram 0 is labelled "unsorted" and 1..7 map to letters, e.g. j=3 gives
                    // 'A'+2 = 'C'; units with no elements get no label.
                    for (int j = 0; j < 8; j++)
                    {
                        if (data.spikeBuffer.Histograms[j].TotalElements > 0)
                        {
                            StringBuilder label = new StringBuilder();
                            if (j > 0)
                            {
                                label.Append((char)('A' + j - 1));
                                label.Append(": ");
                                label.Append(data.spikeBuffer.Histograms[j].TotalElements);
                                label.Append("\r\n");
                            }
                            else
                            {
                                label.Append("unsorted");
                                label.Append(": ");
                                label.Append(data.spikeBuffer.Histograms[j].TotalElements);
                                label.Append("\r\n");
                            }
                            textSize = g.MeasureString(label.ToString(), ChartControlBase.DefaultTextFont);
                            g.DrawString(label.ToString(), ChartControlBase.DefaultTextFont, getTextColorForUnit(mChannelInd, j), Width - textSize.Width, h);
                            h += (int)textSize.Height + PADDING;
                        }
                    }
                }
            }

            // Only channel 0 reports, and only when the DiagnosticType preference is 3, passing
            // the time this paint took.
            if (mChannelInd == 0 && ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.DiagnosticType) == 3)
            {
                double currentSampleTime2 = Clock.GetSampleTimeMilliseconds();
                ChannelHub.AppSession.EphysData.printDspLatency(ChannelHub.AppSession.physiologyStreams[mStationInd]._DP_portid, currentSampleTime2 - currentSampleTime, false);
            }
        }

        /// <summary>
        /// Histogram 0 is always drawn, even when empty (a flat line at the bottom); others only
        /// when some bin is nonzero. x is b*Width*BinWidth/NumBins, so with 100 bins, Width 200 and
        /// BinWidth 2, bin 50 lands at x=200 and later bins fall past the right edge.
        /// </summary>
        protected void DrawHistogramCurves(ref Graphics g, int cc_channelIndex, bool showAll, SpikeIntervalRecorder buffer)
        {
            int j = ActiveRecording.NumElectrodes(mStationInd);
            for (int i = 0; i < 8; ++i)
            {
                // points is a shared list inherited from the base class, rebuilt for each unit.
                points.Clear();

                ISIhistogram isihist = buffer.Histograms[i];

                if (isihist.MaxElementsInBin != 0 || i <= 0)
                {
                    Pen thisPen = GetPenForUnit(cc_channelIndex, i, j, showAll);

                    for (int b = 0; b < isihist.NumBins; b++)
                    {
                        int x = (int)(b * Width * ActiveRecording.BinWidth / isihist.NumBins);
                        int y;
                        if (isihist.MaxElementsInBin == 0)
                        {
                            y = Height;
                        }
                        else
                        {
                            // The tallest bin reaches 10% below the top: with Height 100, max 20
                            // and a bin of 10, y = 100 - 10*100*0.9/20 = 55.
                            y = (int)(Height - (isihist[b] * Height * 0.9 / isihist.MaxElementsInBin));
                        }
                        points.Add(new Point(x, y));
                    }
                    // DrawLines needs at least two points.
                    if (points.Count > 1)
                    {
                        g.DrawLines(thisPen, points.ToArray());
                    }
                }
            }

            // Inverts the mapping used in UpdateInfoText with ms=1, so the gray line marks 1 ms.
            int refractoryTimeX = (int)(1d * ActiveRecording.BinWidth * Width / buffer.Histograms[0].MaxBinMilliseconds);
            g.DrawLine(ChartControlBase.GrayPen, refractoryTimeX, 0, refractoryTimeX, Height - 1);
        }

        private void PlotISITime(object sender, MouseEventArgs e)
        {
            UpdateInfoText(e.X, e.Y);
        }

        /// <summary>
        /// Shows log2 of the bin width, rounded, e.g. BinWidth 8 gives 3.
        /// </summary>
        public override void UpdateZoomValue()
        {
            ((InterspikeControl)HostControl).SoftGainUpDown.Value = (decimal)(int)Math.Round(Math.Log(ActiveRecording.BinWidth, 2.0));
        }

        public override void UpdateInfoText(int x, int y)
        {
            // Only the highlighted panel writes to the shared status box.
            if (!mHighlighted)
            {
                return;
            }
            if (Visible)
            {
                builder.Clear();
                builder.Append("Station  " + ProgramPreferences.BoxIds.AddOffset(mStationInd) 
                    + "\r\nChannel " + (mChannelInd + 1) + "\r\n\r\n");
                
                ChannelState data = ChannelHub.AppSession.EphysData[mStationInd, mChannelInd];
                // With x=100, Width 200, MaxBinMilliseconds 1000 and BinWidth 2, this gives
                // 100*1000/2/200 = 250 ms, shown in seconds.
                double ms = x * data.spikeBuffer.Histograms[0].MaxBinMilliseconds / ActiveRecording.BinWidth / Width;
                builder.Append("X: " + Logger.PrettyString(ms / 1000d, 2, false) + "s\r\n");

                ((InterspikeControl)HostControl).StatusTextBox.Text = builder.ToString();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            BringToFront();
            // A click from another station first tries to switch the current site. If that fails,
            // the click is ignored entirely, including base.OnMouseDown.
            if (clickedWithThisStation != ActiveRecording.CurrentStationIndex &&
                !ChannelHub.AppSession.EphysData.setCurrentSiteIfNotOverlapping(ActiveRecording.SelectedStationIndex, clickedWithThisStation, 0))
            {
                return;
            }
            ClickedThis(true);
            ChannelHub.CallWhenPlotIsSelected(ChannelHub.MuteState.PlotSelected, -1, ChannelSettings.BoxIndex, ChannelSettings.VirtualChannelIndex);
            ((InterspikeControl)HostControl).PulseErrorsTextBox.Text = "";
            base.OnMouseDown(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            ((InterspikeControl)HostControl).AdjustPanelZoom(e.Delta / 240f, 1, 10);
            base.OnMouseWheel(e);
        }
    }

    /// <summary>
    /// Counts values into equal-width bins that start at _menor.
    /// </summary>
    internal class LinearHistogram
    {
        private int _count;
        private readonly int[] bins;
		
		private readonly double _menor;
		private readonly double _step;
        private readonly int _numBins;
		
		/// <summary>
		/// The third argument is stored directly as the bin width, so (0, 10, 5.0) gives 10 bins of
		/// width 5 covering 0 to 50.
		/// </summary>
		public LinearHistogram(double drop, int numbins, double maxvalue) {
			_menor = drop;
			_step = maxvalue;
			_numBins = numbins;
			bins = new int[numbins];
		}

        public LinearHistogram(double min, double max, int numbins)
        {
            _menor = min;
            // E.g. min 0, max 100 and 50 bins give a width of 2.
            _step = (max - min) / numbins;
            _numBins = numbins;
            bins = new int[numbins];
        }

        public int TotalCount
        {
            get
            {
                return _count;
            }
        }

        public int BinCount
        {
            get
            {
                return _numBins;
            }
        }

        public double BinWidth
        {
            get
            {
                return _step;
            }
        }
		
		public void Reset() {
            _count = 0;
			if (bins == null || bins.Length == 0)
                return;
            for (int i = 0; i < bins.Length; i++)
                bins[i] = 0;
        }

        public void AddValue(double val)
        {
            // Truncates to a bin index; indices outside 0..numBins-1 are dropped without counting,
            // so TotalCount holds only binned values.
            int i = (int)((val - _menor) / _step);
            if (i < 0 || i >= _numBins)
                return;
            bins[i]++;
            _count++;
        }
		
		/// <summary>
		/// percent is a fraction of TotalCount. The result is the lower edge of the first bin where
		/// the running sum reaches the target: bins [2,3,5] at 0.5 give target 5, reached at bin 1,
		/// so the result is _menor+_step. An empty histogram returns _menor.
		/// </summary>
		public double GetPercentile(double percent) {
			int target = (int)(_count * percent);
			int runningSum = 0;
			for(int i=0;i<_numBins;i++) {
				runningSum += bins[i];
				if (runningSum >= target)
					return _menor + _step * i;
			}
			// Reached only when the target exceeds the count (percent above 1); returns the upper
			// edge of the last bin.
			return _menor + _numBins * _step;
		}
    }
}
