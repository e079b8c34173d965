using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
        readonly byte[] savedDaqMap;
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
        }

        public void Dispose()
        {
            if (devices != null)
                devices.StopAllChannels();
            ProgramPreferences.SetPath(ProgramPreferences.PathPreference.EphysDataFolder, savedDataFolder);
            if (savedDaqMap != null)
                File.WriteAllBytes(ProgramPreferences.XmlDaqMapFile, savedDaqMap);
            else
                File.Delete(ProgramPreferences.XmlDaqMapFile);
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

        /// <summary>Starts the station's session with ephys; its .plx goes to the test folder.</summary>
        void StartSession()
        {
            ProgramPreferences.SetPath(ProgramPreferences.PathPreference.EphysDataFolder, folder);
            parser.CurrentState.EphysRecording = true;
            parser.CurrentState.Events.SetDefaultEphysEvents();
            ChannelHub.AppSession.EphysData.PrepareStation(0);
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
        /// JAGA16 datagrams (16 channels, 43 samples, 1000 Hz) sent to port 55000 on this machine;
        /// after `skipAfter` packets one sequence is left out.
        /// </summary>
        static Thread StartJagaSender(Func<bool> running, int skipAfter)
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
                        seq += 43;
                        sent++;
                        Thread.Sleep(43);
                    }
                }
            }) { IsBackground = true };
            sender.Start();
            return sender;
        }

        [Fact]
        public void JagaLoopbackStreamBecomesSamplesAndAGapIsMarked()
        {
            bool sending = true;
            StartJagaSender(() => sending, 40);
            StartHardware(JagaGroup, 32);
            StartSession();
            devices.StartAnalogChannels(false, false);

            // The lost share of the expected samples turns positive once the gap has been filled.
            ChannelInfo jaga = ChannelHub.AppSession.DeviceHandlers[0];
            WaitFor(() => jaga.GetChannelValue(false, 0) > 0 && ChannelHub.AppSession.EphysData[0, 0].RecentFiltered(1000).Length == 1000, 8000);
            devices.StopAllChannels();
            sending = false;

            Assert.Equal(1000, ChannelHub.AppSession.EphysData[0, 0].RecentFiltered(1000).Length);
            // Channels past the headstage's 16 are excluded.
            Assert.True(ChannelHub.AppSession.Config.VirtualUnits[0][16].Exclude);
            DataFilesPlexon file = EndSession();
            var events = file.DataArray.EventTimestampList;
            Assert.Single(events.First(e => e.EventID == 257).Timestamps);
            Assert.Single(events.First(e => e.EventID == 258).Timestamps);
            file.CloseFile();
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
    }
}
