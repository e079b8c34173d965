/*
 * Receives neural data from one or two wireless subunits that send UDP datagrams to fixed local
 * ports, and feeds it into the acquisition pipeline inherited from ChannelInfo. Start first calls
 * DetectSubdevices, which listens briefly on both ports and keeps one packet from each in static
 * fields; the channel count, sample rate and oversampling are then derived from those packets.
 * Start then reopens the ports with JAGA_UdpReceiveCallback, which parses each datagram into a
 * per-subunit JagaDataBuffer, can write it raw to disk, updates diagnostics, re-arms the receive
 * and asynchronously dispatches InterpolateIntoAcquiredData once per scan. The base class then
 * pulls the data through ReadSamples, ReadTimestamp, GetChannelMap and CopyBlock. One lock guards
 * socket reads and Stop, and a second lock keeps the pacing and dispatch loops of different
 * packets from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;

using NationalInstruments.DAQmx;
using MiteVex;
using MiteVex.DataStructures;
using System.Windows.Forms;
using System.Linq;
using System.Threading;

namespace App
{
    /// <summary>
    /// The channel layout comes from packets observed at start rather than from configuration. The
    /// packet fields are static, so a detection run by any instance replaces what another instance
    /// saw.
    /// </summary>
    internal class JagaDevice : ChannelInfo
    {
        #region Declarations
        /// <summary>
        /// Used by InterpolateIntoAcquiredData as a negative offset in samples: VirtualSampleRate
        /// times this value, e.g. 2000 Hz × 0.0041 s = 8.2 samples.
        /// </summary>
        public const double BufferSeconds = 0.0041;

        /// <summary>
        /// Listening port for subunit 0; Start and DetectSubdevices add 2 when the UsePort55002
        /// preference is on, giving 55002.
        /// </summary>
        public const int BasePort = 55000;
        /// <summary>
        /// Listening port for subunit 1, shifted the same way to 55003 when UsePort55002 is on.
        /// </summary>
        public const int SecondaryPort = 55001;

        public const int NoSubdevices = 0, OneSubdevice = 1, TwoSubdevices = 2;

        public static readonly Dictionary<UInt16, UInt16> SampleRateDivisors = new Dictionary<ushort, ushort>()
        {
            { 1, 500 },
            { 2, 250 },
            { 4, 125 },
            { 8, 86 },
            { 16, 43 }
        };

        /// <summary>
        /// Packet captured on the primary (RF) and secondary (PF) port during detection; null means
        /// that subunit was not seen. Both are cleared at the start of Start and DetectSubdevices.
        /// The code reads Tag as the channel count and Divisor as the sample rate.
        /// </summary>
        private static Packet RF_DeviceInfo = null, PF_DeviceInfo = null;

        /// <summary>
        /// Sum of the channel counts of the detected subunits, 0 if none; e.g. two 16-channel
        /// subunits give 32.
        /// </summary>
        private static int _totalNumChannels
        {
            get
            {
                if (PF_DeviceInfo == null)
                {
                    if (RF_DeviceInfo == null)
                        return 0;

                    return RF_DeviceInfo.Tag;
                }

                if (RF_DeviceInfo == null)
                    return PF_DeviceInfo.Tag;

                return RF_DeviceInfo.Tag + PF_DeviceInfo.Tag;
            }
        }

        /// <summary>
        /// Channel count of a single subunit, used to size each JagaDataBuffer and to turn a raw
        /// value count into a scan count in ReadSamples. If the two counts differ it throws, so in
        /// Start the channel-count warning is followed by this exception, which Start's catch
        /// handles by returning false.
        /// </summary>
        private static int _defaultChannelsPerSubdevice
        {
            get
            {
                if (PF_DeviceInfo == null)
                {
                    if (RF_DeviceInfo == null)
                        return 0;

                    return RF_DeviceInfo.Tag;
                }

                if (RF_DeviceInfo == null)
                    return PF_DeviceInfo.Tag;

                if (RF_DeviceInfo.Tag != PF_DeviceInfo.Tag)
                    throw new Exception("You appear to be running two devices with different numbers of channels: " + RF_DeviceInfo.Tag + ", and " + PF_DeviceInfo.Tag);

                return RF_DeviceInfo.Tag;
            }
        }

        /// <summary>
        /// Returns 0, 1 or 2 from the captured packets; a secondary packet without a primary one
        /// throws instead of counting as one subunit.
        /// </summary>
        public override int SubdeviceCount
        {
            get
            {
                if (PF_DeviceInfo == null)
                {
                    if (RF_DeviceInfo == null)
                        return 0;

                    return 1;
                }

                if (RF_DeviceInfo == null)
                    throw new Exception("You appear to have an Echelon device, but only device 2 (and not device 1) was detected.");

                return 2;
            }
        }

        public override bool IsSynchronous
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Appends a new per-thread group that holds one Jaga16Info, whose id is the index of that
        /// new group, e.g. 2 when two groups already exist.
        /// </summary>
        public static void AddSubdeviceGroup(ref List<List<ParallelPortLatencyTester.DeviceInfo2>> delegatesByAcquiringThread, bool acquireSweeps)
        {
            int threadIndex = delegatesByAcquiringThread.Count;
            delegatesByAcquiringThread.Add(new List<ParallelPortLatencyTester.DeviceInfo2>());
            delegatesByAcquiringThread.Last().Add(new Jaga16Info(threadIndex++, acquireSweeps));
        }

        /// <summary>
        /// Static device description: 32 inputs, no outputs, no digital lines, a ±6.25 range, and a
        /// maximum multichannel rate of 14035 × 32 = 449120. Start overwrites MaxMultiChannelRate
        /// with the detected rate times the channel count.
        /// </summary>
        public class Jaga16Info : ParallelPortLatencyTester.DeviceInfo2
        {
            public Jaga16Info(int id, bool acquireSweeps) : base("JAGA16 wireless device", "Device from Jinga-Hi Inc., transmits neural data via high-bandwidth WiFi networks",
                id.ToString(), "", acquireSweeps)
            {
                BufferSize = 0; /*JAGA device doesn't have digital I/O*/
                InputChannelCount = 32;
                OutputChannelCount = 0;

                double rawSampleRate = 14035;

                MaxMultiChannelRate = rawSampleRate * InputChannelCount;

                VoltageLimits = new double[] { -6.25, 6.25 };
            }

            public override double VoltageScale
            {
                get
                {
                    return 1000.0;
                }
            }
        }

        /// <summary>
        /// Lets InterpolateIntoAcquiredData be started through BeginInvoke for one subunit, so a
        /// receive callback does not wait for interpolation.
        /// </summary>
        public delegate void ChunkRouter(int deviceSubunit);

        /// <summary>
        /// Live receive state for subunit 0 and 1, created by Start. _udpState2 stays null when no
        /// secondary packet was detected, so Stop checks both for null.
        /// </summary>
        private UdpConnection _udpState1, _udpState2;

        /// <summary>
        /// Pacing delay in ms. Each receive callback sleeps with the value the previous packet
        /// computed, then stores a new value from its own buffer fill ratio.
        /// </summary>
        private int _sleepBetweenSamplesInMs;

        /// <summary>
        /// Values from the most recent ReadSamples call that CopyBlock then consumes. Both subunits
        /// share this field, so it holds only the latest read.
        /// </summary>
        private double[] _rawData;

        private bool _acquisitionStarted;

        /// <summary>
        /// One buffer per subunit, indexed by deviceSubunit; Start creates only the first
        /// SubdeviceCount entries.
        /// </summary>
        private JagaDataBuffer[] _Scans = new JagaDataBuffer[4];

        /// <summary>
        /// Serializes EndReceive and packet parsing with Stop and with the closing checks in the
        /// dispatch loop, so a socket is not closed while its packet is being processed.
        /// </summary>
        private object _lockThisVariableOnTcpSocketRead = new object();
        /// <summary>
        /// Held for a packet's whole pacing and dispatch loop, so callbacks from both ports
        /// dispatch their scans one packet at a time.
        /// </summary>
        private object _lockMasterLoopInterrupt = new object();

        /// <summary>
        /// Scan index of the last buffer read for each subunit, set by ReadSamples.
        /// _chunk9offsetSamples holds subunit 0's value times OversampleRate once UpdateTimeOffset
        /// runs; until then it is -1.
        /// </summary>
        private long[] _lastScanReadFromDevice = new long[4];
        private long _chunk9offsetSamples = -1;
        private long[] _timeStampRemoteSec = new long[4];

        /// <summary>
        /// Starts with OversampleRate 2 and a virtual BufferPlan clock for this subunit; Start
        /// reconfigures both once the real sample rate is known.
        /// </summary>
        public JagaDevice(SpikeRecorder recorder, ParallelPortLatencyTester.DeviceInfo2 deviceInfo, int startingBoxIndex, int threadIndex, int deviceSubunit, bool acquiringSweeps)
            : base(deviceInfo, recorder, startingBoxIndex, threadIndex, deviceSubunit, true, acquiringSweeps)
        {
            Logger.DebugOut("Initialized JAGA device object " + DevInfo.Identifier + " with " + deviceInfo.InputChannelCount + " max analog channels and " + deviceInfo.BufferSize + " digital channels.\r\n");

            _specialWiFiAcquisitionThreadUsed = false;

            OversampleRate = 2;
            _deviceTimer = new BufferPlan(deviceSubunit, OversampleRate); //this is a bit hacky, but JAGA device doesn't have a programmable clock, so we just create a virtual one for the sake of the NeuroLab acquisition algorithm

            for (int i = 0; i < 4; ++i)
                 _timeStampRemoteSec[i] = long.MinValue;
        }

        /// <summary>
        /// Opens temporary listeners on both ports and polls them every 50 ms. Returns false if no
        /// primary packet arrives within pauseForScan seconds (a value of 0 or less waits
        /// indefinitely), and returns true once the primary has been known for more than sleepTime
        /// seconds or both subunits are found. Example with Start's values 2 and 0.5: if the
        /// primary appears at 0.3 s and no secondary appears, it returns true soon after 0.8 s. A
        /// SocketException, such as a port already bound, logs an error and returns false.
        /// </summary>
        public bool DetectSubdevices(double pauseForScan, double sleepTime)
        {
            UdpConnection udpState1 = new UdpConnection(0);
            UdpConnection udpState2 = new UdpConnection(1);

            RF_DeviceInfo = null;
            PF_DeviceInfo = null;

            try
            {
                int optionalMaskAdder = 0;

                if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.UsePort55002))
                    optionalMaskAdder = 2;

                udpState1.RemoteEndPoint = new IPEndPoint(IPAddress.Any, BasePort + optionalMaskAdder);
                udpState1.Client = new UdpClient(udpState1.RemoteEndPoint);
                udpState1.Client.BeginReceive(new AsyncCallback(JAGA_UdpReceiveCallback_temp), udpState1);

                udpState2.RemoteEndPoint = new IPEndPoint(IPAddress.Any, SecondaryPort + optionalMaskAdder);
                udpState2.Client = new UdpClient(udpState2.RemoteEndPoint);
                udpState2.Client.BeginReceive(new AsyncCallback(JAGA_UdpReceiveCallback_temp), udpState2);

                _sleepBetweenSamplesInMs = 0;

                double rfFoundTime = -1, elapsed_time = 0;

                while (true)
                {
                    // The temporary callback sets IsActive once it has kept a packet. IsOpen is
                    // set before Close so that the callback triggered by closing returns at its
                    // IsOpen check without parsing.
                    if (!udpState1.IsOpen && udpState1.IsActive)
                    {
                        RF_DeviceInfo = udpState1.LastPacket;
                        rfFoundTime = elapsed_time;
                        udpState1.IsOpen = true;
                        udpState1.Client.Close();
                    }

                    // Gives up only while the primary is still missing; a secondary packet alone
                    // never ends the wait.
                    if (RF_DeviceInfo == null && pauseForScan > 0 && elapsed_time > pauseForScan)
                        return false;

                    // The primary has been present for longer than sleepTime, so the search ends
                    // without the secondary.
                    if (RF_DeviceInfo != null && elapsed_time > rfFoundTime + sleepTime)
                        return true;

                    // The secondary listener stays open; its packet is captured once and kept.
                    if (PF_DeviceInfo == null && udpState2.IsActive)
                        PF_DeviceInfo = udpState2.LastPacket;

                    // Both subunits found: leave the loop and let finally close the secondary
                    // listener.
                    if (RF_DeviceInfo != null && PF_DeviceInfo != null) break;

                    Thread.Sleep(50);
                    elapsed_time += 0.05;
                }

                // The loop only breaks after both headstages are found; rfFoundTime is 0 when the
                // first was seen on the very first pass.
                if (rfFoundTime >= 0)
                    return true;

                return false;
            }
            catch (SocketException e)
            {
                Logger.ReportError("Error connecting. Make sure you don't have another program also trying to read JAGA data:\n" + e.Message);
                return false;
            }
            finally
            {
                // The primary listener is closed here only if the loop did not already close it.
                if (!udpState1.IsOpen)
                {
                    udpState1.IsOpen = true;
                    if (udpState1.Client != null)
                        udpState1.Client.Close();
                }

                udpState2.IsOpen = true;
                if (udpState2.Client != null)
                    udpState2.Client.Close();
            }
        }

        /// <summary>
        /// Parses each datagram into LastPacket. A packet whose HasCrc is true is passed over and
        /// the receive re-armed. The first packet without it sets IsActive and no new receive is
        /// started, so that packet stays in LastPacket for the detection loop. After an exception
        /// the error is logged, nothing is re-armed, and IsActive is not set.
        /// </summary>
        private static void JAGA_UdpReceiveCallback_temp(IAsyncResult asyncResult)
        {
            /* Note: this is a callback function called on a thread pool background thread. It only gets called
            * when data is actually received or when the socket has been closed.
            */ 
            UdpConnection udpState = (UdpConnection)(asyncResult.AsyncState);

            // DetectSubdevices sets IsOpen before closing, and closing completes the pending
            // receive with a call to this callback.
            if (udpState.IsOpen) return;

            UdpClient udpClient = udpState.Client;

            if (udpClient.Client == null) return; //this can happen if socket is closed

            try
            {
                byte[] receiveBytes = udpClient.EndReceive(asyncResult, ref udpState.RemoteEndPoint);
                udpState.LastPacket.Parse(receiveBytes);
                if (udpState.LastPacket.HasCrc)
                    udpState.Client.BeginReceive(new AsyncCallback(JAGA_UdpReceiveCallback_temp), udpState);
                else
                    udpState.IsActive = true;
            }
            catch (Exception exc)
            {
                Logger.ReportError("Error: " + exc.Message + " while attempting to read JAGA data packet");
            }
        }

        /// <summary>
        /// Runs once per datagram during acquisition. It stamps the arrival time, reads and parses
        /// the packet under the socket lock, keeps 30-second loss totals, feeds the backlog
        /// diagnostics, re-arms the receive, and then paces and dispatches one asynchronous
        /// interpolation per scan. Any exception stops acquisition and shows a message box.
        /// </summary>
        private void JAGA_UdpReceiveCallback(IAsyncResult asyncResult)
        {
            UdpConnection udpState = (UdpConnection)(asyncResult.AsyncState);

            _firstGoodChunk = true;

            UdpClient udpClient = udpState.Client;

            int deviceSubunit = udpState.SessionId;

            bool stopRequested = false;
            int numScansWithOversampling = 0;

            try
            {
                if (_ChannelsToListen_RH2000Ports != null && _ChannelsToListen_RH2000Ports[deviceSubunit] != null)
                {
                    _ChannelsToListen_RH2000Ports[deviceSubunit].LastReceivedTimestamp = Clock.GetTimestamp(thisDeviceRefID);
                }

                bool lockWasTakenOut = false;

                try
                {
                    //attempt to take out lock:
                    Monitor.Enter(_lockThisVariableOnTcpSocketRead, ref lockWasTakenOut);

                    // When closing or a device scan is active, the datagram is not read;
                    // stopRequested makes the outer finally call Stop after this lock is released.
                    if (udpState.IsClosing || _deviceScanIsActive)
                    {
                        _Scans[deviceSubunit].ResetClock();

                        stopRequested = true;

                        return;
                    }

                    var receiveBytes = udpClient.EndReceive(asyncResult, ref udpState.RemoteEndPoint);

                    BasicParser box = ChannelHub.Devices[StartingBoxIndex];

                    if (box.CurrentState.DeviceDAT != null)
                    {
                        // Seconds since the Unix epoch as a double. It is written as 8 bytes
                        // before each raw datagram, so the file alternates arrival time and packet
                        // bytes.
                        var timestamp = DateTime.UtcNow - new DateTime(1970, 1, 1);

                        if (box.CurrentState.DeviceDAT[deviceSubunit].allowDataWriting)
                        {
                            box.CurrentState.DeviceDAT[deviceSubunit].WriteBinary(BitConverter.GetBytes(timestamp.TotalSeconds));

                            box.CurrentState.DeviceDAT[deviceSubunit].WriteBinary(receiveBytes);
                        }
                    }

                    var scans = _Scans[deviceSubunit];
                    numScansWithOversampling = scans.ProcessPacket(receiveBytes, StartingBoxIndex, this, OversampleRate);
                    // Runs each time the expected timestamp passes the mark by 30 s of samples. At
                    // SampleRate 1000 it runs once the lead reaches 30000; the missing count is
                    // stored and reset, and the mark moves forward by 30000.
                    if (_deviceTimer.SampleRate > 0 && scans.NextExpectedTimestamp - _runningTotalSamples2 >= _deviceTimer.SampleRate * 30.0) //every 30 seconds
                    {
                        _runningTotalOversampledPacketsLossSamples[deviceSubunit] = scans.TotalPacketsMissing;
                        scans.TotalPacketsMissing = 0;

                        _runningTotalSamples2 += (long)(30.0 * _deviceTimer.SampleRate);

                        if (ChannelInfo.EnableDiagnosticOutput)
                        {
                            // Tab-separated diagnostic line: missing samples per sample over the
                            // 30 s, packets discarded by the device, and reconstructed samples
                            // converted to packets.
                            string message = (_runningTotalOversampledPacketsLossSamples[deviceSubunit] / (30.0 * _deviceTimer.SampleRate)).ToString()
                                + "\t" +
                                scans.totalPacketsDiscardedByDevice + "\t" +
                                ((int)(scans.TotalPacketsReconstructed / scans.SamplesPerPacket)).ToString();
                            ChannelInfo.DiagnosticOut(message);
                        }
                    }
                }
                finally
                {
                    if (lockWasTakenOut)
                        Monitor.Exit(_lockThisVariableOnTcpSocketRead);
                }

                // A negative scan count is a parse error. The backlog is cleared and a restart is
                // flagged, and this callback returns before BeginReceive, so this socket receives
                // nothing more until restarted.
                if (numScansWithOversampling < 0)  //there was a read error reported by JAGA function
                {
                    SetBackloggedSamples(0.0);
                    RequestRestartAnalogFlag = true; //recover from read errors
                    return;
                }

                var diagnosticType = (ProgramPreferences.DiagnosticMetric)ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.DiagnosticType);

                // Only subunit 0 updates the backlog total. Each packet adds PacketSampleCount /
                // Divisor, e.g. 8 samples at 1000 adds 0.008.
                if (_ChannelsToListen_RH2000Ports != null && _ChannelsToListen_RH2000Ports[deviceSubunit] != null && deviceSubunit == 0)
                {
                    _ChannelsToListen_RH2000Ports[deviceSubunit].RunningTotalJAGABacklog += (double)_Scans[deviceSubunit].PacketSampleCount / (double)RF_DeviceInfo.Divisor;

                    // The remaining scans are recomputed only while the total is positive and the
                    // headstage backlog is below ushort.MaxValue.
                    if (_ChannelsToListen_RH2000Ports[deviceSubunit].RunningTotalJAGABacklog > 0 && _Scans[deviceSubunit].numBackloggedSamplesOnHeadstage < ushort.MaxValue)
                    {
                        _scansRemainingToUpsampleAndPush = ComputeScansRemainingToUpsample(OversampleRate);

                        if (diagnosticType == ProgramPreferences.DiagnosticMetric.CpuLag)
                            DataBuffer.AddBoxSample(thisDeviceRefID, _scansRemainingToUpsampleAndPush, false);
                    }
                    DiscardAllDataBackloggedOnADevIfRequested();
                }

                switch (diagnosticType)
                {
                    case ProgramPreferences.DiagnosticMetric.JagaQueueBacklog:
                        DataBuffer.AddBoxSample(thisDeviceRefID, _Scans[deviceSubunit].BacklogMilliseconds, false);
                        break;
                    case ProgramPreferences.DiagnosticMetric.JagaPacketsDiscarded:
                        DataBuffer.AddBoxSample(thisDeviceRefID, _Scans[deviceSubunit].totalPacketsDiscardedByDevice, false);
                        break;
                }

                // Marks the connection as having delivered data, whether or not the packet yielded
                // scans.
                udpState.IsActive = true;

                if (udpState.IsClosing)
                {
                    _Scans[deviceSubunit].ResetClock();

                    stopRequested = true;

                    return;
                }

                // Re-armed before the pacing loop so the next datagram can be received while this
                // callback sleeps. That next callback can parse under the socket lock but then
                // waits on _lockMasterLoopInterrupt until this dispatch finishes.
                udpState.Client.BeginReceive(new AsyncCallback(JAGA_UdpReceiveCallback), udpState);

                if (numScansWithOversampling == 0 || udpState.IsClosing)
                    return;

                bool lockWasTakenOutFinallyClause = false;

                try
                {
                    Monitor.Enter(_lockMasterLoopInterrupt, ref lockWasTakenOutFinallyClause);

                    // True when this packet's scan count is at most ceil(BacklogFraction + 2),
                    // e.g. at most 3 scans when BacklogFraction is 0.5. Sleeping is done only
                    // then, so a large backlog is dispatched without delay.
                    bool backlogIsShort = numScansWithOversampling <= Math.Ceiling(_Scans[deviceSubunit].BacklogFraction + 2.0);

                    // Computed as FramesPerBuffer × 1000 / Divisor, e.g. 16 frames at 2000 give 8;
                    // it serves as the sleep in ms between dispatches.
                    double digitizationRateForDeviceInSamples = ((_Scans[deviceSubunit].FramesPerBuffer * 1000) / RF_DeviceInfo.Divisor);

                    int sleepBetweenSamplesInMs = _sleepBetweenSamplesInMs;
                    // The current delay is saved before the field is overwritten. With a half-full
                    // buffer and 8 ms per buffer the next packet sleeps (1 − 0.5) × 8 = 4 ms.
                    _sleepBetweenSamplesInMs = (int)((1 - _Scans[deviceSubunit].BufferFillRatio) * digitizationRateForDeviceInSamples);

                    //The device's loop, where we retrieve specifically _scansRemainingToUpsampleAndPush scans
                    if (backlogIsShort && _scansRemainingToUpsampleAndPush < 10)
                        Thread.Sleep(sleepBetweenSamplesInMs);

                    for (int i = 0; i < numScansWithOversampling; ++i)
                    {
                        lockWasTakenOut = false;

                        try
                        {
                            Monitor.Enter(_lockThisVariableOnTcpSocketRead, ref lockWasTakenOut);

                            if (udpState.IsClosing)
                                _Scans[deviceSubunit].ResetClock();
                        }
                        finally
                        {
                            if (lockWasTakenOut)
                                Monitor.Exit(_lockThisVariableOnTcpSocketRead);
                        }

                        // From the second scan on, each dispatch waits one buffer period,
                        // spreading a packet's scans over real time while the backlog is short.
                        if (backlogIsShort && i > 0 && _scansRemainingToUpsampleAndPush < 10 && !udpState.IsClosing)
                            Thread.Sleep((int)digitizationRateForDeviceInSamples);

                        // Dispatches run on pool threads and serialize on _lockDeviceInteraction
                        // inside InterpolateIntoAcquiredData, so they can finish after this loop
                        // ends.
                        ChunkRouter temp = new ChunkRouter(InterpolateIntoAcquiredData);
                        temp.BeginInvoke(deviceSubunit, null, null);
                    }
                }
                finally
                {
                    if (lockWasTakenOutFinallyClause)
                        Monitor.Exit(_lockMasterLoopInterrupt);
                }
            }
            catch (Exception e)
            {
                Logger.DebugOut("JAGA error: " + e.Message + ". Acquisition stopped.");
                // Stop closes both sockets, so after an error neither subunit keeps receiving.
                Stop();

                MessageBox.Show("Error: " + e.Message + ". Acquisition from JAGA device has stopped.");
            }
            finally
            {
                if (stopRequested)
                    Stop();
            }
        }

        /// <summary>
        /// Under _lockDeviceInteraction, returns false if already running or DevInfo is null. It
        /// detects the subunits, derives the rate, oversampling and channel mask, creates the
        /// buffers, opens the sockets with a 1 s receive timeout, resets, and arms the receives.
        /// When optional is true a missing device returns false without logging; other failures are
        /// logged and return false.
        /// </summary>
        public override bool Start(bool disableSweeping = false, bool optional = false)
        {
            const double DURATION_OF_TIME_TO_CONNECT_JAGA_IN_SECONDS = 2;
            const double TIME_TO_SLEEP_EACH_CYCLE_IN_SECONDS = .50;

            lock (_lockDeviceInteraction)
            {
                if (_DeviceIsRunning || DevInfo == null)
                    return false;

                _acquisitionStarted = false;

                RF_DeviceInfo = null;
                PF_DeviceInfo = null;

                try
                {
                    string message;

                    if (!DetectSubdevices(DURATION_OF_TIME_TO_CONNECT_JAGA_IN_SECONDS, TIME_TO_SLEEP_EACH_CYCLE_IN_SECONDS))
                    {
                        if (optional == true)
                            return false;

                        message = "No JAGA wireless device found for station " + ProgramPreferences.GetBoxIdAt(StartingBoxIndex) + ". Make sure WiFi router is installed, and JAGA device is powered on and within range.";

                        Logger.LogInfoWithTimestamp(message);

                        return false;
                    }

                    // A mismatch is only logged; the rate setup below uses the primary's Divisor
                    // for both subunits.
                    if (PF_DeviceInfo != null && RF_DeviceInfo.Divisor != PF_DeviceInfo.Divisor)
                    {
                        message = "Warning: you appear to have two subdevices with different sampling rates: " + RF_DeviceInfo.Divisor + ", and " + PF_DeviceInfo.Divisor + " Hz";
                        Logger.LogInfoWithTimestamp(message);
                    }

                    if (PF_DeviceInfo != null && RF_DeviceInfo.Tag != PF_DeviceInfo.Tag)
                    {
                        message = "Warning: you appear to have two subdevices with different channel counts: " + RF_DeviceInfo.Tag + ", and " + PF_DeviceInfo.Tag;
                        Logger.LogInfoWithTimestamp(message);
                    }

                    // E.g. Divisor 1000 with 32 channels gives 32000. Rates below 2000 are not
                    // upsampled; 2000 and above use OversampleRate 2.
                    DevInfo.MaxMultiChannelRate = RF_DeviceInfo.Divisor * _totalNumChannels;
                    if (RF_DeviceInfo.Divisor < 2000)
                        OversampleRate = 1;
                    else
                        OversampleRate = 2;

                    _deviceTimer.Configure(RF_DeviceInfo.Divisor, OversampleRate);

                    DataBuffer.ConfigureDevice(thisDeviceRefID);

                    DevInfo.ChannelIndices = new int[_totalNumChannels];

                    ChannelHub.AppSession.VirtualChannelInfo.ResetVirtualChannels();
                    // Detected channels map one-to-one to indices and are included in the virtual
                    // channel configuration.
                    for (int j = 0; j < _totalNumChannels; ++j)
                    {
                        DevInfo.ChannelIndices[j] = j;

                        var info = ChannelHub.AppSession.Config.GetVirtualChannelOfSpecificType(thisDeviceRefID, j);

                        if (info != null)
                            info.Exclude = false;
                    }

                    // Remaining slots, up to the third dimension of VirtualChannelMask, are
                    // excluded until a lookup returns null.
                    for (int j = _totalNumChannels; j < ChannelHub.AppSession.Config.VirtualChannelMask.GetLength(2); ++j)
                    {
                        var info = ChannelHub.AppSession.Config.GetVirtualChannelOfSpecificType(thisDeviceRefID, j);

                        if (info == null) break;

                        info.Exclude = true;
                    }

                    ChannelHub.AppSession.VirtualChannelInfo.UpdateNumAcquiredChannelsInVirtualChannelsDict(StartingBoxIndex);

                    // Each subunit buffer uses the per-subunit channel count and the primary
                    // packet's SampleCount.
                    for (int j = 0; j < SubdeviceCount; ++j)
                        _Scans[j] = new JagaDataBuffer(NumberOfScansPerBox, _defaultChannelsPerSubdevice, RF_DeviceInfo.SampleCount, j);

                    int optionalMaskAdder = 0;

                    if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.UsePort55002))
                        optionalMaskAdder = 2;

                    _udpState1 = new UdpConnection(0);
                    _udpState1.RemoteEndPoint = new IPEndPoint(IPAddress.Any, BasePort + optionalMaskAdder);
                    _udpState1.Client = new UdpClient(_udpState1.RemoteEndPoint);
                    _udpState1.Client.Client.ReceiveTimeout = 1000;

                    if (PF_DeviceInfo != null)
                    {
                        _udpState2 = new UdpConnection(1);
                        _udpState2.RemoteEndPoint = new IPEndPoint(IPAddress.Any, SecondaryPort + optionalMaskAdder);
                        _udpState2.Client = new UdpClient(_udpState2.RemoteEndPoint);
                        _udpState2.Client.Client.ReceiveTimeout = 1000;
                    }

                    // Reset runs before any receive is armed, so the first callback does not
                    // overlap it.
                    Reset();

                    _udpState1.Client.BeginReceive(new AsyncCallback(JAGA_UdpReceiveCallback), _udpState1);

                    if (PF_DeviceInfo != null)
                        _udpState2.Client.BeginReceive(new AsyncCallback(JAGA_UdpReceiveCallback), _udpState2);

                    // Raw rate comes from the configured timer; the upsampled rate is appended
                    // only when OversampleRate is above 1.
                    message = String.Format("Started JAGA device(s) with {0} channels. Packet format is {1} with raw sample rate {2}",
                        _totalNumChannels, RF_DeviceInfo.Type, _deviceTimer.SampleRate);

                    if (OversampleRate > 1)
                        message += String.Format(" upsampled to virtual sample rate {0} Hz", VirtualSampleRate);

                    LogDeviceOutput(disableSweeping, message);

                    return true;
                }
                catch (Exception e)
                {
                    string message = ("Error while attempting to start JAGA device(s): " + e.Message);

                    Logger.LogInfoWithTimestamp(message);

                    // After a failure the device is marked not running and the hub is asked to
                    // enable the device.
                    _DeviceIsRunning = false;

                    ChannelHub.TryToEnableDevice(ChannelHub.ChannelChangeArgs.DEVICE_REQUESTED_ON);

                    return false;
                }
            }
        }

        /// <summary>
        /// Fixes subunit 0's time base at the last read scan, in oversampled units: scan 1000 with
        /// OversampleRate 2 gives 2000.
        /// </summary>
        protected override void UpdateTimeOffset()
        {
            _chunk9offsetSamples = _lastScanReadFromDevice[0] * OversampleRate;
        }

        /// <summary>
        /// Subunit 0 adds its TimestampOffset to the fixed offset from UpdateTimeOffset. Other
        /// subunits scale their current last-read scan. Both add subunit 0's
        /// SynchronizationOffsetSamples.
        /// </summary>
        protected override long ReadTimestamp(int deviceSubunit)
        {
            long scansReadyForRead;

            if (deviceSubunit == 0)
                scansReadyForRead = _ChannelsToListen_RH2000Ports[deviceSubunit].TimestampOffset
                    + _chunk9offsetSamples
                    + (long)_ChannelsToListen_RH2000Ports[0].SynchronizationOffsetSamples;
            else
                scansReadyForRead = _lastScanReadFromDevice[deviceSubunit] * OversampleRate
                    + (long)_ChannelsToListen_RH2000Ports[0].SynchronizationOffsetSamples;

            return scansReadyForRead;
        }

        /// <summary>
        /// Returns the scan count of the buffer it read, e.g. 64 values at 16 channels per subunit
        /// give 4, or 0 when nothing is ready. The buffer's scan index goes into
        /// _lastScanReadFromDevice.
        /// </summary>
        public override int ReadSamples(out bool syncLost, int deviceSubunit)
        {
            _rawData = _Scans[deviceSubunit].ReadBuffer(out _lastScanReadFromDevice[deviceSubunit], out syncLost);

            if (_rawData == null)
                return 0;

            return _rawData.Length / _defaultChannelsPerSubdevice;
        }

        /// <summary>
        /// With two subunits each takes a fixed block of 16 indices, so subunit 1 maps to
        /// ChannelIndices 16 to 31.
        /// </summary>
        protected override int[] GetChannelMap(int deviceSubunit)
        {
            if (SubdeviceCount <= 1)
                return base.GetChannelMap(deviceSubunit);

            int[] channelMap = new int[16];

            for (int i = 0; i < 16; ++i)
                channelMap[i] = DevInfo.ChannelIndices[deviceSubunit * 16 + i];

            return channelMap;
        }

        /// <summary>
        /// Each raw count is scaled by VoltageRangeMv / AmplifierGain / 65536, e.g. a 12500 mV
        /// range at gain 1 gives about 0.19 mV per count.
        /// </summary>
        public override bool CopyBlock(int numScans, int[] channelMap, long timestamp)
        {
            return DataBuffer.ProcessBoxData(_rawData, 0, numScans, thisDeviceRefID, channelMap, timestamp, true, DevInfo.VoltageRangeMv / AmplifierGain / 65536.0, true);
        }

        /// <summary>
        /// Reports the buffer's next expected timestamp as the sample count.
        /// </summary>
        public override long GetSampleCount(int deviceSubunit)
        {
            return _Scans[deviceSubunit].NextExpectedTimestamp;
        }

        /// <summary>
        /// Sets _dataReadFromDevice when the subunit's buffer has data ready, then acquires with an
        /// offset of −VirtualSampleRate × BufferSeconds samples.
        /// </summary>
        private void InterpolateIntoAcquiredData(int deviceSubunit)
        {
            lock (_lockDeviceInteraction)
            {
                if (_Scans[deviceSubunit].HasBufferReady())
                    _dataReadFromDevice = true;

                AcquireIntoBuffers(0, deviceSubunit, -VirtualSampleRate * BufferSeconds);
            }
        }

        /// <summary>
        /// Sets IsClosing and closes both sockets under the socket-read lock. Closing completes a
        /// pending receive, and its callback sees IsClosing, resets the buffer clock and calls Stop
        /// again.
        /// </summary>
        public override void Stop()
        {
            lock (_lockThisVariableOnTcpSocketRead)
            {
                if (_udpState1 != null)
                {
                    _udpState1.IsClosing = true;
                    if (_udpState1.Client != null)
                        _udpState1.Client.Close();
                }

                if (_udpState2 != null)
                {
                    _udpState2.IsClosing = true;
                    if (_udpState2.Client != null)
                        _udpState2.Client.Close();
                }
            }

            base.Stop();
        }

        public override bool AcceptsChannelRange(int deviceSubunit, int deviceWindex, ReferenceID deviceId)
        {
            return true;
        }

        public override bool AcceptsUnit(VirtualUnitInfo channelSettings, ReferenceID deviceId)
        {
            return true;
        }

        /// <summary>
        /// Returns 0 when not running. With samplesSetTo30Seconds it returns the stored 30-second
        /// missing count / SampleRate / 60, e.g. 600 / 1000 / 60 = 0.01, or −1 when no count or
        /// rate is available. Otherwise it returns lost packets over expected packets, e.g. 5 /
        /// 1000 = 0.005.
        /// </summary>
        public override double GetDataRate(int deviceID, bool samplesSetTo30Seconds)
        {
            if (!_DeviceIsRunning)
                return 0;

            if (samplesSetTo30Seconds)
            {
                if (_runningTotalOversampledPacketsLossSamples[deviceID] >= 0 && _deviceTimer.SampleRate > 0)
                    return _runningTotalOversampledPacketsLossSamples[deviceID] / _deviceTimer.SampleRate / 60.0;

                return -1;
            }
            else
            {
                if (_Scans != null)
                    return (double)_Scans[deviceID].TotalPacketsLost / (double)_Scans[deviceID].TotalPacketsExpected;
            }

            return 0;
        }
    }
    #endregion
}
