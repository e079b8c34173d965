/*
 * Draws one spike-recording channel as a panel and lets the user drag its detection threshold and
 * two time cursors with the mouse. Painting reads the channel's configuration and latest sample
 * buffers from ChannelHub.AppSession. It then layers the midline, an optional grid, the traces,
 * threshold and cursor lines, status marks and text labels; which layers appear depends on the
 * static ActiveView, which the code casts to ControlUSV or SpikesControl. Mouse handlers turn
 * pixels into volts or sample indices with the inverse of the painter's scales, write the result
 * to BoundObject and request a redraw. A drag starts in HandleMouseDown, updates in
 * HandleMouseMove and ends in OnMouseUp or OnMouseLeave, which reset the shared drag flags and
 * notify the notebook form.
 */
using System;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;

using ClassLibraryShared;
using MiteVex.DataStructures;

namespace App
{
	internal class TraceChannelControl : ChartControlBase
	{
		/// <summary>
		/// Static, so one SetActiveView call on any panel switches the view for every panel of this
		/// type. Painting and ShowInfo test for ControlUSV and cast any other view to
		/// SpikesControl, which throws if it is neither.
		/// </summary>
		public static UserControl ActiveView;
		private bool draggingThreshold = false;
		/// <summary>
		/// Pixel tolerance for grabbing a marker, applied to Y for the threshold line and to X for
		/// time cursors: a threshold drawn at y=40 is grabbed for mouse Y from 35 to 45.
		/// </summary>
		const int MARKER_SELECT_DELTA_Y = 5;
		/// <summary>
		/// Reused vertex buffers for DrawEphysTrace, one for Graphics.DrawLines and one for GDI
		/// Polyline, so arrays are reallocated only when the vertex count requires it.
		/// </summary>
		Point[] ephysPoints;
		GDI.POINT[] ephysWinPoints;
		/// <summary>
		/// When true, each trace is drawn as steps: an extra vertex at every new X carrying the
		/// previous Y, giving 2*samples-1 vertices.
		/// </summary>
		private bool showInterpolatedPlot;
		/// <summary>
		/// Indexes 0 and 1 match BoundObject.TimeCursor[0] and [1]; HandleMouseDown sets at most
		/// one, and mouse up or leave clears both.
		/// </summary>
		private readonly bool[] isDraggingTimeCursors = new bool[2];
		private readonly ToolTip thresholdTooltip = new ToolTip();
		private readonly StringBuilder sbInfo = new StringBuilder(2048);
		/// <summary>
		/// -1 means no tooltip position is recorded yet, so the first move of a drag always shows
		/// the tooltip; after that it is reshown only when the mouse position changes.
		/// </summary>
		private int lastThresholdTooltipMouseX = -1;
		private int lastThresholdTooltipMouseY = -1;
		public TraceChannelControl()
		{
			this.Paint += this.OnPaint;
			this.MouseMove += this.HandleMouseMove;
			this.MouseDown += this.HandleMouseDown;
			// Unchecking the panel's box marks the channel excluded in the session config;
			// OnPaintBackground later rereads the box state from the channel.
			OnCheckStateChangedEvent +=this.HandleOnCheckStateChangedEvent;

			thresholdTooltip.BackColor = Color.DarkGray;
			thresholdTooltip.AutomaticDelay = 200;
			thresholdTooltip.UseFading = false;

			base.ShowSizeGrip = ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.AllowSpikePlotResizing);
			base.ShowCheckBox = true;
		}


		public override void SetActiveView(UserControl callingForm)
		{
			ActiveView = callingForm;
		}

		private void HandleOnCheckStateChangedEvent(object o, EventArgs e)
		{
			// Checked means included: IsChecked false sets exclude to true.
			ChannelHub.AppSession.Config.SetExcludeChannel(this.BoundObject, !IsChecked);
		}


		protected override void OnPaintBackground(PaintEventArgs e)
		{
			// The checkbox is resynced from the channel on each background paint, so it is checked
			// only when the channel is not excluded and records spikes.
			IsChecked = !this.BoundObject.Exclude && this.BoundObject.RecordSpikes;
			if (ActiveView == null)
			{ 
				base.OnPaintBackground(e);
			}
			else
			{
				if (ActiveView.GetType() == typeof (ControlUSV))
				{
					base.Overlay = false;
				}
				else
				{
					// In the spike view, Overlay follows the thresholded checkbox; the cluster
					// view never overlays.
					base.Overlay = ((SpikesControl)ActiveView).ShowThresholdedCheckBox.Checked;
				}
				// Double buffering is switched off whenever Overlay is on.
				DoubleBuffered = !Overlay;
				base.OnPaintBackground(e);
			}
		}


