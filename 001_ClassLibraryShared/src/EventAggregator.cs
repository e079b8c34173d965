/*
 * Works as a static hub that lets forms and panels signal each other without holding references to
 * one another. Each event is a private delegate field behind a public add/remove event, and a
 * matching On... or Trigger... method invokes it only when a handler is attached, so raising an
 * event with no subscribers does nothing. The class also holds shared state read across the
 * program: the trackbar range, channel manager, zoomer, progress bar, undo/redo menu items, mouse
 * edit modes and the selected channel. Some raisers update that state around the call, so the
 * order of storing and notifying matters. The control helpers skip silently until their control
 * has been assigned.
 */
using System.Windows.Forms;
using ClassLibraryShared;

namespace ClassLibraryShared
{
    /// <summary>
    /// Handles events for OntogenyLab.  Callers can subscribe to the event they want to trigger to and in
    /// addition to signalling that the event triggered, relevant options or data for implementing appropriate
    /// reactions to the triggered event can also be given.
    /// </summary>
    public static class EventAggregator
    {
        /// <summary>
        /// Nothing in this class assigns these shared references, so they stay null until code
        /// outside it sets them.
        /// </summary>
        public static TrackbarRange SelectedFileRegionTrackBarRange;
        public static ChannelManager channelManager;

        /// <summary>
        /// Every event below follows this pattern: the private field holds the subscriber chain and
        /// the public event exposes only add and remove. Only this class can invoke the event,
        /// through its On or Trigger method.
        /// </summary>
        public delegate void ChangedTrackbarSelectionHandler();
        private static ChangedTrackbarSelectionHandler ChangedTrackbarSelectionEvent;
        public static event ChangedTrackbarSelectionHandler ChangedTrackbarSelection { add { ChangedTrackbarSelectionEvent += value; } remove { ChangedTrackbarSelectionEvent -= value; } }

        /// <summary>
        /// The panel passed to handlers is the stored selection, which can differ from the newPanel
        /// given to the raiser.
        /// </summary>
        public delegate void ChangedInterspikePanelFocusHandler(EphysDataArray.TrodeGroupID newChannel, int newPanel);
        private static ChangedInterspikePanelFocusHandler ChangedInterspikePanelFocusEvent;
        public static event ChangedInterspikePanelFocusHandler ChangedInterspikePanelFocus { add { ChangedInterspikePanelFocusEvent += value; } remove { ChangedInterspikePanelFocusEvent -= value; } }

        public delegate void RefreshVisiblePlotsHandler();
        private static RefreshVisiblePlotsHandler RefreshVisiblePlotsEvent;
        public static event RefreshVisiblePlotsHandler RefreshVisiblePlotPanels { add { RefreshVisiblePlotsEvent += value; } remove { RefreshVisiblePlotsEvent -= value; } }

        public delegate void DrawHighlightedSpikeHandler(int trodalIndex);
        private static DrawHighlightedSpikeHandler DrawHighlightedSpikeEvent;
        public static event DrawHighlightedSpikeHandler DrawHighlightedSpike { add { DrawHighlightedSpikeEvent += value; } remove { DrawHighlightedSpikeEvent -= value; } }

        /// <summary>
        /// groupID may be null, because TriggerRecalculatePCA passes null when called without an
        /// argument.
        /// </summary>
        public delegate void RecalculatePCAHandler(EphysDataArray.TrodeGroupID groupID);
        private static RecalculatePCAHandler RecalculatePCAEvent;
        public static event RecalculatePCAHandler RecalculatePCA { add { RecalculatePCAEvent += value; } remove { RecalculatePCAEvent -= value; } }

        public delegate void RecalculateClustersKeepPreviousPcaHandler();
        private static RecalculateClustersKeepPreviousPcaHandler RecalculateClustersKeepPreviousPCAEvent;
        public static event RecalculateClustersKeepPreviousPcaHandler RecalculateClustersKeepPreviousPCA { add { RecalculateClustersKeepPreviousPCAEvent += value; } remove { RecalculateClustersKeepPreviousPCAEvent -= value; } }

        public delegate void LoadedPlxFileHandler(DataStructuresBase plx);
        private static LoadedPlxFileHandler LoadedPlxFileEvent;
        public static event LoadedPlxFileHandler LoadedPlxFile { add { LoadedPlxFileEvent += value; } remove { LoadedPlxFileEvent -= value; } }

        public delegate void DisplayTextFileHandler(Control sender, string filename);
        private static DisplayTextFileHandler DisplayTextFileEvent;
        public static event DisplayTextFileHandler DisplayTextFile { add { DisplayTextFileEvent += value; } remove { DisplayTextFileEvent -= value; } }

