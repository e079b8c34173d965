// Stand-in for WaveLib (a winmm waveOut wrapper, Windows only): a player that pulls each buffer
// through the fill callback at the pace of the sample rate, then throws the samples away.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace WaveLib
{
    public delegate void BufferFillEventHandler(IntPtr data, int size);

    public class WaveFormat
    {
        public int nSamplesPerSec, wBitsPerSample, nChannels;

        public WaveFormat(int rate, int bits, int channels)
        {
            nSamplesPerSec = rate; wBitsPerSample = bits; nChannels = channels;
        }

        public int BytesPerSecond { get { return nSamplesPerSec * nChannels * wBitsPerSample / 8; } }
    }

    public class WaveOutPlayer
    {
        readonly Thread thread;
        volatile bool stopRequested;
        volatile bool running = true;

        /// <summary>
        /// The device argument is ignored here; the wrapper opens that waveOut device.
        /// </summary>
        public WaveOutPlayer(int device, WaveFormat format, int bufferSize, int bufferCount, BufferFillEventHandler fillProc, object unused)
        {
            int periodMs = Math.Max(1, bufferSize * 1000 / Math.Max(1, format.BytesPerSecond));
            thread = new Thread(() =>
            {
                IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
                try
                {
                    while (!stopRequested)
                    {
                        fillProc(buffer, bufferSize);
                        Thread.Sleep(periodMs);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                    running = false;
                }
            }) { IsBackground = true, Name = "WaveOutPlayer" };
            thread.Start();
        }

        public void RequestStop() { stopRequested = true; }

        public bool IsRunning() { return running; }
    }
}
