/*
 * Draws a scrolling spike raster for one channel, one pixel row per popped window bucket, with a
 * vertical divider at a quarter of the width and time running rightward from it. Paint and
 * background-erase both go through Generic_Paint, which picks the box and channel from
 * ChannelSettings and hands that channel's trace to DrawTrace. DrawTrace consumes buckets row by
 * row and scrolls the image up when rows run out. Mouse moves report cursor time to the static
 * host's status box, and clicks make this channel the stimulation channel unless antidromic mode
 * forbids it.
 */
using System.Windows.Forms;
using System;
using System.Diagnostics;
using System.Text;
using System.Drawing.Printing;
using System.Drawing;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Xml.Serialization;

namespace App
{
    /// <summary>
    /// Scrolling raster of spike ticks for the selected channel.
    /// </summary>
    class ChannelPlot : ChartControlBase
    {

        /// <summary>
        /// Extra rows scrolled beyond the minimum, so a shift is not needed for every new bucket.
        /// </summary>
        const int kystepHash = 25;  // Size of step by which window expands when necessary

        /// <summary>
        /// Channel index cached at each paint and reused by ShowInfo for the label.
        /// </summary>
        int vcx;

        /// <summary>
        /// Pixel row where the next bucket is drawn; it rises by one per bucket and is lowered when
        /// the image scrolls.
        /// </summary>
        int ykstep;

        /// <summary>
        /// Static, so every plot instance shares the last host set; ShowInfo and
        /// UpdateStimulationNumeric cast it to ControlRasters.
        /// </summary>
        public static UserControl HostControl;

        float xp = 0;

        /// <summary>
        /// Fraction of the width left of the divider; time zero of each tick sits at this x.
        /// </summary>
        readonly double boarder = 0.25;

        /// <summary>
        /// Reused buffer for the status text, cleared on each ShowInfo.
        /// </summary>
        readonly System.Text.StringBuilder RTBinfo = new System.Text.StringBuilder(2048);

        public ChannelPlot()
        {
            base.Paint += SimpleScroll_Paint;

            base.MouseMove += SimpleScroll_MouseMove;

            // With Overlay set, background repaints draw into the back buffer rather than the
            // event's Graphics.
            Overlay = true;

            ShowSizeGrip = false;
            ShowCheckBox = false;

        }

        public override void SetHost(UserControl inputContol)
        {
            HostControl = inputContol;
        }


        private void simpleScroll1_Paint_Settings(Graphics gfx)
        {
            ykstep = 0;
            gfx.Clear(BackColor);

            // Divider x; for a width of 400 this is 100.
            xp = ((float)(boarder * Width));
            gfx.DrawLine(DividerPen, (int)xp, 0, (int)xp, Height - 1);

            // Standard box around everything
            if (HasFocus)
                gfx.DrawRectangle(FocusPen, ClientRectangle);

        }

        void SimpleScroll_Paint(object sender, PaintEventArgs e)
        {
            Generic_Paint(e.Graphics, false);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            //let the base class know if it should erase the background or not
            bool fErase = ErasePending();

            //let the base class do its thing..
            base.OnPaintBackground(e);

            //..and do our drawing afterwards, if we need to
            if (fErase)
            {
                // ErasePending is read before base.OnPaintBackground runs, and a full redraw with
                // erase follows only when it reported true.
                Graphics gfx = Overlay ? GetBackBufferGraphics() : e.Graphics;
                Generic_Paint(gfx, true);
            }

        }

