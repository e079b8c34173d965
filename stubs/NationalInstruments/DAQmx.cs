// Stand-in for NI-DAQmx (NationalInstruments.DAQmx, the .NET API of National Instruments' DAQ
// driver), which needs the vendor's driver and a board. Only the members the program calls.
// The boards are simulated, as NI MAX does: the environment variable NIDAQ_SIMULATED_DEVICES
// names them ("Dev1" or "Dev1,Dev2"); without it no board is installed. Each board is a
// 32-input, 4-output board with 48 digital lines; an analog read waits for its samples on the
// board's sample clock and returns a few microvolts of noise on a slow sine per channel.
using System;
using System.Collections.Generic;
using System.Threading;
using NationalInstruments;

namespace NationalInstruments.DAQmx
{
    public enum AITerminalConfiguration { Rse, Nrse, Differential, Pseudodifferential }
    public enum AIVoltageUnits { Volts }
    public enum AOVoltageUnits { Volts }
    public enum TaskAction { Start, Stop, Verify, Commit, Reserve, Unreserve, Abort }
    public enum ChannelLineGrouping { OneChannelForEachLine, OneChannelForAllLines }
    public enum SampleClockActiveEdge { Rising, Falling }
    public enum SampleQuantityMode { FiniteSamples, ContinuousSamples, HardwareTimedSinglePoint }
    public enum ProductCategory { MSeriesDaq, XSeriesDaq, USBDaq, Unknown }

    public class DaqException : Exception
    {
        public DaqException(string message, int error) : base(message) { Error = error; }
        public int Error { get; private set; }
    }

    public sealed class DaqSystem
    {
        public static readonly DaqSystem Local = new DaqSystem();

