// Stand-in for LibUsbDotNet (a .NET wrapper of libusb), here reading the JAGA Penny's USB
// receiver, which can't be had. Only the members the program calls.
// The receiver is simulated: the environment variable LIBUSB_SIMULATED_DEVICES names the devices
// plugged in as vendor:product in hex ("1915:007B"); without it no device is found. Its IN
// endpoint 0x88 carries, on the device's 1000 Hz clock, transfers made of the 13-byte header
// block ("JAGAJAGA", samples per packet times 8 in byte 10, the sample rate big-endian in bytes
// 11-12) and five packets ("jaga" and 16 big-endian words: 4 samples of 4 channels, offset by
// 32768, whose lowest bits carry a 14-bit packet counter, first word first).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.Main
{
    public enum ErrorCode { None = 0, IoTimedOut = -7, DeviceNotOpen = -5 }
    public enum ReadEndpointID : byte { Ep08 = 0x88 }
    public enum EndpointType : byte { Control, Isochronous, Bulk, Interrupt }

    public class UsbDeviceFinder
    {
        public UsbDeviceFinder(int vid, int pid) { Vid = vid; Pid = pid; }
        public int Vid { get; private set; }
        public int Pid { get; private set; }
    }

    public class UsbRegistry
    {
        internal UsbRegistry(int vid, int pid) { Vid = vid; Pid = pid; }
        public int Vid { get; private set; }
        public int Pid { get; private set; }

        /// <summary>
        /// Any listed device opens as the simulated receiver and this always succeeds; LibUsbDotNet
        /// opens the actual device and returns false when it cannot.
        /// </summary>
        public bool Open(out UsbDevice device)
        {
            device = new SimulatedPennyReceiver();
            return true;
        }
    }

    public class UsbRegDeviceList : IEnumerable<UsbRegistry>
    {
        readonly List<UsbRegistry> registries = new List<UsbRegistry>();
        internal void Add(UsbRegistry registry) { registries.Add(registry); }

        public int Count { get { return registries.Count; } }

        public UsbRegDeviceList FindAll(UsbDeviceFinder finder)
        {
            UsbRegDeviceList found = new UsbRegDeviceList();
            foreach (UsbRegistry registry in registries)
                if (registry.Vid == finder.Vid && registry.Pid == finder.Pid)
                    found.Add(registry);
            return found;
        }

        public IEnumerator<UsbRegistry> GetEnumerator() { return registries.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace LibUsbDotNet.Info
{
    public class UsbEndpointDescriptor
    {
        public byte EndpointID;
        public byte Attributes;
        public short MaxPacketSize;
    }

    public class UsbInterfaceDescriptor
    {
        public byte InterfaceID;
    }

    public class UsbEndpointInfo
    {
        public UsbEndpointInfo(UsbEndpointDescriptor descriptor) { Descriptor = descriptor; }
        public UsbEndpointDescriptor Descriptor { get; private set; }
    }

    public class UsbInterfaceInfo
    {
        public UsbInterfaceInfo(UsbInterfaceDescriptor descriptor, List<UsbEndpointInfo> endpoints)
        {
            Descriptor = descriptor;
            EndpointInfoList = endpoints;
        }
        public UsbInterfaceDescriptor Descriptor { get; private set; }
        public List<UsbEndpointInfo> EndpointInfoList { get; private set; }
    }

    public class UsbConfigInfo
    {
        public UsbConfigInfo(List<UsbInterfaceInfo> interfaces) { InterfaceInfoList = interfaces; }
        public List<UsbInterfaceInfo> InterfaceInfoList { get; private set; }
    }
}

namespace LibUsbDotNet
{
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);
        bool ClaimInterface(int interfaceID);
        bool ReleaseInterface(int interfaceID);
    }

    public abstract class UsbDevice
    {
        public abstract bool IsOpen { get; }
        public abstract List<UsbConfigInfo> Configs { get; }
        public abstract bool Close();
        public abstract UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID, int readBufferSize, EndpointType endpointType);

        /// <summary>The devices plugged in, as LIBUSB_SIMULATED_DEVICES lists them.</summary>
        public static UsbRegDeviceList AllDevices
        {
            get
            {
                UsbRegDeviceList list = new UsbRegDeviceList();
                string names = Environment.GetEnvironmentVariable("LIBUSB_SIMULATED_DEVICES");
                if (string.IsNullOrEmpty(names))
                    return list;
                foreach (string name in names.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] ids = name.Split(':');
                    int vid, pid;
                    if (ids.Length == 2 && int.TryParse(ids[0], NumberStyles.HexNumber, null, out vid) && int.TryParse(ids[1], NumberStyles.HexNumber, null, out pid))
                        list.Add(new UsbRegistry(vid, pid));
                }
                return list;
            }
        }

        /// <summary>
        /// This does nothing here; in LibUsbDotNet, Exit shuts the library down and frees its
        /// resources.
        /// </summary>
        public static void Exit() { }
    }

    public class UsbEndpointBase
    {
        public static bool LookupEndpointInfo(UsbConfigInfo config, byte endpointAddress, out UsbInterfaceInfo interfaceInfo, out UsbEndpointInfo endpointInfo)
        {
            foreach (UsbInterfaceInfo candidate in config.InterfaceInfoList)
                foreach (UsbEndpointInfo endpoint in candidate.EndpointInfoList)
                    if (endpoint.Descriptor.EndpointID == endpointAddress)
                    {
                        interfaceInfo = candidate;
                        endpointInfo = endpoint;
                        return true;
                    }
            interfaceInfo = null;
            endpointInfo = null;
            return false;
        }
    }

    public class UsbEndpointReader
    {
        internal UsbEndpointReader(SimulatedPennyReceiver device, UsbEndpointInfo info)
        {
            Device = device;
            EndpointInfo = info;
        }

        internal readonly SimulatedPennyReceiver Device;
        public UsbEndpointInfo EndpointInfo { get; private set; }

        /// <summary>
        /// This only reports success here; LibUsbDotNet resets the endpoint on the device.
        /// </summary>
        public ErrorCode Reset() { return ErrorCode.None; }
    }

    public class UsbTransferQueue
    {
        public class Context
        {
            public int IsoPacketSize;
        }

        public class Handle
        {
            public byte[] Data;
            public int Transferred;
            public Context Context;
        }

        readonly UsbEndpointReader reader;
        readonly Handle handle;
        readonly int timeout;

        /// <summary>
        /// maxOutstandingIO is ignored and one buffer is filled per Transfer, while LibUsbDotNet
        /// keeps that many transfers queued.
        /// </summary>
        public UsbTransferQueue(UsbEndpointReader reader, int maxOutstandingIO, int bufferSize, int timeout, int maxTransferSize)
        {
            this.reader = reader;
            this.timeout = timeout;
            handle = new Handle { Data = new byte[bufferSize], Context = new Context { IsoPacketSize = maxTransferSize } };
        }

        public ErrorCode Transfer(out Handle handle)
        {
            handle = this.handle;
            if (!reader.Device.IsOpen)
            {
                handle.Transferred = 0;
                return ErrorCode.DeviceNotOpen;
            }
            handle.Transferred = reader.Device.NextTransfer(handle.Data, timeout);
            return handle.Transferred > 0 ? ErrorCode.None : ErrorCode.IoTimedOut;
        }

        public ErrorCode Free() { return ErrorCode.None; }
    }

    /// <summary>The Penny's receiver: its samples come out on its own clock.</summary>
    class SimulatedPennyReceiver : UsbDevice, IUsbDevice
    {
        const int SampleRate = 1000, Channels = 4, SamplesPerPacket = 4, PacketsPerTransfer = 5;
        const int HeaderSize = 13, PacketSize = 4 + 2 * Channels * SamplesPerPacket;
        public const int TransferSize = HeaderSize + PacketsPerTransfer * PacketSize;

        bool open = true;
        readonly Stopwatch clock = Stopwatch.StartNew();
        long samplesSent;
        int counter;
        readonly Random noise = new Random(7);
        readonly List<UsbConfigInfo> configs;

        public SimulatedPennyReceiver()
        {
            UsbEndpointInfo endpoint = new UsbEndpointInfo(new UsbEndpointDescriptor { EndpointID = 0x88, Attributes = (byte)EndpointType.Bulk, MaxPacketSize = TransferSize });
            UsbInterfaceInfo usbInterface = new UsbInterfaceInfo(new UsbInterfaceDescriptor { InterfaceID = 0 }, new List<UsbEndpointInfo> { endpoint });
            configs = new List<UsbConfigInfo> { new UsbConfigInfo(new List<UsbInterfaceInfo> { usbInterface }) };
        }

        public override bool IsOpen { get { return open; } }
        public override List<UsbConfigInfo> Configs { get { return configs; } }
        public override bool Close() { open = false; return true; }

        public override UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID, int readBufferSize, EndpointType endpointType)
        {
            foreach (UsbEndpointInfo endpoint in configs[0].InterfaceInfoList[0].EndpointInfoList)
                if (endpoint.Descriptor.EndpointID == (byte)readEndpointID)
                    return new UsbEndpointReader(this, endpoint);
            return null;
        }

        /// <summary>
        /// These always succeed here; LibUsbDotNet returns false when the device refuses.
        /// </summary>
        public bool SetConfiguration(byte config) { return true; }
        public bool ClaimInterface(int interfaceID) { return true; }
        public bool ReleaseInterface(int interfaceID) { return true; }

        /// <summary>Waits for the clock to produce one transfer's samples and frames them.</summary>
        internal int NextTransfer(byte[] buffer, int timeoutMs)
        {
            long samplesNeeded = samplesSent + PacketsPerTransfer * SamplesPerPacket;
            long waitMs = samplesNeeded * 1000 / SampleRate - clock.ElapsedMilliseconds;
            if (waitMs > timeoutMs)
            {
                Thread.Sleep(timeoutMs);
                return 0;
            }
            if (waitMs > 0)
                Thread.Sleep((int)waitMs);
            if (buffer.Length < TransferSize)
                return 0;
            byte[] header = { 74, 65, 71, 65, 74, 65, 71, 65, 0, 0, 8 * SamplesPerPacket, SampleRate >> 8, SampleRate & 255 };
            Array.Copy(header, buffer, HeaderSize);
            int offset = HeaderSize;
            for (int p = 0; p < PacketsPerTransfer; p++)
            {
                buffer[offset++] = 106; buffer[offset++] = 97; buffer[offset++] = 103; buffer[offset++] = 97;
                for (int word = 0; word < Channels * SamplesPerPacket; word++)
                {
                    double t = (samplesSent + word / Channels) / (double)SampleRate;
                    int value = 32768 + (int)(400 * Math.Sin(2 * Math.PI * 8 * t + word % Channels) + noise.Next(-40, 40));
                    value = (value & 0xFFFE) | ((counter >> (15 - word)) & 1);
                    buffer[offset++] = (byte)(value >> 8);
                    buffer[offset++] = (byte)value;
                }
                samplesSent += SamplesPerPacket;
                counter = (counter + 1) & 16383;
            }
            return TransferSize;
        }
    }
}
