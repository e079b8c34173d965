using System.Drawing;
using System.Windows.Forms;

namespace App
{
	internal partial class MainForm
	{
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The hub is static: the window leaves it, so that no event reaches a disposed window.
				ChannelHub.StationsRebuildRequested -= RebuildStations;
				ChannelHub.BoxEnabledChanged -= SetBoxEnabled;
				ChannelHub.ChannelChanged -= OnChannelChanged;
				ChannelHub.RecordingStateChanged -= OnRecordingStateChanged;
				ChannelHub.PlayerRequested -= OnPlayerRequested;
				ChannelHub.DisplayRequested -= OnDisplayRequested;
				ChannelHub.ChannelsRefreshed -= RefreshView;
				ChannelHub.ExternalRecordingControl -= OnExternalRecordingControl;
				ChannelHub.DataEventReceived -= HandleDataEvent;
				ChannelHub.BoxUpdated -= HandleBoxUpdate;
				ChannelHub.CheckboxesChanged -= RefreshCheckboxes;
				if (ChannelHub.MainWindow == this)
					ChannelHub.MainWindow = null;
				periodicTimer.Stop();
				if (components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		static TabPage NewPage(string text, Control content)
		{
			var page = new TabPage(text);
			page.UseVisualStyleBackColor = true;
			if (content != null)
			{
				content.Dock = DockStyle.Fill;
				page.Controls.Add(content);
			}
			return page;
		}

		/// <summary>A vertical splitter: a control strip of fixed width on the left, the grid tabs on the right.</summary>
		static SplitContainer NewViewSplitter(Control strip, Control tabs)
		{
			var splitter = new SplitContainer();
			splitter.FixedPanel = FixedPanel.Panel1;
			splitter.Size = new Size(1000, 600);
			splitter.SplitterDistance = 125;
			if (strip != null)
			{
				strip.Dock = DockStyle.Fill;
				splitter.Panel1.Controls.Add(strip);
			}
			tabs.Dock = DockStyle.Fill;
			splitter.Panel2.Controls.Add(tabs);
			return splitter;
		}

		static ToolStripMenuItem Item(string text, System.EventHandler click)
		{
			var item = new ToolStripMenuItem(text);
			if (click != null)
				item.Click += click;
			return item;
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.SuspendLayout();
			// The size comes first, so that the controls anchored to the right keep their places.
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(1280, 800);

			// Viewers (the ephys controls; their grids go into the tab controls beside them).
			this.recorder = new ControlRasters();
			this.channelView = new ChannelView();
			this.deviceView = new InterspikeControl();
			this.outputView = new FieldPotentialsControl();
			this.debugTabs = new TabControl();
			this.settingsTabs = new TabControl();
			this.channelTabs = new TabControl();
			this.outputTabs = new TabControl();
			this.statusTabs = new TabControl();

			// Overview page: the session grid (with the virtual outputs and a report page) above,
			// the ADC values and one log per station below.
			this.analysisTab = NewPage("Sessions", null);
			this.acquisitionTab = NewPage("Virtual outputs", null);
			this.reportTab = NewPage("Report", null);
			this.mainTabs2 = new TabControl();
			this.mainTabs2.TabPages.AddRange(new TabPage[] { this.analysisTab, this.acquisitionTab, this.reportTab });
			this.valueColumn = new DataGridViewTextBoxColumn();
			this.valueColumn.HeaderText = "Value";
			this.eventGrid = new DataGridView();
			this.eventGrid.AllowUserToAddRows = false;
			this.eventGrid.ReadOnly = true;
			this.eventGrid.RowHeadersVisible = false;
			this.eventGrid.Columns.Add(this.valueColumn);
			this.analysisTabs = new TabControl();
			this.analysisTabs.TabPages.Add(NewPage("Inputs and outputs", this.eventGrid));
			this.mainSplitter = new SplitContainer();
			this.mainSplitter.Orientation = Orientation.Horizontal;
			this.mainSplitter.Size = new Size(1000, 600);
			this.mainSplitter.SplitterDistance = 300;
			this.mainTabs2.Dock = DockStyle.Fill;
			this.analysisTabs.Dock = DockStyle.Fill;
			this.mainSplitter.Panel1.Controls.Add(this.mainTabs2);
			this.mainSplitter.Panel2.Controls.Add(this.analysisTabs);

			this.boxSelector = new TabControl();
			this.eventSplitter = NewViewSplitter(null, this.debugTabs);
			this.settingsSplitter = NewViewSplitter(this.recorder, this.settingsTabs);
			this.channelsSplitter = NewViewSplitter(this.channelView, this.channelTabs);
			this.devicesSplitter = NewViewSplitter(this.deviceView, this.outputTabs);
			this.outputSplitter = NewViewSplitter(this.outputView, this.statusTabs);

			this.defaultTab = NewPage("Overview", this.mainSplitter);
			this.boxTab = NewPage("Stations", this.boxSelector);
			this.logTab = NewPage("Show Spikes", this.eventSplitter);
			this.settingsTab = NewPage("Show Rasters", this.settingsSplitter);
			this.channelsTab = NewPage("Show Clusters", this.channelsSplitter);
			this.devicesTab = NewPage("Show ISI", this.devicesSplitter);
			this.outputTab = NewPage("Show LFP", this.outputSplitter);
			this.mainTabs = new TabControl();
			this.mainTabs.Dock = DockStyle.Fill;
			this.mainTabs.DrawMode = TabDrawMode.OwnerDrawFixed;
			this.mainTabs.TabPages.AddRange(new TabPage[] { this.defaultTab, this.boxTab, this.logTab, this.settingsTab, this.channelsTab, this.devicesTab, this.outputTab });
			this.mainTabs.DrawItem += this.DrawTabHeader;
			this.mainTabs.SelectedIndexChanged += this.RedrawSelectedTab;

			// The main area: the tabs (or the dashboard, or the floating viewers) above, the
			// status text below.
			this.leftSplitter = new SplitContainer();
			this.leftSplitter.Dock = DockStyle.Fill;
			this.leftSplitter.Panel2Collapsed = true;
			this.leftSplitter.Panel1.Controls.Add(this.mainTabs);
			this.leftSplitter.Panel1.Resize += this.OnLayoutResized;
			this.eventLog = new RichTextBox();
			this.eventLog.Dock = DockStyle.Fill;
			this.eventLog.ReadOnly = true;
			this.eventLog.Font = StationDefaults.DisplayFont;
			this.mainContentSplitter = new SplitContainer();
			this.mainContentSplitter.Dock = DockStyle.Fill;
			this.mainContentSplitter.Orientation = Orientation.Horizontal;
			this.mainContentSplitter.FixedPanel = FixedPanel.Panel2;
			this.mainContentSplitter.Size = new Size(1280, 760);
			this.mainContentSplitter.SplitterDistance = 700;
			this.mainContentSplitter.Panel1.Controls.Add(this.leftSplitter);
			this.mainContentSplitter.Panel2.Controls.Add(this.eventLog);

			// Menus.
			this.startMenuItem = Item("Start display", this.StartAcquisition);
			this.stopMenuItem = Item("Stop display", this.StopDisplay);
			this.exportMenuItem = Item("Save DAQ configuration as...", this.SaveConfigFileAs);
			this.sampleRateMenuItem = Item("Basic setup...", (s, e) => ChannelHub.AppSession.ShowDeviceConfig(true));
			this.outputMenuItem = Item("Advanced setup...", (s, e) => ChannelHub.AppSession.ShowDeviceSelection(true, false));
			this.calibrateMenuItem = Item("Channel manager...", (s, e) => ChannelHub.AppSession.ShowConfigurationWindow());
			this.testMenuItem = Item("Diagnostics...", (s, e) => { Logger.LogForm.Show(); Logger.LogForm.BringToFront(); });
			this.helpAboutMenuItem = Item("About...", (s, e) => this.aboutDialog.ShowDialog(this));
			this.exitMenuItem = Item("Exit", this.exitToolStripMenuItem_Click);
			this.removeTabMenuItem = Item("Remove tab", null);
			this.menuSeparator3 = new ToolStripSeparator();
			this.menuSeparator5 = new ToolStripSeparator();
			this.menuSeparator9 = new ToolStripSeparator();
			this.menuSeparator10 = new ToolStripSeparator();
			this.fileMenuItem = new ToolStripMenuItem("&File");
			this.fileMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
				Item("Open DAQ configuration...", this.OpenConfigFile),
				this.exportMenuItem,
				Item("Reset DAQ configuration", this.ResetDaqConfig),
				this.menuSeparator9,
				this.exitMenuItem });
			this.viewMenuItem = new ToolStripMenuItem("&View");
			this.viewMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
				this.startMenuItem,
				this.stopMenuItem,
				this.menuSeparator3,
				Item("Status log", this.ShowLogFromMenu),
				Item("Timing offsets...", this.ShowOffsetEditor) });
			this.toolsMenuItem = new ToolStripMenuItem("&Tools");
			this.toolsMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
				this.sampleRateMenuItem,
				this.outputMenuItem,
				this.calibrateMenuItem,
				this.menuSeparator5,
				Item("USB devices...", this.ShowDeviceInfo),
				this.testMenuItem });
			this.windowMenuItem = new ToolStripMenuItem("&Window");
			this.windowMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
				Item("Session launcher", this.ShowOverlayWindow),
				Item("Script editor", this.ShowDeviceWindow),
				this.menuSeparator10,
				this.removeTabMenuItem });
			var helpMenuItem = new ToolStripMenuItem("&Help");
			helpMenuItem.DropDownItems.Add(Item("Licence...", (s, e) =>
			{
				if (Logger.LicenseStatusForm == null || Logger.LicenseStatusForm.IsDisposed)
					Logger.LicenseStatusForm = new LicenseStatusForm();
				Logger.LicenseStatusForm.Show();
				Logger.LicenseStatusForm.BringToFront();
			}));
			helpMenuItem.DropDownItems.Add(this.helpAboutMenuItem);
			this.mainMenu = new MenuStrip();
			this.mainMenu.Items.AddRange(new ToolStripItem[] { this.fileMenuItem, this.viewMenuItem, this.toolsMenuItem, this.windowMenuItem, helpMenuItem });

			// Tool bar: Start display and Stop display (pauseButton and resumeButton), save config.
			this.startButton = new ToolStripButton("Start");
			this.pauseButton = new ToolStripButton("Start display", null, this.StartAcquisition);
			this.resumeButton = new ToolStripButton("Stop display", null, this.StopDisplay);
			this.resumeButton.Enabled = false;
			this.saveButton = new ToolStripButton("Save configuration", null, this.SaveConfigFileAs);
			this.stopButton = new ToolStripButton("Stop") { Available = false };
			this.clearButton = new ToolStripButton("Clear") { Available = false };
			this.refreshButton = new ToolStripButton("Redraw", null, this.RedrawSelectedTab);
			this.exportButton = new ToolStripButton("Export") { Available = false };
			this.menuSeparator6 = new ToolStripSeparator();
			this.menuSeparator7 = new ToolStripSeparator();
			this.mainToolStrip = new ToolStrip();
			this.mainToolStrip.Items.AddRange(new ToolStripItem[] {
				this.startButton, this.pauseButton, this.resumeButton, this.stopButton, this.menuSeparator6,
				this.saveButton, this.exportButton, this.menuSeparator7, this.refreshButton, this.clearButton });

			// Upper right: the view mode, stay-on-top and raster auto-scroll, and the button that
			// re-arranges floating viewers.
			this.deviceSelector = new ComboBox();
			this.deviceSelector.DropDownStyle = ComboBoxStyle.DropDownList;
			this.deviceSelector.Items.AddRange(new object[] { "Tabbed", "Paneled", "Floating" });
			this.deviceSelector.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			this.deviceSelector.Bounds = new Rectangle(1110, 26, 160, 21);
			this.loopCheckBox = new CheckBox { Text = "On top", Anchor = AnchorStyles.Top | AnchorStyles.Right, Bounds = new Rectangle(1025, 26, 75, 21) };
			this.loopCheckBox.CheckedChanged += this.loopCheckBox_CheckedChanged;
			this.autoScrollCheckBox = new CheckBox { Text = "Auto scroll", Checked = true, Anchor = AnchorStyles.Top | AnchorStyles.Right, Bounds = new Rectangle(925, 26, 95, 21) };
			this.autoScrollCheckBox.CheckedChanged += this.autoScrollCheckBox_CheckedChanged;
			this.hiddenButton = new Button { Text = "Arrange", Anchor = AnchorStyles.Top | AnchorStyles.Right, Bounds = new Rectangle(835, 25, 80, 23) };
			this.hiddenButton.Click += this.OnLayoutResized;
			this.testButton = new Button { Text = "Test", Visible = false };

			// Spike plot menu (Spikes/USV grids).
			this.closeTabMenuItem = Item("Record spikes", this.unitRecordSpikesToolStripMenuItem_Click);
			this.renameTabMenuItem = Item("Don't record spikes on any channel of this box", this.absentMarkerToolStripMenuItem_Click);
			this.moveLeftMenuItem = Item("Record spikes on all channels of this box", this.setRecordAllFilteredSamplesToolStripMenuItem_Click);
			this.moveRightMenuItem = Item("Copy time cursors to other channels", this.CopyTimeCursorToSiblings);
			this.detachMenuItem = Item("Copy threshold to other channels", this.CopyThresholdToSiblings);
			this.menuSeparator1 = new ToolStripSeparator();
			this.showAllMenuItem = Item("Exclude channel", this.ToggleChannelExcluded);
			this.resetMenuItem = Item("Record all filtered samples", null);
			this.resetMenuItem.Enabled = false;
			this.copyMenuItem = Item("Copy", null);
			this.clearLogMenuItem = Item("Clear", null);
			this.copyMenuItem.Available = false;
			this.clearLogMenuItem.Available = false;
			this.tabContextMenu = new ContextMenuStrip(this.components);
			this.tabContextMenu.Items.AddRange(new ToolStripItem[] {
				this.closeTabMenuItem, this.renameTabMenuItem, this.moveLeftMenuItem, this.moveRightMenuItem, this.detachMenuItem,
				this.menuSeparator1, this.showAllMenuItem, this.resetMenuItem, this.copyMenuItem, this.clearLogMenuItem });
			this.tabContextMenu.Opening += this.shapeContextMenu_Opening;

			// Cluster plot menu.
			this.addChannelMenuItem = Item("Delete sort polygon", this.DeleteSelectedSortPolygon);
			this.removeChannelMenuItem = Item("Delete all sort polygons of this unit", this.ClearSortPolygonsForUnit);
			this.menuSeparator4 = new ToolStripSeparator();
			this.propertiesMenuItem = Item("Properties", null);
			this.propertiesMenuItem.Available = false;
			this.channelContextMenu = new ContextMenuStrip(this.components);
			this.channelContextMenu.Items.AddRange(new ToolStripItem[] { this.addChannelMenuItem, this.removeChannelMenuItem, this.menuSeparator4, this.propertiesMenuItem });
			this.channelContextMenu.Opening += this.globalContextMenu_Opening;

			// LFP plot menu.
			this.gridCopyMenuItem = Item("Record LFP", this.ToggleLfpRecording);
			this.menuSeparator2 = new ToolStripSeparator();
			this.menuSeparator8 = new ToolStripSeparator();
			this.gridSortMenuItem = Item("Sort", null);
			this.gridFilterMenuItem = Item("Filter", null);
			this.gridFindMenuItem = Item("Find", null);
			this.gridResizeMenuItem = Item("Resize", null);
			this.gridContextMenu = new ContextMenuStrip(this.components);
			this.gridContextMenu.Items.AddRange(new ToolStripItem[] {
				this.gridCopyMenuItem, this.menuSeparator2, this.gridSortMenuItem, this.gridFilterMenuItem, this.menuSeparator8,
				this.gridFindMenuItem, this.gridResizeMenuItem });
			foreach (ToolStripItem unused in new ToolStripItem[] { this.menuSeparator2, this.gridSortMenuItem, this.gridFilterMenuItem, this.menuSeparator8, this.gridFindMenuItem, this.gridResizeMenuItem })
				unused.Available = false;
			this.gridContextMenu.Opening += this.lfeContextMenu_Opening;

			// The form.
			this.Controls.Add(this.mainContentSplitter);
			this.Controls.Add(this.hiddenButton);
			this.Controls.Add(this.autoScrollCheckBox);
			this.Controls.Add(this.loopCheckBox);
			this.Controls.Add(this.deviceSelector);
			this.Controls.Add(this.testButton);
			this.Controls.Add(this.mainToolStrip);
			this.Controls.Add(this.mainMenu);
			this.mainContentSplitter.BringToFront();
			this.deviceSelector.BringToFront();
			this.loopCheckBox.BringToFront();
			this.autoScrollCheckBox.BringToFront();
			this.hiddenButton.BringToFront();
			this.MainMenuStrip = this.mainMenu;
			this.Name = "MainForm";
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "NeuroPhys";
			this.FormClosing += this.ShutdownOnClose;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
