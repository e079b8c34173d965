using System;
using ClassLibraryShared;

namespace Tests
{
    /// <summary>Writes a .plx for the sorter: two spike channels with two units and unsorted spikes each, one event channel and one LFP channel.</summary>
    public static class SorterSample
    {
        public const int SpikesPerUnit = 150;

        public static void Write(string name)
        {
            var writer = new DataFilesPlexon(null);
            writer.OpenForWriting(name, false, false, DataStructuresBase.FileFormats.Plexon);
            writer.WriteHeader(new DataFilesPlexon.PlxFileHeader(40000, 2, 1, 1, 32, 8, 16, 3000, 3000, 1, 0, 1, "sorter sample", new DateTime(2026, 1, 2, 3, 4, 5)), new FileBase.SelectiveSaveParameters());
            for (int ch = 1; ch <= 2; ch++)
                writer.WriteSpikeChannelHeader(new DataFilesPlexon.PlxSpikeChanHeader("Wire" + ch, ch, 1, -300, null, 0));
            writer.WriteEventHeader(new DataStructuresBase.EventHeader("Trial", 1));
            writer.WriteContinuousChannelHeader(new DataFilesPlexon.PlxContinuousChannelHeader("LFP1", 1, 1000, 1, 1));
            writer.SignalHeadersFinished();

            // Units fire every 25-75 ms; unit 1 is a large narrow spike, unit 2 a small wide one,
            // unit 0 is noise. Channels 1 and 2 alternate, so the timestamps stay in order.
            var random = new Random(1);
            long t = 400;
            for (int i = 0; i < SpikesPerUnit * 3; i++)
            {
                t += 400 + random.Next(600);
                short unit = (short)(i % 3);
                for (short ch = 1; ch <= 2; ch++)
                {
                    short[] wave = new short[32];
                    double amplitude = unit == 1 ? -2000 : unit == 2 ? -900 : -350;
                    double width = unit == 2 ? 4 : 1.5;
                    for (int s = 0; s < 32; s++)
                        wave[s] = (short)(amplitude * ch * Math.Exp(-Math.Pow((s - 8) / width, 2)) + 0.4 * -amplitude * Math.Exp(-Math.Pow((s - 16) / (2 * width), 2)) + random.Next(-60, 60));
                    writer.WriteSpikeData((short)(ch - 1), ch, 1, t + ch, wave, 32, unit);
                }
                if (i % 50 == 0)
                    writer.WriteEvent(1, t);
            }
            short[] lfp = new short[100];
            for (int s = 0; s < lfp.Length; s++)
                lfp[s] = (short)(1000 * Math.Sin(s / 5.0));
            writer.WriteContinuousRawData(1, 0, lfp, lfp.Length, 0, 100);
            writer.ReWriteHeaderForCurrentlyOpenFile(true);
        }
    }
}
