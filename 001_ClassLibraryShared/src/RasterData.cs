namespace ClassLibraryShared
{
    /// <summary>
    /// Holds an ISI histogram per unit and a cross-correlation histogram for each ordered pair of
    /// units. The sizes are fixed at 8 units.
    /// </summary>
    public class RasterData
    {
        //number of bins for the ISI histogram.  400 bins over 100ms gives enough resolution to mark the dead zone and give a big view of the distribution
        public const int NUM_ISI_BINS = 400;
        /// <summary>
        /// This gives 400 bins over 0 to 100 ms, or 0.25 ms per bin.
        /// </summary>
        public const int NUM_ISI_MILLISECONDS = 100;

        //cross corr histogram is time in milliseconds.  4000 bins over +/-1000ms -> 0.5ms resolution, but if we want to resolve the theta modulation, we need to go out a reasonable amount of time
        public const int NUM_CROSS_CORR_BINS = 4000;
        public const int NUM_CROSS_CORR_MILLISECONDS = 1000;

        //histograms for ISI and cross-correlation between pairs of units
        public ISIhistogram[] isiHistogram = new ISIhistogram[8];
        /// <summary>
        /// Entry [i, j] holds the intervals of j relative to i, and [j, i] holds the same intervals
        /// negated.
        /// </summary>
        public Histogram[,] crossCorrHistogram = new Histogram[8, 8];


        public RasterData()
        {
            for (int i = 0; i < isiHistogram.Length; i++)
                isiHistogram[i] = new ISIhistogram(NUM_ISI_BINS, NUM_ISI_MILLISECONDS);

            for (int i = 0; i < crossCorrHistogram.GetLength(0); i++)
                for (int j = 0; j < crossCorrHistogram.GetLength(1); j++)
                    crossCorrHistogram[i, j] = new Histogram(NUM_CROSS_CORR_BINS, -NUM_CROSS_CORR_MILLISECONDS, NUM_CROSS_CORR_MILLISECONDS);
        }


        //go ahead and put the entries for both orderings into the entry so we don't need to look it up later
        public bool AddCrossCorr(int unit1, int unit2, double interspikeInterval)
        {
            // The limit 8 has to match the array dimensions above.
            if (unit1 < 0 || unit2 < 0 || unit1 >= 8 || unit2 >= 8)
                return false;

            // The mirrored entry uses the negated interval. With 0.5 ms bins from -1000, +0.3 ms
            // falls in bin 2000 and -0.3 ms in bin 1999, so the pair is symmetric about zero. When
            // unit1 equals unit2, both calls go into the same histogram.
            crossCorrHistogram[unit1, unit2].AddValue(interspikeInterval, HistogramMode.LeftJustify);
            crossCorrHistogram[unit2, unit1].AddValue(-interspikeInterval, HistogramMode.LeftJustify);
            return true;
        }

        //reset all the histograms
        public void ClearAllHistograms()
        {
            for (int i = 0; i < isiHistogram.Length; i++)
                isiHistogram[i].Clear();

            for (int i = 0; i < crossCorrHistogram.GetLength(0); i++)
                for (int j = 0; j < crossCorrHistogram.GetLength(1); j++)
                    crossCorrHistogram[i, j].Clear();
        }
    }
}
