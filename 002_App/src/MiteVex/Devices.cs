/*
 * Runs a parallel-port loop test on a background thread while the app is Running or Saving. It
 * also forwards channel and device calls from the app to the ChannelInfo entries in
 * AppState.Boxes. The tester registers itself in AppState and follows run-state changes. Running
 * or Saving starts the worker if none is alive, while Stopped and unlisted states raise a stop
 * flag that the worker polls. The worker toggles bit 0 of the port's control register, reads it
 * back, and records edge timings into the ephys data while the device collects. DeviceInfo2 is the
 * shared description of a DAQ device, and DaqDeviceId maps an index and instance to one array
 * slot.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using GalmevanLibrary;
using FTD2XX_NET;
using System.ComponentModel;
using System.Reflection.Emit;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using MiteVex.DataStructures;

namespace MiteVex
{
    /// <summary>
    /// Pairs a device index with its instance number so both can be flattened into a single array
    /// slot.
    /// </summary>
    public class DaqDeviceId
    {
        public int DeviceIndex, DeviceInstance;
        public DaqDeviceId(int devIndex, int devInstance)
        {
            DeviceIndex = devIndex;
            DeviceInstance = devInstance;
        }

        /// <summary>
        /// Index 2 with instance 5 gives 2 * 128 + 5 = 261. Slots stay distinct only while the
        /// instance is between 0 and 127.
        /// </summary>
        public int ArrayIndex
        {
            get
            {
                return DeviceIndex * 128 + DeviceInstance;
            }
        }
    }
}
    namespace App
    {
        /// <summary>
        /// Owns the diagnostics worker thread and serves as the app's entry point for device calls.
        /// Most methods look up a ChannelInfo through AppState.Boxes and skip boxes that have none.
        /// </summary>
        internal class ParallelPortLatencyTester
        {
            private const bool DebugOutput = false;
            private Thread latencyThread;
            /// <summary>
            /// Cleared before a worker starts and again when it exits. It is set by Shutdown and by
            /// the handler for Stopped and unlisted states, and the worker checks it once per pass.
            /// </summary>
            private bool stopRequested;
            /// <summary>
            /// Interval after which the output bit flips, compared against differences of
            /// Clock.GetTimerValue readings.
            /// </summary>
            private double toggleIntervalMs = 50;

            public ParallelPortLatencyTester()
            {
                // Shutdown removes this handler with a fresh delegate, which still matches because
                // delegates compare equal by target and method.
                AppState.RunStateChanged += new AppState.RunStateHandler(OnRunStateChanged);
                AppState.LatencyTester = this;
                // Allocates only the outer array, one empty entry per device group, before
                // handlers are created and the configuration is applied.
                AppState.Boxes.Config.PhysicalUnits = new PhysicalUnitInfo[AppState.Boxes.DeviceGroups.Count][][];
                AppState.Boxes.CreateHandlers();
                AppState.Boxes.ApplyConfiguration();
            }

            // Run state change handler
            protected void OnRunStateChanged(AppState.PulseKind nextState, double time)
            {
                // Disconnected leaves the flag and any running worker untouched, while Stopped and
                // every state not listed ask the worker to end.
                switch (nextState)
                {
                    case AppState.PulseKind.Running:
                    case AppState.PulseKind.Saving:
                        {
                            // Switching between Running and Saving keeps the existing worker. A
                            // new thread is made only after the old one has cleared latencyThread
                            // on exit.
                            if (latencyThread == null)
                            {
                                stopRequested = false;
                                latencyThread = new Thread(new ParameterizedThreadStart(ParallelPortDiagnostics));
                                // A background thread does not keep the process alive when the app
                                // exits.
                                latencyThread.IsBackground = true;
                                // The device index is passed boxed and unboxed back to int inside
                                // the worker.
                                latencyThread.Start(AppState.ParallelPortDeviceIndex);
                                Logger.Log("Created new thread for Parallel Port latency testing.");
                            }
                            break;
                        }

                    case AppState.PulseKind.Stopped:
                        {
                            stopRequested = true;
                            break;
                        }
                    case AppState.PulseKind.Disconnected:
                        {
                            break;
                        }

                    default:
                        {
                            stopRequested = true;
                            break;
                        }
                }
            }

            public void SetChannelValue(int boxIndex, int channel, int value)
            {
                // A box without a device is ignored silently, as in the other per-box calls below.
                ChannelInfo device = AppState.Boxes.GetDevice(boxIndex);
                if (device != null)
                {
                    device.SetChannelValue(boxIndex, channel, value);
                }
            }
            public void SetChannelReference(int boxIndex, int channel, ReferenceID reference)
            {
                ChannelInfo device = AppState.Boxes.GetDevice(boxIndex);
                if (device != null)
                {
                    device.SetChannelReference(boxIndex, channel, reference);
                }
            }

            /// <summary>
            /// Sends the stop command and shuts down all devices.
            /// </summary>
            public void Shutdown()
            {
                // Stop is sent with -1 for all three targets before the devices shut down. The
                // worker sees the flag on its next pass, but it is not waited for.
                AppState.SendCommand(AppState.DeviceCommand.Stop, -1, -1, -1);
                stopRequested = true;
                foreach (ChannelInfo device in AppState.Boxes.DeviceList)
                {
                    if (device != null)
                    {
                        device.Shutdown();
                    }
                }
                // The configuration is saved after the devices shut down and before the output
                // file is closed.
                ApplyLatencyConfig();
                // OutputFile must still be open here. It is flushed, closed and then set to null.
                AppState.Boxes.OutputFile.Flush();

                AppState.Boxes.OutputFile.Close();
                AppState.Boxes.OutputFile = null;

                AppState.RunStateChanged -= new AppState.RunStateHandler(OnRunStateChanged);

            }

            public ChannelInfo.BoardStatus GetChannelFlags(int boxIndex)
            {
                ChannelInfo device = AppState.Boxes.GetDevice(boxIndex);
                if (device != null)
                {
                    return device.GetChannelFlags(boxIndex);
                }
                // With no device, the box reports both status flags as false.
                return new ChannelInfo.BoardStatus(false, false);
            }

            public bool TryRestartAnalog()
            {
                var RestartNeeded = false;
                foreach (ChannelInfo device in AppState.Boxes.DeviceList)
                {
                    // Only devices that request a restart and are not collecting are touched. The
                    // result stays false unless at least one restart call returns true.
                    if ((device != null) && device.RequestRestartAnalogFlag && !device.IsCollecting)
                    {
                        // The restart is called first, so every requesting device is restarted
                        // even after an earlier one returned true.
                        RestartNeeded = device.StartAnalogChannels(true, false) || RestartNeeded;
                    }
                }
                return RestartNeeded;
            }

            public void ResetChannels()
            {
                foreach (ChannelInfo device in AppState.Boxes.DeviceList)
                {
                    if (device != null)
                    {
                        device.ResetChannels();
                    }
                }
            }

            public void InitializeChannels()
            {
                foreach (ChannelInfo device in AppState.Boxes.DeviceList)
                {
                    if (device != null)
                    {
                        device.InitializeChannels();
                    }
                }
            }

            public void ResetChannel(int boxIndex)
            {
                ChannelInfo device = AppState.Boxes.GetDevice(boxIndex);
                if (device != null)
                {
                    device.ResetChannel(boxIndex);
                }
            }

            public bool AnyChannelActive()
            {
                foreach (ChannelInfo device in AppState.Boxes.DeviceList)
                {
                    // Returns at the first collecting device. The result is false when none
                    // collect or the list holds only nulls.
                    if ((device != null) && device.IsCollecting)
                        return true;
                }
                return false;
            }

            public void ApplyLatencyConfig()
            {
                // Reached both from Shutdown and through SyncSettings. It writes the current Boxes
                // configuration to the preferences file.
                AppState.Boxes.Config.Save(ProgramPreferences.ConfigFile, false);
            }

            public void SetVirtualUnit(VirtualUnitInfo unitInfo, ReferenceID reference)
            {
                ChannelInfo device = AppState.Boxes.GetDevice(unitInfo.BoxIndex);
                if (device != null)
                {
                    device.SetVirtualUnit(unitInfo, reference);
                }
            }

            public void StartAnalogChannels(bool parameterOnly = false, bool colListenerOnly = false)
            {
                foreach (ChannelInfo device in AppState.Boxes.DeviceList)
                {
                    if (device != null)
                    {
                        device.StartAnalogChannels(parameterOnly, colListenerOnly);
                    }
                }
            }

            public void ConfigureChannel(AppState.DataChannel dataChannel, int boxIndex, bool enable, double level = -1d, double gain = 1d)
            {
                ChannelInfo device = AppState.Boxes.GetDevice(boxIndex);
                if (device != null)
                {
                    device.ConfigureChannel(dataChannel, boxIndex, enable, level, gain);
                }
            }

            public void StopAllChannels()
            {
                foreach (ChannelInfo device in AppState.Boxes.DeviceList)
                {
                    if (device != null)
                    {
                        device.StopAllChannels();
                    }
                }
            }

            // The main window's names for the calls above.
            public bool NoEphysExpected() { return !AnyChannelActive(); }
            public void SyncSettings() { ApplyLatencyConfig(); }
            public void StopAllInitializedDAQ() { StopAllChannels(); }
            public void triggerConfigUpdate() { InitializeChannels(); }
            /// <summary>
            /// Both of these names lead to the same reinitialisation of every device's channels.
            /// </summary>
            public void SendModulesFilterInfoToDSPs_And_Reprogram() { InitializeChannels(); }

            /// <summary>The channel manager shows the channel settings again.</summary>
            public void updateSpikerConfigPanel()
            {
                // Does nothing when no configuration window is open.
                if (AppState.Boxes.ConfigurationWindow != null)
                    AppState.Boxes.ConfigurationWindow.SelectTestTypeRadio(AppState.Boxes.Config);
            }

            public void UpdateThirdPartyRecListFromChecks() { updateSpikerConfigPanel(); }

            public double GetChannelValue(int boxIndex, bool exactRate)
            {
                // Indexes DeviceList directly rather than going through GetDevice, so boxIndex
                // must be in range and hold a device. The value -1 is passed as the second
                // argument.
                return AppState.Boxes.DeviceList[boxIndex].GetChannelValue(exactRate, -1);
            }
            private void ParallelPortDiagnostics(object state)
            {
                var boxIndex = (int)state;
                var previousBit = false;
                var lastTime = 0d;
                var computationEnd = 0.0d;
                // The raw timer is read once before the checks, and that value is not kept.
                Clock.GetRawTimer(0);
                if (GalmevanLibrary.Tools.GetNumberCpuCores() <= 1)
                {
                    GalmevanLibrary.Tools.ModelessMessageBox("Parallel port diagnostics require at least 2 CPU cores.", 0, "");
                    return;
                }

                ParallelPort.IsXP64Bit(); // Initial call to the port functions; the result is not needed.
                if (!ParallelPort.IsInpOutDriverOpen())
                {
                    GalmevanLibrary.Tools.ModelessMessageBox("Parallel port diagnostics on 64-bit machine requires running as Administrator", 0, "");
                    return;
                }

                // Real-time process class and highest thread priority reduce preemption of this
                // spinning loop. Its only yields are the Sleep(0) calls below.
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.RealTime;
                latencyThread.Priority = ThreadPriority.Highest;

                double transitionTime = 0;
                lastTime = Clock.GetTimerValue();
                var lastComputationEnd = lastTime;
                var lastPollTime = Clock.GetTimerValue();
                // Three reference points are kept. lastPollTime times the toggle,
                // lastToggleCounter holds raw counts for rising-edge latency, and
                // lastComputationEnd feeds the falling-edge figure.
                var lastToggleCounter = Clock.GetRawTimer(0);
                bool outputBit = false;
                while (!stopRequested)
                {
                    // Sleep(0) gives up the rest of the time slice only to ready threads of equal
                    // or higher priority, so the loop stays busy.
                    Thread.Sleep(0);
                    Thread.Sleep(0);

                    double pollTime = Clock.GetTimerValue();
                    // lastPollTime moves only when the read bit changes. If a written flip does
                    // not read back, the toggle repeats on every pass once the interval has
                    // passed.
                    if (pollTime - lastPollTime > toggleIntervalMs)
                    {
                        outputBit = !outputBit;
                        lastToggleCounter = Clock.GetRawTimer(0);
                        ParallelPort.ControlRegister = (short)(outputBit ? 1 : 0);
                    }
                    // The bit is read back from the same register it was written to. When the
                    // register returns what was written, a flip made on this pass shows up as an
                    // edge on this same pass.
                    bool inputBit = (ParallelPort.ControlRegister & 1) > 0;

                    computationEnd = Clock.GetTimerValue();
                    double counterNow = Clock.GetRawTimer(0);

                    // A rising edge is logged only while Running, as a raw-counter difference from
                    // the write that raised the output.
                    if (inputBit && (!previousBit) && (AppState.RunState == AppState.PulseKind.Running))
                    {
                        // The latency row is skipped while the device is not collecting, but the
                        // event is still signalled.
                        if (AppState.Boxes.DeviceList[boxIndex].IsCollecting)
                        {
                            AppState.Boxes.EphysData.AddLatency(lastToggleCounter, -1, counterNow - lastToggleCounter);
                        }
                        AppState.SignalEvent(0);
                    }

                    if (!inputBit)
                    {
                        // A falling edge records its raw-counter time, and it is logged only while
                        // Saving.
                        if (previousBit)
                        {
                            transitionTime = counterNow;

                            if (AppState.RunState == AppState.PulseKind.Saving)
                            {
                                if (AppState.Boxes.DeviceList[boxIndex].IsCollecting)
                                {
                                    // lastComputationEnd and lastPollTime still hold their values
                                    // from the previous change. The figure is therefore the gap
                                    // between the poll and the end of reading on the pass that saw
                                    // the rising edge, scaled by 1/1000 and by the box's timer
                                    // frequency. For example, a gap of 0.2 at frequency 10,000,000
                                    // gives 2,000.
                                    AppState.Boxes.EphysData.AddLatency(transitionTime, -1, ((lastComputationEnd - lastPollTime) / 1000.0d) * Clock.GetTimerFrequency(boxIndex));
                                }
                                AppState.SignalEvent(0);
                            }
                        }
                    }

                    // All three reference points move together on any change, so the next toggle
                    // is timed from this transition (the delay counter is taken again at its write).
                    if (inputBit != previousBit)
                    {
                        lastComputationEnd = computationEnd;
                        lastPollTime = pollTime;
                        lastToggleCounter = Clock.GetRawTimer(0);
                    }

                    previousBit = inputBit;
                    lastTime = computationEnd;
                }
                // Clearing latencyThread lets the next Running or Saving start a new worker. If
                // the run state is not already Stopped, it is set to Stopped here.
                latencyThread = null;
                stopRequested = false;
                if (AppState.RunState != AppState.PulseKind.Stopped)
                {
                    AppState.SetRunState(AppState.PulseKind.Stopped, -1d);
                }

            }

            public enum ToggleState : int
            {
                Off = 0,
                On = 1
            }

            /// <summary>
            /// Describes one DAQ device: its naming, channel counts, rates, resolution and voltage
            /// limits. Derived device types fill in these values after the base constructor runs.
            /// </summary>
            public abstract class DeviceInfo2
            {
                public readonly string DeviceCategory;
                public readonly string Description;
                public readonly string Identifier;
                public readonly string Subtype;
                public double MaxMultiChannelRate;
                public List<double> SampleRates;
                /// <summary>Peak-to-peak input range, from the limits the device sets.</summary>
                public double VoltageRangeMv { get { return VoltageLimits.Max() - VoltageLimits.Min(); } }
                public int[] ChannelIndices;
                private int inputChannelCount;
                public int OutputChannelCount;
                public int BufferSize;
                public bool RequiresSetup;
                private bool allowMultiple = false;
                private bool enabled = false;
                private int resolutionBits = 0;

                private int saveFileOvervoltageBits;

                /// <summary>
                /// The default limits give VoltageRangeMv = 0.01 - (-0.01) = 0.02 until a derived
                /// device sets its own.
                /// </summary>
                public double[] VoltageLimits = new[] { -0.01, +0.01 };
                public List<double> AvailableGains = new List<double> { 1 };
                public bool isUseSoftwareReferencing;

                /// <summary>Highest rate of one channel.</summary>
                public double samplesPerSecond { get { return InputChannelCount > 0 ? MaxMultiChannelRate / InputChannelCount : MaxMultiChannelRate; } }
                /// <summary>
                /// The per-channel rate divided by 1000. A total of 32,000 over 16 inputs is 2,000
                /// per channel and 2.0 here. With no inputs, the full MaxMultiChannelRate is used
                /// instead.
                /// </summary>
                public float AdcSampleRate { get { return (float)(samplesPerSecond / 1000.0); } }
                public int PpolTimestampResolutionMicroseconds { get { return 1; } }
                /// <summary>
                /// Subtype is never null after construction, so reading its Length is safe. An
                /// empty subtype leaves only the category.
                /// </summary>
                public string ProductIDString { get { return Subtype.Length > 0 ? DeviceCategory + " " + Subtype : DeviceCategory; } }
                public virtual bool SupportsLfp { get { return true; } }
                public virtual bool IsSimulatingData() { return false; }

                public DeviceInfo2(string category, string description, string identifier,
               string subtype, bool isEnabled)
                {
                    // A null or empty identifier is stored as an empty string.
                    if ((identifier != null) && (identifier.Length > 0))
                    {
                        Identifier = identifier;
                    }
                    else
                    {
                        Identifier = "";
                    }
                    // GetType returns the runtime derived type even inside the base constructor.
                    // So only the two extended types get the identifier added to their category:
                    // category A with identifier D1 becomes A (D1).
                    if ((identifier != null) && (identifier.Length > 0) && this.IsExtendedDevice())
                    {
                        DeviceCategory = category + " (" + identifier + ")";
                    }
                    else
                    {
                        DeviceCategory = category;
                    }
                    this.Description = description;
                    if ((subtype == null))
                        Subtype = "";
                    else
                        Subtype = subtype;
                    // These are defaults that derived constructors may change afterward: two
                    // outputs, 16 bits, no overvoltage bits and a single instance.
                    OutputChannelCount = 2;
                    this.ResolutionBits = 16;

                    // Enabled has a private setter, so it stays fixed after construction.
                    Enabled = isEnabled;
                    this.SaveFileOvervoltageBits = 0;
                    this.AllowMultiple = false;



                }
                public int ChannelCount
                {
                    get
                    {
                        // A non-empty ChannelIndices takes precedence over InputChannelCount. When
                        // it is null or empty, the input count is used.
                        if ((ChannelIndices == null) || (ChannelIndices.Length == 0))
                        {
                            return this.inputChannelCount;
                        }
                        else
                        {
                            return ChannelIndices.Length;
                        }
                    }
                }

                public bool AllowMultiple
                {
                    get { return allowMultiple; }
                    protected set { allowMultiple = value; }
                }

                public int InputChannelCount
                {
                    get { return inputChannelCount; }
                    protected set { inputChannelCount = value; }
                }

                public virtual int ChannelsPerGroup
                {
                    get { return InputChannelCount; }
                }

                public bool Enabled
                {
                    get { return enabled; }
                    private set { enabled = value; }
                }

                public int ResolutionBits
                {
                    get { return resolutionBits; }
                    protected set { resolutionBits = value; }
                }

                public int OvervoltageRange
                {
                    // Returns 2 raised to SaveFileOvervoltageBits: 0 bits gives 1, and 3 bits
                    // gives 8.
                    get { return (1 << this.SaveFileOvervoltageBits); }
                }

                public int SaveFileOvervoltageBits
                {
                    get { return saveFileOvervoltageBits; }
                    protected set { saveFileOvervoltageBits = value; }
                }

                public virtual double VoltageScale
                {
                    // The base scale is 1 and the setter discards its value. Derived types may
                    // override both.
                    get { return 1; }
                    set { }
                }

                public int GroupCount
                {
                    get
                    {
                        // Integer division drops a partial group: 20 inputs in groups of 8 give 2.
                        // With the default ChannelsPerGroup the result is 1. An override that
                        // returns 0 while inputs are present throws DivideByZeroException.
                        if (this.InputChannelCount == 0)
                        {
                            return 0;
                        }
                        return InputChannelCount / ChannelsPerGroup;
                    }
                }

                public string GetDescription()
                {
                    // The per-channel line divides by InputChannelCount without the zero check
                    // used in samplesPerSecond. With no inputs, double division prints Infinity or
                    // NaN.
                    return (("Device category       \t: " + DeviceCategory + "\r\nDevice description    \t: " + Description + "\r\nDevice subtype        \t: " + Subtype + "\r\nDevice identifier     \t: " + Identifier + "\r\n\r\nInput channels        \t: " + InputChannelCount + "\r\nOutput channels       \t: " + OutputChannelCount + "\r\nA/D bits              \t: " + this.ResolutionBits + "\r\n\r\nVoltage input range (peak-to-peak mV)\t: " + this.VoltageRangeMv + "\r\nMax sample rate (per channel)\t: " + (this.MaxMultiChannelRate / this.InputChannelCount).ToString("F2") + "\r\nMax sample rate (multichannel)\t: " + this.MaxMultiChannelRate));
                }

                public bool IsExtendedDevice()
                {
                    // These are exact type tests, so subclasses of these types do not match.
                    return ((this.GetType() == typeof(NiBoard.NiDevice)) ||
                           (this.GetType() == typeof(NiDaqDevice.NiDaqDeviceInfo)));
                }
                public bool IsParallelDevice()
                {
                    // Only NiDaqDeviceInfo counts as a parallel device, although it also counts as
                    // extended.
                    return (this.GetType() == typeof(NiDaqDevice.NiDaqDeviceInfo));
                }
                public bool IsUsbDevice()
                {
                    return (this.GetType() == typeof(JagaDevice.Jaga16Info));
                }

                public bool IsPlaceholderDevice()
                {
                    return (this.GetType() == typeof(DemoDeviceHandler.DemoDevice));
                }

                public static void AddPlaceholderIfNeeded(List<ParallelPortLatencyTester.DeviceInfo2> devices)
                {

                    // A null or empty list is left unchanged.
                    if ((devices == null) || (devices.Count == 0))
                        return;

                    var firstDevice = devices[0];
                    // Only when the first entry is itself a DemoDevice is another DemoDevice
                    // appended, so such a list ends up with at least two. A list that starts with
                    // any other device is left as it is.
                    if (firstDevice.IsPlaceholderDevice())
                    {
                        devices.Add(new DemoDeviceHandler.DemoDevice());
                    }

                }
            }
        }
    }
