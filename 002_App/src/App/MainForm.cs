/*
 * Builds the main acquisition window and connects it to the rest of the program through the static
 * ChannelHub. The constructor hands the hub a reference to this form, subscribes to its events and
 * deals with a leftover library in the Windows system folder, stopping early if one is found.
 * Otherwise it sets up preferences, device access, logging and a one-millisecond periodic timer,
 * creates the hardware session from the recorder control and rebuilds the stations. LayoutTabHosts
 * later turns each main tab page's first control into a borderless child form. It docks the
 * channels and devices pages into panels of a dashboard view and places every host on a
 * four-column grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;
using App;
using MiteVex;
using MiteVex.DataStructures;
using System.Threading;

namespace App {
    internal partial class MainForm:Form {
        const int maxRetryCount=5;

        Form previewForm=new Form();
        bool isInitialized;
        public ChannelConfig CurrentMode;
        /// <summary>
        /// One host per page of mainTabs, indexed the same way as mainTabs.TabPages; created and
        /// filled by LayoutTabHosts.
        /// </summary>
        MainForm.PageHost[] tabHosts;
        PaneledViewControl dashboardView;
        int sampleCounter;
        int frameCount;
        int idleCounter;
        public bool isStreaming;
        int channelCount;
        int defaultLineWidth=2;
        /// <summary>
        /// Stays -1 until LayoutTabHosts stores the difference between the form's width and the
        /// width of mainTabs.
        /// </summary>
        int tabWidthOffset=-1;
        Form dialogForm=new Form();
        BasicParser[] boxes;
        public StationLogView boxViewer;
        public static SharedState sharedState;
        ParallelPortLatencyTester preampReader;
        SessionTable eventRelay;
        System.Windows.Forms.RichTextBox[] logBoxes;
        /// <summary>
        /// Win32 import that sets a thread's scheduling priority from a native thread handle and a
        /// priority value.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool SetThreadPriority(IntPtr hThread,int nPriority);
        bool isPaused;
        int zoomLevel;
        int selectedChannel;
        StringBuilder logBuilder=new StringBuilder();
        object syncLock=new object();
        int[] preampMissCounts=new int[32];
        GridPanel<TraceChannelControl>[] primaryTraces;
        GridPanel<SortPolygonOverlay>[] secondaryTraces;
        GridPanel<ChannelPlot>[] tertiaryTraces;
        GridPanel<HistogramPanel>[] quaternaryTraces;
        GridPanel<ChannelTraceControl>[] quinaryTraces;

        SessionLauncherForm frameQueue=new SessionLauncherForm();
        StatusReporter statusReporter=new StatusReporter();
        IFileLoader pluginHost=new IFileLoader();
        TimingSource timingSource=new TimingSource();
        public MiteVex.FTDevices ftDevices;
        AboutDialog aboutDialog = new AboutDialog();
        int acqStartIndex;
        int acqStopIndex;
        double scaleMin;
        double maxSliceGap;
        double offsetX;
        double lastSliceTime;
        SpikesControl preferences=new SpikesControl();
        int tickCounter;
        ControlUSV logger=new ControlUSV();
        
        System.Drawing.Font labelFont=new System.Drawing.Font("Arial",10.0f);
        MainForm.TickCallback displayOptions;
        MainForm.TriggerOptions triggerOptions;
        /// <summary>
        /// Configured in the constructor as periodic with a one-millisecond period, raising
        /// OnSliceTick; it is not started there.
        /// </summary>
        Multimedia.Timer periodicTimer=new Multimedia.Timer();
        int boxIndexOffset=1;
        public bool restartRequired;
        System.Windows.Forms.OpenFileDialog openDialog=new OpenFileDialog();
        SaveFileDialog saveDialog=new SaveFileDialog();
        string lastFilePath="";
        
        /// <summary>
        /// Set in the constructor to the first panel of leftSplitter; LayoutTabHosts places the
        /// dashboard view here and sizes the host grid from it.
        /// </summary>
        private Panel contentPanel;
        TabPage previewTab;
        double zoomFactor;
        static int instanceCount=0;
        VirtualUnitInfo virtualUnit;
        int updateCounter;

        private IContainer components;
        private MenuStrip mainMenu;
        private ToolStripMenuItem fileMenuItem;
        private SplitContainer mainSplitter;
        private TabControl mainTabs2;
        private TabPage acquisitionTab;
        private TabPage analysisTab;
        private TabControl analysisTabs;
        private TabPage reportTab;
        private ToolStripMenuItem viewMenuItem;
        private ToolStripMenuItem toolsMenuItem;
        private ToolStripMenuItem windowMenuItem;
        private ToolStrip mainToolStrip;
        private ToolStripButton startButton;
        private ToolStripButton stopButton;
        private ToolStripButton saveButton;
        private ToolStripMenuItem exportMenuItem;
        private ToolStripButton clearButton;
        private TabControl mainTabs;
        private TabPage defaultTab;
        private TabPage boxTab;
        private TabControl boxSelector;
        private DataGridView eventGrid;
        private RichTextBox eventLog;
        private TabPage logTab;
        public TabControl debugTabs;
        private ContextMenuStrip tabContextMenu;
        private ToolStripMenuItem closeTabMenuItem;
        private ToolStripMenuItem renameTabMenuItem;
        private ToolStripMenuItem moveLeftMenuItem;
        private ToolStripMenuItem moveRightMenuItem;
        public CheckBox autoScrollCheckBox;
        private ToolStripMenuItem detachMenuItem;
        private ToolStripSeparator menuSeparator1;
        private ToolStripSeparator menuSeparator2;
        private ToolStripMenuItem showAllMenuItem;
        private SplitContainer eventSplitter;
        private ToolStripMenuItem clearLogMenuItem;
        private ToolStripMenuItem copyMenuItem;
        private DataGridViewTextBoxColumn valueColumn;
        private TabPage settingsTab;
        public TabControl settingsTabs;
        private SplitContainer settingsSplitter;
        public ControlRasters recorder;
        private ToolStripMenuItem startMenuItem;
        private ToolStripMenuItem stopMenuItem;
        private CheckBox loopCheckBox;
        private ToolStripSeparator menuSeparator3;
        private ContextMenuStrip channelContextMenu;
        private ToolStripMenuItem addChannelMenuItem;
        private ToolStripMenuItem removeChannelMenuItem;
        private ToolStripSeparator menuSeparator4;
        private ToolStripMenuItem propertiesMenuItem;
        private ToolStripButton refreshButton;
        private ToolStripMenuItem resetMenuItem;
        private TabPage channelsTab;
        private SplitContainer channelsSplitter;
        private ChannelView channelView;
        public TabControl channelTabs;
        private ToolStripMenuItem sampleRateMenuItem;
        private ComboBox deviceSelector;
        private TabPage devicesTab;
        private SplitContainer devicesSplitter;
        private InterspikeControl deviceView;
        private TabControl outputTabs;
        private ToolStripMenuItem outputMenuItem;
        private ToolStripSeparator menuSeparator5;
        private TabPage outputTab;
        private SplitContainer outputSplitter;
        private FieldPotentialsControl outputView;
        private TabControl statusTabs;
        private ToolStripButton pauseButton;
        private ToolStripButton resumeButton;
        private ToolStripSeparator menuSeparator6;
        private ToolStripSeparator menuSeparator7;
        private ContextMenuStrip gridContextMenu;
        private ToolStripMenuItem gridCopyMenuItem;
        private ToolStripSeparator menuSeparator8;
        private ToolStripButton exportButton;
        private ToolStripMenuItem gridSortMenuItem;
        private ToolStripMenuItem gridFilterMenuItem;
        private ToolStripMenuItem gridFindMenuItem;
        private ToolStripMenuItem gridResizeMenuItem;
        private ToolStripMenuItem removeTabMenuItem;
        private ToolStripMenuItem helpAboutMenuItem;
        private ToolStripSeparator menuSeparator9;
        private ToolStripMenuItem exitMenuItem;
        private ToolStripSeparator menuSeparator10;
        private Button hiddenButton;
        private ToolStripMenuItem calibrateMenuItem;
        private ToolStripMenuItem testMenuItem;
        private Button testButton;
        private SplitContainer mainContentSplitter;
        private SplitContainer leftSplitter;

        public MainForm() {
            InitializeComponent();
            // The designer adds this item to the Window menu; taking it out here keeps it from
            // being shown.
            windowMenuItem.DropDownItems.Remove(removeTabMenuItem);
            contentPanel = leftSplitter.Panel1;

            // The hub gets this window before any handler is attached, so code reached through the
            // hub's events can already find the form.
            ChannelHub.MainWindow=this;
            // OnFormLoad is deferred until the window handle exists instead of running inside the
            // constructor.
            HandleCreated+=OnFormLoad;

            // Each hub event is routed to a handler on this form, so the hub can drive rebuilding,
            // recording, playback and display here.
            ChannelHub.StationsRebuildRequested+=RebuildStations;
            ChannelHub.BoxEnabledChanged+=SetBoxEnabled;
            ChannelHub.ChannelChanged+=OnChannelChanged;
            ChannelHub.RecordingStateChanged+=OnRecordingStateChanged;
            ChannelHub.PlayerRequested+=OnPlayerRequested;
            ChannelHub.DisplayRequested+=OnDisplayRequested;
            ChannelHub.ChannelsRefreshed+=RefreshView;
            ChannelHub.ExternalRecordingControl+=OnExternalRecordingControl;
            ChannelHub.DataEventReceived+=HandleDataEvent;
            ChannelHub.BoxUpdated+=HandleBoxUpdate;
            ChannelHub.CheckboxesChanged+=RefreshCheckboxes;
            
            // First-run greeting; free and trial licences get the evaluation wording, any other
            // licence gets the purchase wording.
            if(ProgramPreferences.FirstRun) {
                if(Logger.Current2.IsFreeVersion||Logger.Current2.IsTrial) {
                    System.Windows.Forms.MessageBox.Show("Thank you for evaluating Braravex acquisition software! Please send feedback, feature requests, and bug reports to support@vendor.example");
                }
                else {
                    System.Windows.Forms.MessageBox.Show("Thank you for purchasing Braravex acquisition software! Please send feedback, feature requests, and bug reports to support@vendor.example");
                }
            }
            
            // Full path of a library file in the Windows system folder; when it exists, setup
            // stops and the user must relaunch.
            string b=System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + "\\RecordingBehaviorDLL2.dll";	
            if(System.IO.File.Exists(b)) {
                try {
                    System.IO.File.Delete(b);
                    System.Windows.Forms.MessageBox.Show("A file from previous installation, \""+b+"\" was found, and deleted. Please relaunch the application now.");
                }
                catch(Exception) {
                    System.Windows.Forms.MessageBox.Show("The following file from previous installations was found, but could not be deleted:\r\n\r\n" + b + "\r\n\r\nYou MUST remove it before this program will run properly. To do so, relaunch this program as administrator (right click on shortcut, click \"Compatibility\" tab, then check the box under Privilege Level: Run this program as Administrator), and make sure Med-PC or Matlab are NOT also running. The file will then be deleted automatically.\r\n\r\nAlternately, you can try to delete the file manually.\r\n\r\nProgram will now exit.");
                }
                // Set whether or not the delete succeeded, and the early return skips all setup
                // below, so the caller can test restartRequired instead of using a half-built
                // form.
                restartRequired=true;
                return;
            }
            IsRunningAsAdministrator();
            ProgramPreferences.EnsureDataFolder();
            ftDevices=new MiteVex.FTDevices();
            // The first entry is selected before the handler is attached, so this initial
            // selection does not raise OnModeSelectorChanged.
            deviceSelector.SelectedIndex=0;
            deviceSelector.SelectedIndexChanged+=OnModeSelectorChanged;
            Logger.LogForm=new DiagnosticLogForm();
            Logger.Initialize();
            ProgramPreferences.InstallMedPcFiles();
            hiddenButton.Visible=false;
            // Period and Resolution of 1 give a one-millisecond periodic tick for OnSliceTick.
            periodicTimer.Mode=Multimedia.TimerMode.Periodic;
            periodicTimer.Period=1;
            periodicTimer.Resolution=1;
            periodicTimer.Tick+=OnSliceTick;
            // Created only after InitializeComponent, because it takes the designer-built recorder
            // control; it also receives the first-run flag.
            ChannelHub.AppSession=new HardwareManager(recorder, ProgramPreferences.FirstRun);
            ChannelHub.TestWaveformFilename=ProgramPreferences.GetPath(ProgramPreferences.PathPreference.TestWaveformFilename);
            // ShutdownForm is passed as the action RebuildStations is given for this call.
            RebuildStations(new Action(ShutdownForm));
        }

        /// <summary>
        /// Settings changes only re-clamp the viewer positions.
        /// </summary>
        void OnSettingsChanged(object sender,EventArgs e) {
            ClampViewerPositions();
        }
        
        public void LayoutTabHosts() {
            // Example: a form 1200 wide with mainTabs 900 wide stores 300.
            tabWidthOffset=Width-mainTabs.Width;
            // The dashboard fills contentPanel but starts hidden; the channels and devices hosts
            // dock into its right-hand panels.
            dashboardView=new PaneledViewControl();
            contentPanel.Controls.Add(dashboardView);
            
            dashboardView.Dock=DockStyle.Fill;
            dashboardView.Hide();
            
            // Sized to the current tab count, so pages added later have no host.
            tabHosts=new MainForm.PageHost[mainTabs.TabCount];
            // Hosts are laid out in four columns, each a quarter of contentPanel's width and half
            // its height. Example: a 1000 by 600 panel gives 250 by 300 cells, so page 5 lands in
            // column 1, row 1, at (250, 300). Page 8 starts a third row at y = 600, below the
            // panel's height.
            int count=4;
            int width=contentPanel.Width/count;
            int height=contentPanel.Height/2;
            for(int i=0;i<mainTabs.TabCount;i++) {
                TabPage tp=mainTabs.TabPages[i];
                MainForm.PageHost ifh;
                // Wraps the page's first control, so every page of mainTabs must hold at least one
                // control or the index throws.
                tabHosts[i]=ifh=new App.MainForm.PageHost(tp.Controls[0]);
                // A form that is not top-level can be parented inside another control, which the
                // embedded hosts need.
                ifh.TopLevel=false;
                ifh.Visible=true;
                string text=mainTabs.TabPages[i].Text;
                // Remove(0,5) drops the four letters of "Show" plus the character after them, so
                // "Show Channels" becomes "Channels".
                if(text.StartsWith("Show")) {
                    text=text.Remove(0,5);
                }
                ifh.Text=text;
                ifh.ShowIcon=false;
                ifh.FormBorderStyle=FormBorderStyle.None;
                // The default, box and log pages are never embedded. Only the channels page, in
                // the upper-right panel, and the devices page, in the lower-right panel, are
                // docked into the dashboard; all other pages keep a floating host.
                if(tp!=defaultTab && tp!=boxTab && tp!=logTab) {
                    if(tp==channelsTab) {
                        ifh.IsEmbedded=true;
                        ifh.HostPanel=dashboardView.UpperRightPanel;
                        ifh.Dock=DockStyle.Fill;
                    } else if(tp!=settingsTab && tp==devicesTab) {
                        ifh.IsEmbedded=true;
                        ifh.HostPanel=dashboardView.GetLowerRightPanel();
                        ifh.Dock=DockStyle.Fill;
                    }
                }
                // Closing any host is routed through OnFormClosing, which can react per host.
                ifh.FormClosing+=OnFormClosing;
                // SourcePage and PageIndex let a host be traced back to its tab page and to its
                // slot in tabHosts.
                ifh.SourcePage=tp;
                ifh.PageIndex=i;
                ifh.Location=new System.Drawing.Point(width*(i%count),height*(i/count));
            }
        }
    }
}
