/*
 * Maps box positions to data-acquisition devices and compares physical channels. DaqMap holds an
 * array of DaqBoxDescriptor slots, where a null slot or a DeviceIndex below zero means unassigned.
 * Only assigned slots count as devices and get consecutive ephys tab indices, and descriptors that
 * share a device index and instance pool their channel counts. PhysicalUnitInfo identifies a
 * physical channel, and its equality and hash use only the board and channel numbers.
 */
using static ClassLibraryShared.DataStructuresBase;
using System;
using System.Linq;

namespace MiteVex.DataStructures
{
    public class PhysicalUnitInfo
    {
        #region Fields

        private int boxNum;
        private int instance;
        private int bankNum;
        private int chanNum;
        #endregion Fields

        public PhysicalUnitInfo()
        {
            boxNum = 0;
            instance = 0;
            chanNum = 0;
            bankNum = 0;
        }

        /// <summary>
        /// The deviceIndex argument becomes the board number exposed by BoardNum.
        /// </summary>
        public PhysicalUnitInfo(int deviceIndex, int instance, int bankNum, int chanNum)
        {
            this.boxNum = deviceIndex;
            this.instance = instance;
            this.chanNum = chanNum;
            this.bankNum = bankNum;
        }


        #region Properties

        public int BoardNum
        {
            get { return boxNum; }
            set { boxNum = value; }
        }

        public int Instance
        {
            get { return instance; }
            set { instance = value; }
        }

        public int ChanNum
        {
            get { return chanNum; }
            set { chanNum = value; }
        }

        /// <summary>
        /// Read-only: the bank is set only through the constructor, and GetBank returns the same
        /// value.
        /// </summary>
        public int BankNum
        {
            get { return bankNum; }
        }

        #endregion Properties

        public int GetBank()
        {
            return this.bankNum;
        }

        #region Object Overrides

        /// <summary>
        /// Instance and bank are ignored, so two units on the same board and channel are equal even
        /// on different banks.
        /// </summary>
        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null)
            {
                return false;
            }

            // If parameter cannot be cast to PhysicalUnitInfo return false.
            PhysicalUnitInfo p = obj as PhysicalUnitInfo;
            // Casting to object compares the reference directly and keeps the overloaded ==
            // operator below from being called.
            if ((object)p == null)
            {
                return false;
            }

            // Return true if the fields match:
            return (p.BoardNum == this.BoardNum) && (p.ChanNum == this.ChanNum);
        }

        public override int GetHashCode()
        {
            // Uses the same two fields as Equals so equal units hash alike, e.g. board 2, channel
            // 5 gives (2 << 12) + 5 = 8197.
            return (this.BoardNum << 12) + this.ChanNum;
        }

        public static bool operator ==(PhysicalUnitInfo pa, PhysicalUnitInfo pb)
        {
            // ReferenceEquals is used instead of == so that the null checks do not recurse into
            // this operator.
            if (ReferenceEquals(pa, null) && ReferenceEquals(pb, null))
            {
                return true;
            }

            // If both are the same instance, return true.
            if (ReferenceEquals(pa, pb))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (ReferenceEquals(pa, null) || ReferenceEquals(pb, null))
            {
                return false;
            }

            return (pa.BoardNum == pb.BoardNum) && (pa.ChanNum == pb.ChanNum);
        }

        public static bool operator !=(PhysicalUnitInfo pa, PhysicalUnitInfo pb)
        {
            return !(pa == pb);
        }

        #endregion Object Overrides
    }
}
namespace MiteVex.DataStructures
{
    /// <summary>
    /// manages how we map from an array of super channels to a physical box and channel
    /// </summary>
    public class DaqMap
    {
        #region Fields

        public DaqBoxDescriptor[] DaqBoxDescriptorArray;
        public FileFormats saveFileFormat;

        #endregion Fields

        #region Constructors