        public delegate void DisplayPlxFileHandler(DataStructuresBase plx);
        private static DisplayPlxFileHandler DisplayPlxFileEvent;
        public static event DisplayPlxFileHandler DisplayPlxFile { add { DisplayPlxFileEvent += value; } remove { DisplayPlxFileEvent -= value; } }

        /// <summary>
        /// TriggerZoom calls this directly rather than raising an event, and it does nothing while
        /// this is null.
        /// </summary>
        public static TimeRangeZoomer timeRangeZoomer;

        public delegate void ChangedSelectedChannelHandler(EphysDataArray.TrodeGroupID chan);
        private static ChangedSelectedChannelHandler ChangedSelectedChannelEvent;
        public static event ChangedSelectedChannelHandler ChangedSelectedChannel { add { ChangedSelectedChannelEvent += value; } remove { ChangedSelectedChannelEvent -= value; } }

        /// <summary>
        /// Takes a plain int, unlike ChangedSelectedChannel, and raising it leaves
        /// CurrentlySelectedChannelIndex unchanged.
        /// </summary>
        public delegate void ChooseNewSelectedChannelHandler(int chan);
        private static ChooseNewSelectedChannelHandler ChooseNewSelectedChannelEvent;
        public static event ChooseNewSelectedChannelHandler ChooseNewSelectedChannel { add { ChooseNewSelectedChannelEvent += value; } remove { ChooseNewSelectedChannelEvent -= value; } }

        public delegate void ClosedFileHandler();
        private static ClosedFileHandler ClosedFileEvent;
        public static event ClosedFileHandler ClosedFile { add { ClosedFileEvent += value; } remove { ClosedFileEvent -= value; } }

        public delegate void ChangedEnabledToolTipHandler(bool enabled);
        private static ChangedEnabledToolTipHandler ChangedEnabledToolTipEvent;
        public static event ChangedEnabledToolTipHandler ChangedEnabledToolTip { add { ChangedEnabledToolTipEvent += value; } remove { ChangedEnabledToolTipEvent -= value; } }

        public delegate void UpdateMemoryReportHandler(ulong availableMemory, ulong totalMemory);
        private static UpdateMemoryReportHandler UpdateMemoryReportEvent;
        public static event UpdateMemoryReportHandler UpdateMemoryReport { add { UpdateMemoryReportEvent += value; } remove { UpdateMemoryReportEvent -= value; } }

        public delegate void SetStatusTextHandler(string text);
        private static SetStatusTextHandler SetStatusTextEvent;
        public static event SetStatusTextHandler SetStatusText { add { SetStatusTextEvent += value; } remove { SetStatusTextEvent -= value; } }

        public delegate void AddedNewChannelsHandler();
        private static AddedNewChannelsHandler AddedNewChannelsEvent;
        public static event AddedNewChannelsHandler AddedNewChannels { add { AddedNewChannelsEvent += value; } remove { AddedNewChannelsEvent -= value; } }

        public static ProgressBar progressBar;

        public enum UpdateType
        {
            /// <summary>
            /// Names after these seven are aliases set to an existing member's value and compare
            /// equal to it. For example, Addition == Add and Fullerase == DeleteUnit, so a switch
            /// cannot list both names of one value as separate cases.
            /// </summary>
            None, Add, Remove, Invalidate, DeleteUnit, DeleteChannel, Revalidate,
            // The sorter panels' names for the same edits: the Add/Remove/Invalidate buttons, the
            // ISI menu, and the line drawn across the waveforms in those modes.
            Addition = Add, Deletion = Remove, Invalidation = Invalidate, Revalidation = Revalidate, Fullerase = DeleteUnit,
            AddPointsFromISImenu = Add, RemovePointsFromISImenu = Remove,
            ExtendDurationForQuickSort = Add, ExtendWaveDurationForInvalidation = Invalidate, ExtendWaveDurationForReversingInvalidation = Remove,
            // Modes that change no sort unit.
            FullRedraw, Zoom, Boundary, ExtendOrChangeSortUnit, StartAutoCircleCluster, StartOutCircleCluster, StartInCircleCluster
        };
        /// <summary>
        /// Starts at None, and nothing in this class changes it afterwards.
        /// </summary>
        public static UpdateType mouseStatusUpdateType = UpdateType.None;

        public enum WaveformIdentificationMethod
        {
            /// <summary>
            /// Peak, Hand and ExtendDuration are aliases, so Hand == Region and ExtendDuration ==
            /// Intersect.
            /// </summary>
            None, Region, Intersect,
            // Peak marks an edit of every spike; Hand is a polygon drawn in the cluster plot and
            // ExtendDuration a line drawn across the waveforms.
            Peak = None, Hand = Region, ExtendDuration = Intersect
        };
        public static WaveformIdentificationMethod mouseStatusWaveIdentificationMethod = WaveformIdentificationMethod.None;
        /// <summary>
        /// Auto is 0 and the Force members are 1 to 3. Single, Stereotrodes and Tetrodes reuse
        /// those values, so TrodalDetectModeEnum.Single == ForceSingle.
        /// </summary>
        public enum TrodalDetectModeEnum
        {
            Auto,
            ForceSingle,
            ForceStereotrode,
            ForceTetrode,
            Single = ForceSingle,
            Stereotrodes = ForceStereotrode,
            Tetrodes = ForceTetrode
        };
        public static TrodalDetectModeEnum TrodalDetectMode = TrodalDetectModeEnum.Auto;

