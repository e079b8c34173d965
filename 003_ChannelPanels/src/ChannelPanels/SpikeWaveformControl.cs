/*
 * Draws one channel's recorded spike waveforms on top of each other, with a draggable threshold
 * line, two draggable time cursors and a line segment the user can draw to reclassify spikes. The
 * panel also writes a status summary into the sort window as the mouse moves. SetSortWindow stores
 * that window in a static field, so it must be called before Apply, any paint of spikes, any
 * mouse-up that ends a segment, and any wheel event. Paint, MouseDown and MouseMove each reload
 * spikeHeader before converting between pixels and samples, because every conversion helper reads
 * it. Mouse-down starts a drag, mouse-move updates and redraws it, and mouse-up or mouse-leave
 * ends it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Threading;
using ClassLibraryShared;
using GalmevanLibrary;





namespace ChannelPanels
{
	/// <summary>
	/// Channel panel that plots the waveforms of the channel at ChannelIndex and turns mouse drags
	/// into changes to that channel's SortInfo.
	/// </summary>
	internal class SpikeWaveformControl : ChannelPanel
	{
		/// <summary>
		/// Upper bound used to compute the drawing stride, so large spike counts are thinned rather
		/// than drawn in full.
		/// </summary>
		public const int MaxDrawnSpikes = 2500;

		/// <summary>
		/// Distance in pixels, inclusive, within which IsNear counts the mouse as over the
		/// threshold line or a cursor.
		/// </summary>
		private const int HitTolerance = 5;

		/// <summary>
		/// Static, so every instance shares the sort window passed to the most recent SetSortWindow
		/// call.
		/// </summary>
		private static ControlSpikes spikesWindow;

		private bool draggingThreshold;

		private bool drawingIntersection;

		/// <summary>
		/// One drag flag for each time cursor, indexed 0 and 1 like the second index of
		/// SortInfo.TimeCursor.
		/// </summary>
		private bool[] draggingCursor = new bool[2];

		/// <summary>
		/// Cached header whose NumPointsWaves and NumPointsPreThreshold drive every sample and
		/// pixel conversion.
		/// </summary>
		private DataStructuresBase.SpikeChanHeader spikeHeader;

		private ToolTip hoverToolTip = new ToolTip();

		/// <summary>
		/// Reused across paints; its length must equal the point count because DrawLines draws the
		/// whole array.
		/// </summary>
		private System.Drawing.Point[] waveformPoints;

		/// <summary>
		/// Reused across paints and only ever grown, since Polyline is told how many points to
		/// draw.
		/// </summary>
		private GDI.POINT[] gdiWaveformPoints;

		private int dragState;

		private System.Text.StringBuilder statusText = new System.Text.StringBuilder(2048);

		/// <summary>
		/// A value of -1 means no drag tooltip has been shown; these positions stop the tooltip
		/// from being shown again while the mouse stays on the same row or column.
		/// </summary>
		private int lastTipX = -1;

		private int lastTipY = -1;

		/// <summary>
		/// The values 0, 1, 2, 4 and 8 each use a separate bit.
		/// </summary>
		private enum PlotHitArea
		{
			None,
			Threshold,
			Cursor1,
			Cursor2 = 4,
			Intersection = 8
		}

		/// <summary>
		/// Hooks paint and mouse handlers to this control's own events; mouse-up, double-click and
		/// wheel are handled through overrides instead.
		/// </summary>
		public SpikeWaveformControl()
		{
			Paint += new PaintEventHandler(SpikeWaveformControl_Paint);
			MouseMove += new MouseEventHandler(SpikeWaveformControl_MouseMove);
			MouseDown += new MouseEventHandler(SpikeWaveformControl_MouseDown);
			MouseLeave += new EventHandler(SpikeWaveformControl_MouseLeave);
			hoverToolTip.BackColor = System.Drawing.Color.DarkGray;
			Overlay = true;
			ToolTip.SetToolTip(this, "Spike waveform plots for selected channel");
			ShowSizeGrip = false;
		}

		/// <summary>
		/// The cast throws if the control passed in is not a ControlSpikes.
		/// </summary>
		public void SetSortWindow(UserControl sortWindow)
		{
			spikesWindow = (ControlSpikes)sortWindow;
		}

		/// <summary>
		/// Redraws only when the in-range filter is on, since that filter is the only paint input
		/// tied to the selected file region.
		/// </summary>
		public override void Apply()
		{
			if (spikesWindow.checkBoxShowInRange.Checked)
			{
				InvalidateEraseRedraw();
			}
		}

		private void SpikeWaveformControl_Paint(object sender, PaintEventArgs e)
		{
			// Skips painting while hidden when the context asks for it.
			if (Context.SkipHiddenRedraw && !Visible)
			{
				return;
			}
			Graphics graphics = e.Graphics;
			Thread.CurrentThread.Priority = ThreadPriority.Lowest;
			EphysDataArray.SpikeChannel spikeChannel = Context.Data.DataArray.SingleWireArray[ChannelIndex];
			spikeHeader = Context.Data.SpikeHeaderArray[ChannelIndex];
			Rectangle clientRectangle = ClientRectangle;
			// Shrinking by one pixel keeps the right and bottom edges of the frame drawn by
			// DrawRectangle inside the client area.
			clientRectangle.Width--;
			clientRectangle.Height--;
			float midY = Height / 2;
			graphics.DrawLine(ChannelPanel.DimGridPen, 0f, midY, (float)Width, midY);
			int zeroSampleX = 0;
			// With no waveform points there is no sample scale, so the zero-time line goes at the
			// left edge.
			if (spikeHeader.NumPointsWaves == 0)
			{
				zeroSampleX = 0;
			}
			else
			{
				// Sample 0 is the threshold crossing, and SampleToPixel shifts it right by the
				// pre-threshold points, so with 8 pre-threshold points out of 32 it lands a
				// quarter of the way across.
				zeroSampleX = SampleToPixel(0);
			}
			graphics.DrawLine(ChannelPanel.DimGridPen, zeroSampleX, 0, zeroSampleX, Height);
			double voltageRange = Context.Data.GetVoltageRangeAtElectrode(ChannelIndex);
			// Without a positive voltage range or any waveform points, only the grid lines, frame
			// and label are drawn.
			if (voltageRange > 0.0 && spikeHeader.NumPointsWaves != 0)
			{
				if (spikeChannel.NumTotalReadSpikes > 0 && spikeChannel.HaveStoredSpikeTimestamps)
				{
					DrawWavesSpikeChannel(graphics, ChannelIndex, spikeChannel.NumTotalReadSpikes, ref spikeChannel.Spikes, voltageRange, Context.DisplayGain, (float)spikeChannel.ElectrodeVoltsPerQuantum);
				}
				// The threshold line is clamped 3 pixels from the edges, and IsOverThreshold
				// applies the same clamp so the hit test matches the drawn line.
				int thresholdY = ClampToEdges(VoltageToPixel(((SortInformationGeneric)SortInfo).ThresholdVoltage, voltageRange), Height);
				graphics.DrawLine(ChannelPanel.DottedPens[0], 0, thresholdY, Width, thresholdY);
				for (int cursor = 0; cursor < 2; cursor++)
				{
					SortInfo.CheckCursorBounds(Context.Data.CurrentReadHeader);
					int cursorX = SampleToPixel(SortInfo.TimeCursor[ChannelWithinTrode, cursor]);
					graphics.DrawLine(ChannelPanel.DottedPens[cursor], cursorX, 0, cursorX, Height);
				}
				// The segment endpoints are stored in quanta, so their conversion uses the maximum
				// quanta as the range instead of the electrode voltage range.
				int qmax = Context.Data.GetMaxQuanta();
				// The segment is drawn only while the user is still dragging it out.
				if (((SortInformationGeneric)SortInfo).IntersectionSegment != null && drawingIntersection)
				{
					graphics.DrawLine(ChannelPanel.WhitePen, SampleToPixel(((SortInformationGeneric)SortInfo).IntersectionSegment.EndPoints[0].SampleNum), VoltageToPixel(((SortInformationGeneric)SortInfo).IntersectionSegment.EndPoints[0].VoltageQuanta, qmax), SampleToPixel(((SortInformationGeneric)SortInfo).IntersectionSegment.EndPoints[1].SampleNum), VoltageToPixel(((SortInformationGeneric)SortInfo).IntersectionSegment.EndPoints[1].VoltageQuanta, qmax));
				}
			}
			// A thick white frame marks the current panel; other panels get a dashed one.
			if (IsCurrent)
			{
				graphics.DrawRectangle(ChannelPanel.ThickWhitePen, clientRectangle);
			}
			else
			{
				graphics.DrawRectangle(ChannelPanel.DashedGridPen, clientRectangle);
			}
			// The label uses the channel ID, while the status text built in Resize uses
			// ChannelIndex + 1.
			string text = "Channel " + Context.Data.GetChannelIDfromIndex(ChannelIndex).ToString();
			graphics.DrawString(text, ChannelPanel.LabelFont, ChannelPanel.WhiteBrush, 3f, 2f);
		}

		/// <summary>
		/// Draws every stride-th spike with its sort unit's pen and then the highlighted spike,
		/// using either raw GDI calls or System.Drawing depending on Context.UseGdiDrawing.
		/// </summary>
		private void DrawWavesSpikeChannel(Graphics g, int schanInd, int NumSpikeEvents, ref EphysDataArray.Spike[] Spikes, double voltageRange, double displayGain, float scaleFactor)
		{
			// Only the first spike's waveform is checked here; a later spike with no waveform ends
			// the loop.
			if (Spikes == null || Spikes.Length == 0 || Spikes[0].RawWaveform == null)
			{
				return;
			}
			int pointCount = spikeHeader.NumPointsWaves;
			int midY = Height / 2;
			// Pixels per volt times volts per quantum gives pixels per quantum, which scales the
			// raw samples.
			float yScale = (float)ToPixelValue(Height, voltageRange, displayGain) * scaleFactor;
			float xStep = (float)ToPixelValue(Width, pointCount, 1.0);
			float x = xStep / 2f;
			int unsortedCount = 0;
			int sortedCount = 0;
			bool useGdi = Context.UseGdiDrawing;
			if (useGdi)
			{
				if (gdiWaveformPoints == null || gdiWaveformPoints.Length < pointCount)
				{
					gdiWaveformPoints = new GDI.POINT[pointCount];
				}
			}
			else if (waveformPoints == null || waveformPoints.Length != pointCount)
			{
				waveformPoints = new System.Drawing.Point[pointCount];
			}
			if (useGdi)
			{
				// While the device context is held, UserHandle stays zero until the first GDI pen
				// is created.
				LastHandle = g.GetHdc();
				UserHandle = System.IntPtr.Zero;
			}
			// A transparent pen means the unit is not shown; the GDI path skips such spikes, while
			// DrawLines with that pen leaves no visible mark.
			System.Drawing.Color transparent = System.Drawing.Color.Transparent;
			// Every stride-th spike is drawn so at most about MaxDrawnSpikes waveforms are overlaid;
			// e.g. 7,600 spikes give a stride of 4 and 1,900 drawn. Zero spikes give a stride of
			// 0, but the caller only draws when the count is above zero.
			int stride = (int)Math.Ceiling((double)NumSpikeEvents / (double)MaxDrawnSpikes);
			// The loop runs one stride past the last spike so that the pass with spikeIndex >=
			// NumSpikeEvents draws the highlighted spike of this channel on top of the others.
			for (int spikeIndex = 0; spikeIndex < NumSpikeEvents + stride; spikeIndex += stride)
			{
				EphysDataArray.Spike spike;
				bool isHighlighted;
				if (spikeIndex >= NumSpikeEvents)
				{
					// The highlighted spike is looked up by channel index and drawn last, on top
					// of the others.
					spike = ClusterPlot.highlightedSpikes[schanInd];
					if (spike == null)
					{
						break;
					}
					isHighlighted = true;
				}
				else
				{
					spike = Spikes[spikeIndex];
					isHighlighted = false;
				}
				if (spike.RawWaveform == null)
				{
					break;
				}
				int sortUnitID = spike.SortUnitID;
				// Spikes with a negative sort unit are never drawn or counted.
				if (sortUnitID < 0)
				{
					continue;
				}
				// The file-region filter applies only to recorded spikes; the highlighted spike is
				// drawn whatever its timestamp.
				if (!isHighlighted && spikesWindow.checkBoxShowInRange.Checked)
				{
					long timestampTicks = Spikes[spikeIndex].TimestampTicks;
					if (timestampTicks < EventAggregator.SelectedFileRegionTrackBarRange.SelectedMinIndex)
					{
						continue;
					}
					if (timestampTicks > EventAggregator.SelectedFileRegionTrackBarRange.SelectedMaxIndex)
					{
						// This jumps spikeIndex to the last slot before the highlighted pass, so the
						// next step reaches the highlighted spike and skips the rest of the
						// recorded spikes.
						spikeIndex = NumSpikeEvents - stride;
						continue;
					}
				}
				// Unit 0 is counted as unsorted; any positive unit counts as sorted.
				if (sortUnitID == 0)
				{
					unsortedCount++;
				}
				else
				{
					sortedCount++;
				}
				System.Drawing.Pen pen = GetPen(sortUnitID, isHighlighted);
				if (useGdi)
				{
					if (pen.Color != transparent)
					{
						// SecondaryHandle holds the pen the device context had before the first
						// selection; reselecting it hands back the previous pen created here,
						// which is then deleted, so only one created pen exists at a time.
						if (UserHandle != System.IntPtr.Zero)
						{
							GDI.DeleteObject(GDI.SelectObject(LastHandle, SecondaryHandle));
						}
						UserHandle = GDI.CreatePen(GDI.PenStyle.PS_COSMETIC, (int)pen.Width, (uint)ColorTranslator.ToWin32(pen.Color));
						SecondaryHandle = GDI.SelectObject(LastHandle, UserHandle);
					}
				}
				else
				{
					SecondaryHandle = System.IntPtr.Zero;
				}
				// Each waveform restarts at a fifth of a sample step and advances one step per
				// point; with a step of 10 pixels the x values are 2, 12, 22 and so on.
				x = xStep / 5f;
				for (int i = 0; i < pointCount; i++)
				{
					// Positive quanta plot above the midline; with midY 100, yScale 0.5 and a raw
					// value of 40, y is 80.
					float y = (float)midY - (float)(yScale * spike.RawWaveform[i]);
					if (i > 0)
					{
						x += xStep;
					}
					if (useGdi)
					{
						gdiWaveformPoints[i].X = (int)x;
						gdiWaveformPoints[i].Y = (int)y;
					}
					else
					{
						waveformPoints[i].X = (int)x;
						waveformPoints[i].Y = (int)y;
					}
				}
				if (useGdi)
				{
					// Polyline is given pointCount points, so a buffer longer than pointCount that was kept from
					// an earlier paint still draws only the current waveform.
					if (pen.Color != transparent)
					{
						GDI.Polyline(LastHandle, gdiWaveformPoints, pointCount);
					}
				}
				else if (waveformPoints.Length >= 2)
				{
					g.DrawLines(pen, waveformPoints);
				}
			}
			// Restores the original pen, deletes the last one created here and releases the device
			// context obtained by GetHdc.
			if (useGdi)
			{
				GDI.DeleteObject(GDI.SelectObject(LastHandle, SecondaryHandle));
				g.ReleaseHdc();
			}
		}

		/// <summary>
		/// Despite its name and signature, x and y are mouse coordinates; this builds the status
		/// text for the current, visible panel and writes it to the sort window.
		/// </summary>
		public override void Resize(int x, int y)
		{
			if (!IsCurrent)
			{
				return;
			}
			if (Visible)
			{
				// Clearing the builder reuses its buffer instead of allocating a new one on every
				// mouse move.
				statusText.Length = 0;
				double voltageRangeAtElectrode = Context.Data.GetVoltageRangeAtElectrode(ChannelIndex);
				statusText.Append("Channel " + (ChannelIndex + 1).ToString() + "\r\n");
				statusText.Append("Gain " + Tools.formatValue((double)Context.Data.SpikeHeaderArray[ChannelIndex].ChannelSpecificGain, 0) + "\r\n\r\n");
				// The time axis runs from minus the pre-spike duration to the remaining
				// post-threshold duration.
				double startSeconds = -Context.Data.GetPreSpikeDurationSeconds(ChannelIndex);
				double endSeconds = Context.Data.GetSpikeDurationSeconds(ChannelIndex) - Context.Data.GetPreSpikeDurationSeconds(ChannelIndex);
				statusText.Append("Time range:\r\n " + Tools.formatValue(startSeconds, 2) + "s to " + Tools.formatValue(endSeconds, 2) + "s\r\n\r\n");
				// Half the electrode range divided by the display gain gives the visible extent; a
				// range of 0.01 V with gain 2 shows -0.0025 V to 0.0025 V.
				statusText.Append(string.Concat("Voltage range:\r\n  ", Tools.formatValue(-voltageRangeAtElectrode / 2.0 / Context.DisplayGain, 2), "V - ", Tools.formatValue(voltageRangeAtElectrode / 2.0 / Context.DisplayGain, 2), "V\r\n\r\nX = ", Tools.formatValue(PixelToSeconds(x), 2), "s\r\nY = ", Tools.formatValue(PixelToVoltage(y, voltageRangeAtElectrode), 2), "V\r\n\r\n"));
				if (spikesWindow != null)
				{
					spikesWindow.textBoxStatus.Text = statusText.ToString();
				}
			}
		}

		private void SpikeWaveformControl_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button != MouseButtons.Left)
			{
				return;
			}
			spikeHeader = Context.Data.SpikeHeaderArray[ChannelIndex];
			BringToFront();
			// In the three extend-duration modes a click also starts a reclassification segment,
			// storing its first endpoint in samples and quanta; MouseMove fills in the second.
			if (EventAggregator.mouseStatusUpdateType == EventAggregator.UpdateType.ExtendDurationForQuickSort || EventAggregator.mouseStatusUpdateType == EventAggregator.UpdateType.ExtendWaveDurationForInvalidation || EventAggregator.mouseStatusUpdateType == EventAggregator.UpdateType.ExtendWaveDurationForReversingInvalidation)
			{
				EventAggregator.mouseStatusWaveIdentificationMethod = EventAggregator.WaveformIdentificationMethod.ExtendDuration;
				drawingIntersection = true;
				((SortInformationGeneric)SortInfo).IntersectionSegment = new SortInformationGeneric.WaveInvalidationSegment();
				((SortInformationGeneric)SortInfo).IntersectionSegment.EndPoints[0].SampleNum = PixelToSample(e.X);
				((SortInformationGeneric)SortInfo).IntersectionSegment.EndPoints[0].VoltageQuanta = PixelToVoltage(e.Y, Context.Data.GetMaxQuanta());
			}
			// The threshold is tested before the cursors, so where they overlap a click drags the
			// threshold.
			if (IsOverThreshold(SortInfo, e.Y))
			{
				draggingThreshold = true;
				Resize(e.X, e.Y);
				return;
			}
			int cursorIndex;
			if (IsOverCursor(SortInfo, e.X, out cursorIndex))
			{
				draggingCursor[cursorIndex] = true;
				Resize(e.X, e.Y);
				return;
			}
			Resize(e.X, e.Y);
		}

		/// <summary>
		/// True for the same three update types that start a segment in MouseDown.
		/// </summary>
		private bool IsExtendDurationMode()
		{
			return EventAggregator.mouseStatusUpdateType == EventAggregator.UpdateType.ExtendDurationForQuickSort || EventAggregator.mouseStatusUpdateType == EventAggregator.UpdateType.ExtendWaveDurationForInvalidation || EventAggregator.mouseStatusUpdateType == EventAggregator.UpdateType.ExtendWaveDurationForReversingInvalidation;
		}

		/// <summary>
		/// Branches are taken in a fixed order: segment drawing, threshold drag, cursor 1 drag,
		/// cursor 2 drag, then hover feedback.
		/// </summary>
		private void SpikeWaveformControl_MouseMove(object sender, MouseEventArgs e)
		{
			// The header is otherwise taken only in Paint; the mouse can reach a panel before it is painted.
			spikeHeader = Context.Data.SpikeHeaderArray[ChannelIndex];
			if (IsExtendDurationMode())
			{
				Cursor = Cursors.Cross;
			}
			double voltageRangeAtElectrode = Context.Data.GetVoltageRangeAtElectrode(ChannelIndex);
			if (drawingIntersection)
			{
				((SortInformationGeneric)SortInfo).IntersectionSegment.EndPoints[1].SampleNum = PixelToSample(e.X);
				((SortInformationGeneric)SortInfo).IntersectionSegment.EndPoints[1].VoltageQuanta = PixelToVoltage(e.Y, Context.Data.GetMaxQuanta());
				InvalidateEraseRedraw();
			}
			else if (draggingThreshold)
			{
				((SortInformationGeneric)SortInfo).ThresholdVoltage = PixelToVoltage(e.Y, voltageRangeAtElectrode);
				InvalidateEraseRedraw();
				if (e.Y != lastTipY)
				{
					hoverToolTip.Show("Threshold voltage: " + Tools.formatValue(((SortInformationGeneric)SortInfo).ThresholdVoltage, 3) + "V " + dragState.ToString(), this, e.X, e.Y);
					lastTipX = e.X;
					lastTipY = e.Y;
				}
			}
			else if (draggingCursor[0])
			{
				int sample = PixelToSample(e.X);
				DataStructuresBase.SpikeChanHeader spikeChanHeader = Context.Data.SpikeHeaderArray[ChannelIndex];
				int numPointsWaves = spikeChanHeader.NumPointsWaves;
				int numPointsPreThreshold = spikeChanHeader.NumPointsPreThreshold;
				// Sample plus pre-threshold points is the index into the waveform, so it is kept
				// within 0 to NumPointsWaves - 1; with 32 points and 8 before the threshold,
				// cursors stay within -8 to 23.
				if (sample + numPointsPreThreshold < 0)
				{
					sample = -numPointsPreThreshold;
				}
				if (sample + numPointsPreThreshold >= numPointsWaves)
				{
					sample = numPointsWaves - numPointsPreThreshold - 1;
				}
				SortInfo.TimeCursor[ChannelWithinTrode, 0] = sample;
				if (e.X != lastTipX)
				{
					// Sample counts divided by the A/D frequency give seconds.
					double seconds = (double)SortInfo.TimeCursor[ChannelWithinTrode, 0] / (double)Context.Data.CurrentReadHeader.ADFrequency;
					hoverToolTip.Show("Cursor 1, " + Tools.formatValue(seconds, 0) + "s", this, e.X + 10, e.Y - 10, 1000);
					lastTipX = e.X;
					lastTipY = e.Y;
				}
				InvalidateEraseRedraw();
			}
			else if (draggingCursor[1])
			{
				int sample = PixelToSample(e.X);
				DataStructuresBase.SpikeChanHeader spikeChanHeader2 = Context.Data.SpikeHeaderArray[ChannelIndex];
				int numPointsWaves2 = spikeChanHeader2.NumPointsWaves;
				int numPointsPreThreshold2 = spikeChanHeader2.NumPointsPreThreshold;
				if (sample + numPointsPreThreshold2 < 0)
				{
					sample = -numPointsPreThreshold2;
				}
				if (sample + numPointsPreThreshold2 >= numPointsWaves2)
				{
					sample = numPointsWaves2 - numPointsPreThreshold2 - 1;
				}
				SortInfo.TimeCursor[ChannelWithinTrode, 1] = sample;
				if (e.X != lastTipX)
				{
					double seconds = (double)SortInfo.TimeCursor[ChannelWithinTrode, 1] / (double)Context.Data.CurrentReadHeader.ADFrequency;
					hoverToolTip.Show("Cursor 2, " + Tools.formatValue(seconds, 0) + "s", this, e.X + 10, e.Y - 10, 1000);
					lastTipX = e.X;
					lastTipY = e.Y;
				}
				InvalidateEraseRedraw();
			}
			else if (IsOverThreshold(SortInfo, e.Y) && EventAggregator.mouseStatusUpdateType != EventAggregator.UpdateType.ExtendDurationForQuickSort)
			{
				Cursor = Cursors.HSplit;
				// The hover tip is shown only when the tooltip has no text registered for this
				// control.
				if (string.IsNullOrEmpty(hoverToolTip.GetToolTip(this)))
				{
					hoverToolTip.Show("Threshold voltage: " + Tools.formatValue(((SortInformationGeneric)SortInfo).ThresholdVoltage, 2) + "V", this, e.X + 4, e.Y + 4);
				}
			}
			else
			{
				int cursorIndex;
				// In extend-duration modes cursors give no hover feedback, so the cross cursor set
				// above stays.
				if (IsOverCursor(SortInfo, e.X, out cursorIndex) && !IsExtendDurationMode())
				{
					Cursor = Cursors.VSplit;
					double seconds = (double)SortInfo.TimeCursor[ChannelWithinTrode, cursorIndex] / (double)Context.Data.CurrentReadHeader.ADFrequency;
					if (string.IsNullOrEmpty(hoverToolTip.GetToolTip(this)))
					{
						hoverToolTip.Show("Cursor " + (cursorIndex + 1).ToString() + ", " + Tools.formatValue(seconds, 0) + "s", this, e.X + 10, e.Y - 10);
					}
				}
				else
				{
					if (!IsExtendDurationMode())
					{
						Cursor = Cursors.Arrow;
					}
					hoverToolTip.Hide(this);
				}
			}
			// The status text is refreshed on every move, whichever branch ran.
			Resize(e.X, e.Y);
		}

		/// <summary>
		/// Ends any drag; finishing a segment applies the reclassification, and finishing a cursor
		/// drag recalculates clusters while keeping the previous PCA.
		/// </summary>
		protected override void OnMouseUp(MouseEventArgs e)
		{
			draggingThreshold = false;
			if (drawingIntersection)
			{
				drawingIntersection = false;
				// The trode group is ChannelIndex divided by ChannelsPerTrode, and the final
				// argument is the channel's offset within the group; with 4 channels per trode,
				// channel index 9 falls in group 2.
				EphysDataArray.TrodeGroupID trodeGroupID = new EphysDataArray.TrodeGroupID(ChannelIndex / Context.ChannelsPerTrode);
				// The selected file region is passed only when the in-range filter is on;
				// otherwise null is passed.
				Context.Data.ReclassifyAndUpdateHeaderCounts(trodeGroupID, (short)EventAggregator.SelectedInterspikePanel, EventAggregator.mouseStatusUpdateType, spikesWindow.checkBoxShowInRange.Checked ? EventAggregator.SelectedFileRegionTrackBarRange : null, EventAggregator.mouseStatusWaveIdentificationMethod, ChannelIndex - trodeGroupID.TrodalGroupIndex * Context.ChannelsPerTrode);
				if (PreferenceStore.GetBooleanPreference(PreferenceStore.PreferenceBoolean.AutomaticallyRecalculcatePCA))
				{
					EventAggregator.TriggerRecalculatePCA((EphysDataArray.TrodeGroupID)null);
				}
				EventAggregator.TriggerRefreshVisiblePlots();
				// Resetting the mode and identification method means the next drag acts normally
				// unless a mode is chosen again.
				EventAggregator.mouseStatusUpdateType = EventAggregator.UpdateType.ExtendOrChangeSortUnit;
				EventAggregator.mouseStatusWaveIdentificationMethod = EventAggregator.WaveformIdentificationMethod.None;
			}
			if (draggingCursor[0] || draggingCursor[1])
			{
				EventAggregator.TriggerRecalculateClustersKeepPreviousPCA();
			}
			draggingCursor[0] = (draggingCursor[1] = false);
			lastTipX = (lastTipY = -1);
			Cursor = Cursors.Arrow;
			// The context menu opens on right button release, after any drag state has been
			// cleared.
			if (e.Button == MouseButtons.Right)
			{
				System.Drawing.Point pt = new System.Drawing.Point(e.X, e.Y);
				if (Context.ChannelContextMenu != null)
				{
					Context.ChannelContextMenu.Show(this, pt);
				}
			}
			base.OnMouseUp(e);
		}

		/// <summary>
		/// Leaving the panel cancels drags without applying them: a segment in progress is dropped
		/// without reclassification and no cluster recalculation follows.
		/// </summary>
		private void SpikeWaveformControl_MouseLeave(object sender, EventArgs e)
		{
			this.draggingThreshold = false;
			this.draggingCursor[0] = (this.draggingCursor[1] = false);
			this.lastTipX = (this.lastTipY = -1);
			if (this.drawingIntersection)
			{
				this.drawingIntersection = false;
				EventAggregator.mouseStatusUpdateType = EventAggregator.UpdateType.ExtendOrChangeSortUnit;
			}
			this.hoverToolTip.Hide(this);
			Cursor = Cursors.Arrow;
		}

		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			if (e.Button != MouseButtons.Left)
			{
				return;
			}
			BringToFront();
			SelectChannel(true);
			base.OnMouseDoubleClick(e);
		}

		/// <summary>
		/// Each wheel event changes the scale by a fixed 0.25 whatever the size of Delta; a Delta
		/// of zero takes the decreasing branch.
		/// </summary>
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			if (e.Delta > 0)
			{
				spikesWindow.AdjustScale(0.25, 0.0, 0.0);
			}
			else
			{
				spikesWindow.AdjustScale(-0.25, 0.0, 0.0);
			}
			base.OnMouseWheel(e);
		}

		/// <summary>
		/// Keeps a value at least 3 pixels from both edges; for a size of 200 the result lies
		/// within 3 to 196.
		/// </summary>
		private int ClampToEdges(int value, int size)
		{
			if (value < 3)
			{
				return 3;
			}
			if (value > size - 3 - 1)
			{
				return size - 3 - 1;
			}
			return value;
		}

		/// <summary>
		/// Tests the range with tolerance whichever way round the ends are given; 10 with ends 20
		/// and 5 and tolerance 2 checks 3 to 22.
		/// </summary>
		private bool IsBetween(int value, int start, int end, int tolerance)
		{
			if (start < end)
			{
				return value >= start - tolerance && value <= end + tolerance;
			}
			return value >= end - tolerance && value <= start + tolerance;
		}

		private bool IsNear(int value, int target)
		{
			return Math.Abs(value - target) <= HitTolerance;
		}

		/// <summary>
		/// Repeats VoltageToPixel's formula and the clamp used in Paint, so it tests against the
		/// line as drawn.
		/// </summary>
		private bool IsOverThreshold(SortInformationTrodalGroup sortInfo, int y)
		{
			int thresholdY = (int)((double)(Height / 2) - ((SortInformationGeneric)sortInfo).ThresholdVoltage * ToPixelValue(Height, Context.Data.GetVoltageRangeAtElectrode(ChannelIndex), Context.DisplayGain));
			return IsNear(y, ClampToEdges(thresholdY, Height));
		}

		/// <summary>
		/// Shifts the sample by the pre-threshold points so negative samples before the threshold
		/// map to the left part of the plot.
		/// </summary>
		private int SampleToPixel(int sample)
		{
			return (int)((double)(sample + spikeHeader.NumPointsPreThreshold) * ToPixelValue(Width, spikeHeader.NumPointsWaves, 1.0));
		}

		/// <summary>
		/// Maps 0 to Width linearly onto the span from minus the pre-spike duration to the
		/// post-threshold duration.
		/// </summary>
		private double PixelToSeconds(int x)
		{
			double startSeconds = -Context.Data.GetPreSpikeDurationSeconds(ChannelIndex);
			double endSeconds = Context.Data.GetSpikeDurationSeconds(ChannelIndex) - Context.Data.GetPreSpikeDurationSeconds(ChannelIndex);
			return (double)x * FromPixelValue(Width, endSeconds - startSeconds, 1.0) + startSeconds;
		}

		/// <summary>
		/// Inverse of SampleToPixel, rounded to the nearest sample.
		/// </summary>
		private int PixelToSample(int x)
		{
			return (int)Math.Round((double)x * FromPixelValue(Width, spikeHeader.NumPointsWaves, 1.0) - spikeHeader.NumPointsPreThreshold);
		}

		/// <summary>
		/// Inverse of VoltageToPixel; rows above the midline give positive values.
		/// </summary>
		private double PixelToVoltage(int y, double range)
		{
			double midY = (double)(Height / 2);
			return (midY - (double)y) * FromPixelValue(Height, range, Context.DisplayGain);
		}

		/// <summary>
		/// The range argument sets the units: electrode voltage range for volts, maximum quanta for
		/// quanta.
		/// </summary>
		private int VoltageToPixel(double voltage, double range)
		{
			double midY = (double)(Height / 2);
			return (int)(midY - ToPixelValue(Height, range, Context.DisplayGain) * voltage);
		}

		/// <summary>
		/// Cursor 0 is tested first, so it wins when both cursors are within tolerance; cursorIndex
		/// is -1 when neither is.
		/// </summary>
		private bool IsOverCursor(SortInformationTrodalGroup sortInfo, int x, out int cursorIndex)
		{
			cursorIndex = 0;
			while (cursorIndex < 2)
			{
				int cursorX = (int)((double)(sortInfo.TimeCursor[ChannelWithinTrode, cursorIndex] + spikeHeader.NumPointsPreThreshold) * ToPixelValue(Width, spikeHeader.NumPointsWaves, 1.0));
				if (IsNear(x, ClampToEdges(cursorX, Width)))
				{
					return true;
				}
				cursorIndex++;
			}
			cursorIndex = -1;
			return false;
		}
	}
}
