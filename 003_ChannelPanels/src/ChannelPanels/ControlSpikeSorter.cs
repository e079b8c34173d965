/*
 * A WinForms control for spike sorting: a channel list on the left, cluster plots with two
 * sort-parameter combos in the middle, and an ISI grid above spike waveforms on the right.
 * LoadFile stores the data source, reads headers into the list, builds the three panel grids and
 * subscribes two of them to channel-change events; ClearDisplays removes those subscriptions and
 * drops the grids. Choosing list row k (k ≥ 1) selects trode group k-1, broadcasts it, and
 * ShowChannel scans data if needed before recalculating clusters from the two combo choices.
 * Global EventAggregator events refill the sort options on file load and trigger recalculation and
 * list refreshes; every handler reads the dataSource field that LoadFile sets.
 */
using System.Collections.Generic;
using ClassLibraryShared;
using System.ComponentModel;
using System;
using System.Drawing;
using System.Windows.Forms;
namespace ChannelPanels {
	internal class ControlSpikeSorter : SpikeControlBase {
		#region Fields

		/// <summary>
		/// Spike and cluster grids come back as out parameters in LoadFile; all three grids are
		/// null again after ClearDisplays.
		/// </summary>
		private PanelGrid<SpikeWaveformControl> spikeGrid;
		private PanelGrid<ClusterPlot> clusterGrid;
		private PanelGrid<IsiView> isiGrid;
		/// <summary>
		/// Assigned only in LoadFile, and handlers use it without a null check, so they assume a
		/// load has happened.
		/// </summary>
		private DataStructuresBase dataSource; //data source

		/// <summary>
		/// List row under the last mouse-up, for any button; -1 when no row is hit; the delete-all
		/// menu subtracts one for the prompt row.
		/// </summary>
		private int rightClickedIndex;

		private IContainer components;
		private SplitContainer splitContainerSpikeCluster;
		private SplitContainer splitContainerListAndClusters;
		private ClusterControl controlClusters1;
		/// <summary>
		/// Row 0 is the "Choose channel" prompt, so row k stands for trode group k-1 throughout.
		/// </summary>
		public ListBox ChannelList;
		private SplitContainer splitContainerClusters;
		public ComboBox SecondSortCombo;
		public ComboBox FirstSortCombo;
		private SplitContainer splitContainerSpikeISI;
		private Panel panelISI;
		private SplitContainer splitContainerSpikes;
		private ControlSpikes controlSpikes1;
		private Label label2;
		private ContextMenuStrip contextMenuStripISImenu;
		private ToolStripMenuItem addPointsToThisUnitToolStripMenuItem;
		private ToolStripMenuItem removePointsFromThisUnitToolStripMenuItem;
		private ToolStripMenuItem deleteThisUnitToolStripMenuItem;
		private ContextMenuStrip contextMenuStripChannelList;
		private ToolStripMenuItem deleteAllDataInThisChannelToolStripMenuItem;
		private TextBox textBoxTrodalness;
		private ToolTip toolTipFirstSort = new ToolTip();
		private ToolTip toolTipSecondSort = new ToolTip();
		private ToolTip toolTipChannelList = new ToolTip();
		#endregion
		#region Constructors

		public ControlSpikeSorter() {
			InitializeComponent();
			// Each tooltip is paired with its control and text; ToolTipTargets is assigned before
			// base.InitializeToolTips is called.
			var toolTips = new Dictionary<ToolTip, ToolTipTarget>();
			toolTips.Add(toolTipFirstSort, new ToolTipTarget(FirstSortCombo, "Specifies spike parameter for X-coordinate of dots in clusterplot"));
			toolTips.Add(toolTipSecondSort, new ToolTipTarget(SecondSortCombo, "Specifies spike parameter for Y-coordinate of dots in clusterplot"));
			toolTips.Add(toolTipChannelList, new ToolTipTarget(ChannelList, "List of channels in PLX file. Select a channel to analyze it in plots to the right"));
			this.ToolTipTargets = toolTips;
			base.InitializeToolTips();
			EventAggregator.LoadedPlxFile += OnLoadedPlxFile;
			EventAggregator.ClosedFile += OnClosedFile;
			EventAggregator.RecalculatePCA+= OnRecalculatePca;
			EventAggregator.RecalculateClustersKeepPreviousPCA += RecalculateClustersKeepPca;
			EventAggregator.AddedNewChannels += OnAddedNewChannels;
		}

		#endregion

		#region Methods

