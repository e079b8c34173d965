/*
 * Provides small value holders for the language runtime: one-shot and two-phase boolean flags, a
 * decimal cell that remembers whether it was written, a source map that turns offsets in a
 * combined text back into file locations, a ring buffer that groups timed sample pairs into
 * fixed-size buckets, and an expression tree node. SourceMap keeps its MapEntry list sorted by
 * StartOffset; InsertEntry keeps that order and FindEntry relies on it. SlidingWindowCounter is
 * written through TryRecord and read through HasBuckets and TryDequeue, and Initialize must run
 * first because it allocates the buckets.
 */
using System;

namespace App
{
    internal partial class Language
    {
        public partial class Latch
        {
            /// <summary>
            /// Returns true at most once per signal: the flag is tested and cleared under the same
            /// lock, so two callers racing on one signal cannot both see true.
            /// </summary>
            public bool TryConsume()
            {
                lock (this)
                {
                    if (this.signaled)
                    {
                        this.signaled = false;
                        return true;
                    }
                    return false;
                }
            }

            /// <summary>
            /// Reads the flag without the lock and without clearing it, so a later TryConsume can
            /// still take the signal.
            /// </summary>
            public bool IsSignaled()
            {
                return this.signaled;
            }
        }

        /// <summary>
        /// Two-phase flag: SetPending records a request that only becomes visible through
        /// GetCurrent after the next Advance, and it stays visible for exactly one Advance unless
        /// set again. Being a struct, calling these on a copy leaves the original unchanged.
        /// </summary>
        public struct FlipFlop
        {
            private bool current;
            private bool pending; // new state value

            public void Advance()
            {
                // Example: SetPending then Advance makes current true; a second Advance with no
                // SetPending makes it false again.
                this.current = this.pending;
                this.pending = false;
            }

            public bool GetCurrent()
            {
                return this.current;
            }

            public void SetPending()
            {
                this.pending = true;
            }

            public void Reset()
            {
                current = pending = false;
            }
        }

        /// <summary>
        /// Holds a decimal and a dirty flag; the flag starts true from its initializer in both
        /// constructors, so the first ConsumeChange after construction reports a change.
        /// </summary>
        public class ArrayCell
        {
            private decimal amount;
            private bool valueChanged = true;


            public ArrayCell()
            {
                amount = 0;
            }

            public ArrayCell(decimal initialValue)
            {
                this.amount = initialValue;
            }


            /// <summary>
            /// Compares cells by their stored decimal, not by reference, so two distinct cells
            /// holding 5 are equal.
            /// </summary>
            public static bool operator ==(ArrayCell left, ArrayCell right)
            {
                return left.Value == right.Value;
            }

            public static bool operator !=(ArrayCell left, ArrayCell right)
            {
                return left.Value != right.Value;
            }

            public decimal Value
            {
                get
                {
                    return amount;
                }
                // Any write, even of the same value, marks the cell changed.
                set
                {
                    amount = value;
                    valueChanged = true;
                }
            }

            /// <summary>
            /// Reports a pending change once and clears it; later calls return false until Value is
            /// set again.
            /// </summary>
            public bool ConsumeChange()
            {
                if (valueChanged)
                {
                    valueChanged = false;
                    return true;
                }
                return false;
            }

            public override string ToString()
            {
                return amount.ToString();
            }
        }

        public partial class SourceMap
        {
            /// <summary>
            /// Set by the first file added at offset 0 while still empty, and passed to every
            /// SourceLocation built by Resolve.
            /// </summary>
            private string defaultFile = "";
            /// <summary>
            /// Kept sorted by StartOffset; each entry maps offsets from its StartOffset up to the
            /// next entry's StartOffset.
            /// </summary>
            private System.Collections.Generic.List<MapEntry> entries =
                new System.Collections.Generic.List<MapEntry>();

            public SourceMap()
            {

            }

            /// <summary>
            /// Maps a span of the combined text to the start of a file; with resumeOffset 0, text
            /// after the span continues where the surrounding file left off.
            /// </summary>
            public void AddFile(int offset, int length,
                string fileName)
            {
                if (offset == 0 && defaultFile == "")
                {
                    defaultFile = fileName;
                }
                InsertEntry(offset, length,
                    fileName, 0, 0);
            }

