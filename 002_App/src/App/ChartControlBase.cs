using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using ClassLibraryShared;
using MiteVex.DataStructures;

namespace App
{
    /// <summary>
    /// Base class for individuals visual display elements (e.g. scopes, bar graphs).
    /// </summary>
    internal class ChartControlBase : SizeablePanel, IPanelLayout
    {
	    /// <summary>The pruning step used when plots are pruned.</summary>
	    public const int PrunedStep = 3;

	    /// <summary>The box to show, or -1 if none.</summary>
        protected int CurrentBoxIndex;
        /// <summary>The channel to show.</summary>
        protected int CurrentChannelIndex;

        /// <summary>Information about the virtual channel being displayed.</summary>
        protected VirtualUnitInfo CurrentUnit;

	    /// <summary>The panels of the page, by index.</summary>
        private SizeablePanel[] parentPanels;
	    /// <summary>The various colors to draw with, based on the selected box.</summary>
	    public static Pen[] BasePens;
		public static Pen[] DottedPens;
		/// <summary>Thick pens in the bright colors.</summary>
		public static Pen[] ThickPens;
		/// <summary>Brushes in the line colors.</summary>
		private static Brush[] baseBrushes;
		/// <summary>Brushes in the bright colors.</summary>
		private static Brush[] brightBrushes;
		/// <summary>Sequence number of the last handled change.</summary>
		private int lastSequence;
		/// <summary>The page settings shared by the panels.</summary>
		public PageViewer Group;
		/// <summary>The y coordinate for the relative Y=0 level.</summary>
		private float zeroLevelY;
		/// <summary>The x coordinate for the next sample to display.</summary>
		private float currentX;
		/// <summary>Coordinate at which we want to plot a point.</summary>
		private float currentY;
		/// <summary>Pixels per Y unit.</summary>
		private float yScale;
		/// <summary>The increment to go from one sample in the array to the next.</summary>
		private float xIncrement;
		/// <summary>Set to true when we must save pixels horizontally, sometimes...</summary>
		private bool compressX;

        /// <summary>The pen in use in MoveToEx/LineTo functions.</summary>
		public IntPtr PenHandle;
		/// <summary>Temporary place to save the previous pen.</summary>
		public IntPtr OldPenHandle;

		/// <summary>Background color of an inactive box.</summary>
        private static readonly Color InactiveBackColor = Color.FromArgb(64, 64, 64);
        /// <summary>Background color of a triggered box.</summary>
        private static readonly Color TriggeredBackColor = ControlPaint.Dark(Color.DarkRed);

		/// <summary>Preallocated GDI structures for polyline drawing, of expandable size.</summary>
		protected ClassLibraryShared.GDI.POINT[] PointBuffer;

		/// <summary>Identifying index of this panel.</summary>
		public int ChannelIndex = -1;
		/// <summary>Device context used for GDI drawing.</summary>
		public IntPtr HdcHandle = IntPtr.Zero;
		/// <summary>Last x coordinate drawn, per slot.</summary>
		private readonly int[] lastX = new int[2];
		/// <summary>Last y coordinate drawn, per slot.</summary>
		private readonly int[] lastY = new int[2];
		/// <summary>Lowest y coordinate in the current column, per slot.</summary>
		private readonly float[] minY = new float[2];
		/// <summary>Highest y coordinate in the current column, per slot.</summary>
		private readonly float[] maxY = new float[2];
		/// <summary>Horizontal pixel step between drawn columns.</summary>
		private int pruneStep = 1;
		/// <summary>Points for drawing with GDI+.</summary>
		protected readonly List<Point> LinePoints = new List<Point>();

		/// <summary>Dotted marker pens.</summary>
		public static Pen[] MarkerPens = new Pen[] { new Pen(Color.DarkGoldenrod, 1f), new Pen(Color.Sienna, 1f), new Pen(Color.DarkGoldenrod, 3f), new Pen(Color.Sienna, 1f) };

		/// <summary>The font to use in graphs.</summary>
		public static Font LabelFont = new Font("Arial", (float)8, FontStyle.Regular);

		/// <summary>A white color brush.</summary>
		public static Brush WhiteBrush = new SolidBrush(Color.White);
		/// <summary>A gray color brush.</summary>
		public static Brush LightGrayBrush = new SolidBrush(Color.LightGray);
		/// <summary>A dark gray color brush.</summary>
		public static Brush GrayBrush = new SolidBrush(Color.Gray);

		/// <summary>Line pen colors for the registers.</summary>
		private static readonly Color[] LineColors = new Color[]
		{
		    Color.DarkMagenta,
		    Color.DarkRed,
		    Color.FromArgb(192, 96, 0),
		    Color.DarkGoldenrod,
		    Color.Green,
		    Color.DarkCyan,
		    Color.Blue,
		    Color.DarkViolet
		};

		/// <summary>Brighter variants of the line colors.</summary>
		private static readonly Color[] BrightColors = new Color[]
		{
			Color.Magenta,
			Color.Red,
			Color.Orange,
			Color.Yellow,
			Color.FromArgb(0, 255, 0),
			Color.Cyan,
			Color.FromArgb(64, 64, 255),
			Color.Violet
		};

