/*
 * Holds an array of channel panels, binds them to one shared DisplayContext, and tiles the visible
 * ones into rows and columns. The constructor makes the grid's window, creates the panels, binds
 * them and then lays them out. SetPanelCount, group selection, resizing and the two
 * EventAggregator events all end in ApplyLayout. GetVisibleRange decides what shows: every panel
 * below panelCount, or only the selected channel's group when ShowGroupOnly is set. Dispose
 * removes the static event handlers and disposes each panel.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using ClassLibraryShared;
using static ClassLibraryShared.EphysDataArray;

namespace ChannelPanels
{
	/// <summary>
	/// TPanel needs a parameterless constructor so CreatePanel can build panels by index, and it
	/// must be a ChannelPanel so layout and binding can use its members.
	/// </summary>
	internal class PanelGrid<TPanel> : System.Windows.Forms.Panel where TPanel : ChannelPanel, IWindowLayout, new()
	{
		public enum LayoutMode
		{
			Auto,
			FixedColumns,
			FixedRows,
			SingleRow
		}

		private int panelCount;

		public DisplayContext State;

		public TPanel[] Panels;

		private LayoutMode layoutMode;

		/// <summary>
		/// Fixed-mode settings keep this default of 4 until SetLayoutMode stores another value.
		/// </summary>
		private int fixedColumnsSetting = 4;

		private int fixedRowsSetting = 4;

		/// <summary>
		/// Creates no State and no Panels, so the layout and selection members have nothing to work
		/// on until those are set.
		/// </summary>
		public PanelGrid()
		{
		}

		public PanelGrid(int panelCount, DataStructuresBase dataStructures, ContextMenuStrip channelMenu)
			: this(panelCount, dataStructures, channelMenu, null, true)
		{
		}

		public PanelGrid(int panelCount, DataStructuresBase dataStructures, ContextMenuStrip channelMenu, ContextMenuStrip panelMenu, bool enabled)
		{
			State = new DisplayContext();
			State.DataStructures = dataStructures;
			State.ChannelMenu = channelMenu;
			State.PanelMenu = panelMenu;
			State.Enabled = enabled;
			this.Dock = DockStyle.Fill;
			// These static events hold a reference to this grid until Dispose removes the
			// handlers.
			EventAggregator.ChangedTrackbarSelection += OnChangedTrackbarSelection;
			EventAggregator.RefreshVisiblePlotPanels += OnRefreshVisiblePlotPanels;
			// The panels make their windows when created. Under Mono a panel window is put in its
			// grid's window only when added, or later only if it is visible then, so the grid's
			// window is made first: a panel hidden before the grid is placed shows again.
			CreateHandle();
			InitializePanels(panelCount);
			BindPanels();
			ApplyLayout();
		}

		public void SetPanelCount(int panelCount)
		{
			int oldCount = Panels.Length;
			this.panelCount = panelCount;
			// Shrinking stores the count and hides the surplus panels. Existing panels are never
			// removed, so Panels.Length can exceed panelCount.
			if (panelCount <= Panels.Length)
			{
				ApplyLayout();
				return;
			}
			// Growing keeps the existing panels and creates and binds only the new indices. For
			// example, going from 4 to 6 panels adds indices 4 and 5.
			Array.Resize(ref Panels, panelCount);
			for (int index = oldCount; index < panelCount; index++)
			{
				CreatePanel(index);
				Panels[index].Bind(State, Panels, index);
			}
			ApplyLayout();
		}

		protected override void Dispose(bool disposing)
		{
			EventAggregator.ChangedTrackbarSelection -= OnChangedTrackbarSelection;
			EventAggregator.RefreshVisiblePlotPanels -= OnRefreshVisiblePlotPanels;
			if (Panels != null)
			{
				TPanel[] array = Panels;
				for (int i = 0; i < array.Length; i++)
				{
					TPanel panel = array[i];
					panel.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		private void OnRefreshVisiblePlotPanels()
		{
			// With no selection there is no visible range, so nothing is laid out or redrawn.
			if (State.SelectedIndex < 0)
			{
				return;
			}
			ApplyLayout();
			// In group view ApplyLayout has already erased and redrawn each visible panel. The
			// full view also redraws every panel in the array, hidden ones included.
			if (!State.ShowGroupOnly)
			{
				EraseRedrawAllPanels();
			}
		}

		private void OnChangedTrackbarSelection()
		{
			if (State.SelectedIndex < 0 || Panels.Length == 0)
			{
				return;
			}
			// Only panels in the visible range, with the upper end exclusive, are asked to Apply.
			GetVisibleRange(out var first, out var last);
			for (int i = first; i < last; i++)
			{
				Panels[i].Apply();
			}
		}

		public int PanelCount
		{
			get
			{
				return panelCount;
			}
		}

		public void InitializePanels(int count)
		{
			panelCount = count;
			Panels = new TPanel[panelCount];
			for (int i = 0; i < count; i++)
			{
				CreatePanel(i);
			}
		}

		private void CreatePanel(int index)
		{
			TPanel panel = (Panels[index] = new TPanel());
			// A panel's ChannelIndex always equals its position in Panels.
			panel.ChannelIndex = index;
			panel.BorderStyle = BorderStyle.None;
			panel.BackColor = Color.Black;
			base.Controls.Add(panel);
		}

		public void BindPanels()
		{
			// The shared state points back to the grid. Each panel receives that state, the whole
			// array and its own index.
			State.Grid = this;
			for (int i = 0; i < Panels.Length; i++)
			{
				Panels[i].Bind(State, Panels, i);
			}
		}

		public bool IsPanelShown(int index)
		{
			// In the full view every index counts as shown. In group view the Visible flag, which
			// ApplyLayout sets, decides.
			if (State.ShowGroupOnly && !Panels[index].Visible)
			{
				return false;
			}
			return true;
		}

		public void SelectTrodeGroup(TrodeGroupID groupId)
		{
			if (!(groupId == null))
			{
				// This is the group's first channel. For example, group index 2 with 4 channels
				// per group gives panel 8. Nothing happens when that index is out of range or
				// already selected.
				int firstIndex = groupId.TrodalGroupIndex * State.ChannelsPerGroup;
				if (firstIndex >= 0 && firstIndex < Panels.Length && State.SelectedIndex != firstIndex)
				{
					Panels[firstIndex].BringToFront();
					Panels[firstIndex].SelectChannel(true);
					ApplyLayout();
				}
			}
		}

		public void ApplyLayout()
		{
			int width = base.Width;
			int height = base.Height;
			// rowCount counts rows and columnCount counts columns. Both start at 1 so the divisions below have
			// a nonzero divisor even when no case sets them.
			int rowCount = 1;
			int columnCount = 1;
			switch (layoutMode)
			{
			// Examples: 20 panels give 5 columns and 4 rows, 10 give 4 columns and 3 rows, 3 give
			// 2 columns and 2 rows, and 1 gives 1 by 1. A group of 4 channels gives 2 by 2, and a
			// group of 3 gives a single row of 3.
			case LayoutMode.Auto:
				if (State.ShowGroupOnly)
				{
					if (State.ChannelsPerGroup > 3)
					{
						rowCount = (int)Math.Ceiling((double)State.ChannelsPerGroup / 2.0);
						columnCount = 2;
					}
					else
					{
						rowCount = 1;
						columnCount = State.ChannelsPerGroup;
					}
				}
				else if (panelCount > 16)
				{
					rowCount = (int)Math.Ceiling((double)panelCount / 5.0);
					columnCount = 5;
				}
				else if (panelCount > 4)
				{
					rowCount = (int)Math.Ceiling((double)panelCount / 4.0);
					columnCount = 4;
				}
				else
				{
					rowCount = (int)Math.Ceiling((double)panelCount / 2.0);
					columnCount = ((panelCount <= 1) ? 1 : 2);
				}
				break;
			case LayoutMode.SingleRow:
				// rowCount stays 1, so there is one row with a column for each panel.
				columnCount = panelCount;
				break;
			case LayoutMode.FixedRows:
				// FixedRows keeps the setting as the row count and derives the column count.
				// FixedColumns below does the reverse. The setting must be positive, or the
				// divisions fail.
				columnCount = (int)Math.Ceiling((double)panelCount / (double)fixedRowsSetting);
				rowCount = fixedRowsSetting;
				break;
			case LayoutMode.FixedColumns:
				rowCount = (int)Math.Ceiling((double)panelCount / (double)fixedColumnsSetting);
				columnCount = fixedColumnsSetting;
				break;
			}
			if (State.SelectedIndex < 0)
			{
				// Selection is forced to panel 0, so GetVisibleRange below yields a range whenever
				// panelCount is positive.
				State.SelectedIndex = 0;
			}
			GetVisibleRange(out var first, out var last);
			// SetPanelCount can lower panelCount without shrinking Panels; the extra panels lie past
			// the visible range and are hidden.
			for (int i = 0; i < Panels.Length; i++)
			{
				ChannelPanel panel = Panels[i];
				if (i < first || i >= last)
				{
					panel.Visible = false;
					continue;
				}
				panel.Visible = true;
				int slot = i - first;
				int row = slot / columnCount;
				int column = slot % columnCount;
				// Edges come from products divided by the count, so rounding leftovers are spread
				// and neighbours meet without gaps. For a width of 10 and 3 columns, the lefts are
				// 0, 3, 6 and the widths 3, 3, 4, ending exactly at 10.
				panel.Left = column * width / columnCount;
				panel.Width = (column + 1) * width / columnCount - column * width / columnCount;
				panel.Top = row * height / rowCount;
				panel.Height = (row + 1) * height / rowCount - row * height / rowCount;
				panel.InvalidateEraseRedraw();
			}
		}

		/// <summary>
		/// Gives a half-open range [first, last). It is 0 to 0 when nothing is selected. For
		/// example, SelectedIndex 9 with 4 channels per group gives first 8 and last min(12,
		/// panelCount).
		/// </summary>
		public void GetVisibleRange(out int first, out int last)
		{
			first = 0;
			last = 0;
			if (State.SelectedIndex >= 0)
			{
				if (State.ShowGroupOnly)
				{
					first = State.SelectedIndex - State.SelectedIndex % State.ChannelsPerGroup;
				}
				else
				{
					first = 0;
				}
				if (State.ShowGroupOnly)
				{
					// A final group with fewer channels ends at the last panel.
					last = Math.Min(first + State.ChannelsPerGroup, panelCount);
				}
				else
				{
					last = panelCount;
				}
			}
		}

		public void ResetSelectedPanel()
		{
			// Acts only when the selection is a valid index into Panels.
			if (State.SelectedIndex >= 0 && State.SelectedIndex < Panels.Length)
			{
				Panels[State.SelectedIndex].Resize(0, 0);
			}
		}

		public void InvalidateSelectedPanel()
		{
			if (State.SelectedIndex >= 0 && State.SelectedIndex < Panels.Length)
			{
				Panels[State.SelectedIndex].InvalidateEraseRedraw();
			}
		}

		/// <summary>
		/// Uses plain Invalidate, unlike EraseRedrawAllPanels. Both cover every panel, hidden ones
		/// included.
		/// </summary>
		public void InvalidateAllPanels()
		{
			TPanel[] array = Panels;
			int i = 0;
			for (; i < array.Length; i++)
			{
				TPanel panel = array[i];
				panel.Invalidate();
			}
		}

		public void EraseRedrawAllPanels()
		{
			TPanel[] array = Panels;
			int i = 0;
			for (; i < array.Length; i++)
			{
				TPanel panel = array[i];
				panel.InvalidateEraseRedraw();
			}
		}

		protected override void OnResize(EventArgs eventargs)
		{
			// Layout runs before base.OnResize raises the Resize event, so handlers find the
			// panels already placed.
			ApplyLayout();
			base.OnResize(eventargs);
		}

		public void HandleSelectedPanelEvent(ChannelPanel.ClickAction action)
		{
			if (Panels.Length != 0)
			{
				// With no selection, panel 0 is selected first. The action then goes to the
				// selected panel and the layout is redone.
				if (State.SelectedIndex < 0)
				{
					Panels[0].SelectChannel(false);
				}
				Panels[State.SelectedIndex].HandleAction(action);
				ApplyLayout();
			}
		}

		public void SetLayoutMode(LayoutMode layoutMode, int setting = 1)
		{
			// The setting is stored only for the two fixed modes. Nothing is laid out here, so the
			// change shows at the next ApplyLayout.
			this.layoutMode = layoutMode;
			if (this.layoutMode == LayoutMode.FixedColumns)
			{
				fixedColumnsSetting = setting;
			}
			if (this.layoutMode == LayoutMode.FixedRows)
			{
				fixedRowsSetting = setting;
			}
		}

		public void UpdateMouseStatus(EventAggregator.UpdateType updateType)
		{
			// Both statuses are cleared first, so an early return leaves them at None.
			EventAggregator.mouseStatusUpdateType = EventAggregator.UpdateType.None;
			EventAggregator.mouseStatusWaveIdentificationMethod = EventAggregator.WaveformIdentificationMethod.None;
			if (State.SelectedIndex >= 0)
			{
				// Zoom needs no sort unit. Any other update type needs SelectedInterspikePanel
				// above 0, or the user is told to pick one and the status stays cleared.
				if (updateType != EventAggregator.UpdateType.Zoom)
				{
					int selectedInterspikePanel = EventAggregator.SelectedInterspikePanel;
					if (selectedInterspikePanel <= 0)
					{
						MessageBox.Show("Please select a sort unit by clicking on one of the interspike interval histograms at the top right");
						return;
					}
				}
				if (EventAggregator.mouseStatusUpdateType != EventAggregator.UpdateType.Boundary || updateType != EventAggregator.UpdateType.Boundary)
				{
					EventAggregator.mouseStatusUpdateType = updateType;
				}
			}
		}
	}
}