            /// <summary>
            /// Splices a region of length at offset into the map: later entries move right by
            /// length, the new file's entry goes at offset, and a copy of the surrounding entry
            /// resumes at offset + length. Example: from [(0,0,"a")], inserting offset 10, length
            /// 5, "b", fileOffset 0, resumeOffset 0 gives [(0,0,"a"), (10,0,"b"), (15,10,"a")], so
            /// offset 12 maps to "b" location 2 and offset 17 to "a" location 12.
            /// </summary>
            public void InsertEntry(int offset, int length,
                string fileName, int fileOffset, int resumeOffset)
            {
                int i = 0;
                string filename = "";

                // adjust all subsequent things
                if (entries.Count > 0)
                {
                    // i ends as the count of entries starting at or before offset, the insertion
                    // index that keeps the list sorted; entries after offset have both StartOffset
                    // and their mapped location raised by length.
                    foreach (MapEntry loc in entries)
                    {
                        if (loc.StartOffset > offset)
                        {
                            loc.StartOffset += length;
                            loc.EndOffset += length;
                        }
                        else
                        {
                            i = i + 1;
                            filename = loc.FileName;
                        }
                    }
                }
                // The resume copy is inserted at i before the new entry is inserted at the same
                // index, which pushes the copy to i + 1 and keeps both in offset order; on an
                // empty map only the new entry is added.
                if (entries.Count > 0)
                {
                    int location;
                    // Runs after the shift, so the match is an entry at or before offset and
                    // location is the position in the surrounding file at offset.
                    FindEntry(offset, out location, out filename);
                    // insert a clone that extends until the end of the originally existing
                    // location
                    entries.Insert(i,
                        new MapEntry(offset + length,
                            location + resumeOffset, filename));
                }
                // insert the new location and filename
                entries.Insert(i,
                    new MapEntry(offset, fileOffset,
                        fileName));
            }

            /// <summary>
            /// Picks the last entry whose StartOffset is not above offset, which depends on the
            /// sorted order, and maps offset by its distance from that StartOffset plus the entry's
            /// stored location. An offset before the first entry, or an empty map, yields location
            /// 0, an empty file name and false.
            /// </summary>
            private bool FindEntry(int offset, out int location,
                out string fileName)
            {
                MapEntry loc = null;
                fileName = "";
                foreach (MapEntry iter in entries)
                {
                    if (offset < iter.StartOffset)
                    {
                        break;
                    }
                    loc = iter;
                }
                if (loc == null)
                {
                    location = 0;
                    fileName = "";
                    return false;
                }
                // EndOffset holds the file location at StartOffset, so entry (10,0,"b") maps
                // offset 12 to 2.
                location = offset - loc.StartOffset + loc.EndOffset;
                fileName = loc.FileName;
                return true;
            }

            public String Describe(int offset)
            {
                int location;
                string fileName;
                // The found flag is ignored; an unmapped offset is described with an empty file
                // name and location 0.
                FindEntry(offset, out location, out fileName);
                return "file \"" + fileName + ", location " + location;
            }

            public SourceLocation Resolve(int offset)
            {
                return Resolve(offset, 1);
            }

            public SourceLocation Resolve(int offset, int length)
            {
                int location;
                string fileName;
                FindEntry(offset, out location, out fileName);
                return new SourceLocation(offset, length, location, fileName, defaultFile);
            }

            /// <summary>
            /// Passes end - start as the length, so end is exclusive: 4 to 9 gives length 5.
            /// </summary>
            public SourceLocation ResolveRange(int start, int end)
            {
                return Resolve(start, (end - start));
            }
        }

        /// <summary>
        /// Ring of bucketCount slots, each holding EntriesPerBucket sample pairs and the window
        /// position where the bucket began. One slot always stays unused so a full ring can be told
        /// from an empty one.
        /// </summary>
        public class SlidingWindowCounter
        {
            private int windowSize;
            private long windowStart;
            private short[][] firstValues;
            private short[][] secondValues;
            private long[] bucketStarts;
            private int[] bucketCounts;
            private double resolution;
            public double BucketWidth;
            private int writeIndex;
            private int readIndex;
            private int writeCount;
            private int bucketCount = 20;