		#region Pens
		/// <summary>1-pixel red pen.</summary>
		public static Pen RedPen = new Pen(Color.Red);
		/// <summary>1-pixel dark gray pen.</summary>
		public static Pen CharcoalPen = new Pen(Color.FromArgb(48, 48, 48));
		/// <summary>1-pixel gray pen.</summary>
		public static Pen GrayPen = new Pen(Color.Gray);
		/// <summary>2-pixel white pen.</summary>
		public static Pen WhiteThickPen = new Pen(Color.White, 2f);
		/// <summary>2-pixel light gray pen.</summary>
		public static Pen LightGrayPen = new Pen(Color.LightGray, 2f);
		/// <summary>2-pixel gray pen.</summary>
		public static Pen GrayThickPen = new Pen(Color.Gray, 2f);
		/// <summary>2-pixel dark gray pen.</summary>
		public static Pen DarkGrayThickPen = new Pen(Color.DarkGray, 2f);
		/// <summary>2-pixel red pen.</summary>
		public static Pen RedThickPen = new Pen(Color.Red, 2f);
		/// <summary>A 1-pixel dim gray pen.</summary>
		public static Pen DimPen = new Pen(Color.DimGray, 1f);
		/// <summary>A 3-pixel blue pen.</summary>
		private static Pen slateBluePen = new Pen(Color.SlateBlue, 3f);
		/// <summary>A 1-pixel gray dotted pen.</summary>
		private static Pen dottedGrayPen = new Pen(Color.FromArgb(96, 96, 96));
		/// <summary>A 6-pixel red pen.</summary>
		public static Pen RedHeavyPen = new Pen(Color.Red, 6f);
		/// <summary>A 3-pixel white pen.</summary>
		public static Pen WhiteHeavyPen = new Pen(Color.White, 3f);
		/// <summary>A 6-pixel gray pen.</summary>
		public static Pen GrayHeavyPen = new Pen(Color.Gray, 6f);
		/// <summary>A 3-pixel blue pen.</summary>
		public static Pen LightBluePen = new Pen(Color.LightBlue, 3f);
		/// <summary>A 3-pixel black pen.</summary>
		public static Pen BlackPen = new Pen(Color.Black, 3f);

		/// <summary>A 1-pixel white pen.</summary>
		public static Pen WhitePen = new Pen(Color.White, 1f);
		/// <summary>A 1-pixel dark gray pen.</summary>
		public static Pen DarkGrayPen = new Pen(Color.DarkGray, 1f);
		/// <summary>A 1-pixel green pen.</summary>
		public static Pen GreenPen = new Pen(Color.Green, 1f);
		#endregion

		/// <summary>Pens indexed by drawing style.</summary>
		public static Pen[] RangePens = new Pen[] { WhiteThickPen, LightGrayPen, GrayThickPen, DarkGrayThickPen, DarkGrayThickPen, DarkGrayThickPen, DarkGrayThickPen, DarkGrayThickPen };

		/// <summary>Selection actions for a display.</summary>
		public enum RunState
		{
		    /// <summary>Select the display.</summary>
		    Select,
		    /// <summary>Select the display and lock it.</summary>
		    SelectLocked,
		    /// <summary>Deselect and unlock the display.</summary>
		    Deselect,
		    /// <summary>Toggle the selection.</summary>
		    Toggle,
		    /// <summary>The main window's paneled mode: select.</summary>
		    Active = Select,
		    /// <summary>The main window's tabbed and detached modes: deselect.</summary>
		    Inactive = Deselect
		};

		/// <summary>Create a display and subscribe to the channel events.</summary>
		public ChartControlBase()
		{
			// A selectable control with a tab stop lets the Focus call in SetSelected take effect.
			SetStyle(ControlStyles.Selectable, true);
			TabStop = true;
			// The static events keep this control referenced until Detach removes the handlers.
			ChannelHub.ChannelsRefreshed += OnChannelsRefreshed;
			ChannelHub.BoxSelectionChanged += OnBoxSelectionChanged;
			SetPanelBackColor(InactiveBackColor);
		}

		/// <summary>
		/// Virtual channel information, if this class is charged with displaying a box channel.
		/// This will be null otherwise.
		/// </summary>
		/// <value>The information about which box and channel to display.</value>
		public VirtualUnitInfo Unit
		{
            get
            {
		        return CurrentUnit;
		    }
            set
            {
		        CurrentUnit = value;
                // With no unit, both indices are -1.
                if (CurrentUnit == null)
                {
                    CurrentBoxIndex = -1;
                    CurrentChannelIndex = -1;
                }
                else
                {
                    CurrentBoxIndex = CurrentUnit.BoxIndex;
                    CurrentChannelIndex = CurrentUnit.VirtualChannelIndex;
                }
            }
        }

		/// <summary>Virtualish method to propagate the parent window to the other UI element for handling.</summary>
		/// <param name="parent">The parent window of this control.</param>
        public virtual void AttachControl(UserControl parent)
        {
            // The panels override the setter under their own names.
            SetHost(parent);
            SetHostControl(parent);
            SetActiveView(parent);
            OnParentUserControlChanged(parent);
        }

