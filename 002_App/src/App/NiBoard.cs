/*
 * Drives a DAQmx acquisition board for the recording pipeline in the base class. Boards are found
 * and described as NiDevice objects, whose properties come from the hardware. Analog input is read
 * continuously with asynchronous waveform reads: OnReadComplete stores each finished read in
 * pendingRead, and CollectSamples, ProcessSamples and BeginReadSamples end it, hand it on and
 * start the next. Reference crosspoints are set by clocking 11-bit words out of two digital output
 * groups, and a status bit is read back from matching input lines. Stimulation pulses are finite
 * digital waveforms that are prebuilt, armed and then started from HandleSpike, with pulseTask,
 * pulseWriter and pulseState shared by every pulse method.
 */
using NationalInstruments;
using NationalInstruments.DAQmx;
using MiteVex;
using MiteVex.DataStructures;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace App
{
    // NI data acquisition boards
    class NiBoard : ChannelInfo
    {
        /// <summary>
        /// Describes one board as read from the driver: its series, its channel counts, its AI
        /// resolution and voltage ranges, and the live read, write and digital tasks that NiBoard
        /// opens on it.
        /// </summary>
        public class NiDevice : ParallelPortLatencyTester.DeviceInfo2
        {
            /// <summary>
            /// Continuous analog input task created by StartAcquisition and disposed by
            /// StopReadTask; GetSampleTimestamp treats it as running only while it is not done.
            /// </summary>
            public Task readTask;
            /// <summary>
            /// Analog output task used only for the test waveform; StopWriteTask disposes it and
            /// clears it.
            /// </summary>
            public Task writeTask;
            public AnalogMultiChannelReader analogReader;
            public AnalogMultiChannelWriter analogWriter;
            /// <summary>
            /// Decides the clock source for pulse tasks: only XSeries uses the task's own sample
            /// clock, and every other value uses the AI sample clock.
            /// </summary>
            public BoardSeries boardSeries;

            /// <summary>
            /// Creates a description with no hardware behind it: the series is Unknown and no
            /// counts, limits or setup flag are filled in.
            /// </summary>
            public NiDevice(string productType, string deviceName)
                : base("National Instruments Device", "National Instruments DAQ board", deviceName, productType, false)
            {
                boardSeries = BoardSeries.Unknown;
            }
            /// <summary>
            /// A null device gives the placeholder that EnumerateDevices adds when no board is
            /// present; it leaves every hardware field at its default.
            /// </summary>
            public NiDevice(NationalInstruments.DAQmx.Device device, string productType, string deviceName, int deviceIndex, bool selected)
                : base("National Instruments Device", "National Instruments DAQ board", deviceName, productType, selected)
            {
                if (device == null)
                {
                    boardSeries = BoardSeries.Unknown;
                    return;
                }

                // The null-device path returns before this line, so only descriptions backed by a
                // real board ask for setup.
                RequiresSetup = true;
                MaxMultiChannelRate = device.AIMaximumMultiChannelRate;

                // The series checks run in order and each overwrites the previous one, so a board
                // whose subtype contains USB in any letter case but whose category starts with M
                // or X ends up as MSeries or XSeries; the warning box is shown either way.
                if (Subtype.ToUpper().Contains("USB"))
                {
                    boardSeries = BoardSeries.UsbSeries;

                    MessageBox.Show("USB DAQ board is detected.  Time synchronization will be poor (>50ms) - recommend using PCI board instead.", "Warning");
                }
                if (device.ProductCategory.ToString().StartsWith("M"))
                {
                    boardSeries = BoardSeries.MSeries;
                }
                if (device.ProductCategory.ToString().StartsWith("X"))
                {
                    boardSeries = BoardSeries.XSeries;
                }

                Logger.Log("Found device ID: " + device.DeviceID + ", name: " + Identifier + ", type: " + device.ProductType +
                    ", with " + device.AIPhysicalChannels.Length + " AI lines, and " + device.DOLines.Length + " DO lines, and max multisample rate " + device.AIMaximumMultiChannelRate + "Hz\n");

                // BufferSize stores the number of digital output lines; OpenDigitalOutputs
                // requires at least 24 of them before it opens any group.
                BufferSize = device.DOLines.Length;
                InputChannelCount = device.AIPhysicalChannels.Length;
                OutputChannelCount = device.AOPhysicalChannels.Length;

                // A short-lived task is built on ai0 with a fixed ±10 V range and verified, so
                // that the driver fills in the channel's resolution; the using block releases the
                // channel again before acquisition opens its own task.
                using(Task tempTask = new Task())
                {
                    // Create a task to read resolution
                    tempTask.AIChannels.CreateVoltageChannel(Identifier + "/ai0", "",
                                    AITerminalConfiguration.Rse, -10.0, 10.0, AIVoltageUnits.Volts);
                    tempTask.Control(TaskAction.Verify);
                    if (tempTask.AIChannels != null && tempTask.AIChannels.Count > 0)
                    {
                        ResolutionBits = (int)tempTask.AIChannels[0].Resolution;
                        // Resolutions above 16 bits keep the extra bits in
                        // SaveFileOvervoltageBits: an 18-bit channel gives 2, while a 16-bit
                        // channel leaves the field unchanged.
                        if (ResolutionBits > 16)
                        {
                            SaveFileOvervoltageBits = ResolutionBits - 16;
                        }
                    }
                }


                VoltageLimits = device.AIVoltageRanges;
            }

            /// <summary>
            /// Boards with 16 or 32 inputs use groups of 16, so a 32-input board splits into two
            /// banks of 16; any other count forms a single group of all inputs, so an 8-input board
            /// gives 8.
            /// </summary>
            public override int ChannelsPerGroup
            {
                get
                {
                    if (InputChannelCount == 32 || InputChannelCount == 16)
                        return 16;
                    return InputChannelCount;
                }
            }

            /// <summary>
            /// The USV preference wins over resolution: it returns 100 even on an 18-bit board, an
            /// 18-bit board otherwise gets 250, and everything else gets 1000.
            /// </summary>
            public override double VoltageScale
            {
                get
                {
                    if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode))
                        return 100.0;
                    if (ResolutionBits == 18)
                        return 250.0;
                    return 1000.0;
                }
            }
            public enum BoardSeries
            {
                Unknown,
                MSeries,
                XSeries,
                UsbSeries
            };

            /// <summary>
            /// One bank's digital I/O. An output task carries an 11-bit control word and an input
            /// task reads the three status lines. Both are created, or thrown away, together by
            /// OpenDigitalOutputs.
            /// </summary>
            public class DioGroup
            {
                public Task inputTask;// used for digital inputs
                public Task outputTask;
                public DigitalSingleChannelWriter portWriter;
                /// <summary>
                /// Shift applied to every word before it is written, so that bit 0 of the word
                /// lands on the group's first output line: 0 for group 0 and 16 for group 1.
                /// </summary>
                public int outputShift;// To write to a digital port, bit index of the port start at 0
                // For port0 of 6259 boards, it's 0
                // For port1 of 6259 boards, it's 16
                public int inputShift;
                public DigitalMultiChannelReader portReader;

                /// <summary>
                /// Writes the whole port at once with autostart on, so no separate start is needed;
                /// a group without a writer ignores the call. For example, value 0x201 in a group
                /// with shift 16 is written as 0x2010000.
                /// </summary>
                public void WritePort(int value)
                {
                    if (portWriter == null)
                        return;

                    portWriter.WriteSingleSamplePort(true, value << outputShift);
                }
            }

            /// <summary>
            /// Indexed by bank. OpenDigitalOutputs allocates two slots, and a slot stays null when
            /// that bank could not be opened, so every caller checks both the array and the slot.
            /// </summary>
            public DioGroup[] dioGroups;
        }

        /// <summary>
        /// Reset to zero by SetPulseMode on entering antidromic mode, and raised by one each time
        /// HandleSpike fires an antidromic pulse.
        /// </summary>
        public int pulseCount;// number of antidromic stimuli detected so far in this awake run

        /// <summary>
        /// Despite the name, HandleSpike stores a sample number here, from Clock.TimeToSample, and
        /// measures the dead time against it in samples.
        /// </summary>
        public double lastSpikeTime;// timestamp of last laser pulse, used in antidromic detection
        /// <summary>
        /// Only replaced when SetPulseMode gets a non-negative latency, and used as the starting
        /// and reset value of targetLatency.
        /// </summary>
        public double defaultLatency;// most recently received target latency, used for antidromic detection

        /// <summary>
        /// Finite digital output task for stimulation. ConfigurePulseTask disposes and rebuilds it
        /// for every pulse, TriggerPulse starts it, and HandleSpike polls IsDone to learn when it
        /// has finished.
        /// </summary>
        Task pulseTask;// used for pulses
        DigitalSingleChannelWriter pulseWriter;

        /// <summary>
        /// Previous and current times from Clock.GetTimeSeconds, kept between calls of
        /// LogSampleRate.
        /// </summary>
        double lastLogTime;
        double currentLogTime;

        //for write wave
        double lastPulseWidth;
        /// <summary>
        /// Timings of the last built waveform. BuildPulseWaveform skips its rebuild when a call
        /// repeats them and the array length also matches.
        /// </summary>
        double lastPulseStart;
        double lastPulseInterval;
        /// <summary>
        /// Holds the raw pulse value per sample next to pulseWaveform; its length is also the
        /// finite sample count given to every pulse task.
        /// </summary>
        int[] pulseSamples;
        DigitalWaveform pulseWaveform;

        /// <summary>
        /// Set once the too-few-lines warning has been shown; from then on OpenDigitalOutputs
        /// returns false without opening any group.
        /// </summary>
        bool digitalLinesWarningShown;
        /// <summary>
        /// Antidromic dead time in samples, recomputed as half a second at the current rate on each
        /// armed spike.
        /// </summary>
        double deadTimeSamples;

        /// <summary>
        /// Seconds of acquired data since the last periodic pulse, one entry per local board index;
        /// HandleSpike compares it with the pulse interval preference.
        /// </summary>
        readonly double[] pulseAccumulators = new double[2]; // one accumulator for each DAQ board

        /// <summary>
        /// Idle: nothing prepared. Armed: an antidromic pulse is built and waits for a spike.
        /// Pending: a periodic pulse is built and waits for its interval. Active: a pulse has been
        /// fired and may still be running.
        /// </summary>
        enum PulseState { Idle, Pending, Armed, Active };

        PulseState pulseState = PulseState.Idle;

        /// <summary>
        /// Read callback is set by StartAcquisition and reused by BeginReadSamples; write callback
        /// is set when a test waveform starts.
        /// </summary>
        AsyncCallback readCallback;
        AsyncCallback writeCallback;

        /// <summary>
        /// Serialises the reopening of digital groups in OpenDigitalOutputs with the status read in
        /// ReadBoardStatus, so a read never sees a half-built group.
        /// </summary>
        readonly object digitalLock = new object();

        // temporary variables to reduce garbage collection during read loop
        AnalogWaveform<double>[] readWaveforms;
        /// <summary>
        /// Set after the second read error; StartAcquisition then creates channels only up to ai30,
        /// one fewer than a 32-input board has.
        /// </summary>
        bool limitChannels;
        /// <summary>
        /// One 2000-sample output buffer, refilled by FillTestWaveform before each asynchronous
        /// write.
        /// </summary>
        AnalogWaveform<double>[] outputWaveforms;
        readonly bool[,] crosspointFlags = new bool[16, 16];

        readonly DigitalWaveform spareWaveform = new DigitalWaveform(1024, 3);
        /// <summary>
        /// Negative means not yet set; HandleSpike copies defaultLatency into it the first time it
        /// arms an antidromic pulse and after each time it drops below zero.
        /// </summary>
        double targetLatency = -1;// target latency, will changed based on antidromic detection feedback
        /// <summary>
        /// Last DAQ offset applied in samples; a change makes GetSampleTimestamp reset the clock
        /// offset.
        /// </summary>
        double lastDaqOffset;

        /// <summary>
        /// Result of the most recent asynchronous read, kept so that CollectSamples can end exactly
        /// that read.
        /// </summary>
        IAsyncResult pendingRead;

        // NI device constructor
        public NiBoard(
            ControlRasters rasters,
            SpikeRecorder recorder,
            NiDevice deviceInfo,
            int firstBox,
            int boxCount,
            int samplesPerBuffer,
            bool autoStart)
            : base(deviceInfo, recorder, firstBox, boxCount, samplesPerBuffer, false, autoStart)
        {
            // Rasters are used from acquisition callbacks to show pulse errors, latencies and
            // stimulation counts.
            this.rasters = rasters;

            if (deviceInfo.InputChannelCount == 0)
                MessageBox.Show("Warning: could not detect any National Instruments DAQ boards. Please select a different acquisition device under the \"Tools\" menu.");
            // Number of buffers the base class keeps for this board.
            bufferCount = 20;
            Logger.Log("Initialized NIBoard object " + DevInfo.Identifier + ".  Found "
            + deviceInfo.InputChannelCount + " max analog channels and " + deviceInfo.BufferSize + " digital channels.\r\n");

            // Requests below 23500 Hz are oversampled by two, so the hardware reads half of each
            // buffer per call; for example, a 4000-sample buffer gives reads of 2000 samples.
            if (requestedSampleRate < 23500.0)
                OversampleRate = 2;
            else
                OversampleRate = 1;

            isSimulated = false;
            bufferPlan = new BufferPlan(samplesPerBuffer, OversampleRate);

            // Digital groups are opened before ResetPulseOutputs, which writes a flat pulse
            // waveform to every group so the pulse lines start low.
            OpenDigitalOutputs();
            ResetPulseOutputs();
        }

        /// <summary>
        /// Reopens the digital output and input task of each group under the lock and returns true
        /// only if every group opened. When it fails partway, the groups opened earlier stay open.
        /// </summary>
        public bool OpenDigitalOutputs()
        {
            lock (digitalLock)
            {
                NiDevice g = (NiDevice)DevInfo;
                if (g.dioGroups == null)
                    g.dioGroups = new NiDevice.DioGroup[2];

                for (int i = 0; i < g.GroupCount; i++)
                {
                    NiDevice.DioGroup task = g.dioGroups[i];
                    if (task != null)
                    {
                        // Existing tasks are stopped if still running and then disposed before new
                        // ones are created on the same lines.
                        if (task.outputTask != null)
                        {
                            if (!task.outputTask.IsDone)
                                task.outputTask.Stop();
                            task.outputTask.Dispose();
                            task.outputTask = null;
                        }
                        if (task.inputTask != null)
                        {
                            if (!task.inputTask.IsDone)
                                task.inputTask.Stop();
                            task.inputTask.Dispose();
                            task.inputTask = null;
                        }
                    }

                    // An empty slot gets a fresh group, while an existing group keeps its object
                    // and only has its tasks replaced.
                    if (task == null)
                        g.dioGroups[i] = new NiDevice.DioGroup();

                    // Once the warning has been shown, the method returns at the first group
                    // without opening anything more.
                    if (digitalLinesWarningShown)
                        return false;

                    // Boards with fewer than 24 digital output lines are warned about once; the
                    // slot is cleared so that writers treat the bank as absent.
                    if (g.BufferSize < 24)
                    {
                        digitalLinesWarningShown = true;
                        GalmevanLibrary.Tools.MessageBoxTopMost("Station  " + ProgramPreferences.FirstBoxId.AddOffset(StartingBoxIndex).Value
                                        + " uses NI board " + DevInfo.Subtype + " which only has " + (int)g.BufferSize
                                        + " digital lines instead of 24. Hardware referencing may not work properly.", "");

                        g.dioGroups[i] = null;
                        return false;
                    }

                    try
                    {
                        g.dioGroups[i].outputTask = new Task();
                        Task digOutTask = g.dioGroups[i].outputTask;
                        digOutTask.DOChannels.CreateChannel(g.Identifier + (i == 0 ? "/port1/line0:7, " + g.Identifier + "/port2/line0:2" : "/line16:26"), "", ChannelLineGrouping.OneChannelForAllLines);
                        g.dioGroups[i].outputShift = i == 0 ? 0 : 16;

                        g.dioGroups[i].inputTask = new Task();
                        g.dioGroups[i].inputTask.DIChannels.CreateChannel(g.Identifier + (i == 0 ? "/port2/line3:5" : "/line27:29"), "", ChannelLineGrouping.OneChannelForAllLines);
                        g.dioGroups[i].inputShift = i == 0 ? 3 : 27;

                        g.dioGroups[i].portReader = new DigitalMultiChannelReader(g.dioGroups[i].inputTask.Stream);

                        // The input task is verified and started before the output writer is
                        // created, so ReadBoardStatus can read single samples from it on demand.
                        g.dioGroups[i].inputTask.Control(TaskAction.Verify);
                        g.dioGroups[i].inputTask.Start();


                        //write digital output:
                        g.dioGroups[i].portWriter = new DigitalSingleChannelWriter(digOutTask.Stream);

                        // Writes with autostart would also run the task, but starting it here
                        // reserves the lines right away.
                        digOutTask.Control(TaskAction.Verify);
                        digOutTask.Start();
                    }
                    catch (DaqException ex)
                    {
                        // Only DAQ errors are caught. Groups opened by earlier passes of the loop
                        // are left running, and the method reports false.
                        Logger.LogError("Error opening digital outputs: " + ex.Message);
                        MessageBox.Show("Could not open digital outputs on DAQ board.  Possible reasons include:\r\n\r\n1.  Another process using the board.\r\n2.  Board does not have required number of digital lines.");
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Reads the amplifier-power and TTL bits for a box from its bank's input lines. Whenever a
        /// condition stops the read, the default status from the first line is returned unchanged.
        /// </summary>
        public override BoardStatus ReadBoardStatus(int boxIndex)
        {
            BoardStatus result = new BoardStatus(true, false);
            if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode))
                return result;
            try
            {
                lock (digitalLock)
                {
                    if (!ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.AutodetectAmpPoweredOn))
                        return result;

                    // The bank of the box's first physical unit picks the digital group whose
                    // status lines belong to that station.
                    PhysicalUnitInfo unit = ChannelRegistry.GetFirstPhysicalUnit(boxIndex);
                    if (unit == null)
                        return result;
                    int bankNum = unit.BankNum;
                    NiDevice g = (NiDevice)DevInfo;
                    if (g.dioGroups == null)
                        return result;

                    NiDevice.DioGroup group = bankNum >= g.dioGroups.Length
                        ? null : g.dioGroups[bankNum];

                    if (group == null || group.portReader == null)
                        return result;

                    int[] x = new int[10];
                    x = group.portReader.ReadSingleSamplePortInt32();
                    // Shifting by inputShift brings this group's first status line to bit 0. For
                    // example, group 0 with a port value of 40 (binary 101000) becomes 5, so bit 0
                    // sets AmpPoweredOn and bit 2 sets TtlInput.
                    x[0] = x[0] >> group.inputShift;// chops off bits of other stations

                    bool ampPoweredOn = (x[0] & 1) != 0;
                    result.TtlInput = (x[0] & 4) > 0; // TTL daq input
                    result.AmpPoweredOn = ampPoweredOn;
                }
            }
            catch (Exception e)
            {
                // Any failure, not only a DAQ error, is logged, and the method still returns a
                // status.
                Logger.Log("Error while determining whether DAQ board is present: " + e.Message);
            }

            return result;
        }

        /// <summary>
        /// Handles reference commands that need hardware writes and passes every other kind to the
        /// base class. A negative TargetChannel means the command names no virtual unit.
        /// </summary>
        public override bool RouteChannel(ChannelReferenceGrid.ReferenceCommand command)
        {
            if (bufferPlan == null || ChannelRegistry.VirtualUnits == null)
                return false;

            VirtualUnitInfo unit = command.TargetChannel < 0
                ? null : ChannelRegistry.VirtualUnits[command.ChannelIndex][command.TargetChannel];

            if (unit == null && command.TargetChannel >= 0)
                return false;

            switch (command.Operation)
            {
                case ChannelReferenceGrid.ReferenceCommand.ReferenceCommandKind.SetReference:
                    // The new reference is stored on the unit first, because WriteVirtualUnitLines
                    // builds its select bits from unit.CrosspointReference.
                    unit.CrosspointReference = command.Reference;
                    WriteVirtualUnitLines(unit);
                    break;
                case ChannelReferenceGrid.ReferenceCommand.ReferenceCommandKind.SetCrosspoint:
                    // The crosspoint table must accept the change before anything is written; on
                    // success the method returns at once, without the reference-changed notice
                    // that SetReference sends.
                    if (!ChannelRegistry.CrosspointTable.TrySetCrosspoint(command.ChannelIndex,
                                                       command.BankIndex,
                                                       command.Reference,
                                                       ChannelRegistry.GetPhysicalUnit(unit), ChannelRegistry))
                        return false;
                    WriteChannelReference(command.ChannelIndex, command.BankIndex, command.Reference);
                    return true;
                default:
                    return base.RouteChannel(command);
            }

            ChannelHub.NotifyReferenceChanged(command.ChannelIndex, command.TargetChannel);

            return true;
        }

        public override bool ValidateChannel(int boxIndex, int bank, int reference)
        {
            return base.ValidateChannel(boxIndex, bank, reference);
        }

        /// <summary>
        /// The base class must accept the reference first. The bank is the channel divided by
        /// ChannelsPerGroup with integer division: channel 21 with 16 per group gives bank 1, and
        /// channel −1 gives bank 0 because C# division truncates toward zero.
        /// </summary>
        public override bool SetCrosspointReference(int boxIndex, int centerChannel, ReferenceID reference)
        {
            if (!base.SetCrosspointReference(boxIndex, centerChannel, reference))
                return false;

            if (centerChannel >= 0)
                ChannelRegistry.GetPhysicalUnit(boxIndex, centerChannel);

            short bank = (short)(centerChannel / DevInfo.ChannelsPerGroup);// channel index
            WriteChannelReference(boxIndex, bank, reference);

            return true;
        }

        /// <summary>
        /// Clears the crosspoint entries and writes zeros to the hardware. A negative box index
        /// means every box in this board's range, handled by calling this method again for each of
        /// them, which also calls the base reset once per box.
        /// </summary>
        public override void ResetCrosspoints(int boxIndex)
        {
            base.ResetCrosspoints(boxIndex);

            if (boxIndex < 0)
            {
                for (int b = 0; b < ChannelHub.AppSession.TotalBoxes; b++)
                {
                    if (b < StartingBoxIndex)
                        continue;
                    else if (b > EndBoxIndex)
                        break;
                    else
                        ResetCrosspoints(b);
                }
                return;
            }
            else
            {
                // Each entry is cleared before it is written, so WriteChannelReference finds no
                // unit for it and writes a 0 data bit for all 16 channel values.
                for (short i = 0; i < BanksPerBox; i++)
                {
                    for (int j = 0; j < ChannelRegistry.CrosspointTable.Entries[boxIndex][i].Length; j++)
                    {
                        ChannelRegistry.CrosspointTable.ClearEntry(boxIndex, i, (ReferenceID)j);
                        WriteChannelReference(boxIndex, i, (ReferenceID)j);
                    }
                }
            }
        }
    
        public override bool ApplyVirtualUnit(VirtualUnitInfo unit)
        {
            return WriteVirtualUnitLines(unit);
        }

        /// <summary>
        /// Box indices step by BanksPerBox from StartingBoxIndex, the same sequence
        /// StartAcquisition uses; WriteBoxLines ignores any index past EndBoxIndex.
        /// </summary>
        public override void RefreshAllBoxes()
        {
            for (int i = 0; i < BoxCount; i++)
                WriteBoxLines(StartingBoxIndex + i * this.BanksPerBox);
        }

        /// <summary>
        /// Programs one reference crosspoint: for each of the 16 channel values it writes a data
        /// bit that is 1 only at the channel of the unit assigned to that reference, then clears
        /// the port.
        /// </summary>
        public void WriteChannelReference(int boxIndex, short bank, ReferenceID reference)
        {
            NiDevice g = (NiDevice)DevInfo;
            if (g.dioGroups == null)
                return;

            // The group index counts banks from this board's first box. For example, box 4 on a
            // board starting at box 4, with 2 banks per box, gives group 1 for bank 1.
            int groupIndex = (boxIndex - StartingBoxIndex) * BanksPerBox + bank;
            var group = g.dioGroups[groupIndex];

            // Crosspoint words carry 512; the reference-select words written by
            // WriteVirtualUnitLines and WriteBoxLines carry 256 instead.
            int dataOffset = 512;
            int value;
            int dataAssignment;

            
            if (group == null || group.portWriter == null)
                return;

            int whichRefChannel = (int)reference;// local

            PhysicalUnitInfo u = ChannelRegistry.CrosspointTable.GetUnit(boxIndex, bank, (ReferenceID)whichRefChannel);

            // References numbered 8 and above always get a 0 data bit, for every channel value.
            bool isHeadstage = whichRefChannel >= 8;

            try
            {
                for (value = 0; value < 16; value++)
                {
                    if (isHeadstage)
                    { dataAssignment = 0; }
                    else if (u == null)
                    { dataAssignment = 0; }
                    else
                    { dataAssignment = (u.ChanNum % DevInfo.ChannelsPerGroup) == value ? 1 : 0; }

                    write_dataSingleStation(group, dataOffset, value, whichRefChannel, dataAssignment);
                }

                // clear outputs
                group.WritePort(0);
            }
            catch (DaqException ex)
            {
                Logger.LogError("Error: error while writing to digital lines to change reference channel : " + ex.Message);
            }
        }

        /// <summary>
        /// Reorders the 4-bit channel field before it goes into a word. Values 6–11 move up by two
        /// to 8–13, 12 and 13 wrap to 6 and 7, and every other value passes through unchanged; for
        /// example, 12 becomes 6.
        /// </summary>
        private int MapCableLine(int line)
        {
            // this function helps to map reg output to cables in DAQ board
            switch (line)
            {
                case 6:
                    return 8;
                case 7:
                    return 9;
                case 8:
                    return 10;
                case 9:
                    return 11;
                case 10:
                    return 12;
                case 11:
                    return 13;
                case 12:
                    return 6;
                case 13:
                    return 7;
                default:
                    break;
            }

            return line;
        }

        /// <summary>
        /// Writes the reference-select bits of a single channel. For each of the eight references
        /// it writes a data bit that is 1 only for the unit's chosen reference. It returns false
        /// when the unit, the digital groups or the bank's group is missing, or when a write fails.
        /// </summary>
        public bool WriteVirtualUnitLines(VirtualUnitInfo unit)
        {
            PhysicalUnitInfo physicalUnit = ChannelRegistry.GetPhysicalUnit(unit);
            if (physicalUnit == null)
                return false;

            int bankNum = physicalUnit.BankNum;

            NiDevice g = (NiDevice)DevInfo;
            if (g.dioGroups == null)
                return false;

            // The physical unit's bank indexes the group directly, without the box offset that
            // WriteChannelReference adds.
            NiDevice.DioGroup group = g.dioGroups[bankNum];
            if (group == null)
                return false;

            try
            {
                int dataOffset = 256;
                // The select offset is written on its own before the per-reference words go out.
                group.WritePort(dataOffset);

                // This translates the overall hardware channel index to the channel index within its bank (digital port)
                int channelIndex = physicalUnit.ChanNum % 16;

                for (int j = 0; j < 8; j++)
                {
                    int test;
                    if (unit == null)
                    { test = 0; }
                    else
                    { test = (((int)(unit.CrosspointReference)) == j) ? 1 : 0; }

                    write_dataSingleStation(group, dataOffset, channelIndex, j, test);
                }

                // clear outputs
                group.WritePort(0);
                return true;
            }
            catch (DaqException ex)
            {
                Logger.LogError("Error: error while writing to digital lines to change reference channel : " + ex.Message);
                return false;
            }
        }
        
        /// <summary>
        /// Builds one 11-bit word and strobes it. Bits 0–3 hold the mapped channel, bits 4–6 the
        /// reference layer, bit 7 the data bit and bits 8–9 the offset. The word is written,
        /// written again with bit 10 (1024) set, and written a third time without it, so only bit
        /// 10 pulses while the rest hold steady.
        /// </summary>
        void write_dataSingleStation(NiDevice.DioGroup harmony, int dataOffset, int value, int lineLayer, int dataBit)
        {
            value %= 16;
            lineLayer %= 8;
            // value gives us which value to set it to
            int i = dataOffset + dataBit * 128 + MapCableLine(value) + 16 * lineLayer;
            harmony.WritePort(i);
            harmony.WritePort(i + 1024);
            harmony.WritePort(i);
        }

        /// <summary>
        /// Rewrites every crosspoint and reference-select bit for all banks of one box. Each bank
        /// gets two passes of 16 channels times 8 references, which is 128 strobed words per pass,
        /// and the port is cleared after each pass.
        /// </summary>
        public override void WriteBoxLines(int boxIndex)
        {
            if (boxIndex < this.StartingBoxIndex || boxIndex > this.EndBoxIndex)
                return;

            if (boxIndex >= ChannelRegistry.CrosspointTable.Entries.Length)
                return;

            // In USV mode every crosspoint bit is written as 0 and reference 6 is selected for
            // every channel.
            bool forceReferenceXPoint6 = ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode);

            // Board number and instance are taken from the first unit of the board's first box;
            // they identify the board when looking up virtual units below.
            PhysicalUnitInfo firstUnit = ChannelRegistry.GetFirstPhysicalUnit(this.StartingBoxIndex);
            if (firstUnit == null)
                return;
            int boardNum = firstUnit.BoardNum;
            int instance = firstUnit.Instance;

            if (((NiDevice)DevInfo).dioGroups == null)
                return;

            int regPerStation = this.BanksPerBox;

            // Convert ports to banks
            int db = (boxIndex - StartingBoxIndex) * regPerStation;
            for (short i = 0; i < regPerStation; i++)
            {
                // We need to write data one port at a time
                NiDevice g = (NiDevice)DevInfo;
                // Running past the end of the group array, or reaching an empty group, ends the
                // whole method, so later banks are not written.
                if (db + i >= g.dioGroups.Length)
                    return;

                var group = ((NiDevice)DevInfo).dioGroups[db + i];
                if (group == null)
                    return;

                try
                {
                    int dataAssignment;
                    int dataOffset = 512;
                    if (group == null || group.portWriter == null)
                        break;

                    for (int j = 0; j < 16; j++)
                    {
                        for (int k = 0; k < 8; k++)
                        {
                            // A reference number beyond the table's entries for this bank gets a 0
                            // data bit.
                            if (k >= ChannelRegistry.CrosspointTable.Entries[boxIndex][i].Length)
                            {
                                dataAssignment = 0; // error condition
                            }
                            else
                            {
                                PhysicalUnitInfo refUnit = ChannelRegistry.CrosspointTable.GetUnit(boxIndex, i, (ReferenceID)k);
                                if (refUnit == null || forceReferenceXPoint6)
                                { dataAssignment = 0; }
                                else
                                { dataAssignment = (refUnit.ChanNum & 15) == j ? 1 : 0; }
                            }

                            write_dataSingleStation(group, dataOffset, j, k, dataAssignment);// now data is written
                        }
                    }
                    
                    // clear outputs
                    group.WritePort(0);
                    
                    //reference select
                    dataOffset = 256;
                    group.WritePort(dataOffset);

                    for (int j = 0; j < 16; j++)
                    {
                        for (int k = 0; k < 8; k++)
                        {
                            if (forceReferenceXPoint6)
                            { dataAssignment = k == 6 ? 1 : 0; }
                            else
                            {
                                // Units are looked up by channel j plus db times ChannelsPerGroup;
                                // for example, db 1 with 16 per group covers channels 16–31.
                                VirtualUnitInfo virtualUnit = ChannelRegistry.FindVirtualUnit(boardNum, instance, j + db * DevInfo.ChannelsPerGroup);
                                if (virtualUnit == null)
                                {
                                    dataAssignment = 0;
                                }
                                else
                                {
                                    if (forceReferenceXPoint6)
                                    { dataAssignment = k == 6 ? 1 : 0; }
                                    else
                                    { dataAssignment = ((int)virtualUnit.CrosspointReference) == k ? 1 : 0; }
                                }
                            }

                            write_dataSingleStation(group, dataOffset, j, k, dataAssignment);// now data is written
                        }
                    }
                    // clear outputs
                    group.WritePort(0);
                }
                catch (DaqException e)
                {
                    // An error is logged for the current bank, and the loop goes on to the next
                    // bank.
                    Logger.LogError("Error: error while writing to digital lines to change reference channel : " + e.Message);
                }
            }
        }

        /// <summary>
        /// Records a new default latency and prepares the counters and the selected unit for the
        /// new mode. A negative latency keeps the previous default.
        /// </summary>
        protected override void SetPulseMode(ChannelHub.StimulusMode mode, double latency)
        {
            if (latency >= 0.0)
                defaultLatency = latency;

            switch (mode)
            {
                case ChannelHub.StimulusMode.Idle:
                    return;
                case ChannelHub.StimulusMode.Antidromic:
                    pulseCount = 0; // start with 0 known antidromic events
                    lastSpikeTime = 0; // reset the antidromic laser stim timestamp
                    break;
            }
            // Every stimulating mode needs a current unit; when none is set, the selected channel
            // of the selected box is used, with sub index 0.
            switch (mode)
            {
                default:
                    return;
                case ChannelHub.StimulusMode.Periodic:
                case ChannelHub.StimulusMode.PairedPulse:
                case ChannelHub.StimulusMode.Antidromic:
                    if (spikeRecorder.currentUnit == null)
                        spikeRecorder.SelectUnit(ChannelHub.SelectedBox, ChannelHub.SelectedChannels[ChannelHub.SelectedBox], 0);
                    break;
            }
        }

        /// <summary>
        /// Logs the time since the previous call, divided by 40000, appended to the message.
        /// </summary>
        public void LogSampleRate(string message)
        {
            currentLogTime = Clock.GetTimeSeconds(null);
            Logger.Log(message + (currentLogTime - lastLogTime) / 40000d);
            lastLogTime = currentLogTime;
        }

        public bool ConfigurePulseTask(int bank)
        {
            NiDevice g = (NiDevice)DevInfo;

            try
            {
                // Dispose of any existing task
                if (pulseTask != null)
                {
                    // The previous pulse task is stopped and waited on before disposal, so the new
                    // task can claim the same lines.
                    pulseTask.Stop();
                    pulseTask.WaitUntilDone();
                    pulseTask.Dispose();
                    pulseTask = null;
                }

                // Create new task
                pulseTask = new Task();
                pulseTask.DOChannels.CreateChannel(g.Identifier
                    + (bank == 0 ? "/line0:3" : "/line8:11"), "", ChannelLineGrouping.OneChannelForAllLines);
                
                // ai/SampleClock will clock both the ai and do lines
                if (g.boardSeries == NiDevice.BoardSeries.XSeries) // if x-series board
                    pulseTask.Timing.ConfigureSampleClock("", SampleRate, SampleClockActiveEdge.Rising, SampleQuantityMode.FiniteSamples, pulseSamples.Length);
                else// if m-series board
                    pulseTask.Timing.ConfigureSampleClock("ai/SampleClock", SampleRate, SampleClockActiveEdge.Rising, SampleQuantityMode.FiniteSamples, pulseSamples.Length);
                            
                // Write to the digital line:
                pulseWriter = new DigitalSingleChannelWriter(pulseTask.Stream);

                //when ready to trigger, start the digital write
                pulseTask.Control(TaskAction.Verify);

                return true;
            }
            catch (DaqException e)
            {
                string addon = "Board " + DevInfo.Subtype + " for station " + ProgramPreferences.FirstBoxId.AddOffset(StartingBoxIndex).Value;
                // Two specific DAQmx error codes get explanatory messages; any other error is
                // logged with the board and station. Task and writer are both cleared, so callers
                // see that no pulse is ready.
                if (e.Error == -200303)
                    Logger.LogError("Error opening pulse task: " + e.Message + "\r\n\r\n" + addon + " does not support internally clocked DIO lines, so stimulation pulses will not be available. Recommend M-series (e.g. 6259) or X-series (e.g. 6353) boards");
                else if (e.Error == -200077)
                    Logger.LogError("Error opening pulse task: " + e.Message + "\r\n\r\n" + addon + " does not support clocking both AI and DIO lines, so stimulation pulses will not be available. Recommend M-series (e.g. 6259) or X-series (e.g. 6353) boards");
                else
                    Logger.LogError("Error opening pulse task: " + e.Message + "\r\n\r\n... for " + addon);

                pulseTask = null;
                pulseWriter = null;
                return false;
            }
        }

        // Write to all boards
        void ResetPulseOutputs()
        {
            // Zero start and width give firstEnd 0 and a 10-sample waveform with every sample
            // forced down.
            BuildPulseWaveform(0, 0, 0, 4);
            try
            {
                for (int j = 0; j < DevInfo.GroupCount; j++)
                {
                    ConfigurePulseTask(j);
                    if (pulseWriter != null)
                    {
                        // Autostart runs the finite write at once; the 15 ms sleep lets those
                        // samples go out before the task is stopped and disposed.
                        pulseWriter.WriteWaveform(true, pulseWaveform);
                        System.Threading.Thread.Sleep(15);

                        //stop tasks
                        pulseTask.Stop();
                        pulseTask.WaitUntilDone();
                        pulseTask.Dispose();
                        pulseTask = null;
                    }
                }
            }
            catch (DaqException e)
            {
                Logger.Log(e.Message);
                if (pulseTask != null)
                {
                    pulseTask.Dispose();
                    pulseTask = null;
                }
            }
        }

        /// <summary>
        /// Builds the waveform, reconfigures the bank's pulse task and loads the samples without
        /// starting the task, so that a later TriggerPulse only has to call Start. It returns false
        /// if any step fails.
        /// </summary>
        bool WritePulse(int bank, double start, double width, double interval)
        {
            BuildPulseWaveform(start, width, interval, 4);

            try
            {
                if (!ConfigurePulseTask(bank))
                    return false;
                if (pulseWriter == null)
                    return false;

                pulseWriter.WriteWaveform(false, pulseWaveform);
                return true;
            }
            catch (DaqException e)
            {
                Logger.Log(e.Message);
                if (pulseTask != null)
                {
                    pulseTask.Dispose();
                    pulseTask = null;
                }
                return false;
            }
        }


        /// <summary>
        /// Starts the prepared pulse task and records its event markers in the box's parser.
        /// Nothing happens when no task exists or when the state is Idle. Box i is this board's
        /// first box plus the bank number.
        /// </summary>
        void TriggerPulse(ChannelHub.StimulusMode mode, int bank, double spikeStart, double trialLength)
        {
            if (pulseTask == null || pulseState == PulseState.Idle)
                return;

            int i = StartingBoxIndex + bank;
            // The sample number is taken before Start and stamped with event 250; the pulse itself
            // is stamped just after Start.
            long spikeSample = (long)Clock.GetCurrentSample(i);

            pulseTask.Start();

            ChannelHub.Parsers[i].CurrentState.RecordEvent(250, spikeSample);
            lastPulseSample = Clock.GetCurrentSample(i); // 1st stim laser pulse:

            // A non-negative trial length in seconds marks the trial end that many samples after
            // the pulse: at 40000 Hz, 0.005 s after sample 100000 gives 100200.
            double ete_sample = trialLength >= 0.0 ? lastPulseSample + trialLength * SampleRate : -1.0; // end of trial for antidromic tests
            // Pulse duration is converted from microseconds to samples, so 500 µs at 40000 Hz
            // gives 20 samples for the stop marker.
            double duration_samples = ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.PulseDurationMicroseconds)
                * SampleRate / 1000000.0;

            // Mark laser onset on relevant electrode channel and broadband channel
            spikeRecorder.SetCurrentUnitValue(lastPulseSample, spikeStart < 0.0 ? spikeSample : spikeStart, ete_sample);

            short eventCode = 0;
            switch (mode)
            {
                case ChannelHub.StimulusMode.Periodic:
                    eventCode = 251;
                    break;
                case ChannelHub.StimulusMode.PairedPulse:
                    eventCode = 254;
                    break;
                case ChannelHub.StimulusMode.Antidromic:
                    eventCode = 252;
                    break;
            }
            ChannelHub.Parsers[i].CurrentState.RecordEvent(eventCode, (long)lastPulseSample);

            ChannelHub.Parsers[i].CurrentState.RecordEvent(256, (long)(lastPulseSample + duration_samples)); // stop markers
            if (mode == ChannelHub.StimulusMode.PairedPulse) // paired pulse mode
            {
                // The second pulse sample adds the paired interval in milliseconds converted to
                // samples; 50 ms at 40000 Hz adds 2000.
                double secondPulseSample = lastPulseSample + ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.PairedPulseIntervalMilliseconds) * SampleRate / 1000.0;
                ChannelHub.Parsers[i].CurrentState.RecordEvent(255, (long)secondPulseSample); // second laser pulse:
                ChannelHub.Parsers[i].CurrentState.RecordEvent(256, (long)(secondPulseSample + duration_samples)); // stop markers
            }
            if (ete_sample >= 0)
                ChannelHub.Parsers[i].CurrentState.RecordEvent(253, (long)ete_sample); // end trial tag
        }

        /// <summary>
        /// Fills pulseWaveform with one high pulse, or two when interval is positive, and holds
        /// every other sample low. The length is the last pulse end plus 10 samples, and the arrays
        /// are reused when both the timings and the length are unchanged.
        /// </summary>
        void BuildPulseWaveform(double start, double width, double interval, int lineCount)
        {
            // Create pulse waveform
            bool pairedPulse = interval > 0.0;
            // The width is cut to 80% of the interval so the two pulses cannot meet: width 0.06 s
            // with interval 0.05 s becomes 0.04 s.
            if (pairedPulse && width >= interval)
                width = interval * 0.8; // don't overlap

            // Convert everthing to samples
            int startSample = (int)(start * SampleRate);
            int widthSamples = (int)(width * SampleRate);
            int secondStart = (int)((start + interval) * SampleRate);
            int secondEnd = (int)((start + interval + width) * SampleRate);

            int firstEnd = startSample + widthSamples;
            int totalSamples = pairedPulse ? secondEnd + 10 : firstEnd + 10;

            // create the raw data
            int pulseValue = 4112;// 4112 = 2^4 + 2^12

            //only rebuild the sample if the timings are different
            if (!(start == lastPulseStart && width == lastPulseWidth && interval == lastPulseInterval
                && pulseSamples != null && totalSamples == pulseSamples.Length))
            {
                // A new length reallocates both arrays; otherwise only the part before the start
                // is cleared here, because the loops below rewrite every sample from the start to
                // the end.
                if (pulseSamples == null || pulseSamples.Length != totalSamples)
                {
                    pulseSamples = new int[totalSamples];
                    pulseWaveform = new DigitalWaveform(totalSamples, lineCount);
                }
                else
                {
                    //we need to clear memory, as we recycle arrays. To be fast we do this in two stages, target at the start of the buffer, and again at the end
                    for (int j = 0; j < startSample; j++)
                    {
                        pulseSamples[j] = 0;

                        for (int i = 0; i < lineCount; i++)
                            pulseWaveform.Samples[j].States[i] = DigitalState.ForceDown;
                    }
                }

                int sampleIndex = startSample;
                for (; sampleIndex < firstEnd; sampleIndex++)
                {
                    pulseSamples[sampleIndex] = pulseValue;

                    for (int j = 0; j < lineCount; j++)
                        pulseWaveform.Samples[sampleIndex].States[j] = DigitalState.ForceUp;
                }

                if (pairedPulse) // paired pulse
                {
                    for (; sampleIndex < secondStart; sampleIndex++) // after target
                    {
                        for (int j = 0; j < lineCount; j++)
                            pulseWaveform.Samples[sampleIndex].States[j] = DigitalState.ForceDown;
                    }
                    for (; sampleIndex < secondEnd; sampleIndex++) // second laser onset
                    {
                        for (int j = 0; j < lineCount; j++)
                            pulseWaveform.Samples[sampleIndex].States[j] = DigitalState.ForceUp;
                    }
                }

                //we need to clear memory, as we recycle arrays. To be fast we do this in two stages, target at the start of the buffer, and again at the end
                while (sampleIndex < totalSamples)
                {
                    pulseSamples[sampleIndex] = 0;

                    for (int j = 0; j < lineCount; j++)
                        pulseWaveform.Samples[sampleIndex].States[j] = DigitalState.ForceDown;

                    sampleIndex++;
                }

                lastPulseStart = start;
                lastPulseWidth = width;
                lastPulseInterval = interval;
            }
        }
        /// <summary>
        /// Runs the stimulation logic for the current mode. Antidromic mode arms a pulse, then
        /// fires it after a recent spike and lowers the target latency. Periodic and paired modes
        /// count buffer time and fire once the pulse interval is reached, preparing the next pulse
        /// once the previous one has finished.
        /// </summary>
        public override void HandleSpike(VirtualUnitInfo unit)
        {
            if (unit == null || unit.BoxIndex >= ChannelHub.AppSession.Boxes.Length
                || ChannelHub.AppSession.Boxes[unit.BoxIndex] == null)
            {
                // Without a usable unit, the currently selected channel becomes the target, and
                // the warning is posted to the raster's UI thread through BeginInvoke.
                spikeRecorder.SelectUnit(ChannelHub.SelectedBox, ChannelHub.SelectedChannels[ChannelHub.SelectedBox], 0);
                unit = spikeRecorder.currentUnit;
                rasters.BeginInvoke(new System.Action(() =>
                {
                    rasters.SetPulseErrors("Warning: no channel selected, will default to selected channel station");
                }));
            }

            int boxId = unit.BoxIndex;
            // The box's bank is the local board index: it picks the pulse lines and the pulse
            // accumulator.
            int local_board = ChannelHub.AppSession.Layout.DaqBoxDescriptorArray[boxId].Bank;
            int channelIndex = unit.VirtualChannelIndex;// index of the electrode channel target (not the bank)
            
            // In any mode whose value is nonzero, boxes outside this board's range are ignored.
            if ((ChannelHub.CurrentStimulusMode) != 0)
            {
                if(boxId < StartingBoxIndex || boxId > EndBoxIndex)
                { return; }
            }
            
            switch (ChannelHub.CurrentStimulusMode)
            {
                default:
                    return;
                case ChannelHub.StimulusMode.Idle:
                    bufferPlan.SetMode(BufferPlan.BufferMode.FullBuffer);
                    return;
                case ChannelHub.StimulusMode.Periodic:
                case ChannelHub.StimulusMode.PairedPulse:
                    // Periodic and paired modes fall through to the interval logic below the
                    // switch.
                    bufferPlan.SetMode(BufferPlan.BufferMode.FiveChunks);
                    break;
                case ChannelHub.StimulusMode.Antidromic:
                    if (unit == null)
                        return;

                    bufferPlan.SetMode(BufferPlan.BufferMode.Idle);

                    // A periodic pulse left pending is dropped, so the antidromic pulse is built
                    // at its own latency.
                    if (pulseState == PulseState.Pending)
                    {
                        pulseTask.Dispose();
                        pulseTask = null;
                        pulseState = PulseState.Idle;
                    }

                    // A fired pulse blocks new ones until its finite task reports done; after
                    // that, the state goes back to Idle.
                    if (pulseState == PulseState.Active)
                    {
                        if (pulseTask != null && !pulseTask.IsDone)
                            return;
                        pulseState = PulseState.Idle;
                    }

                    // From Idle, the pulse is only built and armed, and the method returns; a
                    // later call, with a fresh spike, does the firing.
                    if (pulseState == PulseState.Idle)
                    {
                        if (targetLatency < 0.0)
                            targetLatency = defaultLatency;

                        // prebuild pulse at the target latency
                        bool pulse_armed = WritePulse(local_board,
                                            targetLatency,
                                            ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.PulseDurationMicroseconds) / 1000000.0,
                                            0.0);

                        if (pulse_armed)
                            pulseState = PulseState.Armed;
                        else
                        {
                            // If the pulse cannot be prepared, stimulation is switched off
                            // altogether rather than retried.
                            ChannelHub.SetStimulusMode(ChannelHub.StimulusMode.Idle, -1.0);
                            pulseState = PulseState.Idle;
                        }
                        return;
                    }

                    // Half a second in samples: 20000 at 40000 Hz. A spike arriving sooner after
                    // the last pulse is ignored.
                    deadTimeSamples = 0.5 * SampleRate;

                    long currentSample = (long)Clock.GetCurrentSample(boxId);  // Don't trigger if we are in the stimulation dead time
                    if (currentSample - lastSpikeTime < deadTimeSamples)
                        return;

                    App.ChannelState channelTimestampInfo = spikeRecorder.channelStates[boxId][channelIndex];

                    if (channelTimestampInfo.SpikeCount == 0)
                        return;
                    if (channelTimestampInfo.LastSpikeSample < 0)
                        return;

                    // otherwise everything seems ok: use the last timestamp as the spontaneous spike time for this channel
                    double sample_now = Clock.GetCurrentSample(boxId);
                    double spikeSample = -1;
                    // A sub index above 0 means a specific sub-channel is targeted. History events
                    // are walked from index 0, and the search gives up at the end of the list or
                    // at the first event more than 10 ms before now (more than 400 samples at
                    // 40000 Hz).
                    if (spikeRecorder.currentUnitSubIndex > 0) //need to search history
                    {
                        int historyIndex = 0;
                        SpikeIntervalRecorder.SpikeEvent channelSpikeInfo;
                        while (true)
                        {
                            channelSpikeInfo = channelTimestampInfo.History.GetEvent(historyIndex);
                            if (channelSpikeInfo == null)// end of list
                                return;
                            if ((sample_now - channelSpikeInfo.Timestamp) / SampleRate > 0.010)
                                return; // +- 10 ms but also end of list
                            if (channelSpikeInfo.Channel == spikeRecorder.currentUnitSubIndex)
                            {
                                spikeSample = channelSpikeInfo.Timestamp;
                                break;
                            }
                            ++historyIndex;
                        }
                    }
                    else
                        spikeSample = channelTimestampInfo.LastSpikeSample;// use latest spike

                    // The delay between the chosen spike and now is compared with the allowed
                    // excess latency: a 2000 µs limit rejects a delay of 0.003 s and reports it
                    // instead of firing.
                    double deltaTime = (sample_now - spikeSample) / SampleRate;// time between last known spike and now

                    // IMPORTANT: target latency NEEDS to be longer than the ACTUAL system latency, for the adaptive pulse offset to work (i.e. must be both +/- for adaptation)
                    if (deltaTime > ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.MaxExcessLatencyInAntidromicDetectionMicroseconds) / 1000000.0)
                    {
                        // ignore this spike
                        rasters.SetPulseErrors("Excess latency: " + Logger.FormatNumber(deltaTime, 2, false) + "s");
                    }
                    else
                    {
                        // The spike sample is passed as the pulse start, and the target latency as
                        // the trial length, so the end-of-trial marker falls one target latency
                        // after the pulse.
                        TriggerPulse(ChannelHub.CurrentStimulusMode, local_board, spikeSample, targetLatency);

                        // record antdromic time for this event
                        double pulseTimeSeconds = Clock.GetTimeSeconds(Clock.GetDeviceId(boxId));
                        lastSpikeTime = Clock.TimeToSample(boxId, pulseTimeSeconds);

                        // Achieved latency adds the target to the samples between spike and pulse:
                        // target 0.004 s with 80 samples at 40000 Hz gives 0.006 s.
                        double achievedLatency = targetLatency + (lastSpikeTime - spikeSample) / SampleRate;
                        rasters.AppendLatency(achievedLatency);

                        ChannelHub.Parsers[boxId].CurrentState.Log2("Spontaneous Spike timestamp (seconds)\t" + (spikeSample / SampleRate).ToString("F6") + "\t", false);
                        ChannelHub.Parsers[boxId].CurrentState.Log2("Laser stimulation delivered\t" + Clock.GetBoxTimeSeconds(boxId).ToString("F6") + "\t", false);
                        ChannelHub.Parsers[boxId].CurrentState.Log2("Target latency\t" + targetLatency.ToString("F6") + "\t", false);
                        ChannelHub.Parsers[boxId].CurrentState.Log2("Actual spike-to-laser latency\t" + achievedLatency.ToString("F6") + "\n", false);
                        spikeRecorder.WriteWaveformToFile(unit, ChannelHub.Parsers, "Spontaneous spike timestamp\t" + spikeSample + "\tLaser onset timestamp\t"
                                        + (long)(lastSpikeTime + targetLatency * SampleRate) + "\t",
                                        (long)pulseTimeSeconds, (int)(SampleRate * 0.01), (int)(SampleRate * (targetLatency + 0.010)));

                        // take the first miss/hit for counting but only the first
                        pulseState = PulseState.Active;

                        // send antidromic feedback to main thread
                        rasters.SetAntidromicStimulationsText(++pulseCount);

                        // reduce target latency step by step, restart from the default when below zero
                        targetLatency -= ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.AntidromicDescendingIncrementMicroseconds) / 1000000.0;
                        if (targetLatency < 0.0)
                            targetLatency = defaultLatency;

                        // Mark this channel as harvested
                        ChannelHub.MarkLaserOnset(boxId);
                    }
                    return;
            }

            // Each call adds one buffer's duration: 8000 samples at 40000 Hz adds 0.2 s, so a 1000
            // ms interval fires on every fifth call.
            pulseAccumulators[local_board] += bufferPlan.BufferLength / SampleRate; // we're not using MCD to get data we will assume the maximum rate was perfectly reached
            if (pulseAccumulators[local_board]*1000.0 >= ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.PulseIntervalMilliseconds))
            {
                pulseAccumulators[local_board] = 0.0;
                // Pulses fire only while recording with a unit; otherwise the current unit is only
                // given the current sample and no pulse is started.
                bool recording = unit != null && ChannelHub.IsRecording();
                if (recording)
                {
                    DaqDeviceId deviceId = Clock.GetDeviceId(boxId);

                    TriggerPulse(ChannelHub.CurrentStimulusMode, local_board, -1.0, -1.0);

                    // The state becomes Active even when TriggerPulse returned early, so the next
                    // call past the interval check prepares a pulse; this is how periodic mode
                    // gets its first pulse.
                    pulseState = PulseState.Active;

                    double timestampInSec = Clock.GetTimeSeconds(deviceId);

                    // starting timestamp
                    long spike_sample = (long)Clock.TimeToSample(boxId, timestampInSec);

                    if (ChannelHub.CurrentStimulusMode == ChannelHub.StimulusMode.PairedPulse) // paired pulses separated by limited period of time (serve as markers when reviewing data)
                    {
                        double paired_pulse_interval_milliseconds = ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.PairedPulseIntervalMilliseconds);

                        // Paired pulses save 10 ms before and the interval plus 20 ms after; a
                        // single pulse saves 10 ms before and 20 ms after.
                        spikeRecorder.WriteWaveformToFile(unit, ChannelHub.Parsers,
                                        "Paired pulse timestamps\t" + spike_sample + "\t"
                                        + (spike_sample + paired_pulse_interval_milliseconds * SampleRate / 1000.0),
                                        (long)Clock.GetTimeSeconds(deviceId),
                                        (int)(SampleRate * 0.01),
                                        (int)((paired_pulse_interval_milliseconds / 1000.0 + 0.02) * SampleRate));

                    }
                    else
                    {
                        spikeRecorder.WriteWaveformToFile(unit, ChannelHub.Parsers,
                                        "Laser pulse timestamp\t" + spike_sample + "\t",
                                        (long)Clock.GetTimeSeconds(deviceId),
                                        (int)(SampleRate * 0.01),
                                        (int)(SampleRate * 0.02));
                    }
                }
                else
                    spikeRecorder.SetCurrentUnitValue(Clock.GetCurrentSample(boxId), -1.0, -1.0);

                // laser onset indicator rect in pixels (on broadband channel)
                if (!ChannelHub.SuppressLaserIndicator)
                    ChannelHub.MarkLaserOnset(boxId);
                return;
            }

            // Between intervals, the next pulse is prepared only after an Active pulse's task has
            // finished, and the state moves to Pending.
            if (pulseState != PulseState.Active) // pre-pulse timing
                return;
            if (pulseTask != null && !pulseTask.IsDone)
                return;
            if (unit == null)
                return;

            bool buffer_written = false;

            buffer_written = WritePulse(local_board,
                                0.0,
                                ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.PulseDurationMicroseconds) / 1000000.0,
                                ChannelHub.CurrentStimulusMode == ChannelHub.StimulusMode.PairedPulse ? ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.PairedPulseIntervalMilliseconds) / 1000.0 : 0);

            if (buffer_written)
            {
                pulseState = PulseState.Pending;
                return;
            }
            // A failed preparation turns stimulation off instead of retrying on every buffer.
            ChannelHub.SetStimulusMode(ChannelHub.StimulusMode.Idle, -1.0);
            pulseState = PulseState.Idle;
        }

        /// <summary>
        /// Returns the number of device names, while boardCount adds 2 for each 32-input board and
        /// 1 for every other board that loads. With three devices, one of 32 inputs, one of 16 and
        /// one that fails to load, it returns 3 and sets boardCount to 3.
        /// </summary>
        public static int CountDevices(out int boardCount)
        {
            string[] devices = DaqSystem.Local.Devices;
            int deviceCount = devices.Length;
            boardCount = 0;
            if (deviceCount > 0)
            {
                foreach (string name in devices)
                {
                    try
                    {
                        NationalInstruments.DAQmx.Device device = DaqSystem.Local.LoadDevice(name);
                        // a 32-channel board counts as two 16-channel boards
                        if (device.AIPhysicalChannels.Length == 32)
                            boardCount += 2;
                        else
                            boardCount += 1;
                        device.Dispose();
                    }
                    catch (DaqException)
                    {
                    }
                }
            }
            return deviceCount;
        }

        /// <summary>
        /// Adds a one-item list for each board that has analog inputs, passing the list count as
        /// its index. With no devices at all, it adds a single placeholder built from a null device
        /// instead.
        /// </summary>
        public static void EnumerateDevices(ref List<List<ParallelPortLatencyTester.DeviceInfo2>> deviceLists, bool selected)
        {
            string[] devices = DaqSystem.Local.Devices;
            if (devices.Length == 0)
            {
                deviceLists.Add(new List<ParallelPortLatencyTester.DeviceInfo2>());
                deviceLists.Last().Add(new NiDevice(null, "No NI board found", "", deviceLists.Count, false));
                return;
            }
            foreach (string name in devices)
            {
                try
                {
                    NationalInstruments.DAQmx.Device device = DaqSystem.Local.LoadDevice(name);
                    // Boards without analog inputs are skipped; boards that fail to load are
                    // skipped silently.
                    if (device.AIPhysicalChannels.Length > 0)
                    {
                        deviceLists.Add(new List<ParallelPortLatencyTester.DeviceInfo2>());
                        deviceLists.Last().Add(new NiDevice(device, device.ProductType, name, deviceLists.Count, selected));
                    }
                    device.Dispose();
                }
                catch (DaqException)
                {
                }
            }
        }

        /// <summary>
        /// Builds and starts the continuous analog read: one voltage channel for each input that
        /// has a virtual unit, clocked at the planned rate, and the first asynchronous read. It
        /// then writes the box lines, and returns false if already acquiring or if the driver
        /// fails.
        /// </summary>
        public override bool StartAcquisition(bool isRestart = false, bool quiet = false)
        {
            // The callback is assigned before the early return, so BeginReadSamples always has one
            // to pass on.
            readCallback = new AsyncCallback(OnReadComplete);
            if (isAcquiring || DevInfo == null)
                return false;

            try
            {
                NiDevice device = (NiDevice)DevInfo;
                // Digital groups that lost their output task are reopened before acquisition
                // starts.
                if (device.dioGroups[1] != null && device.dioGroups[1].outputTask == null
                    || device.dioGroups[0] != null && device.dioGroups[0].outputTask == null)
                    OpenDigitalOutputs();

                Task task = new Task();
                device.readTask = task;
                DevInfo.ChannelIndices = new int[device.InputChannelCount];
                for (int i = 0; i < device.InputChannelCount; i++)
                {
                    if (limitChannels && i > 30)
                    {
                        if (!quiet)
                            Logger.Log("Restarting acquisition with only 31 channels instead of 32");
                        break;
                    }

                    VirtualUnitInfo unit = ChannelRegistry.FindVirtualUnit(DeviceId, i);
                    if (unit != null)
                    {
                        // ChannelIndices maps task channel order to physical input numbers: units
                        // on ai0, ai2 and ai5 give [0, 2, 5], and the array is then shrunk to 3.
                        device.ChannelIndices[task.AIChannels.Count] = i;
                        // A gain outside (0, 1] is reset to 1. The limit is half the board range
                        // divided by the gain, so 20 with gain 0.5 gives ±20 and with gain 1 gives
                        // ±10.
                        if (unit.DaqGain <= 0.0 || unit.DaqGain > 1.0)
                            unit.DaqGain = 1.0;
                        double range = device.VoltageRangeMv / unit.DaqGain / 2.0;
                        task.AIChannels.CreateVoltageChannel(device.Identifier + "/ai" + i, "", AITerminalConfiguration.Rse, -range, range, AIVoltageUnits.Volts);
                    }
                }
                if (task.AIChannels.Count < device.ChannelIndices.Length)
                    Array.Resize(ref device.ChannelIndices, task.AIChannels.Count);

                task.Timing.ConfigureSampleClock("", bufferPlan.SampleRate, SampleClockActiveEdge.Rising, SampleQuantityMode.ContinuousSamples, 0);
                task.Control(TaskAction.Verify);

                ChannelRegistry.RefreshUnits();
                for (int i = 0; i < task.AIChannels.Count; i++)
                {
                    VirtualUnitInfo unit = ChannelRegistry.FindVirtualUnit(DeviceId, device.ChannelIndices[i]);
                    if (unit != null)
                    {
                        unit.MaxDaqVoltage = task.AIChannels[i].Maximum;
                        unit.MinDaqVoltage = task.AIChannels[i].Minimum;
                    }
                }

                // After Verify, the driver's rate replaces the planned rate when they differ by
                // more than 0.001 Hz, so later sample-to-time conversions use the real clock.
                if (Math.Abs(bufferPlan.SampleRate - task.Timing.SampleClockRate) > 0.001)
                {
                    Logger.Log("Input sample rate has been adjusted from " + bufferPlan.SampleRate + " Hz to nearest achievable rate: " + task.Timing.SampleClockRate + " Hz");
                    bufferPlan.SampleRate = task.Timing.SampleClockRate;
                }

                AnalogMultiChannelReader reader = new AnalogMultiChannelReader(task.Stream);
                device.analogReader = reader;
                // With synchronisation off, read callbacks run on the driver's thread instead of
                // being marshalled to the thread that created the reader.
                reader.SynchronizeCallbacks = false;
                ResetBuffers();

                // Each read asks for the raw part of a buffer: 4000 samples with oversampling 2
                // reads 2000.
                int samplesPerRead = bufferPlan.BufferLength / OversampleRate;
                isAcquiring = true;
                ((NiDevice)DevInfo).analogReader.BeginReadWaveform(samplesPerRead, readCallback, null);

                string message = "Started NI acquisition device " + DevInfo.Identifier + " with raw sample rate " + bufferPlan.SampleRate + " Hz";
                if (OversampleRate > 1)
                    message = message + " oversampled to " + SampleRate + " Hz";
                OnAcquisitionStarted(isRestart, message);

                // Reference and crosspoint lines are rewritten for every box once the read is
                // running.
                for (int i = 0; i < BoxCount; i++)
                    WriteBoxLines(StartingBoxIndex + i * BanksPerBox);
                return true;
            }
            catch (DaqException ex)
            {
                Logger.LogError("Error while attempting to start NI acquisition device(s): " + ex.Message);
                isAcquiring = false;
                ChannelHub.SetStatus(ChannelHub.ChannelChangeArgs.AcquisitionFailed);
                ((NiDevice)DevInfo).readTask.Dispose();
                return false;
            }
        }

        /// <summary>
        /// Copies testWaveform, starting at position and wrapping, into every sample of every
        /// channel at the same value. A remaining count of −1 plays without end, a positive count
        /// is used up one sample at a time, and once it reaches 0 only zeros are written.
        /// </summary>
        private void FillTestWaveform(AnalogWaveform<double>[] waveforms, long position, double scale)
        {
            if (testWaveform == null)
                return;

            // The position wraps to the waveform length first: 2500 into a 1000-sample waveform
            // starts at 500.
            position %= testWaveform.Length;
            int channelCount = waveforms.Length;
            for (int s = 0; s < waveforms[0].SampleCount; s++)
            {
                if (testSamplesRemaining == 0)
                {
                    for (int c = 0; c < channelCount; c++)
                        waveforms[c].Samples[s].Value = 0.0;
                }
                else
                {
                    if (testSamplesRemaining > 0)
                        testSamplesRemaining--;

                    double value = testWaveform[position++] * scale;
                    for (int c = 0; c < channelCount; c++)
                        waveforms[c].Samples[s].Value = value;

                    if (position >= testWaveform.Length)
                        position = 0;
                }
            }
        }

        /// <summary>
        /// Starts the test signal for a box on an analog output, or on the audio output when the
        /// board has no analog outputs and the audio monitor is off. The first block is written
        /// with autostart, and OnWriteComplete keeps refilling it.
        /// </summary>
        public override void GenerateTestWaveform(ChannelHub.DataChannel channel, int boxIndex, bool continuous, double durationMs = -1.0, double amplitude = 1.0)
        {
            if (boxIndex < StartingBoxIndex || boxIndex >= StartingBoxIndex + BoxCount)
                return;
            if (isGeneratingTest || DevInfo == null)
                return;

            NiDevice device = (NiDevice)DevInfo;
            if (device.OutputChannelCount == 0)
            {
                if (audioMonitorOn)
                {
                    MessageBox.Show("Can't generate test waveform on audio out, because the audio monitor is currently on.");
                    return;
                }
                MessageBox.Show("This NI DAQ board does not have analog output channels. Will send test waveform to computer's headphone jack instead.");
                base.GenerateTestWaveform(channel, boxIndex, continuous, -1.0, 1.0);
                return;
            }

            writeCallback = new AsyncCallback(OnWriteComplete);
            int outputRate = 44100;
            // A negative duration plays without end; 500 ms at 44100 Hz allows 22050 samples.
            if (durationMs < 0.0)
                testSamplesRemaining = -1;
            else
                testSamplesRemaining = (int)(durationMs / 1000.0 * outputRate);

            // The output rate is passed by reference, so the rate actually used for the task comes
            // back from the waveform builder.
            BuildTestWaveform(channel, ref outputRate, continuous, amplitude);

            try
            {
                Task task = new Task();
                device.writeTask = task;
                // Each box uses every second output: the second box on the board uses ao2, and an
                // index out of range falls back to ao0.
                int outputChannel = (boxIndex - StartingBoxIndex) * 2;
                if (outputChannel < 0 || outputChannel >= device.OutputChannelCount)
                    outputChannel = 0;

                task.AOChannels.CreateVoltageChannel(device.Identifier + "/ao" + outputChannel, "", -10.0, 10.0, AOVoltageUnits.Volts);
                bufferPlan.WindowMs = outputRate;
                task.Timing.ConfigureSampleClock("", bufferPlan.WindowMs, SampleClockActiveEdge.Rising, SampleQuantityMode.ContinuousSamples, 0);
                task.Control(TaskAction.Verify);

                // The output rate is held in bufferPlan.WindowMs, and the driver's rate replaces
                // it when the two differ by more than 1 Hz.
                if (Math.Abs(bufferPlan.WindowMs - task.Timing.SampleClockRate) > 1.0)
                {
                    Logger.Log("Analog output sample rate has been adjusted from " + bufferPlan.WindowMs + " Hz to nearest achievable rate: " + task.Timing.SampleClockRate + " Hz");
                    bufferPlan.WindowMs = task.Timing.SampleClockRate;
                }

                outputWaveforms = new AnalogWaveform<double>[1];
                for (int i = 0; i < outputWaveforms.Length; i++)
                    outputWaveforms[i] = new AnalogWaveform<double>(2000);
                // Test values are scaled by 10 before output.
                FillTestWaveform(outputWaveforms, 0, 10.0);

                AnalogMultiChannelWriter writer = new AnalogMultiChannelWriter(task.Stream);
                device.analogWriter = writer;
                writer.SynchronizeCallbacks = false;
                writer.BeginWriteWaveform(true, outputWaveforms, new AsyncCallback(OnWriteComplete), 0);

                Logger.Log("Started NI output task with sample rate " + bufferPlan.WindowMs + " Hz");
                isGeneratingTest = true;
                ChannelHub.SetStatus(ChannelHub.ChannelChangeArgs.OutputStarted);

                if (!testMessageShown)
                {
                    GalmevanLibrary.Tools.ModelessMessageBox("Generating test waveform signal at rear jack of preamplifier for box " + (boxIndex + ProgramPreferences.FirstBoxId.Value), 2000, "");
                    testMessageShown = true;
                }
            }
            catch (DaqException ex)
            {
                Logger.LogError("Error while attempting to start NI output task: " + ex.Message);
                isGeneratingTest = false;
                ChannelHub.SetStatus(ChannelHub.ChannelChangeArgs.OutputFailed);
                device.writeTask.Dispose();
            }
        }

        /// <summary>
        /// Returns the read task's per-channel sample count plus the DAQ offset converted to
        /// samples, or −1 while no read task is running. A 5 ms offset at 20000 Hz adds 100, and
        /// any change of offset resets the clock offset once.
        /// </summary>
        public override long GetSampleTimestamp(int boxIndex)
        {
            Task task = ((NiDevice)DevInfo).readTask;
            if (task != null && !task.IsDone)
            {
                double offset = ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.DAQoffsetMilliseconds) * bufferPlan.SampleRate / 1000.0;
                if (offset != lastDaqOffset)
                {
                    lastDaqOffset = offset;
                    Clock.ResetOffset(DeviceId);
                }
                return task.Stream.TotalSamplesAcquiredPerChannel + (long)offset;
            }
            return -1;
        }

        /// <summary>
        /// Ends the read saved by OnReadComplete and reports the first channel's sample count.
        /// Overflow is always reported as false.
        /// </summary>
        public override int CollectSamples(out bool overflow, int boxIndex)
        {
            overflow = false;
            NiDevice device = (NiDevice)DevInfo;
            readWaveforms = device.analogReader.EndReadWaveform(pendingRead);
            return readWaveforms[0].Samples.Count;
        }

        public override void BeginReadSamples()
        {
            NiDevice device = (NiDevice)DevInfo;
            int samplesPerRead = bufferPlan.BufferLength / OversampleRate;
            // The memory-optimised read refills the waveforms returned by the previous read, so
            // each buffer does not allocate new arrays.
            device.analogReader.BeginMemoryOptimizedReadWaveform(samplesPerRead, readCallback, null, readWaveforms);
        }

        public override bool ProcessSamples(int sampleCount, int[] channelMap, long startSample)
        {
            return spikeRecorder.ProcessWaveforms(readWaveforms, DeviceId, channelMap, startSample);
        }

        /// <summary>
        /// Saves the finished read and passes control to the base buffer processing. Failures are
        /// counted: the second sets limitChannels, the third shows an error, resets the count and
        /// stops without asking for a restart, and the others flag a restart.
        /// </summary>
        private void OnReadComplete(IAsyncResult result)
        {
            pendingRead = result;
            try
            {
                ProcessBuffer(ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.SkewCalculateMilliseconds), 0, 0.0);
            }
            catch (DaqException ex)
            {
                Logger.Log("Error while reading data from NI device " + DeviceId.DeviceIndex + ": " + ex.Message);
                StopReadTask();
                readPending = false;
                if (++readErrorCount == 2)
                    limitChannels = true;
                if (readErrorCount >= 3)
                {
                    Logger.ShowError("Analog acquisition has stopped and could not be restarted. Is sample rate too high for hardware to handle? Diagnostic log will show the specific DAQ error.");
                    Logger.Log("Error while reading data from NI device " + DeviceId.DeviceIndex + ": " + ex.Message);
                    readErrorCount = 0;
                    return;
                }
                RequestRestartAnalogFlag = true;
            }
        }

        /// <summary>
        /// Stamps output timing, then either stops the task or advances the sample count by one
        /// block. It fills the next block from that position and queues the next write, so blocks
        /// of 2000 follow on at positions 2000, 4000 and so on.
        /// </summary>
        private void OnWriteComplete(IAsyncResult result)
        {
            if (outputStates[0] == null)
                outputStates[0] = new ChannelInfo.ChannelState();

            try
            {
                outputStates[0].Timestamp = Clock.Now();
                outputStates[0].DeviceTime = Clock.GetTimeSeconds(DeviceId);
                if (stopRequested || testSamplesRemaining == 0)
                {
                    StopWriteTask();
                    return;
                }

                outputStates[0].SamplesWritten += outputWaveforms[0].Samples.Count;
                FillTestWaveform(outputWaveforms, outputStates[0].SamplesWritten, 10.0);
                ((NiDevice)DevInfo).analogWriter.BeginWriteWaveform(true, outputWaveforms, new AsyncCallback(OnWriteComplete), 0);
            }
            catch (DaqException ex)
            {
                Logger.Log("Error while writing test waveforms to NI device " + DevInfo.Identifier + ": " + ex.Message);
                ((NiDevice)DevInfo).writeTask.Dispose();
                Logger.ShowError("Error writing test waveforms to NI device");
            }
        }

        /// <summary>
        /// Abort, stop and dispose run in one guarded block whose exceptions are ignored, and the
        /// task field is cleared either way before the base class stops.
        /// </summary>
        public override void StopReadTask()
        {
            NiDevice device = (NiDevice)DevInfo;
            if (device.readTask != null)
            {
                try
                {
                    device.readTask.Control(TaskAction.Abort);
                    device.readTask.Stop();
                    device.readTask.Dispose();
                }
                catch
                {
                }
                device.readTask = null;
            }
            base.StopReadTask();
        }

        public override void StopWriteTask()
        {
            NiDevice device = (NiDevice)DevInfo;
            if (device.writeTask != null)
            {
                try
                {
                    device.writeTask.Control(TaskAction.Abort);
                    device.writeTask.Stop();
                    device.writeTask.Dispose();
                }
                catch
                {
                }
                device.writeTask = null;
            }
            base.StopWriteTask();
        }

        /// <summary>
        /// Disposes both digital groups and empties their slots, so the next OpenDigitalOutputs
        /// creates fresh groups. Output tasks are disposed without a stop, while input tasks are
        /// stopped first.
        /// </summary>
        public override void ReleaseDigitalTasks()
        {
            NiDevice device = (NiDevice)DevInfo;
            if (device.dioGroups == null)
                return;

            for (int i = 0; i < 2; i++)
            {
                NiDevice.DioGroup group = device.dioGroups[i];
                if (group != null)
                {
                    if (group.outputTask != null)
                    {
                        group.outputTask.Dispose();
                        group.outputTask = null;
                    }
                    if (group.inputTask != null)
                    {
                        group.inputTask.Stop();
                        group.inputTask.Dispose();
                        group.inputTask = null;
                    }
                    device.dioGroups[i] = null;
                }
            }
        }

        /// <summary>
        /// One flag for each of bits 0 to 11, the bit range that the 11-bit control words with
        /// their 1024 strobe occupy, plus 2048.
        /// </summary>
        public enum PortBitMask
        {
            Bit1 = 1,
            Bit2 = 2,
            Bit4 = 4,
            Bit8 = 8,
            Bit16 = 16,
            Bit32 = 32,
            Bit64 = 64,
            Bit128 = 128,
            Bit256 = 256,
            Bit512 = 512,
            Bit1024 = 1024,
            Bit2048 = 2048
        }
    }
}
