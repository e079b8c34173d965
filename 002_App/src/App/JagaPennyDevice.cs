/*
 * Acquires samples from a wireless receiver over USB with LibUsbDotNet and feeds them into the
 * recorder's channel pipeline. Starting acquisition probes the receiver to fill the tuning
 * settings, then sets rates and channels, builds the jitter buffer and starts a reader thread.
 * That thread runs queued USB transfers, reopens the device after short outages, and hands each
 * transfer to HandleTransfer. HandleTransfer can log raw bytes, feeds the jitter buffer under
 * bufferLock, and queues one asynchronous dispatch per completed frame. GetSampleCount and
 * ReadSamples hand dequeued frames out through the shared currentBuffer, so they must be called in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LibUsbDotNet;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;
using MiteVex.DataStructures;

namespace App
{
    internal class JagaPennyDevice : ChannelInfo
    {
        /// <summary>
        /// Factor used by DispatchBuffers: multiplied by the virtual sample rate and negated, e.g.
        /// 1000 Hz gives -4.1.
        /// </summary>
        public const double OffsetScale = 0.0041;
        public const bool UseLegacyReader = false;

        /// <summary>
        /// Created in StartAcquisitionImmediately2 only after ProbeDevice has set
        /// settings.Capacity, so it is null before the first start.
        /// </summary>
        private JitterBuffer jitterBuffer;
        /// <summary>
        /// Filled by DequeueFrame in GetSampleCount with the timestamp of the last frame taken.
        /// </summary>
        private long lastTimestamp;
        /// <summary>
        /// Frame dequeued by GetSampleCount and read by the next ReadSamples, so the two calls must
        /// stay paired and in order.
        /// </summary>
        private double[] currentBuffer;
        /// <summary>
        /// Guards intake into the jitter buffer in HandleTransfer; StopAcquisition takes it so it
        /// waits for a transfer already being processed.
        /// </summary>
        private object bufferLock = new object();
        /// <summary>
        /// Serialises queuing of dispatch delegates so one transfer's frames are queued together.
        /// </summary>
        private object dispatchLock = new object();
        /// <summary>
        /// Filled by ProbeDevice, either with fixed values or with values decoded from a packet
        /// header, and read when acquisition starts.
        /// </summary>
        private TuningSettings settings = new TuningSettings();

        public JagaPennyDevice(SpikeRecorder recorder, ParallelPortLatencyTester.DeviceInfo2 deviceInfo, int startingBox, int deviceIndex, int sampleRate, bool enabled)
            : base(deviceInfo, recorder, startingBox, deviceIndex, sampleRate, true, enabled)
        {
            // The value logged as digital channels is deviceInfo.BufferSize, which PennyDeviceInfo
            // sets to 0.
            Logger.Write("Initialized JAGA device object " + DevInfo.Identifier + " with " + deviceInfo.InputChannelCount + " max analog channels and " + deviceInfo.BufferSize + " digital channels.\r\n");
            isAcquiring = false;
            // Provisional value; StartAcquisitionImmediately2 picks 1 or 2 once the probe has set
            // DelayMilliseconds.
            OversampleRate = 2;
            InitializeBuffers();
            rateTracker = new BufferPlan(sampleRate, OversampleRate);
            Logger.Flush();
        }

        public override bool IsVirtual
        {
            get { return false; }
        }

        /// <summary>
        /// Opens the receiver once and fills settings, returning false if the receiver is absent or
        /// sends no usable header. In both outcomes the finally block closes the device and calls
        /// UsbDevice.Exit.
        /// </summary>
        private bool ProbeDevice()
        {
            ErrorCode errorCode = ErrorCode.None;
            UsbDevice device = null;
            int interfaceId = 0;
            try
            {
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Reset();
                stopwatch.Start();
                UsbEndpointReader reader = OpenReader(out device, out interfaceId);
                if (reader == null)
                {
                    return false;
                }
                if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.ActivateDebuggingMessages))
                {
                    Logger.Report("DEBUG MESSAGE: Connected to JAGA Penny device (GetReader() succeeded).");
                }
                // A 160-byte maximum packet size selects single-packet mode, where fixed settings
                // are used and no data is read during the probe.
                settings.IsEnabled = reader.EndpointInfo.Descriptor.MaxPacketSize == 160;
                if (settings.IsEnabled)
                {
                    settings.DelayMilliseconds = 1000d;
                    settings.Threshold = 1;
                    settings.Capacity = 16;
                    return true;
                }
                // Otherwise transfers are read until one holds a header usable for decoding.
                UsbTransferQueue queue = CreateTransferQueue(reader);
                UsbTransferQueue.Handle handle;
                int offset;
                do
                {
                    // The 5 second limit is only checked between transfers, so a transfer that is
                    // slow to finish can push the probe past it.
                    if (stopwatch.ElapsedMilliseconds > 5000L)
                    {
                        Logger.Warn("No header obtained from JAGA Penny device. Make sure battery is connected, and device is in range.\r\n");
                        return false;
                    }
                    errorCode = queue.Transfer(out handle);
                    if (errorCode != ErrorCode.None || handle.Transferred == 0)
                    {
                        Logger.Warn("No data obtained from JAGA Penny device. Make sure battery is connected, and device is in range.\r\n");
                        return false;
                    }
                    // Scans for the first offset where a header starts. If none is found, offset
                    // ends equal to the array length.
                    for (offset = 0; offset < handle.Data.Length; offset++)
                    {
                        if (JitterBuffer.IsHeaderAt(handle.Data, offset))
                        {
                            break;
                        }
                    }
                } while (offset == handle.Data.Length || !JitterBuffer.IsHeaderAt(handle.Data, offset + 4) || offset > handle.Data.Length - 16);
                // Big-endian 16-bit value from bytes 11 and 12 after the header, e.g. 0x03 then
                // 0xE8 gives 1000.
                settings.DelayMilliseconds = (handle.Data[offset + 11] << 8) + handle.Data[offset + 12];
                settings.Capacity = 4;
                // Integer division of byte 10 by the capacity of 4 and then by 2, e.g. 64 gives 8
                // and values below 8 give 0.
                settings.Threshold = handle.Data[offset + 10] / settings.Capacity / 2;
                queue.Free();
            }
            catch (Exception ex)
            {
                Logger.Report("\r\n" + (errorCode != ErrorCode.None ? errorCode + ":" : string.Empty) + ex.Message);
                return false;
            }
            finally
            {
                try
                {
                    // Device cleanup runs even after a successful probe. The reader thread opens
                    // the device again for itself.
                    CloseDevice(ref device, interfaceId);
                    device = null;
                }
                catch
                {
                }
            }
            return true;
        }

        /// <summary>
        /// Appends a new group holding one PennyDeviceInfo whose index is the group's position, so
        /// the first group added gets "0".
        /// </summary>
        public static void AddChannelGroup(ref List<List<ParallelPortLatencyTester.DeviceInfo2>> groups, bool available)
        {
            int index = groups.Count;
            groups.Add(new List<ParallelPortLatencyTester.DeviceInfo2>());
            groups.Last().Add(new PennyDeviceInfo(index, available));
        }

        /// <summary>
        /// Processes one completed USB transfer from ReadLoop. It returns true to keep reading and
        /// false to end the loop. An empty transfer counts as success and is skipped.
        /// </summary>
        private bool HandleTransfer(byte[] data, int length, bool singlePacket)
        {
            bool stopNow = false;
            if (length == 0)
            {
                return true;
            }
            try
            {
                int frameCount = 0;
                if (timingStates != null)
                {
                    // Records when this read happened for the per-device timing state used by the
                    // CPU-lag figure.
                    timingStates[0].LastReadTime = Clock.GetTimestamp(DeviceId);
                }
                lock (bufferLock)
                {
                    // The stop check sits inside bufferLock, so a stop requested mid-transfer is
                    // seen before more data enters the jitter buffer. The finally block then stops
                    // acquisition outside the lock.
                    if (stopRequested)
                    {
                        jitterBuffer.ResetEngine();
                        stopNow = true;
                        return false;
                    }
                    BasicParser parser = ChannelHub.BoxParsers[StartingBoxIndex];
                    if (parser.CurrentState.RawWriters != null)
                    {
                        // In raw logging, each packet is preceded by its arrival time as an 8-byte
                        // double of seconds since the Unix epoch. The whole data array is written,
                        // not only the first length bytes.
                        TimeSpan sinceEpoch = DateTime.UtcNow - new DateTime(1970, 1, 1);
                        if (parser.CurrentState.RawWriters[0].allowDataWriting)
                        {
                            parser.CurrentState.RawWriters[0].WriteBinary(BitConverter.GetBytes(sinceEpoch.TotalSeconds));
                            parser.CurrentState.RawWriters[0].WriteBinary(data);
                        }
                    }
                    if (settings.IsEnabled)
                    {
                        // Single-packet mode takes one packet per call. The multi-packet path also
                        // uses settings.Threshold and reports how many packets it accepted.
                        frameCount = jitterBuffer.ReceiveSinglePacket(data, StartingBoxIndex, this, OversampleRate, length);
                        hasData = true;
                    }
                    else
                    {
                        int received;
                        frameCount = jitterBuffer.ReceivePackets(data, StartingBoxIndex, this, OversampleRate, settings.Threshold, length, out received);
                        if (received > 0)
                        {
                            hasData = true;
                        }
                    }
                    // Closes a rate window every 30 seconds of frames, e.g. every 30000 frames at
                    // a sample rate of 1000. The tick count becomes the figure GetBufferFill
                    // reports. lastRateTicks moves by a fixed step so the windows stay aligned.
                    if (jitterBuffer.TotalFrames - lastRateTicks >= rateTracker.SampleRate * 30d)
                    {
                        sampleCounts[0] = jitterBuffer.TotalSampleTicks;
                        jitterBuffer.TotalSampleTicks = 0L;
                        lastRateTicks += (long)(30d * rateTracker.SampleRate);
                    }
                }
                // A negative count means the jitter buffer cannot continue. The rate is reported
                // as 0, a restart is flagged, and the false return ends ReadLoop, whose finally
                // block stops acquisition.
                if (frameCount < 0)
                {
                    ReportDataRate(0d);
                    RequestRestartAnalogFlag = true;
                    return false;
                }
                ProgramPreferences.DiagnosticMetric metric = (ProgramPreferences.DiagnosticMetric)ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.DiagnosticType);
                if (timingStates != null)
                {
                    if (!isAcquisitionStopped)
                    {
                        // CPU lag is not updated once DispatchBuffers has marked acquisition
                        // stopped.
                        cpuLag = ComputeCpuLag(OversampleRate);
                        if (metric == ProgramPreferences.DiagnosticMetric.CpuLag)
                        {
                            DataBuffer.AddBoxSample(DeviceId, cpuLag, false);
                        }
                    }
                    UpdateStatus();
                }
                if (frameCount == 0)
                {
                    return true;
                }
                lock (dispatchLock)
                {
                    // Each completed frame gets its own asynchronously invoked DispatchBuffers
                    // call. acquisitionLock inside it keeps those calls from overlapping.
                    for (int i = 0; i < frameCount; i++)
                    {
                        ProcessBuffersHandler handler = new ProcessBuffersHandler(DispatchBuffers);
                        handler.BeginInvoke(null, null);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while handling a transfer resets the jitter buffer, stops
                // acquisition and shows a message box, which runs on the reader thread.
                Logger.Write("JAGA error: " + ex.Message + ". Acquisition stopped.");
                if (jitterBuffer != null)
                {
                    jitterBuffer.ResetEngine();
                }
                StopAcquisition();
                MessageBox.Show("Error: " + ex.Message + ". Acquisition from JAGA device has stopped.");
                return false;
            }
            finally
            {
                if (stopNow)
                {
                    jitterBuffer.ResetEngine();
                    StopAcquisition();
                }
            }
        }

        private void StartReaderThread()
        {
            try
            {
                // ReadLoop runs on its own thread and ends on a stop request, a fatal error or a
                // false return from HandleTransfer.
                new Thread(ReaderThreadProc).Start();
            }
            catch (Exception)
            {
            }
        }

        private UsbTransferQueue CreateTransferQueue(UsbEndpointReader reader)
        {
            // Per the LibUsbDotNet queue constructor: settings.BufferSize transfers in flight,
            // each one maximum packet in size, a 100 ms timeout, and the same size for isochronous
            // packets.
            return new UsbTransferQueue(reader, settings.BufferSize, reader.EndpointInfo.Descriptor.MaxPacketSize, 100, reader.EndpointInfo.Descriptor.MaxPacketSize);
        }

        /// <summary>
        /// Releases the claimed interface when the device exposes IUsbDevice, closes the device,
        /// sets the caller's reference to null and shuts LibUsbDotNet down. Every exception is
        /// swallowed so cleanup can run from finally blocks.
        /// </summary>
        private void CloseDevice(ref UsbDevice device, int interfaceId)
        {
            try
            {
                if (device != null)
                {
                    if (device.IsOpen)
                    {
                        IUsbDevice wholeDevice = device as IUsbDevice;
                        if (!ReferenceEquals(wholeDevice, null))
                        {
                            wholeDevice.ReleaseInterface(interfaceId);
                        }
                        device.Close();
                    }
                    device = null;
                }
                UsbDevice.Exit();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Body of the reader thread. Its finally block frees the queue, closes the device and
        /// stops acquisition, whichever way the loop ends.
        /// </summary>
        private void ReadLoop()
        {
            ErrorCode errorCode = ErrorCode.None;
            UsbDevice device = null;
            UsbTransferQueue queue = null;
            int interfaceId = 0;
            try
            {
                Stopwatch outageTimer = new Stopwatch();
                outageTimer.Reset();
                int failures = 0;
                // A failure on the very first transfer is treated as no device signal and ends the
                // loop at once.
                bool firstTransfer = true;
                UsbEndpointReader reader = OpenReader(out device, out interfaceId);
                if (reader == null)
                {
                    return;
                }
                queue = CreateTransferQueue(reader);
                while (true)
                {
                    UsbTransferQueue.Handle handle;
                    errorCode = queue.Transfer(out handle);
                    if (errorCode == ErrorCode.None)
                    {
                        failures = 0;
                        outageTimer.Stop();
                        firstTransfer = false;
                    }
                    else
                    {
                        if (firstTransfer)
                        {
                            throw new Exception("No data arriving from JAGA Penny device. Is device powered up and within range?");
                        }
                        if (stopRequested)
                        {
                            break;
                        }
                        // The outage timer starts at the first failure in a run and resets after
                        // any success. Over 5 seconds of consecutive failures ends acquisition.
                        if (failures == 0)
                        {
                            outageTimer.Reset();
                            outageTimer.Start();
                        }
                        failures++;
                        if (outageTimer.ElapsedMilliseconds > 5000L)
                        {
                            throw new Exception("Data from JAGA Penny device has been interrupted for over 5 seconds.\r\n");
                        }
                        // Each failure within the limit closes and reopens the receiver and builds
                        // a new queue before retrying.
                        CloseDevice(ref device, interfaceId);
                        reader = OpenReader(out device, out interfaceId);
                        if (reader == null)
                        {
                            return;
                        }
                        queue = CreateTransferQueue(reader);
                        Logger.Write("Restarting Penny acquisition");
                        continue;
                    }
                    if (handle.Transferred == 0)
                    {
                        Logger.Write("empty transfer");
                    }
                    else
                    {
                        if (!HandleTransfer(handle.Data, handle.Transferred, handle.Context.IsoPacketSize == 160))
                        {
                            break;
                        }
                        // Zeroes the buffer after HandleTransfer has used it, so later reads of
                        // this same array see zeros and not this transfer's bytes.
                        for (int i = 0; i < handle.Data.Length; i++)
                        {
                            handle.Data[i] = 0;
                        }
                    }
                }
                // Nulling the queue after freeing it stops the finally block from freeing it
                // twice.
                queue.Free();
                queue = null;
            }
            catch (Exception ex)
            {
                Logger.Report("\r\n" + (errorCode != ErrorCode.None ? errorCode + ":" : string.Empty) + ex.Message);
            }
            finally
            {
                try
                {
                    if (queue != null)
                    {
                        queue.Free();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Report("Error \"" + ex.Message + "\" while freeing TransferQueue");
                }
                try
                {
                    CloseDevice(ref device, interfaceId);
                    device = null;
                    StopAcquisition();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Finds the receiver by USB vendor and product ID and returns a reset reader for its 0x88
        /// endpoint. It returns null with device null if no receiver is registered, and throws if
        /// no opened device has that endpoint.
        /// </summary>
        private static UsbEndpointReader OpenReader(out UsbDevice device, out int interfaceId)
        {
            UsbDeviceFinder finder = new UsbDeviceFinder(6421, 123);
            UsbRegDeviceList registries = UsbDevice.AllDevices.FindAll(finder);
            if (registries.Count == 0)
            {
                device = null;
                interfaceId = 0;
                Logger.Warn("JAGA Penny receiver device not found. Please plug receiver into an available USB port.\r\n");
                return null;
            }
            UsbInterfaceInfo interfaceInfo = null;
            UsbEndpointInfo endpointInfo = null;
            device = null;
            foreach (UsbRegistry registry in registries)
            {
                // Each matching registry is opened in turn. One without the endpoint is closed so
                // the next can be tried.
                if (registry.Open(out device) && device.Configs.Count > 0)
                {
                    if (UsbEndpointBase.LookupEndpointInfo(device.Configs[0], 0x88, out interfaceInfo, out endpointInfo))
                    {
                        break;
                    }
                    device.Close();
                    device = null;
                }
            }
            if (device == null || interfaceInfo == null)
            {
                throw new Exception("JAGA Penny receiver device was found, but endpoint info could not be found.\r\n");
            }
            IUsbDevice wholeDevice = device as IUsbDevice;
            if (!ReferenceEquals(wholeDevice, null))
            {
                // Selects configuration 1 and claims the interface only when the opened device
                // exposes IUsbDevice.
                wholeDevice.SetConfiguration(1);
                wholeDevice.ClaimInterface(interfaceInfo.Descriptor.InterfaceID);
            }
            interfaceId = interfaceInfo.Descriptor.InterfaceID;
            // The low two bits of the endpoint attributes give the USB transfer type for the
            // reader.
            UsbEndpointReader reader = device.OpenEndpointReader((ReadEndpointID)endpointInfo.Descriptor.EndpointID, 0, (EndpointType)(endpointInfo.Descriptor.Attributes & 3));
            if (ReferenceEquals(reader, null))
            {
                throw new Exception("Failed to locate read endpoint for JAGA Penny receiver.\r\n");
            }
            reader.Reset();
            return reader;
        }

        /// <summary>
        /// Starts acquisition under acquisitionLock and returns false if it is already running, if
        /// DevInfo is null, or if the probe or any later step fails. A failure is also reported to
        /// ChannelHub.
        /// </summary>
        public override bool StartAcquisitionImmediately2(bool silent = false, bool restart = false)
        {
            lock (acquisitionLock)
            {
                if (isRunning || DevInfo == null)
                {
                    return false;
                }
                if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.ActivateDebuggingMessages))
                {
                    Logger.Report("DEBUG MESSAGE: Entered StartAcquisitionImmediately().");
                }
                try
                {
                    if (!ProbeDevice())
                    {
                        ChannelHub.SetAcquisitionStatus(ChannelHub.ChannelChangeArgs.StartFailed);
                        return false;
                    }
                    if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.ActivateDebuggingMessages))
                    {
                        Logger.Report("DEBUG MESSAGE: Received single buffer from JAGA Penny.");
                    }
                    // Oversampling is used only when DelayMilliseconds exceeds 2000. The fixed
                    // single-packet value of 1000 gives a rate of 1.
                    if (settings.DelayMilliseconds > 2000d)
                    {
                        OversampleRate = 2;
                    }
                    else
                    {
                        OversampleRate = 1;
                    }
                    rateTracker.Configure(settings.DelayMilliseconds, OversampleRate);
                    DataBuffer.ConfigureDevice(DeviceId);
                    if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.ActivateDebuggingMessages))
                    {
                        Logger.Report("DEBUG MESSAGE: Allocated data structures for recording.");
                    }
                    // Enables the first Capacity virtual units and excludes the rest, stopping at
                    // the first missing unit. A capacity of 4 leaves units 4 onward excluded.
                    DevInfo.ChannelIndices = new int[settings.Capacity];
                    ChannelHub.AppSession.Display.ResetChannels();
                    for (int i = 0; i < settings.Capacity; i++)
                    {
                        DevInfo.ChannelIndices[i] = i;
                        VirtualUnitInfo unit = ChannelHub.AppSession.Config.GetVirtualUnit(DeviceId, i);
                        if (unit == null)
                        {
                            break;
                        }
                        unit.Exclude = false;
                    }
                    if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.ActivateDebuggingMessages))
                    {
                        Logger.Report("DEBUG MESSAGE: Activated channels.");
                    }
                    // Upper bound is the third dimension of the virtual unit map, which is the
                    // per-device unit count.
                    for (int i = settings.Capacity; i < ChannelHub.AppSession.Config.VirtualUnitMap.GetLength(2); i++)
                    {
                        VirtualUnitInfo unit = ChannelHub.AppSession.Config.GetVirtualUnit(DeviceId, i);
                        if (unit == null)
                        {
                            break;
                        }
                        unit.Exclude = true;
                    }
                    jitterBuffer = new JitterBuffer(packetBufferSize, settings.Capacity, settings);
                    // Counters are reset before the reader thread starts, so no transfer is
                    // counted against stale totals.
                    ResetCounters();
                    StartReaderThread();
                    string message = "Started JAGA Penny device(s) with " + settings.Capacity + " channels, raw sample rate " + rateTracker.SampleRate;
                    if (OversampleRate > 1)
                    {
                        message = message + " upsampled to virtual sample rate " + virtualSampleRate + " Hz";
                    }
                    FinishStart(silent, message);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Report("Error while attempting to start JAGA device(s): " + ex.Message);
                    isRunning = false;
                    ChannelHub.SetAcquisitionStatus(ChannelHub.ChannelChangeArgs.StartFailed);
                    return false;
                }
            }
        }

        /// <summary>
        /// Dequeues one frame into currentBuffer and returns its sample count per band, e.g. 64
        /// values over 16 bands gives 4. An empty queue gives 0. boxIndex is not used.
        /// </summary>
        public override int GetSampleCount(out bool isLastFrame, int boxIndex)
        {
            currentBuffer = jitterBuffer.DequeueFrame(out lastTimestamp, out isLastFrame);
            if (currentBuffer == null)
            {
                return 0;
            }
            return currentBuffer.Length / jitterBuffer.BandCount;
        }

        public override bool ReadSamples(int sampleCount, int[] channelMap, long startTick)
        {
            // The scale spreads the voltage range over 65536 counts, e.g. a 12500 mV range at gain
            // 1 gives about 0.191 mV per count.
            return DataBuffer.ProcessBoxData(currentBuffer, 0, sampleCount, DeviceId, channelMap, startTick, true, DevInfo.VoltageRangeMv / gainFactor / 65536d, true);
        }

        public override long GetElapsedTicks(int boxIndex)
        {
            // Elapsed time is measured in packets counted by the jitter buffer, not in clock
            // ticks.
            return jitterBuffer.PacketCounter;
        }

        /// <summary>
        /// Runs once per completed frame. When a frame is still waiting, it sets the flag that
        /// makes HandleTransfer skip CPU-lag updates, then processes buffers with the negative
        /// offset from OffsetScale.
        /// </summary>
        private void DispatchBuffers()
        {
            lock (acquisitionLock)
            {
                if (jitterBuffer.HasFrameReady())
                {
                    isAcquisitionStopped = true;
                }
                ProcessBuffers(0, 0, -virtualSampleRate * OffsetScale);
            }
        }

        public override void StopAcquisition()
        {
            // The empty lock waits until any HandleTransfer holding bufferLock has finished before
            // the base stop runs.
            lock (bufferLock)
            {
            }
            base.StopAcquisition();
        }

        public override bool AllowChannelChange(int boxIndex, int channel, ReferenceID reference)
        {
            return true;
        }

        public override bool AllowUnitChange(VirtualUnitInfo unit, ReferenceID reference)
        {
            return true;
        }

        /// <summary>
        /// With measureRate, returns the last 30-second window's sample ticks over the expected
        /// count, e.g. 29700 of 30000 gives 0.99, or -1 before a window exists. Otherwise returns
        /// lost packets over all packets. If no packets were counted, that division gives NaN or
        /// infinity.
        /// </summary>
        public override double GetBufferFill(int boxIndex, bool measureRate)
        {
            if (!isRunning)
            {
                return 0d;
            }
            if (boxIndex > 0)
            {
                return 0d;
            }
            if (jitterBuffer == null)
            {
                return 0d;
            }
            if (measureRate)
            {
                if (sampleCounts[0] >= 0L && rateTracker.SampleRate > 0d)
                {
                    return sampleCounts[0] / (rateTracker.SampleRate * 30d);
                }
                return -1d;
            }
            return (double)jitterBuffer.LostPacketCount / (double)jitterBuffer.PacketCounter;
        }

        private void ReaderThreadProc()
        {
            ReadLoop();
        }

        public class PennyDeviceInfo : ParallelPortLatencyTester.DeviceInfo2
        {
            /// <summary>
            /// Describes the receiver as 16 analog inputs, no outputs and no digital lines.
            /// MaxMultiChannelRate is 10000 per channel times 16, or 160000, with limits of ±6.25.
            /// </summary>
            public PennyDeviceInfo(int index, bool available)
                : base("JAGA Penny wireless device", "Mouse-sized device from Jinga-Hi Inc", index.ToString(), "", available)
            {
                BufferSize = 0;
                InputChannelCount = 16;
                OutputChannelCount = 0;
                double ratePerChannel = 10000d;
                MaxMultiChannelRate = ratePerChannel * InputChannelCount;
                VoltageLimits = new double[] { -6.25, 6.25 };
            }

            public override double VoltageScale
            {
                get { return 1000d; }
            }
        }

        public delegate void ProcessBuffersHandler();
    }
}
