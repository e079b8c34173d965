using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace App
{
    /// <summary>
    /// Builds one tab per station and keeps per-station controls in parallel arrays, so array index
    /// i is always tab i and station FirstBoxId offset by i.
    /// </summary>
    internal class StationLogView
    {
        TabControl UserInterface;

        Font regularFont;
        Font underlinedFont;

        // LockWindowUpdate: While this is called, the target rich text box does not update,
        // and it's not accessible to the user.
        [System.Runtime.InteropServices.DllImport("USER32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto,
            SetLastError = true)]
        private static extern IntPtr LockWindowUpdate(IntPtr hWndLock);
        // user32 exists only on Windows; under Mono the box simply keeps repainting.
        private static readonly bool HasUser32 = Environment.OSVersion.Platform == PlatformID.Win32NT;


        // Tab control and its children
        RichTextBox[] RTBs = new RichTextBox[ProgramPreferences.BoxCount];
        // contains compile/parse warnings/errors
        RichTextBox[] WarningRTBs = new RichTextBox[ProgramPreferences.BoxCount];
        DataGridView[] DataGrids = new DataGridView[ProgramPreferences.BoxCount];

        // Initalize to negative 1 so we don't accidentally highlight the previously
        // highlighted text which was never unhighlighted
        int oldHighlightIndex = -1;
        int oldHighlightLength = -1;

        // We need to remember the current# of variables displayed, and not just
        // clear the listview, because otherwise it has to reinitialize itself,
        // which triggers Windows to clear the selection on the program execution
        // textboxes.   Annoying.
        int[] nDataEntries = new int[ProgramPreferences.BoxCount];

        // To highlight syntax errors in the little error log boxes, and allow switching
        // between viewing a program and seeing an error list for that program.
        // The most recent diagnostics of each station, indexed like the tabs.
        Language.DiagnosticCollection[] stationDiagnostics = new Language.DiagnosticCollection[ProgramPreferences.BoxCount];

        public StationLogView(TabControl UserInterface,
            Dictionary<Language.Keyword, String> _standard_int_file_map,
            Dictionary<Language.CommandCode, String> _const_map)
        {
            this.UserInterface = UserInterface;
            // With no tab control, no fonts or controls are created. Only ShowReport checks for
            // this, so every other method needs a non-null tab control.
            if (UserInterface == null) return;

            // Instantiate default fonts and colors
            regularFont = new Font("Courier New", 8, FontStyle.Regular);
            underlinedFont = new Font("Courier New", 8, FontStyle.Underline);

            // Clearing first makes TabPages[i] the page just added, which keeps tab indexes
            // aligned with the arrays.
            UserInterface.TabPages.Clear();

            // Add subcontrols to tab page:
            for (int i = 0; i < ProgramPreferences.BoxCount; i++)
            {
                // Main TabPage object
                UserInterface.TabPages.Add("Station  " + ProgramPreferences.FirstBoxId.AddOffset(i).ToString());
                TabPage Tab = UserInterface.TabPages[i];

                // The vertical split with program display on left, datagrid on right
                SplitContainer splitCont = new SplitContainer();
                splitCont.Orientation = Orientation.Vertical;
                splitCont.Dock = DockStyle.Fill;
                // The width is read before the container is docked, so the split is three quarters
                // of its initial default size, not of the final tab size.
                splitCont.SplitterDistance = splitCont.Width * 3 / 4;

                // The horizontal split, to divide the program display box into
                // the actual program and the error log
                SplitContainer codeSplitCont = new SplitContainer();
                codeSplitCont.Orientation = Orientation.Horizontal;
                codeSplitCont.Dock = DockStyle.Fill;
                codeSplitCont.SplitterDistance = codeSplitCont.Height * 2 / 3;


                // The box that actually displays the program. Placed in top half of horizontal split
                RichTextBox box = new RichTextBox();
                box.Font = regularFont;
                box.DetectUrls = false;
                box.Dock = DockStyle.Fill;
                box.WordWrap = false;
                box.ScrollBars = RichTextBoxScrollBars.Both;
                codeSplitCont.Panel1.Controls.Add(box);
                RTBs[i] = box;

                // The box on the bottom half of the horizontal split, is used for
                // showing errors when the program won't compile
                RichTextBox warn_box = new RichTextBox();
                warn_box.Font = regularFont;
                warn_box.DetectUrls = false;
                warn_box.Dock = DockStyle.Fill;
                warn_box.WordWrap = false;
                warn_box.ScrollBars = RichTextBoxScrollBars.Both;
                // Only the error log boxes react to clicks. The program boxes are highlighted in
                // code, not by the user.
                warn_box.MouseDown += warn_box_MouseDown;
                codeSplitCont.Panel2.Controls.Add(warn_box);
                WarningRTBs[i] = warn_box;

                splitCont.Panel1.Controls.Add(codeSplitCont); 

                // Datagrid used to display values of variables, takes up the right half
                // of the vertical split
                DataGrids[i] = new DataGridView();
                DataGrids[i].AllowUserToAddRows = DataGrids[i].AllowUserToDeleteRows = false;
                DataGrids[i].Dock = DockStyle.Fill;

                DataGrids[i].Columns.Add("var", "Var");
                DataGrids[i].Columns.Add("val", "Val");
                DataGrids[i].AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
                DataGrids[i].RowHeadersVisible = false;
                splitCont.Panel2.Controls.Add(DataGrids[i]);


                Tab.Controls.Add(splitCont);
            }
        }

        public void ShowReport(int index, string program,
            Language.DiagnosticCollection diagnostics)
        {
            // This function replaces the text of the display box for the specified
            // program with the program given to this function, and lists the
            // diagnostics for it in the error log box.
            if (UserInterface == null) return;

            // Clear the listview for the box:
            DataGrids[index].Rows.Clear();
            nDataEntries[index] = 0;

            // Set all its text to the program provided.
            RTBs[index].Text = program;

            // A null program still clears the grid and the text, but leaves the error log and
            // the station's diagnostics unchanged.
            if (program == null) return;

            // Each station keeps its own diagnostics, which clicking a log line on its tab resolves
            // against.
            stationDiagnostics[index] = diagnostics;

            // Set error log box values
            WarningRTBs[index].Clear();
            foreach (Language.Diagnostic diagnostic in diagnostics)
            {
                // StartLine and LineCount are used as a character offset and a character length.
                // The returned line number is zero-based, so a problem on the first line is logged
                // as "Line: 0".
                int line = MarkIssue(index, diagnostic.StartLine, diagnostic.LineCount);
                switch (diagnostic.Level)
                {
                    case Language.ExportFormats.Off:
                        WarningRTBs[index].AppendText("Error:   ");
                        break;
                    case Language.ExportFormats.On:
                        WarningRTBs[index].AppendText("Warning: ");
                        break;
                }
                // Each diagnostic adds exactly one log line, which lets warn_box_MouseDown map
                // clicked line N to diagnostic N. A message containing a newline would shift every
                // later entry.
                WarningRTBs[index].AppendText("File: " + diagnostic.Name
                    + "\tLine: " + line + "\t"
                    + diagnostic.Message + "\n");
            }

            // Compare the text that the box actually holds with the program given
            int nbad_letters = 0;
            string shown = RTBs[index].Text;
            // RichTextBox can store text differently from what it was given, for example "\r\n" as
            // "\n". In that case the first positions that differ are reported and highlighted.
            if (program.Length != RTBs[index].Text.Length)
            {
                WarningRTBs[index].AppendText("\nExpanded text length " + program.Length
                    + "\nRichTextBox Length " + RTBs[index].Text.Length);
                for (int i = 0; i < program.Length && i < shown.Length; i++)
                {
                    if (program[i] != shown[i])
                    {
                        int original = program[i];
                        int displayed = shown[i];
                        WarningRTBs[index].AppendText("Strings differ, location " + i + ", original char "
                            + original + ", " + displayed + "\n");
                        HighlightRange(index, i, 1, Color.Blue);
                        nbad_letters++;
                        // prevents tons of program output hogging RAM usage
                        if (nbad_letters > 20) return;
                    }
                }
            }
        }


        // This function exists to allow the tab title ("station x") to change
        // according to whether a program is being run on it.
        public void SetTabRunning(int index, bool Running)
        {
            if (index >= UserInterface.TabPages.Count || index < 0)
            {
                // We need to add a message box here because we don't want to miss it
                MessageBox.Show("Warning: program is trying to set tab text for " +
                "nonexistent box " + ProgramPreferences.FirstBoxId.AddOffset(index));
                return;
            }
            UserInterface.TabPages[index].Text = "Station  " + ProgramPreferences.FirstBoxId.AddOffset(index).ToString()
                + (Running ? " - Running" : "");
        }

        
        public void RestoreHighlight(int index)
        {
            // This function resets the highlighting from the last highlighted range
            if (oldHighlightIndex < 0) return;
            RichTextBox Box = RTBs[index];
            Box.SelectionStart = oldHighlightIndex;
            Box.SelectionLength = oldHighlightLength;
            Box.SelectionBackColor = Box.BackColor;
        }

        public void HighlightRange(int index, int start, int length, Color highlighter)
        {
            var param = new { start = start, length = length, color = highlighter };
            // Invoke marshals the selection change onto the box's UI thread and waits for it. The
            // remembered range below is written on the calling thread.
            RTBs[index].Invoke(new Action(() =>
            {
                RTBs[index].SelectionStart = param.start;
                RTBs[index].SelectionLength = param.length;
                RTBs[index].SelectionBackColor = param.color;
            }));


            // Only the most recent range is kept, so RestoreHighlight undoes only the last call.
            // It uses RTBs[index] even if the range came from another tab.
            oldHighlightIndex = start;
            oldHighlightLength = length;
        }

        public int MarkIssue(int index, int start, int length)
        {
            RichTextBox Box = RTBs[index];
            Box.SelectionStart = start;
            Box.SelectionLength = length;
            Box.SelectionFont = underlinedFont;
            Box.SelectionColor = System.Drawing.Color.Red;


            return Box.GetLineFromCharIndex(start);

        }

        public void ClearSelection(int index)
        {
            RichTextBox Box = RTBs[index];
            Box.Invoke(new Action(() =>
            {
                Box.SelectAll();
                Box.SelectionBackColor = Box.BackColor;
                Box.SelectionColor = Box.ForeColor;
                Box.SelectionFont = regularFont;
            }));
        }

        /// <summary>
        /// Updates the grid that displays the current values of the variables
        /// </summary>
        public void FillResultGrid(int index, Language.BoxState state)
        {
            DataGridView Grid = DataGrids[index];
            int i = 0;
            // Rows are rebuilt only when the number of totals grows. Otherwise existing names are
            // kept and only values are overwritten, which assumes the totals keep the same order.
            if (state.Totals.Count > nDataEntries[index])
            {
                Grid.Rows.Clear();
            }
            foreach (KeyValuePair<string, decimal> Entry in state.Totals)
            {
                if (i >= Grid.Rows.Count)
                {
                    Grid.Rows.Add();

                    Grid.Rows[i].Cells[0].Value = Entry.Key;
                }

                Grid.Rows[i].Cells[1].Value = Entry.Value;
                i++;
            }

            // This counts only the total rows. Sample rows are appended after them and are not
            // included.
            nDataEntries[index] = i;

            foreach (KeyValuePair<string, List<Language.ArrayCell>> Entry in state.Samples)
            {
                List<Language.ArrayCell> cells = Entry.Value;
                for (int k = 0; k < cells.Count; k++)
                {
                    if (i >= Grid.Rows.Count)
                    {
                        // Invoke runs synchronously, so the captured i and k still hold the
                        // current row and element when the row is added.
                        Grid.Invoke(new Action(() =>
                        {
                            Grid.Rows.Add();
                            Grid.Rows[i].Cells[0].Value = Entry.Key + "(" + k.ToString() + ")";
                        }));
                    }

                    // A sample value is written only when the cell reports a change, so unchanged
                    // rows keep their last shown value.
                    if (cells[k].ConsumeChange())
                    {
                        Grid.Rows[i].Cells[1].Value = cells[k].Value;
                    }

                    // When this value is met, the remaining elements of the array are skipped, and
                    // its row is reused by the next array.
                    if (cells[k].Value == new decimal(987987, 0, 0, true, 3)) break;
                    i++;
                }
            }
        }

        public void HighlightPatterns(int index, Language.EventQueue inputEvent, bool seekErrLine)
        {
            // This function handles the process of highlighting the blocks of code
            // that are currently active
            string error = "";

            // This stops the box from repainting while it is cleared and re-highlighted. It must
            // be released at the end of the method, or the box stays frozen.
            if (HasUser32) LockWindowUpdate(RTBs[index].Handle);
            // The character at the top-left corner is remembered so the view can be returned there
            // after the selections below move it.
            int oldStartIndex = RTBs[index].GetCharIndexFromPosition(new System.Drawing.Point(0, 0));

            ClearSelection(index);

            bool isFirstBlock = true;

            foreach (Language.Instruction instruction in inputEvent.Instructions)
            {
                Language.State state = instruction.GetActiveState(ref error);
                // The walk stops at the first instruction with no active state, so later
                // instructions are not highlighted.
                if (state == null) break;
                Language.SourceLocation span = state.CurrentSpan;
                HighlightRange(index, span.StartLine, span.LineCount, Color.LightGreen);

                // Only the first active block may scroll into view. Later blocks are highlighted
                // without moving the view.
                if (isFirstBlock)
                {
                    if (seekErrLine)
                    {
                        RTBs[index].ScrollToCaret();
                    }
                    isFirstBlock = false;
                }
            }
            // Selecting one character at the remembered top position scrolls the box back to where
            // it was.
            RTBs[index].SelectionStart = oldStartIndex;
            RTBs[index].SelectionLength = 1;

            if (HasUser32) LockWindowUpdate(IntPtr.Zero);
        }

        // Clicking a line of the error log box highlights the code it refers to
        void warn_box_MouseDown(object sender, MouseEventArgs e)
        {
            // The clicked log box is assumed to belong to the selected tab.
            int index = UserInterface.SelectedIndex;
            int CharIndex = WarningRTBs[index].GetCharIndexFromPosition(e.Location);
            int LineNumber = WarningRTBs[index].GetLineFromCharIndex(CharIndex);

            RestoreHighlight(index);
            Language.DiagnosticCollection diags = stationDiagnostics[index];
            if (diags == null) return;
            // Lines past the diagnostics, such as the length-mismatch report or the trailing empty
            // line, are ignored.
            if (LineNumber < diags.Count)
            {
                HighlightRange(index, diags[LineNumber].StartLine,
                    diags[LineNumber].LineCount, Color.LightBlue);
                RTBs[index].ScrollToCaret();
            }
        }
    }
}
