using System;
using System.Windows.Forms;

namespace App
{
	internal partial class MainForm
	{
		/// <summary>How the viewers are shown; the value is the index in the mode selector.</summary>
		public enum ChannelConfig
		{
			Tabbed = 0,
			Docked = 1,
			Detached = 2,
		}

		/// <summary>The display update queued on the UI thread once per tick period.</summary>
		public delegate void TickCallback();

		/// <summary>Shows an ADC value in the station grid: box index, ADC number (1-based), name, value.</summary>
		public delegate void TriggerOptions(int boxIndex, int adcNumber, string adcName, decimal adcVoltage);

		/// <summary>One tick's index, carried to OnDisplayTick on the UI thread.</summary>
		public class TickContext
		{
			public MainForm Form;
			public int Index;

			public void Run()
			{
				Form.OnDisplayTick(Index);
			}
		}

		/// <summary>
		/// A borderless form that holds the content of one main tab page, so that the page can be
		/// shown as a tab, docked in a panel of the dashboard, or floating.
		/// </summary>
		public class PageHost : Form
		{
			public PageHost(Control content)
			{
				Content = content;
			}

			/// <summary>The page's content (the first control of the tab page).</summary>
			public Control Content { get; private set; }
			/// <summary>The index of the tab page in the main tabs.</summary>
			public int PageIndex { get; set; }
			/// <summary>The tab page the content came from.</summary>
			public TabPage SourcePage { get; set; }
			public TabPage Page { get { return SourcePage; } set { SourcePage = value; } }
			/// <summary>Docked into a panel of the dashboard rather than kept as a tab.</summary>
			public bool IsEmbedded { get; set; }
			public bool IsPaneled { get { return IsEmbedded; } set { IsEmbedded = value; } }
			/// <summary>The dashboard panel the host docks into.</summary>
			public Control HostPanel { get; set; }
			public Control PanelHost { get { return HostPanel; } set { HostPanel = value; } }
		}

		bool ConfirmExit()
		{
			return CheckForRunningAndClosingScripts();
		}

		void RefreshChannelDisplay(int stationIndex, int virtualChannelNumber)
		{
			refreshSpikeShapePlots(stationIndex, virtualChannelNumber);
		}

		public static bool AnySessionRunning()
		{
			return scriptsAreRunning();
		}

		bool IsAnySessionRunning()
		{
			return scriptsAreRunning();
		}

		bool IsAnyRecordingRunning()
		{
			return isScriptRunning();
		}

		private void VirtualOutputsGridView_OnCellValueChanged(object sender, DataGridViewCellEventArgs e)
		{
			gauges_CellContentClick(sender, e);
		}

		/// <summary>Updates the ephys tab labels of a station (running, recording, amplifier offline).</summary>
		void UpdateStartStopButton(int stationIndex)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action(() => UpdateStartStopButton(stationIndex)));
				return;
			}
			if (preampReader != null)
				ewscUpdateChamberTabs(stationIndex);
		}

		void UpdateStationViews()
		{
			for (int i = 0; i < boxes.Length; i++)
				UpdateStartStopButton(i);
		}

		private void OnChannelChanged(int boxIndex, int channelIndex)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action(() => OnChannelChanged(boxIndex, channelIndex)));
				return;
			}
			selectedChannel = channelIndex;
			RedrawSelectedTab(this, EventArgs.Empty);
		}

		/// <summary>
		/// A USB device of a station was found (or is gone): only its outputs can be switched in
		/// the virtual-output grid.
		/// </summary>
		public void ConfigureGUIforDevice(int boxIndex, int inputCount, int outputCount)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new Action(() => ConfigureGUIforDevice(boxIndex, inputCount, outputCount)));
				return;
			}
			if (eventRelay == null || acquisitionTab == null || boxIndex < 0 || boxIndex >= eventRelay.ShadowGrid.RowCount)
				return;
			for (int column = SessionTable.checkStartColumn; column < eventRelay.ShadowGrid.ColumnCount; column++)
				eventRelay.ShadowGrid.SetCheckEnabled(boxIndex, column, column - SessionTable.checkStartColumn < outputCount);
		}

		private void OnRecordingStateChanged(int boxIndex, bool recording)
		{
			UpdateStartStopButton(boxIndex);
		}

		private void OnPlayerRequested(int boxIndex)
		{
			ShowStationTab(boxIndex);
		}

		private void OnDisplayRequested(int boxIndex)
		{
			SelectStation(boxIndex);
		}

		private void OnExternalRecordingControl(bool start)
		{
			if (start)
				StartAcquisition(this, EventArgs.Empty);
			else
				StopDisplay(this, EventArgs.Empty);
		}
	}
}