            public SlidingWindowCounter()
            {

            }

            public int EntriesPerBucket
            {
                get
                {
                    return 30;
                }
            }

            private void AllocateBuckets()
            {
                firstValues = new short[bucketCount][];
                secondValues = new short[bucketCount][];
                bucketStarts = new long[bucketCount];
                bucketCounts = new int[bucketCount];

                for (int i = 0; i < bucketCount; i++)
                {
                    firstValues[i] = new short[EntriesPerBucket];
                    secondValues[i] = new short[EntriesPerBucket];
                }
            }

            /// <summary>
            /// windowSize is the number of hops in bufferLength and BucketWidth the length per hop;
            /// bufferLength 1.0 and hopTime 0.1 give windowSize 10 and BucketWidth 0.1. Both
            /// indices are reset and windowStart set to -1, so the next TryRecord restarts the
            /// window at its position.
            /// </summary>
            public void Initialize(double bufferLength, double hopTime)
            {
                resolution = bufferLength;
                windowSize = (int)Math.Round(bufferLength / hopTime);
                // this keeps the length of the buffer as a fixed time span which is independent of
                //   the number of samples, rounding the number of samples to size to ensure an integer number
                //   of samples in the span
                AllocateBuckets();
                BucketWidth = bufferLength / windowSize;
                writeIndex = 0;
                readIndex = 0;
                writeCount = 0;
                windowStart = -1;
            }

            /// <summary>
            /// Returns false only for a position before the current window end; it still returns
            /// true when the ring is full and the pair is dropped.
            /// </summary>
            public bool TryRecord(long position, short first, short second)
            {
                if (windowStart < 0)
                {
                    // Starting one window back puts the first position exactly at the window end,
                    // so the loop below records it.
                    windowStart = position - windowSize; // initialise offset
                }
                else if (position < windowStart + windowSize)
                {
                    return false; // no action or error, don't expect this input for current buffer
                }
                long elapsed = position - windowStart; // localise volume for speed and readability

                // if we're now far enough ahead of the current start point, adjust it by whole number of chunks
                if ((elapsed / resolution) > 0.5)
                {
                    RollBucket();
                    while (position >= windowStart + (2 * windowSize))
                        windowStart += windowSize;
                }
                // Without a roll, each whole window passed repeats the same pair: with windowSize
                // 10, windowStart 0 and position 35, the loop appends at starts 0, 10 and 20 and
                // stops with windowStart 30.
                for (;
                    position >= windowStart + windowSize;
                    windowStart += windowSize)
                {
                    // If we're just starting a new chunk, record its start.
                    if (writeCount == 0)
                    {
                        // A new bucket is stamped with the window end where it begins and assumed
                        // full; RollBucket overwrites the count if it is closed early.
                        bucketStarts[writeIndex] = windowStart + windowSize;
                        bucketCounts[writeIndex] = EntriesPerBucket;
                    }

                    // Save the sample; stop when the buffer is full
                    if (!TryAppend(first, second))
                        break;
                }
                return true;
            }

            /// <summary>
            /// Closes the bucket being filled, recording how many pairs it actually holds, and
            /// moves writing to the next slot.
            /// </summary>
            private void RollBucket()
            {
                // A full queue keeps the writer in place so it never reaches the reader.
                if (NextIndex(writeIndex) == readIndex)
                {
                    return;
                }
                bucketCounts[writeIndex] = writeCount; // how many valid samples in current chunk?
                writeCount = 0;
                Advance(ref writeIndex);
            }

            /// <summary>
            /// Moves to the next slot once EntriesPerBucket pairs are stored; refuses when the next
            /// slot is the reader's, leaving the pair unstored.
            /// </summary>
            private bool TryAppend(short first, short second)
            {
                if (NextIndex(writeIndex) == readIndex)
                {
                    return false;
                }
                firstValues[writeIndex][writeCount] = first;
                secondValues[writeIndex][writeCount] = second;
                writeCount++;
                if (writeCount == EntriesPerBucket)
                {
                    Advance(ref writeIndex);
                    writeCount = 0;
                }
                return true;
            }