        public DaqMap()
        {
        }
        public DaqMap(int numBoxes)
        {
            this.Clear(numBoxes);
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// A box's tab index is the number of assigned slots before it, e.g. slots [assigned, null,
        /// assigned] give box 2 tab 1; an unassigned box or one past the end gives -1.
        /// </summary>
        public int GetEphysTabIndexFromBoxIndex(int boxIndex)
        {
            int tabCount = 0;
            for (int index = 0; index < DaqBoxDescriptorArray.Length; index++)
            {
                if (this.DaqBoxDescriptorArray[index] == null || this.DaqBoxDescriptorArray[index].DeviceIndex < 0)
                {
                    if (boxIndex == index)
                    {
                        return -1;
                    }
                }
                else
                {
                    if (boxIndex == index)
                    {
                        return tabCount;
                    }
                    tabCount++;
                }
            }
            return -1;
        }

        /// <summary>
        /// The inverse of GetEphysTabIndexFromBoxIndex: with slots [assigned, null, assigned], tab
        /// 1 returns box 2, and a tab past the last assigned slot returns -1.
        /// </summary>
        public int GetBoxIndexFromEphysTabIndex(int tabIndex)
        {
            int tabCount = 0;
            for (int index = 0; index < DaqBoxDescriptorArray.Length; index++)
            {
                if (this.DaqBoxDescriptorArray[index] != null && this.DaqBoxDescriptorArray[index].DeviceIndex >= 0)
                {
                    if (tabCount == tabIndex)
                    {
                        return index;
                    }
                    tabCount++;
                }
            }
            return -1;
        }

        public DaqBoxDescriptor GetDeviceFromBoxIndex(int boxIndex)
        {
            if (this.DaqBoxDescriptorArray == null || this.DaqBoxDescriptorArray.Length == 0)
            {
                // With no slots, a new unassigned descriptor is returned and not stored; otherwise
                // the stored slot is returned as it is, even if it is null.
                return new DaqBoxDescriptor(-1, -1, -1, -1, false);
            }
            return this.DaqBoxDescriptorArray[boxIndex];
        }

        #region configuration and related stuff
        public int GetConfiguredChannelCount(int boxIndex)
        {
            if (boxIndex >= DaqBoxDescriptorArray.Length)
            {
                return 0;
            }
            DaqBoxDescriptor boxDescriptor = DaqBoxDescriptorArray[boxIndex];
            if (boxDescriptor == null || boxDescriptor.DeviceIndex < 0)
            {
                return 0;
            }

            // check all descriptors with this same devindex and devinstance to find channels -- cannot look for anything else because the list is not in order
            int numChannels = 0;
            // Sums every slot with the same device index and instance, this one included, e.g. two
            // slots on device 0 instance 0 with 32 channels each give 64 for either box.
            for (int j = 0; j < DaqBoxDescriptorArray.Length; j++)
            {
                DaqBoxDescriptor testDescriptor = DaqBoxDescriptorArray[j];
                if (testDescriptor != null && testDescriptor.DeviceIndex == boxDescriptor.DeviceIndex && testDescriptor.DeviceInstance == boxDescriptor.DeviceInstance)
                {
                    numChannels += testDescriptor.NumChannels;
                }
            }
            return numChannels;
        }

        public void SetDevice(int boxIndex, int devIndex, int devInstance, int bank, int numChannels, bool bankMode)
        {
            this.DaqBoxDescriptorArray[boxIndex] = new DaqBoxDescriptor(devIndex, devInstance, bank, numChannels, bankMode);
        }

        /// <summary>
        /// Stores a copy, so later changes to dd do not reach the map; null stores an unassigned
        /// descriptor.
        /// </summary>
        public void SetDevice(int boxIndex, DaqBoxDescriptor dd)
        {
            if (dd == null)
            {
                this.DaqBoxDescriptorArray[boxIndex] = new DaqBoxDescriptor(-1, -1, 0, 0, false);
                return;
            }

            this.DaqBoxDescriptorArray[boxIndex] = new DaqBoxDescriptor(dd.DeviceIndex, dd.DeviceInstance, dd.Bank, dd.NumChannels, dd.BankMode);
        }

        public void Clear(int numBoxes)
        {
            // Discards all existing slots; every slot of the new array starts null, which counts
            // as unassigned.
            this.DaqBoxDescriptorArray = new DaqBoxDescriptor[numBoxes];
        }

        public void Resize(int numBoxes)
        {
            if (numBoxes == this.DaqBoxDescriptorArray.Length)
            {
                return;
            }
            // Array.Resize keeps the slots that still fit, drops those past the new length and
            // leaves any added slots null.
            Array.Resize<DaqBoxDescriptor>(ref DaqBoxDescriptorArray, numBoxes);
        }

        /// <summary>
        /// Uses the same assigned-slot test as the tab index methods, so the result equals the
        /// number of ephys tabs.
        /// </summary>
        public int CountDevicesInUse()
        {
            int devicesInUse = 0;
            foreach (DaqBoxDescriptor daqBoxDescriptor in this.DaqBoxDescriptorArray)
            {
                if (daqBoxDescriptor != null && daqBoxDescriptor.DeviceIndex >= 0)
                {
                    devicesInUse++;
                }
            }
            return devicesInUse;
        }

        public DaqBoxDescriptor GetFirstDevice()
        {
            // Returns the first non-null slot even when its DeviceIndex is negative, and null when
            // every slot is null.
            for (int i = 0; i < this.DaqBoxDescriptorArray.Length; i++)
            {
                if (DaqBoxDescriptorArray[i] != null)
                {
                    return DaqBoxDescriptorArray[i];
                }
            }
            return null;
        }

        #endregion configuration and related stuff

        #endregion Public Methods

        #region Nested Classes

        public class DaqBoxDescriptor
        {
            public int DeviceIndex;
            public int DeviceInstance;
            public int Bank;
            public int NumChannels;
            public bool BankMode;

            /// <summary>
            /// Starts unassigned with DeviceIndex -1; NumChannels and BankMode keep their defaults
            /// of 0 and false.
            /// </summary>
            public DaqBoxDescriptor()
            {
                DeviceIndex = -1;
                DeviceInstance = -1;
                Bank = 0;
            }

            /// <summary>
            /// NumChannels holds the channel count at assignment time, and
            /// GetConfiguredChannelCount sums it.
            /// </summary>
            public DaqBoxDescriptor(int availableDeviceIndex, int deviceInstance, int bank, int numChannelsAtAssignment, bool bankMode)
            {
                DeviceIndex = availableDeviceIndex;
                DeviceInstance = deviceInstance;
                Bank = bank;
                NumChannels = numChannelsAtAssignment;
                BankMode = bankMode;
            }
        }
        #endregion Nested Classes
    }
}
