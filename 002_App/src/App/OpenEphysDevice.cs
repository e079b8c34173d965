/*
 * Provides an acquisition device that reads a fixed set of analog channels through the shared
 * DataBuffer and ChannelRegistry. AddDeviceGroup registers one device-info entry as its own group;
 * the constructor then fixes oversampling at 1 and builds the buffer plan. StartAcquisition runs
 * under _lock: it configures the buffer, includes the first InputChannelCount units, excludes the
 * rest, saves the configuration and raises the running flags. StopAcquisition clears those flags
 * so a later start can run again, and ReadSamples converts raw counts to millivolts while running.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using MiteVex.DataStructures;

namespace App
{
    class OpenEphysDevice : ChannelInfo
    {
        private int _pointCutoffValue;
        private long _samplesAvailable;
        /// <summary>
        /// Passed unchanged to DataBuffer.ProcessBoxData on every read.
        /// </summary>
        private double[] _zeroPointPerDevice;

        /// <summary>
        /// OpenEphys object constructor - calls base class's constructor and sets up oversampling.
        /// </summary>
        /// <param name="deviceSettings">Pointer to the settings object containing information about the hardware to be controlled</param>
        /// <param name="devInfo">Pointer to the device information object created at program loading.</param>
        /// <param name="deviceID">The ID of the device object that is of interest</param>
        public OpenEphysDevice(SpikeRecorder deviceSettings, ParallelPortLatencyTester.DeviceInfo2 devInfo, int deviceID, int baseAcquisitionBoardDeviceIndex, int deviceIndex, bool isPrimaryForDevice) : base(devInfo, deviceSettings, deviceID, baseAcquisitionBoardDeviceIndex, deviceIndex, true, isPrimaryForDevice)
        {
            Logger.LogEvent("Initialized OpenEphys device object " + DevInfo.Identifier + " with " + devInfo.InputChannelCount + " analog channels and " + devInfo.BufferSize + " digital channels.\r\n");

            // These must be set before the BufferPlan below, which is built from OversampleRate.
            _isZeroPointRegistrationEnabled = false;
            OversampleRate = 1;

            _bufferPlan = new BufferPlan(deviceIndex, OversampleRate);
        }

        public new static void AddDeviceGroup(ref List<List<ParallelPortLatencyTester.DeviceInfo2>> UniqueDeviceList, bool isActive)
        {
            // The group count before adding becomes the new entry's index, so with 2 groups
            // already present the entry gets index 2 and identifier "2".
            var prevDeviceCount = UniqueDeviceList.Count;
            UniqueDeviceList.Add(new List<ParallelPortLatencyTester.DeviceInfo2>());
            UniqueDeviceList.Last().Add(new OpenEphysDeviceInfo(prevDeviceCount++, isActive));
        }

        public override bool StartAcquisition(bool referencingOn = false, bool forceRestart = false)
        {
            var LockTaken = false;
            try
            {
                // LockTaken is true only if the lock was acquired, so the finally block releases
                // it only in that case.
                Monitor.Enter(_lock, ref LockTaken);

                // A second start while already initialized returns false; StopRippleDaq clears the
                // flag that allows a restart.
                if (_isDeviceInitialized || DevInfo == null)
                    return false;

                try
                {
                    DataBuffer.ConfigureDevice(DeviceIndex);
                    // Maps channel i to hardware index i, so with 32 inputs the indices run 0 to
                    // 31, and each of those units is included.
                    DevInfo.ChannelIndices = new int[DevInfo.InputChannelCount];

                    for (int i = 0; i < DevInfo.InputChannelCount; i++)
                    {
                        DevInfo.ChannelIndices[i] = i;
                        var vui = ChannelRegistry.GetVirtualUnitInfo(DeviceIndex, i);
                        vui.Exclude = false;
                    }

                    // Disable all additional channels if present
                    for (int i = DevInfo.InputChannelCount; i< ChannelRegistry.virtualUnitInfo.GetLength(2); i++)
                    {
                        var vui = ChannelRegistry.GetVirtualUnitInfo(DeviceIndex, i);
                        // The loop ends at the first unit with no registry entry, so units beyond
                        // it are left unchanged.
                        if (vui == null)
                            break;

                        vui.Exclude = true;
                    }

                    SaveDeviceConfiguration();

                    int totalNumDevices = 0;

                    // Any pending restart request is consumed here, so it does not trigger again.
                    if (RequestRestartAnalogFlag)
                    {
                        RequestRestartAnalogFlag = false;
                    }

                    IsDacqRunningFlag = true;
                    totalNumDevices++;

                    Logger.LogEvent("Started " + totalNumDevices + " JAGA device(s) with sample rate " + SampleRate + " Hz");

                    if (totalNumDevices > 0)
                    {
                        _isDeviceInitialized = true;
                        // referencingOn selects whether listeners see a restart or a first start.
                        ChannelHub.SetDeviceRunningMode(referencingOn ? ChannelHub.ChannelChangeArgs.DAQRestarting : ChannelHub.ChannelChangeArgs.DAQStarting);
                        _hasDaqBeenInitializedAndStarted = true;
                        return true;
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("No acquisition hardware detected.  Please install DAQ board(s) and relaunch program.");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    // On failure the device is marked uninitialized and listeners get the Error
                    // mode.
                    Logger.UnhandledExceptionHandler("Error while attempting to start JAGA device(s): " + e.Message);
                    _isDeviceInitialized = false;
                    ChannelHub.SetDeviceRunningMode(ChannelHub.ChannelChangeArgs.Error);
                    return false;
                }
            }
            finally
            {
                if (LockTaken)
                    Monitor.Exit(_lock);
            }
        }

        private void StopRippleDaq(bool doSkipSendingCommandDirectlyToStimulator)
        {
            // Clears the flags and announces the stop, so a later start can run again.
            _doStopAcquisition = false;
            IsDacqRunningFlag = false;
            _isDeviceInitialized = false;
            ChannelHub.SetDeviceRunningMode(ChannelHub.ChannelChangeArgs.DAQStopping);
        }

        public override void StopAcquisition()
        {
            // Stops wave output before the acquisition flags are cleared.
            GalmevanLibrary.Tools.StopWave();
            StopRippleDaq(false);
        }

        /// <summary>
        /// Reports no error and a zero status without querying hardware.
        /// </summary>
        public override int PollStatus(out bool hasEncounteredCriticalError, int channelGain)
        {
            hasEncounteredCriticalError = false;
            return 0;
        }

        public override bool ReadSamples(int numChannels2Enable, int[] selectedChannels2Enable, long bufferSizeMS)
        {
            // The scale turns a signed 16-bit count into millivolts: for example, a 6250 mV range
            // at gain 1 gives 6250 / 32768 ≈ 0.19 mV per count.
            return DataBuffer.ProcessBoxData(_zeroPointPerDevice, 0, numChannels2Enable, DeviceIndex, selectedChannels2Enable, bufferSizeMS, true, DevInfo.VoltageRangeMv / AmplifierGain / 32768d, true);
        }

        public override long GetTimestamp(int channelGain)
        {
            return 0L;
        }

        /// <summary>
        /// Every channel and unit is accepted, whatever the gain or reference.
        /// </summary>
        public override bool ValidateChannel(int channel, int channelGain, ReferenceID referenceId)
        {
            return true;
        }


        public override bool ValidateUnit(VirtualUnitInfo vui, ReferenceID referenceId)
        {
            return true;
        }

        public class OpenEphysDeviceInfo : ParallelPortLatencyTester.DeviceInfo2
        {
            /// <summary>
            /// The device index becomes the identifier string.
            /// </summary>
            public OpenEphysDeviceInfo(int deviceIndex,bool isActive) : base("OpenEphys device", "Device from OpenEphys - not fully implemented yet", deviceIndex.ToString(), "", isActive)
            {
                BufferSize = 0;

                InputChannelCount = 32;    //Only giving 32, but additional channels might be present.
                OutputChannelCount = 0;

                double sampRate = 10000;
                // 10000 Hz across 32 channels gives a combined rate of 320000 samples per second.
                MaxMultiChannelRate = sampRate * InputChannelCount;
                VoltageLimits = new double[2] { -3.125, 3.125 };
            }

            public override double VoltageScale => 1000;
        }
    }
}