		/// <summary>
		/// Upper-left corner is the point (0,0).  positive Y is down 
		/// and positive X is to the right.
		/// </summary>
		private void OnPaint(Object sender, PaintEventArgs e)
		{
			float spacingY = 0;
			float spacingX = 0;
			bool filtered = false;
			if (ActiveView == null)
			{
				// Without an active view there is nothing to choose the layout from, so nothing is
				// drawn.
				return;
			}
			bool isCluster = ActiveView.GetType() == typeof (ControlUSV);
			// X grid lines need the active view's grid checkbox and are drawn only on a paint
			// where backgroundJustErased is set.
			bool DrawXGridLines_ = isCluster ?
				((ControlUSV) ActiveView).ShowGridCheck.Checked && backgroundJustErased :
				((SpikesControl) ActiveView).ShowGridCheckBox.Checked && backgroundJustErased;
			double ephysRange = ChannelHub.AppSession.Config.GetEphysRange(this.BoundObject);
			// Vertical span for the grid: ephys range over the maximum acquisition voltage; e.g.
			// range 10 with maximum 5 gives 2, matching the -1 V to 1 V label from FormatYRange.
			double sampleRange = ephysRange /ActiveRecording.EphysAcquisitionMaxAnalogVoltage;
            // The spike view always treats ephys data as available; only the cluster view asks
            // ChannelHub.
            bool ephysAvailable = isCluster ?
                ChannelHub.EphysIsAvailable : true;

			int virtualIndex = this.BoundObject.VirtualChannelIndex;

			Graphics vc = e.Graphics;
			double timeBefore = Clock.GetPreciseTime();

			// Tell windows to let other tasks preempt this
			Thread.CurrentThread.Priority = ThreadPriority.Lowest;

			// These are needed for all drawing, so get them once
			ChannelInfo UnitAtStation =
				ChannelHub.AppSession.StationData[BoxStation];
			bool debugGraphics = ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.DebugGraphics);
			if (UnitAtStation != null)
			{
                // With DebugGraphics on, stations whose StationDataIndex exceeds 4 are skipped
                // entirely.
                if (!debugGraphics || !(UnitAtStation.StationDataIndex > 4))
				{

					ChannelState EphysStreamData =
						ChannelHub.AppSession.EphysData[BoxStation, virtualIndex];

					System.Drawing.Rectangle rect = this.ClientRectangle;
					// Shrinks the rectangle by one pixel so DrawRectangle's right and bottom edges
					// fall inside the client area.
					rect.Width -= 1;
					rect.Height -= 1;

					// An excluded channel in the spike view gets only a gray frame; this return
					// also skips the channel label and the paint-time diagnostics at the end.
					if (this.BoundObject.Exclude && !isCluster)
					{
						DrawBoxAroundPanel(vc, rect, Pens.DimGray);
						return;
					}
					if (ChannelHub.AppSession.Config.IsChannelInvertedForDisplay(BoundObject))
					{
						// It's inverted for display, so don't draw, since this is misleading
						if (backgroundJustErased)
						{
							DrawInvertedUnitBox(vc);
						}
					}
					else
					{
						float halfOfEphysHeight = Height / 2;
						// Holds the thresholded-overlay checkbox state and is false in the cluster
						// view; it picks DrawEphysTrace over DrawTrace and enables the alignment
						// and time-cursor lines.
						bool DrawYGridLines = isCluster ? false :
							((SpikesControl) ActiveView).ShowThresholdedCheckBox.Checked;

						int lastXPosition;
						if (backgroundJustErased)
						{
							vc.DrawLine(MidlinePen, 0f, halfOfEphysHeight, (float)Width, halfOfEphysHeight);
							if (DrawYGridLines)
							{
								// Vertical marker at the alignment sample, scaled the same way as
								// the time cursors, so a cursor value of 0 lands on this line.
								lastXPosition = (int)(UnitAtStation.Sampling.AlignmentSampleNumber * time(Width, ChannelHub.AppSession.StationData[BoxStation].Sampling.AnalogSamples, 1d));
								vc.DrawLine(MidlinePen, lastXPosition, 0, lastXPosition, Height);
							}
						}
						// A channel is drawn dimmed when it is not a neuron recording and does not
						// record all filtered samples; its grid lines are also skipped.
						filtered = !ChannelHub.AppSession.Config.IsNeuronRecording(BoundObject) 
									  && !BoundObject.RecordAllFilteredSamples;
						bool notRecording = !BoundObject.RecordSpikes
										  && !BoundObject.RecordAllFilteredSamples;
						if (DrawXGridLines_)
						{
							// In overlay mode this is the preview length, otherwise the clip
							// window.
							float spacingTime = (float)GetVisibleTimeEnd();
							// Large displays or panels wider than 600 pixels ask for denser grids:
							// 5 Y and 7 X divisions instead of 2 and 3.
							bool majorGridLines = ActiveRecording.LargeDisplay ||
                                                  Width > 600;
							spacingY = (float) Gridlines.GetGridSpacing((decimal) sampleRange,
																		majorGridLines ? 5 : 2);
							spacingX = (float) Gridlines.GetGridSpacing((decimal) spacingTime,
																		majorGridLines ? 7 : 3);
                            // Converts grid spacing from data units to pixels; e.g. spacing 0.5
                            // over a visible span of 2 on a 400-pixel panel gives 100 pixels.
                            float gridSpacingX = spacingX * Width / spacingTime;
                            float gridSpacingY =
                                (float)(spacingY * Height / sampleRange);
                            float phaseX;
                            // In overlay mode time starts at minus the pre-trigger, so the X grid
                            // is phase-shifted to keep a line at time zero.
                            if (IsOverlayActive()) {
                                phaseX = (float)(-GetVisibleTimeStart() *
                                            time(Width, spacingTime, 1d));
                            }
                            else {
                                phaseX = 0;
                            }

							if (!filtered)
							{
								Gridlines.DrawGridLines(
										Height,
										0,
										Width,
                                        vc, Gridlines.GridPen,
                                        gridSpacingX,
                                        gridSpacingY,
                                        phaseX,
                                        halfOfEphysHeight);
							}
						}
						if (EphysStreamData != null)
						{
							// DRAW THE TRACE ^_^
							if (DrawYGridLines)
							{
								if (EphysStreamData.NumSamples > 0) { // It's possible to change channels and the plot not be ready
									DrawEphysTrace(
										vc,
										virtualIndex,
										filtered,
										EphysStreamData.NumSamples,
										ref EphysStreamData.SampleVoltage,
										ref EphysStreamData.RawEphysValues,
										ephysRange,
										ActiveRecording.EphysAcquisitionMaxAnalogVoltage);
								}
							}
							else
							{
								// Trace colour is chosen per well: e.g. virtual index 9 with 4
								// channels per well is well 2, and the index wraps modulo the
								// palette length.
								int wellNum = virtualIndex / ActiveRecording.GetVirtualChannelsPerWell(BoxStation);
								bool accepted;
								System.Drawing.Pen pPen;
                                if (isCluster) {
                                    // In the cluster view a spike counts as accepted whenever
                                    // ephys data is unavailable.
                                    accepted = ephysAvailable ? EphysStreamData.AcceptedSpike : true;
                                    pPen = filtered || !accepted ?
                                        DimPen : AcceptedSpikePens[wellNum % SpikeColorsAllCells.Length];
                                }
                                else {
                                    accepted = EphysStreamData.AcceptedSpike;
                                    if (filtered) {
                                        pPen = DimPen;
                                    }
                                    else if (accepted) {
                                        pPen = AcceptedSpikePens[wellNum % SpikeColorsAllCells.Length];
                                    }
                                    else {
                                        pPen = SpikeColorsAllCells[wellNum % SpikeColorsAllCells.Length];
                                    }
                                }
								DrawTrace(vc, pPen,
									0, EphysStreamData.NumPoints, 0,
									UnitAtStation.Sampling.TraceSamples, UnitAtStation.Sampling.TraceSamples,
									(float)ephysRange, ActiveRecording.EphysAcquisitionMaxAnalogVoltage,
									0, false, HasDaq, false, 1d, 0);
							}
							EphysStreamData.NewData = false;
							if (!debugGraphics && backgroundJustErased)
							{
								// draw threshold
								double line = time(Height, ephysRange, ActiveRecording.EphysAcquisitionMaxAnalogVoltage) *
									((SortInformationGeneric)BoundObject).ThresholdVoltage;
								if (ephysAvailable) {
									// The clamp keeps the line at least 3 pixels inside the panel,
									// which IsMouseOnThreshold reproduces so the line is grabbed
									// where it is drawn.
									int yEphys = ConstrainToWindowHeight(
										(int) (halfOfEphysHeight - line), Height);
									vc.DrawLine(
										filtered ? DimPen :
										MarkerPens[ChannelHub.UseGxData ? 2 : 0],
										0, yEphys, Width, yEphys);
									// The cluster view also draws the mirror line below the
									// midline, for minus the threshold.
									if (isCluster)
									{
										yEphys = ConstrainToWindowHeight((int)(halfOfEphysHeight + line), Height);
										vc.DrawLine(
											filtered ? DimPen :
											MarkerPens[ChannelHub.UseGxData ? 2 : 0], 
                                            0, yEphys, Width, yEphys);
									}
								}

								if (DrawYGridLines && this.BoundObject.RecordSpikes)
								{
									// vertical lines  (marker lines)
									for (int i = 0; i < 2; ++i)
									{
										// Cursor X is the cursor sample plus the alignment sample,
										// scaled by time(Width, AnalogSamples, 1d);
										// HandleMouseMove applies the inverse. The clamp is given
										// Width here, so X stays within 3..Width-4.
										int xEphys = ConstrainToWindowHeight((int)(time(Width, UnitAtStation.Sampling.AnalogSamples, 1d) * 
                                                           (this.BoundObject.TimeCursor[i] + ChannelHub.AppSession.StationData[BoxStation].Sampling.AlignmentSampleNumber)), Width); 
										vc.DrawLine(this.BoundObject.Disabled ?
													DimPen : MarkerPens[i], xEphys, 0, xEphys, Height);
									}
								}
							}

							// A channel that records neither spikes nor filtered samples is
							// crossed out with two diagonals.
							if (notRecording && backgroundJustErased)
							{
								vc.DrawLine(DimPen, 0, 0, Width, Height);
								vc.DrawLine(DimPen, 0, Height, Width, 0);
							}
							
							if (EphysStreamData.ShowBox)
							{
								// Box around active channel
								if (ChannelHub.IsClusterInSortSet(this.BoundObject.BoxIndex))
								{
									vc.DrawRectangle(SortedBoxPen, rect);
								}
								else
								{
									// Just an unsorted cell
									vc.DrawRectangle(UnsortedBoxPen, rect);
								}
							}
						}
					}
					
					if (backgroundJustErased)
					{
						DrawBoxAroundPanel(vc, rect, filtered ? System.Drawing.Pens.DimGray : null);
					}
					if (backgroundJustErased)
					{
						// One-based channel number in the top-left corner.
						vc.DrawString((virtualIndex + 1).ToString(),
											  SmallFont, LeftJustify, 3f, 2f);
					}

					// Range labels appear only on the panel showing the main view's selected
					// stream, or on every panel when LargeDisplay is set.
					if (this.BoundObject.VirtualChannelIndex ==
						   ChannelHub.AppSession.Config.GetMainViewStreamSubToDisplay(BoxStation) ||
						ActiveRecording.LargeDisplay)
					{
						// Plot info on the panel showing the data on the selected channel
						if (backgroundJustErased)
						{
							// Grid spacing labels replace the range labels when the X grid is on;
							// spacingX stays 0 if the grid branch did not run.
							if (DrawXGridLines_ && spacingX > 0)
							{
								vc.DrawString("X grid " + Logger.FormatDouble(spacingX, 0, true) + "s",
								SmallFont,
								LeftJustify, 2f,
								(float)(Height - SmallFont.Height * 3));
								vc.DrawString("Y grid " + Logger.FormatDouble(spacingY, 0, true) + "V",
									SmallFont,
									LeftJustify, 2f,
									(float)(Height - SmallFont.Height * 3 / 2));
							}
							if (!DrawXGridLines_)
							{
								vc.DrawString("X: " + FormatXRange(),
													SmallFont,
													LeftJustify, 2f,
													(float)(Height - SmallFont.Height * 3));
								vc.DrawString("Y: " + FormatYRange(),
									   SmallFont,
									   LeftJustify, 2f,
									   (float)(Height - SmallFont.Height * 3/2));
							}
						}
					}
				}
			}

