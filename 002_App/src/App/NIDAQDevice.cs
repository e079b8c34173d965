using System.Collections.Generic;
using System.Linq;

namespace App
{
    /// <summary>
    /// Placeholder for a data acquisition board whose drivers are absent; it can be listed and
    /// selected, but starting acquisition only tells the user how to get the drivers.
    /// </summary>
    class NiDaqDevice : ChannelInfo
    {
        /// <summary>
        /// The constructor used for instantiating hardware objects for this device type.
        /// </summary>
        /// <param name="deviceSettings">Pointer to the settings object containing information about the hardware to be controlled.</param>
        /// <param name="devInfo">Pointer to the device information object created at program loading.</param>
        /// <param name="deviceID">The ID of the device object that is of interest</param>
        public NiDaqDevice(SpikeRecorder deviceSettings, ParallelPortLatencyTester.DeviceInfo2 devInfo, int deviceID, int baseAcquisitionBoardDeviceIndex, int deviceIndex, bool isPrimaryForDevice) : base(devInfo, deviceSettings, deviceID, baseAcquisitionBoardDeviceIndex, deviceIndex, false, isPrimaryForDevice)
        {
            _bufferPlan = new BufferPlan(deviceIndex, OversampleRate);
        }

        /// <summary>
        /// Each call appends a new group holding exactly one device info, so calling it twice lists
        /// the board twice.
        /// </summary>
        public new static void AddDeviceGroup(ref List<List<ParallelPortLatencyTester.DeviceInfo2>> UniqueDeviceList, bool isActive)
        {
            UniqueDeviceList.Add(new List<ParallelPortLatencyTester.DeviceInfo2>());
            UniqueDeviceList.Last().Add(new NiDaqDeviceInfo());
        }

        /// <summary>
        /// Always fails after showing the message, so the caller never sees this device as running.
        /// </summary>
        public override bool StartAcquisition(bool referencingOn = false, bool forceRestart = false)
        {
            System.Windows.Forms.MessageBox.Show("NI-DAQ drivers are not installed. Please download and install them by going to http://www.ni.com/downloads/ni-drivers/ and searching for \"NIDAQ runtime\"");

            return false;
        }

        public class NiDaqDeviceInfo : ParallelPortLatencyTester.DeviceInfo2
        {
            /// <summary>
            /// The device info is marked active and needing setup so the user is steered toward
            /// installing the drivers.
            /// </summary>
            public NiDaqDeviceInfo() : base("National Instruments DAQ board", "NI-DAQ drivers not installed", "", "", true)
            {
                RequiresSetup = true;
            }
        }
    }
}