		private void OnClosedFile() { //data source is reset, so clear textbox of trodalness count
			textBoxTrodalness.Text = "";
		}
		/// <summary>
		/// Items are cleared first because ApplyTrodalness appends the sort names again; without
		/// this each load would duplicate them. ApplyTrodalness reads the dataSource field, not
		/// this parameter.
		/// </summary>
		private void OnLoadedPlxFile(DataStructuresBase dataSource) { //remove all annoying listings
			FirstSortCombo.Items.Clear();
			SecondSortCombo.Items.Clear();

			ApplyTrodalness();

			//clear this array, which is sometimes used as a placeholder to determine if ahead pass is necesssary
			for (int i = 0; i < ClusterPlot.highlightedSpikes.Length; i++)
				ClusterPlot.highlightedSpikes[i] = null;
		}

		private void ApplyTrodalness() {
			// Only 1, 2 and 4 pass; 0, 3 or 5 show a warning and become 1.
			if (dataSource.CurrentReadHeader.Trodalness < 1 || dataSource.CurrentReadHeader.Trodalness > 4 || dataSource.CurrentReadHeader.Trodalness == 3) {
				MessageBox.Show("Warning: header has unrecognized trodalness value " + dataSource.CurrentReadHeader.Trodalness + ".\r\nWill default to single wire mode.");
				dataSource.CurrentReadHeader.Trodalness = 1;
			}
			// The detect mode then overrides the header value, e.g. a header of 4 becomes 2 in
			// Stereotrodes mode; any other mode keeps the header value.
			switch (EventAggregator.TrodalDetectMode) {
				case EventAggregator.TrodalDetectModeEnum.Stereotrodes:
					dataSource.CurrentReadHeader.Trodalness = 2;
					break;
				case EventAggregator.TrodalDetectModeEnum.Tetrodes:
					dataSource.CurrentReadHeader.Trodalness = 4;
					break;
				case EventAggregator.TrodalDetectModeEnum.Single:
					dataSource.CurrentReadHeader.Trodalness = 1;
					break;
			}

			textBoxTrodalness.Text = dataSource.CurrentReadHeader.Trodalness.ToString();
			// The combos are filled from the dictionary chosen for this trodalness, in its order.
			DataStructuresBase.SelectDictionary(dataSource.CurrentReadHeader.Trodalness);
			foreach (KeyValuePair<DataStructuresBase.SortType, string> sortType in DataStructuresBase.SortTypeDictionary) {
				FirstSortCombo.Items.Add(sortType.Value);
				SecondSortCombo.Items.Add(sortType.Value);
			}
			// Setting SelectedItem raises the combos' SelectedIndexChanged handlers; their
			// recalculation returns early while no channel row is selected, but AutoZoom still
			// runs.
			FirstSortCombo.SelectedItem = DataStructuresBase.SortTypeDictionary[DataStructuresBase.SortType.PeakVoltage];
			SecondSortCombo.SelectedItem = DataStructuresBase.SortTypeDictionary[DataStructuresBase.SortType.MinVoltage];
		}

		/// <summary>
		/// The list is rebuilt with the selection kept so the row stays on the recalculated
		/// channel.
		/// </summary>
		private void OnRecalculatePca(ClassLibraryShared.EphysDataArray.TrodeGroupID trodeGroup) {
			RecalculateClusters(trodeGroup);
			RefreshChannelList(dataSource, true);
		}

		#region API Members

		/// <summary>
		/// Returns false when the headers cannot be read; dataSource has already been replaced by
		/// then, but the grids are left as they were. The ISI grid gets 6 panels in 2 fixed columns
		/// and starts on trode group 0.
		/// </summary>
		public bool LoadFile(DataStructuresBase data, RichTextBox infoBox, string fileName, ClassLibraryShared.FileBase.SelectiveLoadParameters loadParameters) {
			dataSource = data;

			if (!dataSource.ReadDisplayAllHeaders(ChannelList, infoBox, fileName, loadParameters)) {
				return false;
			}
			controlSpikes1.CreateSpikeView(out spikeGrid, dataSource, splitContainerSpikes.Panel1);
			controlClusters1.Initialize(out clusterGrid, dataSource, splitContainerClusters.Panel1);

			isiGrid = new PanelGrid<IsiView>(6, dataSource, contextMenuStripISImenu);
			isiGrid.SetLayoutMode(PanelGrid<IsiView>.LayoutMode.FixedColumns, 2);
			isiGrid.SelectTrodeGroup(new ClassLibraryShared.EphysDataArray.TrodeGroupID(0));
			panelISI.Controls.Clear();
			panelISI.Controls.Add(isiGrid);
			RefreshChannelList(dataSource, false);

			// The spike grid's layout depends on wires per trode, so trodalness is copied before
			// ApplyLayout.
			spikeGrid.State.Trodalness = dataSource.CurrentReadHeader.Trodalness;
			spikeGrid.ApplyLayout();
			// These subscriptions are added each time a load succeeds. ClearDisplays removes them
			// before it sets the grids to null.
			EventAggregator.ChangedSelectedChannel += spikeGrid.SelectTrodeGroup;
			EventAggregator.ChangedSelectedChannel += clusterGrid.SelectTrodeGroup;
			EventAggregator.ChooseNewSelectedChannel += OnChooseNewSelectedChannel;
			return true;
		}

