// Stand-in for FTDI's FTD2XX_NET (the managed wrapper of the ftd2xx USB driver), which can't be
// had here. It keeps a list of plugged devices, each with a serial number, a description and
// eight pins, and runs them in asynchronous bit-bang mode: a pin whose direction bit is set
// drives the last byte written, any other pin reads the level applied from outside (InputPins).
// Devices are plugged by Plug(...) or, for a try by hand, by the environment variable
// FTD2XX_STANDIN_DEVICES="SERIAL=Description;SERIAL2=Description2". Only the members the program
// calls are here.
using System;
using System.Collections.Generic;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_OTHER_ERROR = 18,
        }

        public static class FT_PURGE
        {
            public const uint FT_PURGE_RX = 1;
            public const uint FT_PURGE_TX = 2;
        }

        public class FT_DEVICE_INFO_NODE
        {
            public uint Flags;
            public uint Type;
            public uint ID;
            public uint LocId;
            public string SerialNumber;
            public string Description;
        }

        /// <summary>One device on the bus: what the driver would see of the hardware.</summary>
        public class Device
        {
            public string SerialNumber, Description;
            /// <summary>Levels applied to the pins from outside (inputs).</summary>
            public byte InputPins;
            /// <summary>Last byte written, and the direction mask (set bit = output).</summary>
            public byte OutputLatch, Direction;
            public int BitMode;
            public bool IsOpen;
            internal readonly Queue<byte> rx = new Queue<byte>();

            /// <summary>The levels on the eight pins now.</summary>
            public byte Pins
            {
                get { lock (this) return (byte)((OutputLatch & Direction) | (InputPins & ~Direction)); }
            }
        }

        static readonly List<Device> bus = new List<Device>();

        static FTDI()
        {
            string list = Environment.GetEnvironmentVariable("FTD2XX_STANDIN_DEVICES");
            if (string.IsNullOrEmpty(list)) return;
            foreach (string entry in list.Split(';'))
            {
                string[] parts = entry.Split(new[] { '=' }, 2);
                if (parts[0].Trim().Length > 0) Plug(parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : "");
            }
        }

        public static Device Plug(string serialNumber, string description)
        {
            var d = new Device { SerialNumber = serialNumber, Description = description };
            lock (bus) bus.Add(d);
            return d;
        }

        public static void UnplugAll()
        {
            lock (bus) bus.Clear();
        }

        Device device;

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            lock (bus) devcount = (uint)bus.Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            lock (bus)
            {
                if (devicelist.Length < bus.Count) return FT_STATUS.FT_INSUFFICIENT_RESOURCES;
                for (int i = 0; i < bus.Count; i++)
                {
                    devicelist[i] = new FT_DEVICE_INFO_NODE
                    {
                        Flags = bus[i].IsOpen ? 1u : 0u,
                        Type = 5, // FT232R
                        ID = 0x04036001,
                        LocId = (uint)(0x100 + i),
                        SerialNumber = bus[i].SerialNumber,
                        Description = bus[i].Description,
                    };
                }
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            lock (bus)
            {
                Device d = bus.Find(x => x.SerialNumber == serialnumber);
                if (d == null) return FT_STATUS.FT_DEVICE_NOT_FOUND;
                d.IsOpen = true;
                device = d;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (device == null) return FT_STATUS.FT_INVALID_HANDLE;
            lock (bus) device.IsOpen = false;
            device = null;
            return FT_STATUS.FT_OK;
        }

        FT_STATUS Opened(Action<Device> action)
        {
            Device d = device;
            if (d == null) return FT_STATUS.FT_INVALID_HANDLE;
            lock (bus) if (!bus.Contains(d)) return FT_STATUS.FT_IO_ERROR;
            lock (d) action(d);
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetLatency(byte latency)
        {
            return Opened(d => { });
        }

        public FT_STATUS SetBaudRate(uint baudRate)
        {
            return baudRate == 0 ? FT_STATUS.FT_INVALID_PARAMETER : Opened(d => { });
        }

        /// <summary>Mode 0 resets the pins to inputs; mode 1 is asynchronous bit-bang with mask as directions.</summary>
        public FT_STATUS SetBitMode(byte ucMask, byte ucBitMode)
        {
            return Opened(d =>
            {
                d.BitMode = ucBitMode;
                d.Direction = ucBitMode == 0 ? (byte)0 : ucMask;
            });
        }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            string name = "";
            FT_STATUS status = Opened(d =>
            {
                lock (bus) name = "COM" + (bus.IndexOf(d) + 3);
            });
            ComPortName = name;
            return status;
        }

        public FT_STATUS Purge(uint purgemask)
        {
            return Opened(d =>
            {
                if ((purgemask & FT_PURGE.FT_PURGE_RX) != 0) d.rx.Clear();
            });
        }

        /// <summary>In bit-bang mode each byte written sets the output pins, and the pin levels are sampled back into the receive queue.</summary>
        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            uint written = 0;
            FT_STATUS status = Opened(d =>
            {
                for (int i = 0; i < numBytesToWrite && i < dataBuffer.Length; i++, written++)
                {
                    d.OutputLatch = dataBuffer[i];
                    d.rx.Enqueue(d.Pins);
                }
            });
            numBytesWritten = written;
            return status;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint rxQueue)
        {
            uint count = 0;
            FT_STATUS status = Opened(d => count = (uint)d.rx.Count);
            rxQueue = count;
            return status;
        }

        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            uint read = 0;
            FT_STATUS status = Opened(d =>
            {
                while (read < numBytesToRead && read < dataBuffer.Length && d.rx.Count > 0)
                    dataBuffer[read++] = d.rx.Dequeue();
            });
            numBytesRead = read;
            return status;
        }

        public FT_STATUS GetPinStates(ref byte BitMode)
        {
            byte pins = 0;
            FT_STATUS status = Opened(d => pins = d.Pins);
            BitMode = pins;
            return status;
        }
    }
}
