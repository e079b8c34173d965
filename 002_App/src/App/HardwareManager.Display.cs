using MiteVex.DataStructures;

namespace App
{
	/// <summary>The live displays' names for the per-box handlers and channel settings.</summary>
	internal partial class HardwareManager
	{
		public ChannelInfo[] StationData { get { return DeviceHandlers; } }
		public ChannelInfo[] Channels { get { return DeviceHandlers; } }
		public ChannelInfo[] ChannelSettings { get { return DeviceHandlers; } }
		public ChannelInfo[] ProcessingState { get { return DeviceHandlers; } }
		public ChannelInfo[] physiologyStreams { get { return DeviceHandlers; } }
		public ChannelInfo[] PanelSettings { get { return DeviceHandlers; } }
		/// <summary>The channel pages, one per box.</summary>
		public VirtualUnitInfo[][] Groups { get { return Config.VirtualUnits; } }
	}
}