		/// <summary>
		/// Spike and cluster views are refreshed before the list, whose rows and counts are rebuilt
		/// from the header.
		/// </summary>
		public void OnAddedNewChannels() {
			controlSpikes1.RefreshSpikes();
			controlClusters1.RefreshTrodes();
			RefreshChannelList(dataSource);
		}
		/// <summary>
		/// channelIndex is a trode group index; adding one skips the prompt row. With 5 rows,
		/// groups 0 to 3 pass and group 3 selects row 4.
		/// </summary>
		private void OnChooseNewSelectedChannel(int channelIndex) {
			if (channelIndex < 0 || channelIndex + 1 >= ChannelList.Items.Count)
				return;

			channelIndex++;
			// Assigning SelectedIndex raises SelectedIndexChanged, so it is set only when it
			// differs.
			if (channelIndex != ChannelList.SelectedIndex) {
				ChannelList.SelectedIndex = channelIndex;
			}
		}

		/// <summary>
		/// The handlers must be removed while the grid references still exist; after they are set
		/// to null the same delegates can no longer be named. Cluster control focus is reset to
		/// group 0, panel 0.
		/// </summary>
		public void ClearDisplays() {
			splitContainerSpikes.Panel1.Controls.Clear();
			splitContainerClusters.Panel1.Controls.Clear();
			panelISI.Controls.Clear();
			ChannelList.Items.Clear();
			controlClusters1.OnInterspikePanelFocusChanged(new ClassLibraryShared.EphysDataArray.TrodeGroupID(0), 0);
			if (spikeGrid != null)
				EventAggregator.ChangedSelectedChannel -= spikeGrid.SelectTrodeGroup;
			if (clusterGrid != null)
				EventAggregator.ChangedSelectedChannel -= clusterGrid.SelectTrodeGroup;
			EventAggregator.ChooseNewSelectedChannel -= OnChooseNewSelectedChannel;
			spikeGrid = null;
			clusterGrid = null;
			isiGrid = null;
		}

		#endregion

		#region Event Handlers

		private void listBoxAvailableChannels_SelectedIndexChanged(object sender, EventArgs e) {
			// Row 0 is the prompt and -1 means no selection; neither selects a channel.
			if (this.ChannelList.SelectedIndex <= 0)
				return;
			ClassLibraryShared.EphysDataArray.TrodeGroupID channel = new ClassLibraryShared.EphysDataArray.TrodeGroupID(this.ChannelList.SelectedIndex - 1);
			// The ISI focus change is broadcast before the range check, so it is sent even for a
			// rejected row.
			EventAggregator.OnChangedInterspikePanelFocus(channel, isiGrid.State.FocusedPanelIndex);
			// Group index times wires per trode must fall inside the spike panels: tetrode group 3
			// gives 12, rejected when there are 12 panels.
			if (channel.TrodalGroupIndex * dataSource.CurrentReadHeader.Trodalness >= spikeGrid.Panels.Length) {
				MessageBox.Show("This channel is outside of allowable range.  Will not display.");
				return;
			}
			EventAggregator.OnChangedSelectedChannel(channel);
			isiGrid.State.SelectedTrodeGroup = channel;
			ShowChannel(channel);
		}
		#endregion

		#endregion
		/// <summary>
		/// Builds one row per trode, not per wire. With 16 wires at trodalness 4, the loop visits
		/// wires 0, 4, 8 and 12 and writes rows 1 to 4. Existing rows are overwritten in place and
		/// missing ones appended; rows beyond the new count stay. Each label uses the ChannelID of
		/// the group's first wire.
		/// </summary>
		public void RefreshChannelList(DataStructuresBase dataSource, bool keepSelection = false) {
			if (ChannelList == null)
				return;
			int previousSelection = 0;
			if (keepSelection) {
				previousSelection = ChannelList.SelectedIndex;
			}
			// The prompt row is added only to an empty list, so refreshes keep it at row 0.
			if (ChannelList.Items.Count == 0) {
				ChannelList.Items.Add("Choose channel to analyze");
			}

			int wiresPerTrode = 1;
			string channelLabel = "";
			switch (dataSource.CurrentReadHeader.Trodalness) {
				case 2:
					channelLabel = "Stereotrode channel";
					wiresPerTrode = 2;
					break;
				case 4:
					channelLabel = "Tetrode channel";
					wiresPerTrode = 4;
					break;
				default:
					channelLabel = "Single channel";
					break;
			}

			int listIndex = 0;
			for (int wireIndex = 0; wireIndex < dataSource.CurrentReadHeader.NumSpikeChannels; wireIndex++) {
				listIndex++; //to accommodate working with multiple 'channels' represented by a single wireNumber for tetrode and stereotrode channels
				int channelId = dataSource.SpikeHeaderArray[wireIndex].ChannelID;

				string itemText = channelLabel + " " + dataSource.SpikeHeaderArray[wireIndex].ChannelID +
															", (" + dataSource.CurrentReadHeader.GetTotalSpikeCount(channelId).ToString("N0") + " waveforms)";
				if (ChannelList.Items.Count > listIndex)
					ChannelList.Items[listIndex] = itemText;
				else
					ChannelList.Items.Add(itemText);

				// Together with the loop's own increment this advances by one whole trode.
				wireIndex += (wiresPerTrode - 1);
			}
			// The old selection is restored only when asked for and still in range.
			if (keepSelection && previousSelection < ChannelList.Items.Count)
				ChannelList.SelectedIndex = previousSelection;
		}