        /// <summary>Create the standard line pens and brushes.</summary>
        private static void CreatePens()
        {
            // The arrays are static and shared by every panel, so only the first call builds them.
            // Later calls only reapply the same dash and alignment settings.
            if (BasePens == null)
            {
				BasePens = new Pen[BrightColors.Length];
				DottedPens = new Pen[BrightColors.Length];
				ThickPens = new Pen[BrightColors.Length];
				baseBrushes = new Brush[BrightColors.Length];
				brightBrushes = new Brush[BrightColors.Length];

				// This changes the shared static DarkGrayPen for every user from here on.
				DarkGrayPen.DashStyle = DashStyle.Dash;
				dottedGrayPen.DashStyle = DashStyle.Dot;

				int index = 0;
				foreach (Color color in BrightColors)
				{
					// LineColors is indexed in step with BrightColors, so both arrays must keep
					// the same length.
					BasePens[index] = new Pen(LineColors[index], 1f);
					DottedPens[index] = new Pen(color, 1f);
					DottedPens[index].DashStyle = DashStyle.Dot;
					baseBrushes[index] = new SolidBrush(LineColors[index]);
					brightBrushes[index] = new SolidBrush(color);
					ThickPens[index++] = new Pen(color, 3f);
				}
            }

            for (int k = 0; k < MarkerPens.Length; ++k)
            {
                MarkerPens[k].DashStyle = DashStyle.Dot;
            }

            // Inset alignment keeps thick outlines inside the rectangle instead of straddling its
            // edge.
            DimPen.Alignment = PenAlignment.Inset;
            RedHeavyPen.Alignment = PenAlignment.Inset;
            WhiteHeavyPen.Alignment = PenAlignment.Inset;
        }

        /// <summary>Determine the pen to use in drawing this channel.</summary>
        /// <param name="traceIndex">Index of the trace being drawn.</param>
        /// <param name="style">The way to draw.</param>
        /// <param name="groupSize">Number of virtual channels drawn in the same box.</param>
        /// <param name="grayed">True if this trace should be drawn in gray.</param>
        /// <returns>Graphics pen object to draw with.</returns>
        public Pen GetPen(int traceIndex, int style, int groupSize, bool grayed)
        {
            // Traces in the same group share one color. With groupSize 2, traces 0 and 1 use color
            // 0 and traces 2 and 3 use color 1. groupSize must be at least 1, and colors wrap
            // after 8.
            traceIndex = traceIndex / groupSize;
            switch (style)
			{
				case 0:
					return grayed ? GrayPen : BasePens[traceIndex % BasePens.Length];
				case 2:
					return grayed ? DarkGrayThickPen : ThickPens[traceIndex % BasePens.Length];
				default:
					// Style 1 and styles 3 to 8 map to RangePens entries 0 to 7.
					return grayed ? DarkGrayThickPen : RangePens[style - 1];
			}
		}

		/// <summary>Determine the brush to use in drawing this channel.</summary>
		/// <param name="traceIndex">Index of the trace being drawn.</param>
		/// <param name="style">The way to draw.</param>
		/// <returns>Graphics brush to fill with.</returns>
		public Brush GetBrush(int traceIndex, int style)
        {
			switch (style)
			{
				case 0:
					// The static brush and pen arrays exist only after CreatePens has run through
					// ApplyLayout.
					return baseBrushes[traceIndex % BasePens.Length];
				case 1:
					return WhiteBrush;
				case 2:
					return brightBrushes[traceIndex % BasePens.Length];
				default:
					return GrayBrush;
			}
        }

        /// <summary>Unregister the event handlers.</summary>
        public void Detach()
        {
            ChannelHub.ChannelsRefreshed -= OnChannelsRefreshed;
            ChannelHub.BoxSelectionChanged -= OnBoxSelectionChanged;
        }

		private void OnBoxSelectionChanged(int boxIndex, bool triggered)
		{
			// Only changes for the box shown by this panel matter here.
			if (CurrentUnit == null || boxIndex != CurrentUnit.BoxIndex)
			{
				return;
			}

			// The triggered tint applies only while the box is active.
			if (ChannelHub.IsBoxActive(boxIndex))
			{
				if (triggered)
				{
					SetPanelBackColor(TriggeredBackColor);
					return;
				}
				SetPanelBackColor(Color.Black);
			}
			else
			{
				SetPanelBackColor(InactiveBackColor);
			}
		}

		/// <summary>
		/// Handle display mirroring parameter changes.
		/// </summary>
		/// <param name="change">Type of event.</param>
		/// <param name="sequence">Sequence number of arrival of the event.</param>
		private void OnChannelsRefreshed(ChannelHub.ChannelChangeArgs change, int sequence)
		{
			// Events older than the last one handled are ignored. An equal sequence number is
			// handled again.
			if (sequence < lastSequence)
			{
				return;
			}

			lastSequence = sequence;
			switch (change)
			{
				case ChannelHub.ChannelChangeArgs.Running:
				case ChannelHub.ChannelChangeArgs.Resumed:
				case ChannelHub.ChannelChangeArgs.Started:
					if (CurrentUnit != null && ChannelHub.IsBoxTriggered(CurrentUnit.BoxIndex))
                    {
						SetPanelBackColor(TriggeredBackColor);
					}
					else
					{
						SetPanelBackColor(Color.Black);
					}
					break;
				case ChannelHub.ChannelChangeArgs.Stopped:
					SetPanelBackColor(InactiveBackColor);
					break;
			}
		}

		/// <summary>Check if this panel is the current page.</summary>
		public bool IsSelected
		{
			get
			{
				return Group == null ? false : Group.CurrentPage == ChannelIndex;
			}
		}

