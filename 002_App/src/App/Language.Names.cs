using System;
using System.Collections.Generic;
using System.Linq;
using ClassLibraryShared;
using MiteVex;

namespace App
{
    /// <summary>
    /// The names under which the parser, the editor, the launcher and the main window reach the
    /// tables and members of Language. Each one is the member written beside it.
    /// </summary>
    internal partial class Language
    {
        /// <summary>
        /// Read-only aliases: each read returns the very dictionary named beside it, so an entry
        /// changed through one name is seen through the other.
        /// </summary>
        protected static Dictionary<CommandCode, string> pulseKindNames => KeyNames;
        protected static Dictionary<Operator, string> operatorSymbols => ShortcutNames;
        protected static Dictionary<Flag, string> stopModeNames => KeyCodeNames;
        protected static Dictionary<string, Flag> KnownStates => KeyCodesByName;

        public partial class BoxState
        {
            // Parser state: the highlight list, the offset map, the diagnostics.
            public HighlightList DiagnosticLog => Triggers;
            /// <summary>
            /// Tokens and DiagnosticLog are both Triggers, so syntax highlights and diagnostics
            /// land in one list.
            /// </summary>
            public HighlightList Tokens => Triggers;
            public SourceMap PositionFactory => Store;
            public SourceMap Positions => Store;
            /// <summary>
            /// Diagnostics, State and ParseState are one collection (Timers). The scan positions
            /// written under one name are read back under another.
            /// </summary>
            public DiagnosticCollection Diagnostics => Timers;
            public DiagnosticCollection State => Timers;
            public DiagnosticCollection ParseState => Timers;
            public CountingDictionary<string, List<ArrayCell>> DeclaredArrays => Samples;
            public CountingSortedDictionary<decimal> Channels => Totals;
            /// <summary>Cancel flag of a parse; Dirty is set by nothing else.</summary>
            public bool Cancelled => Dirty;
            /// <summary>
            /// Cancelled, StopRequested and ParsingAborted all read Dirty. Setting Dirty stops a
            /// parse whichever name the parser checks.
            /// </summary>
            public bool StopRequested => Dirty;
            public bool ParsingAborted => Dirty;
            /// <summary>Set while a VAR_ALIAS target is evaluated once during parsing.</summary>
            public bool IsPreEvaluating;

            /// <summary>
            /// Errors (ReportError, SyntaxError) go through SetLabel and warnings (ReportWarning,
            /// Warn) through SetTitle. Picking the wrong one changes the level a message is filed
            /// under.
            /// </summary>
            public void ReportError(int start, int end, string text) { SetLabel(start, end, text); }
            public void ReportError(SourceLocation location, string text) { SetLabel(location, text); }
            public void SyntaxError(int start, int end, string text) { SetLabel(start, end, text); }
            public void SyntaxError(SourceLocation location, string text) { SetLabel(location, text); }
            public void ReportWarning(SourceLocation location, string text) { SetTitle(location, text); }
            public void Warn(int start, int end, string text) { SetTitle(start, end, text); }
            public bool RegisterVariable(string name) { return RegisterKey(name); }

            // Session settings under the launcher's names.
            public bool RecordEphys { get => EphysRecording; set => EphysRecording = value; }
            /// <summary>
            /// IsWorldActive reads the same flag that RecordEphys sets.
            /// </summary>
            public bool IsWorldActive => EphysRecording;
            public bool TrackLatency { get => VideoRecording; set => VideoRecording = value; }
            public EventNameListClass Events => EventNames;
            public EventNameListClass EventTable => EventNames;
            public string ProgramName { get => Operator; set => Operator = value; }
            /// <summary>
            /// SubjectName and Subject both read StationName, while ProgramName is Operator.
            /// </summary>
            public string SubjectName { get => StationName; set => StationName = value; }
            public string Subject => StationName;
            public SlidingWindowCounter LatencyMonitor => Summary;
            public bool BeginSession(ChannelMap setupCollection, LocalOrRemote locOrRem, bool recordRaw,
                DataStructuresBase.FileFormats fileFormat, DateTime sessionFileTime, bool recordVideoTracking)
            {
                return StartSession(setupCollection, locOrRem, recordRaw, fileFormat, sessionFileTime, recordVideoTracking);
            }

            // The tick (MainForm.ProcessChannels) and the devices.
            public bool IsActive => IsRunning;
            /// <summary>
            /// IsActive and isRunning both read IsRunning and differ only in case.
            /// </summary>
            public bool isRunning => IsRunning;
            public long TickCount { get => ElapsedTicks; set => ElapsedTicks = value; }
            public void PrepareTick() { ClearChannelStates(); }
            public void UpdateInputs(int box) { ApplyVirtualInputs(box); }
            public FTDevices DeviceManager => Devices;
            public void Attach(FTDevices devices, int id, BoxID boxId, System.Windows.Forms.RichTextBox output) { Configure(devices, id, boxId, output); }
            public string GetStatusText() { return DescribeFileSize(); }
            public FileBase[] RawWriters => Files;
            /// <summary>
            /// RawWriters and DeviceDAT are the same Files array.
            /// </summary>
            public FileBase[] DeviceDAT => Files;
            public LogFile EventLog => Log;
            /// <summary>
            /// Each read wraps Secondary in a new StopScheduler. The struct keeps nothing beyond
            /// the latch it is given.
            /// </summary>
            public StopScheduler Scheduler => new StopScheduler(Secondary);
        }