        public string[] Devices
        {
            get
            {
                string names = Environment.GetEnvironmentVariable("NIDAQ_SIMULATED_DEVICES");
                if (string.IsNullOrEmpty(names))
                    return new string[0];
                return names.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        public Device LoadDevice(string name)
        {
            if (Array.IndexOf(Devices, name) < 0)
                throw new DaqException("Device identifier is invalid: " + name, -200220);
            return new Device(name);
        }
    }

    public class Device : IDisposable
    {
        internal Device(string name) { DeviceID = name; }

        public string DeviceID { get; private set; }
        public string ProductType { get { return "PCIe-6259"; } }
        public ProductCategory ProductCategory { get { return ProductCategory.MSeriesDaq; } }
        public double AIMaximumMultiChannelRate { get { return 1000000; } }
        public string[] AIPhysicalChannels { get { return Lines("ai", 32); } }
        public string[] AOPhysicalChannels { get { return Lines("ao", 4); } }
        public string[] DOLines { get { return Lines("port0/line", 48); } }
        public double[] AIVoltageRanges { get { return new[] { -10.0, 10.0, -5.0, 5.0, -1.0, 1.0, -0.2, 0.2 }; } }

        string[] Lines(string prefix, int count)
        {
            string[] lines = new string[count];
            for (int i = 0; i < count; i++)
                lines[i] = DeviceID + "/" + prefix + i;
            return lines;
        }

        public void Dispose() { }
    }

    public class AIChannel
    {
        public double Minimum, Maximum;
        public double Resolution { get { return 16; } }
    }

    public class AIChannelCollection
    {
        readonly List<AIChannel> channels = new List<AIChannel>();

        /// <summary>
        /// The physical channel, terminal configuration and units are ignored here. DAQmx checks
        /// that the physical channel exists on the device and throws when it does not.
        /// </summary>
        public AIChannel CreateVoltageChannel(string physicalChannel, string name, AITerminalConfiguration terminal, double minimum, double maximum, AIVoltageUnits units)
        {
            AIChannel channel = new AIChannel { Minimum = minimum, Maximum = maximum };
            channels.Add(channel);
            return channel;
        }

        public int Count { get { return channels.Count; } }
        public AIChannel this[int index] { get { return channels[index]; } }
    }

    public class AOChannelCollection
    {
        public int Count;

        public void CreateVoltageChannel(string physicalChannel, string name, double minimum, double maximum, AOVoltageUnits units)
        {
            Count++;
        }
    }

    public class DigitalChannelCollection
    {
        public int Count;
        /// <summary>The first line of the last channel made, e.g. 3 for "Dev1/port2/line3:5".</summary>
        internal int FirstLine;

        public void CreateChannel(string lines, string name, ChannelLineGrouping grouping)
        {
            Count++;
            int at = lines.LastIndexOf("line", StringComparison.Ordinal);
            int end = at + 4;
            while (at >= 0 && end < lines.Length && char.IsDigit(lines[end]))
                end++;
            int.TryParse(at < 0 ? "" : lines.Substring(at + 4, end - at - 4), out FirstLine);
        }
    }

    public class Timing
    {
        public double SampleClockRate;
        public SampleQuantityMode SampleQuantityMode;
        public long SamplesPerChannel;

        public void ConfigureSampleClock(string source, double rate, SampleClockActiveEdge edge, SampleQuantityMode mode, long samplesPerChannel)
        {
            SampleClockRate = rate;
            SampleQuantityMode = mode;
            SamplesPerChannel = samplesPerChannel;
        }
    }

    public class DaqStream
    {
        internal DaqStream(Task task) { Task = task; }
        internal readonly Task Task;
        public long TotalSamplesAcquiredPerChannel { get; internal set; }
    }

    public class Task : IDisposable
    {
        public Task()
        {
            AIChannels = new AIChannelCollection();
            AOChannels = new AOChannelCollection();
            DOChannels = new DigitalChannelCollection();
            DIChannels = new DigitalChannelCollection();
            Timing = new Timing();
            Stream = new DaqStream(this);
        }

        public AIChannelCollection AIChannels { get; private set; }
        public AOChannelCollection AOChannels { get; private set; }
        public DigitalChannelCollection DOChannels { get; private set; }
        public DigitalChannelCollection DIChannels { get; private set; }
        public Timing Timing { get; private set; }
        public DaqStream Stream { get; private set; }

        internal volatile bool running;
        bool disposed;
        internal DateTime startTime;
        internal long samplesWritten;

        public bool IsDone
        {
            get
            {
                if (!running)
                    return true;
                // A finite task is done once its samples have gone out on its clock.
                if (Timing.SampleQuantityMode == SampleQuantityMode.FiniteSamples && Timing.SampleClockRate > 0)
                    return (DateTime.UtcNow - startTime).TotalSeconds * Timing.SampleClockRate >= Math.Max(Timing.SamplesPerChannel, samplesWritten);
                return false;
            }
        }

        /// <summary>
        /// Only Start, Stop and Abort act in this stub. Verify, Commit, Reserve and Unreserve do
        /// nothing here, whereas DAQmx moves the task through those states and reports a bad setup
        /// when it does.
        /// </summary>
        public void Control(TaskAction action)
        {
            CheckDisposed();
            if (action == TaskAction.Start)
                Start();
            else if (action == TaskAction.Abort || action == TaskAction.Stop)
                running = false;
        }

        public void Start()
        {
            CheckDisposed();
            if (!running)
            {
                running = true;
                startTime = DateTime.UtcNow;
            }
        }

        public void Stop() { running = false; }

        public void WaitUntilDone()
        {
            while (!IsDone)
                Thread.Sleep(1);
            running = false;
        }

        internal void CheckDisposed()
        {
            if (disposed)
                throw new DaqException("The task has been disposed.", -200088);
        }

        public void Dispose()
        {
            running = false;
            disposed = true;
        }
    }

    /// <summary>An asynchronous read or write that completes on the board's sample clock.</summary>
    class ClockedOperation : IAsyncResult
    {
        readonly ManualResetEvent done = new ManualResetEvent(false);
        public object AsyncState { get; set; }
        public WaitHandle AsyncWaitHandle { get { return done; } }
        public bool CompletedSynchronously { get { return false; } }
        public bool IsCompleted { get; private set; }
        public AnalogWaveform<double>[] Data;
        public Exception Error;

        /// <summary>Waits until the clock has produced the samples, then completes.</summary>
        public void Run(Task task, long lastSample, AsyncCallback callback, Action produce)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                double rate = task.Timing.SampleClockRate > 0 ? task.Timing.SampleClockRate : 1000;
                while (task.running && (DateTime.UtcNow - task.startTime).TotalSeconds * rate < lastSample)
                    Thread.Sleep(1);
                if (!task.running)
                    Error = new DaqException("The task was stopped before the operation completed.", -88709);
                else
                    produce();
                IsCompleted = true;
                done.Set();
                if (callback != null)
                    callback(this);
            });
        }