		/// <summary>Check if this panel belongs to the current page's group.</summary>
		public bool IsGroupMember
		{
			get
			{
				return Group == null ? false : Group.IsPageInGroup(ChannelIndex);
			}
		}

        /// <summary>
        /// Common initializer for all displays.
        /// <seealso cref="OnCleared()"/>
        /// </summary>
        /// <param name="settings">Setup info for the class. A default is created if null.</param>
        /// <param name="panels">The panels of the page.</param>
        /// <param name="index">Identifying index of this panel.</param>
        public virtual void ApplyLayout(PageViewer settings, SizeablePanel[] panels, int index)
        {
            Group = settings;
            parentPanels = panels;
            // After this, Group is never null, so later null checks only guard calls made before
            // ApplyLayout.
            if (Group == null)
            {
                Group = new PageViewer();
            }

            // Shared pens are built here, before any drawing can use them.
            CreatePens();
            ChannelIndex = index;
        }

        /// <summary>The latency graph's name for ApplyLayout.</summary>
        public void AddDataSource(PageViewer settings, SizeablePanel[] panels, int index)
        {
            ApplyLayout(settings, panels, index);
        }

        /// <summary>Erase this visual element.</summary>
        void IPanelLayout.Reset()
        {
            TriggerErase();
        }

        /// <summary>
        /// Common re-initializer for all displays.
        /// This does nothing unless a derived class wants to handle this event.
        /// <seealso cref="ApplyLayout(PageViewer, SizeablePanel[], int)"/>
        /// </summary>
        public virtual void OnCleared()
        {
        }

        /// <summary>
        /// Draw a cross from corner to corner of the window.
        /// </summary>
        /// <param name="graphics">Graphics object to draw with.</param>
		public void DrawCross(Graphics graphics)
		{
			Pen pen = Pens.LightGreen;
            graphics.DrawLine(pen, 0, 0, Width, Height);
            graphics.DrawLine(pen, 0, Height, Width, 0);
		}

		/// <summary>
		/// Draw a dashed border around a displayed area.
		/// </summary>
		/// <param name="graphics">The graphics object to draw with.</param>
		/// <param name="area">A data area within the window to outline.</param>
        /// <param name="pen">The pen (dashing style) to use. If null, a default
        /// based on the group size is used.</param>
        public void DrawSelectionFrame(Graphics graphics, Rectangle area, Pen pen = null)
		{
			// The selected panel gets a heavy frame, white when its box is active and gray
			// otherwise. No group framing is drawn for it.
			if (IsSelected)
            {
				if (CurrentUnit != null && ChannelHub.IsBoxActive(CurrentUnit.BoxIndex))
				{
					graphics.DrawRectangle(WhiteHeavyPen, area);
					return;
				}
				graphics.DrawRectangle(GrayHeavyPen, area);
				return;
			}

			int groupSize = 1;
			Rectangle original = area;
            if (Group != null && CurrentUnit != null)
			{
				groupSize = Group.GetGroupSize(CurrentUnit.BoxIndex);
				if (groupSize > 1)
				{
					// Channels of one box are drawn side by side, and position is this channel's
					// place in that group.
					int position = CurrentUnit.VirtualChannelIndex % groupSize;

                    // Frames of inner members are widened 3 pixels toward their neighbours so
                    // adjacent frames meet. Non-first members also get a dotted separator on their
                    // left edge.
                    if (position > 0)
                    {
                        area = new Rectangle(area.Left - 3, area.Top, area.Width + 3, area.Height);
                        graphics.DrawLine(dottedGrayPen, 0, 0, 0, Height);
                    }

                    if (position < groupSize - 1)
                    {
                        area = new Rectangle(area.Left, area.Top, area.Width + 3, area.Height);
                    }
				}
			}

			if (pen == null)
			{
				if (groupSize == 1)
				{
					pen = DimPen;
				}
				else
				{
					pen = slateBluePen;
				}
			}
			graphics.DrawRectangle(pen, area);

			// Members of the current page's group get a second outline, computed again from the
			// unwidened area.
			if (IsGroupMember && groupSize > 1)
			{
				area = original;
                int position = CurrentUnit.VirtualChannelIndex % groupSize;
                if (position > 0)
                {
                    area = new Rectangle(area.Left - 3, area.Top, area.Width + 3, area.Height);
                }

                if (position < groupSize - 1)
                {
                    area = new Rectangle(area.Left, area.Top, area.Width + 3, area.Height);
                }

                if (ChannelHub.IsBoxActive(CurrentUnit.BoxIndex))
				{
					graphics.DrawRectangle(LightBluePen, area);
					return;
				}
                graphics.DrawRectangle(DimPen, area);
			}
		}

		/// <summary>
		/// Draw an outline to indicate we are on an activation trigger trace.
		/// </summary>
		/// <param name="graphics">The graphics object to draw with.</param>
		/// <param name="area">A data area within the window to outline.</param>
		public void DrawFocusFrame(Graphics graphics, Rectangle area)
		{
			if (ChannelHub.IsBoxActive(CurrentUnit.BoxIndex))
			{
				graphics.DrawRectangle(LightBluePen, area);
				return;
			}
			graphics.DrawRectangle(DimPen, area);
		}

