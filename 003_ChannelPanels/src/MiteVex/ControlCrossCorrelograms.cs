using System.Windows.Forms;
using ChannelPanels;
using ClassLibraryShared;

namespace MiteVex
{
	/// <summary>Cross-correlograms of the selected trode's units: one CrossCorrPanel per trode group, the selected one shown.</summary>
	public class ControlCrossCorrelograms : UserControl
	{
		public TextBox textBoxStatus = new TextBox();
		readonly Panel plotArea = new Panel();
		PanelGrid<CrossCorrPanel> grid;

		public ControlCrossCorrelograms()
		{
			textBoxStatus.Multiline = true;
			textBoxStatus.Dock = DockStyle.Right;
			textBoxStatus.Width = 120;
			plotArea.Dock = DockStyle.Fill;
			Controls.Add(plotArea);
			Controls.Add(textBoxStatus);
			// These static events keep this control referenced.
			EventAggregator.LoadedPlxFile += OnLoadedPlxFile;
			EventAggregator.ChangedSelectedChannel += OnChangedSelectedChannel;
			// With grid null, selection changes are ignored until the next file loads.
			EventAggregator.ClosedFile += () => { plotArea.Controls.Clear(); grid = null; };
		}

		void OnLoadedPlxFile(DataStructuresBase data)
		{
			// A file without trodes leaves the previous grid shown.
			if (data.DataArray == null || data.DataArray.TrodeArray == null)
				return;
			// One panel per trode group; Select is skipped when there are none.
			grid = new PanelGrid<CrossCorrPanel>(data.DataArray.TrodeArray.Length, data, null, null, true);
			foreach (CrossCorrPanel panel in grid.Panels)
				panel.AttachControl(this);
			if (grid.Panels.Length > 0)
				grid.HandleSelectedPanelEvent(ChannelPanel.ClickAction.Select);
			plotArea.Controls.Clear();
			plotArea.Controls.Add(grid);
		}

		void OnChangedSelectedChannel(EphysDataArray.TrodeGroupID group)
		{
			if (grid != null)
				grid.SelectTrodeGroup(group);
		}
	}
}