		/// <summary>
		/// Stops with no DataArray or a group past TrodeArray. If the group's first wire has no
		/// stored waveforms, a single-channel scan runs with the list disabled so no other channel
		/// can be chosen meanwhile.
		/// </summary>
		private void ShowChannel(ClassLibraryShared.EphysDataArray.TrodeGroupID trodeGroup) { //call this when the user selects a new channel from the list of BRB header channels
			if (dataSource.DataArray == null)
				return;
			if (trodeGroup.TrodalGroupIndex >= dataSource.DataArray.TrodeArray.Length) {
				MessageBox.Show("This is not a spike channel, will not display");
				return;
			}
			if (!dataSource.DataArray.TrodeArray[trodeGroup.TrodalGroupIndex].WireList[0].HaveStoredSpikeWaveforms) {
				ChannelList.Enabled = false; //hack to stop the user from trying to select new channels during a 2nd full mwl scan
				dataSource.ScanData(false, false, false, false, DataStructuresBase.ScanMode.SingleChannel_SkipStoringLooseSpikes, trodeGroup);
				ChannelList.Enabled = true;
			}
			// Checked after the scan, so the scan may run even when the group then has no spike
			// panel.
			if (trodeGroup.TrodalGroupIndex >= spikeGrid.Panels.Length) {
				MessageBox.Show("No spikes for this channel.  Display will continue to show last selected channel.");
				return;
			}
			RecalculateClusters(trodeGroup);
		}

		/// <summary>
		/// With no group given, it is taken from the list selection, returning on the prompt or no
		/// selection. It differs from RecalculateClustersKeepPca only in passing true as the second
		/// argument. Combo texts are mapped back to sort types by name, and all visible plots are
		/// refreshed afterwards.
		/// </summary>
		public void RecalculateClusters(ClassLibraryShared.EphysDataArray.TrodeGroupID trodeGroup = null) {
			if (trodeGroup == null) {
				if (this.ChannelList.SelectedIndex <= 0)
					return;
				trodeGroup = new ClassLibraryShared.EphysDataArray.TrodeGroupID(this.ChannelList.SelectedIndex - 1);
			}
			ChannelList.Enabled = false;
			dataSource.DataArray.RecalculateClusters(trodeGroup, true, DataStructuresBase.GetSortTypeByName((string)FirstSortCombo.SelectedItem), DataStructuresBase.GetSortTypeByName((string)SecondSortCombo.SelectedItem), PreferenceStore.GetBooleanPreference(PreferenceStore.PreferenceBoolean.UseAllWAveformsPCA));
			ChannelList.Enabled = true;
			EventAggregator.TriggerRefreshVisiblePlots();
		}
		/// <summary>
		/// Always works from the list selection; passes false as the second argument.
		/// </summary>
		public void RecalculateClustersKeepPca() { //the user will need to manually recalculate pca for any adjusted channels to be set
			if (ChannelList.SelectedIndex <= 0)
				return;

			ClassLibraryShared.EphysDataArray.TrodeGroupID trodeGroup = new ClassLibraryShared.EphysDataArray.TrodeGroupID(this.ChannelList.SelectedIndex - 1);

			ChannelList.Enabled = false;
			dataSource.DataArray.RecalculateClusters(trodeGroup, false, DataStructuresBase.GetSortTypeByName((string)FirstSortCombo.SelectedItem), DataStructuresBase.GetSortTypeByName((string)SecondSortCombo.SelectedItem), PreferenceStore.GetBooleanPreference(PreferenceStore.PreferenceBoolean.UseAllWAveformsPCA));
			ChannelList.Enabled = true;
			EventAggregator.TriggerRefreshVisiblePlots();
		}