        /// <summary>
        /// The stop request as the tick reads it: while the secondary latch is set the script is
        /// not stepped, and the tick that takes the request ends the script.
        /// </summary>
        public struct StopScheduler
        {
            private readonly Latch latch;
            public StopScheduler(Latch latch) { this.latch = latch; }
            /// <summary>
            /// IsBusy only reads the latch. ShouldTerminate goes through TryConsume, so call it
            /// only at the point where the script is to end.
            /// </summary>
            public bool IsBusy() { return latch.IsSignaled(); }
            public bool ShouldTerminate() { return latch.TryConsume(); }
        }

        public partial class SourceMap
        {
            /// <summary>
            /// All five range names return ResolveRange(start, end) for the same pair.
            /// </summary>
            public SourceLocation Create(int start, int end) { return ResolveRange(start, end); }
            public SourceLocation FromRange(int start, int end) { return ResolveRange(start, end); }
            public SourceLocation GetRange(int start, int end) { return ResolveRange(start, end); }
            public SourceLocation GetSpan(int start, int end) { return ResolveRange(start, end); }
            public SourceLocation CreateBlock(int start, int end) { return ResolveRange(start, end); }
            public SourceLocation GetLocation(int offset) { return Resolve(offset); }
            public SourceLocation GetLocation(int offset, int length) { return Resolve(offset, length); }
            public SourceLocation LocationAt(int offset) { return Resolve(offset); }
            /// <summary>
            /// AddRegion maps a plain file. AddMacroRegion also records where in the file the
            /// region starts and the offset where the outer text resumes.
            /// </summary>
            public void AddRegion(int offset, int length, string fileName) { AddFile(offset, length, fileName); }
            public void AddMacroRegion(int offset, int length, string fileName, int fileOffset, int resumeOffset)
            {
                InsertEntry(offset, length, fileName, fileOffset, resumeOffset);
            }
        }

        public partial class HighlightList
        {
            /// <summary>
            /// Add and SetTokenAttributes add the same highlight; only the four-argument form
            /// passes a tag.
            /// </summary>
            public void Add(SourceLocation location, HighlightKind kind, string description) { AddHighlight(location, kind, description); }
            public void SetTokenAttributes(SourceLocation location, HighlightKind kind, string description) { AddHighlight(location, kind, description); }
            public void SetTokenAttributes(SourceLocation location, HighlightKind kind, string description, object tag) { AddHighlight(location, kind, description, tag); }
            /// <summary>
            /// MarkContinuation only moves the base offset and adds nothing. ResumeAt adds a
            /// highlight at the offset through the map.
            /// </summary>
            public void MarkContinuation(int offset) { SetBaseOffset(offset); }
            public void ResumeAt(int offset, SourceMap map) { AddHighlightAt(offset, map); }
        }

        public partial class DiagnosticCollection
        {
            // Scan positions the parser keeps between its passes.
            public int TokenStart, StartIndex, LastScanPosition, StatementEnd, ErrorPosition;
            /// <summary>
            /// StatementValid and the scan positions above are plain fields, kept between passes
            /// until the parser overwrites them.
            /// </summary>
            public bool StatementValid;

            /// <summary>
            /// Every entry at error level, also those added straight to the list (the trace pass
            /// adds "Jump to undefined state" that way), so such a script is not started.
            /// </summary>
            public Diagnostic[] Errors => this.Where(d => d.Level == ExportFormats.Error).ToArray();
            /// <summary>
            /// Errors filters the whole collection and builds a new array on every call.
            /// </summary>
            public int CountErrors() { return Errors.Length; }
        }

        public partial class EventQueue
        {
            /// <summary>The session's title on the main window's grid: the script or session name.</summary>
            public string Title => Name;
            public void Enqueue(Statement command) { AddCommand(command); }
            /// <summary>
            /// Enqueue and Add are the same. Push differs: it returns the result of
            /// TryAddCommandNoError.
            /// </summary>
            public void Add(Statement command) { AddCommand(command); }
            public void BeginStateSet(string name, SourceLocation endLocation, SourceLocation location) { AddStateSet(name, endLocation, location); }
            /// <summary>
            /// On false, error holds the text to report. The state is then not counted as begun.
            /// </summary>
            public bool TryBeginState(string name, SourceLocation endLocation, SourceLocation location, out string error)
            {
                return AddState(name, endLocation, location, out error);
            }
            public bool TryAddInputs(List<Expression> conditions, List<CommandCode> codes, List<Expression> actions,
                SourceLocation endLocation, SourceLocation location, out string error)
            {
                return AddStatement(conditions, codes, actions, endLocation, location, out error);
            }
            public void Finish(SourceLocation location) { CloseStateSetSpan(location); }
            public bool Push(Statement command) { return TryAddCommandNoError(command); }
            /// <summary>
            /// Returns the current state-set count, not a stored index.
            /// </summary>
            public int NextIndex() { return GetCurrentStateSetCount(); }
            /// <summary>
            /// MarkLocation closes the current command's span, while Finish closes the state set's
            /// span.
            /// </summary>
            public void MarkLocation(SourceLocation location) { CloseCommandSpan(location); }
        }
    }
}
