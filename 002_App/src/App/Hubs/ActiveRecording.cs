using System.Windows.Forms;

namespace App
{
	/// <summary>
	/// Display settings shared by the live ephys views: scales, zooms, context menus and the
	/// channel grouping of the recording shown.
	/// </summary>
	internal static partial class ActiveRecording
	{
		/// <summary>The recording shown (the hardware manager's spike recorder), null before one exists.</summary>
		public static object Current { get { return ChannelHub.AppSession == null ? null : (object)ChannelHub.AppSession.EphysData; } }

		/// <summary>Full scale of the DAQ's analog input, volts.</summary>
		public static double EphysAcquisitionMaxAnalogVoltage = 5.0;
		public static double VoltageScale = 1.0;
		public static float sortXScale = 1f;
		public static float sortYScale = 1f;
		/// <summary>Index into FieldPotentialsControl.TimeRanges (1 = the full window).</summary>
		public static float TimeRangeIndex = 1;
		/// <summary>Histogram bin width as a fraction of the ISI range.</summary>
		public static double BinWidth = 1.0;
		/// <summary>Horizontal gain of the raster plots (a power of two).</summary>
		public static double RasterClock = 1.0;
		public static bool LargeDisplay;
		public static bool ShowPolygonChannels = true;
		public static bool UseWindowsLineDraw;
		public static bool IsNetworkConnectionAlive = true;
		public static int CurrentStationIndex { get { return ChannelHub.SelectedBox; } }
		public static int SelectedStationIndex { get { return ChannelHub.SelectedBox; } }
		/// <summary>The plot mode that selects the stimulation channel by a click.</summary>
		public static int pMode;

		public static ContextMenuStrip EphysRightClickMenu;
		public static ContextMenuStrip PlotMenu;
		public static ContextMenuStrip polygonContextMenuStrip;

		public static readonly SettingsNotebook NotebookForm = new SettingsNotebook();
		public static readonly PolygonUndo UndoStack = new PolygonUndo();

		/// <summary>Where display settings changed by a drag on a plot are committed.</summary>
		public class SettingsNotebook
		{
			public void PlotMouseUpEvent_Callback()
			{
				ChannelHub.Display.RefreshAll();
			}
		}

		/// <summary>Counts the completed edits of sort polygons (pan, rotate).</summary>
		public class PolygonUndo
		{
			public int Steps;

			public void UpdateUndoPolygons()
			{
				Steps++;
			}
		}

		/// <summary>Channels per trode (electrode) of a box's headstage.</summary>
		public static int GetVirtualChannelsPerWell(int box)
		{
			int[] perTrode = ChannelHub.OriginalChannelsPerHeadstage;
			return box >= 0 && box < perTrode.Length && perTrode[box] > 0 ? perTrode[box] : 1;
		}

		/// <summary>Virtual units per physical channel.</summary>
		public static int VirtualChannelsPerPhysical(int box) { return 1; }

		/// <summary>Trodes of a box: histogram curves are drawn per electrode.</summary>
		public static int NumElectrodes(int box) { return GetVirtualChannelsPerWell(box); }

		/// <summary>The raster row of a station's stack.</summary>
		public static int StackIndex(int station) { return station; }
	}
}