        /// <summary>
        /// OnClosedFile resets this to false, and nothing in this class sets it to true.
        /// </summary>
        public static bool FileChanged = false;

        // Undo/redo menu items
        private static System.Windows.Forms.ToolStripMenuItem undoMenuItem;
        private static System.Windows.Forms.ToolStripMenuItem redoMenuItem;

        /// <summary>
        /// Nothing in this class reads or fills this array. It is shared state for other code.
        /// </summary>
        public static System.Windows.Forms.CheckBox[] CheckBoxEvents;

        /// <summary>
        /// Write-only, so the item can be handed in but not read back. SetEnableUndoMenuItem is the
        /// only way this class acts on it.
        /// </summary>
        public static System.Windows.Forms.ToolStripMenuItem UndoMenuItem { 
            set 
            {
                undoMenuItem = value;
            }
        }
        public static System.Windows.Forms.ToolStripMenuItem RedoMenuItem { 
            set 
            {
                redoMenuItem = value;
            }
        }
        /// <summary>
        /// Does nothing before UndoMenuItem is assigned, so it is safe to call during start-up.
        /// </summary>
        public static void SetEnableUndoMenuItem(bool enabled)
        {
            if (undoMenuItem != null)
            {
                undoMenuItem.Enabled = enabled;
            }
        }
        public static void SetEnableRedoMenuItem(bool enabled)
        {
            if (redoMenuItem != null)
            {
                redoMenuItem.Enabled = enabled;
            }
        }


        /// <summary>
        /// Forwards the arguments to the zoomer unchanged. No event is raised.
        /// </summary>
        public static void TriggerZoom(bool ZoomIn, double zoomAmount, double positionInWindow)
        {
            if (timeRangeZoomer != null)
                timeRangeZoomer.ChangeZoom(ZoomIn, zoomAmount, positionInWindow);
        }

        public static void OnChangedTrackbarSelection()
        {
            if (ChangedTrackbarSelectionEvent != null)
                ChangedTrackbarSelectionEvent();
        }

        /// <summary>
        /// Starts at panel 0 and changes only through OnChangedInterspikePanelFocus with a
        /// non-negative panel.
        /// </summary>
        static int selectedInterspikePanel = 0;
        public static int SelectedInterspikePanel { get { return selectedInterspikePanel; } }

        /// <summary>
        /// Sets the progressbar to the designated position which is relative to the progressbar's minimum and maximum.
        /// The default is 0-100 which makes it confusing so this function scales instead.
        /// </summary>
        /// <param name="position">The percent position of the progress bar to react to</param>
        public static void UpdateProgressBar(double position)
        {
            // Takes a fraction from 0 to 1 and scales it by Maximum. For example, 0.37 with
            // Maximum 100 gives Value 37, and the int cast truncates 0.999 to 99.
            if (progressBar != null)
            {
                // When called off the UI thread, BeginInvoke queues the update on the control's
                // thread and returns without waiting for it to run.
                if (progressBar.InvokeRequired)
                {
                    progressBar.BeginInvoke(new MethodInvoker(delegate() { 
                        // The clamp runs inside the queued delegate on the captured position.
                        // Values above 1, such as 1.5, become Maximum, and negatives become 0.
                        if (position > 1) position = 1;
                        if (position < 0) position = 0;
                        progressBar.Value = (int)(position * progressBar.Maximum);
                    }));

                    // The Sleep here causes it to update the progressbar quicker?!
                    System.Threading.Thread.Sleep(0);
                }
                else
                {
                    // Same clamp and scaling as the queued path, run directly because the caller
                    // is already on the control's thread.
                    if (position > 1) position = 1;
                    if (position < 0) position = 0;
                    progressBar.Value = (int)(position * progressBar.Maximum);
                }
            }
        }

        /// <summary>
        /// Null means no channel is selected. OnChangedSelectedChannel sets this and OnClosedFile
        /// clears it.
        /// </summary>
        public static EphysDataArray.TrodeGroupID CurrentlySelectedChannelIndex = null;
        /// <summary>
        /// A negative newPanel keeps the previous panel. For example, with panel 2 selected, a call
        /// with -1 still notifies handlers with 2.
        /// </summary>
        public static void OnChangedInterspikePanelFocus(EphysDataArray.TrodeGroupID newChannel, int newPanel)
        {
            if(newPanel >= 0)
                selectedInterspikePanel = newPanel;

            if (ChangedInterspikePanelFocusEvent != null)
                ChangedInterspikePanelFocusEvent(newChannel, selectedInterspikePanel);
        }

