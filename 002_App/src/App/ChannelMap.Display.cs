using System;
using MiteVex.DataStructures;

namespace App
{
	/// <summary>
	/// The display settings of the channels: trode grouping (1, 2 or 4 channels per page), the
	/// spike panels' vertical zoom per box and the voltage spans the live plots are scaled to.
	/// </summary>
	partial class ChannelMap
	{
		short[] trodalness = new short[0];
		int[] displayZoomBits = new int[0];

		/// <summary>Channels per trode of each box; the spike grids page and group by it.</summary>
		public short[] Trodalness
		{
			get
			{
				int boxes = VirtualUnits == null ? 0 : VirtualUnits.Length;
				if (trodalness.Length < boxes)
				{
					int old = trodalness.Length;
					Array.Resize(ref trodalness, boxes);
					for (int i = old; i < boxes; i++)
						trodalness[i] = 1;
				}
				return trodalness;
			}
		}
		public short[] PageSizes { get { return Trodalness; } }
		public short[] GroupSizes { get { return Trodalness; } }

		/// <summary>Per box, the spike panels' zoom as a power of two.</summary>
		public int[] DisplayZoomBits
		{
			get
			{
				int boxes = VirtualUnits == null ? 0 : VirtualUnits.Length;
				if (displayZoomBits.Length < boxes)
					Array.Resize(ref displayZoomBits, boxes);
				return displayZoomBits;
			}
		}

		public int GetChannelCount(int box)
		{
			return VirtualUnits == null || box < 0 || box >= VirtualUnits.Length || VirtualUnits[box] == null ? 0 : VirtualUnits[box].Length;
		}

		/// <summary>The span of the unit's input in volts: the device's range over the gains.</summary>
		public double GetHeadstageGain(VirtualUnitInfo vui)
		{
			ChannelInfo handler = ChannelHub.AppSession == null ? null : ChannelHub.AppSession.GetHandler(vui.BoxIndex);
			if (handler == null || vui.DaqGain <= 0 || handler.AmplifierGain <= 0)
				return 0;
			return handler.VoltageRangeVolts / vui.DaqGain / handler.AmplifierGain;
		}

		/// <summary>
		/// The span a spike panel shows, in volts times the acquisition full scale (the panels
		/// divide by it): the input span narrowed by the box's zoom.
		/// </summary>
		public double GetEphysRange(VirtualUnitInfo vui)
		{
			int box = vui.BoxIndex;
			int bits = box >= 0 && box < DisplayZoomBits.Length ? DisplayZoomBits[box] : 0;
			return ActiveRecording.EphysAcquisitionMaxAnalogVoltage * GetHeadstageGain(vui) / Math.Pow(2, bits);
		}

		/// <summary>The cluster plot spans what the unit's spike panel shows: 2^bits volts.</summary>
		public double getZoomBits(VirtualUnitInfo vui)
		{
			return Math.Log(GetEphysRange(vui) / ActiveRecording.EphysAcquisitionMaxAnalogVoltage, 2);
		}

		/// <summary>Without a device range the sort coordinates can't be scaled.</summary>
		public bool isSortParameterUnknown(VirtualUnitInfo vui)
		{
			return GetHeadstageGain(vui) <= 0;
		}

		public bool IsChannelInvertedForDisplay(VirtualUnitInfo vui)
		{
			return false;
		}

		public bool IsNeuronRecording(VirtualUnitInfo vui) { return IsSpikeRecordingEnabled(vui); }

		/// <summary>The channel whose panel shows the axis ranges: the box's selected channel.</summary>
		public int GetMainViewStreamSubToDisplay(int box)
		{
			int[] selected = ChannelHub.SelectedChannels;
			return box >= 0 && box < selected.Length ? selected[box] : 0;
		}

		public void SetExcludeChannel(VirtualUnitInfo vui, bool exclude)
		{
			vui.Exclude = exclude;
			ChannelHub.UpdateChannelExclusion(vui.BoxIndex, vui.VirtualChannelIndex);
		}

		/// <summary>The box's spike zoom and gains back to their defaults.</summary>
		public void ResetGainZoom(int box)
		{
			if (box >= 0 && box < DisplayZoomBits.Length)
				DisplayZoomBits[box] = 0;
			ResetGains(box);
		}
		public void ResetDisplaySettings(int box) { ResetGainZoom(box); }
	}
}