		/// <summary>
		/// A preference chooses between the two recalculation paths. DoEvents processes pending
		/// window messages, such as repaints from the refresh, before AutoZoom runs.
		/// </summary>
		private void comboBoxSortType1_SelectedIndexChanged(object sender, EventArgs e) {
			if (PreferenceStore.GetBooleanPreference(PreferenceStore.PreferenceBoolean.AutomaticallyRecalculcatePCA))
				RecalculateClusters(); //will recalculate-pca by default
			else
				RecalculateClustersKeepPca();
			Application.DoEvents();
			controlClusters1.AutoZoom();
		}

		/// <summary>
		/// Same flow as the first combo.
		/// </summary>
		private void comboBoxSortType2_SelectedIndexChanged(object sender, EventArgs e) {
			if (PreferenceStore.GetBooleanPreference(PreferenceStore.PreferenceBoolean.AutomaticallyRecalculcatePCA))
				RecalculateClusters();
			else
				RecalculateClustersKeepPca();
			Application.DoEvents();
			controlClusters1.AutoZoom();
		}

		private void recalculateClusters_Click(object sender, EventArgs e) {
			RecalculateClusters();
		}
		private void redrawClusters_Click(object sender, EventArgs e) {
			// clusterGrid exists only between LoadFile and ClearDisplays.
			clusterGrid.UpdateMouseStatus(EventAggregator.UpdateType.FullRedraw);
		}
		/// <summary>
		/// The ISI context menu items forward their action to the cluster grid.
		/// </summary>
		private void addPointsToThisUnitToolStripMenuItem_Click(object sender, EventArgs e) {
			clusterGrid.UpdateMouseStatus(EventAggregator.UpdateType.AddPointsFromISImenu);
		}
		private void removePointsFromThisUnitToolStripMenuItem_Click(object sender, EventArgs e) {
			clusterGrid.UpdateMouseStatus(EventAggregator.UpdateType.RemovePointsFromISImenu);
		}
		private void deleteThisUnitToolStripMenuItem_Click(object sender, EventArgs e) {
			controlClusters1.DeleteUnit(); //deletes selected unit
		}
		private void deleteAllDataInThisChannelToolStripMenuItem_Click(object sender, EventArgs e) {
			// The guard looks at the selected row, but the deletion uses the last clicked row,
			// minus one for the prompt.
			if (ChannelList.SelectedIndex < 0)
				return;

			controlClusters1.DeleteChannelSpikes(rightClickedIndex - 1);
		}

		/// <summary>
		/// The row is recorded on every button. On a right-click, the prompt row or empty space
		/// returns; otherwise row times trodalness gives the group's first wire, e.g. tetrode row 3
		/// → group 2 → wire 8, whose channel ID and name label the menu.
		/// </summary>
		private void listBoxAvailableChannels_MouseUp(object sender, MouseEventArgs e) { //show clear all wires on this channel menu
			Point clickPoint = new Point(e.X, e.Y);
			rightClickedIndex = ChannelList.IndexFromPoint(e.X, e.Y);
			if (e.Button == MouseButtons.Right) {
				int channelItem = rightClickedIndex - 1; //first item is which libbox displays
				if (channelItem < 0) return;
				int wireItem = channelItem * dataSource.CurrentReadHeader.Trodalness;

				deleteAllDataInThisChannelToolStripMenuItem.Text = "Delete all spike data in channel " + dataSource.GetChannelIDfromIndex(wireItem).ToString() + " \"" + dataSource.SpikeHeaderArray[wireItem].Name + "\"";

				contextMenuStripChannelList.Show(ChannelList, clickPoint);
			}
		}

