/*
 * Draws one channel's signal as a sweeping trace that wraps from the right edge back to the left,
 * and fills the host's status box with readouts from mouse position. Every repaint first runs
 * OnPaintBackground, which pads the sample buffer, resets the sweep position from the count of
 * samples already removed, and draws the centre line. The Paint handler then calls DrawFrame and
 * DrawTrace, which dequeue and plot every buffered sample. Both steps hold graphicsLock, and xPos,
 * lastX, lastY, minY and maxY carry the sweep state from one frame to the next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace App
{
	internal class ChannelTraceControl : ChartControlBase
	{
		/// <summary>
		/// Static, so all instances share the host set last; FieldPotentialsControl casts of it
		/// feed the status box and the Y zoom.
		/// </summary>
		public static UserControl HostControl;
		/// <summary>
		/// lastX and lastY hold the previous plotted pixel, so each frame's polyline joins the last
		/// one and zoomed-out columns know when a pixel has passed.
		/// </summary>
		private int lastX;
		private int lastY;
		/// <summary>
		/// Running extremes of the current pixel column; UpdateTrace resets them to Height and -1
		/// so the first sample replaces both.
		/// </summary>
		private float minY;
		private float maxY;
		private float yMidPoint;
		/// <summary>
		/// Pixel position of the next sample, kept in [0, Width) by wrapping.
		/// </summary>
		private double xPos;
		private float yPos;
		private float yGain;
		/// <summary>
		/// Pixels per sample; at or below minPixelStep the trace is drawn as min/max columns.
		/// </summary>
		private double xStep;
		private bool zoomedOut;
		private readonly ToolTip toolTip = new ToolTip();
		private readonly StringBuilder infoText = new StringBuilder(2048);
		private float minPixelStep = 1;
		/// <summary>
		/// Reused for each polyline to avoid reallocating per frame.
		/// </summary>
		private readonly List<Point> points = new List<Point>();

		public ChannelTraceControl()
		{
			Paint += OnPaintFrame;
			MouseMove += OnTraceMouseMove;
			// The control's checkbox switches recording of this channel.
			OnCheckStateChangedEvent += OnRecordLfpChanged;
			toolTip.BackColor = Color.DarkGray;
			// With Overlay false the background is drawn on the paint Graphics, not the back
			// buffer.
			Overlay = false;
			DoubleBuffered = true;
			ShowSizeGrip = ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.AllowSpikePlotResizing);
			ShowCheckBox = true;
		}

		public override void SetHostControl(UserControl hostControl)
		{
			HostControl = hostControl;
		}

		private void OnRecordLfpChanged(object sender, EventArgs e)
		{
			Station.RecordLfp = IsChecked;
			// Box update runs before the refresh so the redrawn displays see the new flag.
			ChannelHub.UpdateBox(Station.BoxIndex, -1, true);
			ChannelHub.Display.RefreshAll();
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			// Checkbox is recomputed each repaint, so an excluded channel always shows unchecked.
			IsChecked = !Station.Exclude && Station.RecordLfp;

			bool lockTaken = false;
			try
			{
				// Same lock as OnPaintFrame; lockTaken ensures finally releases only a lock
				// actually acquired.
				Monitor.Enter(graphicsLock, ref lockTaken);
				if (true)
				{
					base.OnPaintBackground(e);

					Graphics g = Overlay ? GetBackBufferGraphics() : e.Graphics;
					UpdateTrace(false);
					DrawBackground(g);
				}
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(graphicsLock);
			}
		}

		private void DrawSelectionFrame(Graphics g, Rectangle rect)
		{
			if (ChannelHub.IsBoxSelected(Station.BoxIndex))
			{
				g.DrawRectangle(ChartControlBase.SelectedBoxPen, rect);
			}
			else
			{
				g.DrawRectangle(ChartControlBase.BoxPen, rect);
			}
		}

		public void UpdateTrace(bool clear)
		{
			minY = Height;
			maxY = -1;

			ChannelState stationData = ChannelHub.AppSession.EphysData[Station.BoxIndex, Station.VirtualChannelIndex];

			if (clear)
			{
				Graphics g = GetBackBufferGraphics();

				if (g != null)
					g.FillRectangle(BackgroundBrush, 0, 0, Width, Height);
				stationData.Samples.Clear();
				xPos = lastX = 0;
			}
			else
			{
				// Samples that fill one screen width, e.g. SampleRate 1000 over a TimeRanges value
				// of 2 gives 500.
				double numSamplesInXRange = stationData.Samples.SampleRate / FieldPotentialsControl.TimeRanges[(int)Group.HorizontalZoom];

				int cbi = 0;
				if (stationData.Samples.Count < numSamplesInXRange)
				{
					// With 500 needed and 320 held, 180 empty samples are pushed so the buffer
					// spans a full screen.
					cbi = (int)numSamplesInXRange - stationData.Samples.Count;
					stationData.Samples.PushEmpty(cbi);
				}

				// Samples added but no longer buffered; their pixel offset gives where the sweep
				// should stand.
				long numDumped = stationData.Samples.NumSamplesEverAdded - stationData.Samples.Count;
				xPos = (float)calculateXPos(numDumped);
				lastX = (int)xPos;
			}
		}

		private void DrawBackground(Graphics g)
		{
			Rectangle rect = ClientRectangle;
			// DrawRectangle covers width+1 pixels, so shrinking keeps the right and bottom edges
			// visible.
			rect.Width -= 1;
			rect.Height -= 1;

			if (Station.Exclude)
			{
				g.FillRectangle(BackgroundBrush, rect);
				if (HasStation)
				{
					DrawSelectionFrame(g, rect);
				}
				else
				{
					g.DrawRectangle(Pens.DimGray, rect);
				}
			}
			else
			{
				//draw line along the center of plot.
				float LFPmidPoint = Height/2;
				if (Station.RecordLfp)
				{
					g.DrawLine(ChartControlBase.MidLinePen, 0, LFPmidPoint, Width, LFPmidPoint);
				}
			}
		}

		private void OnPaintFrame(object sender, PaintEventArgs e)
		{
			try
			{
				// Paint exceptions are swallowed by the outer catch so a failed frame does not
				// escape the Paint event.
				bool lockTaken = false;
				try
				{
					Monitor.Enter(graphicsLock, ref lockTaken);
					Graphics g = e.Graphics;
					DrawFrame(g);
				}
				finally
				{
					if (lockTaken)
						Monitor.Exit(graphicsLock);
				}
			}
			catch
			{ }
		}

		///<summary>draw spike plot lines</summary>
		protected override void DrawFrame(Graphics g)
		{
			int boxIndex = Station.BoxIndex;
			int virtualChannelIndex = Station.VirtualChannelIndex;
			Rectangle rect = ClientRectangle;

			if (Station.Exclude == false)
			{
				ChannelState stationData = ChannelHub.AppSession.EphysData[boxIndex, virtualChannelIndex];
				double headstageGainK = ChannelHub.AppSession.Config.GetHeadstageGain(Station);

				Pen pen;

				// Channel pens cycle by modulo, so indices beyond the palette reuse colours.
				if (Station.RecordLfp)
					pen = ChartControlBase.ChannelPens[virtualChannelIndex % ChartControlBase.ChannelPens.Length];
				else
					pen = ChartControlBase.MidLinePen;

				// The buffer is passed by ref and fully dequeued, so each frame consumes what
				// arrived since the last.
				DrawTrace(g, pen, Station.RecordLfp, ref stationData.Samples, (float)headstageGainK, Group.VerticalZoom);
			}

			if (Station.RecordLfp == false || Station.Exclude)
			{
				DrawBorder(g, rect, Pens.DimGray);
			}
			else
			{
				DrawBorder(g, rect, null);
			}

			// Label is the 1-based channel number.
			g.DrawString((virtualChannelIndex + 1).ToString(), ChartControlBase.LabelFont, ChartControlBase.LabelBrush, 3, 2);
		}

		private double calculateXPos(long numDumped)
		{
			// Returns 0 when that ChannelInfo is missing.
			ChannelInfo stationSummary = ChannelHub.AppSession.ChannelInfos[SelectedStationIndex];
			if (stationSummary == null)
			{
				return 0;
			}

			double numSamplesInXRange = stationSummary.AmpSamplingRate / FieldPotentialsControl.TimeRanges[(int)Group.HorizontalZoom];
			double pixelsPerSample = PixelsPerUnit(Width, numSamplesInXRange, 1);

			// Example: Width 400, 0.8 pixels per sample, 1200 removed gives 960 % 400 = 160.
			return (numDumped * pixelsPerSample) % Width;
		}

		protected void DrawTrace(Graphics g, Pen pen, bool anAnalogData, ref RingBuffer<ChannelState.Sample> stationChannelData, float chGainK, double voltageScale)
		{
			// Start time for the clock-drift log written at the end under diagnostic type 3.
			double timeDisplayRangeInMs = Clock.NowMs();

			yMidPoint = Height / 2;
			yGain = (float)PixelsPerUnit(Height, chGainK, voltageScale);

			ChannelInfo stationSummary = ChannelHub.AppSession.ChannelInfos[SelectedStationIndex];
			if (stationSummary == null)
			{
				return;
			}

			double samplingRate = stationSummary.AmpSamplingRate / FieldPotentialsControl.TimeRanges[(int)Group.HorizontalZoom];

			xStep = PixelsPerUnit(Width, samplingRate, 1);

			minPixelStep = 1f;
			points.Clear();
			zoomedOut = xStep <= minPixelStep;

			// numSamplesDumped is the count still buffered, all dequeued below; newSamplesCount is
			// those already removed.
			int numSamplesDumped = stationChannelData.Count;
			long newSamplesCount = stationChannelData.NumSamplesEverAdded - stationChannelData.Count;
			double numSamplesStart = calculateXPos(newSamplesCount);

			if (xPos >= Width)
			{
				xPos -= Width;
				lastX -= Width;
			}

			// Resyncs the sweep when it drifts over a thousandth of a pixel from the
			// removed-sample position.
			if (Math.Abs(numSamplesStart - xPos) > 1e-3)
			{
				xPos = numSamplesStart;
				lastX = (int)numSamplesStart;
			}

			double numSamplesEnd = xPos + numSamplesDumped * xStep;
			// Erases the strip this batch will cover, starting a step behind xPos so the old sweep
			// there disappears.
			g.FillRectangle(BackgroundBrush, (float)Math.Floor(xPos - xStep + 1), 0, (float)(numSamplesEnd - xPos), Height);

			if (Station.RecordLfp)
			{
				g.DrawLine(ChartControlBase.MidLinePen, (float)xPos, yMidPoint, (float)numSamplesEnd, yMidPoint);
			}

			// A strip running past the right edge is also cleared from x = 0 to its wrapped end.
			if (numSamplesEnd >= Width)
			{
				numSamplesEnd %= Width;
				g.FillRectangle(BackgroundBrush, 0, 0, (float)numSamplesEnd, Height);
				if (Station.RecordLfp)
				{
					g.DrawLine(ChartControlBase.MidLinePen, 0, yMidPoint, (float)numSamplesEnd, yMidPoint);
				}
			}
			bool hasSpiked = false;

			// Nothing buffered or ever removed: a flat line stands in for the trace.
			if (numSamplesDumped == 0 && newSamplesCount == 0)
			{
				g.DrawLine(pen, 0, yMidPoint, Width - 1, yMidPoint);
			}
			for (int i = 0; i < numSamplesDumped; ++i)
			{
				var datum = stationChannelData.Dequeue();
				// While more than a screen's worth stays queued, older samples only advance xPos,
				// so a backlog draws only its last screen.
				if (stationChannelData.Count > samplingRate || double.IsNaN(datum.Value))
				{
					xPos += xStep; // treat as a zero sample
					if (xPos >= Width)
						xPos -= Width;
					lastX = (int)xPos;
					continue;
				}

				// Screen Y grows downward, so positive values are subtracted from the midline.
				yPos = yMidPoint - (float)(yGain * datum.Value);
				if (datum.HasSpiked)
				{
					hasSpiked = true;
				}
				// Clamped 3 pixels inside; with Height 100, a yPos of 120 becomes 96.
				if (yPos < 3)
				{
					yPos = 3;
				}
				if (yPos >= Height - 3)
				{
					yPos = Height - 1 - 3;
				}
				if (xPos < 0)
				{
					xPos += xStep;
					lastX = (int)xPos;
					continue;
				}

				// Wrapping mid-batch flushes the points so the polyline never spans the whole
				// width.
				if (xPos >= Width)
				{
					if (points.Count > 1)
					{
						g.DrawLines(pen, points.ToArray());
					}
					points.Clear();
					xPos -= Width;
					lastX = 0;
				}

				if (zoomedOut)
				{
					if (yPos < minY)
					{
						minY = yPos;
					}
					if (yPos > maxY)
					{
						maxY = yPos;
					}
					if ((xPos - lastX) >= minPixelStep)
					{
						// minY - 1 gives a flat column at least one pixel of height; the pair
						// draws the column's min-to-max range.
						points.Add(new Point((int)xPos, (int)minY - 1));
						points.Add(new Point((int)xPos, (int)maxY));
						if (hasSpiked)
						{
							DrawSpikeMarker(g, (float)xPos, (float)xPos);
							hasSpiked = false;
						}
						// Next column starts from the current sample, not the reset values.
						minY = maxY = yPos;
						lastX = (int)xPos;
					}
					xPos += xStep;
				}
				else
				{
					// Joins the batch to last frame's end point, except right after a wrap to the
					// left edge.
					if (points.Count == 0 && xPos >= xStep)
					{
						points.Add(new Point(lastX, lastY));
					}
					points.Add(new Point((int)xPos, (int)yPos));
					if (hasSpiked)
					{
						DrawSpikeMarker(g, lastX, (float)xPos);
						hasSpiked = false;
					}
					lastY = (int)yPos;
					lastX = (int)xPos;
					xPos += xStep;
				}
			}

			if (points.Count > 1)
			{
				g.DrawLines(pen, points.ToArray());
			}

			// White cursor line one pixel ahead of the next sample position.
			int a = (int)xPos + 1;
			g.DrawLine(Pens.White, a, 0, a, Height);

			if ((PlotIndex == 0) && (ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.DiagnosticType) == 3))
			{
				double now = Clock.NowMs();
				if (stationSummary != null)
				{
					ChannelHub.AppSession.EphysData.LogClockDrift(stationSummary.DeviceId, now - timeDisplayRangeInMs, false);
				}
			}
		}

		private void DrawSpikeMarker(Graphics g, float start, float endd)
		{
			// When endd < start the span has wrapped, so top and bottom ticks are drawn in two
			// pieces.
			if (endd >= start)
			{
				g.DrawLine(ChartControlBase.SpikeMarkerPen, start, 2, endd + 1, 2);
				g.DrawLine(ChartControlBase.SpikeMarkerPen, start, Height - 2, endd + 1, Height - 2);
			}
			else
			{
				g.DrawLine(ChartControlBase.SpikeMarkerPen, start, 2, Width, 2);
				g.DrawLine(ChartControlBase.SpikeMarkerPen, start, Height - 2, Width, Height - 2);
				g.DrawLine(ChartControlBase.SpikeMarkerPen, 0, 2, endd + 1, 2);
				g.DrawLine(ChartControlBase.SpikeMarkerPen, 0, Height - 2, endd + 1, Height - 2);
			}
		}

		public override void OnSelectionChanged()
		{
			// Applies the host's vertical zoom for this channel's box.
			if (Station == null)
				return;
			((FieldPotentialsControl)HostControl).ApplyYZoom(Station.BoxIndex);
		}

		public void UpdateInfoText(double v)
		{
			if (Visible)
			{
				infoText.Clear();
				ChannelState stationData = ChannelHub.AppSession.EphysData[Station.BoxIndex, Station.VirtualChannelIndex];
				long numDumped = stationData.Samples.NumSamplesEverAdded - stationData.Samples.Count;
				double startPos = calculateXPos(numDumped);
				// Shows the sweep's offset from its computed start, the given value, and one
				// sample's pixel width.
				infoText.Append((xPos - startPos).ToString() + "\r\n" + v + "\r\n" + calculateXPos(1));
				((FieldPotentialsControl)HostControl).StatusTextBox.Text = infoText.ToString();
			}
		}

		public override void ShowInfoAt(int x, int y)
		{
			if (!HasStation) return;
			if (Visible)
			{
				infoText.Clear();
				// Half the height is the zero line for the Y readout.
				int height = Height / 2;
				double spikeThresholdNegativeVoltage = ChannelHub.AppSession.Config.GetHeadstageGain(Station);
				infoText.Append("Station  " + ProgramPreferences.FirstBoxId.AddOffset(Station.BoxIndex) + "\r\nChannel " + (Station.VirtualChannelIndex + 1) + "\r\n");

				if (Station.Exclude)
				{
					infoText.Append("\r\nExcluded. Will not record or display.");
				}
				else
				{
					double timeDisplayRange = ChannelHub.AppSession.ChannelInfos[SelectedStationIndex].DisplayTimeBase / FieldPotentialsControl.TimeRanges[(int)Group.HorizontalZoom];
					MiteVex.DataStructures.ReferenceID reference = Station.CrosspointReference;

					if (reference == MiteVex.DataStructures.ReferenceID.AnimalGround)
					{
						infoText.Append("Reference: Animal Ground\r\n\r\n");
					}
					else if (reference == MiteVex.DataStructures.ReferenceID.DedicatedReferenceWire)
					{
						infoText.Append("Reference: Dedicated Reference Line\r\n\r\n");
					}
					else
					{
						MiteVex.DataStructures.PhysicalUnitInfo physUnit = ChannelHub.AppSession.Config.Crosspoints.GetUnit(Station, reference);

						// Value 0 reads Secondary, CrossPoint2 Tertiary; others print the enum
						// value two higher plus "th".
						if ((int)reference == 0)
							infoText.Append("Reference: Secondary ");
						else if (reference == MiteVex.DataStructures.ReferenceID.CrossPoint2)
							infoText.Append("Reference: Tertiary ");
						else
							infoText.Append("Reference: " + (MiteVex.DataStructures.ReferenceID)((int)reference + 2) + "th ");

						if (physUnit == null)
						{
							infoText.Append("(unassigned)\r\n\r\n");
						}
						else
						{
							MiteVex.DataStructures.VirtualUnitInfo virtUnit = ChannelHub.AppSession.Config.GetVirtualUnit(physUnit);
							if (virtUnit != null)
							{
								infoText.Append("(" + (virtUnit.VirtualChannelIndex + 1) + ")\r\n\r\n");
							}
						}
					}

					infoText.Append("Display time range: " + Logger.FormatNum(timeDisplayRange, 1, false) + "s\r\n\r\n");

					// Example: Height 200, y 50 gives 50 pixels above zero times units per pixel.
					double yCoordToDisplay = ((height - y) * UnitsPerPixel(Height, spikeThresholdNegativeVoltage, Group.VerticalZoom));
					double xCoordToDisplay = x * UnitsPerPixel(Width, timeDisplayRange, 1);

					// Displayed range is plus or minus half the headstage gain over the vertical
					// zoom.
					infoText.Append("Display voltage:\r\n" + Logger.FormatNum(-spikeThresholdNegativeVoltage / 2 / Group.VerticalZoom, 1, false) + "V to " +
						Logger.FormatNum(spikeThresholdNegativeVoltage / 2 / Group.VerticalZoom, 1, false) + "V\r\n\r\nX = " +
						Logger.FormatNum(xCoordToDisplay, 2, false) + "s\r\nY = " + Logger.FormatNum(yCoordToDisplay, 2, false) + "V\r\n\r\n");
				}

				((FieldPotentialsControl)HostControl).StatusTextBox.Text = infoText.ToString();
			}
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			// Only the left button shows the readout on press.
			if (e.Button != MouseButtons.Left)
				return;

			ShowInfoAt(e.X, e.Y);
			base.OnMouseDown(e);
		}

		private void OnTraceMouseMove(object sender, MouseEventArgs e)
		{
			// Excluded channels give no hover readout.
			if (Station.Exclude)
				return;

			ShowInfoAt(e.X, e.Y);
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			Cursor = Cursors.Arrow;

			if (e.Button == MouseButtons.Right)
			{
				Point pos = new Point(e.X, e.Y);
				// Under Mono, Show leaves the menu's SourceControl null: its Tag names the clicked panel.
				if(Group.PageContextMenu != null)
				{
					Group.PageContextMenu.Tag = this;
					Group.PageContextMenu.Show(this, pos);
				}
			}
			base.OnMouseUp(e);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			// Hides the tooltip so it does not linger after the pointer leaves.
			toolTip.Hide(this);
			Cursor = Cursors.Arrow;
			base.OnMouseLeave(e);
		}
	}
}
