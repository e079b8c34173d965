/*
 * Keeps a two-way mapping between each box's virtual channels and the physical channels of the
 * acquisition devices, plus a per-box, per-bank table of crosspoint reference targets. Initialize
 * sizes the per-box unit arrays and a fresh ReferenceTable from a DaqMap. ApplyPhysicalMapping
 * must then run to fill PhysicalUnitMap (box and virtual channel to physical unit) and
 * VirtualUnitMap (board, instance and physical channel back to virtual unit). Most lookups,
 * labels, scaling and referencing queries read these maps and return null, -1 or -3 when a channel
 * was never mapped. ReadConfiguration and WriteConfiguration move unit settings, the reference
 * table and the strides to and from an XML container, and PurgeStaleReferences drops references
 * whose target is duplicated, missing or excluded.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MiteVex;
using MiteVex.Library;
using MiteVex.DataStructures;
using System.Linq;

namespace App
{
	partial class ChannelMap
	{
		/// <summary>
		/// Physical units indexed by device index, then instance, each entry an array ordered by
		/// physical channel. Initialize does not set it, yet ApplyPhysicalMapping and GetBoxInfo
		/// read it, so it must already be filled when they run.
		/// </summary>
		public PhysicalUnitInfo[][][] PhysicalUnits;
		/// <summary>
		/// Per-box arrays of virtual units, sized by Initialize to the descriptor's channel count.
		/// The slots start null, and only slots that hold a unit get mapped or counted.
		/// </summary>
		public VirtualUnitInfo[][] VirtualUnits;

		/// <summary>
		/// Box and virtual channel to physical unit, bounded at 32 boxes by 256 channels. A null
		/// entry means the channel has no hardware behind it.
		/// </summary>
		public PhysicalUnitInfo[,] PhysicalUnitMap = new PhysicalUnitInfo[32, 256];
		/// <summary>
		/// Reverse lookup indexed by board number, device instance and physical channel within the
		/// device. ApplyPhysicalMapping writes it together with PhysicalUnitMap.
		/// </summary>
		public VirtualUnitInfo[, ,] VirtualUnitMap = new VirtualUnitInfo[16, 128, 256];
		/// <summary>
		/// Crosspoint reference targets per box and bank. Initialize always replaces this with an
		/// empty table sized to the DaqMap's box count.
		/// </summary>
		public ReferenceTable References;
		/// <summary>
		/// Per-box device records taken from the session in Initialize. Several methods index it by
		/// box without checks, so box must be below its length.
		/// </summary>
		private ChannelInfo[] boxInfos;
		/// <summary>
		/// Number of consecutive virtual channels that GetBoxChannelRange treats as one group.
		/// Initialize sets 1 for boxes with a device and leaves 0 for the rest, and
		/// WriteConfiguration saves it.
		/// </summary>
		public short[] ChannelStride;
		/// <summary>
		/// Device info indexed by device index, then instance; Initialize only replaces it when it
		/// is given a non-null list.
		/// </summary>
		private List<List<ParallelPortLatencyTester.DeviceInfo2>> availableDeviceInfo;

		public List<List<ParallelPortLatencyTester.DeviceInfo2>> AvailableDeviceInfoRef
		{
			get { return this.availableDeviceInfo; }
			private set { this.availableDeviceInfo = value; }
		}

		/// <summary>
		/// Channels per bank come from the box's device record, so the bank arithmetic in
		/// ApplyPhysicalMapping follows the hardware grouping.
		/// </summary>
		public int GetChannelsPerBank(int boxIdx)
		{
			return boxInfos[boxIdx].DevInfo.ChannelsPerGroup;
		}

		/// <summary>
		/// PurgeStaleReferences and ApplyPhysicalMapping use this count to index the
		/// ReferenceTable, which holds two banks per box.
		/// </summary>
		public int GetBankCount(int boxIdx)
		{
			return boxInfos[boxIdx].BankCount;
		}

		public ChannelMap()
		{

		}

		
		

		/// <summary>
		/// Prepares empty per-box storage for a new DaqMap and must run before
		/// ApplyPhysicalMapping. A null deviceInfo keeps the device list stored earlier. A box
		/// whose descriptor is null or has a negative DeviceIndex keeps a null VirtualUnits entry
		/// and a stride of 0, and the other methods treat it as absent.
		/// </summary>
		public void Initialize(List<List<ParallelPortLatencyTester.DeviceInfo2>> deviceInfo, DaqMap daqMap)
		{
			if (deviceInfo != null)
			{
				this.AvailableDeviceInfoRef = deviceInfo;
			}
			this.boxInfos = ChannelHub.AppSession.Devices;
			
			// A BoxCount of zero is raised to 1 before the preferences are loaded again.
			if (ProgramPreferences.BoxCount == 0)
			{
				ProgramPreferences.BoxCount = 1;
				ProgramPreferences.LoadPreferences();
			}
				
			DaqMap map = daqMap;
			int boxCount = map.DaqBoxDescriptorArray.Length;
			this.VirtualUnits = new VirtualUnitInfo[boxCount][];
			// References is cleared first, so the check below always builds a new table and no
			// reference from an earlier map survives.
			References = null;
			this.ChannelStride = new short[boxCount];

			if (this.References == null)
			{
				this.References = new ReferenceTable(boxCount);
			}

			for (int boxIdx = 0; boxIdx < boxCount; boxIdx++)
			{
				DaqMap.DaqBoxDescriptor descriptor = map.DaqBoxDescriptorArray[boxIdx];
				// Only boxes with a device get a slot array, and its elements stay null here.
				if (descriptor != null && descriptor.DeviceIndex >= 0)
				{
					this.VirtualUnits[boxIdx] = new VirtualUnitInfo[descriptor.NumChannels];
					this.ChannelStride[boxIdx] = 1;
				}
			}
		}

		/// <summary>
		/// Walks the boxes in order. For each present virtual unit it takes the physical unit at
		/// bank start plus offset within the bank and records the link both ways. Example with 32
		/// channels per bank, Bank 0, 64 virtual channels, GroupCount 2 and 64 inputs: channels
		/// 0..31 use physical 0..31, and the wrap moves the start to 32. Channels 32..63 then use
		/// physical 32..63, and the second wrap reaches GroupCount and stops.
		/// </summary>
		public void ApplyPhysicalMapping(DaqMap daqMap)
		{
			int boardFirstPhysicalChannel = 0;
			int boxIdx = 0;

			for (; boxIdx < this.VirtualUnits.Length; boxIdx++)
			{
				if (this.VirtualUnits[boxIdx] == null
					|| this.VirtualUnits[boxIdx].Length == 0)
				{
					// A box without units is skipped entirely, including the reference clearing
					// below, so its existing PhysicalUnitMap row is left as it was.
					continue;
				}

				DaqMap.DaqBoxDescriptor descriptor = daqMap.DaqBoxDescriptorArray[boxIdx];

				if (descriptor == null || descriptor.DeviceIndex < 0)
				{
					continue;
				}

				// Leaving here, or at the BoxCount check below, keeps boxIdx at this box, so the
				// final loop nulls this box's row and every row after it.
				if (boxIdx >= this.boxInfos.Length)
				{
					break;
				}

				// Physical start of the box's bank; Bank 1 with 32 channels per bank starts at
				// physical channel 32.
				boardFirstPhysicalChannel = descriptor.Bank*this.GetChannelsPerBank(boxIdx);

				int boardChannelCount = descriptor.NumChannels;
				if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode))
				{
					// in ultrasoud mode only the first channel of every box actually records, and corresponds
					// to the first channel of the ai acquisition, so only it will have a physical channel mapping
					boardChannelCount = 1; // all others have no physical mapping
				}

				if (boxIdx >= ProgramPreferences.BoxCount)
				{
					break;
				}

				// virtualChannelIndex_box is the offset inside the current bank and
				// totalInstanceIdx counts the banks used; both change together at each bank
				// boundary.
				int virtualChannelIndex_box = 0;
				int totalInstanceIdx = 0;
				ParallelPortLatencyTester.DeviceInfo2 devInfo = this.AvailableDeviceInfoRef[descriptor.DeviceIndex][descriptor.DeviceInstance];

				for (int virtualChannelIndex = 0; virtualChannelIndex < boardChannelCount; virtualChannelIndex ++)
				{
					if (this.VirtualUnits[boxIdx][virtualChannelIndex] != null)
					{
						PhysicalUnitInfo[] autoMap = this.PhysicalUnits[descriptor.DeviceIndex][descriptor.DeviceInstance];

						// A missing list, or one too short for the current position, shows a
						// message, resets the bank start and stops mapping this box. Channels
						// mapped before that stay mapped.
						if (autoMap == null)
						{					
							MessageBox.Show("No physical channels found for device " +
								ProgramPreferences.FirstBoxId.AddOffset(boxIdx).ToString()
								+ ". Did you change an installed device? Please re-run basic setup");
							boardFirstPhysicalChannel = 0;
							break;
						}
						
						if (autoMap.Length <= boardFirstPhysicalChannel + virtualChannelIndex_box)
						{
							MessageBox.Show("Number of physical channels for station " + 
								ProgramPreferences.FirstBoxId.AddOffset(boxIdx).ToString() + " is lower than expected: "
							    + autoMap.Length + " instead of " + (boardFirstPhysicalChannel + boardChannelCount) +
								". Did you change an installed device? Please re-run basic setup");
							boardFirstPhysicalChannel = 0;
							break;
						}

						PhysicalUnitInfo pu = autoMap[boardFirstPhysicalChannel + virtualChannelIndex_box];
						this.PhysicalUnitMap[boxIdx, virtualChannelIndex] = pu;
						// The reverse entry is keyed by the position computed here.
						// GetVirtualUnit(PhysicalUnitInfo) looks it up by ChanNum, so it only
						// finds the entry when the unit's ChanNum equals this position.
						this.VirtualUnitMap[pu.BoardNum, pu.Instance, boardFirstPhysicalChannel + virtualChannelIndex_box] = this.VirtualUnits[boxIdx][virtualChannelIndex];
					}

					// The offset advances even for null slots, so gaps in the virtual array still
					// use up physical channels.
					virtualChannelIndex_box++;

					// At a bank boundary the box is done once GroupCount banks are used. Otherwise
					// the next bank starts one bank further on, and running past InputChannelCount
					// while channels remain is reported and stops the box.
					if (virtualChannelIndex_box >= this.GetChannelsPerBank(boxIdx))
					{
						virtualChannelIndex_box = 0;
						totalInstanceIdx++;

						if (totalInstanceIdx >= devInfo.GroupCount)
						{
							break;
						}

						boardFirstPhysicalChannel += this.GetChannelsPerBank(boxIdx);
						if (boardFirstPhysicalChannel >= devInfo.InputChannelCount
							&& virtualChannelIndex < boardChannelCount - 1)
						{
							MessageBox.Show("Number of physical channels for station " +
								ProgramPreferences.FirstBoxId.AddOffset(boxIdx).ToString() + " is lower than expected: "
							    + devInfo.InputChannelCount + " instead of " + boardChannelCount +
								". Did you change an installed device? Please re-run basic setup");
							boardFirstPhysicalChannel = 0;
							break;
						}	
					}
				}

				// Every reference entry of each bank of a mapped box is cleared, with a change
				// notification for each, so the box starts with no crosspoint references after
				// remapping.
				for (int i = 0; i < this.GetBankCount(boxIdx); i++)
				{
					for (int j = 0; j < this.References.Units[boxIdx][i].Length; j++)
					{
						this.References.ClearUnit(boxIdx, (short)i, ((ReferenceID)j));
					}
				}
			}


			// Rows from the box where the walk ended up to the end of the map are nulled, so boxes
			// beyond the DaqMap, beyond boxInfos or beyond BoxCount have no physical units.
			for (; boxIdx < this.PhysicalUnitMap.GetLength(0); boxIdx++)
			{
				for (int phyChanIdx = 0; phyChanIdx < this.PhysicalUnitMap.GetLength(1); phyChanIdx++)
				{
					this.PhysicalUnitMap[boxIdx, phyChanIdx] = null;
				}
			}
		}

		/// <summary>
		/// A negative box applies the defaults to every box by recursion, and an out-of-range or
		/// empty box is ignored. Each unit gets its defaults according to whether the box's device
		/// uses a cathodal reference.
		/// </summary>
		public void ApplyDefaultConfiguration(int box)
		{
			if (box < 0)
			{
				for (int boxIdx = 0; boxIdx < this.VirtualUnits.Length; boxIdx++)
				{
					this.ApplyDefaultConfiguration(boxIdx);
				}

				return;
			}

			if (box >= this.VirtualUnits.Length ||
				this.VirtualUnits[box] == null)
			{
				return;
			}

			bool useCatodalReference = ChannelHub.AppSession.GetDevice(box).UsesCathodalReference();

			int length = this.VirtualUnits[box].Length;
			for (int i = 0; i < length; i++)
			{
				this.VirtualUnits[box][i].SetDefaultConfiguration(useCatodalReference);
			}
		}

		/// <summary>
		/// Uses the same box rule: a negative box means all boxes, and an out-of-range or empty box
		/// does nothing. Each unit's DaqGain is set to the default gain.
		/// </summary>
		public void ResetGains(int box)
		{
			if (box < 0)
			{
				for (int boxIdx = 0; boxIdx < this.VirtualUnits.Length; boxIdx++)
				{
					this.ResetGains(boxIdx);
				}

				return;
			}

			if (box >= this.VirtualUnits.Length)
			{
				return;
			}

			if (this.VirtualUnits[box] == null)
			{
				return;
			}

			for (int ch = 0; ch < this.VirtualUnits[box].Length; ch++)
			{
				this.VirtualUnits[box][ch].DaqGain = VirtualUnitInfo.GetDefaultGain();
			}
		}

		/// <summary>
		/// Follows the unit's PhysicalUnitMap entry to the device info at that board number and
		/// instance. A null or unmapped unit gives null.
		/// </summary>
		public ParallelPortLatencyTester.DeviceInfo2 GetDeviceInfo(VirtualUnitInfo vui)
		{
			if (vui == null)
			{
				return null;
			}

			PhysicalUnitInfo autoInfo = this.PhysicalUnitMap[vui.BoxIndex, vui.VirtualChannelIndex];

			if (autoInfo == null)
			{
				return null;
			}

			return this.AvailableDeviceInfoRef[autoInfo.BoardNum][autoInfo.Instance];

		}

		public PhysicalUnitInfo GetFirstPhysicalUnit(int box)
		{
			return this.PhysicalUnitMap[box, 0];
		}

		/// <summary>
		/// Gives the board number of the box's channel 0 mapping, or -1 when channel 0 has no
		/// physical unit, even if later channels have one.
		/// </summary>
		public int GetBoardNum(int box)
		{
			PhysicalUnitInfo pui = this.GetFirstPhysicalUnit(box);
			if (pui == null)
			{
				return -1;
			}
			return pui.BoardNum;
		}

		/// <summary>
		/// Counts units that are present and not excluded. box must be within VirtualUnits, and a
		/// box without units gives 0.
		/// </summary>
		public int CountActiveChannels(int box)
		{
			int activeCount = 0;

			if (this.VirtualUnits[box] == null)
			{
				return 0;
			}

			for (int i = 0; i < this.VirtualUnits[box].Length; i++)
			{
				if (this.VirtualUnits[box][i] != null
					&& !this.VirtualUnits[box][i].Exclude)
				{
					activeCount++;
				}
			}

			return activeCount;
		}

		/// <summary>
		/// Gives the index of the first present unit that is not excluded, or -1 when there is none
		/// or the box has no units.
		/// </summary>
		public int FindFirstActiveChannel(int box)
		{
			if (this.VirtualUnits[box] == null)
			{
				return -1;
			}

			for (int i = 0; i < this.VirtualUnits[box].Length; i++)
			{
				if (this.VirtualUnits[box][i] != null
					&& !this.VirtualUnits[box][i].Exclude)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Checks box and channel against the upper bounds only, so negative values must not be
		/// passed. It then resolves through the unit's own BoxIndex and VirtualChannelIndex, and a
		/// null slot gives null.
		/// </summary>
		public PhysicalUnitInfo GetPhysicalUnit(int box, int channel)
		{
			if (box >= VirtualUnits.Length || this.VirtualUnits[box] == null)
			{
				return null;
			}

			if (box >= VirtualUnits.Length ||
				channel >= VirtualUnits[box].Length)
			{
				return null;
			}

			VirtualUnitInfo vui = this.VirtualUnits[box][channel];

			return this.GetPhysicalUnit(vui);
		}

		public PhysicalUnitInfo GetPhysicalUnit(VirtualUnitInfo vui)
		{
			if (vui == null)
			{
				return null;
			}

			return this.PhysicalUnitMap[vui.BoxIndex, vui.VirtualChannelIndex];
		}

		/// <summary>
		/// Turns a bank's crosspoint reference into a virtual channel index. It gives -2 for
		/// DedicatedReferenceWire, -1 for AnimalGround, and -3 when the table has no unit for the
		/// id or that unit has no virtual unit. Otherwise it gives the referenced unit's
		/// VirtualChannelIndex from the reverse map.
		/// </summary>
		public int GetReferenceChannel(int box, short bank, ReferenceID referenceId)
		{
			if (referenceId == ReferenceID.DedicatedReferenceWire)
			{
				return -2;
			}

			if (referenceId == ReferenceID.AnimalGround)
			{
				return -1;
			}
			PhysicalUnitInfo referencedUnit;
			referencedUnit = this.References.GetUnit(box, bank, referenceId);

			if (referencedUnit == null)
			{
				return -3;
			}

			VirtualUnitInfo vui = this.GetVirtualUnit(referencedUnit);
			if (vui == null)
			{
				return -3;
			}
			return vui.VirtualChannelIndex;
		}

		/// <summary>
		/// An unmapped unit gives -3. A box using software reference gives the unit's stored
		/// SoftwareReferenceVirtualChannelIndex unchanged, where GetChannelLabel reads -2 as
		/// Average and -1 as Ground. Other boxes go through the crosspoint table for the unit's
		/// bank.
		/// </summary>
		public int GetReferenceChannel(VirtualUnitInfo vui)
		{
			PhysicalUnitInfo pu = this.GetPhysicalUnit(vui);
			if (pu == null)
			{
				return -3;
			}

			int boardNum = this.GetPhysicalUnit(vui).BoardNum;

			if (this.boxInfos[vui.BoxIndex].UsesSoftwareReference)
			{
				return vui.SoftwareReferenceVirtualChannelIndex;
			}

			return this.GetReferenceChannel(vui.BoxIndex, vui.GetBankWithinBox(), vui.CrosspointReference);
		}

		/// <summary>
		/// Nothing is bounds-checked, so box and channel must index an existing slot; a null slot
		/// gives -3.
		/// </summary>
		public int GetReferenceChannel(int box, int channel)
		{
			VirtualUnitInfo vui;

			vui = this.VirtualUnits[box][channel];
			
			return this.GetReferenceChannel(vui);
		}

		/// <summary>
		/// Builds the text shown for a unit's reference. Software-referenced boxes give Average,
		/// Ground or a one-based channel number. Crosspoint boxes name the two fixed references,
		/// and any negative code from the table lookup shows as unassigned. Example: reference
		/// index 4 gives Chan 5.
		/// </summary>
		public string GetChannelLabel(VirtualUnitInfo vui)
		{
			PhysicalUnitInfo pu = this.GetPhysicalUnit(vui);
			if (pu == null)
			{
				return "unknown - could not detect hardware";
			}

			int boardNum = this.GetPhysicalUnit(vui).BoardNum;

			if (this.boxInfos[vui.BoxIndex].UsesSoftwareReference)
			{
				int referenceVirtualChannelIndex = vui.SoftwareReferenceVirtualChannelIndex;

				if (referenceVirtualChannelIndex == -2)
				{
					return "Average";
				}
				if (referenceVirtualChannelIndex == -1)
				{
					return "Ground";
				}

				return "Chan " + (referenceVirtualChannelIndex + 1);
			}

			ReferenceID cw = vui.CrosspointReference;

			if (cw == ReferenceID.AnimalGround)
			{
				return "Animal Ground";
			}

			if (cw == ReferenceID.DedicatedReferenceWire)
			{
				return "Dedicated Reference Line";
			}

			int crosspointReferenceIndex = GetReferenceChannel(vui);
			if(crosspointReferenceIndex < 0)
			{
				return "(unassigned)";
			}
			return "Chan " + (crosspointReferenceIndex + 1);
		}

		/// <summary>
		/// True only when no box's hardware reports being in use for the current virtual units.
		/// Null device records are skipped, and every box is still checked after one is found in
		/// use.
		/// </summary>
		public bool IsUnused()
		{
			bool anyInUse = false;

			for (int i = 0; i < this.boxInfos.Length; i++)
			{
				if (this.boxInfos[i] != null)
				{
					if (this.boxInfos[i].Hardware.IsInUse(i, this.VirtualUnits))
					{
						anyInUse = true;
					}
				}
			}
			return !anyInUse;
		}

		/// <summary>
		/// Lookup by box and virtual channel with every bound checked, so any out-of-range value
		/// gives null instead of an exception.
		/// </summary>
		public VirtualUnitInfo FindVirtualUnit(int boxIdx, int channel)
		{
			if (boxIdx < 0 || boxIdx >= this.VirtualUnits.Length)
			{
				return null;
			}

			if (this.VirtualUnits[boxIdx] == null
				|| channel < 0
				|| channel >= this.VirtualUnits[boxIdx].Length)
			{
				return null;
			}

			return this.VirtualUnits[boxIdx][channel];
		}

		/// <summary>
		/// Reverse lookup by the unit's board, instance and ChanNum. A null unit gives null, and
		/// out-of-range indices throw.
		/// </summary>
		public VirtualUnitInfo GetVirtualUnit(PhysicalUnitInfo physicalUnit)
		{
			if (physicalUnit == null)
			{
				return null;
			}

			return this.VirtualUnitMap[physicalUnit.BoardNum, physicalUnit.Instance, physicalUnit.ChanNum];
		}

		public VirtualUnitInfo GetVirtualUnit(int boardNum, int instance, int channel)
		{
			return this.VirtualUnitMap[boardNum, instance, channel];
		}

		public VirtualUnitInfo GetVirtualUnit(DaqDeviceId deviceId, int channel)
		{
			return this.VirtualUnitMap[deviceId.DeviceIndex, deviceId.DeviceInstance, channel];
		}

		/// <summary>
		/// Finds the box that a device instance feeds. The first physical channel of that instance
		/// is turned into its virtual unit, and that unit's BoxIndex picks the session device. Null
		/// when the instance has no physical units or its first channel has no virtual unit;
		/// deviceIndex itself must be in range.
		/// </summary>
		public ChannelInfo GetBoxInfo(int deviceIndex, int instance)
		{
			if (this.PhysicalUnits[deviceIndex] == null
				|| this.PhysicalUnits[deviceIndex].Length <= instance
				|| this.PhysicalUnits[deviceIndex][instance] == null)
			{
				return null;
			}

			PhysicalUnitInfo firstChannel = this.PhysicalUnits[deviceIndex][instance][0];
			VirtualUnitInfo vui = this.GetVirtualUnit(firstChannel);
			if (vui == null)
			{
				return null;
			}
			return ChannelHub.AppSession.Devices[vui.BoxIndex];
		}

		public ChannelInfo GetBoxInfo(DaqDeviceId deviceId)
		{
			return this.GetBoxInfo(deviceId.DeviceIndex, deviceId.DeviceInstance);
		}

		/// <summary>
		/// Gives the device's VoltageRangeMv divided by the unit's DaqGain, then by the box's
		/// AmplifierGain when the session has a device record. Example: 10, gain 2 and amplifier
		/// 1000 give 0.005. Returns 0 for an unmapped unit or a board number beyond the device
		/// list, and the instance index is not checked.
		/// </summary>
		public double ComputeScaledValue(VirtualUnitInfo vui)
		{
			PhysicalUnitInfo autoInfo = this.PhysicalUnitMap[vui.BoxIndex, vui.VirtualChannelIndex];

			if (autoInfo == null)
			{
				return 0;
			}

			int boardIdx = autoInfo.BoardNum;

			if (boardIdx >= this.AvailableDeviceInfoRef.Count)
			{
				return 0;
			}


			ChannelInfo preferenceBox = ChannelHub.AppSession.GetDevice(vui.BoxIndex);

			double volt_per_bit = this.AvailableDeviceInfoRef[boardIdx][autoInfo.Instance].VoltageRangeMv;
			if (preferenceBox == null)
			{
				return volt_per_bit / vui.DaqGain;
			}
			return volt_per_bit / vui.DaqGain / preferenceBox.AmplifierGain;
		}

		/// <summary>
		/// Like GetBoardNum, but a box outside boxInfos gives -1 instead of being read from the
		/// map.
		/// </summary>
		public int GetBoardNumOfBox(int box)
		{
			if (box < 0 || box >= this.boxInfos.Length)
			{
				return -1;
			}

			PhysicalUnitInfo autoInfo = this.PhysicalUnitMap[box, 0];

			if (autoInfo == null)
			{
				return -1;
			}
			return autoInfo.BoardNum;
		}


		/// <summary>
		/// A unit counts as referenced when any present, non-excluded unit in its box, itself
		/// included, has it as its reference channel. The negative codes never match, because
		/// channel indices are not negative.
		/// </summary>
		public bool IsReferenced(VirtualUnitInfo vui)
		{
			if (vui == null)
			{
				return false;
			}

			int boxIdx = vui.BoxIndex;
			for (int vicIdx = 0; vicIdx < this.VirtualUnits[boxIdx].Length; vicIdx++)
			{
				VirtualUnitInfo other = this.VirtualUnits[boxIdx][vicIdx];
				if (other != null && !other.Exclude
					&& GetReferenceChannel(boxIdx, vicIdx) == vui.VirtualChannelIndex)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Every index is checked before delegating, so invalid input gives false.
		/// </summary>
		public bool IsReferenced(int box, int channel)
		{
			if (this.VirtualUnits == null
				|| box < 0 || box >= this.VirtualUnits.Length
				|| this.VirtualUnits[box] == null
				|| channel < 0 || channel >= this.VirtualUnits[box].Length)
			{
				return false;
			}
			return this.IsReferenced(this.VirtualUnits[box][channel]);
		}

		/// <summary>
		/// Sets every unit in one bank that uses referenceId back to AnimalGround and passes each
		/// one to onCleared. The bank size is the ChannelsPerGroup of the device behind channel 0,
		/// and the hardware channel count caps the range. With 32 per group, bank 1 and 48 hardware
		/// channels, it covers 32..47. Returns false when channel 0 is unmapped, and the scan stops
		/// at the first null unit.
		/// </summary>
		private bool ResetReferencesInBank(int box, short bank, ReferenceID referenceId, UnitClearedHandler onCleared)
		{
			bool result = false;

			if (box >= this.VirtualUnits.Length
				|| this.VirtualUnits[box] == null
				|| this.VirtualUnits[box].Length == 0)
			{
				return false;
			}

			VirtualUnitInfo vui_d1 = this.VirtualUnits[box][0];
			ParallelPortLatencyTester.DeviceInfo2 d1 = this.GetDeviceInfo(vui_d1);
			if (d1 == null)
			{
				return false;
			}
			int boardBaseChannel = this.GetDeviceInfo(vui_d1).ChannelsPerGroup;

			int bankBaseChannel = bank * this.GetDeviceInfo(vui_d1).ChannelsPerGroup;
			
			int chanIdxAfterBank = Math.Min(ChannelHub.AppSession.Devices[box].Hardware.ChannelCount, bankBaseChannel + boardBaseChannel);

			for (int i = bankBaseChannel; i < chanIdxAfterBank; i++)
			{
				VirtualUnitInfo vui = this.VirtualUnits[box][i];
				if (vui == null)
				{
					break;
				}

				if (vui.CrosspointReference == referenceId)
				{
					vui.CrosspointReference = ReferenceID.AnimalGround;
					result = true;

					if (onCleared != null)
					{
						onCleared(vui);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// For each box, bank and crosspoint reference id, drops table entries that are duplicated,
		/// empty, unused or pointing at an excluded unit, and moves the units that used them to
		/// AnimalGround. Only the units reset through ResetReferencesInBank, in the empty-entry
		/// path, are passed to onCleared.
		/// </summary>
		public bool PurgeStaleReferences(UnitClearedHandler onCleared)
		{
			bool result = false;

			for (int box = 0; box < ChannelHub.AppSession.DeviceCount; box++)
			{
				if (this.boxInfos[box] == null)
				{
					continue;
				}

				// examine custom referencing to make sure none of the referenced signals are behind this VirtualUnitInfo
#pragma warning disable
				for (short bank = 0; bank < this.GetBankCount(box); bank++)
				{
					foreach (ReferenceID referenceId in Enum.GetValues(typeof(ReferenceID)))
					{
						if (referenceId == ReferenceID.AnimalGround
							|| referenceId == ReferenceID.DedicatedReferenceWire)
						{
							continue; // AnimalGround is a valid virtual channel
						}

						PhysicalUnitInfo referencedUnit;
						referencedUnit = this.References.GetUnit(box, bank, referenceId); // previously mapped physical unit

						if (referencedUnit != null)
						{
							// When the same unit already appears under a lower-numbered id in this
							// bank, this id's entry is cleared, so the lowest id keeps the unit.
							for (int otherReferenceId = 0; otherReferenceId < (int)referenceId; otherReferenceId++)
							{
								if (this.References.GetUnit(box, bank, (ReferenceID)otherReferenceId) == referencedUnit)
								{
									this.References.SetUnit(box, bank, referenceId, null); // ensure each virtual unit only receives its own reference
									referencedUnit = null;
									break;
								}
							}
						}


						// An empty entry, whether it was empty before or was just cleared, leaves
						// no target, so its users in this bank go back to AnimalGround.
						if (referencedUnit == null)
						{
							ResetReferencesInBank(box, bank, referenceId, onCleared);
							continue;
						}
#pragma warning restore



						// The scan covers every unit of the box, not just this bank, and reads
						// each candidate's own bank entry for the id.
						bool foundExternalVirtualChannel = false;
						VirtualUnitInfo selfReferencingVui = null;
						// examine all virtual units to check if any of them give access to the vui
						for (int i = 0; i < this.VirtualUnits[box].Length; i++)
						{
							VirtualUnitInfo candidate = this.VirtualUnits[box][i];

							if (candidate.CrosspointReference != referenceId) // requested referenceId
							{
								continue;
							}
							PhysicalUnitInfo candidateReferencedUnit = this.References.GetUnit(this.VirtualUnits[box][i], referenceId);
							if (candidateReferencedUnit == null)
							{
								continue;
							}

							VirtualUnitInfo otherVui = this.GetVirtualUnit(candidateReferencedUnit);
							// skip the trivial case of referencing self, as long as that's not the only reference for self
							if (otherVui == null || otherVui.BoxIndex != box)
								continue;

							// With the automatic purge preference on, a unit whose reference
							// resolves to itself is remembered instead of counted. With it off, a
							// self-reference counts as a real use.
							if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.AutomaticallyPurgeSelfOnlyReferences)
							   && otherVui == candidate)
							{
								selfReferencingVui = candidate;
							}
							else {
								foundExternalVirtualChannel = true;
								break;
							}
						}

						// When no other user is found, the entry is cleared and only the last
						// remembered self-referencing unit is reset.
						if (!foundExternalVirtualChannel)
						{
							// clear (crosspoint) reference if this VirtualUnitInfo reads it

							// so nobody presumes to read from it
							this.References.SetUnit(box, bank, referenceId, null);
							if (selfReferencingVui != null)
							{
								selfReferencingVui.CrosspointReference = ReferenceID.AnimalGround;
							}
						}
						else
						{
							VirtualUnitInfo referencedVui = this.GetVirtualUnit(referencedUnit);
							// if the virtual channel on the other side is excluded, purge our own reference
							if (referencedVui != null && referencedVui.Exclude)
							{
								this.References.SetUnit(box, bank, referenceId, null);

								// Every unit of the box with this id, in any bank, is set back to
								// AnimalGround, and onCleared is not called for them.
								for (int cwIdx = 0; cwIdx < this.VirtualUnits[box].Length; cwIdx++)
								{
									VirtualUnitInfo other = this.VirtualUnits[box][cwIdx];

									if (other.CrosspointReference != referenceId)
										continue;

									other.CrosspointReference = ReferenceID.AnimalGround;
								}
							}
						}

						
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Finds the group of channels that share vui's stride: first = index - index % stride and
		/// last = first + stride - 1. Stride 4 with index 6 gives 4..7, and stride 1 gives the
		/// channel alone. A null unit gives 0..-1, so the callers' loops run zero times. The box's
		/// stride must not be zero, and Initialize only ensures that for boxes with a device.
		/// </summary>
		public void GetBoxChannelRange(VirtualUnitInfo vui, out int first, out int last)
		{
			first = 0;
			last = -1;

			if (vui == null)
			{
				return;
			}

			first = (vui.VirtualChannelIndex)
				- (vui.VirtualChannelIndex % this.ChannelStride[vui.BoxIndex]);
			last = (first) + this.ChannelStride[vui.BoxIndex] - 1;
		}

		/// <summary>
		/// True only when every unit in the group records spikes and none of them is referenced;
		/// with stride 1 only the unit itself is checked.
		/// </summary>
		public bool IsSpikeRecordingEnabled(VirtualUnitInfo vui)
		{
			if (vui == null)
			{
				return false;
			}


			if (this.ChannelStride[vui.BoxIndex] == 1)
			{
				return (vui.RecordSpikes) && !this.IsReferenced(vui);
			}

			int first;
			int last;
			this.GetBoxChannelRange(vui, out first, out last);
			for (int i = first; i <= last; i++)
			{
				VirtualUnitInfo member = this.VirtualUnits[vui.BoxIndex][i];

				if (!member.RecordSpikes || this.IsReferenced(member))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// True when any unit in the group is referenced.
		/// </summary>
		public bool HasReferencedChannels(VirtualUnitInfo vui)
		{
			if (vui == null)
			{
				return false;
			}


			if (this.ChannelStride[vui.BoxIndex] == 1)
			{
				return this.IsReferenced(vui);
			}

			int first;
			int last;
			this.GetBoxChannelRange(vui, out first, out last);
			for (int i = first; i <= last; i++)
			{
				if (this.IsReferenced(this.VirtualUnits[vui.BoxIndex][i]))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Sends a change notification for each channel of the group, so one edit refreshes every
		/// member.
		/// </summary>
		public void NotifyChanged(VirtualUnitInfo vui)
		{
			if (vui == null)
			{
				return;
			}


			int first;
			int last;
			this.GetBoxChannelRange(vui, out first, out last);
			for (int i = first; i <= last; i++)
			{
				ChannelHub.NotifyChannelChanged(vui.BoxIndex, i);
			}
		}

		/// <summary>
		/// Applies the flag to every group member and notifies each one; no member may be null.
		/// </summary>
		public void SetRecordSpikes(VirtualUnitInfo vui, bool record)
		{
			if (vui == null)
			{
				return;
			}


			int first;
			int last;
			this.GetBoxChannelRange(vui, out first, out last);
			for (int i = first; i <= last; i++)
			{
				this.VirtualUnits[vui.BoxIndex][i].RecordSpikes = record;
				ChannelHub.NotifyChannelChanged(vui.BoxIndex, i);
			}
		}

		/// <summary>
		/// Loads settings from an XML container onto the existing units without resizing anything.
		/// Reference entries and unit settings are copied only where both sides have a slot. The
		/// test and simulation flags are set during the load and always cleared in the finally
		/// block. Any exception shows a message and returns false.
		/// </summary>
		public bool ReadConfiguration(string path)
		{
			try
			{
				ChannelManagerForm.IsTestAllowed = true;

				ContainerXml containerXml = new ContainerXml();
				// The mode is read before the file, and in USV mode each loaded unit's crosspoint
				// reference is forced to AnimalGround after copying.
				bool resetPreferenceFlag = ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode);

				if (!Xml.ReadXml<ContainerXml>(out containerXml, path))
				{
					return false;
				}

				VirtualUnitInfo[][] loadedUnits = containerXml.VuiArray;
				PhysicalUnitInfo[][][] referenceArray = containerXml.ReferenceArray;

				// Copying is limited by both tables' sizes at each level, so a file with fewer
				// banks or ids leaves the remaining current entries unchanged.
				if (this.References != null && referenceArray != null)
				{
					for (int box = 0; box < this.References.Units.Length; box++)
					{
						if (box >= referenceArray.Length)
							break;

						for (int bank = 0; bank < this.References.Units[box].Length; bank++)
						{
							if (bank >= referenceArray[box].Length)
								break;

							for (int referenceIdNum = 0; referenceIdNum < this.References.Units[box][bank].Length; referenceIdNum++)
							{
								if (referenceIdNum >= referenceArray[box][bank].Length)
									break;
								
								PhysicalUnitInfo referencedUnit = referenceArray[box][bank][referenceIdNum];

								this.References.SetUnit(box, (short)bank, (ReferenceID)referenceIdNum, referencedUnit);
							}
						}
					}
				}

				for (int box = 0; box < this.VirtualUnits.Length; box++)
				{
					if (box >= loadedUnits.Length )
						break;

					if(loadedUnits[box] != null 
						&& this.VirtualUnits[box] != null)
					{
						for (int chan = 0; chan < this.VirtualUnits[box].Length; chan++)
						{
							if(chan >= loadedUnits[box].Length)
								break;

							if(this.VirtualUnits[box][chan] != null
								&& loadedUnits[box][chan] != null)
							{
								// The existing unit object stays in place, so PhysicalUnitMap and
								// VirtualUnitMap keep pointing at it.
								this.VirtualUnits[box][chan].CopyFrom(loadedUnits[box][chan]);
								if (resetPreferenceFlag)
								{
									this.VirtualUnits[box][chan].CrosspointReference = ReferenceID.AnimalGround;
								}
							}
						}
					}
					
				}

				// A file without a reference array returns here, skipping the purge and the
				// per-channel refresh below.
				if (referenceArray == null)
				{
					return true;
				}

				// Stale references are purged, with no callback, before every present channel is
				// refreshed.
				this.PurgeStaleReferences(null);
				ChannelManagerForm.IsTestAllowed = false;
				ChannelManagerForm.IsSimulationEnabled = true;

				for (int box = 0; box < this.VirtualUnits.Length; box++)
				{
					if (this.VirtualUnits[box] != null)
					{
						for (int idx_ch = 0; idx_ch < this.VirtualUnits[box].Length; idx_ch++)
						{
							if (this.VirtualUnits[box][idx_ch] != null)
							{
								ChannelHub.RefreshChannel(box, idx_ch);
							}
						}
						
					}
				}

				return true;
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error reading configuration file: \"" + ex.Message + "\"");
				return false;
			}
			finally
			{
				ChannelManagerForm.IsTestAllowed = false;
				ChannelManagerForm.IsSimulationEnabled = false;
			}
		}

		/// <summary>
		/// Serializes the units, the reference table and the strides. On an exception the error is
		/// logged only when reportErrors is set, and false is returned in both cases.
		/// </summary>
		public bool WriteConfiguration(string path, bool reportErrors)
		{
			try
			{
				return Xml.WriteXml<ContainerXml>(new ContainerXml(VirtualUnits, this.References.Units, this.ChannelStride), path);
			}
			catch (Exception ex)
			{
				if (reportErrors)
				{
					Logger.LogError("Error: " + ex.Message + "\r\n\r\nwhile writing XML file: " + path);
				}
				return false;
			}
		}

		#region The names other classes use for the members above

		/// <summary>
		/// These give other names to the reference table, the reverse map and the per-box unit
		/// arrays.
		/// </summary>
		public ReferenceTable CrosspointTable { get { return References; } }
		public ReferenceTable Crosspoints { get { return References; } }
		public VirtualUnitInfo[,,] VirtualChannelMask { get { return VirtualUnitMap; } }
		public VirtualUnitInfo[,,] virtualUnitInfo { get { return VirtualUnitMap; } }
		public VirtualUnitInfo[][] instanceArray { get { return VirtualUnits; } }
		public VirtualUnitInfo[][] PointProcessingModules { get { return VirtualUnits; } }

		// A device's physical channel to its virtual unit.
		public VirtualUnitInfo FindVirtualUnit(DaqDeviceId deviceId, int channel) { return GetVirtualUnit(deviceId, channel); }
		public VirtualUnitInfo FindVirtualUnit(int boardNum, int instance, int channel) { return GetVirtualUnit(boardNum, instance, channel); }
		public VirtualUnitInfo GetVirtualUnitInfo(DaqDeviceId deviceId, int channel) { return GetVirtualUnit(deviceId, channel); }
		public VirtualUnitInfo GetVirtualChannelOfSpecificType(DaqDeviceId deviceId, int channel) { return GetVirtualUnit(deviceId, channel); }

		// A box's channel to its virtual unit.
		public VirtualUnitInfo GetVirtualUnitInfo(int box, int channel) { return FindVirtualUnit(box, channel); }
		public VirtualUnitInfo GetUnitInfo(int box, int channel) { return FindVirtualUnit(box, channel); }

		public int GetChannelReference(VirtualUnitInfo vui) { return GetReferenceChannel(vui); }
		public void setRecordSpikes(VirtualUnitInfo vui, bool record) { SetRecordSpikes(vui, record); }
		/// <summary>References to channels that were excluded are cleared.</summary>
		public bool UpdateExcludedChannels(UnitClearedHandler onCleared) { return PurgeStaleReferences(onCleared); }

		// The settings file.
		public bool LoadConfigFile(string path) { return ReadConfiguration(path); }
		/// <summary>
		/// verify loads and applies the file in the same way as LoadConfigFile.
		/// </summary>
		public bool verify(string path) { return ReadConfiguration(path); }
		public bool SaveConfigFile(string path, bool reportErrors) { return WriteConfiguration(path, reportErrors); }
		public bool Save(string path, bool reportErrors) { return WriteConfiguration(path, reportErrors); }

		// Every channel (box -1) or a box's channels back to the defaults of the experiment type.
		public void Reload(int box) { ApplyDefaultConfiguration(box); }
		public void ResetTimers(int box) { ApplyDefaultConfiguration(box); }
		public void ResetToDefaults(int box) { ApplyDefaultConfiguration(box); }

		/// <summary>Every channel is shown again with its settings.</summary>
		public void RefreshUnits()
		{
			if (VirtualUnits == null)
				return;
			for (int box = 0; box < VirtualUnits.Length; box++)
				if (VirtualUnits[box] != null)
					for (int ch = 0; ch < VirtualUnits[box].Length; ch++)
						ChannelHub.RefreshChannel(box, ch);
		}

		// A device has included or excluded its channels: the displays follow.
		public void ResetVirtualChannels() { ChannelHub.Display.RefreshAll(); }
		public void ResetChannels() { ChannelHub.Display.RefreshAll(); }
		/// <summary>
		/// Reports each channel of the box to ChannelHub, passing true as the last argument only
		/// for the box's final channel; an invalid or empty box does nothing.
		/// </summary>
		public void UpdateNumAcquiredChannelsInVirtualChannelsDict(int box)
		{
			if (VirtualUnits == null || box < 0 || box >= VirtualUnits.Length || VirtualUnits[box] == null)
				return;
			for (int ch = 0; ch < VirtualUnits[box].Length; ch++)
				ChannelHub.UpdateRecordingChannels(box, ch, ch == VirtualUnits[box].Length - 1);
		}

		#endregion

		// manual channel reference mapping, custom reference layout for each box and bank
		public class ReferenceTable
		{
			/// <summary>
			/// Indexed by box, bank and reference id. Each box has two banks of eight entries, so
			/// bank must be 0 or 1 and the id's numeric value below 8.
			/// </summary>
			public readonly PhysicalUnitInfo[][][] Units;
			private readonly int[] boxFlags;

			public ReferenceTable(int numBoxes)
			{
				this.boxFlags = new int[numBoxes];

				this.Units = new PhysicalUnitInfo[numBoxes][][];

				for (int i = 0; i < numBoxes; i++)
				{
					this.Units[i] = new PhysicalUnitInfo[2][];
					this.Units[i][0] = new PhysicalUnitInfo[8]; // 8 = number of available reference types
					this.Units[i][1] = new PhysicalUnitInfo[8];
				}
			}

			public PhysicalUnitInfo GetUnit(int box, short bank, ReferenceID referenceId)
			{
				return this.Units[box][bank][(int)referenceId];
			}
			/// <summary>
			/// Uses the unit's box and its bank within that box.
			/// </summary>
			public PhysicalUnitInfo GetUnit(VirtualUnitInfo vui, ReferenceID referenceId)
			{
				int box = vui.BoxIndex;
				short bank = vui.GetBankWithinBox();

				return this.GetUnit(box, bank, referenceId);
			}

			/// <summary>
			/// Writes without any notification, whereas ClearUnit and AssignUnit notify ChannelHub.
			/// </summary>
			public void SetUnit(int box, short bank, ReferenceID referenceId, PhysicalUnitInfo physicalUnit)
			{
				this.Units[box][bank][(int)referenceId] = physicalUnit;
			}
			/// <summary>
			/// Stores physicalUnit and always sends a reference change for the box and id. When the
			/// entry actually changed, the old and new targets also get target notifications, each
			/// only if it maps to a virtual unit. The new target's virtual unit is looked up before
			/// the write. Returns true in every case.
			/// </summary>
			public bool AssignUnit(int box, short bank, ReferenceID referenceId, PhysicalUnitInfo physicalUnit, ChannelMap map)
			{
				PhysicalUnitInfo pu_before = this.Units[box][bank][(int)referenceId];

				VirtualUnitInfo newVui = map.GetVirtualUnit(physicalUnit);

				this.Units[box][bank][(int)referenceId] = physicalUnit;

				ChannelHub.NotifyReferenceChanged(box, referenceId);

				if (pu_before != physicalUnit) // if changed
				{
					if (pu_before != null)
					{
						VirtualUnitInfo previousVui = map.GetVirtualUnit(pu_before);

						if (previousVui != null)
						{
							ChannelHub.NotifyReferenceTargetChanged(box, previousVui.VirtualChannelIndex);
						}
					}

					if (physicalUnit != null && newVui != null)
					{
						ChannelHub.NotifyReferenceTargetChanged(box, newVui.VirtualChannelIndex);
					}
				}

				return true;
			}

			public void ClearUnit(int box, short bank, ReferenceID referenceId)
			{
				this.Units[box][bank][(int)referenceId] = null;
				ChannelHub.NotifyReferenceChanged(box, referenceId);
			}

			public PhysicalUnitInfo[][][] Entries { get { return Units; } }
			public void ClearEntry(int box, short bank, ReferenceID referenceId) { ClearUnit(box, bank, referenceId); }
			public bool TrySetCrosspoint(int box, short bank, ReferenceID referenceId, PhysicalUnitInfo physicalUnit, ChannelMap map) { return AssignUnit(box, bank, referenceId, physicalUnit, map); }
		}

		/// <summary>
		/// Receives each unit whose crosspoint reference ResetReferencesInBank sets back to
		/// AnimalGround.
		/// </summary>
		public delegate void UnitClearedHandler(VirtualUnitInfo vui);
	}
}
