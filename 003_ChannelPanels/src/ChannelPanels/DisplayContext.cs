using System.Windows.Forms;
using ClassLibraryShared;

namespace ChannelPanels
{
	/// <summary>
	/// State shared by the panels of one PanelGrid: the data file, the selected panel, the zoom and
	/// centre of the plots and the menus. The panels read some members under more than one name;
	/// each alias reads and writes the same value.
	/// </summary>
	internal class DisplayContext
	{
		public DataStructuresBase DataStructures;
		public DataStructuresBase CurrentDataStore { get { return DataStructures; } set { DataStructures = value; } }
		public DataStructuresBase Data { get { return DataStructures; } set { DataStructures = value; } }
		public DataStructuresBase activeData { get { return DataStructures; } set { DataStructures = value; } }
		public DataStructuresBase BKDataFile { get { return DataStructures; } set { DataStructures = value; } }

		public Control Grid;
		public bool Enabled;
		public ContextMenuStrip ChannelMenu;
		public ContextMenuStrip PanelMenu;
		public ContextMenuStrip ChannelContextMenu { get { return ChannelMenu; } }
		public ContextMenuStrip AddTrodeContextMenu { get { return ChannelMenu; } }
		public ContextMenuStrip ContextMenuTrodeControl { get { return PanelMenu; } }

		/// <summary>Index of the selected panel; -1 until one is selected.</summary>
		public int SelectedIndex = -1;
		public int SelectedWireNumber { get { return SelectedIndex; } set { SelectedIndex = value; } }
		public int FocusedPanelIndex { get { return SelectedIndex; } set { SelectedIndex = value; } }
		public int activePanelFocus { get { return SelectedIndex; } set { SelectedIndex = value; } }

		/// <summary>Show only the panels of the selected group.</summary>
		public bool ShowGroupOnly;

		/// <summary>Panels per trode group: the trodalness for wire panels, 1 for one panel per group.</summary>
		public int ChannelsPerGroup = 1;
		public int ChannelsPerTrode { get { return ChannelsPerGroup; } set { ChannelsPerGroup = value; } }
		public int Trodalness { get { return ChannelsPerGroup; } set { ChannelsPerGroup = value; } }

		public EphysDataArray.TrodeGroupID SelectedTrodeGroup = new EphysDataArray.TrodeGroupID(0);

		/// <summary>Zoom of the cluster plot: pixels across the panel per 65536 data units.</summary>
		public double UserScaleFactorX = 1;
		public double UserScaleFactorY = 1;
		public double PlotInfoAB { get { return UserScaleFactorX; } set { UserScaleFactorX = value; } }
		public double PlotInfoCD { get { return UserScaleFactorY; } set { UserScaleFactorY = value; } }

		/// <summary>Offset of the data origin from the panel centre, in data units.</summary>
		public double UserCenterX;
		public double UserCenterY;
		public double TrodeOffsetXFromDisplay { get { return UserCenterX; } set { UserCenterX = value; } }
		public double TrodeOffsetYFromDisplay { get { return UserCenterY; } set { UserCenterY = value; } }

		/// <summary>Extent of the sorted points last drawn; MinValue/MaxValue while none was drawn.</summary>
		public double MaxValX = double.MinValue;
		public double MinValX = double.MaxValue;
		public double MaxValY = double.MinValue;
		public double MinValY = double.MaxValue;
		public double FloatMaxAB { get { return MaxValX; } set { MaxValX = value; } }
		public double FloatMinAB { get { return MinValX; } set { MinValX = value; } }
		public double FloatMaxCD { get { return MaxValY; } set { MaxValY = value; } }
		public double FloatMinCD { get { return MinValY; } set { MinValY = value; } }

		/// <summary>Horizontal zoom of the histograms.</summary>
		public double timeHistogramScale = 1;
		public bool useISISameAxis;
		public bool IsEntireScreenComponentHide;
		public bool SkipHiddenRedraw;
		/// <summary>gdi32 drawing exists on Windows only.</summary>
		public bool UseGdiDrawing;
		/// <summary>Vertical gain of the waveform plots.</summary>
		public double DisplayGain = 1;
	}
}