        public void End()
        {
            done.WaitOne();
            if (Error != null)
                throw Error;
        }
    }

    public class AnalogMultiChannelReader
    {
        readonly DaqStream stream;
        public bool SynchronizeCallbacks;

        public AnalogMultiChannelReader(DaqStream stream) { this.stream = stream; }

        public IAsyncResult BeginReadWaveform(int samplesPerChannel, AsyncCallback callback, object state)
        {
            return BeginMemoryOptimizedReadWaveform(samplesPerChannel, callback, state, null);
        }

        public IAsyncResult BeginMemoryOptimizedReadWaveform(int samplesPerChannel, AsyncCallback callback, object state, AnalogWaveform<double>[] data)
        {
            Task task = stream.Task;
            task.CheckDisposed();
            task.Start();
            int channels = task.AIChannels.Count;
            if (data == null || data.Length != channels || data[0].SampleCount != samplesPerChannel)
            {
                data = new AnalogWaveform<double>[channels];
                for (int c = 0; c < channels; c++)
                    data[c] = new AnalogWaveform<double>(samplesPerChannel);
            }
            long first = stream.TotalSamplesAcquiredPerChannel;
            stream.TotalSamplesAcquiredPerChannel += samplesPerChannel;
            ClockedOperation operation = new ClockedOperation { AsyncState = state, Data = data };
            double rate = task.Timing.SampleClockRate > 0 ? task.Timing.SampleClockRate : 1000;
            operation.Run(task, first + samplesPerChannel, callback, () =>
            {
                for (int c = 0; c < data.Length; c++)
                {
                    Random noise = new Random((int)(first * 31 + c));
                    for (int s = 0; s < samplesPerChannel; s++)
                    {
                        double t = (first + s) / rate;
                        data[c].Samples[s].Value = 50e-6 * Math.Sin(2 * Math.PI * 8 * t + c) + 10e-6 * (noise.NextDouble() - 0.5);
                    }
                }
            });
            return operation;
        }

        public AnalogWaveform<double>[] EndReadWaveform(IAsyncResult result)
        {
            ClockedOperation operation = (ClockedOperation)result;
            operation.End();
            return operation.Data;
        }
    }

    public class AnalogMultiChannelWriter
    {
        readonly DaqStream stream;
        public bool SynchronizeCallbacks;

        public AnalogMultiChannelWriter(DaqStream stream) { this.stream = stream; }

        /// <summary>The output samples go out on the board's clock; the callback follows their last one.</summary>
        public IAsyncResult BeginWriteWaveform(bool autoStart, AnalogWaveform<double>[] data, AsyncCallback callback, object state)
        {
            Task task = stream.Task;
            task.CheckDisposed();
            if (autoStart)
                task.Start();
            task.samplesWritten += data.Length > 0 ? data[0].SampleCount : 0;
            ClockedOperation operation = new ClockedOperation { AsyncState = state };
            operation.Run(task, task.samplesWritten, callback, () => { });
            return operation;
        }
    }

    public class DigitalSingleChannelWriter
    {
        readonly DaqStream stream;

        public DigitalSingleChannelWriter(DaqStream stream) { this.stream = stream; }

        /// <summary>The last value written to the port, as its lines read back.</summary>
        public int PortValue { get; private set; }

        /// <summary>
        /// autoStart is ignored and no line changes; only PortValue keeps the value. DAQmx drives
        /// the port's lines.
        /// </summary>
        public void WriteSingleSamplePort(bool autoStart, int value)
        {
            stream.Task.CheckDisposed();
            PortValue = value;
        }

        public void WriteWaveform(bool autoStart, DigitalWaveform waveform)
        {
            Task task = stream.Task;
            task.CheckDisposed();
            task.samplesWritten = waveform.Samples.Count;
            if (autoStart)
                task.Start();
        }
    }

    public class DigitalMultiChannelReader
    {
        readonly DaqStream stream;

        public DigitalMultiChannelReader(DaqStream stream) { this.stream = stream; }

        /// <summary>
        /// The status lines of a simulated board with its preamplifier on: the first line read
        /// (the amplifier's power line) is high, the others low.
        /// </summary>
        public int[] ReadSingleSamplePortInt32()
        {
            // This stub always returns one value, with only the bit of the last channel's first
            // line set, whatever the channels. DAQmx returns one value per channel, read from the
            // lines.
            stream.Task.CheckDisposed();
            return new[] { 1 << stream.Task.DIChannels.FirstLine };
        }
    }
}
