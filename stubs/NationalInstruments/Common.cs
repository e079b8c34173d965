// Stand-in for NationalInstruments.Common (the waveform types of NI's .NET class libraries),
// shipped with the NI-DAQmx driver. Only the members the program calls.
using System.Collections.Generic;

namespace NationalInstruments
{
    public class AnalogWaveformSample<T>
    {
        public T Value;
    }

    public class AnalogWaveform<T>
    {
        public AnalogWaveform(int sampleCount)
        {
            Samples = new List<AnalogWaveformSample<T>>(sampleCount);
            for (int i = 0; i < sampleCount; i++)
                Samples.Add(new AnalogWaveformSample<T>());
        }

        public List<AnalogWaveformSample<T>> Samples { get; private set; }
        public int SampleCount { get { return Samples.Count; } }
    }

    public enum DigitalState { ForceDown, ForceUp, ForceOff, CompareLow, CompareHigh, CompareUnknown, Toggle, Invalid }

    public class DigitalWaveformSample
    {
        public DigitalWaveformSample(int signalCount) { States = new DigitalState[signalCount]; }
        public DigitalState[] States { get; private set; }
    }

    public class DigitalWaveform
    {
        public DigitalWaveform(int sampleCount, int signalCount)
        {
            Samples = new List<DigitalWaveformSample>(sampleCount);
            for (int i = 0; i < sampleCount; i++)
                Samples.Add(new DigitalWaveformSample(signalCount));
        }

        public List<DigitalWaveformSample> Samples { get; private set; }
    }
}