        /// <summary>
        /// Mark this spot as "hot" - the user will respond to it in various ways.
        /// </summary>
        /// <param name="invalidate">True to invalidate the region.</param>
        public void SetSelected(bool invalidate)
        {
            Focus();
            if (Group == null)
            {
                return;
            }
			int currentPage = Group.CurrentPage;
			// Panels are repainted only when the page actually changes: the old page first,
			// skipped when it is -1, then this one.
			if (currentPage != ChannelIndex)
			{
				if (invalidate)
				{
					if (currentPage >= 0)
					{
						parentPanels[currentPage].InvalidateEraseRedraw();
					}
					parentPanels[ChannelIndex].InvalidateEraseRedraw();
				}
			}
            Group.CurrentPage = ChannelIndex;
            // The host's zoom box follows the selected panel.
            UpdateZoomValue();
            OnSelectionChanged();
        }

        /// <summary>
        /// Set the visible time range, which was just adjusted via sliders.
        /// </summary>
        /// <param name="first">First sample in the range to display.</param>
        /// <param name="count">Number of samples in the range to display.</param>
        public virtual void Resize(int first, int count)
        {
        }

        /// <summary>
        /// Select, deselect or toggle this display.
        /// </summary>
        /// <param name="action">What to do.</param>
		public void HandleSelectionAction(RunState action)
		{
			SetSelected(false);
            if (Group == null)
	        {
                return;
            }

            switch (action)
			{
				case RunState.Toggle:
					// A toggle does nothing while AutoFit is set by SelectLocked. Only Deselect
					// clears it.
					if (Group.AutoFit)
					{
						return;
					}
					Group.ShowScrollbars = !Group.ShowScrollbars;
					if (!Group.ShowScrollbars)
					{
						// The panel is undocked whenever scrollbars are hidden.
						Dock = DockStyle.None;
					}
					if (CurrentUnit != null)
					{
						ChannelHub.RefreshChannel(CurrentUnit.BoxIndex, CurrentUnit.VirtualChannelIndex);
					}
					break;
				case RunState.Select:
				case RunState.SelectLocked:
					Group.ShowScrollbars = true;
					if (action == RunState.SelectLocked)
					{
						Group.AutoFit = true;
					}
					if (CurrentUnit != null)
					{
						ChannelHub.RefreshChannel(CurrentUnit.BoxIndex, CurrentUnit.VirtualChannelIndex);
					}
					break;
				case RunState.Deselect:
					Dock = DockStyle.None;
					Group.ShowScrollbars = false;
					Group.AutoFit = false;
					break;
			}
		}

        /// <summary>Pass mouse click event to the link setup.</summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnMouseDown(MouseEventArgs e)
        {
			SetSelected(true);
            // A ChannelIndex of -1 means ApplyLayout has not assigned this panel an index yet.
            if (CurrentUnit != null && ChannelIndex >= 0)
            {
				ChannelHub.SelectChannel(CurrentUnit.BoxIndex, CurrentUnit.VirtualChannelIndex);
			}
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Act on a mouse double-click event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            // Only a left double-click on an included unit, outside its check box, acts.
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            if (CurrentUnit == null || CurrentUnit.Exclude)
            {
                return;
            }

            if (IsInCheckBox(e.Location))
            {
                return;
            }

			// The panel is raised and selected before the solo command and the toggle are sent.
			BringToFront();
			SetSelected(true);
			ChannelHub.PostCommand(ChannelHub.MuteState.Solo, -1,
				CurrentUnit.BoxIndex, CurrentUnit.VirtualChannelIndex);
			HandleSelectionAction(RunState.Toggle);
            base.OnMouseDoubleClick(e);
        }

		/// <summary>Calculate the pixels per unit at which this trace should be drawn on a screen.</summary>
		/// <param name="size">Control size in direction along which we are interested in
		/// calculating a multiplier.</param>
		/// <param name="units">The trace's units.</param>
		/// <param name="multiplier">The window multiplier for the trace.</param>
        protected double ScaleToPixels(int size, double units, double multiplier)
        {
            // For example, size 200, units 10 and multiplier 2 give 40 pixels per unit.
            return size / units * multiplier;
        }

        /// <summary>Calculate the units per pixel at which this trace is drawn on a screen.</summary>
        /// <param name="size">Control size in direction along which we are interested in
        /// calculating a multiplier.</param>
        /// <param name="units">The trace's units.</param>
        /// <param name="multiplier">The window multiplier for the trace.</param>
        protected double ScaleFromPixels(int size, double units, double multiplier)
        {
            // This is the inverse of ScaleToPixels. For size 200, units 10 and multiplier 2 it
            // gives 0.025 units per pixel.
            return units / size / multiplier;
        }

