/*
 * Tiles a fixed array of chart cells of one type across a Windows Forms panel. It either shows
 * every non-excluded virtual unit in a grid at once or, when the PageViewer shows scrollbars,
 * shows one page of cells in a single row. The constructor configures the viewer from a
 * TabDescriptor, subscribes to ChannelHub's selection event, then creates, configures and
 * positions the cells. Selection arrives through OnSelectedIndexChanged and leads to a re-layout
 * and redraw, while arrow keys send new indices back through ChannelHub.SelectIndex. Many alias
 * properties and methods return the same array or call the same few redraw methods.
 */
namespace App {
    using ClassLibraryShared;
    using MiteVex.DataStructures;
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    /// <summary>
    /// The new() constraint lets CreateCells build each cell itself, and the base-class constraint
    /// gives it the WinForms and chart members used throughout.
    /// </summary>
    internal class GridPanel<T> : Panel where T : ChartControlBase, IPanelLayout, new() {
        /// <summary>
        /// Set together with cells in CreateCells; the layout loops count to this rather than to
        /// cells.Length.
        /// </summary>
        private int cellCount = 0;
        public PageViewer layout;
        public T[] cells;
        /// <summary>
        /// Rewritten by each layout pass and read by ProcessCmdKey, so Up and Down jump by the
        /// column count of the most recent layout.
        /// </summary>
        private int columnCount = 1;
        #region Enums
        public enum Mode {
            First,
            Second,
            Third,
            Fourth
        }
        #endregion
        /// <summary>
        /// Leaves layout and cells null; only the other constructor sets up the viewer and the
        /// cells.
        /// </summary>
        public GridPanel() {
        }
        public GridPanel(int cellCount,
                         int pageIndex,
                         TabDescriptor descriptor) {
            Dock = DockStyle.Fill;
            // The static hub holds a delegate to this panel until Detach removes it; removing a
            // newly built delegate works because delegates compare equal by target and method.
            ChannelHub.OnSelectedIndexChanged +=
                new ChannelHub.SelectedIndexChangedHandler(OnSelectedIndexChanged);
            layout = new PageViewer();
            layout.SelectedPage = pageIndex;
            layout.Document = descriptor.DataSource;
            layout.PageContextMenu = descriptor.PrimaryContextMenu;
            layout.ThumbnailContextMenu = descriptor.SecondaryContextMenu;
            layout.IsEditing = descriptor.IsEnabled;
            Type cellType = typeof(T);
            // Only TraceChannelControl cells get the viewer toolbar.
            if (cellType == typeof(TraceChannelControl))
                layout.ShowToolbar = true;
            else
                layout.ShowToolbar = false;
            // ItemCount 1 sends UpdateLayout down its fixed-column branch, so ChannelTraceControl
            // cells stack in a single column.
            if (cellType == typeof(ChannelTraceControl))
                layout.ItemCount = 1;
            // Must run first, because ApplyLayout and UpdateLayout index into cells.
            CreateCells(cellCount);
            ApplyLayout();
            UpdateLayout();
        }
        public void Detach() {
            ChannelHub.OnSelectedIndexChanged -=
                new ChannelHub.SelectedIndexChangedHandler(OnSelectedIndexChanged);
        }
        /// <summary>A panel disposed with its window (the main window closing) leaves the hub too.</summary>
        protected override void Dispose(bool disposing) {
            // Unsubscribes only on explicit disposal; finalizer-driven calls skip it.
            if (disposing) Detach();
            base.Dispose(disposing);
        }
        /// <summary>The MainForm and the tab hosts name the cells and the layout after their own view.</summary>
        public T[] Panels { get { return cells; } }
        public T[] tempNeuronShapes { get { return cells; } }
        public T[] Graphs { get { return cells; } }
        public T[] Traces { get { return cells; } }
        public PageViewer Viewer { get { return layout; } }
        public GridPanel<T> Chart { get { return this; } }
        public int CellCount {
            get {
                return cellCount;
            }
        }
        public void CreateCells(int count) {
            cellCount = count;
            cells = new T[cellCount];
            // Each cell is added to Controls so the layout passes can position it by Left, Top,
            // Width and Height.
            for (int i = 0; i < count; i++) {
                T cell = new T();
                cells[i] = cell;
                cell.BorderStyle = BorderStyle.None;
                cell.BackColor = Color.Black;
                Controls.Add(cell);
            }
        }
        public void ApplyLayout() {
            // Each cell receives the viewer, the whole array and its own index.
            for (int i = 0; i < cells.Length; i++)
                cells[i].ApplyLayout(layout,
                                     cells, i);
        }
        /// <summary>
        /// Without scrollbars every index counts as on the page. Otherwise the group's selected
        /// index is rounded down to a multiple of the group size: selected 13 with group size 4
        /// gives offset 12, so indices 12 to 15 return true.
        /// </summary>
        public bool IsIndexInPage(int index) {
            int group = ChannelHub.CurrentGroup;
            int groupSize = layout.GetGroupSize(group);
            if (!layout.ShowScrollbars) return true;
            int offset =
                ChannelHub.SelectedIndices[group];
            offset -= offset%groupSize;
            return index >= offset && index < offset + groupSize;
        }
        /// <summary>
        /// Out-of-range indices and the cell already current are ignored.
        /// </summary>
        public void SelectCell(int index) {
            if (index < 0 || index >= cells.Length) return;
            if (layout.CurrentPage == index) return;
            cells[index].BringToFront();
            // In paged mode the page around the new index is laid out before the previously
            // current cell is undocked.
            if (layout.ShowScrollbars) {
                UpdateLayout(index);
                if (layout.CurrentPage >= 0)
                    cells[layout.CurrentPage].Dock =
                        DockStyle.None;
            }
            cells[index].SetSelected(true);
            // ChannelPlot cells also select the unit in the session's ephys data, keyed by the
            // viewer's page and the cell index.
            if (typeof(T) == typeof(ChannelPlot))
                ChannelHub.AppSession.EphysData.SelectUnit(
                    layout.SelectedPage, index, 0);
        }
        public void OnSelectedIndexChanged(int group,
                                           int index) {
            // A negative group re-lays out without a selection and skips the redraw; other groups
            // than this viewer's page are ignored.
            if (group < 0) {
                UpdateLayout(-1);
                return;
            }
            if (group != layout.SelectedPage) return;
            UpdateLayout(index);
            RedrawAll();
        }
        public int GetPageSize() {
            return ChannelHub.AppSession.Config.PageSizes[
                layout.SelectedPage];
        }
        public void HandleResize() {
            UpdateLayout(-1);
        }
        /// <summary>
        /// Unpaged grid. It returns early if the viewer's page has no matching session group.
        /// </summary>
        void UpdateLayout(int selectedIndex = -1) {
            if (layout.ShowScrollbars) {
                UpdatePagedLayout(selectedIndex);
                return;
            }
            int width = Width;
            int height = Height;
            if (layout.SelectedPage >= ChannelHub.AppSession.Groups.Length)
                return;
            int channelCount =
                ChannelHub.AppSession.Config.GetChannelCount(
                    layout.SelectedPage);
            int pageSize;
            int rowCount;
            // With no ItemCount, the column count comes from the configured page size and channel
            // count. For example, page size 1 with 9 channels gives 3 columns and 3 rows, and page
            // size 2 with 6 channels gives 4 columns and 2 rows. Page sizes other than 1, 2 and 4
            // keep the previous columnCount.
            if (layout.ItemCount == 0) {
                pageSize = GetPageSize();
                if (pageSize == 1) {
                    if (channelCount > 16)
                        columnCount = 8;
                    else if (channelCount == 9)
                        columnCount = 3;
                    else if (channelCount >= 7)
                        columnCount = 4;
                    else if (channelCount >= 5)
                        columnCount = 3;
                    else if (channelCount > 1)
                        columnCount = 2;
                    else
                        columnCount = 1;
                }
                else if (pageSize == 2) {
                    if (channelCount > 16)
                        columnCount = 8;
                    else if (channelCount == 9)
                        columnCount = 4;
                    else if (channelCount >= 7)
                        columnCount = 4;
                    else if (channelCount >= 5)
                        columnCount = 4;
                    else if (channelCount > 1)
                        columnCount = 2;
                    else
                        columnCount = 1;
                }
                else if (pageSize == 4) {
                    if (channelCount > 16)
                        columnCount = 8;
                    else if (channelCount >= 5)
                        columnCount = 4;
                    else
                        columnCount = channelCount;
                }
                rowCount = (int) Math.Ceiling(channelCount/(double) columnCount);
            }
            else {
                // Columns are capped by the channel count and kept at least 1 to avoid dividing by
                // zero below.
                columnCount = Math.Min(layout.ItemCount,
                                       channelCount);
                if (columnCount == 0) columnCount = 1;
                rowCount = (int) Math.Ceiling(channelCount/(double) columnCount);
            }
            int i = 0;
            for (int cellIndex = 0; cellIndex < cellCount;
                 cellIndex++) {
                // A per-iteration copy, because a for-loop variable captured by the queued
                // delegates would otherwise be shared across iterations.
                int index = cellIndex;
                VirtualUnitInfo vci = null;
                VirtualUnitInfo[] vcia =
                    ChannelHub.AppSession.Config.VirtualUnits[
                        layout.SelectedPage];
                // Cells beyond the page's virtual-unit array get a null unit and are hidden.
                if (vcia != null && vcia.Length > 0 && cellIndex < vcia.Length)
                    vci = vcia[cellIndex];
                cells[index].Unit = vci;
                bool visible = vci != null && !vci.Exclude;
                if (visible) {
                    if (InvokeRequired) cells[index].BeginInvoke((Action) delegate { cells[index].Show(); });
                    else cells[index].Show();
                    // i counts only visible cells, so hidden cells leave no gaps in the grid. Rows
                    // are sized by channel count, not by the visible count.
                    int row = i/columnCount;
                    int col = i%columnCount;
                    Panel p = cells[index];
                    // Sizes come from consecutive boundaries so integer rounding leaves no gaps:
                    // width 100 with 3 columns gives lefts 0, 33, 66 and widths 33, 33, 34.
                    p.BeginInvoke((Action) delegate {
                        p.Left = col*width/columnCount;
                        p.Width = ((col + 1)*width/columnCount) - (col*width/columnCount);
                        p.Top = row*height/rowCount;
                        p.Height = ((row + 1)*height/rowCount) - (row*height/rowCount);
                    });
                    i++;
                }
                else {
                    if (InvokeRequired) cells[index].BeginInvoke((Action) delegate { cells[index].Hide(); });
                    else cells[index].Hide();
                }
            }
        }
        /// <summary>
        /// Paged layout: one row with pageSize columns. With a selection, pageStart rounds it down
        /// to its page; selected 10 with page size 4 shows cells 8 to 11 and hides the rest.
        /// Without a selection, the current visibility is kept and the visible cells are laid out
        /// in order.
        /// </summary>
        void UpdatePagedLayout(int selectedIndex = -1) {
            int width = Width;
            int height = Height;
            int rowCount = 1;
            int pageStart = -1;
            int pageSize = GetPageSize();
            if (selectedIndex >= 0 && pageSize > 0)
                pageStart = selectedIndex - (selectedIndex%pageSize);
            if (pageSize > 0) columnCount = pageSize;
            int i = 0;
            for (int cellIndex = 0; cellIndex < cellCount;
                 cellIndex++) {
                int index = cellIndex;
                if (pageStart >= 0) {
                    if (!(cellIndex >= pageStart &&
                          cellIndex < pageStart + pageSize)) {
                        cells[index].BeginInvoke((Action) delegate {
                            cells[index].Hide();
                        });
                        continue;
                    }
                    if (cells[index].InvokeRequired)
                        cells[index].BeginInvoke(
                            (Action) (() => { cells[index].Show(); }));
                    else cells[index].Show();
                }
                else if (!cells[index].Visible) continue;
                int row = i/columnCount;
                int col = i%columnCount;
                // Pumps pending window messages, including earlier queued BeginInvoke calls,
                // before each cell is placed.
                Application.DoEvents();
                Panel p = cells[index];
                p.BeginInvoke((Action) delegate {
                    p.Left = col*width/columnCount;
                    p.Width = ((col + 1)*width/columnCount) - (col*width/columnCount);
                    p.Top = row*height/rowCount;
                    p.Height = ((row + 1)*height/rowCount) - (row*height/rowCount);
                });
                i++;
            }
        }
        /// <summary>
        /// last is exclusive. Current page 6 with page size 4 gives 4 to 8 in paged mode, and 0 to
        /// cellCount otherwise. With no current cell it gives 0 to 0.
        /// </summary>
        public void GetVisibleRange(out int first,
                                    out int last) {
            first = 0;
            last = 0;
            if (layout.CurrentPage < 0) return;
            if (layout.ShowScrollbars)
                first = layout.CurrentPage -
                        (layout.CurrentPage%
                         GetPageSize());
            else
                first = 0;
            if (layout.ShowScrollbars)
                last = first + GetPageSize();
            else
                last = cellCount;
        }
        /// <summary>
        /// Same page arithmetic as GetVisibleRange, but always page-based whatever the scrollbar
        /// setting.
        /// </summary>
        public void GetPageBounds(out int first, out int last) {
            first = 0;
            last = 0;
            if (layout.CurrentPage < 0) return;
            first = layout.CurrentPage -
                    (layout.CurrentPage%
                     GetPageSize());
            last = first + GetPageSize();
        }
        public void SetOverlay(bool overlay) {
            foreach (T cell in cells)
                cell.Overlay = overlay;
        }
        public void ActivateCurrent() {
            if (layout.CurrentPage < 0) return;
            if (cells.Length == 0) return;
            cells[layout.CurrentPage].ShowInfo(0, 0);
        }
        public void EraseAll() {
            foreach (T cell in cells)
                cell.TriggerErase();
        }
        public void InvalidateAll() {
            foreach (T cell in cells)
                cell.Invalidate();
        }
        /// <summary>
        /// These aliases map onto RedrawAll, InvalidateAll and EraseAll; UpdateScales maps onto
        /// ActivateCurrent.
        /// </summary>
        public void InvalidateEraseRedraw() { RedrawAll(); }
        public void Redraw() { RedrawAll(); }
        public void RefreshPanel() { RedrawAll(); }
        public void InvalidateWithoutErase() { InvalidateAll(); }
        public void InvalidateWithoutErase_All() { InvalidateAll(); }
        public void UpdatePicture() { InvalidateAll(); }
        public void EraseStatistics() { EraseAll(); }
        public void UpdateScales() { ActivateCurrent(); }
        /// <summary>Erase one cell; false when it is not shown.</summary>
        public bool EraseChannel(int index) {
            if (index < 0 || index >= cells.Length || !cells[index].Visible) return false;
            cells[index].TriggerErase();
            return true;
        }
        public void RedrawAll() {
            // Re-laying out before invalidating lets cells redraw at their new sizes.
            UpdateLayout(-1);
            foreach (T cell in cells)
                cell.InvalidateEraseRedraw();
        }
        protected override void OnResize(EventArgs eventargs) {
            // The grid is resized before base.OnResize raises the Resize event to other listeners.
            HandleResize();
            base.OnResize(eventargs);
        }
        public void HandleCellEvent(ChartControlBase.RunState state) {
            // With no current cell, the first cell is deselected and no cell gets the run state.
            if (layout.CurrentPage < 0) {
                cells[0].SetSelected(false);
                return;
            }
            cells[layout.CurrentPage].HandleSelectionAction(
                state);
        }
        // Responds to arrow keys by moving to neighbouring channel.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            if (layout.CurrentPage >= 0) {
                bool ignored = false;
                int target = layout.CurrentPage;
                switch (keyData) {
                    default:
                        ignored = true;
                        break;
                    case Keys.Right:
                        target++;
                        break;
                    case Keys.Left:
                        target--;
                        break;
                    case Keys.Up:
                        target -= columnCount;
                        break;
                    case Keys.Down:
                        target += columnCount;
                        break;
                }
                if (!ignored) {
                    // Moves wrap around the cell array. With 8 cells and 4 columns, Up from cell 1
                    // gives -3, then 5; Right from cell 7 gives 8, then 0. The panel does not
                    // change its current cell directly; it only asks ChannelHub to select the
                    // target.
                    if (target < 0) target += CellCount;
                    target %= CellCount;
                    ChannelHub.SelectIndex(
                        layout.SelectedPage, target);
                }
            }
            // The key is always passed on to the base class, even after an arrow key has been
            // handled.
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
