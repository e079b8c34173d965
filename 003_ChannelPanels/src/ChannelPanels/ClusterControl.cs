/*
 * Provides the side panel of buttons and a zoom box that drives a grid of cluster plots, one panel
 * per trodal group. Initialize builds the grid, puts it in the host area and must run before
 * handlers that use the grid. Add, remove and invalidate only switch the grid's mouse mode, so the
 * user's next selection in a plot does the work. Revalidate, delete channel and delete unit call
 * ReclassifyAndUpdateHeaderCounts on the data file directly and then raise EventAggregator refresh
 * events. Zoom and pan state lives in panelGrid.State and is read and written by the zoom
 * handlers.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using ClassLibraryShared;

#endregion

namespace ChannelPanels
{
  /// <summary>
  /// Relies on members inherited from ZoomablePlotControl, among them panelGrid,
  /// tooltipsAndControls, zoomAffectsBothDimensions and the magnification setters.
  /// </summary>
  internal class ClusterControl : ZoomablePlotControl
  {
    /// <summary>
    /// Host container passed to Initialize; its children are replaced by either the grid or a "No
    /// spikes in this file" label, and RefreshTrodes swaps the grid in later.
    /// </summary>
    Control controlArea;

    private IContainer components = null;
    public System.Windows.Forms.TextBox statusTextBox;
    private System.Windows.Forms.Label labelZoom;
    private System.Windows.Forms.Button buttonAdd;
    private System.Windows.Forms.Button buttonRemove;
    private System.Windows.Forms.Button buttonResetMagnification;
    public System.Windows.Forms.CheckBox useTimeRangeCheckBox;
    private System.Windows.Forms.Button buttonRecalculate;
    private System.Windows.Forms.Button buttonZoomOut;
    private System.Windows.Forms.Button buttonZoomIn;
    private System.Windows.Forms.Button buttonDeleteWire;
    private System.Windows.Forms.TextBox textBoxZoom;
    private System.Windows.Forms.Button buttonInvalidate;
    private System.Windows.Forms.Button buttonRevalidate;
    private System.Windows.Forms.Button buttonDeleteUnit;
    /// <summary>
    /// Each tooltip is paired with one control and its help text in the constructor's map.
    /// </summary>
    ToolTip tooltipShowInRange = new System.Windows.Forms.ToolTip();
    ToolTip tooltipAdd = new System.Windows.Forms.ToolTip();
    ToolTip tooltipRemove = new System.Windows.Forms.ToolTip();
    ToolTip tooltipDeleteWire = new System.Windows.Forms.ToolTip();
    ToolTip tooltipRecalculate = new System.Windows.Forms.ToolTip();
    ToolTip tooltipInvalidate = new System.Windows.Forms.ToolTip();
    ToolTip tooltipRevalidate = new System.Windows.Forms.ToolTip();
    ToolTip tooltipDeleteUnit = new System.Windows.Forms.ToolTip();
    
    public ClusterControl()
    {
      InitializeComponent();

      // The map is filled before InitializeToolTips runs, because that call takes no arguments.
      tooltipsAndControls = new Dictionary<ToolTip, SpikeControlBase.ToolTipTarget>{
                {tooltipShowInRange, new SpikeControlBase.ToolTipTarget(useTimeRangeCheckBox,
                        "If checked, clusterplot will only display items within time range indicated by red bar below. (Otherwise, will show points for entire file)")},
                {tooltipAdd, new SpikeControlBase.ToolTipTarget(buttonAdd,
                        "After clicking this button, select points or waveforms to added to the sort unit selected in the ISI histograms (top-right).")},
                {tooltipRemove, new SpikeControlBase.ToolTipTarget(buttonRemove,
                        "After clicking this button, select points or waveforms to be REMOVED from the sort unit (they will return to the unsorted pool).")},
                {tooltipDeleteWire, new SpikeControlBase.ToolTipTarget(buttonDeleteWire,
                        "Removes all data from this channel.")},
                {tooltipRecalculate, new SpikeControlBase.ToolTipTarget(buttonRecalculate,
                        "Recalculate principal components analysis for all non-invalidated spikes in this channel")},
                {tooltipInvalidate, new SpikeControlBase.ToolTipTarget(buttonInvalidate,
                        "After clicking this button, select points or waveforms to invalidate")},
                {tooltipRevalidate, new SpikeControlBase.ToolTipTarget(buttonRevalidate,
                        "Revalidates all waveforms in this channel")},
                {tooltipDeleteUnit, new SpikeControlBase.ToolTipTarget(buttonDeleteUnit,
                        "Delete selected unit (will revert to unsorted status)")}
            };
      InitializeToolTips();

      // The static event keeps a reference to this instance, so focus changes in any interspike
      // panel relabel these buttons.
      ClassLibraryShared.EventAggregator.ChangedInterspikePanelFocus += OnInterspikePanelFocusChanged;
      zoomAffectsBothDimensions = true;
    }
    /// <summary>
    /// Largest zoom factor allowed
    /// </summary>
    protected override double MaximumZoom
    {
      get
      {
        // Together with MinimumZoom, this allows zoom factors from 2^-1 to 2^10.
        return 1024;
      }
    }
    /// <summary>
    /// Smallest zoom factor allowed
    /// </summary>
    protected override double MinimumZoom
    {
      get
      {
        return 0.5;
      }
    }


    public void OnInterspikePanelFocusChanged(EphysDataArray.TrodeGroupID fpChannel, int fpSortUnit)
    {     
      // The Add label uses the raw argument, so it is set before a negative unit is replaced by
      // the globally selected one.
      string s = DataStructuresBase.GetUnitName(fpSortUnit, true);
      this.buttonAdd.Text = "Add to "+s;
      // A negative unit means "use the current selection". If the selection is also negative,
      // neither branch below runs and the Remove and Delete labels keep their old text.
      if (fpSortUnit < 0)
      {
        fpSortUnit = EventAggregator.SelectedInterspikePanel;
      }
      if (fpSortUnit > 0)
      {
        s = DataStructuresBase.GetUnitName(fpSortUnit, false);
        this.buttonRemove.Text = "Remove from "+s;
        this.buttonDeleteUnit.Text = "Delete unit "+s;
      }
      else if (fpSortUnit == 0)
      {
        this.buttonRemove.Text = "Remove points";
        this.buttonDeleteUnit.Text = "Delete unit";
      }
      

      // A null channel or a negative index falls back to the grid's selected wire.
      int wireNumber = -1;
      if (fpChannel == null || fpChannel.TrodalGroupIndex < 0) wireNumber = panelGrid.State.SelectedWireNumber;
      else wireNumber = fpChannel.TrodalGroupIndex;

      EphysDataArray.TrodalGroup trodalGroup = null;
      if (panelGrid != null)
      {
        if (panelGrid.State.BKDataFile.DataArray != null)
        {
          if (panelGrid.State.BKDataFile.DataArray.TrodeArray != null)
          {
            // Both bounds are checked here, so a negative wireNumber leaves trodalGroup null.
            if (wireNumber >= 0 && panelGrid.State.BKDataFile.DataArray.TrodeArray.Length > wireNumber)
            {
              trodalGroup = panelGrid.State.BKDataFile.DataArray.TrodeArray[wireNumber];
            }
          }
        }
      }

      // Enabled only for a real sort unit (above 0) with counted spikes on the group's first wire.
      // For example, unit 2 with 15 counted spikes on WireList[0] enables both buttons, while unit
      // 0 never does.
      this.buttonDeleteUnit.Enabled = buttonRemove.Enabled =
        fpSortUnit > 0 && trodalGroup!=null && trodalGroup.WireList[0].NumCountedSpikes[fpSortUnit] > 0;
    }

    public void Initialize(out PanelGrid<ClusterPlot> fpPanelGrid, DataStructuresBase fpDataFile, Control fpControlArea)
    {
      // The grid is stored in both the field and the out parameter, so the caller shares the same
      // instance.
      fpPanelGrid = panelGrid = new PanelGrid<ClusterPlot>(fpDataFile.DataArray.GetNumTrodes(), fpDataFile, null, null, true);
            this.controlArea = fpControlArea;
      panelGrid.HandleSelectedPanelEvent(ChannelPanel.ClickAction.Select);
      // The overall scale is two raised to the header's wideband scale factor bits; for example, 3
      // bits gives a scale of 8.
      SetOverallMagnificationScale((float)Math.Pow(2, fpDataFile.CurrentReadHeader.WidebandScaleFactorBits));
      // Sets the Remove and Delete buttons to their generic labels by reporting group 0, unit 0.
      OnInterspikePanelFocusChanged(new EphysDataArray.TrodeGroupID(0), 0);
      if (panelGrid.Panels.Length > 0)
      {
        panelGrid.Panels[0].SetHostForm(this);
      }
      // If there are no panels, a label takes the place of the grid so the area is not left blank.
      controlArea.Controls.Clear();
      if (panelGrid.Panels.Length > 0)
      {
        controlArea.Controls.Add(panelGrid);
      }
      else
      {
        Label l = new Label();
        l.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSerif, 20, System.Drawing.FontStyle.Regular);
        l.AutoSize = true;
        l.Text = "No spikes in this file";
        controlArea.Controls.Add(l);
      }
    }
    /// <summary>
    /// Changes the number of panels to the current trode count. If the grid was empty before, it
    /// repeats Initialize's first-time setup, because Initialize showed the label instead of the
    /// grid. That path needs at least one trode after the resize, since it uses Panels[0].
    /// </summary>
    public void RefreshTrodes()
    {
      int count = panelGrid.Panels.Length;
      panelGrid.SetPanelCount(panelGrid.State.BKDataFile.DataArray.GetNumTrodes());
      if (count == 0)
      {
        panelGrid.HandleSelectedPanelEvent(ChannelPanel.ClickAction.Select);
        SetOverallMagnificationScale((float)Math.Pow(2, panelGrid.State.BKDataFile.CurrentReadHeader.WidebandScaleFactorBits));
        OnInterspikePanelFocusChanged(new EphysDataArray.TrodeGroupID(0), 0);
        panelGrid.Panels[0].SetHostForm(this);
        controlArea.Controls.Clear();
        controlArea.Controls.Add(panelGrid);
      }

    }

    private void buttonRefresh_Click(object sender, EventArgs e)
    {
      if (panelGrid == null) return;
      int wireNrToSort = panelGrid.State.SelectedWireNumber;
      // A negative wire number means no panel is selected.
      if (wireNrToSort < 0) return;
      panelGrid.Panels[wireNrToSort].Invalidate();
    }

    private void buttonRemove_Click(object sender, EventArgs e)
    {
      // Only arms the grid for deletion; the points the user selects next are removed from the
      // unit.
      panelGrid.UpdateMouseStatus(EventAggregator.UpdateType.Deletion);
    }

    private void buttonAdd_Click(object sender, EventArgs e)
    {
      panelGrid.UpdateMouseStatus(EventAggregator.UpdateType.Addition);
    }

    private void buttonInvalidate_Click(object sender, EventArgs e)
    {
      panelGrid.UpdateMouseStatus(EventAggregator.UpdateType.Invalidation);
    }
    private void buttonRevalidate_Click(object sender, EventArgs e)
    {
      // The unit argument of 0 and the two trailing arguments are not used for revalidation. A
      // checked time-range box limits the operation to the trackbar range; null means the whole
      // channel.
      if (EventAggregator.CurrentlySelectedChannelIndex == null) return;
      panelGrid.State.BKDataFile.ReclassifyAndUpdateHeaderCounts(
              EventAggregator.CurrentlySelectedChannelIndex,
              0,
              EventAggregator.UpdateType.Revalidation,
              this.useTimeRangeCheckBox.Checked ? EventAggregator.SelectedFileRegionTrackBarRange : null,
              EventAggregator.WaveformIdentificationMethod.Peak, // irrelevant
              0);      // irrelevant
      EventAggregator.TriggerRefreshVisiblePlots();
    }

    private void buttonResetMagnification_Click(object sender, EventArgs e)
    {
      AutoZoom();
    }

    public void AutoZoom()
    {
      if (panelGrid == null) return;
      // The bounds are used only when FloatMaxAB is above double.MinValue, meaning it holds a real
      // extent; otherwise the pan is reset and ReloadPCAMax runs instead.
      if (panelGrid.State.FloatMaxAB > double.MinValue)
      {
        DisplayContext sd = panelGrid.State;
        double ABdif = Math.Abs(sd.FloatMaxAB - sd.FloatMinAB);
        double CDdif = Math.Abs(sd.FloatMaxCD - sd.FloatMinCD);
        // The spans are clamped to at least 1 so the division below cannot blow up on a single
        // point or an empty span.
        if (ABdif < 1) ABdif = 1;
        if (CDdif < 1) CDdif = 1;
        // Fits each span to 65536 display units and centres it. For example, a minimum of -200 and
        // a maximum of 600 gives a span of 800, so PlotInfoAB is 81.92, and the offset of -200
        // moves the centre value 200 to the origin.
        panelGrid.State.PlotInfoAB = (float)(65536 / ABdif);
        panelGrid.State.PlotInfoCD = (float)(65536 / CDdif);
        panelGrid.State.TrodeOffsetXFromDisplay = -(sd.FloatMinAB + sd.FloatMaxAB) / 2;
        panelGrid.State.TrodeOffsetYFromDisplay = -(sd.FloatMinCD + sd.FloatMaxCD) / 2;
        SetZoomTextBoxFromMCS();
        panelGrid.InvalidateSelectedPanel();
      }
      else
      {
        panelGrid.State.TrodeOffsetXFromDisplay = 0;
        panelGrid.State.TrodeOffsetYFromDisplay = 0;
        ReloadPCAMax();
      }
    }

    private void useTimeRangeCheckBox_CheckedChanged(object sender, EventArgs e)
    {
      if (panelGrid == null) return;
      // Only the selected panel is redrawn when the time-range option changes.
      panelGrid.InvalidateSelectedPanel();
    }

    private void buttonZoomIn_Click(object sender, EventArgs e)
    {
      // Zooms in by a fixed step of 0.25; the zoom-out button uses -0.25.
      ManuallyIncreaseClusterPlotMagnification(0.25, 0, 0);
    }

    private void buttonZoomOut_Click(object sender, EventArgs e)
    {
      ManuallyIncreaseClusterPlotMagnification(-0.25, 0, 0);
    }

    /// <summary>
    /// Status text from the base class goes to the zoom box, not to statusTextBox.
    /// </summary>
    protected override void SetStatus(string fpNewText)
    {
      textBoxZoom.Text = fpNewText;
    }

    private void buttonDeleteWire_Click(object sender, EventArgs e)
    {
      // -1 when there is no grid, which makes DeleteChannelSpikes return without doing anything.
      DeleteChannelSpikes(panelGrid == null ? -1 : panelGrid.State.SelectedWireNumber);
    }

    /// <summary>
    /// Deletes all data from the provided trodal group index. (This should be the trodal group ID, not wire number)
    /// </summary>
    /// <param name="fpWireChannel"></param>
    public void DeleteChannelSpikes(int fpWireChannel)
    {
      if (panelGrid == null ||
        panelGrid.State.SelectedWireNumber < 0 ||
        fpWireChannel < 0) return;
      // The header index is the group index times the trodalness, which gives the group's first
      // wire. For example, with tetrodes (4) and group 3, the index is 12.
      DialogResult dialogResult = MessageBox.Show(
        "Are you sure you want to delete all spike information for channel \"" + panelGrid.State.BKDataFile.SpikeHeaderArray[fpWireChannel * panelGrid.State.BKDataFile.CurrentReadHeader.Trodalness].Name + "\"? (Original file on disk will not be altered.)",
              "Warning",
              MessageBoxButtons.OKCancel);
      if (dialogResult == DialogResult.Cancel) return;

      EphysDataArray.TrodeGroupID t = new EphysDataArray.TrodeGroupID(fpWireChannel);

      panelGrid.State.BKDataFile.ReclassifyAndUpdateHeaderCounts(
                t, // tetrode to reclassify
                0, // this parameter is only used for reclassification of one wave shape,
                EventAggregator.UpdateType.DeleteChannel, // update type to use (either addition, deletion, invalidation...)
                null, // time range to restrict activity to
                EventAggregator.WaveformIdentificationMethod.Peak, // irrelevant
                0); // irrelevant

      // PCA is recalculated for the emptied group before the visible plots are refreshed.
      EventAggregator.TriggerRecalculatePCA(t);
      EventAggregator.TriggerRefreshVisiblePlots();
    }

    private void textBoxZoom_Leave(object sender, EventArgs e)
    {
      SetZoomFromTypedLocation();
    }

    private void textBoxZoom_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.KeyCode == Keys.Return) SetZoomFromTypedLocation();
    }


    private void SetZoomFromTypedLocation()
    {
      double typedZoom;
      // Text that does not parse is ignored and the zoom stays as it is; parsing uses the current
      // culture.
      if (Double.TryParse(textBoxZoom.Text, out typedZoom))
      {
        // The box shows magnification times the geometric mean of the two axis scales, so the
        // typed value is divided by that mean. For example, typing 8 with scales of 4 and 16 gives
        // 8 / sqrt(64) = 1.
        SetClusterPlotMagnification(typedZoom/Math.Sqrt(panelGrid.State.PlotInfoAB*panelGrid.State.PlotInfoCD), 0, 0);
      }
    }

    private void buttonDeleteUnit_Click(object sender, EventArgs e)
    {
      DeleteUnit();
    }

    public void DeleteUnit()
    {
      if (panelGrid == null || panelGrid.State.SelectedWireNumber < 0) return;
      int sortUnit = EventAggregator.SelectedInterspikePanel;
      // Only negative units are refused, so unit 0 passes through to the erase.
      if (sortUnit < 0)
      {
        MessageBox.Show("Please select a sort unit by clicking on one of the interspike interval histograms at the top right");
        return;
      }
      EphysDataArray.TrodeGroupID t = new EphysDataArray.TrodeGroupID(panelGrid.State.SelectedWireNumber);
      // Fullerase works on the whole selected group with no time range; the last two arguments
      // play no part here.
      panelGrid.State.BKDataFile.ReclassifyAndUpdateHeaderCounts(
                t,
                (short)sortUnit,
                EventAggregator.UpdateType.Fullerase,
                null,
                EventAggregator.WaveformIdentificationMethod.Peak,
                0);
      EventAggregator.TriggerRefreshVisiblePlots();
    }

    private void buttonRecalculate_Click(object sender, EventArgs e)
    {
      // Passes null instead of a TrodeGroupID, whereas DeleteChannelSpikes passes the group it
      // emptied.
      EventAggregator.TriggerRecalculatePCA(null);
    }

    protected override void Dispose(bool disposing)
    {
      // Only the components container is disposed here; the controls added by InitializeComponent
      // are left to the base Dispose.
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ClusterControl));
      this.statusTextBox = new System.Windows.Forms.TextBox();
      this.labelZoom = new System.Windows.Forms.Label();
      this.buttonAdd = new System.Windows.Forms.Button();
      this.buttonRemove = new System.Windows.Forms.Button();
      this.buttonResetMagnification = new System.Windows.Forms.Button();
      this.useTimeRangeCheckBox = new System.Windows.Forms.CheckBox();
      this.buttonRecalculate = new System.Windows.Forms.Button();
      this.buttonZoomOut = new System.Windows.Forms.Button();
      this.buttonZoomIn = new System.Windows.Forms.Button();
      this.buttonDeleteWire = new System.Windows.Forms.Button();
      this.textBoxZoom = new System.Windows.Forms.TextBox();
      this.buttonInvalidate = new System.Windows.Forms.Button();
      this.buttonRevalidate = new System.Windows.Forms.Button();
      this.buttonDeleteUnit = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // statusTextBox
      // 
      this.statusTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                  | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.statusTextBox.Location = new System.Drawing.Point(0, 348);
      this.statusTextBox.Multiline = true;
      this.statusTextBox.Name = "textBoxStatus";
      this.statusTextBox.Size = new System.Drawing.Size(91, 148);
      this.statusTextBox.TabIndex = 16;
      // 
      // labelZoom
      // 
      this.labelZoom.Location = new System.Drawing.Point(0, 66);
      this.labelZoom.Name = "labelZoom";
      this.labelZoom.Size = new System.Drawing.Size(36, 17);
      this.labelZoom.TabIndex = 15;
      this.labelZoom.Text = "Zoom";
      this.labelZoom.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      // 
      // buttonAdd
      // 
      this.buttonAdd.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.buttonAdd.Location = new System.Drawing.Point(1, 131);
      this.buttonAdd.Name = "buttonAdd";
      this.buttonAdd.Size = new System.Drawing.Size(88, 23);
      this.buttonAdd.TabIndex = 23;
      this.buttonAdd.Text = "Add region";
      this.buttonAdd.UseVisualStyleBackColor = true;
      this.buttonAdd.Click += new System.EventHandler(this.buttonAdd_Click);
      // 
      // buttonRemove
      // 
      this.buttonRemove.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.buttonRemove.Location = new System.Drawing.Point(1, 161);
      this.buttonRemove.Name = "buttonRemove";
      this.buttonRemove.Size = new System.Drawing.Size(88, 23);
      this.buttonRemove.TabIndex = 24;
      this.buttonRemove.Text = "Remove region";
      this.buttonRemove.UseVisualStyleBackColor = true;
      this.buttonRemove.Click += new System.EventHandler(this.buttonRemove_Click);
      // 
      // buttonResetMagnification
      // 
      this.buttonResetMagnification.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.buttonResetMagnification.Location = new System.Drawing.Point(1, 86);
      this.buttonResetMagnification.Name = "buttonResetMagnification";
      this.buttonResetMagnification.Size = new System.Drawing.Size(88, 23);
      this.buttonResetMagnification.TabIndex = 25;
      this.buttonResetMagnification.Text = "Auto zoom";
      this.buttonResetMagnification.UseVisualStyleBackColor = true;
      this.buttonResetMagnification.Click += new System.EventHandler(this.buttonResetMagnification_Click);
      // 
      // useTimeRangeCheckBox
      // 
      this.useTimeRangeCheckBox.AutoSize = true;
      this.useTimeRangeCheckBox.Location = new System.Drawing.Point(0, 0);
      this.useTimeRangeCheckBox.Name = "checkBoxShowInRange";
      this.useTimeRangeCheckBox.Size = new System.Drawing.Size(97, 17);
      this.useTimeRangeCheckBox.TabIndex = 27;
      this.useTimeRangeCheckBox.Text = "Use time range";
      this.useTimeRangeCheckBox.UseVisualStyleBackColor = true;
      this.useTimeRangeCheckBox.CheckedChanged += new System.EventHandler(this.useTimeRangeCheckBox_CheckedChanged);
      // 
      // buttonRecalculate
      // 
      this.buttonRecalculate.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.buttonRecalculate.Location = new System.Drawing.Point(1, 319);
      this.buttonRecalculate.Name = "buttonRecalculate";
      this.buttonRecalculate.Size = new System.Drawing.Size(88, 23);
      this.buttonRecalculate.TabIndex = 28;
      this.buttonRecalculate.Text = "Recalc PCA";
      this.buttonRecalculate.UseVisualStyleBackColor = true;
      this.buttonRecalculate.Click += new System.EventHandler(this.buttonRecalculate_Click);
      // 
      // buttonZoomOut
      // 
      this.buttonZoomOut.FlatAppearance.BorderSize = 0;
      this.buttonZoomOut.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.buttonZoomOut.ForeColor = System.Drawing.Color.Transparent;
      this.buttonZoomOut.Image = ((System.Drawing.Image)(resources.GetObject("buttonZoomOut.Image")));
      this.buttonZoomOut.Location = new System.Drawing.Point(43, 33);
      this.buttonZoomOut.Name = "buttonZoomOut";
      this.buttonZoomOut.Size = new System.Drawing.Size(33, 34);
      this.buttonZoomOut.TabIndex = 30;
      this.buttonZoomOut.UseVisualStyleBackColor = true;
      this.buttonZoomOut.Click += new System.EventHandler(this.buttonZoomOut_Click);
      // 
      // buttonZoomIn
      // 
      this.buttonZoomIn.BackColor = System.Drawing.Color.Transparent;
      this.buttonZoomIn.FlatAppearance.BorderSize = 0;
      this.buttonZoomIn.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.buttonZoomIn.ForeColor = System.Drawing.Color.Transparent;
      this.buttonZoomIn.Image = ((System.Drawing.Image)(resources.GetObject("buttonZoomIn.Image")));
      this.buttonZoomIn.Location = new System.Drawing.Point(9, 33);
      this.buttonZoomIn.Name = "buttonZoomIn";
      this.buttonZoomIn.Size = new System.Drawing.Size(33, 34);
      this.buttonZoomIn.TabIndex = 29;
      this.buttonZoomIn.UseVisualStyleBackColor = false;
      this.buttonZoomIn.Click += new System.EventHandler(this.buttonZoomIn_Click);
      // 
      // buttonDeleteWire
      // 
      this.buttonDeleteWire.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.buttonDeleteWire.Location = new System.Drawing.Point(1, 290);
      this.buttonDeleteWire.Name = "buttonDeleteWire";
      this.buttonDeleteWire.Size = new System.Drawing.Size(88, 23);
      this.buttonDeleteWire.TabIndex = 31;
      this.buttonDeleteWire.Text = "Delete channel";
      this.buttonDeleteWire.UseVisualStyleBackColor = true;
      this.buttonDeleteWire.Click += new System.EventHandler(this.buttonDeleteWire_Click);
      // 
      // textBoxZoom
      // 
      this.textBoxZoom.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.textBoxZoom.Location = new System.Drawing.Point(41, 64);
      this.textBoxZoom.Name = "textBoxZoom";
      this.textBoxZoom.Size = new System.Drawing.Size(46, 20);
      this.textBoxZoom.TabIndex = 32;
      this.textBoxZoom.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBoxZoom_KeyDown);
      this.textBoxZoom.Leave += new System.EventHandler(this.textBoxZoom_Leave);
      // 
      // buttonInvalidate
      // 
      this.buttonInvalidate.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.buttonInvalidate.Location = new System.Drawing.Point(1, 190);
      this.buttonInvalidate.Name = "buttonInvalidate";
      this.buttonInvalidate.Size = new System.Drawing.Size(88, 23);
      this.buttonInvalidate.TabIndex = 33;
      this.buttonInvalidate.Text = "Invalidate";
      this.buttonInvalidate.UseVisualStyleBackColor = true;
      this.buttonInvalidate.Click += new System.EventHandler(this.buttonInvalidate_Click);
      // 
      // buttonRevalidate
      // 
      this.buttonRevalidate.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.buttonRevalidate.Location = new System.Drawing.Point(1, 218);
      this.buttonRevalidate.Name = "buttonRevalidate";
      this.buttonRevalidate.Size = new System.Drawing.Size(88, 23);
      this.buttonRevalidate.TabIndex = 34;
      this.buttonRevalidate.Text = "Revalidate";
      this.buttonRevalidate.UseVisualStyleBackColor = true;
      this.buttonRevalidate.Click += new System.EventHandler(this.buttonRevalidate_Click);
      // 
      // buttonDeleteUnit
      // 
      this.buttonDeleteUnit.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.buttonDeleteUnit.Location = new System.Drawing.Point(1, 248);
      this.buttonDeleteUnit.Name = "buttonDeleteUnit";
      this.buttonDeleteUnit.Size = new System.Drawing.Size(88, 23);
      this.buttonDeleteUnit.TabIndex = 35;
      this.buttonDeleteUnit.Text = "Delete unit";
      this.buttonDeleteUnit.UseVisualStyleBackColor = true;
      this.buttonDeleteUnit.Click += new System.EventHandler(this.buttonDeleteUnit_Click);
      // 
      // ClusterControl
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.buttonDeleteUnit);
      this.Controls.Add(this.buttonRevalidate);
      this.Controls.Add(this.buttonInvalidate);
      this.Controls.Add(this.textBoxZoom);
      this.Controls.Add(this.buttonDeleteWire);
      this.Controls.Add(this.buttonZoomOut);
      this.Controls.Add(this.buttonZoomIn);
      this.Controls.Add(this.buttonRecalculate);
      this.Controls.Add(this.useTimeRangeCheckBox);
      this.Controls.Add(this.buttonResetMagnification);
      this.Controls.Add(this.buttonRemove);
      this.Controls.Add(this.buttonAdd);
      this.Controls.Add(this.statusTextBox);
      this.Controls.Add(this.labelZoom);
      this.MinimumSize = new System.Drawing.Size(53, 0);
      this.Name = "ControlClusters";
      this.Size = new System.Drawing.Size(91, 500);
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion
  }
}
