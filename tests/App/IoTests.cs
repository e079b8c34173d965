using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        public IoTests()
        {
            if (Logger.Current2 == null) Logger.Current2 = new LicenseState();
            ProgramPreferences.Initialize();
            FTDI.UnplugAll();
        }

        public void Dispose()
        {
            FTDI.UnplugAll();
            File.Delete(ProgramPreferences.XmlDeviceMapFile);
        }

        /// <summary>Saves a device map that gives the device of that serial to the first station.</summary>
        static void SaveMap(string serialPrefix, FTDevices.DeviceType type)
        {
            var map = new Dictionary<string, FTDevices.DeviceMap>
            {
                { serialPrefix, new FTDevices.DeviceMap(ProgramPreferences.FirstBoxId, new FTDI_SPI.DeviceInfo(), type) },
            };
            Xml.WriteDictionaryToXml(map, ProgramPreferences.XmlDeviceMapFile);
        }

        [Fact]
        public void InputPinReachesTheStationsVirtualInput()
        {
            FTDI.Device device = FTDI.Plug("FT123456A", "TTL232RG-VSW5V");
            SaveMap("FT123456", FTDevices.DeviceType.JingaHi);
            var devices = new FTDevices();
            Assert.True(devices.ScanDevices(0, false));
            Assert.True(devices.DeviceDictionaryForm.AreAllDevicesAssigned());

            device.InputPins = 0x04; // third input of the Jinga-Hi interface
            Assert.True(devices.CacheAndMapHardwareInputs());
            Assert.True(devices.VirtualInputsForAllBoxes.GetState(0, 3));
            Assert.False(devices.VirtualInputsForAllBoxes.GetState(0, 1));
            Assert.True(devices.VirtualInputsForAllBoxes.GetToggleOn(0, 3));

            device.InputPins = 0;
            devices.CacheAndMapHardwareInputs();
            Assert.True(devices.VirtualInputsForAllBoxes.GetToggleOff(0, 3));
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
            Assert.Equal("FT765432", grid.Rows[0].Cells[3].Value);
            grid.Rows[0].Cells[0].Value = 7;
            grid.Rows[0].Cells[2].Value = FTDevices.DeviceType.SmartCtrlMini.GetDescription();
            form.Controls.OfType<Button>().Single(b => b.Text == "Save changes").PerformClick();
            Assert.False(form.Visible);

            devices.ScanDevices(0, false); // the rescan reads the saved map back
            FTDevices.DeviceMap map = devices.DeviceDictionaryForm.GetDeviceMapFromBoxID(new BoxID(7));
            Assert.NotNull(map);
            Assert.Equal(FTDevices.DeviceType.SmartCtrlMini, map.deviceType);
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
        public void UnassignedDeviceIsReportedAndNotMapped()
        {
            FTDI.Device device = FTDI.Plug("XY000001", "Unknown box");
            var devices = new FTDevices();
            devices.ScanDevices(0, false);
            Assert.False(devices.DeviceDictionaryForm.AreAllDevicesAssigned());
            Assert.Null(devices.DeviceDictionaryForm.GetDeviceMapFromBoxID(ProgramPreferences.FirstBoxId));

            device.InputPins = 0xFF;
            devices.CacheAndMapHardwareInputs();
            Assert.False(devices.VirtualInputsForAllBoxes.GetState(0, 1));
        }
    }
}