			// Paint duration since timeBefore is recorded once per station, for channel 0, when
			// DiagnosticType is 3.
			if (virtualIndex == 0 &&
				ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.DiagnosticType) == 3)
			{
				double timeAfter = Clock.GetPreciseTime();
				ChannelHub.AppSession.EphysData.SetPaintTimes(UnitAtStation._ChannelData, timeAfter - timeBefore,
																  false);
			}
		}


		private void DrawEphysTrace(Graphics vc, int virtualIndex, bool filtered, int pointsToPlot,
									ref double[][] pData, ref short[] RawDataVoltages,
									double ephysRange, double maxVoltageRange)
		{
			int samples = ChannelHub.AppSession.StationData[BoxStation].Sampling.AnalogSamples;
			int halfOfEphysHeight = Height / 2;
			// Volts-to-pixels scale, the same one the threshold line uses, so traces and threshold
			// share units.
			float convFac = (float)time(Height, ephysRange, maxVoltageRange);
			float convX = (float)time(Width,  samples, 1d);
			float piecePageSize = convX / 2f;
			int lastLinesToDraw = 0;
			int currentLinesPerChannel = 20;
			int totalLinesPerChannel = 0;
			bool useWindowsLineDraw = ActiveRecording.UseWindowsLineDraw;
			// Vertex count per trace: 64 samples give 64 vertices, or 127 in step mode; Math.Max
			// keeps it at 0 when there are no samples.
			int clipVertices = showInterpolatedPlot ? Math.Max(samples * 2 - 1, 0) : samples;

			if (useWindowsLineDraw)
			{
                // Polyline takes an explicit count, so a larger buffer can be kept; DrawLines
                // draws every element, so ephysPoints must match the count exactly.
                if (ephysWinPoints == null || ephysWinPoints.Length < clipVertices)
                {
                    ephysWinPoints = new GDI.POINT[clipVertices];
                }
			}
			else
			{
                if (ephysPoints == null || ephysPoints.Length != clipVertices)
                {
					ephysPoints = new Point[clipVertices];
				}
			}

			if (useWindowsLineDraw)
			{
				// The HDC stays acquired for the whole loop and is released after it, so no
				// Graphics drawing on vc may happen in between.
				dc = vc.GetHdc();
				hpen = IntPtr.Zero;
			}

			// Transparent acts as "keep the current pen": a new GDI pen is created for each trace
			// whose pen colour is anything else.
			Color spawningColorBlack = Color.Transparent;
			int channelsPerWell = ActiveRecording.GetVirtualChannelsPerWell(BoxStation);
			for (int j = 0; j < pointsToPlot; ++j)
			{
				// Traces are counted separately by whether their raw value is zero.
				int iRawDataVoltage = RawDataVoltages[j];
				if (iRawDataVoltage == 0)
				{
					lastLinesToDraw++;
				}
				else
				{
					totalLinesPerChannel++;
				}
				Pen pen =
					ColorOfWaveform(virtualIndex, iRawDataVoltage, 
                                    channelsPerWell, filtered);
				// Drawing stops for good once either count passes 20: the 21st trace of either
				// kind and every later trace are skipped, because the counters only grow.
				if (lastLinesToDraw <= currentLinesPerChannel && totalLinesPerChannel <= currentLinesPerChannel)
				{
					if (useWindowsLineDraw)
					{
						// Change the color and width of the pen if needed
						if (pen.Color != spawningColorBlack)
						{
							if (hpen != IntPtr.Zero)
							{
								// We have to free it before we create it with the new width
								// Select the new pen into the DC and get the old pen out
								GDI.DeleteObject(GDI.SelectObject(dc, _oldpen));
							}
							hpen = GDI.CreatePen(GDI.PenStyle.PS_GEOMETRIC, (int)pen.Width,
												 (uint)ColorTranslator.ToWin32(pen.Color));
							// _oldpen receives the DC's previous pen so it can be reselected
							// before the created pen is deleted.
							_oldpen = GDI.SelectObject(dc, hpen);
						}
					}
					else
					{
						_oldpen = IntPtr.Zero;
					}

					// X starts at a fifth of a sample step and advances one step per sample: with
					// a step of 2 pixels, samples land at 0.4, 2.4, 4.4, truncated to 0, 2, 4.
					piecePageSize = convX / 5f;
					float yPrev = 0;
					int countPts = 0;
					for (int i = 0; i < samples; ++i)
					{
						// Volts to pixels about the midline, clamped to rows 0..Height-1.
						float y = halfOfEphysHeight - (float)(convFac * pData[j][i]);
						if (y < 0) y = 0;
						if (y >= Height) y = Height - 1;
						if (i > 0) piecePageSize += convX;

						if (useWindowsLineDraw)
						{
							// Step mode inserts a vertex at the new X with the previous Y, so each
							// sample is joined by a horizontal then a vertical segment.
							if (i > 0 && showInterpolatedPlot)
							{
								ephysWinPoints[countPts].X = (int) piecePageSize;
								ephysWinPoints[countPts++].Y = (int) yPrev;
							}
							ephysWinPoints[countPts].X = (int) piecePageSize;
							ephysWinPoints[countPts++].Y = (int) y;
						}
						else
						{
							if (i > 0 && showInterpolatedPlot)
							{
								ephysPoints[countPts].X = (int)piecePageSize;
								ephysPoints[countPts++].Y = (int)yPrev;
							}
							ephysPoints[countPts].X = (int)piecePageSize;
							ephysPoints[countPts++].Y = (int)y;
						}
						yPrev = y;
					}
					if (useWindowsLineDraw)
					{
						GDI.Polyline(dc, ephysWinPoints, showInterpolatedPlot ? samples * 2 - 1 : samples);
					}
					else if (ephysPoints.Length >= 2)
					{
						// DrawLines needs at least two points.
						vc.DrawLines(pen, ephysPoints);
					}
				}
			}
			if (useWindowsLineDraw)
			{
				// Reselects the original pen, deletes the last created pen and releases the HDC.
				GDI.DeleteObject(GDI.SelectObject(dc, _oldpen));
				vc.ReleaseHdc();
			}
		}


		public bool IsOverlayActive()
		{
			// Time cursors and the shifted time axis exist only in the spike view's overlay mode.
			if (ActiveView.GetType() == typeof (ControlUSV)) return false;
			return ((SpikesControl)ActiveView).ShowThresholdedCheckBox.Checked;
		}

		public double GetVisibleTimeEnd()
		{
			if (IsOverlayActive())
			{
				return ChannelHub.AppSession.StationData[BoxStation].GetEphysUsecPreview();
			}
			return ChannelHub.AppSession.StationData[BoxStation].GetEphysClipWindowUsec();
		}
        public double GetVisibleTimeStart() {
            if (IsOverlayActive()) {
                // The overlay time axis starts before the trigger: with pre-trigger 1 and preview
                // 3, the start is -1 and the span is 2.
                return 0d - ChannelHub.AppSession.StationData[BoxStation].GetEphysPreTriggerUsec();
            }
            return 0d;
        }
        public double GetVisibleTimeSpan() {
            if (IsOverlayActive()) {
                return ChannelHub.AppSession.StationData[BoxStation].GetEphysUsecPreview() -
                       ChannelHub.AppSession.StationData[BoxStation].GetEphysPreTriggerUsec();
            }
            return ChannelHub.AppSession.StationData[BoxStation].GetEphysClipWindowUsec();
        }

		public string FormatXRange()
		{
			if (IsOverlayActive())
			{
				return Logger.FormatDouble(GetVisibleTimeStart(), 0, false) + "s to " + Logger.FormatDouble(GetVisibleTimeSpan(), 0, false) + "s";
			}
			return "0 to " + Logger.FormatDouble(GetVisibleTimeSpan(), 0, false) + "s";
		}
		public string FormatYRange()
		{
			double ephysRange = ChannelHub.AppSession.Config.GetEphysRange(this.BoundObject);
			// The voltage range is symmetric about the midline, half the ephys range on each side,
			// in volts of the maximum acquisition voltage.
			return Logger.FormatDouble(-ephysRange / 2 / ActiveRecording.EphysAcquisitionMaxAnalogVoltage, 1, false) +
					"V to " + 
					Logger.FormatDouble(ephysRange / 2 / ActiveRecording.EphysAcquisitionMaxAnalogVoltage, 1, false) + "V\r\n\r\n";
		}

		public override void ShowInfo(int x, int y)
		{
			// Without a DAQ neither the status text nor the range boxes are updated.
			if (!HasDaq)
			{
				return;
			}

			bool isCluster = ActiveView.GetType() == typeof(ControlUSV);
			if (Visible)
			{
				sbInfo.Clear();

				int halfOfEphysHeight = Height / 2;
				double ephysRange = ChannelHub.AppSession.Config.GetEphysRange(this.BoundObject);

				sbInfo.Append("Station  " + ProgramPreferences.FirstBoxId.AddOffset(BoundObject.BoxIndex) +
				              "\r\nChannel " + (BoundObject.VirtualChannelIndex + 1) + "\r\n");

				if (BoundObject.Exclude)
				{
					sbInfo.Append("\r\nExcluded.  Will not record or display.");
				}
				else
				{
					sbInfo.Append("Reference: " + ChannelHub.AppSession.Config.GetChannelReference(BoundObject) +
					              "\r\n\r\n");
					// Besides the status text, this refreshes the active view's time and voltage
					// range boxes.
					if (isCluster) {
						((ControlUSV)ActiveView).TimeRangeBox.Text = FormatXRange();
					}
					else {
						((SpikesControl)ActiveView).TimeRangeTextBox.Text = FormatXRange();
					}
					if (isCluster) {
						((ControlUSV)ActiveView).VoltageRangeBox.Text = FormatYRange();
					}
					else {
						((SpikesControl)ActiveView).VoltageRangeTextBox.Text = FormatYRange();
					}
                    // Inverts the paint mapping: the midline row gives 0 V and rows above it give
                    // positive volts.
                    double mouseYVoltage = ((double)halfOfEphysHeight - (double)y) * inverseTime(Height,ephysRange,ActiveRecording.EphysAcquisitionMaxAnalogVoltage);
                    // X is scaled over the visible end time, then offset by the visible start.
                    double mouseXTime = x * inverseTime(Width,GetVisibleTimeEnd(),1d) + GetVisibleTimeStart();

					sbInfo.Append("Mouse position:\r\nX = " + Logger.FormatDouble(mouseXTime, 2, false) + "s\r\n"
						+ "Y = " +
                        Logger.FormatDouble(mouseYVoltage, 2, false) + "V\r\n\r\n");
					sbInfo.Append("Acquisition frequency:\r\n" +
						Clock.FormatSamplingFrequency(BoxStation));
				}
				if (isCluster) {
					((ControlUSV)ActiveView).StatusBox.Text = sbInfo.ToString();
				}
				else {
					((SpikesControl)ActiveView).StatusTextBox.Text = sbInfo.ToString();
				}
			}
		}


		/// <summary>
		/// Clicking the mouse down changes which channel is selected
		/// </summary>
		private void HandleMouseDown(Object sender, MouseEventArgs e)
		{
			if (e.Button != MouseButtons.Left)
			{
				return;
			}
			// Any left click first makes this channel the selected one; excluded channels only
			// update the info text and never start a drag.
			ChannelHub.SelectChannel(ChannelHub.MuteState.Unchanged, -1, BoundObject.BoxIndex, BoundObject.VirtualChannelIndex);
			if (BoundObject.Exclude)
			{
				ShowInfo(e.X, e.Y);
			}
			else
			{
				this.BringToFront();

				// The threshold is tested before the time cursors, so where both are under the
				// mouse the threshold drag wins.
				if (IsMouseOnThreshold(BoundObject, e.Y))
				{
					draggingThreshold = true;
					ShowInfo(e.X, e.Y);
				}
				else
				{
					int pos;
					if (IsMouseOnTimeCursor(BoundObject, e.X, out pos))
					{
						// found a time cursor
						isDraggingTimeCursors[pos] = true;
						ShowInfo(e.X, e.Y); // update label
						return;
					}
				}
				ShowInfo(e.X, e.Y); // update label
			}
		}



		/// <summary>
		/// Threshold is dragged upon mouse was clicked on it.
		/// </summary>
		private void HandleMouseMove(Object sender, MouseEventArgs e)
		{
			// Excluded channels ignore mouse moves entirely, including the ShowInfo update.
			if (BoundObject.Exclude) return;
			// While dragging, the threshold follows the mouse by inverting the paint mapping: at
			// Height/2 it becomes 0 V, and above the midline it is positive.
			if (draggingThreshold)
			{
				((SortInformationGeneric)BoundObject).ThresholdVoltage =
					inverseTime(Height,ChannelHub.AppSession.Config.GetEphysRange(this.BoundObject),ActiveRecording.EphysAcquisitionMaxAnalogVoltage) *
					(Height / 2 - e.Y);
				InvalidateEraseRedraw();
				// The tooltip is reshown only when the mouse moved, using the stored last
				// position.
				if (e.X != lastThresholdTooltipMouseX || e.Y != lastThresholdTooltipMouseY)
				{
					thresholdTooltip.Show("Threshold voltage: " +
						Logger.FormatDouble(((SortInformationGeneric)BoundObject).ThresholdVoltage, 3, false) + "V ",
										  this, e.X,e.Y);
					lastThresholdTooltipMouseX = e.X;
					lastThresholdTooltipMouseY = e.Y;
				}
			}
			else if (isDraggingTimeCursors[0])
			{
				// Inverse of the cursor X mapping in OnPaint: the mouse X is scaled back to
				// samples, the alignment sample is subtracted and the result is truncated to int.
				BoundObject.TimeCursor[0] = (int) (inverseTime(Width,ChannelHub.AppSession.StationData[BoxStation].Sampling.AnalogSamples, 1d) * e.X - 
                                             ChannelHub.AppSession.StationData[BoxStation].Sampling.AlignmentSampleNumber);
				if (e.X != lastThresholdTooltipMouseX || e.Y != lastThresholdTooltipMouseY)
				{
					// Converts the cursor's sample index to seconds; e.g. 20000 samples at 10000
					// Hz shows 2 s.
					double cursorTime = BoundObject.TimeCursor[0] / ChannelHub.AppSession.StationData[BoxStation].AnalogSamplingFrequency;
					string msg = "Cursor 1, " + Logger.FormatDouble(cursorTime, 3, false) + "s";
					thresholdTooltip.Show(msg, this, e.X + 10, e.Y - 10, 1000);
					lastThresholdTooltipMouseX = e.X;
					lastThresholdTooltipMouseY = e.Y;
				}
				InvalidateEraseRedraw();
			}
			else if (isDraggingTimeCursors[1])
			{
				// Same mapping as cursor 0, for the second cursor.
				BoundObject.TimeCursor[1] = (int)(inverseTime(Width,ChannelHub.AppSession.StationData[BoxStation].Sampling.AnalogSamples,1d) * e.X - 
											 ChannelHub.AppSession.StationData[BoxStation].Sampling.AlignmentSampleNumber);
				if (e.X != lastThresholdTooltipMouseX || e.Y != lastThresholdTooltipMouseY)
				{
					double cursorTime = BoundObject.TimeCursor[1] / ChannelHub.AppSession.StationData[BoxStation].AnalogSamplingFrequency;
					string msg = "Cursor 2, " + Logger.FormatDouble(cursorTime, 3, false) + "s";
					thresholdTooltip.Show(msg, this, e.X + 10, e.Y - 10, 1000);
					lastThresholdTooltipMouseX = e.X;
					lastThresholdTooltipMouseY = e.Y;
				}
				InvalidateEraseRedraw();
			}
			else if (IsMouseOnThreshold(BoundObject, e.Y))
			{
				Cursor = Cursors.HSplit;
				// Hover tooltips are shown only when GetToolTip returns empty text for this
				// control.
				if (String.IsNullOrEmpty(thresholdTooltip.GetToolTip(this)))
				{
					thresholdTooltip.Show("Threshold voltage: " + Logger.FormatDouble(((SortInformationGeneric)BoundObject).ThresholdVoltage, 3, false) + "V",
						this,e.X + 4, e.Y + 4);
				}
			}
			else
			{
				int position;
				// position is valid only when this returns true; otherwise it is -1.
				if (IsMouseOnTimeCursor(BoundObject, e.X, out position))
				{
					Cursor = Cursors.VSplit;
					double timeCurs = BoundObject.TimeCursor[position] / ChannelHub.AppSession.StationData[BoxStation].AnalogSamplingFrequency;
					if (String.IsNullOrEmpty(thresholdTooltip.GetToolTip(this)))
					{
						thresholdTooltip.Show("Cursor " + (position + 1) + ", " + Logger.FormatDouble(timeCurs, 3, false) + "s",
							this,e.X + 10, e.Y - 10);
					}
				}
				else
				{
					Cursor = Cursors.Arrow;
					thresholdTooltip.Hide(this);
				}
			}
			// The status panel is refreshed on every move that reaches here.
			ShowInfo(e.X, e.Y);
		}

		/// <summary>Constrain EphysControl Data to Window size</summary>
		private int ConstrainToWindowHeight(int y, int viewHeight)
		{
			// Keeps a value at least 3 pixels from each edge: with viewHeight 100, -5 becomes 3,
			// 99 becomes 96 and 50 is unchanged. Callers also pass Width to clamp X.
			const int minSize = 3;
			if (y < minSize)
			{
				return minSize;
			}
			if (y > viewHeight - minSize - 1)
			{
				return viewHeight - minSize - 1;
			}
			return y;
		}

		private bool IsMouseNearTimeCursor(int cursorPosition, int mousePositionX)
		{
			// True when the two values are within MARKER_SELECT_DELTA_Y pixels of each other in
			// either direction; used for both the Y and the X tests.
			return Math.Abs(cursorPosition - mousePositionX) <= MARKER_SELECT_DELTA_Y;
		}

		/// <returns><c>true</c> if <paramref name="mousePosY"/> is close to the threshold indicator, otherwise <c>false</c>.</returns>
		private bool IsMouseOnThreshold(VirtualUnitInfo unitInfo, int mousePosY)
		{
			// Uses the same mapping and clamp as the painted threshold line, so a line clamped to
			// the edge can still be grabbed where it appears.
			int yMarker = (int) (Height / 2 - ((SortInformationGeneric)unitInfo).ThresholdVoltage * 
                                 time(Height,ChannelHub.AppSession.Config.GetEphysRange(unitInfo),ActiveRecording.EphysAcquisitionMaxAnalogVoltage));
            return IsMouseNearTimeCursor(mousePosY, ConstrainToWindowHeight(yMarker, Height));
		}

		private bool IsMouseOnTimeCursor(VirtualUnitInfo unitInfo, int mousePosX, out int position)
		{
			if (!IsOverlayActive())
			{
				position = -1;
				return false;
			}
            // Cursor 0 is checked first, so when both cursors are under the mouse, cursor 0 is
            // chosen.
            for (position = 0; position < 2; ++position) {
                int xMarker = (int)((unitInfo.TimeCursor[position] +
                                     ChannelHub.AppSession.StationData[BoxStation].Sampling.AlignmentSampleNumber) *
                                     time(Width,ChannelHub.AppSession.StationData[BoxStation].Sampling.AnalogSamples,1d));
                if (IsMouseNearTimeCursor(mousePosX, ConstrainToWindowHeight(xMarker, Width)))
                    return true;
            }
			position = -1;
			return false;
		}
	

		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (isDraggingTimeCursors[0] || isDraggingTimeCursors[1])
			{
				// Only a cursor drag sends the new cursor to ChannelHub; both kinds of drag notify
				// the notebook form.
				ChannelHub.SetTimeCursor(BoundObject.BoxIndex, BoundObject.VirtualChannelIndex);
				ActiveRecording.NotebookForm.PlotMouseUpEvent_Callback();
			}
			if (draggingThreshold)
			{
				ActiveRecording.NotebookForm.PlotMouseUpEvent_Callback();
			}
			// Resets all drag and tooltip state so the next press starts fresh.
			draggingThreshold = false;
			isDraggingTimeCursors[1] = isDraggingTimeCursors[0] = false;
			lastThresholdTooltipMouseY = lastThresholdTooltipMouseX = -1;
			Cursor = Cursors.Arrow;
			if (e.Button == MouseButtons.Right)
			{
				System.Drawing.Point point = new System.Drawing.Point(e.X, e.Y);
				// Under Mono, Show leaves the menu's SourceControl null: its Tag names the clicked panel.
				Group.PageContextMenu.Tag = this;
				Group.PageContextMenu.Show(this, point);
			}
			base.OnMouseUp(e);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			// Leaving the panel ends any drag; the notebook callback fires if one was active, and
			// hover feedback is cleared.
			if (isDraggingTimeCursors[0] || isDraggingTimeCursors[1] || draggingThreshold)
			{
				ActiveRecording.NotebookForm.PlotMouseUpEvent_Callback();
			}
			draggingThreshold = false;
			isDraggingTimeCursors[1] = isDraggingTimeCursors[0] = false;
			lastThresholdTooltipMouseY = lastThresholdTooltipMouseX = -1;
			thresholdTooltip.Hide(this);
			Cursor = Cursors.Arrow;
			base.OnMouseLeave(e);
		}
	}
}
