using System;

namespace ClassLibraryShared
{
    /// <summary>
    /// Counts values in numBins equal-width bins spanning min to max milliseconds. For example, 400
    /// bins over 0 to 100 ms gives 0.25 ms per bin.
    /// </summary>
    public class Histogram
    {
        int[] histBins;
        double minBinMilliseconds;
        double maxBinMilliseconds;

        public double MaxBinMilliseconds { get { return maxBinMilliseconds; } }
        public double MinBinMilliseconds { get { return minBinMilliseconds; } }
        public double BinRangeMilliseconds { get { return maxBinMilliseconds - minBinMilliseconds; } }

        public int this[int bin]
        {
            //bounds checked index accessor
            get
            {
                // Reading outside the bins yields 0 instead of throwing.
                if (bin < 0 || bin >= histBins.Length) return 0;
                return histBins[bin];
            }
        }

        //for some histograms, we're ok with dropping out of range entries
        public bool DiscardOutOfRange = true;

        //_numBins specifies the number of histogram bins.  They are evenly spaced by (_maxBinMilliseconds - _minBinMilliseconds)/numBins.
        public Histogram(int _numBins, double _minBinMilliseconds, double _maxBinMilliseconds)
        {
            histBins = new int[_numBins];
            minBinMilliseconds = _minBinMilliseconds;
            maxBinMilliseconds = _maxBinMilliseconds;
        }

        //returns 
        // 1) the number of occurances within the appropriate isi bin
        // 2) the value that was nearest on the bin range (opposite the normal)
        // 3) the actual bin that was used
        //mode lets us specify how we categorize isi's into bins. Exact bins are centered on the bin value provided on the horizontal bin axis, whereas leftJustified bins correspond to histogram ranges such as (0-1], (1,2] if we use milliseconds as the bin resolution
        public int GetCountFromMillisecond(double milliseconds, out double nearestBinValue, out int binIndex, HistogramMode mode)
        {
            nearestBinValue = 0;
            binIndex = 0;
            // With zero bins there is nothing to index and the bin width would divide by zero.
            if (histBins.Length == 0)
            {
                return 0;
            }

            binIndex = GetBinIndexFromValue(milliseconds, mode);

            //check to make sure we're within the range of the list, then return the value if so
            if (binIndex < 0 || binIndex >= histBins.Length)
                if (DiscardOutOfRange)
                    return 0;

            //no matter what, leave in bounds
            if (binIndex < 0) binIndex = 0;
            // This point is reached out of range only when DiscardOutOfRange is false, and the
            // value is then clamped into the first or last bin.
            if (binIndex >= histBins.Length) binIndex = histBins.Length - 1;

            // This is the bin's value on the axis. With min 0 and a width of 0.25, bin 3 gives
            // 0.75.
            nearestBinValue = (double)binIndex * BinWidthMilliseconds + minBinMilliseconds;


            return histBins[binIndex];

        }

        int GetBinIndexFromValue(double val, HistogramMode mode)
        {
            switch (mode)
            {
                // An unrecognised mode puts every value in bin 0.
                default: return 0;
                // Round centres each bin on its value: with a width of 0.25, 0.6 ms gives 2.4,
                // which rounds to bin 2. The int cast in LeftJustify truncates toward zero, so a
                // value less than one bin width below min lands in bin 0 rather than -1.
                case HistogramMode.CenterJustify: return (int)Math.Round((val - minBinMilliseconds) / BinWidthMilliseconds);
                case HistogramMode.LeftJustify: return (int)((val - minBinMilliseconds) / BinWidthMilliseconds); 
            };
        }

        //the size of each bin on the histogram
        public double BinWidthMilliseconds { get { return (maxBinMilliseconds - minBinMilliseconds) / histBins.Length; } }

        //total number of bins
        public double NumBins { get { return histBins.Length;  } }
        /// <summary>
        /// Only values that were actually binned are counted. Discarded values are not.
        /// </summary>
        public double TotalElements { get { return numValuesAdded;  } }
        public double MaxElementsInBin { get { return maxNumberInBin; } }

        //histogram results
        int numValuesAdded = 0;
        int maxNumberInBin = 0;


        //set all bins to zero
        public void Clear()
        {
            for (int i = 0; i < histBins.Length; i++) histBins[i] = 0;
            numValuesAdded = 0;
            maxNumberInBin = 0;
        }


        //returns true if the value is added to a bin.  If the value is outside the range, can return false.
        public bool AddValue(double val, HistogramMode mode)
        {
            int index = GetBinIndexFromValue(val, mode);

            //check to make sure we're within the range of the list, then return the value if so
            if (index >= histBins.Length || index < 0) 
                if (DiscardOutOfRange) 
                    return false;

            //no matter what, leave in bounds
            if (index >= histBins.Length) index = histBins.Length - 1;
            if (index < 0) index = 0;

            histBins[index]++;
            // The running maximum is only ever raised here and is reset only by Clear.
            if (histBins[index] > maxNumberInBin) maxNumberInBin = histBins[index];
            numValuesAdded++;
            return true;
        }
    }

    /// <summary>
    /// Bins the intervals between consecutive timestamps over 0 to max ms. A previousTimestamp
    /// below zero means no timestamp has been seen yet.
    /// </summary>
    public class ISIhistogram : Histogram
    {
        double previousTimestamp = -1.0f;

        public ISIhistogram(int _numBins, double _maxBinMilliseconds) : base(_numBins, 0.0, _maxBinMilliseconds)
        {
        }

        /// <summary>
        /// This hides the base method rather than overriding it, so calling Clear through a
        /// Histogram reference leaves previousTimestamp set.
        /// </summary>
        new public void Clear()
        {
            previousTimestamp = -1.0f;
            base.Clear();
        }

        public bool AddTimestampMilliseconds(double TimestampMilliseconds)
        {
            // A negative timestamp is rejected and does not replace previousTimestamp.
            if (TimestampMilliseconds < 0) return false;
            bool result = false;

            // The first timestamp only primes previousTimestamp and adds nothing.
            if (previousTimestamp >= 0)
            {
                double isi = TimestampMilliseconds - previousTimestamp;
                result = AddValue(isi, HistogramMode.LeftJustify);
            }

            // This advances even when the interval was discarded, so the next interval is measured
            // from this spike.
            previousTimestamp = TimestampMilliseconds;
            return result;
        }

    }
}
