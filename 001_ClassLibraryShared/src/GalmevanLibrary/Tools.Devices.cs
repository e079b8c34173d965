using System;
using System.Runtime.InteropServices;
using WaveLib;

namespace GalmevanLibrary
{
    public static partial class Tools
    {
        const int WaveBufferBytes = 8820, WaveBufferCount = 4;
        static WaveOutPlayer wavePlayer;

        /// <summary>
        /// Plays a signal through the sound card at rate Hz, 16-bit mono, taking each sample (±1)
        /// from nextSample until it returns NaN or StopWave is called. Any wave already playing
        /// stops first.
        /// </summary>
        public static void PlayWave(int rate, Func<double> nextSample)
        {
            StopWave();
            WaveOutPlayer player = null;
            short[] buffer = new short[WaveBufferBytes / 2];
            player = new WaveOutPlayer(-1, new WaveFormat(rate, 16, 1), WaveBufferBytes, WaveBufferCount, (data, size) =>
            {
                int count = Math.Min(size / 2, buffer.Length);
                for (int i = 0; i < count; i++)
                {
                    double value = nextSample();
                    if (double.IsNaN(value))
                    {
                        if (player != null)
                            player.RequestStop();
                        value = 0;
                    }
                    buffer[i] = (short)Math.Round(Math.Max(-1, Math.Min(1, value)) * short.MaxValue);
                }
                Marshal.Copy(buffer, 0, data, count);
            }, null);
            wavePlayer = player;
        }

        /// <summary>Stops the wave PlayWave started, if any.</summary>
        public static void StopWave()
        {
            WaveOutPlayer player = wavePlayer;
            wavePlayer = null;
            if (player != null)
                player.RequestStop();
        }
    }
}
