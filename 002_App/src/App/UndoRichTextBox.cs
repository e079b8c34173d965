/*
 * Extends RichTextBox with its own undo and redo history, auto-indent, tab indentation, printing
 * and a mouse drag-selection mode. The key handlers record each edit as an insert or delete entry
 * on an undo stack, usually before the control applies the edit. Ctrl+Z and Ctrl+Y then reach
 * OnKeyPress as the control characters 0x1A and 0x19, and it replays entries and moves them
 * between the two stacks. A begin call freezes painting and saves the selection and scroll
 * position; the matching end or restore call puts them back. Key handling and most of these calls
 * lock LockSource.SyncRoot, and CodeTextBox only renames members for the editor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Threading;

namespace App
{
    internal class UndoRichTextBox : RichTextBox
    {
        #region Constants
        /// <summary>
        /// There are 1440 twips to an inch, so one hundredth of an inch is 14.4 twips; a 100 margin
        /// bound (one inch) becomes 1440.
        /// </summary>
        private const double HundredthInchToTwips = 1440.0 / 100;
        /// <summary>
        /// Rich edit messages are numbered from WM_USER, so EM_FORMATRANGE is 0x400 + 57 = 0x439.
        /// </summary>
        private const int WM_USER = 0x0400;
        private const int EM_FORMATRANGE = WM_USER + 57;
        private const int WM_SETREDRAW = 0xb;
        private const int EM_GETEVENTMASK = WM_USER + 59;
        private const int EM_SETEVENTMASK = WM_USER + 69;
        private const int EM_GETSCROLLPOS = WM_USER + 221;
        private const int EM_SETSCROLLPOS = WM_USER + 222;
        private const int ENM_NONE = 0;
        private const int ENM_CHANGE = 0x1;
        private const int ENM_UPDATE = 0x2;
        private const int ENM_SCROLL = 0x4;
        private const int ENM_SCROLLEVENTS = 0x8;
        private const int ENM_DRAGDROPDONE = 0x10;
        private const int ENM_PARAGRAPHEXPANDED = 0x20;
        private const int ENM_PAGECHANGE = 0x40;
        private const int ENM_KEYEVENTS = 0x10000;
        private const int ENM_MOUSEEVENTS = 0x20000;
        private const int ENM_REQUESTRESIZE = 0x40000;
        private const int ENM_SELCHANGE = 0x80000;
        private const int ENM_DROPFILES = 0x100000;
        private const int ENM_PROTECTED = 0x200000;
        private const int ENM_CORRECTTEXT = 0x400000;
        private const int ENM_IMECHANGE = 0x800000;
        private const int ENM_LANGCHANGE = 0x1000000;
        private const int ENM_OBJECTPOSITIONS = 0x2000000;
        private const int ENM_LINK = 0x4000000;
        private const int ENM_LOWFIRTF = 0x8000000;
        /// <summary>
        /// Editor option bits for EM_SETOPTIONS; SetBoxSelectMode clears ECO_AUTOWORDSELECTION with
        /// these.
        /// </summary>
        private const int ECO_AUTOWORDSELECTION = 0x1;
        private const int ECO_AUTOVSCROLL = 0x40;
        private const int ECO_AUTOHSCROLL = 0x80;
        private const int ECO_NOHIDESEL = 0x100;
        private const int ECO_READONLY = 0x800;
        private const int ECO_WANTRETURN = 0x1000;
        private const int ECO_SAVESEL = 0x8000;
        private const int ECO_SELECTIONBAR = 0x1000000;
        private const int ECO_VERTICAL = 0x400000;
        /// <summary>
        /// Operation codes for EM_SETOPTIONS; ECOOP_AND keeps only the option bits set in the
        /// passed mask.
        /// </summary>
        private const int ECOOP_SET = 0x1;
        private const int ECOOP_OR = 0x2;
        private const int ECOOP_AND = 0x3;
        private const int ECOOP_XOR = 0x4;
        private const int EM_SETOPTIONS = WM_USER + 77;
        private const int EM_GETOPTIONS = WM_USER + 78;
        #endregion

        #region Inner Types
        /// <summary>
        /// Four ints in RECT order; PrintPage fills it in twips, not pixels.
        /// </summary>
        private struct PrintRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Marshalled as the final two-int member of the format-range block, so the values are
        /// passed on unchanged as that member.
        /// </summary>
        private struct PrintRange
        {
            public int FromPage;
            public int ToPage;
        }

        /// <summary>
        /// Field order follows the structure EM_FORMATRANGE reads: output DC, target DC, drawing
        /// rectangle, page rectangle, range. C# structs default to sequential layout, so
        /// StructureToPtr keeps this order.
        /// </summary>
        private struct PrintContext
        {
            public IntPtr DeviceContext;
            public IntPtr TargetDeviceContext;
            public PrintRect MarginRect;
            public PrintRect PageRect;
            public PrintRange Range;
        }

        public delegate void ChangeHandler();
        /// <summary>
        /// Invoked with no null check before every keystroke that may edit the text, so
        /// SetCallbacks must run before key input arrives.
        /// </summary>
        private ChangeHandler changeHandler = null;

        public delegate void SearchHandler(bool useDialog);
        /// <summary>
        /// Given true from Ctrl+F in OnKeyPress and false from a double-click in box-select mode;
        /// it is also invoked without a null check.
        /// </summary>
        private SearchHandler searchHandler = null;

        #endregion

        #region API overrides

        /// <summary>
        /// Three P/Invoke shapes of SendMessage: pointer wParam, int wParam with a Point passed by
        /// reference (scroll position), and int wParam with a pointer lParam.
        /// </summary>
        [DllImport("USER32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessageNative(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("USER32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessageNative(IntPtr hWnd, int msg, int wParam, ref Point lParam);

        [DllImport("USER32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessageNative(IntPtr hWnd, int msg, int wParam, IntPtr lParam);

        // user32 exists only on Windows; elsewhere (Mono) the messages are skipped, so the box
        // keeps painting and the caller's selection stays as the control leaves it.
        private static readonly bool HasUser32 = Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// On non-Windows platforms each wrapper skips the message and returns zero. PrintPage then
        /// reports 0 and the saved event mask stays zero.
        /// </summary>
        private static IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            return HasUser32 ? SendMessageNative(hWnd, msg, wParam, lParam) : IntPtr.Zero;
        }

        private static IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, ref Point lParam)
        {
            return HasUser32 ? SendMessageNative(hWnd, msg, wParam, ref lParam) : IntPtr.Zero;
        }

        private static IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, IntPtr lParam)
        {
            return HasUser32 ? SendMessageNative(hWnd, msg, wParam, lParam) : IntPtr.Zero;
        }
        #endregion

        /// <summary>
        /// One recorded edit. Text is the inserted or removed text, CaretPosition is where it is
        /// re-inserted or removed, and SelectionStart/SelectionLength give the selection to set
        /// after undoing a delete or redoing a multi-character insert.
        /// </summary>
        private class UndoEntry
        {
            public readonly int SelectionStart;
            public readonly int SelectionLength;
            public readonly int CaretPosition;
            public readonly string Text;
            public readonly EditKind Kind;

            /// <summary>
            /// Undo and redo select Text.Length characters of the control's text, so the stored
            /// text must use the same single-character line breaks as the control.
            /// </summary>
            public UndoEntry(int selectionStart, int selectionLength,
                int caretPosition, string text, EditKind kind)
            {
                // Enter to append pasted text expect to be use "\r\n" as crlf not the internal memory structure "\n"
                text = text.Replace("\r\n", "\n");
                this.SelectionStart = selectionStart;
                this.SelectionLength = selectionLength;
                this.CaretPosition = caretPosition;
                this.Text = text;
                this.Kind = kind;
            }
        }

        /// <summary>
        /// An Insert entry is undone by removing Text at CaretPosition and redone by inserting it
        /// again; a Delete entry works the other way round.
        /// </summary>
        enum EditKind
        {
            Insert,
            Delete
        }


        /// <summary>
        /// 100 is only the initial capacity; both stacks grow without limit until ClearHistory.
        /// </summary>
        private Stack<UndoEntry> undoStack = new Stack<UndoEntry>(100);
        /// <summary>
        /// Every new recorded edit clears this stack, so redo is only possible straight after
        /// undos.
        /// </summary>
        private Stack<UndoEntry> redoStack = new Stack<UndoEntry>(100);

        public UndoRichTextBox()
        {
            // Turns off the control's snapping of drag selections to whole words.
            this.AutoWordSelection = false;
        }

        /// <summary>
        /// Both handlers are called directly later, so pass non-null delegates.
        /// </summary>
        public void SetCallbacks(ChangeHandler onChange, SearchHandler onSearch)
        {
            this.changeHandler = onChange;
            this.searchHandler = onSearch;
        }

        /// <summary>
        /// Renders one page with EM_FORMATRANGE and returns the character index where the next page
        /// should start. fromPage and toPage fill the structure's range member, which the message
        /// reads as character positions, so a caller can loop by passing the returned index back as
        /// fromPage.
        /// </summary>
        public int PrintPage(int fromPage, int toPage, PrintPageEventArgs e)
        {
            UndoRichTextBox.PrintRect marginRect;
            // PrintPageEventArgs bounds are in hundredths of an inch; the message expects twips.
            marginRect.Top = (int)(e.MarginBounds.Top * HundredthInchToTwips);
            marginRect.Bottom = (int)(e.MarginBounds.Bottom * HundredthInchToTwips);
            marginRect.Left = (int)(e.MarginBounds.Left * HundredthInchToTwips);
            marginRect.Right = (int)(e.MarginBounds.Right * HundredthInchToTwips);
            UndoRichTextBox.PrintRect pageRect;
            pageRect.Top = (int)(e.PageBounds.Top * HundredthInchToTwips);
            pageRect.Bottom = (int)(e.PageBounds.Bottom * HundredthInchToTwips);
            pageRect.Left = (int)(e.PageBounds.Left * HundredthInchToTwips);
            pageRect.Right = (int)(e.PageBounds.Right * HundredthInchToTwips);
            IntPtr hdc = e.Graphics.GetHdc();
            UndoRichTextBox.PrintContext printContext;
            printContext.Range.ToPage = toPage;
            printContext.Range.FromPage = fromPage;
            printContext.DeviceContext = hdc;
            // The same printer DC serves as both the render target and the measuring device.
            printContext.TargetDeviceContext = hdc;
            printContext.MarginRect = marginRect;
            printContext.PageRect = pageRect;
            IntPtr nextCharIndex = IntPtr.Zero;
            // A nonzero wParam makes the control draw the text, not only measure it.
            IntPtr renderFlag = new IntPtr(1);
            IntPtr contextPointer = IntPtr.Zero;
            // The structure is copied to unmanaged memory because the message takes a pointer;
            // SendMessage is synchronous, so freeing it right after the call is fine.
            contextPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf(printContext));
            Marshal.StructureToPtr(printContext, contextPointer, false);
            nextCharIndex = SendMessage(base.Handle, EM_FORMATRANGE, renderFlag, contextPointer);
            Marshal.FreeCoTaskMem(contextPointer);
            // The DC from GetHdc must be released before the Graphics object is used again.
            e.Graphics.ReleaseHdc(hdc);
            return nextCharIndex.ToInt32();
        }

        /// <summary>
        /// Entries hold positions in the current text, so both stacks must be cleared whenever the
        /// whole text is replaced.
        /// </summary>
        public void ClearHistory()
        {
            this.undoStack.Clear();
            this.redoStack.Clear();
        }

        /// <summary>
        /// Records each editing key as undo entries before the base handler runs, holding
        /// LockSource.SyncRoot for the whole method. Monitor is re-entrant, so the nested Restore
        /// calls that take the same lock on this thread do not block.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            bool lockTaken = false;
            object lockObject = null;
            try
            {
                // Enter with ref lockTaken lets the finally release the lock only if it was really
                // taken.
                Monitor.Enter(lockObject = LockSource.SyncRoot, ref lockTaken);
                if (e.KeyCode == Keys.ShiftKey)
                {
                    // Shift alone changes no text, so the frozen selection is only restored and
                    // the change handler is not called.
                    this.RestoreColumnSelection(false);
                    base.OnKeyDown(e);
                    return;
                }
                if (e.KeyCode == Keys.Back)
                {
                    // Restoring first makes the recorded selection the one the user had before
                    // drawing was frozen.
                    this.RestoreColumnSelection(false);
                    this.changeHandler();
                    // With a selection, the entry holds the whole selected text and reselects it
                    // on undo.
                    if (base.SelectionLength > 0)
                    {
                        this.undoStack.Push(new UndoRichTextBox.UndoEntry(base.SelectionStart, base.SelectionLength,
                            base.SelectionStart, base.SelectedText, UndoRichTextBox.EditKind.Delete));
                    }
                    else if (base.SelectionStart > 0)
                    {
                        // With no selection, the character before the caret is recorded. For "abc"
                        // with the caret at 3 the entry is (3, 0, caret 2, "c"): undo re-inserts
                        // "c" at 2 and leaves the caret at 3.
                        this.undoStack.Push(new UndoRichTextBox.UndoEntry(base.SelectionStart, 0,
                            base.SelectionStart - 1, this.Text[base.SelectionStart - 1].ToString(), UndoRichTextBox.EditKind.Delete));
                    }
                    // A fresh edit makes the redo history invalid.
                    this.redoStack.Clear();
                    base.OnKeyDown(e);
                    return;
                }
                if (e.KeyCode == Keys.Delete)
                {
                    this.RestoreColumnSelection(false);
                    this.changeHandler();
                    if (base.SelectionLength > 0)
                    {
                        this.undoStack.Push(new UndoRichTextBox.UndoEntry(base.SelectionStart, base.SelectionLength,
                            base.SelectionStart, base.SelectedText, UndoRichTextBox.EditKind.Delete));
                    }
                    else if (base.SelectionStart < base.Text.Length)
                    {
                        // Forward delete records the character at the caret and keeps the caret
                        // there. For "abc" with the caret at 1 the entry is (1, 0, caret 1, "b").
                        this.undoStack.Push(new UndoRichTextBox.UndoEntry(base.SelectionStart,
                            0, base.SelectionStart, base.Text[base.SelectionStart].ToString(), UndoRichTextBox.EditKind.Delete));
                    }
                    this.redoStack.Clear();
                    base.OnKeyDown(e);
                    return;
                }
                // Enter records removal of any selection, then the newline, then any indentation
                // as a separate entry, so one Enter can take up to three undos.
                if (e.KeyCode == Keys.Return)
                {
                    this.RestoreColumnSelection(false);
                    this.changeHandler();
                    if (base.SelectionLength > 0)
                    {
                        this.undoStack.Push(new UndoRichTextBox.UndoEntry(base.SelectionStart, base.SelectionLength,
                            base.SelectionStart, base.SelectedText, UndoRichTextBox.EditKind.Delete));
                    }
                    this.undoStack.Push(new UndoRichTextBox.UndoEntry(base.SelectionStart, 0,
                        base.SelectionStart, "\n", UndoRichTextBox.EditKind.Insert));
                    int lineFromCharIndex = base.GetLineFromCharIndex(base.SelectionStart);
                    // Counts whitespace from the start of the current line up to the caret. For "
                    // foo" with the caret at its end this is 4; with the caret inside the
                    // indentation it is 0.
                    int indentWidth = this.CountLeadingWhitespace(base.GetFirstCharIndexFromLine(lineFromCharIndex), base.SelectionStart);
                    if (indentWidth > 0)
                    {
                        // The indent entry starts one past the newline, so undo removes only the
                        // spaces.
                        this.undoStack.Push(new UndoRichTextBox.UndoEntry(base.SelectionStart + 1, 0,
                            base.SelectionStart + 1, new string(' ', indentWidth), UndoRichTextBox.EditKind.Insert));
                        // Writes the newline and the copied indentation at once, replacing any
                        // selection.
                        base.SelectedText = "\n" + new string(' ', indentWidth);
                        this.redoStack.Clear();
                        // The line break has already been written above, so the key is marked
                        // handled.
                        e.Handled = true;
                        return;
                    }
                    this.redoStack.Clear();
                    base.OnKeyDown(e);
                    return;
                }
                if (e.KeyCode == Keys.X && e.Control)
                {
                    int cutStart;
                    int cutLength;
                    string text;
                    // While drawing is frozen the visible selection may differ, so the cut range
                    // comes from the saved selection.
                    if (this.IsSelectionSuspended)
                    {
                        cutStart = this.savedSelectionStart;
                        cutLength = this.savedSelectionLength;
                        text = base.Text.Substring(cutStart, cutLength);
                    }
                    else
                    {
                        cutStart = base.SelectionStart;
                        cutLength = base.SelectionLength;
                        text = base.SelectedText;
                    }
                    // With nothing to cut, the key is swallowed and no history entry is made.
                    if (cutLength > 0)
                    {
                        this.changeHandler();
                        this.undoStack.Push(new UndoRichTextBox.UndoEntry(cutStart, cutLength,
                            cutStart, text, UndoRichTextBox.EditKind.Delete));
                        this.redoStack.Clear();
                        base.OnKeyDown(e);
                        return;
                    }
                    e.Handled = true;
                    return;
                }
                if (e.Control)
                {
                    // Marked handled so the control runs no built-in undo or redo; only Handled is
                    // set, not SuppressKeyPress, so OnKeyPress still receives the 0x19 or 0x1A
                    // character and replays the history there.
                    if (e.KeyCode == Keys.Y || e.KeyCode == Keys.Z)
                    {
                        e.Handled = true;
                        return;
                    }
                }
                if (e.KeyCode == Keys.V && e.Control)
                {
                    this.RestoreColumnSelection(false);
                    this.changeHandler();
                    // Clipboard.GetText returns an empty string when the clipboard holds no text;
                    // then only the removal of the selection is recorded.
                    this.RecordInsert(Clipboard.GetText());
                    this.redoStack.Clear();
                    base.OnKeyDown(e);
                    return;
                }


                // Navigation keys change no text, so the frozen selection is restored and the
                // change handler is not called.
                if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right ||
                        e.KeyCode == Keys.Up || e.KeyCode == Keys.Down ||
                        e.KeyCode == Keys.PageDown || e.KeyCode == Keys.PageUp ||
                        e.KeyCode == Keys.Home || e.KeyCode == Keys.End)
                {

                    this.RestoreColumnSelection();
                    base.OnKeyDown(e);
                }
                else
                {
                    // Every other key counts as a possible change, including keys that insert
                    // nothing.
                    this.RestoreColumnSelection(false);
                    this.changeHandler();
                    base.OnKeyDown(e);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
        }

        /// <summary>
        /// Handles typed characters: undo (0x1A), redo (0x19), search (0x06), tab and printable
        /// text, under the same shared lock as OnKeyDown.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Ctrl+V (22), Enter and Backspace were recorded in OnKeyDown, so their characters are
            // dropped here and never recorded twice.
            if (e.KeyChar == 22 || e.KeyChar == '\r' || e.KeyChar == '\b')
            {
                e.Handled = true;
                return;
            }
            bool lockTaken = false;
            object lockObject = null;
            try
            {
                Monitor.Enter(lockObject = LockSource.SyncRoot, ref lockTaken);
                if (this.IsSelectionSuspended)
                {
                    this.RestoreColumnSelection(false);
                }
                // Called before undo and redo as well, since they change the text too.
                this.changeHandler();
                if (e.KeyChar == '\u001a')
                {
                    if (this.undoStack.Count > 0)
                    {
                        UndoRichTextBox.UndoEntry entry = this.undoStack.Pop();
                        switch (entry.Kind)
                        {
                            // Re-inserts the deleted text at CaretPosition, then restores the
                            // stored selection. A backspace entry (3, 0, caret 2, "c") puts "c"
                            // back at 2 and leaves the caret at 3.
                            case UndoRichTextBox.EditKind.Delete:
                                base.SelectionStart = entry.CaretPosition;
                                base.SelectionLength = 0;
                                base.SelectedText = entry.Text;
                                base.SelectionStart = entry.SelectionStart;
                                base.SelectionLength = entry.SelectionLength;
                                break;

                            // Selects Text.Length characters from CaretPosition and removes them,
                            // leaving the caret there.
                            case UndoRichTextBox.EditKind.Insert:
                                base.SelectionStart = entry.CaretPosition;
                                base.SelectionLength = entry.Text.Length;
                                base.SelectedText = string.Empty;
                                base.SelectionLength = 0;
                                break;
                        }
                        // The undone entry goes onto the redo stack unchanged, so redo replays the
                        // same positions.
                        this.redoStack.Push(entry);
                    }
                    else
                    {
                        // Only undo reports an empty history; redo with an empty stack does
                        // nothing.
                        MessageBox.Show("No more events to UNDO");
                    }

                    e.Handled = true;
                    return;
                }
                if (e.KeyChar == '\u0019')
                {
                    if (this.redoStack.Count > 0)
                    {
                        UndoRichTextBox.UndoEntry redoEntry = this.redoStack.Pop();
                        switch (redoEntry.Kind)
                        {
                            // Inserts the text again at CaretPosition. A single character leaves
                            // no selection; longer text reselects the entry's stored range, which
                            // for a tab entry covers the inserted spaces.
                            case UndoRichTextBox.EditKind.Insert:
                                {
                                    base.SelectionStart = redoEntry.CaretPosition;
                                    base.SelectionLength = 0;
                                    base.SelectedText = redoEntry.Text;
                                    if (redoEntry.Text.Length == 1)
                                    {
                                        base.SelectionStart += 1;
                                        base.SelectionLength = 0;
                                        break;
                                    }
                                    base.SelectionStart = redoEntry.SelectionStart;
                                    base.SelectionLength = redoEntry.SelectionLength;
                                    break;
                                }
                            // Redoing a delete removes Text.Length characters from CaretPosition,
                            // as the original key did.
                            case UndoRichTextBox.EditKind.Delete:
                                base.SelectionStart = redoEntry.CaretPosition;
                                base.SelectionLength = redoEntry.Text.Length;
                                base.SelectedText = string.Empty;
                                base.SelectionLength = 0;
                                break;
                        }
                        // The redone entry returns to the undo stack, so undo and redo can
                        // alternate on the same entry.
                        this.undoStack.Push(redoEntry);
                    }
                    e.Handled = true;
                    return;
                }
                if (e.KeyChar == '\u0006')
                {
                    this.searchHandler(true);
                    e.Handled = true;
                    return;
                }
                // Tab inserts spaces. At the very start of any line but the first, it copies the
                // previous line's indentation; elsewhere, or when that count is 0, it inserts 6.
                if (e.KeyChar == '\t')
                {
                    int indentWidth = 0;
                    int lineFromCharIndex = base.GetLineFromCharIndex(base.SelectionStart);
                    int firstCharIndexOfCurrentLine = base.GetFirstCharIndexOfCurrentLine();
                    if (lineFromCharIndex > 0 && base.SelectionStart == firstCharIndexOfCurrentLine)
                    {
                        // Counts from the previous line's start to the current line's start. "
                        // x" gives 3; a line of only spaces gives 0 and so falls back to 6.
                        indentWidth = this.CountLeadingWhitespace(base.GetFirstCharIndexFromLine(lineFromCharIndex - 1), firstCharIndexOfCurrentLine);
                    }
                    if (indentWidth == 0)
                    {
                        indentWidth = 6;
                    }
                    // The entry stores indentWidth as its selection length, so a multi-space redo
                    // reselects the inserted spaces.
                    this.undoStack.Push(new UndoRichTextBox.UndoEntry(base.SelectionStart, indentWidth,
                        base.SelectionStart, new string(' ', indentWidth), UndoRichTextBox.EditKind.Insert));
                    // Collapsing the selection makes the spaces go in at its start without
                    // overwriting the selected text.
                    base.SelectionLength = 0;
                    base.SelectedText = new string(' ', indentWidth);
                    this.redoStack.Clear();
                    e.Handled = true;
                    return;
                }
                // Codes above 0x1A, except Escape, are recorded as typed text. Other control
                // characters are swallowed.
                if (e.KeyChar > '\u001a' && e.KeyChar != '\u001b')
                {
                    // Recording goes through RecordInsert, so typing over a selection first
                    // records the selection's removal.
                    this.RecordInsert(e.KeyChar.ToString());
                    this.redoStack.Clear();
                }
                else
                {
                    e.Handled = true;
                    return;
                }
                // Typed text is set to black before the control inserts the character.
                base.SelectionColor = Color.Black;
                base.OnKeyPress(e);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
        }
        /// <summary>
        /// Returns how many whitespace characters start at start, but 0 if whitespace runs all the
        /// way to end. A run that reaches end means the range holds only indentation, and the line
        /// break counts as whitespace too.
        /// </summary>
        private int CountLeadingWhitespace(int start, int end)
        {
            int count = 0;
            while (start < end && char.IsWhiteSpace(this.Text[start]))
            {
                count++;
                start++;
            }
            if (start >= end)
            {
                return 0;
            }
            return count;
        }

        /// <summary>
        /// Character index of the last mouse event handled in box-select mode; moves that stay on
        /// it are skipped.
        /// </summary>
        int lastMouseCharIndex;
        /// <summary>
        /// In box-select mode a plain click collapses the selection at the clicked character and
        /// makes it the anchor; Shift alone extends from the anchor and skips the base handler.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            this.mouseDown = true;
            if (this.boxSelectMode)
            {
                int charIndexFromPosition = base.GetCharIndexFromPosition(new Point(e.X, e.Y));
                // The check is for Shift alone; Shift combined with other modifiers takes the
                // plain-click path.
                if (Control.ModifierKeys == Keys.Shift && base.SelectionStart >= 0)
                {
                    this.ExtendSelection(charIndexFromPosition);
                    this.lastMouseCharIndex = charIndexFromPosition;
                    return;
                }
                // Length is cleared before start is moved so no selection spans the old and new
                // positions.
                base.SelectionLength = 0;
                base.SelectionStart = charIndexFromPosition;
                this.anchorIndex = charIndexFromPosition;
                this.lastMouseCharIndex = charIndexFromPosition;
            }
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Clearing the flag stops OnMouseMove from extending the selection after the button is
        /// released.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs mevent)
        {
            this.mouseDown = false;
            base.OnMouseUp(mevent);
        }

        /// <summary>
        /// While the left button is held after a press in box-select mode, each move to a new
        /// character extends the selection from the anchor.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (this.boxSelectMode)
            {
                if (e.Button == MouseButtons.Left)
                {
                    if (!this.mouseDown)
                    {
                        return;
                    }
                    int charIndexFromPosition = base.GetCharIndexFromPosition(new Point(e.X, e.Y));
                    // Skipping repeats avoids a freeze, select and repaint cycle when the pointer
                    // stays on one character.
                    if (charIndexFromPosition == this.lastMouseCharIndex)
                    {
                        return;
                    }
                    this.ExtendSelection(charIndexFromPosition);
                    this.lastMouseCharIndex = charIndexFromPosition;
                }
                base.OnMouseMove(e);
                return;
            }
            base.OnMouseMove(e);
        }

        /// <summary>
        /// In box-select mode a double-click runs the search handler without a dialog instead of
        /// the control's word selection.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (this.boxSelectMode)
            {
                this.searchHandler(false);
                return;
            }
            base.OnMouseDoubleClick(e);
        }

        /// <summary>
        /// Records removal of the current selection (if any) before recording the insert, so undo
        /// first removes the new text and then restores what it replaced. An empty text records no
        /// insert entry.
        /// </summary>
        private void RecordInsert(string text)
        {
            if (base.SelectedText.Length > 0)
            {
                this.undoStack.Push(new UndoRichTextBox.UndoEntry(base.SelectionStart, base.SelectionLength,
                    base.SelectionStart, base.SelectedText, UndoRichTextBox.EditKind.Delete));
            }
            if (text.Length > 0)
            {
                this.undoStack.Push(new UndoRichTextBox.UndoEntry(base.SelectionStart, 0,
                    base.SelectionStart, text, UndoRichTextBox.EditKind.Insert));
            }
        }

        /// <summary>
        /// Selects from anchorIndex to charIndex in either direction. With anchor 10 and index 4,
        /// distance is -6, so the selection starts at 4 with length 6; with index 15 it starts at
        /// 10 with length 5.
        /// </summary>
        private void ExtendSelection(int charIndex)
        {
            int distance = charIndex - this.anchorIndex;
            // Painting is frozen while start and length are set separately; EndColumnSelection
            // keeps this new selection instead of restoring the saved one.
            this.BeginColumnSelection(false);
            if (distance < 0)
            {
                distance = -distance;
                base.SelectionStart = this.anchorIndex - distance;
            }
            else
            {
                base.SelectionStart = this.anchorIndex;
            }
            base.SelectionLength = distance;
            this.EndColumnSelection();
        }

        /// <summary>
        /// The word-selection option is cleared whether enabling or disabling; only the UserMouse
        /// style and the flag follow the argument.
        /// </summary>
        public void SetBoxSelectMode(bool enabled)
        {
            // The AND mask keeps every option bit in the low 25 bits except automatic word
            // selection.
            IntPtr mask = new IntPtr(~ECO_AUTOWORDSELECTION & 0x1FFFFFF);
            SendMessage(base.Handle, EM_SETOPTIONS, ECOOP_AND, mask);
            // With UserMouse set, the control leaves mouse processing to the overridden handlers
            // above.
            base.SetStyle(ControlStyles.UserMouse, enabled);
            this.boxSelectMode = enabled;
        }

        /// <summary>
        /// Freezes painting and saves the selection, scroll position and, when IsCaretPreserved is
        /// set, the event mask. Nested calls do nothing until one End or Restore call, since the
        /// state is a flag, not a count.
        /// </summary>
        public void BeginColumnSelection(bool useLocalLock = false)
        {
            bool lockTaken = false;
            object lockObject = null;
            try
            {
                // Callers may choose a private lock, but EndColumnSelection always takes the
                // shared one.
                Monitor.Enter(lockObject = (useLocalLock ? localLock : LockSource.SyncRoot), ref lockTaken);
                if (!this.IsSelectionSuspended)
                {
                    this.IsSelectionSuspended = true;
                    this.IsRedrawLocked = true;
                    this.savedSelectionStart = base.SelectionStart;
                    this.savedSelectionLength = base.SelectionLength;
                    // EM_GETSCROLLPOS writes the current scroll offset into the Point passed by
                    // reference.
                    UndoRichTextBox.SendMessage(base.Handle, UndoRichTextBox.EM_GETSCROLLPOS, 0, ref this.savedScrollPosition);
                    // WM_SETREDRAW with 0 stops repainting until the matching call with 1.
                    UndoRichTextBox.SendMessage(base.Handle, UndoRichTextBox.WM_SETREDRAW, 0, System.IntPtr.Zero);
                    if(this.IsCaretPreserved)
                        this.savedEventMask = UndoRichTextBox.SendMessage(base.Handle, UndoRichTextBox.EM_GETEVENTMASK, 0, System.IntPtr.Zero);
                    // The cursor is set to the text I-beam while frozen.
                    base.Cursor = Cursors.IBeam;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
        }

        /// <summary>
        /// Ends a freeze and keeps whatever selection is current; RestoreColumnSelection instead
        /// puts the saved selection back.
        /// </summary>
        public void EndColumnSelection()
        {
            bool lockTaken = false;
            object lockObject = null;
            try
            {
                Monitor.Enter(lockObject = LockSource.SyncRoot, ref lockTaken);
                if (this.IsSelectionSuspended)
                {
                    UndoRichTextBox.SendMessage(base.Handle, UndoRichTextBox.EM_SETSCROLLPOS, 0, ref this.savedScrollPosition);
                    if(this.IsCaretPreserved)
                        UndoRichTextBox.SendMessage(base.Handle, UndoRichTextBox.EM_SETEVENTMASK, 0, this.savedEventMask);
                    // Repainting is turned back on, and Invalidate repaints because re-enabling
                    // redraw does not by itself redraw the control.
                    UndoRichTextBox.SendMessage(base.Handle, UndoRichTextBox.WM_SETREDRAW, 1, System.IntPtr.Zero);
                    this.IsRedrawLocked = false;
                    this.IsSelectionSuspended = false;
                    base.Invalidate();
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
        }

        /// <summary>
        /// Ends a freeze by first reselecting the saved range and scroll position, so edits act on
        /// the selection the user had before the freeze. Does nothing if no freeze is active.
        /// </summary>
        public void RestoreColumnSelection(bool useLocalLock = false)
        {
            bool lockTaken = false;
            object lockObject = null;
            try
            {
                Monitor.Enter(lockObject = (useLocalLock ? localLock : LockSource.SyncRoot), ref lockTaken);
                if (this.IsSelectionSuspended)
                {
                    // Selection is restored before the scroll position, so scrolling to the
                    // selection does not undo the saved scroll.
                    base.Select(this.savedSelectionStart, this.savedSelectionLength);
                    UndoRichTextBox.SendMessage(base.Handle, UndoRichTextBox.EM_SETSCROLLPOS, 0, ref this.savedScrollPosition);
                    if(this.IsCaretPreserved)
                        UndoRichTextBox.SendMessage(base.Handle, UndoRichTextBox.EM_SETEVENTMASK, 0, this.savedEventMask);
                    UndoRichTextBox.SendMessage(base.Handle, UndoRichTextBox.WM_SETREDRAW, 1, System.IntPtr.Zero);
                    this.IsRedrawLocked = false;
                    this.IsSelectionSuspended = false;
                    base.Invalidate();
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
        }

        /// <summary>
        /// Set by BeginColumnSelection and cleared by End or Restore, in step with
        /// IsSelectionSuspended.
        /// </summary>
        public bool IsRedrawLocked;
        public int PrintCopies;
        private bool boxSelectMode;
        public double PrintScaleFactor;
        private bool mouseDown;
        /// <summary>
        /// Fixed end of a box-mode selection, set by a plain click.
        /// </summary>
        private int anchorIndex;
        /// <summary>
        /// Scroll offset saved by BeginColumnSelection and written back by End or Restore.
        /// </summary>
        private Point savedScrollPosition;
        private int savedSelectionStart;
        private int savedSelectionLength;
        /// <summary>
        /// Private alternative to LockSource.SyncRoot for Begin and Restore callers that pass true.
        /// </summary>
        private object localLock = new object();
        /// <summary>
        /// Event mask read when a freeze starts with IsCaretPreserved set; written back on End or
        /// Restore only under the same flag.
        /// </summary>
        private IntPtr savedEventMask = IntPtr.Zero;
        /// <summary>
        /// True between a Begin call and its End or Restore; key handlers restore the saved
        /// selection while it is set.
        /// </summary>
        public bool IsSelectionSuspended;
        /// <summary>
        /// Decides whether the freeze saves and restores the event mask; CodeTextBox exposes it as
        /// SuppressChangeEvents.
        /// </summary>
        public bool IsCaretPreserved;
    }

    /// <summary>
    /// The editor's text box (CodeEditorControl, NumberedEditorControl): the undo box under the
    /// names the editor uses.
    /// </summary>
    internal class CodeTextBox : UndoRichTextBox
    {
        public delegate void ShortcutHandler();
        public delegate void SelectionHandler(bool useDialog);

        /// <summary>Set while code changes the text, so the edit is not taken as the user's.</summary>
        public bool SuppressChangeEvents { get => IsCaretPreserved; set => IsCaretPreserved = value; }
        public bool ignoreSelectionChanged;
        public bool IsDisposing => Disposing;
        /// <summary>Top visible line, and how much of it is scrolled off, for the line numbers.</summary>
        public int firstLineToDraw;
        public double myFractionalLineToStart;

        /// <summary>
        /// Wraps the editor's delegates as this box's handler types; a null argument stays null.
        /// </summary>
        public void SetHandlers(ShortcutHandler onChange, SelectionHandler onSearch)
        {
            SetCallbacks(onChange == null ? null : new ChangeHandler(onChange), onSearch == null ? null : new SearchHandler(onSearch));
        }

        /// <summary>
        /// BeginUpdate and SuspendDrawing both start a freeze; EndUpdate and ResumeDrawing both
        /// restore, so the saved selection returns too.
        /// </summary>
        public void BeginUpdate(bool useLocalLock) { BeginColumnSelection(useLocalLock); }
        public void EndUpdate(bool useLocalLock) { RestoreColumnSelection(useLocalLock); }
        public void SuspendDrawing(bool useLocalLock) { BeginColumnSelection(useLocalLock); }
        public void ResumeDrawing(bool useLocalLock) { RestoreColumnSelection(useLocalLock); }
        /// <summary>
        /// After a whole-text replacement the stored positions no longer match, so the history is
        /// cleared.
        /// </summary>
        public void OnTextReplaced() { ClearHistory(); }
        public void SetSelectionMargin(bool show) { ShowSelectionMargin = show; }
    }

    /// <summary>The lock that the editor's colouring and the text box's key handling share.</summary>
    internal static class LockSource
    {
        /// <summary>
        /// Held across OnKeyDown, OnKeyPress and most freeze calls; Monitor is re-entrant, so
        /// nested use on one thread does not block.
        /// </summary>
        public static readonly object SyncRoot = new object();
    }
}
