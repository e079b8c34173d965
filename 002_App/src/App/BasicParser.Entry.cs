using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace App
{
    /// <summary>
    /// The parser's scan state and its entry points: a script is loaded from a file (launcher,
    /// editor) or taken as text (editor re-parse), then compiled by CompileStateTable.
    /// </summary>
    internal partial class BasicParser : Language
    {
        /// <summary>Scan position in SelectedKey, and where the last statement began.</summary>
        private int Position, lastPosition, statementStart;
        /// <summary>Line counter, advanced by every newline the scanner passes.</summary>
        private int lineCount;
        /// <summary>First non-blank position of the current line.</summary>
        private int lineStart;
        private StringBuilder buffer = new StringBuilder();
        private StringBuilder inputDescription = new StringBuilder();
        /// <summary>Folder of the script; LIBRARY names are read relative to it.</summary>
        private string baseDirectory = "";
        private ConstantTable<string, decimal> constants = new ConstantTable<string, decimal>(StringComparer.Ordinal);
        private Dictionary<string, MacroDefinition> macroDefinitions = new Dictionary<string, MacroDefinition>();
        private string filePath = "";

        protected BoxState ParseContext => CurrentState;
        protected EventQueue StatementQueue => InputHandler;

        /// <summary>The script file; locations in the diagnostics and tokens carry this name.</summary>
        public string FilePath
        {
            get => filePath;
            set => filePath = value ?? "";
        }

        /// <summary>Reads and compiles a script; true when it compiled without errors.</summary>
        public bool LoadScript(string path, IFileLoader loader)
        {
            return LoadDocument(path, loader);
        }

        public bool LoadDocument(string path, IFileLoader loader)
        {
            FilePath = path;
            string text;
            try
            {
                text = File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                CurrentState.InitializeCollections();
                InputHandler = new EventQueue(Path.GetFileNameWithoutExtension(path));
                SelectedKey = "";
                CurrentState.Timers.AppendEntry(null, "Error \"" + ex.Message + "\" while reading file \"" + path + "\"", CurrentState.Store, ExportFormats.Error);
                return false;
            }
            return ParseText(text, loader);
        }

        /// <summary>
        /// Compiles text as the content of FilePath. Every parse starts from empty tables, so the
        /// diagnostics, tokens, variables and program all belong to this text.
        /// </summary>
        public bool ParseText(string text, IFileLoader loader)
        {
            CurrentState.InitializeCollections();
            CurrentState.Dirty = false;
            constants = new ConstantTable<string, decimal>(StringComparer.Ordinal);
            macroDefinitions = new Dictionary<string, MacroDefinition>();
            PendingKeys.Clear();
            InputHandler = new EventQueue(Path.GetFileNameWithoutExtension(FilePath));
            SelectedKey = (text ?? "").Replace("\r\n", "\n");
            baseDirectory = Path.GetDirectoryName(FilePath) ?? "";
            CurrentState.Store.AddFile(0, SelectedKey.Length, FilePath);
            return CompileStateTable(loader);
        }

        /// <summary>Reports an error over the statement read so far.</summary>
        private void ReportError(string message)
        {
            ReportError(statementStart, Position, message);
        }

        private void ReportError(int start, int end, string message)
        {
            CurrentState.ParseState.StatementValid = false;
            CurrentState.SetLabel(start, end, message);
        }

        private void SyntaxError(int start, int end, string message)
        {
            ReportError(start, end, message);
        }

        private void SetLabel(int start, int end, string message)
        {
            CurrentState.SetLabel(start, end, message);
        }
    }
}