            public bool HasBuckets()
            {
                // Slots from readIndex up to writeIndex are closed and readable; the one at
                // writeIndex is still being filled.
                return (writeIndex != readIndex);
            }

            /// <summary>
            /// Hands back the slot's own arrays, not copies, with count giving how many leading
            /// entries are valid; the writer reuses that slot after wrapping around, so read them
            /// before further recording fills the ring.
            /// </summary>
            public bool TryDequeue(ref long start, ref short[] first, ref short[] second, ref int count)
            {
                if (!HasBuckets())
                {
                    return false;
                }
                start = bucketStarts[readIndex];
                first = firstValues[readIndex];
                second = secondValues[readIndex];
                count = bucketCounts[readIndex];
                Advance(ref readIndex);
                return true;
            }

            private void Advance(ref int index)
            {
                index = NextIndex(index);
            }

            private int NextIndex(int index)
            {
                // Wraps the last slot to 0: with 20 slots, 19 is followed by 0.
                return (index + 1) % bucketCount;
            }
        }

        /// <summary>
        /// SourceMap span: EndOffset is filled from the constructor's location argument and read by
        /// FindEntry as the file position at StartOffset.
        /// </summary>
        public class MapEntry
        {
            public int StartOffset;
            public int EndOffset;
            public string FileName;

            public MapEntry(int offset, int location, string fileName)
            {
                this.StartOffset = offset;
                this.EndOffset = location;
                this.FileName = fileName;
            }
        }

        public partial class Expression
        {
            private Language.Operator Kind;
            private Language.Channel Storage;
            private System.Collections.Generic.List<Expression> Operands;
            private SourceLocation Origin;
            private decimal Number;
            private string Name;
            private string Text;
            private Language.KeyBinding scope;


            public Expression(int value, SourceLocation origin)
            {
                Storage = Language.Channel.Constant;
                Number = Convert.ToDecimal(value);
                Origin = origin;
            }

            public Expression(SourceLocation origin, string text) // ctor for parsed expression
            {
                Storage = Language.Channel.Literal;
                this.Text = text;
                Origin = origin;
            }

            public Expression(Decimal value, SourceLocation origin)
            {
                Storage = Language.Channel.Constant;
                Number = value;
                Origin = origin;
            }

            public Expression(double value, SourceLocation origin)
            {
                this.Storage = Language.Channel.Constant;
                // Convert.ToDecimal on a double throws OverflowException for NaN, infinity or
                // values outside decimal's range.
                Number = Convert.ToDecimal(value);
                Origin = origin;
            }

            public Expression(string name, SourceLocation origin)
            {
                this.Storage = Language.Channel.Variable;
                // Names are uppercased, so variable and function names that differ only in case
                // become the same name.
                Name = name.ToUpper();
                Origin = origin;
            }

            public Expression(string name, Expression argument, SourceLocation origin) // for function
            {
                this.Storage = Language.Channel.Function;
                Name = name.ToUpper();
                Operands = new System.Collections.Generic.List<Expression>();
                this.Operands.Add(argument);
                Origin = origin;
            }

            public Expression(KeyBinding binding, string text, SourceLocation origin)
            {
                Storage = Language.Channel.SystemVariable;
                scope = binding;
                Text = text;
                Origin = origin;
            }

            /// <summary>
            /// Operator node: Kind holds the operator and Storage keeps its default, while the
            /// other constructors set Storage and leave Kind at its default.
            /// </summary>
            public Expression(Expression left, Expression right, Operator op, SourceLocation origin) // ctor for parsed expression
            {
                Operands = new System.Collections.Generic.List<Expression>(2);
                Operands.Add(left);
                Operands.Add(right);
                Kind = op;
                Origin = origin;
            }

            /// <summary>
            /// True only when Kind is Terminal and Storage is Function, the Storage set by the
            /// name-and-argument constructor.
            /// </summary>
            public bool IsSequence()
            {
                return (Kind == Language.Operator.Terminal && Storage == Language.Channel.Function);
            }

            public bool IsString()
            {
                return (Kind == Language.Operator.Terminal && Storage == Language.Channel.Variable);
            }

            public bool IsDecimal()
            {
                return (Kind == Language.Operator.Terminal && Storage == Language.Channel.Constant);
            }
        }
    }
}
