/*
 * Builds and drives a pair of station grids. The main grid holds a session label, Start and Stop
 * buttons, video and wideband checkboxes and a subject name, and the shadow grid's first six
 * columns line up with those; both can then take numbered program checkbox columns. Column indexes
 * are recorded in static fields while the constructor adds columns, so all instances share them
 * and the last table built sets them. The other methods read and write cells through those
 * indexes, row by row, touching the shadow grid only where it has rows.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace App
{
    internal class SessionTable
    {
        /// <summary>
        /// Number of stations being controlled.
        /// </summary>
        private readonly int stationCount;

        /// <summary>
        /// Main grid
        /// </summary>
        public SessionGridView MainGrid;

        /// <summary>
        /// Shadow grid
        /// </summary>
        public SessionGridView ShadowGrid;

        /// <summary>
        /// Column index controlling session name.
        /// </summary>
        private static int sessionNameColumn;

        /// <summary>
        /// Column index controlling start button.
        /// </summary>
        public static int startColumn;

        /// <summary>
        /// Column index controlling stop button.
        /// </summary>
        public static int stopColumn;

        /// <summary>
        /// Column index controlling save raw samples checkbox.
        /// </summary>
        public static int widebandColumn;

        /// <summary>
        /// Column index controlling save video tracking checkbox.
        /// </summary>
        public static int videoColumn;

        /// <summary>
        /// Column index controlling subject name.
        /// </summary>
        private static int subjectColumn;

        /// <summary>
        /// Column index controlling the first program checkbox.
        /// </summary>
        public static int checkStartColumn;

        /// <summary>
        /// Selects which grid SetCheckValues writes to.
        /// </summary>
        public enum GridKind
        {
            Main = 0,
            Shadow = 1
        }

        /// <summary>
        /// Builds both grids with one row per station; a station count of zero or less leaves both
        /// without rows. When showPrograms is false, no program columns are added, the shadow grid
        /// gets no rows, and the subject column is widened to 500.
        /// </summary>
        public SessionTable(int stations, bool showPrograms)
        {
            stationCount = stations;

            #region Main grid
            MainGrid = new SessionGridView();
            MainGrid.Dock = DockStyle.Fill;
            MainGrid.AllowUserToAddRows = false;
            MainGrid.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders;
            MainGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            #endregion

            #region Shadow grid
            ShadowGrid = new SessionGridView();
            ShadowGrid.Dock = DockStyle.Fill;
            ShadowGrid.AllowUserToAddRows = false;
            ShadowGrid.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders;
            #endregion

            #region Main columns
            // Each index is read from ColumnCount just before its column is added, so it equals
            // that column's position; the order of these adds fixes the layout.
            sessionNameColumn = MainGrid.ColumnCount;
            AddTextColumn(MainGrid, "boxProgram", "Session name", 200, true);

            startColumn = MainGrid.ColumnCount;
            AddStartButtonColumn(MainGrid, "startSession", "", "Start Record", 100);

            stopColumn = MainGrid.ColumnCount;
            AddStopButtonColumn(MainGrid, "stopSession", "", "Stop Session", 100);

            videoColumn = MainGrid.ColumnCount;
            AddVideoColumn(MainGrid, "videotrack", "Save video\r\ntracking", 80);

            widebandColumn = MainGrid.ColumnCount;
            AddWidebandColumn(MainGrid, "wideband", "Save raw samples\r\n(separate file)", 110);

            subjectColumn = MainGrid.ColumnCount;
            AddTextColumn(MainGrid, "boxSubject", "Enter\r\nsubject name:", showPrograms ? 100 : 500, false);

            // Taken after the last fixed column, so it is the index the first program checkbox
            // gets, 6 here; with no program columns it equals the row's cell count.
            checkStartColumn = MainGrid.ColumnCount;
            #endregion

            #region Shadow columns
            // The shadow grid mirrors the six fixed main columns, keeping the four button and
            // checkbox ones as hidden placeholders, so sessionNameColumn, subjectColumn and
            // checkStartColumn address matching cells in both grids.
            AddTextColumn(ShadowGrid, "boxProgram", "Program name", 200, true);
            AddTextColumn(ShadowGrid, "startSessionPlaceholder", "", 0, true);
            AddTextColumn(ShadowGrid, "stopSessionPlaceholder", "", 0, true);
            AddTextColumn(ShadowGrid, "videoPlaceholder", "", 0, true);
            AddTextColumn(ShadowGrid, "widebandPlaceholder", "", 0, true);
            AddTextColumn(ShadowGrid, "boxSubject", "Subject name", 100, true);
            #endregion

            #region Programs
            if (showPrograms)
            {
                // Each program gets a checkbox column in both grids, headed by its one-based
                // number; with an OutputCount of 3 the headers are 1, 2 and 3 at indexes 6 to 8.
                for (int i = 0; i < ProgramPreferences.OutputCount; ++i)
                {
                    string number = (i + 1).ToString();
                    DataGridViewCheckBoxColumn checkColumn = new CheckColumn();
                    checkColumn.ThreeState = false;
                    checkColumn.HeaderText = number;
                    checkColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                    MainGrid.Columns.Add(checkColumn);
                    checkColumn = new CheckColumn();
                    checkColumn.ThreeState = false;
                    checkColumn.HeaderText = number;
                    checkColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                    ShadowGrid.Columns.Add(checkColumn);
                }
            }
            #endregion

            #region Rows
            if (stationCount > 0)
            {
                // Rows.Add with a count adds that many empty rows at once.
                MainGrid.Rows.Add(stationCount);
                if (showPrograms)
                    ShadowGrid.Rows.Add(stationCount);
                for (int row = 0; row < stationCount; ++row)
                {
                    // The row header and default subject use the station's box id, FirstBoxId
                    // offset by the row index.
                    string boxId = ProgramPreferences.FirstBoxId.AddOffset(row).ToString();
                    string stationname = "Station  " + boxId;
                    MainGrid.Rows[row].HeaderCell.Value = stationname;
                    if (showPrograms)
                        ShadowGrid.Rows[row].HeaderCell.Value = stationname;
                    MainGrid.Rows[row].Cells[sessionNameColumn].Value = "--- No session running ---";
                    MainGrid.Rows[row].Cells[subjectColumn].Value = ("Subject" + boxId);
                    // Every new row starts with Stop disabled; SetVideoChecked with false passes
                    // false to SetCheckEnabled for the video cell and also sets its value to
                    // false.
                    SetStopEnabled(row, false);
                    SetVideoChecked(row, false);
                    // When the Stations array is null, every row is treated as having no station,
                    // and for such a row Start and Stop are disabled and the wideband checkbox is
                    // made read-only.
                    bool boxesEnabled = ChannelHub.AppSession.Stations != null && ChannelHub.AppSession.Stations[row] != null;
                    if (!boxesEnabled)
                    {
                        MainGrid.SetButtonEnabled(row, startColumn, false);
                        MainGrid.SetButtonEnabled(row, stopColumn, false);
                        ((DataGridViewCheckBoxCell)MainGrid.Rows[row].Cells[widebandColumn]).ReadOnly = true;
                    }
                }
            }
            #endregion

            // Only the shadow grid commits checkbox edits immediately; the main grid keeps the
            // default commit on leaving the cell. Mono's grid raises no dirty-state change for a
            // checkbox click, so the click commits too.
            ShadowGrid.CurrentCellDirtyStateChanged += new EventHandler(ShadowGrid_CurrentCellDirtyStateChanged);
            // Both events share one handler, which works from the sender's current cell rather
            // than the event arguments.
            ShadowGrid.CellContentClick += new DataGridViewCellEventHandler(ShadowGrid_CurrentCellDirtyStateChanged);
        }

        /// <summary>
        /// The row is passed straight to SetButtonEnabled with no range check here.
        /// </summary>
        public void SetStopEnabled(int row, bool enabled)
        {
            MainGrid.SetButtonEnabled(row, stopColumn, enabled);
        }

        /// <summary>
        /// A negative row applies the state to every main row without changing any values; for a
        /// single row, false also clears the cell value to false.
        /// </summary>
        public void SetVideoChecked(int row, bool enabled)
        {
            if (row < 0)
            {
                for (row = 0; row < MainGrid.Rows.Count; ++row)
                {
                    MainGrid.SetCheckEnabled(row, videoColumn, enabled);
                }
            }
            else
            {
                MainGrid.SetCheckEnabled(row, videoColumn, enabled);
                if (!enabled)
                    MainGrid.Rows[row].Cells[videoColumn].Value = false;
            }
        }

        /// <summary>
        /// A negative column counts as not editable; the row is not range-checked.
        /// </summary>
        public bool IsCellEditable(int row, int column)
        {
            if (column < 0) return false;
            return !MainGrid.Rows[row].Cells[column].ReadOnly;
        }

        private void AddTextColumn(DataGridView grid, string name, string header, int width, bool readOnly)
        {
            DataGridViewColumnCollection columns = grid.Columns;
            DataGridViewColumn column = columns[columns.Add(name, header)];
            // A grid column cannot be narrower than its MinimumWidth, so a zero-width placeholder
            // is hidden instead; it still holds its index.
            if (width > 0)
                column.Width = width;
            else
                column.Visible = false;
            column.ReadOnly = readOnly;
        }

        /// <summary>
        /// Start and Stop columns differ only in back color, light green versus pink;
        /// UseColumnTextForButtonValue shows the column's Text on every button in it.
        /// </summary>
        private void AddStartButtonColumn(DataGridView grid, string name, string header, string text, int width)
        {
            DataGridViewColumnCollection columns = grid.Columns;
            ButtonColumn button = new ButtonColumn();
            button.Name = name;
            button.HeaderText = header;
            button.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            button.Text = text;
            button.Width = width;
            button.FlatStyle = ButtonCell.PopupStyle;
            button.DefaultCellStyle.BackColor = Color.LightGreen;
            button.UseColumnTextForButtonValue = true;
            columns.Add(button);
        }

        private void AddStopButtonColumn(DataGridView grid, string name, string header, string text, int width)
        {
            DataGridViewColumnCollection columns = grid.Columns;
            ButtonColumn button = new ButtonColumn();
            button.Name = name;
            button.HeaderText = header;
            button.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            button.Text = text;
            button.Width = width;
            button.FlatStyle = ButtonCell.PopupStyle;
            button.DefaultCellStyle.BackColor = Color.Pink;
            button.UseColumnTextForButtonValue = true;
            columns.Add(button);
        }

        /// <summary>
        /// The wideband column is a plain DataGridViewCheckBoxColumn, while the video and program
        /// columns use CheckColumn.
        /// </summary>
        private void AddWidebandColumn(DataGridView grid, string name, string header, int width)
        {
            DataGridViewColumnCollection columns = grid.Columns;
            DataGridViewCheckBoxColumn checkColumn = new DataGridViewCheckBoxColumn();
            checkColumn.Name = name;
            checkColumn.HeaderText = header;
            checkColumn.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            checkColumn.Width = width;
            columns.Add(checkColumn);
        }

        private void AddVideoColumn(DataGridView grid, string name, string header, int width)
        {
            DataGridViewColumnCollection columns = grid.Columns;
            CheckColumn checkColumn = new CheckColumn();
            checkColumn.Name = name;
            checkColumn.HeaderText = header;
            checkColumn.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            checkColumn.Width = width;
            columns.Add(checkColumn);
        }

        /// <summary>
        /// Writes values into one row's program checkboxes in the chosen grid, starting at
        /// checkStartColumn. A row beyond MainGrid's row count is ignored even when the shadow grid
        /// is chosen. Example: with checkStartColumn 6 and 9 cells in the row, a count of 3 writes
        /// cells 6, 7 and 8, while a count of 4 writes nothing.
        /// </summary>
        public void SetCheckValues(SessionTable.GridKind kind, int row, int count, bool[] values)
        {
            if (row < 0 || row >= MainGrid.Rows.Count || values == null)
                return;
            if (kind == SessionTable.GridKind.Shadow)
            {
                if (ShadowGrid == null)
                    return;
                if (row >= ShadowGrid.Rows.Count)
                    return;
            }
            DataGridViewRow gridRow = kind == SessionTable.GridKind.Shadow ? ShadowGrid.Rows[row] : MainGrid.Rows[row];

            // The loop writes values[0] to values[count - 1]; count must also not exceed the
            // array length, or nothing is written.
            if (checkStartColumn + count > gridRow.Cells.Count || count > values.Length)
                return;

            for (int i = 0; i < count; ++i)
            {
                if (i + checkStartColumn >= gridRow.Cells.Count || i >= values.Length)
                    break;
                gridRow.Cells[i + checkStartColumn].Value = values[i];
            }
            // Invalidate repaints the written grid so the new values show.
            if (kind == SessionTable.GridKind.Main)
                MainGrid.Invalidate();
            else ShadowGrid.Invalidate();
        }

        /// <summary>
        /// Out-of-range rows give an empty string; the cell value is cast to string, so a null
        /// value comes back as null.
        /// </summary>
        public string GetSubjectName(int row)
        {
            if (row < 0 || row >= MainGrid.Rows.Count)
                return "";
            return (string)MainGrid.Rows[row].Cells[subjectColumn].Value;
        }

        /// <summary>
        /// An unset checkbox cell holds null, which reads as false; any other value is unboxed as a
        /// bool.
        /// </summary>
        public bool GetWideband(int row)
        {
            if (row < 0 || row >= MainGrid.Rows.Count)
                return false;
            object value = MainGrid.Rows[row].Cells[widebandColumn].Value;
            if (value == null)
                return false;
            return (bool)MainGrid.Rows[row].Cells[widebandColumn].Value;
        }

        /// <summary>
        /// Same pattern as GetWideband, for the video column.
        /// </summary>
        public bool GetVideoChecked(int row)
        {
            if (row < 0 || row >= MainGrid.Rows.Count)
                return false;
            object value = MainGrid.Rows[row].Cells[videoColumn].Value;
            if (value == null)
                return false;
            return (bool)MainGrid.Rows[row].Cells[videoColumn].Value;
        }

        /// <summary>
        /// Only the upper bound of row is checked. Since the shadow grid's fixed columns share the
        /// main indexes, the same two indexes address its name and subject cells; it is updated
        /// only when it has that row, which it lacks when built without programs.
        /// </summary>
        public void SetSessionLabels(int row, string sessionName, string subjectName)
        {
            if (row >= MainGrid.Rows.Count)
                return;
            MainGrid.Rows[row].Cells[sessionNameColumn].Value = sessionName;
            MainGrid.Rows[row].Cells[subjectColumn].Value = subjectName;
            if (ShadowGrid != null && row < ShadowGrid.Rows.Count)
            {
                ShadowGrid.Rows[row].Cells[sessionNameColumn].Value = sessionName;
                ShadowGrid.Rows[row].Cells[subjectColumn].Value = subjectName;
            }
        }

        /// <summary>
        /// Makes the first mainCount program checkboxes of the main row editable and the rest
        /// read-only, then does the same for the shadow row with shadowCount. Example: with
        /// checkStartColumn 6 and 10 cells, a mainCount of 2 leaves cells 6 and 7 editable and
        /// cells 8 and 9 read-only.
        /// </summary>
        public void SetEditableCells(int row, int mainCount, int shadowCount)
        {
            if (row < 0 || row >= MainGrid.Rows.Count)
                return;
            DataGridViewRow gridRow = MainGrid.Rows[row];
            int newColCount = gridRow.Cells.Count;
            // A row without program columns has nothing to set; the warning appears only when some
            // editable cells were asked for.
            if (newColCount == checkStartColumn)
            {
                if (mainCount > 0 || shadowCount > 0)
                    System.Windows.Forms.MessageBox.Show("Warning: checkbox grid was not created. Please contact software developer.");
                return;
            }
            int maxStations = newColCount - checkStartColumn;
            for (int i = checkStartColumn; i < newColCount; ++i)
            {
                if (i < checkStartColumn + mainCount)
                    gridRow.Cells[i].ReadOnly = false;
                else gridRow.Cells[i].ReadOnly = true;
            }
            // The shadow grid has rows only when built with showPrograms; when built without, the
            // main row has no program columns either, so the return above is taken before this
            // line.
            gridRow = ShadowGrid.Rows[row];
            newColCount = gridRow.Cells.Count;
            maxStations = newColCount - checkStartColumn;
            // A shadow row without program columns keeps its current read-only states.
            if (maxStations <= 0)
                return;
            for (int i = checkStartColumn; i < newColCount; ++i)
            {
                if (i < checkStartColumn + shadowCount)
                    gridRow.Cells[i].ReadOnly = false;
                else gridRow.Cells[i].ReadOnly = true;
            }
        }

        /// <summary>
        /// Commits pending edits only in program checkbox columns, so a click there takes effect at
        /// once instead of when the cell is left; the fixed columns are skipped.
        /// </summary>
        private void ShadowGrid_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            SessionGridView grid = (SessionGridView)sender;
            DataGridViewCell cell = grid.CurrentCell;
            if (cell.ColumnIndex < checkStartColumn)
                return;
            if (grid.IsCurrentCellDirty || grid.IsCurrentCellInEditMode)
            {
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }
    }
}
