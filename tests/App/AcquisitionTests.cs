using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using App;
using ClassLibraryShared;
using MiteVex;
using MiteVex.DataStructures;
using MiteVex.Library;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Acquisition as the program joins it: the saved DAQ map, the hardware manager, the device
    /// facade (which creates the handlers and the channel map), a box session writing its .plx,
    /// and the sources: the demo device, and JAGA16 fed by a UDP sender on this machine.
    /// </summary>
    [Collection("Acquisition")]
    public class AcquisitionTests : IDisposable
    {
        // Device groups as the hardware manager lists them: demo, NI, JAGA16, Penny, OpenEphys.
        const int DemoGroup = 0, JagaGroup = 2;

        readonly string folder = Path.Combine(Path.GetTempPath(), "acq" + Guid.NewGuid().ToString("N"));
        readonly string savedDataFolder;
        readonly byte[] savedDaqMap, savedConfig;
        readonly List<Form> formsOpenBefore = Application.OpenForms.Cast<Form>().ToList();
        ParallelPortLatencyTester devices;
        BasicParser parser;

        public AcquisitionTests()
        {
            if (Logger.Current2 == null) Logger.Current2 = new LicenseState();
            ProgramPreferences.Initialize();
            Directory.CreateDirectory(folder);
            savedDataFolder = ProgramPreferences.GetPath(ProgramPreferences.PathPreference.EphysDataFolder);
            if (File.Exists(ProgramPreferences.XmlDaqMapFile))
                savedDaqMap = File.ReadAllBytes(ProgramPreferences.XmlDaqMapFile);
            if (File.Exists(ProgramPreferences.ConfigFile))
                savedConfig = File.ReadAllBytes(ProgramPreferences.ConfigFile);
        }

        public void Dispose()
        {
            if (devices != null)
                devices.StopAllChannels();
            Application.DoEvents();
            foreach (Form form in Application.OpenForms.Cast<Form>().Except(formsOpenBefore).ToList())
                form.Dispose();
            ProgramPreferences.SetPath(ProgramPreferences.PathPreference.EphysDataFolder, savedDataFolder);
            if (savedDaqMap != null)
                File.WriteAllBytes(ProgramPreferences.XmlDaqMapFile, savedDaqMap);
            else
                File.Delete(ProgramPreferences.XmlDaqMapFile);
            if (savedConfig != null)
                File.WriteAllBytes(ProgramPreferences.ConfigFile, savedConfig);
            else
                File.Delete(ProgramPreferences.ConfigFile);
            Directory.SetCurrentDirectory(Path.GetTempPath());
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        /// <summary>Saves a map giving station 1 to the device group, then starts the program's hardware.</summary>
        void StartHardware(int group, int channels)
        {
            ProgramPreferences.BoxCount = 1;
            DaqMap map = new DaqMap(1);
            map.SetDevice(0, group, 0, 0, channels, false);
            Xml.WriteXml(map, ProgramPreferences.XmlDaqMapFile);
            ChannelHub.AppSession = new HardwareManager(null, false);
            parser = new BasicParser();
            parser.CurrentState.Configure(null, 0, ProgramPreferences.FirstBoxId, new RichTextBox());
            ChannelHub.BoxSessions = new[] { parser };
            devices = new ParallelPortLatencyTester();
        }

        /// <summary>
        /// Starts the station's session with ephys as the launcher does (station clock, then the
        /// recorder); its .plx goes to the test folder. Unless told otherwise, the recorder's part
        /// that lies behind the licence check is called as that check would once it passes.
        /// </summary>
        void StartSession(bool behindTheLicenceCheck = true)
        {
            ProgramPreferences.SetPath(ProgramPreferences.PathPreference.EphysDataFolder, folder);
            parser.CurrentState.EphysRecording = true;
            parser.CurrentState.Events.SetDefaultEphysEvents();
            Clock.ResetStation(0);
            ChannelHub.AppSession.EphysData.PrepareStation(0);
            // The program starts a session with its window open: the large-file warning opens on that window's thread.
            if (Application.OpenForms.Count == 0)
                new Form { ShowInTaskbar = false }.Show();
            if (behindTheLicenceCheck)
                typeof(SpikeRecorder).GetMethod("BeginRecording", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(ChannelHub.AppSession.EphysData, new object[] { 0 });
            Assert.True(parser.CurrentState.StartSession(ChannelHub.AppSession.Config, LocalOrRemote.Local, false, DataStructuresBase.FileFormats.PLX, DateTime.Now, false));
        }

        /// <summary>Ends the session and reads its .plx back as the sorter does.</summary>
        DataFilesPlexon EndSession()
        {
            parser.CurrentState.FinishExport(false);
            var reader = new DataFilesPlexon(null);
            string file = Directory.GetFiles(folder, "*.plx").Single();
            Assert.True(reader.ReadDisplayAllHeaders(new ListBox(), new RichTextBox(), file, new FileBase.SelectiveLoadParameters()));
            return reader;
        }

        static void WaitFor(Func<bool> condition, int milliseconds)
        {
            for (int waited = 0; waited < milliseconds && !condition(); waited += 20)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void DemoDeviceSpikesAndLfpReachTheSessionFile()
        {
            StartHardware(DemoGroup, 4);
            foreach (VirtualUnitInfo unit in ChannelHub.AppSession.Config.VirtualUnits[0])
                unit.RecordLfp = true;
            StartSession();
            devices.StartAnalogChannels(false, false);

            WaitFor(() => ChannelHub.AppSession.EphysData.TotalSpikeCount >= 20, 5000);
            Thread.Sleep(400);
            devices.StopAllChannels();

            Assert.True(ChannelHub.AppSession.EphysData.TotalSpikeCount >= 20);
            Assert.True(ChannelHub.AppSession.EphysData[0, 0].SpikeCount > 0);
            DataFilesPlexon file = EndSession();
            Assert.True(file.DataArray.SingleWireArray.Sum(c => c.NumTotalReadSpikes) > 0);
            EphysDataArray.ContinuousChannel lfp = file.DataArray.ContinuousChanArray.First(c => c.ChannelID == 1);
            Assert.NotEmpty(lfp.blockArray);
            file.CloseFile();
        }

        /// <summary>
        /// Unlicensed, a session started on a running device gets its file, but the recorder puts
        /// nothing in it: the samples still reach the channels.
        /// </summary>
        [Fact]
        public void UnlicensedSessionRecordsNothing()
        {
            Assert.False(Logger.Current2.LicenseValid || Logger.Current2.IsFreeVersion);
            StartHardware(DemoGroup, 4);
            foreach (VirtualUnitInfo unit in ChannelHub.AppSession.Config.VirtualUnits[0])
                unit.RecordLfp = true;
            devices.StartAnalogChannels(false, false);
            StartSession(false);
            WaitFor(() => ChannelHub.AppSession.EphysData.TotalSpikeCount >= 20, 5000);
            devices.StopAllChannels();

            Assert.True(ChannelHub.AppSession.EphysData.TotalSpikeCount >= 20);
            DataFilesPlexon file = EndSession();
            Assert.Equal(0, file.DataArray.SingleWireArray.Sum(c => c.NumTotalReadSpikes));
            Assert.All(file.DataArray.ContinuousChanArray, c => Assert.Empty(c.blockArray));
            file.CloseFile();
        }

        [Fact]
        public void AutoThresholdLiesOnThePreferencesSide()
        {
            StartHardware(DemoGroup, 4);
            devices.StartAnalogChannels(false, false);
            ChannelState channel = ChannelHub.AppSession.EphysData[0, 0];
            WaitFor(() => channel.RecentFiltered(1000).Length == 1000, 3000);
            // What the Spikes view's Auto threshold button does for each channel.
            channel.Threshold.AutoThreshold();

            Assert.True(ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.AutoThresholdStandardDeviationsTimeTen) < 0);
            Assert.True(ChannelHub.AppSession.Config.VirtualUnits[0][0].ThresholdVoltage < 0);
        }

        /// <summary>A block with one spike on channel 1: its waveform holds the sample that crossed the threshold.</summary>
        [Fact]
        public void ASpikeWaveformHoldsItsThresholdCrossingSample()
        {
            StartHardware(DemoGroup, 4);
            VirtualUnitInfo unit = ChannelHub.AppSession.Config.VirtualUnits[0][0];
            unit.UseLowCutFilter = false;
            unit.ThresholdVoltage = -50e-6;
            double[] block = new double[200 * 4];
            block[99 * 4] = -0.01;
            block[100 * 4] = -0.1;
            block[101 * 4] = -0.08;
            ChannelInfo demo = ChannelHub.AppSession.DeviceHandlers[0];
            ChannelHub.AppSession.EphysData.ProcessBoxData(block, 0, 200, demo.DeviceId, new[] { 0, 1, 2, 3 }, 1000, true, 1.0, true);

            ChannelState.SpikeInformation spike = ChannelHub.AppSession.EphysData[0, 0].SpikeList.Dequeue();
            int pre = demo.Buffers.PreSpikeWindowSamples;
            Assert.Equal(1100, spike.Timestamp);
            Assert.Equal(-1e-5, spike.Waveform[pre - 1], 12);
            Assert.Equal(-1e-4, spike.Waveform[pre], 12);
            Assert.Equal(-8e-5, spike.Waveform[pre + 1], 12);
        }

        /// <summary>
        /// A spike whose threshold crossing came just before the session started, its window filled
        /// after, stays out of the session's file; the file's last timestamp is its last block's, that
        /// of the filtered samples from the session start on.
        /// </summary>
        [Fact]
        public void NoBlockOfASessionFileLiesBeforeItsStart()
        {
            StartHardware(DemoGroup, 4);
            VirtualUnitInfo unit = ChannelHub.AppSession.Config.VirtualUnits[0][0];
            unit.UseLowCutFilter = false;
            unit.ThresholdVoltage = -50e-6;
            unit.RecordAllFilteredSamples = true;
            ChannelInfo demo = ChannelHub.AppSession.DeviceHandlers[0];
            double[] block = new double[200 * 4];
            block[199 * 4] = -0.1;
            ChannelHub.AppSession.EphysData.ProcessBoxData(block, 0, 200, demo.DeviceId, new[] { 0, 1, 2, 3 }, 1000, true, 1.0, true);
            StartSession();
            ChannelHub.AppSession.EphysData.ProcessBoxData(new double[200 * 4], 0, 200, demo.DeviceId, new[] { 0, 1, 2, 3 }, 1200, true, 1.0, true);

            Assert.Equal(1, ChannelHub.AppSession.EphysData[0, 0].SpikeCount);
            DataFilesPlexon file = EndSession();
            Assert.Equal(0, file.DataArray.SingleWireArray.Sum(c => c.NumTotalReadSpikes));
            Assert.Equal(199, file.CurrentReadHeader.LastTimestampTicks);
            file.CloseFile();
        }

        /// <summary>
        /// JAGA16 datagrams (16 channels, 43 samples, 1000 Hz) sent to port 55000 on this machine;
        /// after `skipAfter` packets (-1: never) one sequence is left out. With `secondLead` a second
        /// headstage (port 55001) sends the same samples at the same moments, its counter that many
        /// samples ahead.
        /// </summary>
        static Thread StartJagaSender(Func<bool> running, int skipAfter, long secondLead = -1)
        {
            Thread sender = new Thread(() =>
            {
                using (UdpClient client = new UdpClient())
                {
                    long seq = 0;
                    int sent = 0;
                    byte[] datagram = new byte[12 + 43 * 16 * 2];
                    while (running())
                    {
                        if (sent == skipAfter)
                            seq += 43;
                        byte[] header = { 0, 0, 16, 0, 0, 0, 0xE8, 0x03, (byte)(seq / 1000), (byte)(seq / 1000 >> 8), (byte)(seq % 1000), (byte)(seq % 1000 >> 8) };
                        Array.Copy(header, datagram, header.Length);
                        for (int s = 0; s < 43; s++)
                            for (int c = 0; c < 16; c++)
                            {
                                int value = 32768 + (int)(200 * Math.Sin((seq + s) * 0.05 + c));
                                datagram[12 + (s * 16 + c) * 2] = (byte)value;
                                datagram[13 + (s * 16 + c) * 2] = (byte)(value >> 8);
                            }
                        client.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, 55000));
                        long second = seq + secondLead;
                        byte[] counter = { (byte)(second / 1000), (byte)(second / 1000 >> 8), (byte)(second % 1000), (byte)(second % 1000 >> 8) };
                        Array.Copy(counter, 0, datagram, 8, counter.Length);
                        if (secondLead >= 0)
                            client.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, 55001));
                        seq += 43;
                        sent++;
                        Thread.Sleep(43);
                    }
                }
            }) { IsBackground = true };
            sender.Start();
            return sender;
        }

        /// <summary>
        /// The session starts once the stream runs; the left-out sequence (packet 40, samples 1720
        /// to 1762) is marked at its ticks in the file: counted, as the spikes and LFP are, from the
        /// sample at which the session started, less the buffer lead all its samples carry.
        /// </summary>
        [Fact]
        public void JagaLoopbackStreamBecomesSamplesAndAGapIsMarked()
        {
            bool sending = true;
            StartJagaSender(() => sending, 40);
            StartHardware(JagaGroup, 32);
            devices.StartAnalogChannels(false, false);
            ChannelInfo jaga = ChannelHub.AppSession.DeviceHandlers[0];
            WaitFor(() => jaga.DataReceived, 3000);
            StartSession();

            // The lost share of the expected samples turns positive once the gap has been filled.
            WaitFor(() => jaga.GetChannelValue(false, 0) > 0 && ChannelHub.AppSession.EphysData[0, 0].RecentFiltered(1000).Length == 1000, 8000);
            devices.StopAllChannels();
            sending = false;

            Assert.Equal(1000, ChannelHub.AppSession.EphysData[0, 0].RecentFiltered(1000).Length);
            // Channels past the headstage's 16 are excluded.
            Assert.True(ChannelHub.AppSession.Config.VirtualUnits[0][16].Exclude);
            DataFilesPlexon file = EndSession();
            var events = file.DataArray.EventTimestampList;
            long gapStart = events.First(e => e.EventID == 257).Timestamps.Single();
            long gapEnd = events.First(e => e.EventID == 258).Timestamps.Single();
            double ticksPerSample = file.CurrentReadHeader.ADFrequency / 1000.0;
            double expected = (1720 - JagaDevice.BufferSeconds * 1000) * ticksPerSample - ChannelHub.AppSession.EphysData.StationStart(0);
            Assert.InRange(gapStart, expected - 1, expected + 1);
            Assert.InRange(gapEnd - gapStart, 42 * ticksPerSample - 1, 42 * ticksPerSample + 1);
            file.CloseFile();
        }

        /// <summary>
        /// The JAGA Penny's packets, one a frame: 16 words whose bit 0 spell the 14-bit counter, the
        /// last word holding the one band's sample. A gap across the counter's wrap is filled, and a
        /// full ring stops before it overwrites the oldest unread frame.
        /// </summary>
        [Fact]
        public void PennyJitterBufferFillsAGapAcrossTheWrapAndKeepsUnreadFrames()
        {
            StartHardware(DemoGroup, 4);
            ChannelInfo info = ChannelHub.AppSession.GetDevice(0);
            Func<int, byte[]> packet = counter =>
            {
                var data = new byte[32];
                for (int bit = 0; bit < 16; bit++)
                    data[2 * bit + 1] = (byte)((counter >> (15 - bit)) & 1);
                data[30] = 0x80;
                return data;
            };
            var buffer = new JitterBuffer(1, 1, new TuningSettings());
            buffer.ReceiveSinglePacket(packet(16380), 0, info, 1, 32);
            buffer.ReceiveSinglePacket(packet(10), 0, info, 1, 32);
            Assert.Equal(13 * 4, buffer.LostPacketCount);

            buffer = new JitterBuffer(1, 1, new TuningSettings());
            for (int counter = 0; counter < 399; counter++)
                buffer.ReceiveSinglePacket(packet(counter), 0, info, 1, 32);
            Assert.Throws<Exception>(() => buffer.ReceiveSinglePacket(packet(399), 0, info, 1, 32));
            long timestamp;
            bool isReady;
            buffer.DequeueFrame(out timestamp, out isReady);
            Assert.True(isReady);
        }

        /// <summary>
        /// JAGA16 samples at 1000 Hz, the rate the file's header gives: an event stamped on the
        /// station's clock (as a virtual input's is) lands with the samples recorded at that moment.
        /// </summary>
        [Fact]
        public void EventsCountTheFilesRateAsItsSamplesDo()
        {
            bool sending = true;
            StartJagaSender(() => sending, -1);
            StartHardware(JagaGroup, 32);
            ChannelHub.AppSession.Config.VirtualUnits[0][0].RecordLfp = true;
            devices.StartAnalogChannels(false, false);
            ChannelInfo jaga = ChannelHub.AppSession.DeviceHandlers[0];
            WaitFor(() => jaga.DataReceived, 3000);
            StartSession();
            Thread.Sleep(1500);
            parser.CurrentState.RecordEvent(150, (long)Clock.GetTicks(0));
            devices.StopAllChannels();
            sending = false;

            DataFilesPlexon file = EndSession();
            double rate = file.CurrentReadHeader.ADFrequency;
            Assert.Equal(jaga.SampleRate, rate);
            EphysDataArray.ContinuousBlockInfo last = file.DataArray.ContinuousChanArray.First(c => c.ChannelID == 1).blockArray.Last();
            long lfpEnd = last.TimestampInDaqSamples + last.NumSamples * jaga.LfpDownsampleFactor;
            long eventTick = file.DataArray.EventTimestampList.First(e => e.EventID == 150).Timestamps.Single();
            Assert.InRange(eventTick - lfpEnd, -0.1 * rate, rate);
            file.CloseFile();
        }

        /// <summary>
        /// JAGA16 at 1000 Hz: the file's header gives the waveform length and pre-threshold count of
        /// the spike blocks it holds (the crossing sample follows the pre-threshold ones).
        /// </summary>
        [Fact]
        public void HeaderWaveformLengthIsThatOfTheSpikeBlocks()
        {
            bool sending = true;
            StartJagaSender(() => sending, -1);
            StartHardware(JagaGroup, 32);
            VirtualUnitInfo unit = ChannelHub.AppSession.Config.VirtualUnits[0][0];
            unit.UseLowCutFilter = false;
            unit.ThresholdVoltage = -1e-9;
            devices.StartAnalogChannels(false, false);
            WaitFor(() => ChannelHub.AppSession.DeviceHandlers[0].DataReceived, 3000);
            StartSession();
            WaitFor(() => ChannelHub.AppSession.EphysData[0, 0].SpikeCount >= 5, 5000);
            devices.StopAllChannels();
            sending = false;

            DataFilesPlexon file = EndSession();
            short[] waveform = file.DataArray.SingleWireArray.First(c => c.ChannelID == 1).Spikes[0].RawWaveform;
            int pre = file.CurrentReadHeader.NumPointsPreThresholdAuxiliary;
            Assert.Equal(waveform.Length, file.CurrentReadHeader.NumPointsWaveAuxiliary);
            Assert.True(waveform[pre - 1] >= 0 && waveform[pre] < 0);
            file.CloseFile();
        }

        /// <summary>
        /// Two JAGA16 headstages on one station, their counters 5000 samples apart, sending the same
        /// signal: channels 1 and 17 count from the same session start, so their filtered samples
        /// end at the same tick (within a packet).
        /// </summary>
        [Fact]
        public void TwoHeadstagesOfAStationShareItsTimeBase()
        {
            bool sending = true;
            StartJagaSender(() => sending, -1, 5000);
            StartHardware(JagaGroup, 32);
            foreach (int channel in new[] { 0, 16 })
                ChannelHub.AppSession.Config.VirtualUnits[0][channel].RecordAllFilteredSamples = true;
            devices.StartAnalogChannels(false, false);
            ChannelInfo jaga = ChannelHub.AppSession.DeviceHandlers[0];
            // Both headstages' samples reach their channels before the session starts.
            WaitFor(() => ChannelHub.AppSession.EphysData[0, 16].RecentFiltered(100).Length == 100, 5000);
            StartSession();
            Thread.Sleep(1500);
            devices.StopAllChannels();
            sending = false;

            Assert.Equal(2, jaga.SubdeviceCount);
            DataFilesPlexon file = EndSession();
            Func<int, long> end = id =>
            {
                EphysDataArray.ContinuousBlockInfo last = file.DataArray.ContinuousChanArray.First(c => c.ChannelID == id).blockArray.Last();
                return last.TimestampInDaqSamples + last.NumSamples;
            };
            int first = jaga.Buffers.ChannelCount + 1;
            Assert.InRange(end(first) - end(first + 16), -43, 43);
            file.CloseFile();
        }

        /// <summary>
        /// Channel settings saved as the program saves them at exit come back when the main window
        /// starts again.
        /// </summary>
        [Fact]
        public void ChannelSettingsSavedAtExitComeBackAtTheNextStart()
        {
            StartHardware(DemoGroup, 4);
            VirtualUnitInfo[] units = ChannelHub.AppSession.Config.VirtualUnits[0];
            units[0].ThresholdVoltage = -42e-6;
            units[1].RecordLfp = true;
            units[3].Exclude = true;
            devices.SyncSettings();

            ProgramPreferences.FirstRun = false;
            var splash = new SplashForm();
            Logger.SplashScreen = Logger.AuxForm = splash;
            splash.Show();
            using (new MainForm())
            {
                units = ChannelHub.AppSession.Config.VirtualUnits[0];
                Assert.Equal(-42e-6, units[0].ThresholdVoltage, 12);
                Assert.True(units[1].RecordLfp);
                Assert.True(units[3].Exclude);
            }
        }

        [Fact]
        public void DeviceChosenInBasicSetupIsSavedInTheDaqMap()
        {
            StartHardware(DemoGroup, 4);
            HardwareManager hardware = ChannelHub.AppSession;
            var setup = new BasicSetupForm(hardware.ChannelMap, hardware.DeviceGroups);
            setup.Show();
            setup.SelectDevice(JagaGroup);
            setup.Controls.Find("buttonOK", true).OfType<Button>().Single().PerformClick();
            hardware.SaveDaqMap();

            Assert.True(hardware.LoadDaqMap());
            DaqMap.DaqBoxDescriptor box = hardware.ChannelMap.DaqBoxDescriptorArray[0];
            Assert.Equal(JagaGroup, box.DeviceIndex);
            Assert.Equal(32, box.NumChannels);
            Assert.False(box.BankMode);
        }

        [Fact]
        public void AdvancedSetupShowsMoreStationsThanTheSavedMap()
        {
            StartHardware(DemoGroup, 4);
            HardwareManager hardware = ChannelHub.AppSession;
            ProgramPreferences.BoxCount = 2; // as when two NI boards are counted at setup
            try
            {
                var setup = new FormAdvancedSetup(hardware.ChannelMap, hardware.DeviceGroups);
                DataGridView grid = setup.Controls.Find("dataGridViewChamberMap", true).OfType<DataGridView>().Single();
                Assert.Equal(2, grid.Rows.Count);
            }
            finally
            {
                ProgramPreferences.BoxCount = 1;
            }
        }
    }
}
