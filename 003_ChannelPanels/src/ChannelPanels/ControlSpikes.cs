using System.Collections.Generic;
using System.Windows.Forms;
using ClassLibraryShared;

namespace ChannelPanels
{
	/// <summary>Side panel of the waveform grid: time-range filter, status read-out and the waveforms' vertical zoom.</summary>
	internal class ControlSpikes : SpikeControlBase
	{
		public CheckBox checkBoxShowInRange = new CheckBox();
		public TextBox textBoxStatus = new TextBox();
		PanelGrid<SpikeWaveformControl> panelGrid;

		public ControlSpikes()
		{
			checkBoxShowInRange.Text = "Use time range";
			checkBoxShowInRange.Dock = DockStyle.Top;
			checkBoxShowInRange.CheckedChanged += (s, e) => { if (panelGrid != null) panelGrid.EraseRedrawAllPanels(); };
			textBoxStatus.Multiline = true;
			textBoxStatus.Dock = DockStyle.Fill;
			Controls.Add(textBoxStatus);
			// WinForms docks the last-added control first, so the check box takes the top strip
			// and the status box fills the rest.
			Controls.Add(checkBoxShowInRange);
			tooltipsAndControls = new Dictionary<ToolTip, ToolTipTarget> {
				{ new ToolTip(), new ToolTipTarget(checkBoxShowInRange, "If checked, only waveforms within the time range indicated by the red bar below are drawn") } };
			InitializeToolTips();
		}

		/// <summary>Builds one waveform panel per wire in controlArea, showing the selected trode's wires.</summary>
		public void CreateSpikeView(out PanelGrid<SpikeWaveformControl> grid, DataStructuresBase data, Control controlArea)
		{
			// One panel per spike channel of the read header; the grid is kept for RefreshSpikes
			// and AdjustScale.
			grid = panelGrid = new PanelGrid<SpikeWaveformControl>(data.CurrentReadHeader.NumSpikeChannels, data, null, null, true);
			if (panelGrid.Panels.Length > 0)
				panelGrid.Panels[0].SetSortWindow(this);
			panelGrid.HandleSelectedPanelEvent(ChannelPanel.ClickAction.Select);
			controlArea.Controls.Clear();
			controlArea.Controls.Add(panelGrid);
		}

		public void RefreshSpikes()
		{
			if (panelGrid == null)
				return;
			// The panel count follows the header first, so a changed channel count is applied
			// before the redraw.
			panelGrid.SetPanelCount(panelGrid.State.Data.CurrentReadHeader.NumSpikeChannels);
			panelGrid.EraseRedrawAllPanels();
		}

		/// <summary>Changes the waveforms' vertical gain by the fraction amount.</summary>
		public void AdjustScale(double amount, double dx, double dy)
		{
			// The gain is multiplied by 1 + amount: 0.1 gives 1.1 times, -0.1 gives 0.9 times; -1
			// or below would zero or flip it, so it is ignored.
			if (panelGrid == null || 1 + amount <= 0)
				return;
			panelGrid.State.DisplayGain *= 1 + amount;
			panelGrid.EraseRedrawAllPanels();
		}
	}
}