		private void controlClusters1_Load(object sender, EventArgs e) {
		}
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Layout: the outer split holds the list/cluster split on the left and the ISI panel above
		/// the spike split on the right. LoadFile fills splitContainerClusters.Panel1 and
		/// splitContainerSpikes.Panel1 with grids, and the list and combo events are wired here.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.splitContainerSpikeCluster = new System.Windows.Forms.SplitContainer();
			this.splitContainerListAndClusters = new System.Windows.Forms.SplitContainer();
			this.ChannelList = new System.Windows.Forms.ListBox();
			this.splitContainerClusters = new System.Windows.Forms.SplitContainer();
			this.textBoxTrodalness = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.controlClusters1 = new ClusterControl();
			this.SecondSortCombo = new System.Windows.Forms.ComboBox();
			this.FirstSortCombo = new System.Windows.Forms.ComboBox();
			this.splitContainerSpikeISI = new System.Windows.Forms.SplitContainer();
			this.panelISI = new System.Windows.Forms.Panel();
			this.splitContainerSpikes = new System.Windows.Forms.SplitContainer();
			this.controlSpikes1 = new ControlSpikes();
			this.contextMenuStripISImenu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.addPointsToThisUnitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.removePointsFromThisUnitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.deleteThisUnitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.contextMenuStripChannelList = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.deleteAllDataInThisChannelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			((System.ComponentModel.ISupportInitialize)(this.splitContainerSpikeCluster)).BeginInit();
			this.splitContainerSpikeCluster.Panel1.SuspendLayout();
			this.splitContainerSpikeCluster.Panel2.SuspendLayout();
			this.splitContainerSpikeCluster.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainerListAndClusters)).BeginInit();
			this.splitContainerListAndClusters.Panel1.SuspendLayout();
			this.splitContainerListAndClusters.Panel2.SuspendLayout();
			this.splitContainerListAndClusters.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainerClusters)).BeginInit();
			this.splitContainerClusters.Panel2.SuspendLayout();
			this.splitContainerClusters.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainerSpikeISI)).BeginInit();
			this.splitContainerSpikeISI.Panel1.SuspendLayout();
			this.splitContainerSpikeISI.Panel2.SuspendLayout();
			this.splitContainerSpikeISI.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainerSpikes)).BeginInit();
			this.splitContainerSpikes.Panel2.SuspendLayout();
			this.splitContainerSpikes.SuspendLayout();
			this.contextMenuStripISImenu.SuspendLayout();
			this.contextMenuStripChannelList.SuspendLayout();
			this.SuspendLayout();
			// 
			// splitContainerSpikeCluster
			// 
			this.splitContainerSpikeCluster.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.splitContainerSpikeCluster.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainerSpikeCluster.Location = new System.Drawing.Point(0, 0);
			this.splitContainerSpikeCluster.Name = "splitContainerSpikeCluster";
			// 
			// splitContainerSpikeCluster.Panel1
			// 
			this.splitContainerSpikeCluster.Panel1.Controls.Add(this.splitContainerListAndClusters);
			this.splitContainerSpikeCluster.Panel1MinSize = 165;
			// 
			// splitContainerSpikeCluster.Panel2
			// 
			this.splitContainerSpikeCluster.Panel2.Controls.Add(this.splitContainerSpikeISI);
			this.splitContainerSpikeCluster.Size = new System.Drawing.Size(1003, 741);
			this.splitContainerSpikeCluster.SplitterDistance = 744;
			this.splitContainerSpikeCluster.TabIndex = 1;
			// 
			// splitContainerListAndClusters
			// 
			this.splitContainerListAndClusters.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.splitContainerListAndClusters.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainerListAndClusters.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
			this.splitContainerListAndClusters.Location = new System.Drawing.Point(0, 0);
			this.splitContainerListAndClusters.Name = "splitContainerListAndClusters";
			// 
			// splitContainerListAndClusters.Panel1
			// 
			this.splitContainerListAndClusters.Panel1.Controls.Add(this.ChannelList);
			this.splitContainerListAndClusters.Panel1MinSize = 65;
			// 
			// splitContainerListAndClusters.Panel2
			// 
			this.splitContainerListAndClusters.Panel2.Controls.Add(this.splitContainerClusters);
			this.splitContainerListAndClusters.Size = new System.Drawing.Size(744, 741);
			this.splitContainerListAndClusters.SplitterDistance = 159;
			this.splitContainerListAndClusters.TabIndex = 0;
			// 
			// listBoxAvailableChannels
			// 
			this.ChannelList.Dock = System.Windows.Forms.DockStyle.Fill;
			this.ChannelList.FormattingEnabled = true;
			this.ChannelList.Location = new System.Drawing.Point(0, 0);
			this.ChannelList.Name = "listBoxAvailableChannels";
			this.ChannelList.Size = new System.Drawing.Size(155, 737);
			this.ChannelList.TabIndex = 4;
			this.ChannelList.SelectedIndexChanged += new System.EventHandler(this.listBoxAvailableChannels_SelectedIndexChanged);
			this.ChannelList.MouseUp += new System.Windows.Forms.MouseEventHandler(this.listBoxAvailableChannels_MouseUp);
			// 
			// splitContainerClusters
			// 
			this.splitContainerClusters.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainerClusters.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
			this.splitContainerClusters.IsSplitterFixed = true;
			this.splitContainerClusters.Location = new System.Drawing.Point(0, 0);
			this.splitContainerClusters.Name = "splitContainerClusters";
			// 
			// splitContainerClusters.Panel2
			// 
			this.splitContainerClusters.Panel2.Controls.Add(this.textBoxTrodalness);
			this.splitContainerClusters.Panel2.Controls.Add(this.label2);
			this.splitContainerClusters.Panel2.Controls.Add(this.controlClusters1);
			this.splitContainerClusters.Panel2.Controls.Add(this.SecondSortCombo);
			this.splitContainerClusters.Panel2.Controls.Add(this.FirstSortCombo);
			this.splitContainerClusters.Size = new System.Drawing.Size(577, 737);
			this.splitContainerClusters.SplitterDistance = 455;
			this.splitContainerClusters.TabIndex = 1;
			// 
			// textBoxTrodalness
			// 
			this.textBoxTrodalness.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			            | System.Windows.Forms.AnchorStyles.Right)));
			this.textBoxTrodalness.Location = new System.Drawing.Point(68, 57);
			this.textBoxTrodalness.Name = "textBoxTrodalness";
			this.textBoxTrodalness.Size = new System.Drawing.Size(46, 20);
			this.textBoxTrodalness.TabIndex = 21;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(3, 57);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(62, 13);
			this.label2.TabIndex = 20;
			this.label2.Text = "Trodalness:";
			// 
			// controlClusters1
			// 
			this.controlClusters1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			            | System.Windows.Forms.AnchorStyles.Left) 
			            | System.Windows.Forms.AnchorStyles.Right)));
			this.controlClusters1.Location = new System.Drawing.Point(1, 100);
			this.controlClusters1.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
			this.controlClusters1.MinimumSize = new System.Drawing.Size(53, 0);
			this.controlClusters1.Name = "controlClusters1";
			this.controlClusters1.Size = new System.Drawing.Size(114, 634);
			this.controlClusters1.TabIndex = 0;
			this.controlClusters1.Load += new System.EventHandler(this.controlClusters1_Load);
			// 
			// comboBoxSortType2
			// 
			this.SecondSortCombo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			            | System.Windows.Forms.AnchorStyles.Right)));
			this.SecondSortCombo.FormattingEnabled = true;
			this.SecondSortCombo.Location = new System.Drawing.Point(1, 30);
			this.SecondSortCombo.Name = "comboBoxSortType2";
			this.SecondSortCombo.Size = new System.Drawing.Size(113, 21);
			this.SecondSortCombo.TabIndex = 6;
			this.SecondSortCombo.Text = "Second sort factor";
			this.SecondSortCombo.SelectedIndexChanged += new System.EventHandler(this.comboBoxSortType2_SelectedIndexChanged);
			// 
			// comboBoxSortType1
			// 
			this.FirstSortCombo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			            | System.Windows.Forms.AnchorStyles.Right)));
			this.FirstSortCombo.FormattingEnabled = true;
			this.FirstSortCombo.Location = new System.Drawing.Point(1, 3);
			this.FirstSortCombo.Name = "comboBoxSortType1";
			this.FirstSortCombo.Size = new System.Drawing.Size(113, 21);
			this.FirstSortCombo.TabIndex = 5;
			this.FirstSortCombo.Text = "First sort factor";
			this.FirstSortCombo.SelectedIndexChanged += new System.EventHandler(this.comboBoxSortType1_SelectedIndexChanged);
			// 
			// splitContainerSpikeISI
			// 
			this.splitContainerSpikeISI.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.splitContainerSpikeISI.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainerSpikeISI.Location = new System.Drawing.Point(0, 0);
			this.splitContainerSpikeISI.Name = "splitContainerSpikeISI";
			this.splitContainerSpikeISI.Orientation = System.Windows.Forms.Orientation.Horizontal;
			// 
			// splitContainerSpikeISI.Panel1
			// 
			this.splitContainerSpikeISI.Panel1.Controls.Add(this.panelISI);
			// 
			// splitContainerSpikeISI.Panel2
			// 
			this.splitContainerSpikeISI.Panel2.Controls.Add(this.splitContainerSpikes);
			this.splitContainerSpikeISI.Size = new System.Drawing.Size(255, 741);
			this.splitContainerSpikeISI.SplitterDistance = 355;
			this.splitContainerSpikeISI.TabIndex = 0;
			// 
			// panelISI
			// 
			this.panelISI.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelISI.Location = new System.Drawing.Point(0, 0);
			this.panelISI.Name = "panelISI";
			this.panelISI.Size = new System.Drawing.Size(251, 351);
			this.panelISI.TabIndex = 0;
			// 
			// splitContainerSpikes
			// 
			this.splitContainerSpikes.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainerSpikes.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
			this.splitContainerSpikes.Location = new System.Drawing.Point(0, 0);
			this.splitContainerSpikes.Name = "splitContainerSpikes";
			this.splitContainerSpikes.Panel1MinSize = 120;
			// 
			// splitContainerSpikes.Panel2
			// 
			this.splitContainerSpikes.Panel2.Controls.Add(this.controlSpikes1);
			this.splitContainerSpikes.Panel2MinSize = 75;
			this.splitContainerSpikes.Size = new System.Drawing.Size(251, 378);
			this.splitContainerSpikes.SplitterDistance = 152;
			this.splitContainerSpikes.TabIndex = 0;
			// 
			// controlSpikes1
			// 
			this.controlSpikes1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.controlSpikes1.Location = new System.Drawing.Point(0, 0);
			this.controlSpikes1.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
			this.controlSpikes1.MinimumSize = new System.Drawing.Size(53, 0);
			this.controlSpikes1.Name = "controlSpikes1";
			this.controlSpikes1.Size = new System.Drawing.Size(95, 378);
			this.controlSpikes1.TabIndex = 5;
			// 
			// contextMenuStripISImenu
			// 
			this.contextMenuStripISImenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.addPointsToThisUnitToolStripMenuItem,
            this.removePointsFromThisUnitToolStripMenuItem,
            this.deleteThisUnitToolStripMenuItem});
			this.contextMenuStripISImenu.Name = "contextMenuStripISImenu";
			this.contextMenuStripISImenu.Size = new System.Drawing.Size(293, 70);
			// 
			// addPointsToThisUnitToolStripMenuItem
			// 
			this.addPointsToThisUnitToolStripMenuItem.Name = "addPointsToThisUnitToolStripMenuItem";
			this.addPointsToThisUnitToolStripMenuItem.Size = new System.Drawing.Size(292, 22);
			this.addPointsToThisUnitToolStripMenuItem.Text = "Add points to this unit";
			this.addPointsToThisUnitToolStripMenuItem.Click += new System.EventHandler(this.addPointsToThisUnitToolStripMenuItem_Click);
			// 
			// removePointsFromThisUnitToolStripMenuItem
			// 
			this.removePointsFromThisUnitToolStripMenuItem.Name = "removePointsFromThisUnitToolStripMenuItem";
			this.removePointsFromThisUnitToolStripMenuItem.Size = new System.Drawing.Size(292, 22);
			this.removePointsFromThisUnitToolStripMenuItem.Text = "Remove points from this unit";
			this.removePointsFromThisUnitToolStripMenuItem.Click += new System.EventHandler(this.removePointsFromThisUnitToolStripMenuItem_Click);
			// 
			// deleteThisUnitToolStripMenuItem
			// 
			this.deleteThisUnitToolStripMenuItem.Name = "deleteThisUnitToolStripMenuItem";
			this.deleteThisUnitToolStripMenuItem.Size = new System.Drawing.Size(292, 22);
			this.deleteThisUnitToolStripMenuItem.Text = "Delete this unit (revert to unsorted status)";
			this.deleteThisUnitToolStripMenuItem.Click += new System.EventHandler(this.deleteThisUnitToolStripMenuItem_Click);
			// 
			// contextMenuStripChannelList
			// 
			this.contextMenuStripChannelList.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.deleteAllDataInThisChannelToolStripMenuItem});
			this.contextMenuStripChannelList.Name = "contextMenuStripChannelList";
			this.contextMenuStripChannelList.Size = new System.Drawing.Size(229, 26);
			// 
			// deleteAllDataInThisChannelToolStripMenuItem
			// 
			this.deleteAllDataInThisChannelToolStripMenuItem.Name = "deleteAllDataInThisChannelToolStripMenuItem";
			this.deleteAllDataInThisChannelToolStripMenuItem.Size = new System.Drawing.Size(228, 22);
			this.deleteAllDataInThisChannelToolStripMenuItem.Text = "Delete all data in this channel";
			this.deleteAllDataInThisChannelToolStripMenuItem.Click += new System.EventHandler(this.deleteAllDataInThisChannelToolStripMenuItem_Click);
			// 
			// ControlSpikeSorter
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.splitContainerSpikeCluster);
			this.Name = "ControlSpikeSorter";
			this.Size = new System.Drawing.Size(1003, 741);
			this.splitContainerSpikeCluster.Panel1.ResumeLayout(false);
			this.splitContainerSpikeCluster.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainerSpikeCluster)).EndInit();
			this.splitContainerSpikeCluster.ResumeLayout(false);
			this.splitContainerListAndClusters.Panel1.ResumeLayout(false);
			this.splitContainerListAndClusters.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainerListAndClusters)).EndInit();
			this.splitContainerListAndClusters.ResumeLayout(false);
			this.splitContainerClusters.Panel2.ResumeLayout(false);
			this.splitContainerClusters.Panel2.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainerClusters)).EndInit();
			this.splitContainerClusters.ResumeLayout(false);
			this.splitContainerSpikeISI.Panel1.ResumeLayout(false);
			this.splitContainerSpikeISI.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainerSpikeISI)).EndInit();
			this.splitContainerSpikeISI.ResumeLayout(false);
			this.splitContainerSpikes.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainerSpikes)).EndInit();
			this.splitContainerSpikes.ResumeLayout(false);
			this.contextMenuStripISImenu.ResumeLayout(false);
			this.contextMenuStripChannelList.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
