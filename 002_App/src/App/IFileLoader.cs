using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace App
{
    /// <summary>
    /// The script editor window (shown by the main window's ShowDeviceWindow): one
    /// CodeEditorControl tab per open .MPC or .LIB file, a find box, and a list that shows the
    /// parse errors and the find results. The parser reads LIBRARY files through
    /// RetrieveFileFromCache, so an open, unsaved library is parsed as it stands in its tab.
    /// </summary>
    internal class IFileLoader : Form
    {
        /// <summary>Set when the program closes, so editor waits on the UI thread give up.</summary>
        public static bool UserHasCanceledCitation;

        public StatusReporter StatusReporter;

        readonly TabControl tabs = new TabControl();
        readonly ListBox messages = new ListBox();
        readonly ToolStripTextBox findText = new ToolStripTextBox();
        readonly ContextMenuStrip editorMenu = new ContextMenuStrip();
        readonly ToolStripMenuItem findReferencesItem = new ToolStripMenuItem("Find all references");
        readonly ToolStripMenuItem showWarningsItem = new ToolStripMenuItem("Show warnings") { CheckOnClick = true, Checked = true };
        /// <summary>Places the lines of the message list point to (null for plain text lines).</summary>
        readonly List<KeyValuePair<CodeEditorControl, int>> messageTargets = new List<KeyValuePair<CodeEditorControl, int>>();
        /// <summary>
        /// Only grows, so New never reuses a name, even after an untitled tab is closed.
        /// </summary>
        int untitledCount;

        public IFileLoader()
        {
            Text = "Script editor";
            Size = new Size(900, 700);
            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("New", null, (s, e) => AddEditor("untitled" + (++untitledCount) + ".MPC", ""));
            file.DropDownItems.Add("Open...", null, (s, e) => OpenWithDialog());
            file.DropDownItems.Add("Save", null, (s, e) => Save(ActiveEditor, false));
            file.DropDownItems.Add("Save as...", null, (s, e) => Save(ActiveEditor, true));
            file.DropDownItems.Add("Close", null, (s, e) => CloseEditor(ActiveEditor));
            ToolStripMenuItem build = new ToolStripMenuItem("Build");
            build.DropDownItems.Add("Check syntax", null, (s, e) => Parse(ActiveEditor));
            build.DropDownItems.Add(showWarningsItem);
            findText.AutoSize = false;
            findText.Width = 150;
            // SuppressKeyPress stops Enter from reaching the box itself.
            findText.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { FindAll(findText.Text); e.SuppressKeyPress = true; } };
            menu.Items.AddRange(new ToolStripItem[] { file, build });
            ToolStrip findBar = new ToolStrip();
            findBar.Items.AddRange(new ToolStripItem[] { new ToolStripButton("Find all", null, (s, e) => FindAll(findText.Text)), findText });
            findReferencesItem.Click += (s, e) => FindReferences();
            editorMenu.Items.Add(findReferencesItem);

            SplitContainer split = new SplitContainer { Orientation = Orientation.Horizontal, Dock = DockStyle.Fill };
            tabs.Dock = DockStyle.Fill;
            messages.Dock = DockStyle.Fill;
            // A fixed-width font keeps the tab-separated columns of the list aligned.
            messages.Font = new Font("Courier New", 9F);
            messages.DoubleClick += (s, e) => GoToMessage(messages.SelectedIndex);
            split.Panel1.Controls.Add(tabs);
            split.Panel2.Controls.Add(messages);
            Controls.Add(split);
            Controls.Add(findBar);
            Controls.Add(menu);
            MainMenuStrip = menu;
            // Three quarters of the height go to the tabs, with at least 50 pixels.
            split.SplitterDistance = Math.Max(50, split.Height * 3 / 4);
        }

        /// <summary>
        /// Null when no tab is open. Every command that takes it returns at once on null.
        /// </summary>
        CodeEditorControl ActiveEditor => tabs.SelectedTab == null ? null : tabs.SelectedTab.Controls.OfType<CodeEditorControl>().FirstOrDefault();

        IEnumerable<CodeEditorControl> Editors => tabs.TabPages.Cast<TabPage>().SelectMany(t => t.Controls.OfType<CodeEditorControl>());

        /// <summary>Opens a script in a new tab (or shows its tab) and colours it by a parse.</summary>
        public CodeEditorControl OpenFile(string path)
        {
            CodeEditorControl editor = FindEditor(path);
            if (editor == null)
                editor = AddEditor(path, File.ReadAllText(path).Replace("\r\n", "\n"));
            tabs.SelectedTab = (TabPage)editor.Parent;
            Parse(editor);
            return editor;
        }

        CodeEditorControl FindEditor(string path)
        {
            // Paths compare without case, as Windows file names do.
            return Editors.FirstOrDefault(e => string.Equals(e.FilePath, path, StringComparison.OrdinalIgnoreCase));
        }

        CodeEditorControl AddEditor(string path, string text)
        {
            TabPage page = new TabPage(Path.GetFileName(path));
            CodeEditorControl editor = new CodeEditorControl(page, UpdateTab, OnEdit, OnSearch, editorMenu, findReferencesItem, path);
            editor.EditorText = text;
            page.Controls.Add(editor);
            tabs.TabPages.Add(page);
            tabs.SelectedTab = page;
            return editor;
        }

        void OpenWithDialog()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "Scripts (*.mpc;*.lib)|*.mpc;*.MPC;*.lib;*.LIB|All files|*.*";
                // If ScriptFolder cannot be read or set, the dialog opens at its default folder.
                try { dialog.InitialDirectory = ProgramPreferences.ScriptFolder; } catch { }
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try { OpenFile(dialog.FileName); }
                catch (Exception ex) { MessageBox.Show("Error \"" + ex.Message + "\" while opening \"" + dialog.FileName + "\""); }
            }
        }

        bool Save(CodeEditorControl editor, bool askForName)
        {
            if (editor == null) return false;
            string path = editor.FilePath;
            // && binds first: a name is asked for on "Save as", or for an untitled tab that was
            // never written to disk.
            if (askForName || !File.Exists(path) && Path.GetFileName(path).StartsWith("untitled"))
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Filter = "Scripts (*.mpc;*.lib)|*.mpc;*.MPC;*.lib;*.LIB|All files|*.*";
                    dialog.FileName = Path.GetFileName(path);
                    if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                    path = dialog.FileName;
                }
            }
            if (!editor.SaveFile(path))
            {
                MessageBox.Show("Error \"" + editor.SaveErrorMessage + "\" while saving \"" + path + "\"");
                // After a failed save, the dialog is offered once more. A failure after the dialog
                // returns false, so this never loops.
                return askForName ? false : Save(editor, true);
            }
            // Clears the asterisk from the tab title.
            UpdateTab(editor, (TabPage)editor.Parent, false, false);
            return true;
        }

        void CloseEditor(CodeEditorControl editor)
        {
            if (editor == null) return;
            if (editor.IsTextChanged)
            {
                DialogResult answer = MessageBox.Show("Save changes to \"" + editor.FilePath + "\"?", "Script editor", MessageBoxButtons.YesNoCancel);
                // Cancel, or a Yes whose save fails or is cancelled, keeps the tab. No discards
                // the changes.
                if (answer == DialogResult.Cancel || answer == DialogResult.Yes && !Save(editor, false)) return;
            }
            editor.ReleaseHighlight();
            tabs.TabPages.Remove((TabPage)editor.Parent);
        }

        /// <summary>
        /// Parses a script from its tab's text and lists its errors and warnings. A library file
        /// is parsed through the open script that includes it.
        /// </summary>
        public Language.DiagnosticCollection Parse(CodeEditorControl editor)
        {
            if (editor == null) return null;
            // A tab without a linked script is not parsed. It only gets the note in the list.
            CodeEditorControl script = editor.LinkedEditor;
            if (script == null)
            {
                ShowMessages(new[] { "\"" + Path.GetFileName(editor.FilePath) + "\" is checked when the .MPC file that uses it is checked." }, null);
                return null;
            }
            Language.DiagnosticCollection diagnostics;
            // Parsed from the tab's text, so unsaved edits count.
            script.LoadDocumentFromText(script.EditorText, out diagnostics, this);
            script.ApplyTokens(script, showWarningsItem.Checked);
            // Open libraries of this script take their colours from its parse.
            foreach (CodeEditorControl library in Editors.Where(e => e != script && script.Document.PendingKeys.Any(k => string.Equals(Path.GetFullPath(k), Path.GetFullPath(e.FilePath), StringComparison.OrdinalIgnoreCase))))
            {
                library.LinkedEditor = script;
                library.ApplyTokens(script, showWarningsItem.Checked);
            }
            List<string> lines = new List<string>();
            messageTargets.Clear();
            foreach (Language.Diagnostic diagnostic in diagnostics)
            {
                CodeEditorControl target = Editors.FirstOrDefault(e => diagnostic.Name == e.FilePath.ToUpper());
                // Column is used as a character offset into the tab's text.
                int line = target == null ? 0 : CountLines(target.EditorText, diagnostic.Column);
                lines.Add((diagnostic.Level == Language.ExportFormats.Error ? "Error:   " : "Warning: ")
                    + "File: " + Path.GetFileName(diagnostic.FilePath) + "\tLine: " + line + "\t" + diagnostic.Message);
                // One target per listed line keeps list indices aligned with messageTargets.
                messageTargets.Add(new KeyValuePair<CodeEditorControl, int>(target, diagnostic.Column));
            }
            lines.Add(diagnostics.CountErrors() + " error(s), " + diagnostics.Count(d => d.Level == Language.ExportFormats.Warning) + " warning(s)");
            // The summary line gets a null target, so double-clicking it does nothing.
            messageTargets.Add(new KeyValuePair<CodeEditorControl, int>(null, 0));
            ShowMessages(lines, null);
            return diagnostics;
        }

        static int CountLines(string text, int offset)
        {
            int line = 1;
            for (int i = 0; i < offset && i < text.Length; i++)
                if (text[i] == '\n') line++;
            return line;
        }

        void ShowMessages(IEnumerable<string> lines, List<KeyValuePair<CodeEditorControl, int>> targets)
        {
            // With null targets the existing targets are kept, which is why Parse fills
            // messageTargets before calling this.
            if (targets != null)
            {
                messageTargets.Clear();
                messageTargets.AddRange(targets);
            }
            messages.Items.Clear();
            foreach (string line in lines)
                messages.Items.Add(line);
        }

        void GoToMessage(int index)
        {
            // -1 (nothing selected), an index past the targets, and null targets are ignored.
            if (index < 0 || index >= messageTargets.Count || messageTargets[index].Key == null) return;
            CodeEditorControl editor = messageTargets[index].Key;
            tabs.SelectedTab = (TabPage)editor.Parent;
            editor.ScrollCaretTo(messageTargets[index].Value);
        }

        /// <summary>Marks every match in the active tab and lists them with their lines.</summary>
        public List<Language.SourceLocation> FindAll(string text)
        {
            CodeEditorControl editor = ActiveEditor;
            if (editor == null || string.IsNullOrEmpty(text)) return null;
            List<Language.SourceLocation> results;
            editor.ClearSearchResults();
            editor.FindAll(text, false, true, out results);
            // The count line gets a null target, keeping both lists the same length.
            ShowMessages(results.Select(r => "Line: " + (r.Width + 1) + "\t" + r.Comment).Concat(new[] { results.Count + " match(es) for \"" + text + "\"" }),
                results.Select(r => new KeyValuePair<CodeEditorControl, int>(editor, r.Column)).Concat(new[] { new KeyValuePair<CodeEditorControl, int>(null, 0) }).ToList());
            return results;
        }

        void FindReferences()
        {
            CodeEditorControl editor = ActiveEditor;
            if (editor == null || editor.hoverToken == null) return;
            // A plain text search for the hovered token's text, in the active tab only.
            FindAll(editor.EditorText.Substring(editor.hoverToken.Location.Column, editor.hoverToken.Location.LineCount).Trim());
        }

        void UpdateTab(CodeEditorControl editor, TabPage page, bool appendAsteriskToTitle, bool bringTabToFront)
        {
            // The asterisk follows IsTextChanged.
            page.Text = Path.GetFileName(editor.FilePath) + (editor.IsTextChanged ? "*" : "");
            if (bringTabToFront) tabs.SelectedTab = page;
        }

        /// <summary>An edit starts: found words and the hover mark are taken off.</summary>
        void OnEdit()
        {
            CodeEditorControl editor = ActiveEditor;
            if (editor == null) return;
            editor.ClearHighlight();
            editor.ClearSearchResults();
        }

        /// <summary>Ctrl+F puts the word at the caret in the find box; a double click finds it.</summary>
        void OnSearch(bool useDialog)
        {
            CodeEditorControl editor = ActiveEditor;
            if (editor == null) return;
            findText.Text = editor.GetWordAtCaret();
            if (useDialog)
                findText.Focus();
            else
                FindAll(findText.Text);
        }

        /// <summary>
        /// Library text for the parser: the open tab's text when the file is open, else the file.
        /// Surrounding newlines keep it from joining the lines around the LIBRARY directive.
        /// </summary>
        public string RetrieveFileFromCache(string path, out string error)
        {
            error = "";
            try
            {
                // Only tabs whose file exists on disk can stand in for it, so an untitled tab
                // never matches.
                CodeEditorControl open = Editors.FirstOrDefault(e => File.Exists(e.FilePath) && string.Equals(Path.GetFullPath(e.FilePath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
                string text = open != null ? open.EditorText : File.ReadAllText(path);
                // For example, "a\r\nb" becomes "\na\nb\n".
                return "\n" + text.Replace("\r\n", "\n") + "\n";
            }
            catch (Exception ex)
            {
                // The failure goes back through error with empty text, so no exception reaches the
                // parser.
                error = ex.Message;
                return "";
            }
        }

        /// <summary>Called by the main window's timer: drives the hover tips of the editors.</summary>
        public void Advance(int milliseconds)
        {
            // A hidden or not-yet-created editor window ignores the timer.
            if (!IsHandleCreated || !Visible) return;
            if (InvokeRequired)
            {
                // The timer may call from another thread; the hover work runs on the UI thread.
                BeginInvoke(new Action<int>(Advance), milliseconds);
                return;
            }
            CodeEditorControl owner = CodeEditorControl.hoverOwner;
            CodeEditorControl script = owner == null ? null : owner.LinkedEditor;
            CodeEditorControl.ShowHoverHint(milliseconds, owner != null && owner.IsMouseInside,
                script == null ? null : script.Document.CurrentState.Diagnostics);
        }

        public bool areUnsavedScriptsOpenForEdit()
        {
            return Editors.Any(e => e.IsTextChanged);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Like the other tool windows, closing only hides the editor until the program ends.
            if (!Logger.PermitClose)
            {
                // Hiding keeps every tab, including unsaved text, for the next time the window is
                // shown.
                e.Cancel = true;
                Hide();
                return;
            }
            // Set before the base call, so waits still pending give up as the program ends.
            UserHasCanceledCitation = true;
            base.OnFormClosing(e);
        }
    }
}