		/// <summary>
		/// Do generic drawing of a trace.
		/// </summary>
		/// <param name="graphics">Graphics object</param>
		/// <param name="pen">Drawing pen.</param>
		/// <param name="slot">Slot index of this trace.</param>
		/// <param name="data">What we are trying to display.</param>
		/// <param name="first">Index to first value to display.</param>
		/// <param name="end">Index to value after last to display.</param>
		/// <param name="samplesAcross">Number of samples to display visually, across the full width of the control.</param>
		/// <param name="unitsAcross">Number of Y units to display visually, on the full height of the control.</param>
		/// <param name="yMultiplier">An extra multiplication factor for the vertical scale.</param>
		/// <param name="dataOffset">Offset to add to the indices to obtain an absolute index into <paramref name="data"/>.</param>
		/// <param name="fullResolution">If true, we want a pixel-by-pixel plot, as in the high res view of a channel.
		/// The default is to save some time by not repainting pixels that the last painting should have covered.</param>
		/// <param name="noPruning">If true, closely-spaced points are never combined.</param>
		/// <param name="extendLast">If true, we are extending the latest value out to the current x axis coordinate.</param>
		/// <param name="xMultiplier">An extra multiplication factor for the window.</param>
        /// <param name="xOffset">Horizontal offset in pixels of the first sample.</param>
        protected void DrawTrace(Graphics graphics, Pen pen, int slot, double[] data, int first, int end, int samplesAcross, float unitsAcross, double yMultiplier,
			int dataOffset, bool fullResolution, bool noPruning, bool extendLast, double xMultiplier = 1.0, int xOffset = 0)
		{
			// The zero level is the vertical middle, using integer division, so a Height of 201
			// puts it at y = 100. Values above zero plot upward.
			zeroLevelY = (float)(Height / 2);

            // This is pixels per Y unit. With Height 200, unitsAcross 10 and yMultiplier 1 it
            // gives 20, so a value of 2.5 lands at y = 100 - 50 = 50.
            yScale = (float)ScaleToPixels(Height, unitsAcross, yMultiplier);
			// This is pixels per sample. With Width 600 and samplesAcross 1200 it gives 0.5, so
			// two samples share one pixel column.
			xIncrement = (float)ScaleToPixels(Width, samplesAcross, xMultiplier);
            pruneStep = 1;

            // Full-resolution drawing ignores the debug graphics preference.
            bool debugGraphics = ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.DebugGraphics) && !fullResolution;

			// A negative start is clamped to the first sample.
			if (first < 0)
			{
				first = 0;
			}
			// This returns before GetHdc, so an empty range never leaves a device context held.
			if (end <= first)
			{
				return;
			}

			// The native GDI path is used only with the toolbar shown and debug graphics off. The
			// HDC stays locked on the Graphics until ReleaseHdc at the end of this method.
			if (Group.ShowToolbar && !debugGraphics)
			{
				HdcHandle = graphics.GetHdc();
			}

            // Pruning applies only to ranges of more than 200 samples, and only when neither full
            // resolution nor noPruning is asked for.
            if (!fullResolution && ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.PrunePlots) && !noPruning && end - first > 200)
			{
				pruneStep = 3;
			}
            // When samples are closer together than pruneStep pixels, they are merged into
            // vertical min/max columns instead of being joined point to point. With xIncrement 0.5
            // and pruneStep 3, one column is drawn every 3 pixels and covers 6 samples.
            compressX = (xIncrement < (float)pruneStep);

			// The x position of a sample is its index times xIncrement plus xOffset. For example,
			// first 100 with xIncrement 0.5 and xOffset 0 starts at x = 50.
			currentX = (float)first * xIncrement + xOffset;
			xIncrement *= 1f;
            // Per-slot min/max and last column x carry over between calls, so incremental draws
            // continue the column in progress. They are reset only when drawing restarts at sample
            // 0. Height and -1 act as sentinels that the first sample replaces.
            if (first == 0 && compressX)
			{
				minY[slot] = Height;
                maxY[slot] = -1f;
				lastX[slot] = 0;
			}

			if (Group.ShowToolbar && !debugGraphics)
			{
				// The native pen takes only the color and is always 1 pixel wide, so the width of
				// pen is not used on this path.
				PenHandle = ClassLibraryShared.GDI.CreatePen(ClassLibraryShared.GDI.PenStyle.PS_GEOMETRIC, 1, (uint)ColorTranslator.ToWin32(pen.Color));
				OldPenHandle = ClassLibraryShared.GDI.SelectObject(HdcHandle, PenHandle);
			}
			else
            {
				OldPenHandle = IntPtr.Zero;
			}
			int count = 0;
			// The buffer is sized for up to two points per visited sample, since extendLast adds a
			// step point before each sample and points left of x = 0 are kept too.
			int bufferSize = 2 * (end - first);

			if (Group.ShowToolbar)
			{
				// The buffer only ever grows and is reused across calls.
				if (PointBuffer == null || PointBuffer.Length < bufferSize)
				{
					PointBuffer = new ClassLibraryShared.GDI.POINT[bufferSize];
				}
			}
			else
			{
				LinePoints.Clear();
			}