        void Generic_Paint(Graphics gfx, bool fErase)
        {
            // Start time for the diagnostic elapsed time passed to DrawGhostTrace below.
            double time0 = Clock.GetStimPastTime();

            virtualStationIndex = ChannelSettings.BoxIndex;
            vcx = ChannelSettings.VirtualChannelIndex;

            var channelInfo = ChannelHub.AppSession.EphysData[virtualStationIndex, vcx];

            Rectangle r = ClientRectangle;
            r.Width -= 1;
            r.Height -= 1;

            // An excluded channel gets only a fill and a border; its trace buckets are not
            // consumed.
            if (ChannelSettings.Exclude)
            {
                // Diagnostics are still drawn when exclude is true
                gfx.FillRectangle(BackgroundBrush, r);
                gfx.DrawRectangle(HasFocus ? Pens.Red : Pens.DimGray, r);
            }
            else if (ChannelSettings.Exclude == false)
            {
                // gfx is passed by ref, so if DrawTrace scrolls, the border and label below draw
                // on the Graphics returned by ScrollUp.
                DrawTrace(ref gfx, vcx, channelInfo.myTrace, fErase, 1);
                gfx.DrawRectangle(HasFocus ? Pens.Red : Pens.Gray, r);
                gfx.FillRectangle(Brushes.DimGray, 0, 0, 20, 16);
                // Channel label is one-based inside a 20 by 16 gray box.
                gfx.DrawString((vcx + 1).ToString(), ChartControlBase.mydrawstringFont, ChartControlBase.mydrawstringBrush, 3.0F, 2.0F);
            }

            // Ghost trace is drawn only once per station, by channel 0, and only when the
            // diagnostic preference is 3.
            if (vcx == 0 && ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.DiagnosticType) == 3)
            {
                double time1 = Clock.GetStimPastTime();

                ChannelInfo device = ChannelHub.AppSession.Channels[virtualStationIndex];
                if (device != null)
                {
                    ChannelHub.AppSession.EphysData.DrawGhostTrace(device.dacdata, time1 - time0, false);
                }

            }
        }
        /// <summary>
        /// Simple 1-channel drawing
        /// </summary>
        /// <param name="gfx"></param>
        /// <param name="vcx"></param>
        /// <param name="series"></param>
        /// <param name="fErase"></param>
        /// <param name="kystbase"></param>
        protected void DrawTrace(ref Graphics gfx, int vcx,
          SpikeIntervalRecorder series, bool fErase, int kystbase)

