/*
 * Plots each spike of one trode as a dot at its two sort values, draws the sort polygons over the
 * dots, and turns mouse input into zooming, panning, polygon drawing and spike reclassification. A
 * data value v lands at pixel Width/2 + scale * (UserCenterX + v), and the mouse handlers invert
 * that mapping to turn pixels back into data units. Full repaints come through OnPaintBackground,
 * while ordinary Paint events only redraw polygons and labels on top. When no mode is active,
 * mouse moves start a background task that finds the spike under the cursor and fills the shared
 * highlightedSpikes array. Releasing the mouse in an update mode closes the polygon and asks the
 * data store to reclassify spikes for the selected unit.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using static ClassLibraryShared.DataStructuresBase;
using static ClassLibraryShared.EphysDataArray;
using ClassLibraryShared;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace ChannelPanels
{
	internal class ClusterPlot : ChannelPanel
	{
		#region Constants

		static readonly Point Point0 = new Point(0, 0);
		const int NearTolerance = 5;

		#endregion


		#region Members
		/// <summary>
		/// Last cursor position from MouseMoveHandler; TryGetPolygonAt tests this point rather than
		/// taking one from its caller.
		/// </summary>
		int MouseX;
		int MouseY;
		int rowcount;
		/// <summary>
		/// Pixel where a pan drag began; with the two offsets below it lets MouseMoveHandler
		/// rebuild the centre from the total drag distance instead of adding up small steps.
		/// </summary>
		Point ptMouseDown = Point0;
		/// <summary>
		/// Pixel of the most recently added polygon vertex; a new vertex is added only once the
		/// cursor is more than 2 pixels from it.
		/// </summary>
		int DownX;
		int DownY;
		double mouseDownXoffet;
		double mouseDownYoffset;

		/// <summary>
		/// True from a polygon-starting left press until the polygon is finished or cancelled;
		/// while set, new presses are ignored and mouse moves add vertices.
		/// </summary>
		bool DrawingShape = false;

		// This is used during Draw

		bool Drawing = false;
		/// <summary>
		/// Set by the UI thread and read and cleared by the running search task, so a search
		/// already under way restarts with the newer QueuedDrawEventX/Y instead of a second task
		/// being started.
		/// </summary>
		bool QueuedDrawEvent = false;

		int QueuedDrawEventX;
		int QueuedDrawEventY;
		/// <summary>
		/// Counts every nearest-spike search ever started; MouseMoveHandler shows it in the host
		/// status box.
		/// </summary>
		int DrawsInProcess;
		object runTasksLock = new object(); // locks Task creation code to avoid race condition
		StringBuilder DrawText = new StringBuilder(2048);
		/// <summary>
		/// Static, so every ClusterPlot shares one host, and SetHostForm on any instance replaces
		/// it for all of them.
		/// </summary>
		static ClusterControl HostControl;
		/// <summary>
		/// Shared by all plots; trode T with N wires uses slots T*N to T*N+N-1, one per wire, and
		/// all 256 slots are set to null when nothing is under the cursor.
		/// </summary>
		public static Spike[] highlightedSpikes = new Spike[256];

		/// <summary>
		/// Static, so while one plot's search is still running, no other plot can start a search
		/// either; it is set back to null under runTasksLock when the search ends.
		/// </summary>
		static Task DrawTask { get; set; }
		#endregion

		public ClusterPlot()
		{
			this.Paint += new PaintEventHandler(PlotPaintHandler);
			this.MouseMove += new MouseEventHandler(MouseMoveHandler);
			this.MouseDown += new MouseEventHandler(MouseDownHandler);
			this.MouseClick += new MouseEventHandler(MouseClickHandler);
			this.MouseLeave += new EventHandler(MouseLeaveHandler);
			// With Overlay set, OnPaintBackground draws the full repaint into the back buffer
			// instead of the paint event's graphics.
			Overlay = true;
			ToolTip.SetToolTip(this, "Cluster plot. Each dot = one spike.\r\n\r\nUse mouse scroll wheel to zoom.\r\n\r\nClick-drag right mouse button to pan entire window");
			ToolTip.AutomaticDelay = 500;
			ShowSizeGrip = false;
		}

		public void SetHostForm(UserControl host)
		{
			HostControl = (ClusterControl)host;
		}

		/// <summary>
		/// Packs the coordinates into a SpikeSearchState so the thread-pool delegate carries its
		/// own copy of them; the task runs DrawQueuedPoint off the UI thread.
		/// </summary>
		void StartDrawTask(int x, int y)
		{
			var state = new SpikeSearchState() { SearchX = x, SearchY = y, Owner = this };
			DrawTask = Task.Factory.StartNew(state.RunSearch);
		}

		// Handles mouse wheel events, causing the plots to zoom in/out
		protected override void OnMouseWheel(MouseEventArgs e)
		{
			// Converts the cursor's offset from the panel centre into data units and passes it
			// with a fixed ±0.25 step to the host, which owns the actual scale change.
			double m_GraphDataScalingX = 65536.0;
			double DisplayedScaleFactorX = FromPixelValue(Width, m_GraphDataScalingX, Context.UserScaleFactorX);
			double m_GraphDataScalingY = 65536.0;
			double DisplayedScaleFactorY = FromPixelValue(Height, m_GraphDataScalingY, Context.UserScaleFactorY);

			double DeltaX = (double)(e.X - Width / 2) * DisplayedScaleFactorX; // X movement relative to graph center
			double DeltaY = (double)(Height / 2 - e.Y) * DisplayedScaleFactorY; // Y movement relative to graph center

			if (e.Delta > 0)
			{
				HostControl.AdjustGraphScale(+0.25, DeltaX, DeltaY);
			}
			else
			{
				HostControl.AdjustGraphScale(-0.25, DeltaX, DeltaY);
			}

			base.OnMouseWheel(e);
		}

		#region Drawing code
		/// <summary>
		/// Clears to black and draws the grid used by a full repaint; PixUnitScaleFactorX/Y hold
		/// the pixel where data value 0 falls on each axis, so the axis lines move with the pan
		/// offset.
		/// </summary>
		void DrawSelection(Graphics g)
		{

			g.Clear(Color.Black);

			// Determine scale from X size and offset from center
			double DisplayedScaleFactorX = ToPixelValue(Width, 65536.0, Context.UserScaleFactorX);
			double DisplayedScaleFactorY = ToPixelValue(Height, 65536.0, Context.UserScaleFactorY);

			double PixUnitScaleFactorX = Width / 2 + Context.UserCenterX * DisplayedScaleFactorX;
			double PixUnitScaleFactorY = Height / 2 - Context.UserCenterY * DisplayedScaleFactorY;
			rowcount = 0;

			// draw x,y axis
			g.DrawLine(DimGridPen, (int)PixUnitScaleFactorX, 0, (int)PixUnitScaleFactorX, (Height - 1));
			g.DrawLine(DimGridPen, 0, (int)PixUnitScaleFactorY, Width, (int)PixUnitScaleFactorY);

			TrodalGroup TGroup = Context.CurrentDataStore.DataArray.TrodeArray[TrodeIndex];
			SpikeChannel TC = TGroup.WireList[0];

			// When an axis sorts by file position, two extra lines mark the selected file range,
			// each at SelectedMinIndex or SelectedMaxIndex / LastTimestampTicks * 65536 data
			// units, shifted by the user centre like any other value.
			if (TC.SortType1 == SortType.FileFilterRange)
			{
				PixUnitScaleFactorX = Width / 2 + DisplayedScaleFactorX * (Context.UserCenterX + EventAggregator.SelectedFileRegionTrackBarRange.SelectedMinIndex / Context.CurrentDataStore.CurrentReadHeader.LastTimestampTicks * 65536.0);
				g.DrawLine(DimGridPen, (int)PixUnitScaleFactorX, 0, (int)PixUnitScaleFactorX, (Height - 1));
				PixUnitScaleFactorX = Width / 2 + DisplayedScaleFactorX * (Context.UserCenterX + EventAggregator.SelectedFileRegionTrackBarRange.SelectedMaxIndex / Context.CurrentDataStore.CurrentReadHeader.LastTimestampTicks * 65536.0);
				g.DrawLine(DimGridPen, (int)PixUnitScaleFactorX, 0, (int)PixUnitScaleFactorX, (Height - 1));
			}

			if (TC.SortType2 == SortType.FileFilterRange)
			{
				PixUnitScaleFactorY = Height / 2 - DisplayedScaleFactorY * (Context.UserCenterY + EventAggregator.SelectedFileRegionTrackBarRange.SelectedMinIndex / Context.CurrentDataStore.CurrentReadHeader.LastTimestampTicks * 65536.0);
				g.DrawLine(DimGridPen, 0, (int)PixUnitScaleFactorY, (Width - 1), (int)PixUnitScaleFactorY);
				PixUnitScaleFactorY = Height / 2 - DisplayedScaleFactorY * (Context.UserCenterY + EventAggregator.SelectedFileRegionTrackBarRange.SelectedMaxIndex / Context.CurrentDataStore.CurrentReadHeader.LastTimestampTicks * 65536.0);
				g.DrawLine(DimGridPen, 0, (int)PixUnitScaleFactorY, (Width - 1), (int)PixUnitScaleFactorY);
			}

			if (IsCurrent)
			{
				g.DrawRectangle(DashedGridPen, ClientRectangle);
			}
		}

		/// <summary>
		/// Paint events call Redraw without a full repaint, so only polygons, border and labels are
		/// drawn over what is already there, and the point count keeps the value from the last full
		/// draw.
		/// </summary>
		void PlotPaintHandler(object sender, PaintEventArgs e)
		{
			Redraw(e.Graphics, false);
		}

		protected override void OnPaintBackground(PaintEventArgs e)
		{
			// ErasePending is read before the base call, which clears the background, so the flag
			// decides whether the full point plot is redrawn.
			bool doRedraw = ErasePending();
			base.OnPaintBackground(e);
			if (doRedraw)
			{
				Graphics g = Overlay ? GetBackBufferGraphics() : e.Graphics;
				Redraw(g, true);
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Escape)
			{
				DrawingShape = false;
				((SortInformationGeneric)SortInfo).CancelSortPolygon();
				Invalidate();
				Cursor = Cursors.Arrow;
			}
			base.OnKeyDown(e);
		}

		/// <summary>
		/// Draws the spike dots only when fromOnPaint is true and waveforms are stored; polygons,
		/// border, channel label and point count are drawn every time.
		/// </summary>
		void Redraw(Graphics g, bool fromOnPaint)
		{
			Rectangle r = ClientRectangle;
			Pen p = ChannelPens[ChannelIndex % ChannelPens.Length];
			TrodalGroup TGroup = Context.CurrentDataStore.DataArray.TrodeArray[TrodeIndex];
			SpikeChannel TC = TGroup.WireList[0];

			// If redraw is forced erase to black background
			if (fromOnPaint)
			{
				DrawSelection(g);
				rowcount = 0;
			}


			double m_GraphDataScalingX = 65536.0;
			double pixUnitsPerDataUnitX = ToPixelValue(Width, m_GraphDataScalingX, Context.UserScaleFactorX);
			double m_GraphDataScalingY = 65536.0;
			double pixUnitsPerDataUnitY = ToPixelValue(Height, m_GraphDataScalingY, Context.UserScaleFactorY);

			// only draw when user switches to component entire screen.
			if ((!Context.IsEntireScreenComponentHide) || (Visible))
			{
				if (fromOnPaint && TC.HaveStoredSpikeWaveforms)
				{
					int MaxViewableSpikes = PreferenceStore.GetIntegerPreference(PreferenceStore.PreferenceInteger.MaxDraw);

					// Thins the plot when there are too many spikes, unless a time range is in
					// use: 100000 spikes with MaxDraw 20000 gives stride 5, while 30000 spikes
					// gives stride 1 because the quotient is cast to int.
					int DisplayedSpikeDataStride = 1;

					if (TC.NumTotalReadSpikes > MaxViewableSpikes && !HostControl.useTimeRangeCheckBox.Checked) // If we are limiting the number of drawn points, sample the data
					{
						DisplayedSpikeDataStride = (int)(TC.NumTotalReadSpikes / MaxViewableSpikes);
					}

					// Draw unsorted points in white
					p = GetPen(-1, false);

					// Bounds start inverted so the first sorted point sets them; only sorted
					// spikes update them, before the time-range test, and they stay inverted if no
					// sorted spike is found.
					Context.MaxValX = Double.MinValue;
					Context.MinValX = Double.MaxValue;
					Context.MaxValY = Double.MinValue;
					Context.MinValY = Double.MaxValue;

					// Unsorted spikes go first so the sorted dots are drawn over them; both passes
					// share rowcount, so the sorted pass can draw only up to 2*MaxDraw points in
					// total.
					for (int i = 0; i < TC.NumTotalReadSpikes; i += DisplayedSpikeDataStride)
					{
						Spike s = TC.Spikes[i];

						if (s.SortUnitID < 0)
						{
							SortPoint SortPt = s.SpikeSortPoint;

							// This unit didn't have timestamped ticks anymore
							if (SortPt == null)
								break;

							if (HostControl.useTimeRangeCheckBox.Checked)
							{
								// Spikes before the range are skipped, but the first spike past it
								// ends the loop, which presumes the spikes are in ascending
								// timestamp order.
								if (s.TimestampTicks < EventAggregator.SelectedFileRegionTrackBarRange.SelectedMinIndex)
									continue;
								if (s.TimestampTicks > EventAggregator.SelectedFileRegionTrackBarRange.SelectedMaxIndex)
									break;
							}

							float xPix = (float)(Width / 2 + pixUnitsPerDataUnitX * (Context.UserCenterX + SortPt.Sort1));
							float yPix = (float)(Height / 2 - pixUnitsPerDataUnitY * (Context.UserCenterY + SortPt.Sort2));
							g.DrawLine(p, xPix, yPix, xPix, yPix + 1);
							rowcount++;

							// Limit the number of unsorted points drawn
							if (rowcount > MaxViewableSpikes)
								break;
						}
					}

					for (int i = 0; i < TC.NumTotalReadSpikes; i += DisplayedSpikeDataStride)
					{
						Spike s = TC.Spikes[i];
						SortPoint SortPt = s.SpikeSortPoint;
						if (s.SortUnitID >= 0)
						{

							// This unit didn't have timestamped ticks anymore
							if (SortPt == null)
								break;

							if (SortPt.Sort1 > Context.MaxValX)
								Context.MaxValX = SortPt.Sort1;
							if (SortPt.Sort1 < Context.MinValX)
								Context.MinValX = SortPt.Sort1;

							if (SortPt.Sort2 > Context.MaxValY)
								Context.MaxValY = SortPt.Sort2;
							if (SortPt.Sort2 < Context.MinValY)
								Context.MinValY = SortPt.Sort2;


							if (HostControl.useTimeRangeCheckBox.Checked)
							{
								if (s.TimestampTicks < EventAggregator.SelectedFileRegionTrackBarRange.SelectedMinIndex)
									continue;
								if (s.TimestampTicks > EventAggregator.SelectedFileRegionTrackBarRange.SelectedMaxIndex)
									break;
							}

							float xPix = (float)(Width / 2 + pixUnitsPerDataUnitX * (Context.UserCenterX + SortPt.Sort1));
							float YPix = (float)(Height / 2 - pixUnitsPerDataUnitY * (Context.UserCenterY + SortPt.Sort2));

							// Each sorted dot takes the pen for its own SortUnitID, so the colour
							// marks cluster membership.
							p = GetPen(s.SortUnitID, false);
							g.DrawLine(p, xPix, YPix, xPix, YPix + 1); // Set to 1 if you only want 1 dot, not a thick dot
							rowcount++;
							if (rowcount > MaxViewableSpikes * 2)
								break;
						}
					}
				}

				// DRAW POLYGONS
				for (int p_indx = 0; p_indx < ((SortInformationGeneric)SortInfo).SortPolygonList.Count; p_indx++)
				{
					// Every polygon uses the pen of the selected interspike panel rather than a
					// colour of its own.
					p = GetPen(EventAggregator.SelectedInterspikePanel, false); // use same color as shape

					SortInformationGeneric.Polygon SortPolygon = ((SortInformationGeneric)SortInfo).SortPolygonList[p_indx];
					SortInformationGeneric.Polygon.Vertex LastVertex;

					// Starting a closed polygon with its last vertex as the previous point makes
					// the first segment join last to first and close the outline; an open polygon
					// draws only the segments between neighbouring vertices.
					if (SortPolygon.IsClosed)
						LastVertex = SortPolygon.LastVertex;
					else
						LastVertex = null;

					foreach (SortInformationGeneric.Polygon.Vertex vertex in SortPolygon.Vertices)
					{
						if (LastVertex != null)
						{
							int xa = SanitizeDrawingCoord((int)(Width / 2 + pixUnitsPerDataUnitX * (Context.UserCenterX + LastVertex.X)), Width);
							int xb = SanitizeDrawingCoord((int)(Width / 2 + pixUnitsPerDataUnitX * (Context.UserCenterX + vertex.X)), Width);
							int ya = SanitizeDrawingCoord((int)(Height / 2 - pixUnitsPerDataUnitY * (Context.UserCenterY + LastVertex.Y)), Height);
							int yb = SanitizeDrawingCoord((int)(Height / 2 - pixUnitsPerDataUnitY * (Context.UserCenterY + vertex.Y)), Height);

							g.DrawLine(p, xa, ya, xb, yb);
						}
						LastVertex = vertex;
					}
				}
			}

			if (!Context.IsEntireScreenComponentHide)
				g.DrawRectangle(IsCurrent ? Pens.Red : Pens.Gray, r);

			// Channel label sits at the top left; the point count is measured so its right edge
			// sits 5 pixels from the panel edge.
			g.DrawString("Channel " + Context.CurrentDataStore.GetChannelIDfromIndex(ChannelIndex), LabelFont, WhiteBrush, 3, 2);

			string msg = rowcount.ToString() + " points";
			SizeF sz = g.MeasureString(msg, LabelFont);
			g.DrawString(msg, LabelFont, WhiteBrush, (Width - sz.Width) - 5, 0);
		}

		#endregion // Drawing code

		#region Helper Functions


		/// <summary>
		/// DrawQueuedPoint - Finds the spike nearest the given point and highlights it.
		/// </summary>
		Spike DrawQueuedPoint(int Xcenterpoint, int Ycenterpoint)
		{
			// Runs on the search task; compares each spike's pixel position with the target and
			// returns the first one close enough, not the closest.
			TrodalGroup TGroup = Context.CurrentDataStore.DataArray.TrodeArray[TrodeIndex];
			SpikeChannel TC = TGroup.WireList[0];
			double m_GraphDataScalingX = 65536.0;

			DrawsInProcess++; // for logging only
			try
			{
				for (int WireNum = 0; WireNum < TC.NumTotalReadSpikes; WireNum++)
				{
					// If the UI queued a newer position during the scan, the scan restarts from
					// index 0 with that position in the same iteration, so a single task follows a
					// fast-moving cursor.
					if (QueuedDrawEvent) // set up new test point to be go back through the loop and retest
					{
						WireNum = 0;
						Xcenterpoint = QueuedDrawEventX;
						Ycenterpoint = QueuedDrawEventY;
						QueuedDrawEvent = false;
					}

					Spike s = TC.Spikes[WireNum];
					SortPoint SortPt = s.SpikeSortPoint;

					// if sort pt is null user has changed file and is highlighting but code hasn't gotten there yet to clear waveforms.  Clearing them now
					if (SortPt == null)
					{
						for (int i = 0; i < highlightedSpikes.Length; i++)
							highlightedSpikes[i] = null;
						return null;
					}

					if (HostControl.useTimeRangeCheckBox.Checked)
					{
						if (s.TimestampTicks < EventAggregator.SelectedFileRegionTrackBarRange.SelectedMinIndex)
							continue;
						if (s.TimestampTicks > EventAggregator.SelectedFileRegionTrackBarRange.SelectedMaxIndex)
							break;
					}

					float xPix = (float)(Width / 2 + ToPixelValue(Width, m_GraphDataScalingX, Context.UserScaleFactorX) * (Context.UserCenterX + SortPt.Sort1));
					float yPix = (float)(Height / 2 - ToPixelValue(Height, m_GraphDataScalingX, Context.UserScaleFactorY) * (Context.UserCenterY + SortPt.Sort2));

					float xdiff = xPix - Xcenterpoint;
					float ydiff = yPix - Ycenterpoint;
					// This is the squared distance, so the test below accepts spikes within about
					// 3.16 pixels (sqrt 10) of the cursor.
					float radius = (xdiff) * (xdiff) + (ydiff) * (ydiff); // Find distance to mouse
					if (radius < 10) // Find spike close to mouse
					{
						int numWires = Context.CurrentDataStore.DataArray.Trodalness;
						// Example: a trode with 4 wires at TrodeIndex 3 fills slots 12 to 15 with
						// the spike at the same index on each wire; the length checks skip wires
						// that have fewer spikes.
						int DestSpikeIndex = TrodeIndex * numWires;
						// The redraw event fires only when the hit spike differs from the one
						// already in the trode's first slot, so hovering over the same dot does
						// not keep redrawing.
						if (highlightedSpikes[DestSpikeIndex] != s) // If point is new
						{
							for (int who = 0; who < numWires; who++)
							{
								if ((TGroup.WireList.Length) > who)
									if (TGroup.WireList[who].Spikes.Length > WireNum)
									{
										highlightedSpikes[DestSpikeIndex + who] = TGroup.WireList[who].Spikes[WireNum];
									}
							}
							EventAggregator.TriggerDrawHighlightedSpike(TrodeIndex);
						}

						return s;
					}
				}

				// If the mouse didn't hit 
				for (int i = 0; i < highlightedSpikes.Length; i++)
					highlightedSpikes[i] = null;
				EventAggregator.TriggerDrawHighlightedSpike(TrodeIndex);

				return null;
			}
			finally
			{
				// Clearing DrawTask under the lock is what lets the next mouse move start a new
				// search; without it the move handler would see a task that is still running and
				// only queue positions.
				lock (runTasksLock)
					DrawTask = null;
			}
		}

		int SanitizeDrawingCoord(int c, int range)
		{
			return c;
		}

		/// <summary>
		/// Inclusive range test that works whichever bound is larger: IsBetween(7, 10, 2, 5) checks
		/// 2-5 &lt;= 7 &lt;= 10+5 and returns true.
		/// </summary>
		bool IsBetween(int value, int a, int b, int tolerance)
		{
			if (a < b)
				return value >= a - tolerance && value <= b + tolerance;
			return value >= b - tolerance && value <= a + tolerance;
		}

		bool IsNear(int value, int target)
		{
			return Math.Abs(value - target) <= NearTolerance;
		}

		/// <summary>
		/// Tests the last position seen by MouseMoveHandler; the matching vertex index is thrown
		/// away.
		/// </summary>
		public bool TryGetPolygonAt(out int polygonIndex, out bool nearLine)
		{
			int vertexIndex;
			return FindPolygonAt(MouseX, MouseY, out vertexIndex, out polygonIndex, out nearLine);
		}

		/// <summary>
		/// Checks polygons in list order and stops at the first one whose vertex or edge is near
		/// the point or that contains it; as a side effect it sets the cursor to show which case
		/// matched.
		/// </summary>
		bool FindPolygonAt(int xPix, int yPix, out int vertexIndex, out int polygonIndex, out bool nearLine)
		{
			vertexIndex = -1;
			polygonIndex = -1;
			nearLine = false;
			double m_GraphDataScaling = 65536.0;
			int foundVertex = 0;
			bool foundLine = false;

			for (int i = 0; i < ((SortInformationGeneric)SortInfo).NumValidSortPolygons; i++)
			{
				// The mouse is converted to data units relative to the panel centre. The user
				// centre is subtracted here, as in MouseDownHandler.
				double x = FromPixelValue(Width, m_GraphDataScaling, Context.UserScaleFactorX) * (xPix - Width / 2) - Context.UserCenterX;
				double y = FromPixelValue(Height, m_GraphDataScaling, Context.UserScaleFactorY) * (Height / 2 - yPix) - Context.UserCenterY;

				// The 5-pixel NearTolerance is converted to data units with the X scale only, and
				// that value is used for both axes.
				if (((SortInformationGeneric)SortInfo).SortPolygonList[i].IsNearVertex(x, y, FromPixelValue(Width, m_GraphDataScaling, Context.UserScaleFactorX) * NearTolerance, ref foundVertex, ref foundLine))
				{
					polygonIndex = i;
					nearLine = foundLine;
					vertexIndex = foundVertex;
					break;
				}
				if (vertexIndex >= 0)
				{
					polygonIndex = i;
					break;
				}
				if (((SortInformationGeneric)SortInfo).SortPolygonList[i].IsInsidePolygon(x, y))
				{
					polygonIndex = i;
					break;
				}
			}

			if (polygonIndex >= 0)
			{
				if (nearLine)
					Cursor = Cursors.NoMove2D;
				else if (vertexIndex >= 0)
					Cursor = Cursors.Cross;
				else
					Cursor = Cursors.SizeAll;
			}
			else
				Cursor = Cursors.Arrow;

			return polygonIndex >= 0;
		}
		#endregion

		/// <summary>
		/// Redraws only when a time range is active or a sort axis depends on the file range,
		/// because only then do selection changes alter what is drawn; the null checks keep this
		/// safe before any data is loaded.
		/// </summary>
		public override void Apply()
		{
			bool updateTrode = false;
			if (Context != null && Context.CurrentDataStore != null && Context.CurrentDataStore.DataArray != null && Context.CurrentDataStore.DataArray.TrodeArray != null
				&& TrodeIndex < Context.CurrentDataStore.DataArray.TrodeArray.Length)
			{
				TrodalGroup TGroup = Context.CurrentDataStore.DataArray.TrodeArray[TrodeIndex];
				SpikeChannel m_chan = TGroup.WireList[0];
				updateTrode = (m_chan.SortType1 == SortType.FileFilterRange) || (m_chan.SortType2 == SortType.FileFilterRange);
			}

			if (HostControl.useTimeRangeCheckBox.Checked || updateTrode)
			{
				InvalidateEraseRedraw();
			}
		}


		#region Handlers

		// Mouse down
		void MouseDownHandler(object sender, MouseEventArgs e)
		{
			switch (e.Button)
			{
				case MouseButtons.Left:
					// Handle left mouse button clicks
					this.BringToFront();
					if (DrawingShape)
						break;
					// In the Add, Remove and Invalidate modes and any circle-cluster mode, a left
					// press starts a new hand-drawn polygon. Existing polygons are deleted first, so
					// only one is ever active.
					if (EventAggregator.mouseStatusUpdateType == EventAggregator.UpdateType.Addition
						|| EventAggregator.mouseStatusUpdateType == EventAggregator.UpdateType.Deletion
						|| EventAggregator.mouseStatusUpdateType == EventAggregator.UpdateType.Invalidation
						|| EventAggregator.mouseStatusUpdateType == EventAggregator.UpdateType.StartAutoCircleCluster
						|| EventAggregator.mouseStatusUpdateType == EventAggregator.UpdateType.StartOutCircleCluster
						|| EventAggregator.mouseStatusUpdateType == EventAggregator.UpdateType.StartInCircleCluster)
					{
						EventAggregator.mouseStatusWaveIdentificationMethod = EventAggregator.WaveformIdentificationMethod.Hand;
						ptMouseDown = new Point(e.X, e.Y);
						((SortInformationGeneric)SortInfo).DeleteAllSortPolygons();

						const double m_GraphDataScalingX = 65536.0;
						double DisplayedScaleFactorX = FromPixelValue(Width, m_GraphDataScalingX, Context.UserScaleFactorX);
						double DisplayedScaleFactorY = FromPixelValue(Height, m_GraphDataScalingX, Context.UserScaleFactorY);

						((SortInformationGeneric)SortInfo).StartSortPolygon(DisplayedScaleFactorX * (e.X - Width / 2) - Context.UserCenterX, DisplayedScaleFactorY * (Height / 2 - e.Y) - Context.UserCenterY, false);
						DownX = e.X;
						DownY = e.Y;
						Invalidate();
						DrawingShape = true;
						break;
					}
					else
					{
						// Any other left press acts like a right press and starts a pan from the
						// current centre.
						ptMouseDown = new Point(e.X, e.Y);
						mouseDownXoffet = Context.UserCenterX;
						mouseDownYoffset = Context.UserCenterY;
						Drawing = true;
						Cursor = Cursors.SizeAll;
						Resize(e.X, e.Y);
					}
					break;
				case MouseButtons.Right:
					this.BringToFront();
					if (DrawingShape)
						break;

					ptMouseDown = new Point(e.X, e.Y);
					mouseDownXoffet = Context.UserCenterX;
					mouseDownYoffset = Context.UserCenterY;
					Drawing = true;
					Cursor = Cursors.SizeAll;
					Resize(e.X, e.Y);
					break;

				default:
					break;
			}
		}

		void MouseClickHandler(object sender, MouseEventArgs e)
		{
			if (e.Button != MouseButtons.Left)
				return;
			Resize(e.X, e.Y);
		}

		// Handler for MouseMove events 
		void MouseMoveHandler(object sender, MouseEventArgs e)
		{
			MouseX = e.X;
			MouseY = e.Y;
			// In an update mode that has not started a shape, moves only set the cross cursor and
			// refresh the status text; no search or pan happens.
			if (EventAggregator.mouseStatusUpdateType != EventAggregator.UpdateType.None && !DrawingShape)
			{
				this.Cursor = Cursors.Cross;
				Resize(e.X, e.Y);
				return;
			}

			if (DrawingShape)
			{
				const double m_GraphDataScalingX = 65536.0;

				int Dx = e.X - DownX;
				int Dy = e.Y - DownY;
				double distmove = Math.Sqrt(Dx * Dx + Dy * Dy);

				// Adding a vertex only after more than 2 pixels of movement keeps a slow drag from
				// piling up near-duplicate vertices.
				if (distmove > 2)
				{
					((SortInformationGeneric)SortInfo).AddVertexToSortPolygon(ComputeXCoordinate(e.X, m_GraphDataScalingX), ComputeYCoordinate(e.Y, m_GraphDataScalingX));
					DownX = e.X;
					DownY = e.Y;
					Invalidate();
				}
				return;
			}

			if (Drawing) // drag mode
			{
				const double m_GraphDataScalingX = 65536.0;
				double DisplayedScaleFactorX = FromPixelValue(Width, m_GraphDataScalingX, Context.UserScaleFactorX);
				const double m_GraphDataScalingY = 65536.0;
				double DisplayedScaleFactorY = FromPixelValue(Height, m_GraphDataScalingY, Context.UserScaleFactorY);

				// offset for current mouse position - starting position
				Context.UserCenterX = mouseDownXoffet + (e.X - ptMouseDown.X) * DisplayedScaleFactorX;
				Context.UserCenterY = mouseDownYoffset + (ptMouseDown.Y - e.Y) * DisplayedScaleFactorY;
				Cursor = Cursors.SizeAll;

				InvalidateEraseRedraw();
			}
			else
			{
				// This function limits the number of draw events that
				// will happen if it is overloaded.
				Cursor = Cursors.Arrow;
				QueuedDrawEventX = e.X;
				QueuedDrawEventY = e.Y;

				QueuedDrawEvent = true;
				try
				{
					// If a another query thread is still searching for the sorted data, don't start a new one to avoid high overhead during fast event rates
					bool noTasks;
					// Starts a search only if none exists or the last one has finished; otherwise
					// the flag set above makes the running search pick up this position.
					lock (runTasksLock)
						noTasks = DrawTask == null
							|| DrawTask.Status == TaskStatus.RanToCompletion;

					if (noTasks)
					{
						QueuedDrawEvent = false;
						StartDrawTask(e.X, e.Y);
					}
				}
				catch
				{
					QueuedDrawEvent = false;
					StartDrawTask(e.X, e.Y);
				}
			}

			HostControl.statusTextBox.Text = DrawsInProcess.ToString();
		}


		// Mouse Button up
		protected override void OnMouseUp(MouseEventArgs e)
		{
			if (Drawing)
			{
				Drawing = false;
				Cursor = Cursors.Arrow;
			}


			// This runs on any button release while an update mode is set: it closes the polygon,
			// reclassifies only when a unit is selected (passing the file range only if the
			// time-range box is checked), and then resets both mouse modes.
			if (EventAggregator.mouseStatusUpdateType != EventAggregator.UpdateType.None)
			{
				((SortInformationGeneric)SortInfo).FinishSortPolygon();
				DrawingShape = false;
				int sortUnit = EventAggregator.SelectedInterspikePanel;
				if (sortUnit >= 0)
				{
					Context.CurrentDataStore.ReclassifyAndUpdateHeaderCounts(new TrodeGroupID(ChannelIndex), (Int16)sortUnit, EventAggregator.mouseStatusUpdateType, 
					    HostControl.useTimeRangeCheckBox.Checked ? EventAggregator.SelectedFileRegionTrackBarRange : null, EventAggregator.mouseStatusWaveIdentificationMethod, 0);
					((SortInformationGeneric)SortInfo).DeleteAllSortPolygons();
					EventAggregator.TriggerRefreshVisiblePlots();
				}
				else
					((SortInformationGeneric)SortInfo).DeleteAllSortPolygons();
				
				EventAggregator.mouseStatusUpdateType = EventAggregator.UpdateType.None;
				EventAggregator.mouseStatusWaveIdentificationMethod = EventAggregator.WaveformIdentificationMethod.None;
				this.Cursor = Cursors.Arrow;

				// Update clusters
				HostControl.OnInterspikePanelFocusChanged(new TrodeGroupID(ChannelIndex), sortUnit);
			}

			// Process left mouse button clicks - finish the shape being drawn
			if (e.Button == MouseButtons.Left)
			{
				if (DrawingShape)
				{
					DrawingShape = false;
					((SortInformationGeneric)SortInfo).FinishSortPolygon();
					this.InvalidateEraseRedraw();
				}
			}

			// Process right mouse button click.
			if (e.Button == MouseButtons.Right)
			{
				// Right release while drawing discards the polygon; otherwise both context menus
				// are shown at the click point if they exist.
				if (DrawingShape)// If we are drawing a shape need right click.  Right click will close the figure
				{
					DrawingShape = false;
					((SortInformationGeneric)SortInfo).CancelSortPolygon();
					Invalidate();
					Cursor = Cursors.Arrow;
				}
				else // else right mouse button shows a menu for choosing waveform or PCA plots
				{
					Point ClickPt = new Point(e.X, e.Y);
					if (Context.AddTrodeContextMenu != null)
						Context.AddTrodeContextMenu.Show(this, ClickPt);

					if (Context.ContextMenuTrodeControl != null)
						Context.ContextMenuTrodeControl.Show(this, ClickPt);
				} 
			}

			base.OnMouseUp(e);
		}

		/// <summary>
		/// Handles MouseDoubleClick event
		/// </summary>
		/// <param name="e"></param>
		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			if (e.Button != MouseButtons.Left)
				return ;

			// A left double-click finishes a polygon in progress; with no shape being drawn it is
			// passed to the base control.
			this.BringToFront();
			if (DrawingShape)
			{
				((SortInformationGeneric)SortInfo).FinishSortPolygon();
				this.InvalidateEraseRedraw();
				DrawingShape = false;
			}
			else
				base.OnMouseDoubleClick(e);
		}		

		/// <summary>
		/// Called on Mouse Leave - Handles the MouseLeave event and resets the mouse cursor
		/// </summary>
		void MouseLeaveHandler(object sender, EventArgs e)
		{
			this.Cursor = Cursors.Arrow;
		}
		#endregion

		/// <summary>
		/// Updates the status text box with the channel and X offset
		/// </summary>
		/// <param name="xPix"></param>
		/// <param name="yPix"></param>
		public override void Resize(int xPix, int yPix)
		{
			// Writes to the status box only for the current, visible plot; the channel number
			// shown is ChannelIndex + 1, unlike the 0-based index used elsewhere.
			if (!IsCurrent)
				return;

			if (this.Visible == true)
			{
				DrawText.Length = 0;
				DrawText.Append("Channel " + (ChannelIndex + 1) + "\r\n\r\n");

				DrawText.Append("XOffset " + Context.UserCenterX.ToString());

				if (HostControl != null)
					HostControl.statusTextBox.Text = DrawText.ToString();
			}

		}

		void InitializeComponent()
		{
			SuspendLayout();
			ResumeLayout(false);
		}

		/// <summary>
		/// Carries the owner and coordinates for one search, so StartDrawTask can hand the task a
		/// delegate with its own copy of them.
		/// </summary>
		sealed class SpikeSearchState
		{
			public ClusterPlot Owner;
			public int SearchX;
			public int SearchY;

			public void RunSearch()
			{
				Owner.DrawQueuedPoint(SearchX, SearchY);
			}
		}
	}
}