			for (int i = first; i < end; ++i)
			{
				currentY = zeroLevelY - (float)(yScale * data[i + dataOffset]);
				// Values are clamped to 3 pixels inside the top and bottom edges. For Height 200,
				// y stays within 3..196.
				if (currentY < 3f)
				{
					currentY = 3f;
				}

				if (currentY >= (float)(Height - 3))
				{
					currentY = (float)Height - 1f - 3f;
				}
				if (compressX)
				{
					if (currentY < minY[slot])
					{
						minY[slot] = currentY;
					}
					if (currentY > maxY[slot])
					{
						maxY[slot] = currentY;
					}
					// A column is emitted once x has moved pruneStep pixels past the last column.
					// The -1 on minY makes a flat column still cover at least one pixel.
					if (currentX - lastX[slot] >= pruneStep)
					{
						// Columns at negative x, shifted left by xOffset, are not drawn, but their
						// samples still reset the min/max state.
						if (!debugGraphics && currentX >= 0f)
                        {
							if (Group.ShowToolbar)
                            {
								ClassLibraryShared.GDI.MoveToEx(HdcHandle, (int)currentX, (int)minY[slot] - 1, IntPtr.Zero);
								ClassLibraryShared.GDI.LineTo(HdcHandle, (int)currentX, (int)maxY[slot]);
							}
							else
							{
								graphics.DrawLine(pen, (int)currentX, (int)minY[slot] - 1, (int)currentX, (int)maxY[slot]);
							}
						}
						// The next column starts from the current sample, so adjacent columns
						// connect vertically.
						minY[slot] = maxY[slot] = currentY;
						lastX[slot] = (int)currentX;
					}
				}
				else
				{
					if (Group.ShowToolbar)
					{
						// With extendLast, a point at the new x but the previous y is added first,
						// so the trace steps horizontally and then vertically instead of running
						// diagonally. lastY holds the previous sample's y, even one drawn in an
						// earlier call.
						if (extendLast && i > 0)
						{
							PointBuffer[count].X = (int)currentX;
							PointBuffer[count++].Y = lastY[slot];
						}
						PointBuffer[count].X = (int)currentX;
						PointBuffer[count++].Y = (int)currentY;
					}
					else if (currentX >= 0f)
					{
						if (extendLast && i > 0)
						{
							LinePoints.Add(new Point((int)currentX, lastY[slot]));
						}
						LinePoints.Add(new Point((int)currentX, (int)currentY));
					}
					lastY[slot] = (int)currentY;
					lastX[slot] = (int)currentX;
				}

				currentX += xIncrement;
				// Samples past the right edge are not visited.
				if (currentX >= (float)Width)
				{
					break;
				}
			}

			if (Group.ShowToolbar)
            {
                // Polyline needs at least two points to draw anything.
                if (count > 1)
                {
                    ClassLibraryShared.GDI.Polyline(HdcHandle, PointBuffer, count);
                }
			}
			else if (LinePoints.Count > 1)
			{
				graphics.DrawLines(pen, LinePoints.ToArray());
			}

