using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App;
using FTD2XX_NET;
using MiteVex;
using MiteVex.Library;
using Xunit;

namespace Tests
{
    /// <summary>
    /// FTDI behaviour I/O, the Med-PC bridge and the parallel port, through their stand-ins. The
    /// tick-driven parts are called as the tick calls them, from behind the licence check.
    /// </summary>
    public class IoTests : IDisposable
    {
        /// <summary>
        /// The map files as they were before the test, or null where there was none; Dispose puts
        /// them back.
        /// </summary>
        readonly byte[] savedDaqMap, savedDeviceMap;

        public IoTests()
        {
            if (Logger.Current2 == null) Logger.Current2 = new LicenseState();
            ProgramPreferences.Initialize();
            // Devices plugged by an earlier test are removed, here and in Dispose.
            FTDI.UnplugAll();
            savedDaqMap = Keep(ProgramPreferences.XmlDaqMapFile);
            savedDeviceMap = Keep(ProgramPreferences.XmlDeviceMapFile);
            // Each test starts with no device map, so only SaveMap decides assignments.
            File.Delete(ProgramPreferences.XmlDeviceMapFile);
        }

        public void Dispose()
        {
            FTDI.UnplugAll();
            Restore(ProgramPreferences.XmlDaqMapFile, savedDaqMap);
            Restore(ProgramPreferences.XmlDeviceMapFile, savedDeviceMap);
        }

        static byte[] Keep(string file) { return File.Exists(file) ? File.ReadAllBytes(file) : null; }

        static void Restore(string file, byte[] content)
        {
            if (content != null) File.WriteAllBytes(file, content);
            else File.Delete(file);
        }

        /// <summary>Saves a device map that gives the device of that serial to the first station.</summary>
        static void SaveMap(string serialPrefix, FTDevices.DeviceType type)
        {
            // One entry keyed by the serial prefix; plugged serials may carry a trailing letter,
            // as FT123456A does under FT123456.
            var map = new Dictionary<string, FTDevices.DeviceMap>
            {
                { serialPrefix, new FTDevices.DeviceMap(ProgramPreferences.FirstBoxId, new FTDI_SPI.DeviceInfo(), type) },
            };
            Xml.WriteDictionaryToXml(map, ProgramPreferences.XmlDeviceMapFile);
        }

        [Fact]
        public void InputPinReachesTheStationsVirtualInputAndTheScript()
        {
            FTDI.Device device = FTDI.Plug("FT123456A", "TTL232RG-VSW5V");
            SaveMap("FT123456", FTDevices.DeviceType.JingaHi);
            var devices = new FTDevices();
            Assert.True(devices.ScanDevices(0, false));
            Assert.True(devices.DeviceDictionaryForm.AreAllDevicesAssigned());

            string script = Path.Combine(Path.GetTempPath(), "IoTests_" + Guid.NewGuid().ToString("N") + ".MPC");
            // In this script #START moves S1 to S2, where each #R3 response adds 1 to C and stays
            // in S2.
            File.WriteAllText(script, "S.S.1,\nS1,\n  #START: ---> S2\nS2,\n  #R3: ADD C ---> S2\n");
            var box = new BasicParser();
            box.LoadScript(script, null);
            File.Delete(script);
            box.CurrentState.Configure(devices, 0, ProgramPreferences.FirstBoxId, new RichTextBox());
            bool hasParameters;
            string error = "";
            Assert.True(box.InputHandler.ValidateEntries(box.CurrentState, out hasParameters, ref error));
            // The steps around ClearPrimary bring the script into S2 before any input changes.
            Step(devices, box);
            box.ClearPrimary(); // #START
            Step(devices, box);
            Step(devices, box); // in S2

            // 0x04 is bit 2, the third input, which is virtual input 3 and so #R3.
            device.InputPins = 0x04; // third input of the Jinga-Hi interface
            Assert.True(Step(devices, box));
            Assert.True(devices.VirtualInputsForAllBoxes.GetState(0, 3));
            Assert.False(devices.VirtualInputsForAllBoxes.GetState(0, 1));
            Assert.Equal(1m, box.CurrentState.Totals["C"]);

            Step(devices, box); // held, not a new response
            device.InputPins = 0;
            Step(devices, box);
            // The release shows as a toggle-off on virtual input 3.
            Assert.True(devices.VirtualInputsForAllBoxes.GetToggleOff(0, 3));
            Step(devices, box);
            // C is still 1: holding and releasing add no response.
            Assert.Equal(1m, box.CurrentState.Totals["C"]);
        }