        /// <summary>
        /// Handlers receive the same object that was passed in. The raiser stores nothing.
        /// </summary>
        public static void OnLoadedPlxFile(DataStructuresBase plx)
        {
            // Causes the display to update
            if (LoadedPlxFileEvent != null)
                LoadedPlxFileEvent(plx);
        }

        public static void TriggerDisplayTextFileContents(Control sender, string filename)
        {
            if (DisplayTextFileEvent != null)
                DisplayTextFileEvent(sender, filename);
        }
        public static void TriggerDisplayPlxFileContents(DataStructuresBase plx)
        {
            if (DisplayPlxFileEvent != null)
                DisplayPlxFileEvent(plx);
        }


        /// <summary>
        /// Handlers run before the reset, so while they run FileChanged and
        /// CurrentlySelectedChannelIndex still hold the values from before the close.
        /// </summary>
        public static void OnClosedFile()
        {
            if (ClosedFileEvent != null)
                ClosedFileEvent();

            // Changed, give no identifier about what the currently selected channel is
            FileChanged = false;
            CurrentlySelectedChannelIndex = null;
        }

        public static void OnChangedSelectedChannel(EphysDataArray.TrodeGroupID chanIndex)
        {
            // The channel is stored before notifying, so handlers that read
            // CurrentlySelectedChannelIndex see the new value.
            CurrentlySelectedChannelIndex = chanIndex;
            if (ChangedSelectedChannelEvent != null)
                ChangedSelectedChannelEvent(chanIndex);
        }

        public static void OnChooseNewSelectedChannel(int chanIndex)
        {
            if (ChooseNewSelectedChannelEvent != null)
                ChooseNewSelectedChannelEvent(chanIndex);
        }

        /// <summary>
        /// Takes no arguments, so each subscriber decides for itself which of its plots to redraw.
        /// </summary>
        public static void TriggerRefreshVisiblePlots()
        {
            // Causes the visible plot panels to all redraw
            if (RefreshVisiblePlotsEvent != null)
                RefreshVisiblePlotsEvent();
        }

        public static void TriggerDrawHighlightedSpike(int TrodalIndex)
        {
            if (DrawHighlightedSpikeEvent != null)
                DrawHighlightedSpikeEvent(TrodalIndex);
        }

        /// <summary>
        /// Both raisers are one-line versions of the same null-checked invoke. The PCA one passes
        /// its optional group, null by default, straight through to handlers.
        /// </summary>
        public static void TriggerRecalculatePCA(EphysDataArray.TrodeGroupID groupID = null) { if (RecalculatePCAEvent != null) RecalculatePCAEvent(groupID); }
        public static void TriggerRecalculateClustersKeepPreviousPCA() { if (RecalculateClustersKeepPreviousPCAEvent != null) RecalculateClustersKeepPreviousPCAEvent(); }

        /// <summary>
        /// Passes the flag straight to every handler and keeps no copy, so the tooltip state lives
        /// only in the subscribers.
        /// </summary>
        public static void OnChangedEnabledToolTip(bool enabled)
        {
            if (ChangedEnabledToolTipEvent != null)
                ChangedEnabledToolTipEvent(enabled);
        }

        /// <summary>
        /// Queries memory through GalmevanLibrary.Tools even when there are no subscribers, then
        /// delegates to the overload below.
        /// </summary>
        public static void TriggerUpdateMemoryReport()
        {
            ulong availMem = GalmevanLibrary.Tools.GetAvailableVirtualMemory();
            ulong totalMem = GalmevanLibrary.Tools.GetTotalVirtualMemory();
            TriggerUpdateMemoryReport(availMem, totalMem);
        }
        /// <summary>
        /// Lets a caller that already has the figures report them without querying again.
        /// </summary>
        public static void TriggerUpdateMemoryReport(ulong availMem, ulong totalMem)
        {
            if (UpdateMemoryReportEvent != null)
                UpdateMemoryReportEvent(availMem, totalMem);
        }

        public static void TriggerSetStatusText(string t)
        {
            // Handlers always receive the text with twelve leading spaces, so an empty string
            // arrives as twelve spaces.
            if (SetStatusTextEvent != null)
                SetStatusTextEvent("            " + t); // Spaces added on because the control is located on the upper left corner
        }

        /// <summary>
        /// Carries no data, so handlers must read the channel list from shared state such as
        /// channelManager.
        /// </summary>
        public static void OnAddedNewChannels()
        {
            if (AddedNewChannelsEvent != null)
                AddedNewChannelsEvent();
        }
    }
}
