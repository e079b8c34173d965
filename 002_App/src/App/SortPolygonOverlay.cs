/*
 * Draws a channel's spikes as points on a centred X/Y plane, together with that channel's sort
 * polygons, and lets the mouse create, pan, rotate and reshape those polygons. Painting drains the
 * channel's spike queue onto the surface. A full background redraw clears the surface, reopens the
 * queue and resets the spike count. The mouse handlers share a small set of flags and the fields
 * mouseDownX and mouseDownY, which hold a vertex index and a polygon index found by
 * isMouseInPolygon. A press arms an action, moves carry it out, and release or leaving the control
 * ends it. Pan, rotate and finished-polygon edits are pushed to the undo stack.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ClassLibraryShared;

namespace App
{
    internal class SortPolygonOverlay : ChartControlBase
    {
        const int errorRange = 8;	// # of pixels to wiggle

        /// <summary>
        /// Static, so every instance shares the host set by the most recent SetHost call; the
        /// handlers cast it to ChannelView to reach its text boxes and zoom.
        /// </summary>
        static public UserControl HostControl;

        /// <summary>
        /// Spikes drawn since the last full background redraw; drawBackground and drawSortSpikes
        /// reset it, and each dequeued spike adds one.
        /// </summary>
        int numSpikes = 0;
        int mouseX;
        int mouseY;
        /// <summary>
        /// After a press or hover, isMouseInPolygon writes the near vertex index here (-1 when
        /// none), and a vertex drag in OnMouseMove uses it.
        /// </summary>
        int mouseDownX = -1;
        /// <summary>
        /// Holds the polygon index under the cursor (-1 when none); rotation, panning, vertex moves
        /// and the region name in UpdateInfoText all index with it.
        /// </summary>
        int mouseDownY = -1;
        /// <summary>
        /// Press position; panning measures its offset from here, and a new polygon starts here
        /// once the drag passes errorRange.
        /// </summary>
        Point pointStart = new Point();

        bool bPanningPolygon = false;		// translating whole polygon on screen
        bool bRotatingPolygon = false;		// rotating whole polygon on screen
        bool bRecordingPolygon = false;		// in mid-polygon recording
        bool bRecordPolygonOnTheNextMove = false;		// Have we clicked before dragging down to start the polygon?

        /// <summary>
        /// Set by a press on empty space; the next move past errorRange turns it into
        /// bRecordingPolygon, and every mouse up clears it.
        /// </summary>
        bool bRecordedPolygon = false;		// already recorded for this time around
        /// <summary>
        /// Angle of the press point about the rotated polygon's centroid; rotation applies the
        /// current angle minus this value.
        /// </summary>
        double startAngle;

        private ToolTip viewToolTip = new ToolTip();
        private StringBuilder stringBuilder = new StringBuilder(2048);

        //
        // Functions to create 2-d sorts
        //
        public SortPolygonOverlay()
        {
            Paint += SpikeView_Paint;
            MouseDown += SpikeView_MouseDown;
            MouseClick += SpikeView_MouseClick;
            Overlay = true;
            ShowSizeGrip = false;
            viewToolTip.AutomaticDelay = 200;	// Default is 500ms.
            viewToolTip.UseFading = false;
            ShowCheckBox = false;
            // Installs the default tooltip that invites the user to drag out a polygon.
            BuildView();
        }

        /// <summary>
        /// Region letters shown by UpdateInfoText, indexed by polygon index; index 0 reads "A".
        /// </summary>
        readonly static string[] regionNames = new string[] { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L" };

        public override void SetHost(UserControl newParent)
        {
            HostControl = newParent;
        }

        private void BuildView()
        {
            viewToolTip.SetToolTip(this, "Click and drag to create new sort polygon");
            viewToolTip.Active = true;
        }

        // Clear and draw the X, Y axis
        private void drawBackground(Graphics g)
        {
            g.Clear(BackColor);

            // Integer division before the float conversion, so an odd width of 201 puts the axis
            // at 100.
            float newMiddleX = Width / 2;
            float newMiddleY = Height / 2;
            numSpikes = 0;

            g.DrawLine(axisPen, (int)newMiddleX, 0, (int)newMiddleX, Height - 1);
            g.DrawLine(axisPen, 0, (int)newMiddleY, Width, (int)newMiddleY);

            if (bHasFocus)
                g.DrawRectangle(highlightedBorderPen, ClientRectangle);
        }

        void SpikeView_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
        {
            drawSortSpikes(e.Graphics, false);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            bool bErased = ErasePending();
            base.OnPaintBackground(e);
            if (bErased)
            {
                // The overlay draws into the base class back buffer, and falls back to the event's
                // Graphics when no buffer is returned.
                Graphics g = Overlay ? this.GetBackBufferGraphics() : e.Graphics;
                if (g == null)
                    g = e.Graphics;
                drawSortSpikes(g, true);
            }
        }

        /// <summary>
        /// Draws the spikes that are queued, then redraws every polygon outline, the disabled cross
        /// and the channel label; with bDrawBackground it first clears and reopens the spike list,
        /// so all retained spikes are drawn again.
        /// </summary>
        private void drawSortSpikes(Graphics g, bool bDrawBackground)
        {
            double startTime = Clock.GetTime();
            ChannelState ephysChannel = ChannelHub.AppSession.EphysData[iBox, iChannel];
            Rectangle spikeViewRect = this.ClientRectangle;
            // Shrunk by one pixel because GDI+ DrawRectangle covers Width+1 by Height+1 pixels, so
            // the focus border would fall off the right and bottom edges.
            spikeViewRect.Width -= 1;
            spikeViewRect.Height -= 1;

            if (!sortInfo.Exclude)
            {
                if (ChannelHub.AppSession.Config.isSortParameterUnknown(sortInfo))
                {
                    drawUnknownSortRegion(g);
                }
                else
                {
                    int virtualChannelsPerPhysical = ActiveRecording.VirtualChannelsPerPhysical(iBox);
                    // Colour is chosen per physical channel: with 4 virtual channels per physical
                    // and 8 colours, iChannel 13 gives 13/4 = 3, so sortColors[3].
                    Pen penForSort = sortInfo.RecordSpikes ? sortColors[(iChannel / virtualChannelsPerPhysical) % sortColors.Length] : disabledPen;
                    Pen highlightPen = penForSort;

                    if (bDrawBackground)
                    {
                        drawBackground(g);
                        ephysChannel.SpikeList.Open();
                        numSpikes = 0;
                    }

                    double zoomBits = ChannelHub.AppSession.Config.getZoomBits(sortInfo);
                    // Dequeues until the queue is empty or a null entry appears, so each queued
                    // spike is drawn once; without a background redraw earlier points stay on the
                    // surface.
                    while (ephysChannel.SpikeList.Count > 0)
                    {
                        ChannelState.SpikeInformation spike = ephysChannel.SpikeList.Dequeue();
                        if (spike == null)
                            break;

                        float x = (float)(Width / 2 + transformForSortSize(Width, zoomBits, ActiveRecording.sortXScale) * spike.spikeX);
                        // Screen Y is subtracted from the centre because spikeY grows upward while
                        // pixel rows grow downward.
                        float y = (float)(Height / 2 - transformForSortSize(Height, zoomBits, ActiveRecording.sortYScale) * spike.spikeY);
                        // Each spike is a two-pixel vertical mark; spikes with Unit above 0 get
                        // their unit's pen, and unsorted ones get the channel pen.
                        g.DrawLine(spike.Unit > 0 ? GetPenForUnit(iChannel, spike.Unit, virtualChannelsPerPhysical, false) : highlightPen, x, y, x, y + 1);
                        numSpikes++;
                    }

                    if (bHasFocus)
                        ((ChannelView)HostControl).numSpikesTextBox.Text = numSpikes.ToString();

                    for (int i = 0; i < sortInfo.SortPolygonList.Count; i++)
                    {
                        // Pen selection uses i+1 so polygon 0 shares the colour rule of unit 1,
                        // matching the Unit numbers given to sorted spikes.
                        highlightPen = penSortColorStrongHighlight(iChannel, i + 1, virtualChannelsPerPhysical, sortInfo.Disabled);
                        Pen penPoly = highlightPen;

                        SortInformationGeneric.Polygon polygon = sortInfo.SortPolygonList[i];
                        SortInformationGeneric.Polygon.Vertex v1;
                        // For a closed polygon the walk starts from the last vertex, so the
                        // closing edge back to the first vertex is drawn; an open one skips
                        // drawing for its first vertex.
                        if (polygon.IsClosed)
                            v1 = polygon.LastVertex;
                        else
                            v1 = null;
                        foreach (SortInformationGeneric.Polygon.Vertex v2 in polygon.Vertices)
                        {
                            if (v1 != null)
                            {
                                int x1 = adjustToPolygonQuantization((int)(Width / 2 + v1.X * transformForSortSize(Width, zoomBits, ActiveRecording.sortXScale)), Width);
                                int x2 = adjustToPolygonQuantization((int)(Width / 2 + v2.X * transformForSortSize(Width, zoomBits, ActiveRecording.sortXScale)), Width);
                                int y1 = adjustToPolygonQuantization((int)(Height / 2 - v1.Y * transformForSortSize(Height, zoomBits, ActiveRecording.sortYScale)), Height);
                                int y2 = adjustToPolygonQuantization((int)(Height / 2 - v2.Y * transformForSortSize(Height, zoomBits, ActiveRecording.sortYScale)), Height);
                                // When both ends share an X or a Y, that end is moved one pixel,
                                // so a segment is never drawn between equal coordinates on an
                                // axis.
                                if (x1 == x2)
                                    x2++;
                                if (y1 == y2)
                                    y2++;
                                g.DrawLine(penPoly, x1, y1, x2, y2);
                            }
                            v1 = v2;
                        }
                    }

                    if (!sortInfo.RecordSpikes)
                    {
                        // When we're not recording spikes, draw an 'X' across the screen
                        g.DrawLine(disabledPen, 0, 0, Width - 1, Height - 1);
                        g.DrawLine(disabledPen, 0, Height - 1, Width - 1, 0);
                    }
                }
            }

            if (!sortInfo.Exclude)
            {
                // Draw the channel label in the view
                g.FillRectangle(Brushes.DimGray, 0, 0, 20, 16);
                if (!ActiveRecording.ShowPolygonChannels)
                {
                    g.DrawRectangle(bHasFocus ? Pens.Red : Pens.Gray, spikeViewRect);
                }
                g.DrawString((iChannel + 1).ToString(), drawingFont8, whiteLabelBrush, 3, 2);
            }


            // Only channel 0 does this, and only for diagnostic type 3; the elapsed time of this
            // paint, now minus startTime, is passed to the recalculation.
            if ((iChannel == 0) && (ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.DiagnosticType) == 3))
            {
                // Force all calculations and buffering
                double now = Clock.GetTime();
                ChannelInfo ps = ChannelHub.AppSession.ProcessingState[iBox];
                if (ps != null)
                {
                    ChannelHub.AppSession.EphysData.RecalculateStandardDeviationOnSortList(ps.SortBeginTimestamp, now - startTime, false);
                }
            }
        }

        /// <summary>
        /// Returns the coordinate as given; each polygon vertex coordinate passes through it before
        /// drawing.
        /// </summary>
        private int adjustToPolygonQuantization(int coord, int dim)
        {
            return coord;
        }

        /// <summary>
        /// True when value lies between the two bounds in either order, widened by slop at both
        /// ends: bounds 10 and 4 with slop 2 accept 2 through 12, and reject 13.
        /// </summary>
        private bool isSamePolygon(int value, int bound1, int bound2, int slop)
        {
            if (bound1 < bound2)
                return (value >= bound1 - slop)
                    && !(value > bound2 + slop);
            else
                return (value >= bound2 - slop)
                    && !(value > bound1 + slop);
        }

        /// <summary>
        /// True when two pixel values differ by at most errorRange (8): 10 and 18 pass, 10 and 19
        /// do not.
        /// </summary>
        private bool areWithinErrorRange(int a, int b)
        {
            return Math.Abs(a - b) <= errorRange;
        }

        /// <summary>
        /// Tests the last tracked mouse position, and moves the cursor and tooltip as a side effect
        /// of isMouseInPolygon.
        /// </summary>
        public bool TryGetHover(out int idxPolygon, out bool bVertex)
        {
            int idxVertex;
            return isMouseInPolygon(mouseX, mouseY, out idxVertex, out idxPolygon, out bVertex);
        }

        /// <summary>
        /// Converts the pixel point to sort units around the centre and checks valid polygons in
        /// list order: the first one with a near vertex wins, then the first one that contains the
        /// point. It sets the cursor and tooltip to match and returns whether a polygon was found.
        /// </summary>
        private bool isMouseInPolygon(int mouse_x, int mouse_y, out int idxVertex, out int idxPolygon, out bool bVertex)
        {
            idxVertex = -1;     // vertex in a polygon that's close to the cursor.  -1 == no close vertex
            idxPolygon = -1;    // polygon in the list that's: 1) being touched by the cursor, or 2) has a close vertex.
            bVertex = false;    // Is the cursor on the perimeter/adjacent (bVertex true), or inside the polygon?
            double zoomBits = ChannelHub.AppSession.Config.getZoomBits(sortInfo);
            int i;
            int nearVertex = 0;
            bool onPerimeter = false;
            for (i = 0; i < sortInfo.NumValidSortPolygons; i++)    // "closed" and "not empty"
            {
                // The vertex tolerance is errorRange pixels converted with the X scale, and the
                // same distance is applied on both axes in sort units.
                if (sortInfo.SortPolygonList[i].IsNearVertex(quantizedSortSize(Width, zoomBits, ActiveRecording.sortXScale) * (mouse_x - Width / 2), quantizedSortSize(Height, zoomBits, ActiveRecording.sortYScale) * (Height / 2 - mouse_y), quantizedSortSize(Width, zoomBits, ActiveRecording.sortXScale) * errorRange, ref nearVertex, ref onPerimeter))
                {
                    idxPolygon = i;     // Got the polygon with a close vertex.  Stop here.
                    bVertex = onPerimeter;
                    idxVertex = nearVertex;
                    break;
                }
                if (idxVertex >= 0)
                {
                    idxPolygon = i;
                    break;
                }
                if (sortInfo.SortPolygonList[i].IsInsidePolygon(quantizedSortSize(Width, zoomBits, ActiveRecording.sortXScale) * (mouse_x - Width / 2), quantizedSortSize(Height, zoomBits, ActiveRecording.sortYScale) * (Height / 2 - mouse_y)))
                {
                    idxPolygon = i;
                    break;
                }
            }

            if (idxPolygon >= 0)
            {
                // Perimeter hits rotate, near vertices move alone, and interior hits pan the whole
                // polygon; the mouse handlers branch the same way.
                if (bVertex)
                    setCursor(System.Windows.Forms.Cursors.NoMove2D, "Rotate polygon");
                else if (idxVertex >= 0)
                    setCursor(System.Windows.Forms.Cursors.Cross, "Move vertex");
                else
                    setCursor(System.Windows.Forms.Cursors.SizeAll, "Move polygon");
            }
            else
            {
                // No polygon under the cursor
                if (this.Cursor != System.Windows.Forms.Cursors.Arrow)
                {
                    this.Cursor = System.Windows.Forms.Cursors.Arrow;
                    viewToolTip.SetToolTip(this, "");
                }
            }

            return (idxPolygon >= 0);
        }

        private void setCursor(Cursor c, string toolTip)
        {
            // Skips the update when the cursor is already set, so repeated hover calls don't reset
            // the tooltip on every move.
            if (this.Cursor == c)
                return;

            this.Cursor = c;
            viewToolTip.Active = true;
            viewToolTip.SetToolTip(this, toolTip);
        }

        /// <summary>
        /// A left press on a polygon arms rotation (perimeter) or panning (interior), or leaves a
        /// vertex index in mouseDownX for a vertex drag. A press on empty space arms a new polygon
        /// when fewer than 8 valid ones exist.
        /// </summary>
        void SpikeView_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                // A right press only hides the tooltip here; cancelling a recording or opening the
                // context menu happens on mouse up.
                viewToolTip.Hide(Control.FromHandle(Handle));
            }

            if (e.Button != System.Windows.Forms.MouseButtons.Left)
                return;

            if (sortInfo.Exclude)
            {
                UpdateInfoText(e.X, e.Y);
                return;
            }

            // Any left press gives this channel's box the focus before the polygon hit test.
            ChannelHub.SortStateChanged(ChannelHub.MuteState.FocusBox, -1, sortInfo.BoxIndex, sortInfo.VirtualChannelIndex);

            ((ChannelView)HostControl).numSpikesTextBox.Text = numSpikes.ToString();

            // While a polygon is being recorded, presses skip the hit test; the clicks that add
            // vertices are handled in SpikeView_MouseClick.
            if (!bRecordingPolygon && !bRecordedPolygon)
            {
                // Determine if the user has clicked near to a sort polygon
                bool bOnPerimeter = false;
                // The out arguments store the vertex index in mouseDownX and the polygon index in
                // mouseDownY.
                if (isMouseInPolygon(e.X, e.Y, out mouseDownX, out mouseDownY, out bOnPerimeter))
                {
                    if (bOnPerimeter)
                    {
                        double zoomBits = ChannelHub.AppSession.Config.getZoomBits(sortInfo);
                        bPanningPolygon = false;
                        bRotatingPolygon = true;
                        // Translate coordinates so we know which polygon we're rotating
                        sortInfo.SetPanningRotatingOrigin(mouseDownY);

                        // Determine the polygon angle and adjust the rotation for the user
                        startAngle = sortInfo.SortPolygonList[mouseDownY].CalculateAngleFromCentroid(
                            (e.X - Width / 2) * quantizedSortSize(Width, zoomBits, ActiveRecording.sortXScale),
                            (Height / 2 - e.Y) * quantizedSortSize(Height, zoomBits, ActiveRecording.sortYScale)
                            );
                    }
                    else if (mouseDownY >= 0 && mouseDownX < 0)
                    {
                        bPanningPolygon = true;
                        // Panning offsets are measured from pointStart at every move, so the
                        // origin is recorded once at the press.
                        sortInfo.SetPanningRotatingOrigin(mouseDownY);
                        pointStart = new Point(e.X, e.Y);
                    }

                    UpdateInfoText(e.X, e.Y);
                    return;
                }
                else
                {
                    // Not on an existing polygon. Should we record a new one?
                    if (!bPanningPolygon && !bRotatingPolygon && mouseDownX < 0 && sortInfo.NumValidSortPolygons < 8)
                    {
                        bRecordedPolygon = true;
                        bRecordPolygonOnTheNextMove = false;
                        pointStart = new Point(e.X, e.Y);
                    }
                }
            }
            UpdateInfoText(e.X, e.Y);
        }

        /// <summary>
        /// During recording, the first click after the drag that started the polygon only arms
        /// bRecordPolygonOnTheNextMove; each later click adds a vertex at the click point,
        /// converted to sort units.
        /// </summary>
        void SpikeView_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button != System.Windows.Forms.MouseButtons.Left)
                return;

            if (sortInfo.Exclude)
            {
                UpdateInfoText(e.X, e.Y);
                return;
            }

            if (bRecordingPolygon)
            {
                double zoomBits = ChannelHub.AppSession.Config.getZoomBits(sortInfo);

                if (bRecordPolygonOnTheNextMove)
                    sortInfo.AddVertexToSortPolygon(quantizedSortSize(Width, zoomBits, ActiveRecording.sortXScale) * (e.X - Width / 2),
                        quantizedSortSize(Height, zoomBits, ActiveRecording.sortYScale) * (Height / 2 - e.Y));
                bRecordPolygonOnTheNextMove = true;
                viewToolTip.SetToolTip(this, "Click adds next vertex, double-click adds last vertex, right-click cancels");

            }

            UpdateInfoText(e.X, e.Y);
        }

        /// <summary>
        /// Handles one active mode per move, in priority order: pan, rotate, rubber-band the newest
        /// vertex, start a pending polygon, drag a vertex, or else hover hit-testing. Each drag
        /// mode redraws through InvalidateEraseRedraw.
        /// </summary>
        protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
        {
            mouseX = e.X;        // keep track of them all the time
            mouseY = e.Y;

            if (bPanningPolygon)
            {
                double zoomBits = ChannelHub.AppSession.Config.getZoomBits(sortInfo);
                int deltaX = e.X - pointStart.X;
                int deltaY = e.Y - pointStart.Y;
                double scalerX = quantizedSortSize(Width, zoomBits, ActiveRecording.sortXScale);
                double scalerY = quantizedSortSize(Height, zoomBits, ActiveRecording.sortYScale);
                // Y is negated because dragging down on screen moves the polygon down in sort
                // coordinates, where Y grows upward.
                sortInfo.PanSortPolygon(deltaX * scalerX, -deltaY * scalerY);
                InvalidateEraseRedraw();
                this.Cursor = System.Windows.Forms.Cursors.SizeAll;
                return;
            }
            else if (bRotatingPolygon)
            {
                double zoomBits = ChannelHub.AppSession.Config.getZoomBits(sortInfo);
                double scalerX = quantizedSortSize(Width, zoomBits, ActiveRecording.sortXScale);
                double scalerY = quantizedSortSize(Height, zoomBits, ActiveRecording.sortYScale);
                double angle = sortInfo.SortPolygonList[mouseDownY].CalculateAngleFromCentroid(scalerX * (e.X - Width / 2), scalerY * (Height / 2 - e.Y));
                // The rotation passed is the angle now minus the angle at the press, both measured
                // about the centroid.
                sortInfo.RotatePolygon((angle - startAngle));
                InvalidateEraseRedraw();
                return;
            }
            else if (bRecordingPolygon)
            {
                double zoomBits = ChannelHub.AppSession.Config.getZoomBits(sortInfo);
                double scalerX = quantizedSortSize(Width, zoomBits, ActiveRecording.sortXScale);
                double scalerY = quantizedSortSize(Height, zoomBits, ActiveRecording.sortYScale);
                // The newest vertex follows the cursor until a click fixes it and adds the next
                // one.
                sortInfo.MoveMostRecentlyAddedVertex(scalerX * (e.X - Width / 2), scalerY * (Height / 2 - e.Y));
                InvalidateEraseRedraw();
                return;
            }
            else if (bRecordedPolygon)
            {
                int deltaX = e.X - pointStart.X;
                int deltaY = e.Y - pointStart.Y;
                // Distance from the press: a move of (5, 6) gives about 7.8 and is ignored, while
                // (6, 6) gives about 8.5 and starts the polygon.
                double hyp = Math.Sqrt((double)(deltaX * deltaX + deltaY * deltaY));
                if (hyp < (double)errorRange)
                    return;

                // start this one off
                mouseDownY = sortInfo.NumValidSortPolygons;
                double zoomBits = ChannelHub.AppSession.Config.getZoomBits(sortInfo);
                double scalerX = quantizedSortSize(Width, zoomBits, ActiveRecording.sortXScale);
                double scalerY = quantizedSortSize(Height, zoomBits, ActiveRecording.sortYScale);

                // Add the start and end vertex so the stretch sets the area, not the polygon
                sortInfo.StartSortPolygon(scalerX * (pointStart.X - Width / 2), scalerY * (Height / 2 - pointStart.Y), true);
                sortInfo.MoveMostRecentlyAddedVertex(scalerX * (e.X - Width / 2), scalerY * (Height / 2 - e.Y));
                InvalidateEraseRedraw();
                bRecordedPolygon = false;
                bRecordingPolygon = true;
                viewToolTip.SetToolTip(this, "Click adds next vertex, double-click adds last vertex, right-click cancels");
                return;
            }
            // Vertex of individual polygon moving
            else if (mouseDownX >= 0 && mouseDownY >= 0)
            {
                double zoomBits = ChannelHub.AppSession.Config.getZoomBits(sortInfo);
                double scalerX = quantizedSortSize(Width, zoomBits, ActiveRecording.sortXScale);
                double scalerY = quantizedSortSize(Height, zoomBits, ActiveRecording.sortYScale);
                // mouseDownX holds the vertex index and mouseDownY the polygon index, both from
                // the press-time hit test.
                sortInfo.SortPolygonList[mouseDownY].ChangeVertex(mouseDownX, scalerX * (e.X - Width / 2), scalerY * (Height / 2 - e.Y));
                InvalidateEraseRedraw();
            }
            else
            {
                int vertexIndex;
                bool onVertex;
                // Hover hit-testing refreshes mouseDownY, so the info text names the region under
                // the cursor.
                if (!isMouseInPolygon(e.X, e.Y, out vertexIndex, out mouseDownY, out onVertex))
                    this.Cursor = System.Windows.Forms.Cursors.Arrow;
            }

            UpdateInfoText(e.X, e.Y);
        }

        /// <summary>
        /// Ends any pan or rotation and records it for undo. A right release cancels an unfinished
        /// polygon, or else opens the group's context menu at the cursor.
        /// </summary>
        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
        {
            // Reset these values no matter what happens
            mouseDownY = -1;
            mouseDownX = -1;
            bRecordedPolygon = false;

            if (bPanningPolygon)
            {
                bPanningPolygon = false;
                this.Cursor = System.Windows.Forms.Cursors.Arrow;
                ActiveRecording.UndoStack.UpdateUndoPolygons();
            }

            if (bRotatingPolygon)
            {
                bRotatingPolygon = false;
                this.Cursor = System.Windows.Forms.Cursors.Arrow;
                ActiveRecording.UndoStack.UpdateUndoPolygons();
            }

            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {

                if (bRecordingPolygon)
                {
                    bRecordingPolygon = false;
                    sortInfo.CancelSortPolygon();
                    InvalidateEraseRedraw();
                    this.Cursor = System.Windows.Forms.Cursors.Arrow;
                }
                else if (Group.ThumbnailContextMenu != null)
                {
                    Point point = new Point(e.X, e.Y);
                    // Under Mono, Show leaves the menu's SourceControl null: its Tag names the clicked panel.
                    Group.ThumbnailContextMenu.Tag = this;
                    Group.ThumbnailContextMenu.Show(this, point);
                }
            }

            base.OnMouseUp(e);
        }

        protected override void OnMouseWheel(System.Windows.Forms.MouseEventArgs e)
        {
            ((ChannelView)HostControl).scrollBarSortZoom(e.Delta / 120.0 / 2.0, 4, -2);
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// Leaving mid-drag ends panning or rotation and still records the change for undo;
        /// recording a polygon continues, so its tooltip is kept.
        /// </summary>
        protected override void OnMouseLeave(System.EventArgs e)
        {
            if (bPanningPolygon || bRotatingPolygon)
                ActiveRecording.UndoStack.UpdateUndoPolygons();

            bPanningPolygon = false;
            bRotatingPolygon = false;
            mouseDownY = -1;
            this.Cursor = System.Windows.Forms.Cursors.Arrow;
            if (!bRecordingPolygon)
                BuildView();
            viewToolTip.Hide(Control.FromHandle(Handle));
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Left empty and without a base call, so MouseEnter handlers attached to this control are
        /// not raised.
        /// </summary>
        protected override void OnMouseEnter(System.EventArgs e)
        {
        }

        public override void SyncZoomFromScale()
        {
            // Returns early on an infinite scale; the decimal conversion of an infinite logarithm
            // would throw.
            if (float.IsInfinity(ActiveRecording.sortYScale))
                return;
            // Update display
            ((ChannelView)HostControl).CurrentDisplayYZoomBitsValue = (decimal)(double)Math.Log((double)ActiveRecording.sortYScale, 2);
        }

        /// <summary>
        /// Writes the station, the one-based channel number and the region under the cursor to the
        /// host's info box, only while this view has focus and is visible.
        /// </summary>
        public override void UpdateInfoText(int x, int y)
        {
            if (!bHasFocus)
                return;

            if (Visible)
            {
                stringBuilder.Clear();
                stringBuilder.Append("Station  " + ProgramPreferences.FirstBoxId.AddOffset(iBox) + "\r\nChannel " + (iChannel + 1) + "\r\n\r\n");
                if (mouseDownY < 0)
                    stringBuilder.Append("Unsorted region\r\n");
                else
                    stringBuilder.Append("Sorted region: \"" + regionNames[mouseDownY] + "\"\r\n ");
                ((ChannelView)HostControl).infoTextBox.Text = stringBuilder.ToString();
            }
        }

        /// <summary>
        /// A left double-click while recording closes the polygon, redraws, records it for undo and
        /// turns the tooltip off; otherwise the base handling runs.
        /// </summary>
        protected override void OnMouseDoubleClick(System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button != System.Windows.Forms.MouseButtons.Left)
                return;

            if (sortInfo.Exclude)
                return;

            if (bRecordingPolygon)
            {
                sortInfo.FinishSortPolygon();
                InvalidateEraseRedraw();
                bRecordingPolygon = false;
                ActiveRecording.UndoStack.UpdateUndoPolygons();
                viewToolTip.Active = false;
            }
            else
                base.OnMouseDoubleClick(e);
        }
    }
}