			if (Group.ShowToolbar && !debugGraphics)
			{
				// SelectObject puts the previous pen back and returns the pen created above, which
				// is then deleted. ReleaseHdc must come after it, before the Graphics is drawn on
				// again.
				ClassLibraryShared.GDI.DeleteObject(ClassLibraryShared.GDI.SelectObject(HdcHandle, OldPenHandle));
				graphics.ReleaseHdc();
			}
        }
    		#region Names the panels use for the members above
		// Each panel was written against this class under its own names; these lead to the one
		// member that holds the value.

		/// <summary>The unit shown (the context menus read it from the menu's source control).</summary>
		public VirtualUnitInfo tag { get { return CurrentUnit; } }
		protected VirtualUnitInfo ChannelSettings { get { return CurrentUnit; } }
		protected VirtualUnitInfo Station { get { return CurrentUnit; } }
		protected VirtualUnitInfo BoundObject { get { return CurrentUnit; } }
		protected VirtualUnitInfo sortInfo { get { return CurrentUnit; } }
		protected bool HasStation { get { return CurrentUnit != null; } }
		protected bool HasDaq { get { return CurrentUnit != null; } }

		protected int BoxStation { get { return CurrentBoxIndex; } }
		protected int iBox { get { return CurrentBoxIndex; } }
		protected int mStationInd { get { return CurrentBoxIndex; } }
		protected int clickedWithThisStation { get { return CurrentBoxIndex; } }
		protected int SelectedStationIndex { get { return CurrentBoxIndex; } }
		protected int virtualStationIndex { get { return CurrentBoxIndex; } set { CurrentBoxIndex = value; } }
		protected int iChannel { get { return CurrentChannelIndex; } }
		protected int mChannelInd { get { return CurrentChannelIndex; } }
		protected int PlotIndex { get { return CurrentChannelIndex; } }

		/// <summary>The stimulation mode in which a click on a raster still picks the channel.</summary>
		protected int SelectedMode = -1;

		protected bool HasFocus { get { return IsSelected; } }
		protected bool mHighlighted { get { return IsSelected; } }
		protected bool bHasFocus { get { return IsSelected; } }
		protected void ClickedThis(bool invalidate) { SetSelected(invalidate); }

		public virtual void SetHost(UserControl parent) { }
		public virtual void SetHostControl(UserControl parent) { }
		public virtual void SetActiveView(UserControl parent) { }
		public virtual void OnParentUserControlChanged(UserControl parent) { }

		/// <summary>Write the readout for the mouse position into the host's status box.</summary>
		public virtual void ShowInfo(int x, int y)
		{
			ShowInfoAt(x, y);
			UpdateInfoText(x, y);
			UpdateCursorReadout(x, y);
		}
		public virtual void ShowInfoAt(int x, int y) { }
		public virtual void UpdateInfoText(int x, int y) { }
		public virtual void UpdateCursorReadout(int x, int y) { }

		/// <summary>Copy the panel's zoom into the host's zoom box.</summary>
		public virtual void UpdateZoomValue()
		{
			UpdateStimulationNumeric();
			SyncZoomFromScale();
		}
		public virtual void UpdateStimulationNumeric() { }
		public virtual void SyncZoomFromScale() { }
		/// <summary>Called when this panel becomes the selected one.</summary>
		public virtual void OnSelectionChanged() { }
		public virtual void OnSettingsChanged() { }

		protected double time(int size, double units, double multiplier) { return ScaleToPixels(size, units, multiplier); }
		protected double PixelsPerUnit(int size, double units, double multiplier) { return ScaleToPixels(size, units, multiplier); }
		protected double inverseTime(int size, double units, double multiplier) { return ScaleFromPixels(size, units, multiplier); }
		protected double UnitsPerPixel(int size, double units, double multiplier) { return ScaleFromPixels(size, units, multiplier); }
		protected double TimeBaseDivision(int size, double units, double multiplier) { return ScaleFromPixels(size, units, multiplier); }
		protected double ScaleToUnits(int size, double units, double multiplier) { return ScaleFromPixels(size, units, multiplier); }
		/// <summary>Pixels per sort unit; the zoom is a power of two given by its bits.</summary>
		protected double transformForSortSize(int size, double zoomBits, double multiplier) { return ScaleToPixels(size, Math.Pow(2, zoomBits), multiplier); }
		protected double quantizedSortSize(int size, double zoomBits, double multiplier) { return ScaleFromPixels(size, Math.Pow(2, zoomBits), multiplier); }

		protected void DrawBorder(Graphics graphics, Rectangle area, Pen pen) { DrawSelectionFrame(graphics, area, pen); }
		protected void DrawBoxAroundPanel(Graphics graphics, Rectangle area, Pen pen) { DrawSelectionFrame(graphics, area, pen); }
		protected void DrawInvertedUnitBox(Graphics graphics) { DrawCross(graphics); }
		protected void drawUnknownSortRegion(Graphics graphics) { DrawCross(graphics); }

		protected IntPtr dc { get { return HdcHandle; } set { HdcHandle = value; } }
		protected IntPtr hpen { get { return PenHandle; } set { PenHandle = value; } }
		protected IntPtr _oldpen { get { return OldPenHandle; } set { OldPenHandle = value; } }
		protected List<Point> points { get { return LinePoints; } }

		/// <summary>1-pixel pens in the bright colors, one per unit slot.</summary>
		public static readonly Pen[] UnitPens = Array.ConvertAll(BrightColors, color => new Pen(color, 1f));
		public static Pen MidlinePen { get { return DimPen; } }
		public static Pen MidLinePen { get { return DimPen; } }
		public static Pen ZeroLinePen { get { return DimPen; } }
		public static Pen DividerPen { get { return DimPen; } }
		protected static Pen axisPen { get { return DimPen; } }
		protected static Pen disabledPen { get { return DimPen; } }
		public static Pen BoxPen { get { return DimPen; } }
		public static Pen UnsortedBoxPen { get { return DimPen; } }
		public static Pen SortedBoxPen { get { return LightBluePen; } }
		public static Pen SelectedBoxPen { get { return WhiteHeavyPen; } }
		public static Pen FocusPen { get { return RedPen; } }
		protected static Pen highlightedBorderPen { get { return RedPen; } }
		public static Pen SpikeMarkerPen { get { return RedPen; } }
		public static Pen StimulusPen { get { return WhitePen; } }
		public static Pen PrimaryTracePen { get { return GreenPen; } }
		public static Pen SecondaryTracePen { get { return RedPen; } }
		public static Pen[] ChannelPens { get { return UnitPens; } }
		protected static Pen[] sortColors { get { return UnitPens; } }
		public static Pen[] SpikeColorsAllCells { get { return BasePens; } }
		public static Pen[] AcceptedSpikePens { get { return UnitPens; } }
		public static Font SmallFont { get { return LabelFont; } }
		public static Font mydrawstringFont { get { return LabelFont; } }
		public static Font DefaultTextFont { get { return LabelFont; } }
		protected static Font drawingFont8 { get { return LabelFont; } }
		public static Brush LeftJustify { get { return WhiteBrush; } }
		public static Brush LabelBrush { get { return WhiteBrush; } }
		public static Brush TextBrush { get { return WhiteBrush; } }
		public static Brush mydrawstringBrush { get { return WhiteBrush; } }
		protected static Brush whiteLabelBrush { get { return WhiteBrush; } }

		/// <summary>The pen of a unit's spikes: slot 0 holds the unsorted spikes, 1 to 7 the units.</summary>
		public Pen GetPenForUnit(int channel, int unit, int electrodes, bool grayed)
		{
			return grayed ? GrayPen : UnitPens[unit % UnitPens.Length];
		}
		public Pen SpikePen(int channel, int unit, int stack, bool grayed) { return GetPenForUnit(channel, unit, stack, grayed); }
		/// <summary>The outline of a sort polygon, in the color of the unit it defines.</summary>
		public Pen penSortColorStrongHighlight(int channel, int unit, int channelsPerPhysical, bool disabled)
		{
			return GetPen(unit, 2, 1, disabled);
		}
		public Brush getTextColorForUnit(int channel, int unit) { return GetBrush(unit, unit == 0 ? 1 : 2); }
		/// <summary>Unsorted waveforms take their well's color, sorted ones their unit's.</summary>
		public Pen ColorOfWaveform(int virtualIndex, int unit, int channelsPerWell, bool filtered)
		{
			if (filtered)
				return DimPen;
			return unit == 0 ? SpikeColorsAllCells[(virtualIndex / channelsPerWell) % BasePens.Length] : GetPenForUnit(virtualIndex, unit, channelsPerWell, false);
		}
		#endregion
    }
}