        /// <summary>The hardware and script part of one tick, in ProcessChannels' order.</summary>
        static bool Step(FTDevices devices, BasicParser box)
        {
            // Inputs are read before the script runs and outputs written after it, so an output
            // the script sets reaches the pins in the same step.
            bool read = devices.CacheAndMapHardwareInputs();
            box.CurrentState.PrepareTick();
            box.CurrentState.UpdateInputs(0);
            string message = "";
            // Pending script work waits while the scheduler is busy, as in the tick.
            if (!box.CurrentState.Scheduler.IsBusy())
                box.TryProcessPending(ref message);
            box.CurrentState.TickCount++;
            devices.WriteVirtualLinesToHardware();
            return read;
        }

        [Fact]
        public void StationChosenInTheDeviceGridIsSavedAndReadAtTheNextScan()
        {
            FTDI.Plug("FT765432A", "Mixed box");
            var devices = new FTDevices();
            devices.ScanDevices(0, false);
            FormUsbDeviceGrid form = devices.DeviceDictionaryForm;
            form.Show();
            DataGridView grid = form.Controls.OfType<DataGridView>().Single();
            // Columns as the grid holds them: 0 station, 2 type, 3 serial.
            Assert.Equal("FT765432", grid.Rows[0].Cells[3].Value);
            grid.Rows[0].Cells[0].Value = 7;
            // The type cell holds the description text, not the enum value.
            grid.Rows[0].Cells[2].Value = FTDevices.DeviceType.SmartCtrlMini.GetDescription();
            form.Controls.OfType<Button>().Single(b => b.Text == "Save changes").PerformClick();
            // Saving closes the form.
            Assert.False(form.Visible);

            devices.ScanDevices(0, false); // the rescan reads the saved map back
            FTDevices.DeviceMap map = devices.DeviceDictionaryForm.GetDeviceMapFromBoxID(new BoxID(7));
            Assert.NotNull(map);
            Assert.Equal(FTDevices.DeviceType.SmartCtrlMini, map.deviceType);

            // A device set to Ignored stays listed, so its type can be changed back.
            SaveMap("FT765432", FTDevices.DeviceType.Ignored);
            devices.ScanDevices(0, false);
            form = devices.DeviceDictionaryForm;
            form.Show();
            Assert.Equal("FT765432", form.Controls.OfType<DataGridView>().Single().Rows[0].Cells[3].Value);
            form.Hide();
        }

        // What Med-PC sends, through the Med-PC side of the NS_Library stand-in.
        [DllImport("NS_Library.dll")] static extern void MedPC_SetSession(int boxId, int subject, string program);
        [DllImport("NS_Library.dll")] static extern void MedPC_SendTask(int boxId, int code, int param1, int param2);
        [DllImport("NS_Library.dll")] static extern void MedPC_SendText(int boxId, string text);
        [DllImport("NS_Library.dll")] static extern void MedPC_SendEvent(int boxId, short type, long timestamp);
        [DllImport("NS_Library.dll")] static extern void MedPC_SetEventName(int boxId, int eventNumber, string name);

