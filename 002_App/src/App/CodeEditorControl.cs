/*
 * Hosts one source file in a rich text box and adds editor services on top of it: syntax colouring
 * from a parsed document, search highlighting, hover tool tips and tracking of changes on disk.
 * BasicParser parses the text, and ApplyTokens then walks the tokens and diagnostics of the editor
 * returned by LinkedEditor, painting ranges through ColorizeRange and ColorizeError. All instances
 * share one HoverHighlight and the static mouse and hover-timer fields, so one temporary highlight
 * and one tool tip exist at a time, and an outside timer drives ShowHoverHint. A FileSystemWatcher
 * offers a reload when the file changes on disk, and SaveFile pauses the watcher around its own
 * writes.
 */
namespace App
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Drawing;

    using System.Windows.Forms;
    using System.IO;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    using System.Text;


    /// <summary>
    /// Wraps a NumberedEditorControl and routes its EditBox events into the highlight, hover and
    /// watcher logic below; the owning tab is updated only through tabUpdateHandler.
    /// </summary>
    internal class CodeEditorControl : UserControl
    {
        /// <summary>
        /// Called with appendAsteriskToTitle true only on the first edit after the changed flag was
        /// cleared, and with bringTabToFront true after a reload from disk.
        /// </summary>
        public delegate void TabUpdateHandler(CodeEditorControl cce, TabPage parentTab, bool appendAsteriskToTitle, bool bringTabToFront);

        public delegate void MouseEditorHandler(CodeEditorControl cce, MouseEventArgs e);

        /// <summary>
        /// Has the same signature as ColorizeRange, so a call from a non-UI thread can be passed to
        /// Invoke and re-run on the UI thread.
        /// </summary>
        delegate int ColorizeRangeHandler(int start, int length, Language.HighlightKind type, bool useBackbuffer);

        /// <summary>
        /// Has the same signature as ColorizeError for the same Invoke marshalling; here the last
        /// typed parameter carries the diagnostic level.
        /// </summary>
        delegate int ColorizeLineHandler(int start, int length, Language.ExportFormats type, bool useBackbuffer);

        string filePath;
        /// <summary>
        /// Parser for this file; another editor reads its CurrentState tokens when this editor is
        /// that editor's LinkedEditor.
        /// </summary>
        public BasicParser document;
        public int revision;
        public Task saveTask;

        TabPage parentTab;
        /// <summary>
        /// Shared by all editors. It holds the fonts used for colouring and the single temporary
        /// background highlight, along with the editor that owns it, and it is built from the font
        /// of the first editor constructed.
        /// </summary>
        static HoverHighlight hoverHighlight;
        TabUpdateHandler tabUpdateHandler;
        CodeTextBox.SelectionHandler selectionHandler;
        /// <summary>
        /// Ranges painted by the last FindAll, kept so that ClearSearchResults can restore their
        /// background; null when nothing is painted.
        /// </summary>
        List<Language.SourceLocation> searchResults;
        CodeEditorControl linkedEditor;

        /// <summary>
        /// Last mouse position over whichever editor saw the latest move, in that editor's client
        /// coordinates; it is static so that the static hover timer and PlaceCaretAtMouse can read
        /// it.
        /// </summary>
        static int mouseX;
        static int mouseY;
        ContextMenuStrip contextMenu;
        ToolStripMenuItem findReferencesItem;

        public Language.HighlightInfo hoverToken;

        bool showingReloadPrompt; // whether we're currently showing a reload-file message box
        
        IContainer components;

        public NumberedEditorControl textPanel;

        /// <summary>
        /// Copy of the editor text, refreshed only by the EditorText setter and RefreshBuffer, so
        /// BufferText can lag behind typing until RefreshBuffer runs.
        /// </summary>
        StringBuilder buffer = new StringBuilder();
        FileSystemWatcher watcher = new FileSystemWatcher();
        bool mouseInside = true;
        /// <summary>
        /// Write time of the last change event acted on; starting at MinValue makes the first event
        /// pass the repeat check.
        /// </summary>
        DateTime lastWriteTime = DateTime.MinValue;

        bool textChanged;
        string saveErrorMessage;
        /// <summary>
        /// One tool tip shared by every editor, shown and hidden against whichever edit box is
        /// current.
        /// </summary>
        public static ToolTip hoverTip = new ToolTip();
        /// <summary>
        /// Character range of the text whose tip is showing. A value of -1 marks the generic hint,
        /// which has no range, so moving the mouse does not hide that hint.
        /// </summary>
        static int hoverStart = 0;
        static int hoverEnd = 0;
        /// <summary>
        /// Time gathered since the mouse last moved, compared against 300 in ShowHoverHint. A value
        /// of -1 means a tip was just shown or skipped, and the timer stays paused until
        /// EditBox_MouseMove restarts it.
        /// </summary>
        static int hoverTicks = 0;
        /// <summary>
        /// Editor the mouse last moved over; set to null after a move reported at coordinate zero.
        /// </summary>
        public static CodeEditorControl hoverOwner = null;
        /// <summary>
        /// Starts true; ShowHoverHint shows the generic usage hint only while this is false, then
        /// sets it back to true.
        /// </summary>
        static bool hintShown = true;

        /// <summary>
        /// Wires the edit box events first so the rest of setup acts on a live box. Paths that
        /// start with "untitled" are not watched.
        /// </summary>
        public CodeEditorControl(TabPage parentTab, TabUpdateHandler tabUpdateHandler, CodeTextBox.ShortcutHandler shortcutHandler, CodeTextBox.SelectionHandler selectionHandler, ContextMenuStrip contextMenu, ToolStripMenuItem findReferencesItem, string filePath)
        {
            InitializeComponent();
            // Only the first editor creates the shared fonts; later editors reuse them even if
            // their own font differs.
            if (hoverHighlight == null)
                hoverHighlight = new HoverHighlight(this.textPanel.Font);
            this.textPanel.EditBox.TextChanged += new EventHandler(this.EditBox_TextChanged);
            this.textPanel.EditBox.MouseMove += new MouseEventHandler(this.EditBox_MouseMove);
            this.textPanel.EditBox.MouseDown += new MouseEventHandler(this.EditBox_MouseDown);
            this.textPanel.EditBox.MouseDoubleClick += new MouseEventHandler(this.EditBox_MouseDoubleClick);
            this.textPanel.EditBox.VScroll += new EventHandler(this.HideHoverTip);
            this.textPanel.EditBox.MouseLeave += new EventHandler(this.EditBox_MouseLeave);
            this.textPanel.EditBox.MouseEnter += new EventHandler(this.EditBox_MouseEnter);

            this.contextMenu = contextMenu;
            this.findReferencesItem = findReferencesItem;
            textPanel.EditBox.SetHandlers(shortcutHandler, selectionHandler);
            textPanel.EditBox.MouseUp += new MouseEventHandler(this.EditBox_MouseUp);

            this.Dock = DockStyle.Fill;
            this.tabUpdateHandler = tabUpdateHandler;
            this.selectionHandler = selectionHandler;
            this.parentTab = parentTab;
            hoverTip.Active = true;
            document = new BasicParser();
            // Setting FilePath also writes document.FilePath, so the parser must already exist at
            // this point.
            this.FilePath = filePath;
            watcher.Changed += this.Watcher_Changed;
            if (!filePath.StartsWith("untitled"))
                EnableWatcher(true);
        }

        /// <summary>
        /// Keeps the parser's path in step with the editor's and points the watcher at the file's
        /// directory and name. For a path that does not exist, the watcher path and filter are
        /// cleared.
        /// </summary>
        public string FilePath
        {
            set
            {
                this.filePath = value;
                document.FilePath = value;
                if (File.Exists(value))
                {
                    try
                    {
                        watcher.Path = Path.GetDirectoryName(value);
                        watcher.Filter = Path.GetFileName(value);
                    }
                    catch { MessageBox.Show("Error getting directory name for file \"" + value + "\".  Did some other program move or delete this file?"); }
                }
                else
                {
                    watcher.Path = "";
                    watcher.Filter = "";
                }
            }

            get => this.filePath;
        }

        public bool IsTextChanged
        {
            get => this.textChanged;
            private set => this.textChanged = value;
        }

        public string BufferText => buffer.ToString();

        public CodeEditorControl LinkedEditor // returns this reference if this file is MPC
        {
            // An editor whose path ends in MPC, in any case, answers with itself, so its own parse
            // supplies tokens. Any other editor uses the linked one, which may be null; in that
            // case the token lookups below find nothing.
            get => FilePath.EndsWith("MPC", StringComparison.OrdinalIgnoreCase) ? this : linkedEditor;
            set => this.linkedEditor = value;
        }

        void EditBox_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            switch (e.Button)
            {
                case MouseButtons.Left: selectionHandler(false); break;
                case MouseButtons.Right: break;
            }
        }

        /// <summary>
        /// Entering or leaving the box hides any tip and restarts the hover timer; mouseInside is
        /// reported through IsMouseInside and gates ShowHoverHint.
        /// </summary>
        void EditBox_MouseEnter(object sender, EventArgs e)
        {
            mouseInside = true;
            HideHoverTip(sender, e);
        }
        void EditBox_MouseLeave(object sender, EventArgs e)
        {
            mouseInside = false;
            HideHoverTip(sender, e);
        }

        /// <summary>
        /// A left press first removes search painting and the temporary highlight, then puts the
        /// caret at the mouse position that EditBox_MouseMove recorded.
        /// </summary>
        void EditBox_MouseDown(object sender, MouseEventArgs e)
        {
            switch (e.Button)
            {
                case MouseButtons.Left:
                    ClearSearchResults();
                    ClearHighlight();
                    PlaceCaretAtMouse();
                    break;
                case MouseButtons.Right: break;
            }
        }

        /// <summary>
        /// On a right release, looks up the token under the mouse and enables Find References only
        /// for a Symbol token, then shows the menu at the click point. The token is kept in the
        /// public hoverToken field.
        /// </summary>
        void EditBox_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                Point menuLocation = new Point(e.X, e.Y);
                hoverToken = GetTokenAtMouse();
                if (contextMenu != null)
                {
                    if (hoverToken == null)
                        findReferencesItem.Enabled = false;
                    else if (hoverToken.Kind == Language.HighlightKind.Symbol)
                        findReferencesItem.Enabled = true;
                    else
                        findReferencesItem.Enabled = false;
                    contextMenu.Show(this, menuLocation);
                }
            }

            // Raises this control's own MouseUp for listeners attached to the control rather than
            // to the box.
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Any exception from switching the watcher is swallowed, so callers such as the finally
        /// block in SaveFile cannot fail here.
        /// </summary>
        public void EnableWatcher(bool enable)
        {
            try { watcher.EnableRaisingEvents = enable; }
            catch { }
        }
        public bool IsMouseInside => mouseInside;

        /// <summary>
        /// Stops watching and, if this editor owns the shared highlight, forgets it without
        /// repainting. A later ClearHighlight then returns early instead of being passed to this
        /// editor.
        /// </summary>
        public void ReleaseHighlight()
        {
            EnableWatcher(false);
            if (hoverHighlight.Owner == this)
                hoverHighlight.Reset();
        }
        public string SaveErrorMessage { get => this.saveErrorMessage; private set => this.saveErrorMessage = value; }

        /// <summary>
        /// Writes the editor text to path with the watcher paused, so the write does not come back
        /// as a change prompt, and returns false with SaveErrorMessage set on any exception. Saving
        /// a changed .lib file also sets the linked editor's file time to now, with that editor's
        /// watcher paused as well; the finally block turns both watchers back on.
        /// </summary>
        public bool SaveFile(string path)
        {
            bool libSaved = false;
            try // returning "false" causes us to give a "save file as" dialog
            {

                EnableWatcher(false);
                File.WriteAllText(path, EditorText);
                if (IsTextChanged && path.EndsWith(".lib", StringComparison.OrdinalIgnoreCase))
                {
                    if (linkedEditor == null)
                        MessageBox.Show("Warning: TRANS will not automatically \"MAKE\" .MPC files that depend on the .LIB file you just saved. You should manually update the .MPC file, or use \"BUILD\" to ensure that updates are recompiled.");
                    else
                    {
                        libSaved = true;
                        // The linked editor's watcher goes off first, so touching its file does
                        // not prompt that editor to reload.
                        linkedEditor.EnableWatcher(false);
                        File.SetLastWriteTime(linkedEditor.filePath, DateTime.Now);
                        MessageBox.Show("Just updated file modified time for " + linkedEditor.filePath + " so that TRANS will MAKE this properly");
                    }
                }

                // Reassigning FilePath retargets the watcher, which matters after a save to a new
                // path, before the finally block switches it back on.
                FilePath = path;
                IsTextChanged= false;
                return true;
            }
            catch (Exception E) { SaveErrorMessage = E.Message; return false; }
            finally { EnableWatcher(true); if (libSaved) linkedEditor.EnableWatcher(true); }
        } 
        /// <summary>
        /// The watcher raises this event on its own thread, not necessarily the UI thread, so the
        /// reload itself is posted with BeginInvoke. A delete or rename only warns. Any other
        /// change asks whether to reload and mentions unsaved edits, and a confirmed reload
        /// replaces the text without marking it changed.
        /// </summary>
        void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (showingReloadPrompt)
                return; // we're already showing a reload message box

            FileSystemWatcher fileWatcher = (FileSystemWatcher)sender;
            string filename = Path.Combine(fileWatcher.Path, fileWatcher.Filter);
            
            DateTime fileWriteTime = File.GetLastWriteTime(filename);
            // Events for one write arrive in bursts. For example, the first event for write time T
            // compares against MinValue and is handled, setting lastWriteTime to T; a second event
            // also sees T, the difference is 0, and it returns here.
            if (fileWriteTime.Subtract(lastWriteTime) < TimeSpan.FromSeconds(.5))
                return; // repeated change event for a write we already handled
                
            lastWriteTime = fileWriteTime; // remember the write time so repeated change events for it are ignored

            try
            {
                string filecontents = "File \"" + filename;

                switch (e.ChangeType)
                {
                    case WatcherChangeTypes.Deleted:
                    case WatcherChangeTypes.Renamed:
                        filecontents += "\" has been deleted or renamed, and no longer exists on disk.  Recommend saving file to avoid losing your work.";
                        MessageBox.Show(filecontents, "Warning");
                        return;

                    default:
                        filecontents += "\" has changed on disk.  Reload from disk?";
                        if (IsTextChanged)
                            filecontents += "  (You appear to have unsaved changes that will be lost if you click YES).";
                        else
                            filecontents += "  (Recommended)";

                        // The flag blocks further prompts while the modal box is open, because
                        // more change events can arrive during that time.
                        showingReloadPrompt = true;
                        DialogResult dr = MessageBox.Show(filecontents, "MedEdit Warning", MessageBoxButtons.YesNo);
                        showingReloadPrompt = false;

                        if (dr == DialogResult.No)
                        {
                            MessageBox.Show("Warning: You have chosen not to reload file from disk.  The contents of this editor window may no longer reflect what is stored on disk.", "Editor warning");
                            return;
                        }
                        else if (File.Exists(filename) == false)
                        {
                            filecontents = "File \"" + filename + "\" has been deleted or renamed, and no longer exists on disk.  Recommend saving file to avoid losing your work.";
                            MessageBox.Show(filecontents, "Warning");
                            return;
                        }
                        else
                        {
                            filecontents = File.ReadAllText(filename);

                            BeginInvoke(new Action(delegate
                            {
                                // CRLF pairs become LF before the text goes in. The setter
                                // suppresses change events, so the changed flag is cleared by hand
                                // and the tab is refreshed without an asterisk and brought to the
                                // front.
                                EditorText = filecontents.Replace("\r\n", "\n");

                                IsTextChanged = false;
                                tabUpdateHandler(this, parentTab, false, true);
                            }));
                        }
                        return;
                }
            }
            catch (Exception ex) { MessageBox.Show("Error \"" + ex.Message + "\" while reloading file \"" + filename, "Editor error"); }
        }

        /// <summary>
        /// The cast holds for every wiring in the constructor and the enter and leave handlers,
        /// since each passes the edit box. Setting hoverTicks to 0 restarts the delay instead of
        /// pausing it.
        /// </summary>
        void HideHoverTip(object sender, EventArgs e)
        {
            RichTextBox box = (RichTextBox)sender;
            hoverTip.Hide(box);
            hoverTicks = 0;
        }

        /// <summary>
        /// Advances the shared hover timer by elapsed and, once the total passes 300 while the
        /// mouse rests inside hoverOwner, shows that editor's diagnostic or token text under the
        /// pointer for 15000 ms. For example, with ticks of 100, three quiet ticks reach exactly
        /// 300, which is not enough, and the fourth reaches 400 and shows the tip. Once that point
        /// is reached, hoverTicks becomes -1 whether or not a tip was shown, so the tip is not
        /// re-shown on every tick.
        /// </summary>
        public static void ShowHoverHint(int elapsed, bool mouseInside, Language.DiagnosticCollection diagnostics) // called on global timer tick
        {
            if (hoverTicks >= 0)
            {
                hoverTicks+= elapsed;
                if (hoverTicks > 300 && hoverOwner != null && hoverOwner.IsMouseInside)
                {
                    if (mouseInside/*mouse is inside this control*/)
                    {
                        // The index comes from the shared last mouse position, which was recorded
                        // in hoverOwner's own coordinates.
                        int index = hoverOwner.GetCharIndexAt(mouseX, mouseY);

                        CodeEditorControl controlEditor = hoverOwner.LinkedEditor;
                        string hoverText;
                        // Tokens come from the linked editor's parse, with null passed when there
                        // is none so that only diagnostics can match. TryGetHoverText also fills
                        // hoverStart and hoverEnd, the range that keeps the tip open.
                        if (hoverOwner.TryGetHoverText(out hoverText, diagnostics, controlEditor == null ? null : controlEditor.Document.CurrentState.Tokens, index, out hoverStart, out hoverEnd))
                            hoverTip.Show(hoverText, hoverOwner.textPanel.EditBox, mouseX, mouseY + 15, 15000);
                        else if (!CodeEditorControl.hintShown)
                        {
                            hoverTip.Show("Hover over keywords/constants to get information.  Right click to find all instances of a word.", hoverOwner.textPanel.EditBox, mouseX, mouseY + 15, 15000);
                            CodeEditorControl.hintShown = true;
                            // Setting both to -1 marks a tip with no range, so EditBox_MouseMove
                            // does not hide it when the mouse moves.
                            hoverStart = hoverEnd = -1;
                        }
                        CodeEditorControl.hoverTicks = -1;
                    }
                }
            }
        }
        /// <summary>
        /// Records this editor as the hover owner and stores the pointer position. While the timer
        /// runs, any move restarts it at 0. Once a tip is up (hoverTicks below 0), the tip is
        /// hidden and the timer restarted only when the pointer leaves the hovered range: with
        /// hoverStart 10 and hoverEnd 15, index 15 keeps the tip and index 16 hides it.
        /// </summary>
        void EditBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Y == 0 || e.X == 0) // more reliable cursor detection in mono
            {
                hoverOwner = null; // no current editor
                hoverTicks = -1; // stop popup if we're about to show one
                return;
            }

            hoverOwner = this; // most recent 
            mouseX = e.X;
            mouseY = e.Y;

            if (hoverTicks < 0)
            {
                int index = textPanel.EditBox.GetCharIndexFromPosition(new Point(e.X, e.Y));
                if (hoverStart >= 0 && hoverEnd >= 0 && (index < CodeEditorControl.hoverStart || index > CodeEditorControl.hoverEnd))
                {
                    hoverTip.Hide(textPanel.EditBox);
                    hoverTicks = 0;
                }
            }
            else
                hoverTicks = 0;

        }
        /// <summary>
        /// changed is true only for the first edit since the flag was last cleared, so the tab
        /// handler is asked to add its asterisk once.
        /// </summary>
        void EditBox_TextChanged(object sender, EventArgs e)
        {
            if (textPanel.EditBox.SuppressChangeEvents) // don't detect programmatic changes
                return;
            bool changed = !IsTextChanged;
            IsTextChanged = true;
            tabUpdateHandler(this, parentTab, changed, false);
        }

        /// <summary>
        /// Paints one range with a background colour as the shared temporary highlight, after first
        /// restoring any earlier highlight in this or another editor. The background at start is
        /// saved for ClearHighlight, and the styling runs under the shared lock with change events
        /// suppressed. The view scrolls only when the range is not between the characters at the
        /// box's top-left and bottom-right corners; a length of 0 or less is treated as 1.
        /// </summary>
        public void HighlightRange(int start, int length, Color color)
        {
            CodeTextBox box = textPanel.EditBox;
            HoverHighlight highlight = CodeEditorControl.hoverHighlight;
            ClearHighlight();
            bool lockTaken = false; object lockObject = null;
            try
            {
                Monitor.Enter(lockObject = LockSource.SyncRoot, ref lockTaken);
                box.SelectionStart = start;
                if (length <= 0) length = 1;
                box.SelectionLength = length; // Length 0 resets colors of typed text if caret is positioned inside the found-text
                highlight.SavedStart = start;
                highlight.SavedLength = length;
                // Only the colour at the selection is saved, and ClearHighlight puts it back over
                // the whole saved range.
                highlight.SavedColor = box.SelectionBackColor;
                highlight.Owner = this;
                box.SuppressChangeEvents = true;
                box.SelectionBackColor = color;
                box.SuppressChangeEvents = false;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObject);
            }
            int firstVisibleCharacterIndex = box.GetCharIndexFromPosition(new Point(1, 1));
            int lastVisibleCharacterIndex = box.GetCharIndexFromPosition(new Point(box.Width - 1, box.Height - 1));
            if (start < firstVisibleCharacterIndex || start+ length > lastVisibleCharacterIndex)
            {
                box.ScrollToCaret();
            }
            box.SelectionLength = length; // Length 0 resets colors of typed text if caret is positioned inside the found-text
        }

        /// <summary>
        /// Uses the static mouse position from the latest move over any editor.
        /// </summary>
        public void PlaceCaretAtMouse()
        {
            CodeTextBox box = textPanel.EditBox;
            int index = box.GetCharIndexFromPosition(new Point(mouseX, mouseY));
            box.SelectionStart = index;
            box.SelectionLength = 0;
        }
        /// <summary>
        /// Scrolls only when index is before the first visible character or at or after the last
        /// one; unlike HighlightRange, it leaves colours alone.
        /// </summary>
        public void ScrollCaretTo(int index)
        {
            CodeTextBox box = textPanel.EditBox;
            box.SelectionStart = index;
            box.SelectionLength = 0;
            int first = box.GetCharIndexFromPosition(new Point(1, 1));
            int last = box.GetCharIndexFromPosition(new Point(box.Width - 1, box.Height - 1));
            if (index < first || index >= last)
                box.ScrollToCaret();
        }
        
        public void RefreshBuffer()
        {
            buffer.Clear();
            buffer.Append(EditorText);
        } 
        /// <summary>
        /// The setter suppresses change events so a programmatic load does not mark the file
        /// changed, keeps buffer in step, and then tells the box through OnTextReplaced.
        /// </summary>
        public string EditorText
        {
            get => this.textPanel.EditBox.Text;
            set
            {
                this.textPanel.EditBox.SuppressChangeEvents = true;
                this.textPanel.EditBox.Text = value;
                this.textPanel.EditBox.SuppressChangeEvents = false;
                buffer.Clear();
                buffer.Append(value);
                textPanel.EditBox.OnTextReplaced();
            }
        }
        public BasicParser Document => document;

        public HoverHighlight Highlights => hoverHighlight;
        
        public int GetCharIndexAt(int x, int y)
        {
            return textPanel.EditBox.GetCharIndexFromPosition(new Point(x, y));
        }
        bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c== '_' || c == '^'; // treat standalone ^ as a valid selectable word
        /// <summary>
        /// A non-empty selection wins. Otherwise a token at the caret from the linked editor's
        /// tokens is used, unless it is a Comment or BoldText, with its Column and LineCount taken
        /// as start and length in the text. Failing that, the word is scanned around the caret:
        /// forward over letters, digits and '_', and backward also over '^', stopping just after
        /// taking one. For example, in "x ^abc_d y" with the caret at 4, the forward scan ends at 8
        /// and the backward scan takes 'a' then '^', giving "^abc_d".
        /// </summary>
        public string GetWordAtCaret()
        {
            if (this.textPanel.EditBox.SelectionLength > 0)
            {
                return this.textPanel.EditBox.SelectedText;
            }

            int position = this.textPanel.EditBox.SelectionStart;
            // A negative caret position gives an empty word.
            if (position < 0) { return ""; }

            Language.HighlightInfo token = null;
            CodeEditorControl curEditor = this.LinkedEditor;
            if (curEditor != null)
            {
                this.TryGetToken(out token, curEditor.document.CurrentState.Tokens, position);
            }
            string label;
            if (token != null && token.Kind != Language.HighlightKind.Comment && token.Kind != Language.HighlightKind.BoldText)
            {
                label = EditorText.Substring(token.Location.Column, token.Location.LineCount);
                return label.Trim();
            }

            int offset = position;
            while (position < this.textPanel.EditBox.TextLength)
            {
                if (!char.IsLetterOrDigit(this.textPanel.EditBox.Text[position]) && this.textPanel.EditBox.Text[position] != '_')
                    break;
                position++;
            }


            while (offset > 0)
            {
                char c = this.textPanel.EditBox.Text[offset - 1];
                if (!IsWordChar(c))
                    break;
                offset--;
                if (c == '^') break;
            }

            return this.textPanel.EditBox.Text.Substring(offset, position - offset);
        }

        /// <summary>
        /// Looks up the token covering index under this document's path. A null list, no match or
        /// any exception from the lookup all give false with token set to null.
        /// </summary>
        public bool TryGetToken(out Language.HighlightInfo token, Language.HighlightList tokens, int index)
        {
            try
            {
                if (tokens != null)
                {
                    Language.HighlightInfo symbolTypeAndValue = tokens.FindAt(this.document.FilePath, index);
                    if (symbolTypeAndValue != null)
                    {
                        token = symbolTypeAndValue;
                        return true;
                    }
                }
            }
            catch
            {
            }
            token = null;
            return false;
        }

        /// <summary>
        /// A diagnostic at index takes precedence over a token. start and end bound the text the
        /// tip belongs to, running from Column to Column plus LineCount; for example, Column 40 and
        /// LineCount 5 give 40 to 45. Warning-level diagnostics get a "Warning: " prefix. No match,
        /// or any exception, returns false with empty text and a 0 to 0 range.
        /// </summary>
        public bool TryGetHoverText(out string text, Language.DiagnosticCollection diagnostics, Language.HighlightList tokens, int index, out int start, out int end)
        {
            try
            {
                if (diagnostics != null)
                {
                    Language.Diagnostic diagnostic = diagnostics.FindByNameAndOffset(document.FilePath, index);
                    if (diagnostic != null)
                    {
                        text = diagnostic.Message;
                        start = diagnostic.Column;
                        end = diagnostic.Column + diagnostic.LineCount;
                        if (diagnostic.Level == Language.ExportFormats.On)
                            text = "Warning: " + text;
                        return true;
                    }
                }
                if (tokens != null)
                {
                    Language.HighlightInfo symbolTypeAndValue = tokens.FindAt(this.document.FilePath, index);
                    if (symbolTypeAndValue != null)
                    {
                        text = symbolTypeAndValue.Label;
                        start = symbolTypeAndValue.Location.Column;
                        end = symbolTypeAndValue.Location.Column + symbolTypeAndValue.Location.LineCount;
                        return true;
                    }
                }
            }
            catch
            {
            }
            start = end = 0;
            text = "";
            return false;
        }

        /// <summary>
        /// Returns null when there is no linked editor; unlike TryGetToken, an exception from the
        /// lookup is not caught here.
        /// </summary>
        public Language.HighlightInfo GetTokenAtMouse()
        {
            int index = this.GetCharIndexAt(mouseX, mouseY);
            CodeEditorControl editor = this.LinkedEditor;
            if (editor == null)
                return null;
            return editor.document.CurrentState.Tokens.FindAt(this.document.FilePath, index);
        }

        /// <summary>
        /// Repaints the whole box from source's last parse. Everything is first reset to plain,
        /// then each token whose location name equals this file's path in upper case is coloured,
        /// and then diagnostics for that same path are underlined. Diagnostics of level 0 are
        /// always drawn and On-level ones only with showWarnings; each drawn diagnostic's Width
        /// receives the line it starts on.
        /// </summary>
        public void ApplyTokens(CodeEditorControl source, bool showWarnings)
        {
            Language.DiagnosticCollection diagnostics = source.document.CurrentState.Diagnostics;
            Language.HighlightList tokens = source.document.CurrentState.Tokens;
            ResetColors();
            CodeTextBox box = textPanel.EditBox;
            box.BeginUpdate(false);
            foreach (DictionaryEntry entry in tokens)
            {
                Language.HighlightInfo token = (Language.HighlightInfo)entry.Key;
                if (token.Location.Name == document.FilePath.ToUpper())
                    ColorizeRange(token.Location.Column, token.Location.LineCount, token.Kind, false);
            }
            foreach (Language.Diagnostic diagnostic in diagnostics)
            {
                if (diagnostic.Name == document.FilePath.ToUpper())
                {
                    if (diagnostic.Level == 0 || (diagnostic.Level == Language.ExportFormats.On && showWarnings))
                        diagnostic.Width = ColorizeError(diagnostic.Column, diagnostic.LineCount, diagnostic.Level, false);
                }
            }
            box.EndUpdate(false);
        }
        /// <summary>
        /// Parses the file at this editor's path through the loader and hands back the new
        /// diagnostics; colours stay as they are until ApplyTokens runs.
        /// </summary>
        public void LoadDocument(out Language.DiagnosticCollection diagnostics, IFileLoader loader)
        {
            this.document.LoadDocument(this.filePath, loader);
            diagnostics = this.document.CurrentState.Diagnostics;
        }

        /// <summary>
        /// Selects the whole text and sets plain background, base font and foreground under the
        /// shared lock. It then clears the shared highlight record, even when another editor owns
        /// it, since the saved colour no longer matches the box.
        /// </summary>
        public void ResetColors()
        {
            CodeTextBox box = textPanel.EditBox;
            bool lockTaken = false; object lockObject = null;
            try
            {
                Monitor.Enter(lockObject = LockSource.SyncRoot, ref lockTaken);
                box.BeginUpdate(false);
                box.SelectionStart = 0;
                box.SelectionLength = box.TextLength;
                box.SuppressChangeEvents = true;
                box.SelectionBackColor = box.BackColor;
                box.SelectionFont = CodeEditorControl.hoverHighlight.BaseFont;
                box.SelectionColor = box.ForeColor;
                box.SuppressChangeEvents = false;
                CodeEditorControl.hoverHighlight.Reset();
                box.EndUpdate(false);
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObject);
            }
        }

        /// <summary>
        /// SavedStart below 0 means nothing is highlighted. When another editor owns the highlight,
        /// the call is passed to that editor, so the restore always happens in the box that was
        /// painted.
        /// </summary>
        public void ClearHighlight() // restore the background of the highlighted range
        {
            CodeTextBox box = textPanel.EditBox;
            HoverHighlight highlight = CodeEditorControl.hoverHighlight;
            if (highlight.SavedStart < 0)
                return;
            if (highlight.Owner == this)
            {
                box.BeginUpdate(false);
                bool lockTaken = false; object lockObject = null;
                try
                {
                    Monitor.Enter(lockObject = LockSource.SyncRoot, ref lockTaken);
                    box.SuppressChangeEvents = true;
                    box.SelectionStart = highlight.SavedStart;
                    box.SelectionLength = highlight.SavedLength;
                    box.SelectionBackColor = highlight.SavedColor;
                    box.SuppressChangeEvents = false;
                    // Reset after restoring, so a second call returns at once.
                    highlight.Reset();
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(lockObject);
                }
                box.EndUpdate(false);
                return;
            }

            highlight.Owner.ClearHighlight();
        }

        /// <summary>
        /// Restores the box background over each range painted by FindAll and drops the list; the
        /// shared highlight record is also reset, without repainting.
        /// </summary>
        public void ClearSearchResults()
        {
            if (searchResults == null || searchResults.Count == 0) return;
            hoverHighlight.Reset();
            textPanel.EditBox.BeginUpdate(false);
            foreach (Language.SourceLocation result in searchResults)
                ColorizeRange(result.Column, result.LineCount, Language.HighlightKind.Unhighlight, false);
            textPanel.EditBox.EndUpdate(false);
            searchResults = null;
        }




        /// <summary>
        /// Paints every match of text with the SearchResult background and returns one location per
        /// match, each with a one-line snippet in Comment and the match's position within that
        /// snippet in Offset. The search resumes after each match, so matches do not overlap: "aa"
        /// in "aaa" is found once. With wholeWord set, a match is skipped when a word character
        /// follows it, or precedes it unless the match begins with '^'.
        /// </summary>
        public void FindAll(string text, bool matchCase, bool wholeWord, out List<Language.SourceLocation> results)
        {
            CodeTextBox box = textPanel.EditBox;
            results = new List<Language.SourceLocation>();
            int startIndex = 0;
            int length = text.Length;
            StringComparison stringComparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            ClearHighlight();
            // results ends up as this same list object, so ClearSearchResults can later undo
            // exactly these ranges.
            searchResults = new List<Language.SourceLocation>();
            box.BeginUpdate(false);
            while ((startIndex = this.EditorText.IndexOf(text, startIndex, stringComparison)) != -1)
            {
                if (wholeWord)
                {
                    if (startIndex + length < EditorText.Length && IsWordChar(this.EditorText[startIndex + length]))
                    {
                        startIndex += length;
                        continue;
                    }
                    if (startIndex > 0 && IsWordChar(this.EditorText[startIndex - 1]) && this.EditorText[startIndex] != '^')                    {                        startIndex += length;                        continue;                    }
                }

                Language.SourceLocation location = new Language.SourceLocation(startIndex, length, startIndex, this.filePath, this.filePath);
                searchResults.Add(location);
                // ColorizeRange returns the match's line, which is stored in Width and used below
                // to find that line's bounds.
                location.Width = this.ColorizeRange(startIndex, length, Language.HighlightKind.SearchResult, false);

                int line1StartIndex = box.GetFirstCharIndexFromLine(location.Width);
                int line1EndIndex = box.Lines[location.Width].Length + line1StartIndex;
                int snippetOffset = startIndex - line1StartIndex;
                string leadingEllipsis = "";
                string trailingEllipsis = "";
                // The snippet keeps at most 30 characters on each side of the match and marks each
                // cut with "...". For example, a 5-character match at 100 on a line running from
                // 40 to 200 becomes text 70 to 135 with "..." at both ends, and Offset is 30 plus
                // 3, giving 33.
                if (line1StartIndex < startIndex - 30)
                {
                    leadingEllipsis = "...";
                    line1StartIndex = startIndex - 30;
                    snippetOffset = startIndex - line1StartIndex + leadingEllipsis.Length;
                }
                if (line1EndIndex > startIndex + text.Length + 30)
                {
                    trailingEllipsis = "...";
                    line1EndIndex = startIndex + text.Length + 30;
                }
                string line1 = box.Text.Substring(line1StartIndex, line1EndIndex - line1StartIndex);
                int before = line1.Length;
                // An empty char array trims whitespace. Leading whitespace removed here is
                // subtracted from the offset so it still points at the match; four spaces removed
                // lower it by 4.
                line1 = line1.TrimStart(new char[0]);
                if (line1.Length < before) snippetOffset -= before - line1.Length;
                location.Comment = leadingEllipsis + line1.TrimEnd(new char[0]) + trailingEllipsis;
                location.Offset = snippetOffset;
                startIndex += length;
            }
            results = searchResults;
            box.EndUpdate(false);
        }
        /// <summary>
        /// Parses text supplied by the caller instead of reading this editor's file.
        /// </summary>
        public void LoadDocumentFromText(string text, out Language.DiagnosticCollection diagnostics, IFileLoader loader)
        {
            this.document.ParseText(text, loader);
            diagnostics = this.document.CurrentState.Diagnostics;
        }

        /// <summary>
        /// Underlines the range, forcing a length of at least 1, and colours it red only for level
        /// 0; other levels keep their current colour. A call from a non-UI thread is re-run on the
        /// UI thread with Invoke. Returns the line containing start, which ApplyTokens keeps in the
        /// diagnostic's Width.
        /// </summary>
        public int ColorizeError(int start, int length, Language.ExportFormats level, bool useSnapshot)
        {
            CodeTextBox box = useSnapshot ? textPanel.Snapshot : textPanel.EditBox;
            if (box.InvokeRequired)
            {
                return (int)Invoke(new ColorizeLineHandler(this.ColorizeError), start, length, level, useSnapshot);
            }
            box.SelectionStart = start;
            if (length <= 0)
                length = 1;
            box.SelectionLength = length;
            box.SuppressChangeEvents = true;
            box.SelectionFont = CodeEditorControl.hoverHighlight.UnderlineFont;
            if (level == 0)
            {
                box.SelectionColor = Color.Red;
            }
            
            box.SuppressChangeEvents = false;

            return box.GetLineFromCharIndex(start);
        }

        /// <summary>
        /// Applies one token kind's colour and font, or a background change for SearchResult and
        /// Unhighlight, to a range of the edit box or, with useSnapshot, of the panel's Snapshot
        /// box. Returns the line index of start, or -1 without painting when start is at or past
        /// the end, or when the length is 0 or less for the kind whose value is 0. A range running
        /// past the end is cut to fit, with the sum taken in long so a huge length cannot wrap:
        /// start 95 with length 10 in 100 characters becomes length 5.
        /// </summary>
        public int ColorizeRange(int start, int length, Language.HighlightKind kind, bool useSnapshot)
        {
            CodeTextBox box = useSnapshot ? textPanel.Snapshot : textPanel.EditBox;
            // Only edit box calls are marshalled to the UI thread; snapshot calls run on the
            // calling thread.
            if (!useSnapshot && box.InvokeRequired)
            {
                return (int)Invoke(new ColorizeRangeHandler(this.ColorizeRange), start, length, kind, useSnapshot);
            }
            if (start >= box.TextLength)
                return -1;
            if (length <= 0 && kind == 0)
                return -1;
            if ((long)start + (long)length > box.TextLength)
                length = box.TextLength - start;
            // Under Mono the old selection's length carried to the new start can leave the caret
            // stale, and SelectionColor then throws on a range ending on '\n'.
            box.SelectionLength = 0;
            box.SelectionStart = start;
            // A length still 0 or less here paints one character, as ColorizeError does.
            if (length <= 0)
                length = 1;
            box.SelectionLength = length;
            // EditBox_TextChanged ignores events while this flag is set, so colouring is not taken
            // for a user edit.
            box.SuppressChangeEvents = true;
            switch (kind)
            {
                // Unhighlight and SearchResult change only the background, so token colours under
                // search hits stay as they are.
                case Language.HighlightKind.Unhighlight:
                    box.SelectionBackColor = box.BackColor;
                    break;
                case Language.HighlightKind.Comment:
                    box.SelectionColor = Color.SlateGray;
                    box.SelectionFont = hoverHighlight.BaseFont;
                    break;
                case Language.HighlightKind.StringLiteral:
                    box.SelectionColor = Color.Purple;
                    box.SelectionFont = hoverHighlight.BaseFont;
                    break;
                case Language.HighlightKind.BoldText:
                    box.SelectionFont = hoverHighlight.BoldFont;
                    box.SelectionColor = Color.Black;
                    break;
                case Language.HighlightKind.Constant:
                    box.SelectionColor = Color.DarkRed;
                    box.SelectionFont = hoverHighlight.BaseFont;
                    break;
                case Language.HighlightKind.Keyword:
                    box.SelectionColor = Color.Blue;
                    box.SelectionFont = hoverHighlight.BaseFont;
                    break;
                case Language.HighlightKind.Directive:
                case Language.HighlightKind.Section:
                case Language.HighlightKind.Symbol:
                    box.SelectionColor = Color.OrangeRed;
                    box.SelectionFont = hoverHighlight.BoldFont;
                    break;
                case Language.HighlightKind.SearchResult:
                    box.SelectionBackColor = Color.LightGray;
                    break;
                case Language.HighlightKind.Number:
                    box.SelectionColor = Color.DarkOrange;
                    box.SelectionFont = hoverHighlight.BaseFont;
                    break;
                case Language.HighlightKind.Variable:
                    box.SelectionColor = Color.DarkCyan;
                    box.SelectionFont = hoverHighlight.BaseFont;
                    break;
                case Language.HighlightKind.Function:
                    box.SelectionColor = Color.DarkBlue;
                    box.SelectionFont = hoverHighlight.BaseFont;
                    break;
                // Plain and any kind not listed fall back to the box's own foreground and the base
                // font.
                case Language.HighlightKind.Plain:
                default:
                    box.SelectionColor = box.ForeColor;
                    box.SelectionFont = hoverHighlight.BaseFont;
                    break;
            }
            box.SuppressChangeEvents = false;

            return box.GetLineFromCharIndex(start);
        }
        
        protected override void Dispose(bool disposing) { if (disposing && ((this.components != null))) { this.components.Dispose(); } base.Dispose(disposing); }

        enum TokenDisplayKind
        {
            Plain,
            Reserved,
            Special
        }
        /// <summary>
        /// Creates the single numbered editor panel that fills the control; its font is the one the
        /// first editor hands to HoverHighlight.
        /// </summary>
        void InitializeComponent()
        {
            this.textPanel = new NumberedEditorControl();
            this.SuspendLayout();
            // 
            // numberedTextBoxProgram
            // 
            this.textPanel.BackColor = SystemColors.Control;
            this.textPanel.Dock = DockStyle.Fill;
            this.textPanel.Font = new System.Drawing.Font("Courier New", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.textPanel.ForeColor = SystemColors.ControlText;
            this.textPanel.Location = new Point(0, 0);
            this.textPanel.Name = "numberedTextBoxProgram";
            this.textPanel.Size = new System.Drawing.Size(430, 339);
            this.textPanel.TabIndex = 0;
            // 
            // ControlCodeEditor
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.textPanel);
            this.Name = "ControlCodeEditor";
            this.Size = new System.Drawing.Size(430, 339);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Shared record of the fonts derived from the base font and of one temporary background
        /// highlight: its range, the background it replaced and the editor it is in. A SavedStart
        /// of -1 means there is no highlight.
        /// </summary>
        public class HoverHighlight
        {
            public Font UnderlineFont;
            public Font BoldFont;
            public Font BaseFont;
            public CodeEditorControl Owner;
            public int SavedStart = -1;
            public int SavedLength = -1;
            public Color SavedColor = Color.Transparent;

            public HoverHighlight(Font baseFont)
            {
                BaseFont = baseFont;
                UnderlineFont = new Font(baseFont, FontStyle.Underline);
                BoldFont = new Font(baseFont, FontStyle.Bold);
            }

            /// <summary>
            /// Forgets the highlight without repainting; a caller that needs the box restored does
            /// that first, as ClearHighlight does.
            /// </summary>
            public void Reset()
            {
                SavedStart = -1;
                SavedLength = -1;
                SavedColor = Color.Transparent;
                Owner = null;
            }
        }
    }
}
