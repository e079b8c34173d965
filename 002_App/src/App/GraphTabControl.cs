using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace App
{
	/// <summary>
	/// Base of the live tab hosts (Spikes, USV, Clusters, Rasters, ISI, LFP). The host is the side
	/// panel with the view's buttons; its grids, one per box, go into pages of the tab control the
	/// MainForm hands over in the TabDescriptor, and the cells report to the host through their
	/// static host field.
	/// </summary>
	internal class GraphTabControl<T> : UserControl, MiteVex.ControlGenericGraphGridBase
		where T : ChartControlBase, IPanelLayout, new()
	{
		/// <summary>One grid per box; null before LoadStations and for a box without channels.</summary>
		public GridPanel<T>[] GraphPanels;

		public ToolTip ToolTip = new ToolTip();

		/// <summary>The Y zoom of the selected box as a power of two.</summary>
		public decimal CurrentDisplayYZoomBitsValue { get; set; }

		private readonly List<TabPage> pages = new List<TabPage>();
		private TabControl tabs;

		public GraphTabControl()
		{
		}

		/// <summary>The MainForm's name for LoadStations.</summary>
		public void Initialize(out GridPanel<T>[] panels, TabDescriptor descriptor)
		{
			LoadStations(out panels, descriptor);
		}

		/// <summary>Build a grid of cells for every box of the configuration, each in its own tab page.</summary>
		public virtual void LoadStations(out GridPanel<T>[] panels, TabDescriptor descriptor)
		{
			ResetView();
			tabs = descriptor.tabControl;
			MiteVex.DataStructures.VirtualUnitInfo[][] units = ChannelHub.AppSession.Config.VirtualUnits;
			panels = new GridPanel<T>[units == null ? 0 : units.Length];
			for (int box = 0; box < panels.Length; box++)
			{
				// MainForm reads the box index from the tab's Tag and indexes the grids by tab index.
				TabPage page = new TabPage(descriptor.Title + " " + ProgramPreferences.FirstBoxId.AddOffset(box));
				page.Tag = box;
				pages.Add(page);
				if (tabs != null)
				{
					tabs.TabPages.Add(page);
				}
				if (units[box] == null || units[box].Length == 0)
				{
					continue;
				}
				GridPanel<T> grid = new GridPanel<T>(units[box].Length, box, descriptor);
				foreach (T cell in grid.cells)
				{
					cell.AttachControl(this);
				}
				page.Controls.Add(grid);
				panels[box] = grid;
			}
			GraphPanels = panels;
		}

		/// <summary>Drop the grids and their tab pages, unhooking them from the hub.</summary>
		public void ResetView()
		{
			if (GraphPanels != null)
			{
				foreach (GridPanel<T> grid in GraphPanels)
				{
					if (grid == null)
					{
						continue;
					}
					grid.Detach();
					foreach (T cell in grid.cells)
					{
						cell.Detach();
					}
				}
			}
			if (tabs != null && pages.Count > 0)
			{
				// Mono's tab control would look for the selected page after it is gone, when the
				// focused cell goes with it.
				tabs.SelectedIndex = -1;
			}
			foreach (TabPage page in pages)
			{
				if (tabs != null)
				{
					tabs.TabPages.Remove(page);
				}
				page.Dispose();
			}
			pages.Clear();
			GraphPanels = null;
		}

		/// <summary>Back to the unzoomed view.</summary>
		public void ResetZoom()
		{
			CurrentDisplayYZoomBitsValue = 0;
			ApplyZoomToPanel();
		}

		/// <summary>Change the zoom by <paramref name="amount"/> powers of two, kept within the bounds.</summary>
		public void AdjustZoom(double amount, int maximum, int minimum)
		{
			double bits = (double)CurrentDisplayYZoomBitsValue + amount;
			CurrentDisplayYZoomBitsValue = (decimal)Math.Max(minimum, Math.Min(maximum, bits));
			ApplyZoomToPanel();
		}

		/// <summary>Give the selected box's grid the current zoom and redraw it.</summary>
		protected virtual void ApplyZoomToPanel()
		{
			int box = ChannelHub.SelectedBoxIndex;
			if (GraphPanels == null || box < 0 || box >= GraphPanels.Length || GraphPanels[box] == null)
			{
				return;
			}
			GraphPanels[box].Viewer.VerticalZoom = (float)Math.Pow(2, (double)CurrentDisplayYZoomBitsValue);
			// The spike panels take their span from the channel settings.
			if (typeof(T) == typeof(TraceChannelControl) && box < ChannelHub.AppSession.Config.DisplayZoomBits.Length)
			{
				ChannelHub.AppSession.Config.DisplayZoomBits[box] = (int)Math.Round(CurrentDisplayYZoomBitsValue);
			}
			GraphPanels[box].RedrawAll();
			GraphPanels[box].ActivateCurrent();
		}
	}
}