        /// <summary>
        /// One tick as the 1 ms timer runs it once the licence check passes: the stations' scripts
        /// and virtual lines, then the Med-PC queues.
        /// </summary>
        static void Tick(MainForm form)
        {
            // The methods are called by name through reflection in this order; a renamed method or
            // one that takes arguments breaks every test that uses Tick.
            foreach (string step in new[] { "ProcessChannels", "ProcessIncomingData" })
                typeof(MainForm).GetMethod(step, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
        }

        [Fact]
        public void MedPcStartCodeStartsASessionAndItsEventsAreRecorded()
        {
            SaveDemoDaqMap();
            using (var form = MainWindow.Start())
            {
                Assert.True(Logger.IsConnected);
                int station = ProgramPreferences.FirstBoxId.Value;
                // Subject 42 must come back as the subject name "42".
                MedPC_SetSession(station, 42, "FR5");
                MedPC_SetEventName(station, 7, "LeverPress");
                MedPC_SendTask(station, 1, 0, 0);
                Tick(form);
                var state = ChannelHub.Parsers[0].CurrentState;
                Assert.True(state.IsRunning);
                Assert.Equal("42", state.SubjectName);

                MedPC_SendText(station, "lever pressed");
                MedPC_SendEvent(station, 7, HighResolutionTimer.CurrentTicks);
                Tick(form);

                MedPC_SendTask(station, 9, 0, 0);
                Tick(form);
                Tick(form); // the stop is taken by the station's next step
                Assert.False(state.IsRunning);

                var reader = new ClassLibraryShared.DataFilesPlexon(null);
                Assert.True(reader.ReadDisplayAllHeaders(new ListBox(), new RichTextBox(), state.DataFileName, new ClassLibraryShared.FileBase.SelectiveLoadParameters()));
                Assert.Single(reader.DataArray.EventTimestampList.Single(e => e.EventID == 7).Timestamps);
                Assert.Equal("LeverPress", reader.EventHeaderArray.Single(h => h.EventID == 7).Name); // the name Med-PC sent
                reader.CloseFile();
                // Both the data file and the .txt file beside it are removed.
                File.Delete(state.DataFileName);
                File.Delete(Path.ChangeExtension(state.DataFileName, ".txt"));
            }
        }

        [Fact]
        public void MainWindowStartsWithADeviceAndItsOutputsGridDrivesThePins()
        {
            FTDI.Device device = FTDI.Plug("MC000002", "SmartCtrl Mini");
            SaveMap("MC000002", FTDevices.DeviceType.SmartCtrlMini);
            SaveDemoDaqMap();
            using (var form = MainWindow.Start())
            {
                Assert.NotNull(form.ftDevices.DeviceDictionaryForm.GetDeviceMapFromBoxID(ProgramPreferences.FirstBoxId));
                // The outputs grid is a private field, found by name.
                var outputs = (SessionTable)typeof(MainForm).GetField("eventRelay", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                outputs.ShadowGrid.Rows[0].Cells[SessionTable.checkStartColumn].Value = true; // output 1, set by hand
                Tick(form);
                // 0x17 keeps bits 0, 1, 2 and 4; 0x10 is bit 4 alone, output 1's pin.
                Assert.Equal(0x10, device.Pins & 0x17);
            }
        }

        [Fact]
        public void ScriptOutputEventsCarryTheOutputsNameAndAStoppedSessionTurnsItOff()
        {
            FTDI.Device device = FTDI.Plug("MC000003", "SmartCtrl Mini");
            SaveMap("MC000003", FTDevices.DeviceType.SmartCtrlMini);
            SaveDemoDaqMap();
            string script = Path.Combine(Path.GetTempPath(), "IoTests_" + Guid.NewGuid().ToString("N") + ".MPC");
            // #START turns output 1 off and then on; the stop below must turn it off again.
            File.WriteAllText(script, "S.S.1,\nS1,\n  #START: OFF 1; ON 1 ---> S2\nS2,\n  #R1: ADD C ---> S2\n");
            using (var form = MainWindow.Start())
            {
                // What the session launcher's Load and Start do for a station.
                BasicParser box = ChannelHub.Parsers[0];
                box.LoadScript(script, null);
                File.Delete(script);
                box.Scope = ClassLibraryShared.LocalOrRemote.Integrated;
                box.CurrentState.Events.CreateLocalScriptEvents(box.Scope, false);
                Assert.True(box.CurrentState.BeginSession(null, box.Scope, false, ChannelHub.AppSession.SaveOptions.saveFileFormat, DateTime.Now, false));
                bool hasParameters;
                string error = "";
                Assert.True(box.InputHandler.ValidateEntries(box.CurrentState, out hasParameters, ref error));
                // IsRunning is set by hand, as the launcher's Start does; ClearPrimary then fires
                // #START.
                box.CurrentState.IsRunning = true;
                box.ClearPrimary();
                Tick(form);
                Assert.Equal(0x10, device.Pins & 0x17); // output 1 on

                box.ClearAll(); // the launcher's Stop
                Tick(form);
                Assert.False(box.CurrentState.IsRunning);
                Assert.Equal(0, device.Pins & 0x17);

                var reader = new ClassLibraryShared.DataFilesPlexon(null);
                Assert.True(reader.ReadDisplayAllHeaders(new ListBox(), new RichTextBox(), box.CurrentState.DataFileName, new ClassLibraryShared.FileBase.SelectiveLoadParameters()));
                var names = reader.DataArray.EventTimestampList.Where(e => e.Timestamps.Count > 0)
                    .Select(e => reader.EventHeaderArray.Single(h => h.EventID == e.EventID).Name);
                // Only events with timestamps are named, so both output events must have been
                // recorded.
                Assert.Equal(new[] { "TTL_Output_On_1", "TTL_Output_Off_1" }, names.Where(n => n.StartsWith("TTL_Output")).ToArray());
                reader.CloseFile();
                File.Delete(box.CurrentState.DataFileName);
                File.Delete(Path.ChangeExtension(box.CurrentState.DataFileName, ".txt"));
            }
        }

        /// <summary>Saves a DAQ map giving the one station the demo device.</summary>
        static void SaveDemoDaqMap()
        {
            ProgramPreferences.BoxCount = 1;
            var map = new MiteVex.DataStructures.DaqMap(1);
            map.SetDevice(0, 0, 0, 0, 4, false);
            Xml.WriteXml(map, ProgramPreferences.XmlDaqMapFile);
        }

        static ParallelPortLatencyTester StartDemoHardware()
        {
            SaveDemoDaqMap();
            ChannelHub.AppSession = new HardwareManager(null, false);
            return new ParallelPortLatencyTester();
        }

        [Fact]
        public void ParallelPortLatencyIsMeasuredWhileTheAcquisitionRunsAndShownInTheDiagnostics()
        {
            ParallelPortLatencyTester devices = StartDemoHardware();
            DiagnosticLogForm log = Logger.LogForm = new DiagnosticLogForm();
            log.AttachDevice(devices, null);
            // The graph's tab page is found and selected, so the graph is on screen while
            // latencies arrive.
            Control page = log.LatencyGraph;
            while (!(page is TabPage)) page = page.Parent;
            ((TabControl)page.Parent).SelectedTab = (TabPage)page;
            log.Show();
            // A private field read by reflection. shown[0] must reach 10 without passing the
            // recorder's write index.
            var shown = (int[])typeof(ZoomableTraceView).GetField("displayPositions", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(log.LatencyGraph);
            SpikeRecorder recorder = ChannelHub.AppSession.EphysData;
            try
            {
                // The acquisition runs and the run state starts the latency thread. (The hub's
                // acquisition change would also refresh the views of earlier tests' main windows.)
                devices.StartAnalogChannels(false, false);
                ChannelHub.SetRunState(ChannelHub.PulseKind.Running, -1d);
                // This waits up to 5000 ms in 20 ms steps; the assert below reports a timeout.
                for (int waited = 0; waited < 5000 && shown[0] < 10; waited += 20)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(20);
                }
                // The graph drew the latencies as they came, while the window was open.
                Assert.InRange(shown[0], 10, recorder.sampleWriteIndex);
                // A latency is the delay from the write to its read-back, not the 50 ms between toggles.
                Assert.InRange(recorder.sampleBuffer[0], 0, System.Diagnostics.Stopwatch.Frequency / 20d);
            }
            finally
            {
                // The run state is stopped before the channels, the reverse of the start.
                ChannelHub.SetRunState(ChannelHub.PulseKind.Stopped, -1d);
                devices.StopAllChannels();
                log.Hide();
            }
        }

        [Fact]
        public void ConfigurationSavedAndReopenedGivesTheSameChannelSettings()
        {
            StartDemoHardware();
            ChannelMap config = ChannelHub.AppSession.Config;
            MiteVex.DataStructures.VirtualUnitInfo unit = config.VirtualUnits[0][1];
            unit.DaqGain = 8;
            unit.Exclude = true;
            unit.LowCutFreq = 500;
            unit.UseHighCutFilter = false;
            unit.ThresholdVoltage = -40e-6;
            string path = Path.Combine(Path.GetTempPath(), "IoTests_" + Guid.NewGuid().ToString("N") + ".xml");
            Assert.True(config.SaveConfigFile(path, true));

            // unit is held across the reset and the load, so both must change the same object in
            // place.
            config.ResetToDefaults(-1);
            Assert.Equal(1, unit.DaqGain);
            Assert.True(config.LoadConfigFile(path));
            File.Delete(path);
            Assert.Equal(8, unit.DaqGain);
            Assert.True(unit.Exclude);
            Assert.Equal(500, unit.LowCutFreq);
            Assert.False(unit.UseHighCutFilter);
            Assert.Equal(-40e-6, unit.ThresholdVoltage);
            // Unit 0 was never changed and must not pick up unit 1's settings.
            Assert.False(config.VirtualUnits[0][0].Exclude);
        }

        [Fact]
        public void SuperPortInputsAreActiveLow()
        {
            var subDevices = new List<FTDI.Device>();
            foreach (char c in "ABCD")
                subDevices.Add(FTDI.Plug("SP000001" + c, "SuperPort"));
            SaveMap("SP000001", FTDevices.DeviceType.SuperPortInput);
            var devices = new FTDevices();
            devices.ScanDevices(0, false);

            // All high means no input, since these lines are active low.
            foreach (FTDI.Device d in subDevices) d.InputPins = 0xFF;
            subDevices[1].InputPins = 0xFE; // second sub-device, bit 0: virtual line 5
            devices.CacheAndMapHardwareInputs();
            Assert.True(devices.VirtualInputsForAllBoxes.GetState(0, 5));
            Assert.False(devices.VirtualInputsForAllBoxes.GetState(0, 1));
        }

        [Fact]
        public void VirtualOutputReachesTheDevicePins()
        {
            FTDI.Device device = FTDI.Plug("MC000001", "SmartCtrl Mini");
            SaveMap("MC000001", FTDevices.DeviceType.SmartCtrlMini);
            var devices = new FTDevices();
            devices.ScanDevices(0, false);

            devices.VirtualOutputsForAllBoxes.SetState(0, 1, true); // output 1 is pin 4
            devices.WriteVirtualLinesToHardware();
            Assert.Equal(0x10, device.Pins & 0x17);

            devices.VirtualOutputsForAllBoxes.SetState(0, 1, false);
            devices.VirtualOutputsForAllBoxes.SetState(0, 4, true); // output 4 is pin 0
            devices.WriteVirtualLinesToHardware();
            Assert.Equal(0x01, device.Pins & 0x17);
        }

        [Fact]
        public void NewJingaHiIsGivenOnlyAFreeStation()
        {
            FTDI.Plug("MC000001", "SmartCtrl Mini");
            FTDI.Plug("FT123456A", "TTL232RG-VSW5V");
            SaveMap("MC000001", FTDevices.DeviceType.SmartCtrlMini); // the first station is taken
            var devices = new FTDevices();
            devices.ScanDevices(0, false);
            // A Windows Forms timer ticks from this thread's message loop, so it can close the
            // notice while the call below waits on it.
            Timer closer = new Timer { Interval = 200 }; // closes the notice of the assignment or refusal
            closer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList().ForEach(f => f.Close());
            closer.Start();
            devices.DeviceDictionaryForm.AreAllDevicesAssigned();
            closer.Stop();
            // The next station, or none (-1) when the first is the only one.
            int expected = ProgramPreferences.BoxCount > 1 ? ProgramPreferences.FirstBoxId.Value + 1 : -1;
            Assert.Contains("Device Type: JingaHi\tStation: " + expected + "\t", devices.DeviceDictionaryForm.GetDeviceMapString());
        }

        [Fact]
        public void UnassignedDeviceIsReportedAndNotMapped()
        {
            FTDI.Device device = FTDI.Plug("XY000001", "Unknown box");
            var devices = new FTDevices();
            devices.ScanDevices(0, false);
            Assert.False(devices.DeviceDictionaryForm.AreAllDevicesAssigned());
            Assert.Null(devices.DeviceDictionaryForm.GetDeviceMapFromBoxID(ProgramPreferences.FirstBoxId));

            device.InputPins = 0xFF;
            devices.CacheAndMapHardwareInputs();
            // An input held high on an unmapped device reaches no virtual line.
            Assert.False(devices.VirtualInputsForAllBoxes.GetState(0, 1));
        }
    }
}