        {
            // Erase clears the surface, restarts at row 0 and drops every pending bucket, so
            // nothing queued before the erase is drawn.
            if (fErase)
            {
                simpleScroll1_Paint_Settings(gfx);
                ykstep = 0;
                series.Buckets.Clear();
            }

            int n = series.Buckets.Count;
            if (n == 0) return;

            int yy = ykstep + n;
            // Example: Height 200, kystbase 1, ykstep 190, 20 buckets gives yy 210 over 197, so ni
            // = 210-200+2+1+25 = 38 and ykstep becomes 152.
            if (yy > Height - 2 - kystbase)
            {
                // Shift window


                int ni = yy - Height + 2 + kystbase + kystepHash;
                // The shift never exceeds the rows already drawn, so ykstep stays at or above 0.
                if (ni > ykstep) ni = ykstep;

                ykstep -= ni;


                gfx = ScrollUp(ni, kystbase);
                // Buckets beyond one screen height could never be shown, so the oldest are
                // discarded.
                while (n > Height)
                {
                    series.Buckets.PopOneResponse();
                    n--;
                }

                int x = (int)(boarder * Width);
                if (ni > Height) ni = Height;
                // Redraws the divider over the strip exposed by the scroll.
                gfx.DrawLine(DividerPen, x, Height - ni, x, Height - kystbase);
            }

            double time1 = ChannelHub.AppSession.Channels[virtualStationIndex].Trace.time1;

            int stackIndex = ActiveRecording.StackIndex(virtualStationIndex);

            // Each bucket becomes one row holding its spike ticks and, when stimTime is
            // non-negative, a stimulus tick, all at times relative to the window's time0.
            while (series.Buckets.Count > 0)
            {
                SpikeIntervalRecorder.WindowBucket m = series.Buckets.PopOneResponse();
                if (m != null)
                {
                    for (int ii = 0; ii < m.EventCount; ii++)
                    {
                        int j0 = m.Events[ii].waveformStartIndex;

                        DrawATick(gfx, SpikePen(vcx, j0, stackIndex, false),
                            time1, m.Events[ii].time - m.Window.time0);


                    }
                    if (m.Window.stimTime >= 0.0)
                    {
                        DrawATick(gfx, StimulusPen,
                          time1, m.Window.stimTime - m.Window.time0);
                    }


                }


                ykstep++;

                // Stops once the bottom is passed, leaving the remaining buckets for the next
                // paint.
                if (ykstep > Height - 1)
                {
                    return;
                }

            }

        }
        /// <summary>
        /// Draws the tick (down then up) of the new Data window.
        /// </summary>
        /// <param name="gfx"></param>
        /// <param name="myPen"></param>
        /// <param name="time1"></param>
        /// <param name="time"></param>
        void DrawATick(Graphics gfx, Pen myPen, double time1, double time)
        {
            // Example: time1 1.0, time 0.5, width 400, RasterClock 1 gives 200 + 100 = 300;
            // RasterClock stretches the time axis.
            xp = (float)((time / time1) * Width * ActiveRecording.RasterClock + (boarder * Width));

            if ((xp < 0) || (xp > Width)) return;

            // A three-pixel vertical tick centred on the current row.
            gfx.DrawLine(myPen,
                (int)xp, (ykstep) - 1, (int)xp,
                (ykstep) + 1);
        }
        void SimpleScroll_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            ShowInfo(e.X, e.Y);
        }

        /// <summary>
        /// Shows RasterClock as a base-2 exponent, so a clock of 4 sets the control to 2.
        /// </summary>
        public override void UpdateStimulationNumeric()
        {
            ((ControlRasters)HostControl).softGainUpDown.Value = (int)Math.Round(Math.Log(ActiveRecording.RasterClock, 2));
        }

        public override void ShowInfo(int x, int y)
        {
            if (!HasFocus)
                return;

            if (Visible)
            {
                RTBinfo.Clear();
                RTBinfo.Append("Station  " + ProgramPreferences.BoxIds.AddOffset(virtualStationIndex) + "\r\n" +
                           "Channel " + (vcx + 1) + "\r\n\r\n");
                double from = 0.0;
                double to = ChannelHub.AppSession.Channels[virtualStationIndex].XMax();

                RTBinfo.Append("Time range:\r\n " + Logger.ToString3(from, 2, false) + "s to " + Logger.ToString3(to, 2, false) + "s\r\n\r\n"
                    );

                // Inverts the tick mapping: the offset from the divider times the
                // seconds-per-pixel from TimeBaseDivision gives the time under the cursor.
                double xValue = (x - boarder * Width) * TimeBaseDivision(Width, (to - from), ActiveRecording.RasterClock) + from;

                RTBinfo.Append("X = " + Logger.ToString3(xValue, 2, false) + "s\r\n\r\n");

                ((ControlRasters)HostControl).statusTextBox.Text = RTBinfo.ToString();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.BringToFront();
            // In antidromic mode the click returns here, skipping base.OnMouseDown.
            if ((SelectedMode != ActiveRecording.pMode) && (ChannelHub.ChannelChoice == ChannelHub.StimulusMode.AntiDromic))
            {
                Logger.StaticConsoleMessage("Clicking a plot normally selects that channel as stimulation channel, but we are in antidromic stimulation mode, so stimulation channel will remain the same.");
                return;
            }

            // Makes this plot's box and channel the current stimulation channel, then clears the
            // host's pulse error text.
            ChannelHub.CurrentStimulationChannel(ChannelHub.MuteState.LegacyClickBehavior, -1, ChannelSettings.BoxIndex, ChannelSettings.VirtualChannelIndex);

            ((ControlRasters)HostControl).SetPulseErrors("");

            base.OnMouseDown(e);
        }
    }
}
