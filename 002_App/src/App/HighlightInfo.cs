using System;
using System.Collections;
using System.Collections.Generic;

namespace App
{
    internal partial class Language
    {
        /// <summary>
        /// Contains all the errors and warnings found while parsing a script.
        /// </summary>
        public partial class DiagnosticCollection : List<Diagnostic>
        {
            /// <summary>
            /// Resolves line and column into a location and adds a warning there.
            /// </summary>
            /// <param name="line">The line number where this error occured.</param>
            /// <param name="col">The column index where this error occured.</param>
            /// <param name="ErrorText">Error description.</param>
            /// <param name="map">The map used to resolve the location.</param>
            public void ReportError(int line, int col, string ErrorText, SourceMap map)
            {
                SourceLocation ErrorLocation = map.ResolveRange(line, col);
                AppendEntry(ErrorLocation, ErrorText, map, ExportFormats.Warning);
            }

            /// <summary>
            /// Add an error to the list. ErrorLocation, ErrorText, ErrorType describe exactly one syntax error.
            /// </summary>
            /// <param name="ErrorLocation">The position within the script where this error occured.</param>
            /// <param name="ErrorText">Error description (2nd element when clicked in compilation window).</param>
            /// <param name="map">The map used to describe the location.</param>
            /// <param name="ErrorType">The type of error (i.e. Warning)</param>
            public void AppendEntry(SourceLocation ErrorLocation, string ErrorText, SourceMap map, ExportFormats ErrorType)
            {
                // Each diagnostic becomes one line of Report, so embedded newlines are flattened
                // to spaces. "a\nb" is stored and reported as "a b".
                string ErrorTextClean = ErrorText.Replace('\n', ' '); // get rid of newlines

                // Only Error and Warning are counted. Any other level is still stored and reported
                // but changes neither counter. warningCount holds the warning count that
                // GetWarningCount returns.
                switch (ErrorType)
                {
                    case ExportFormats.Error: errorCount++; break;
                    case ExportFormats.Warning: warningCount++; break;
                }

                // A null location is reported as unknown and then replaced by a default
                // SourceLocation, so every stored Diagnostic has a non-null location.
                if (ErrorLocation == null)
                {
                    Report += "Error at unknown location, " + ErrorTextClean + "\n";
                    ErrorLocation = new SourceLocation();
                }
                else
                {
                    Report += "Error " + "at " + map.Describe(ErrorLocation.StartLine) + ", " + ErrorTextClean + "\n";
                }
                Add(new Diagnostic(ErrorLocation, ErrorTextClean, ErrorType));

                // Any addition may break the sort order, so the flag is cleared on every append.
                IsSorted = false;
            }

            /// <summary>
            /// Add all errors from one list of errors to another list of errors.
            /// </summary>
            public void MergeFrom(DiagnosticCollection c)
            {
                // The counters are taken over from c's own counters rather than recounted from its
                // entries. c's Report text is not copied.
                errorCount += c.GetErrorCount();
                warningCount += c.GetWarningCount();
                AddRange(c);
            }

            /// <summary>
            /// Returns the error with the indicated number, counting errors only.
            /// </summary>
            /// <param name="index">The number of the error to return.</param>
            /// <returns>The error; NULL if there is no such error.</returns>
            public Diagnostic FindByIndex(int index)
            {
                // listIndex is the position in the whole list, while errorsPassed counts only the
                // errors passed so far. With levels [Warning, Error, Error], index 1 skips the
                // warning and the first error and returns the entry at position 2.
                int listIndex = 0;
                int errorsPassed = 0;
                foreach (Diagnostic x in this)
                {
                    // Non-error entries never match, so a negative index or an index at or above
                    // the error count returns null.
                    if (index == errorsPassed && x.Level == ExportFormats.Error)
                        return (base[listIndex]);

                    listIndex++;

                    if (x.Level == ExportFormats.Error)
                        errorsPassed++;
                }
                return (null);
            }

            /// <summary>
            /// Empties the error list.
            /// </summary>
            public void Reset()
            {
                // CurrentLine is cleared together with the entries, the report text and both
                // counters, so a reused collection starts from a blank state.
                CurrentLine = 0;
                base.Clear();
                Report = "";
                errorCount = 0;
                warningCount = 0;
            }

            /// <summary>
            /// Looks for a syntax error within the list.
            /// </summary>
            /// <param name="s">The text scripting command to look for.</param>
            /// <param name="start">The character index in the script text where the error is looked for.</param>
            /// <returns>The error object at the indicated location; NULL if no error at that location exists.</returns>
            public Diagnostic FindByNameAndOffset(string s, int start)
            {
                // The query is upper-cased but Name is compared case-sensitively, so only entries
                // stored with an upper-case Name can match.
                s = s.ToUpper();

                foreach (Diagnostic x in this)
                {
                    // The range check includes both ends. With Column 10 and LineCount 5, any
                    // start from 10 through 15 matches.
                    if (x.Name == s)
                        if ((start >= x.Column) && (start <= (x.Column + x.LineCount)))
                            return (x);
                }
                return (null);
            }

            /// <summary>
            /// Returns the number of Errors contained in the list.
            /// </summary>
            /// <returns>The number of errors.</returns>
            public int GetErrorCount()
            {
                return errorCount;
            }

            /// <summary>
            /// Returns the number of warnings contained in the list.
            /// </summary>
            /// <returns>The number of warnings.</returns>
            public int GetWarningCount()
            {
                return warningCount;
            }
        }

        /// <summary>
        /// Sorts by location name, then by column. HighlightList uses this order for its keys.
        /// </summary>
        public class HighlightInfo : IComparable // Contains highlighting info (highlighting for one single text)
        {
            /// <summary>
            /// Points to a block of the script (i.e. the location containing the command text).
            /// </summary>
            public SourceLocation Location;
            /// <summary>
            /// Describes what type of token is located in the script (i.e. this token is a comment).
            /// </summary>
            public HighlightKind Kind;
            /// <summary>
            /// Description text (optional), e.g. the description of the command.
            /// </summary>
            public string Label;
            /// <summary>
            /// An arbitrary object.
            /// </summary>
            public object Tag;									// Arbitrary object
            /// <summary>
            /// Initializes a new HighlightInfo object with the indicated parameters.
            /// </summary>
            /// <param name="Location">Points to a block of the script.</param>
            /// <param name="Type">Describes what type of token is located in the script (i.e. this token is a comment).</param>
            /// <param name="Desc">Description text.</param>
            /// <param name="Tag">An arbitrary object.</param>
            public HighlightInfo(SourceLocation Location, HighlightKind Type, string Desc, object Tag = null)
            {
                this.Location = Location;
                this.Kind = Type;
                this.Label = Desc;
                this.Tag = Tag;
            }
            /// <summary>
            /// Compares by Location.
            /// </summary>
            /// <param name="other">Another HighlightInfo object to compare with.</param>
            /// <returns>An interger indicating the sort order of the two involved objects.</returns>
            public int CompareTo(object other)
            {
                // SortedList compares keys through this method, so any key that is not a
                // HighlightInfo throws here.
                if (other is HighlightInfo)
                    return (CompareByLocation((HighlightInfo)other));
                else
                    throw new Exception("Object is not HighlightInfo");
            }
            /// <summary>
            /// Compares by the text of Location, then by its start.
            /// </summary>
            /// <param name="other">Another HighlightInfo object to compare with.</param>
            /// <returns>An interger indicating the sort order of the two involved objects.</returns>
            public int CompareByLocation(HighlightInfo other)
            {
                // Location must be non-null on both sides, or this comparison throws.
                int compare = Location.Name.CompareTo(other.Location.Name);

                if (compare != 0)
                    return (compare);

                // Kind, Label and Tag take no part in the comparison. Two highlights with the same
                // name and column are equal keys even if their kinds differ.
                return (Location.Column.CompareTo(other.Location.Column));
            }
        }

        /// <summary>
        /// Keys are HighlightInfo objects kept in CompareByLocation order. The stored value is
        /// always 0 and carries no meaning.
        /// </summary>
        public partial class HighlightList : SortedList
        {
            private int baseOffset;

            /// <summary>
            /// The stored value is later passed as the line argument of ResolveRange in
            /// AddHighlightAt. Until it is set it is 0.
            /// </summary>
            public void SetBaseOffset(int offset)
            {
                this.baseOffset = offset;
            }

            public void AddHighlight(SourceLocation Location, HighlightKind Type, string Desc)
            {
                HighlightInfo h = new HighlightInfo(Location, Type, Desc, null);
                // A highlight whose name and column equal an existing key is dropped. The first
                // one added keeps its kind and label.
                if (!ContainsKey(h))
                    Add(h, 0);
            }

            public void AddHighlight(SourceLocation Location, HighlightKind Type, string Desc, object Tag)
            {
                HighlightInfo h = new HighlightInfo(Location, Type, Desc, Tag);
                if (!ContainsKey(h))
                    Add(h, 0);
            }

            /// <summary>
            /// Resolves the base offset and the column into a location and adds a highlight there.
            /// </summary>
            /// <param name="col">The column index within the script to add this HighlightInfo.</param>
            /// <param name="map">The map used to resolve the location.</param>
            public void AddHighlightAt(int col, SourceMap map)
            {
                // Every highlight added here is of kind Error with an empty label.
                SourceLocation Location = map.ResolveRange(baseOffset, col);
                AddHighlight(Location, HighlightKind.Error, "");
            }

            /// <summary>
            /// Erases the contents of the syntax info grid.
            /// </summary>
            public void Reset()
            {
                base.Clear();
            }

            /// <summary>
            /// Returns HighlightInfo object in the indicated location.
            /// </summary>
            /// <param name="s">The text command to find.</param>
            /// <param name="start">The character offset where the command to be found will be located.</param>
            /// <returns>The HighlightInfo found; NULL if there is none.</returns>
            public HighlightInfo FindAt(string s, int start)
            {
                s = s.ToUpper();

                try
                {
                    // Entries come in key order: by name, then by column.
                    foreach (DictionaryEntry i in this)
                    {
                        HighlightInfo h = (HighlightInfo)i.Key;
                        // The upper-cased query is compared case-sensitively with the stored name,
                        // as in FindByNameAndOffset. The range check includes both ends.
                        if (h.Location.Name == s)
                            if ((start >= h.Location.Column) && (start <= (h.Location.Column + h.Location.LineCount)))
                            {
                                return (h);
                            }
                            else
                                if (h.Location.Column > start)
                                break;
                    }
                    return (null);
                }
                catch (Exception) // foreach might break (lead to an exception) if Highlight List is changed
                {
                    return (null);
                }
            }

            public HighlightInfo GetHighlightAt(int index)
            {
                // The index counts in sort order, not in insertion order. An index out of range
                // throws.
                return ((HighlightInfo)GetKey(index));
            }
        }

        /// <summary>
        /// Labels and descriptions by key.
        /// </summary>
        public class KeyRegistry<T> : IEnumerable
        {
            /// <summary>
            /// Both dictionaries always hold the same keys, because every AddLabel writes to both.
            /// </summary>
            private Dictionary<T, string> labels = new Dictionary<T, string>();
            private Dictionary<T, string> descriptions = new Dictionary<T, string>();

            public string this[T key]
            {
                get
                {
                    return labels[key];
                }
            }

            public void AddLabel(T key, string label)
            {
                // A duplicate key throws here before descriptions is touched, so the two
                // dictionaries stay in step.
                labels.Add(key, label);
                descriptions.Add(key, "");
            }

            public void AddLabel(T key, string label, string description)
            {
                labels.Add(key, label);
                descriptions.Add(key, description);
            }

            /// <summary>
            /// Returns label and description of the key; an empty string if the key is unknown.
            /// </summary>
            public string Describe(T key)
            {
                if (labels.ContainsKey(key))
                    return labels[key] + ": " + descriptions[key];

                return "";
            }

            public IEnumerator GetEnumerator()
            {
                // Enumerates KeyValuePair<T, string> entries of the labels only, not the
                // descriptions.
                return labels.GetEnumerator();
            }
        }

        /// <summary>
        /// Display names, source texts and categories of the keywords.
        /// </summary>
        public class HelpCatalog : IEnumerable
        {
            private Dictionary<Keyword, string> displayNames = new Dictionary<Keyword, string>();
            private Dictionary<Keyword, string> sourceTexts = new Dictionary<Keyword, string>();
            /// <summary>
            /// All three dictionaries hold the same keys. A duplicate key throws on displayNames
            /// before the others change.
            /// </summary>
            private Dictionary<Keyword, CommandCategory> kinds = new Dictionary<Keyword, CommandCategory>();

            public string this[Keyword key]
            {
                get
                {
                    return displayNames[key];
                }
            }

            public int Count
            {
                get
                {
                    return displayNames.Count;
                }
            }

            public string GetSourceText(Keyword key)
            {
                return sourceTexts[key];
            }

            public CommandCategory GetKind(Keyword key)
            {
                return kinds[key];
            }

            public void AddEntry(Keyword key, string displayName)
            {
                displayNames.Add(key, displayName);
                sourceTexts.Add(key, "");
                // Entries added without a category default to CommandCategory.Output.
                kinds.Add(key, CommandCategory.Output);
            }

            public void AddEntry(Keyword key, string sourceText, string displayName)
            {
                displayNames.Add(key, displayName);
                sourceTexts.Add(key, sourceText);
                kinds.Add(key, CommandCategory.Output);
            }

            public void AddEntry(Keyword key, string sourceText, CommandCategory kind, string displayName)
            {
                displayNames.Add(key, displayName);
                sourceTexts.Add(key, sourceText);
                kinds.Add(key, kind);
            }

            public IEnumerator GetEnumerator()
            {
                // Enumerates KeyValuePair<Keyword, string> entries of the display names only.
                return displayNames.GetEnumerator();
            }
        }

        /// <summary>
        /// A generic dictionary class that counts the lookups of each key.
        /// </summary>
        /// <typeparam name="K">The key data type.</typeparam>
        /// <typeparam name="V">The value data type.</typeparam>
        public class CountingDictionary<K, V> : Dictionary<K, V>
        {
            /// <summary>
            /// Only keys added through TryAddCounted get a hit count. A key added through the
            /// inherited Add or indexer has none, and TryGetValueCounted and GetCount then throw
            /// KeyNotFoundException for it.
            /// </summary>
            private Dictionary<K, int> hitCounts;

            /// <summary>
            /// Initializes a new instance of CountingDictionary.
            /// </summary>
            public CountingDictionary(IEqualityComparer<K> comparer)
                : base(comparer)
            {
                hitCounts = new Dictionary<K, int>(comparer);
            }

            /// <summary>
            /// Gets the value associated with the specified key. Increments hit count.
            /// </summary>
            /// <param name="key">The key whose value to get.</param>
            /// <param name="value">An out parameter returning the value associated with the specified key. 
            /// If the key is not found, it returns the default value for the value type.</param>
            /// <returns>True if the key was found.</returns>
            public bool TryGetValueCounted(K key, out V value)
            {
                // A missing key is not counted, and value becomes default(V).
                if (base.ContainsKey(key))
                    hitCounts[key]++;

                return (base.TryGetValue(key, out value));
            }

            /// <summary>
            /// Returns the number of hits for a given key.
            /// </summary>
            /// <param name="key">The key whose hits to return.</param>
            /// <returns>The number of hits.</returns>
            public int GetCount(K key)
            {
                // An unknown key reports 0 hits.
                if (base.ContainsKey(key))
                    return (hitCounts[key]);
                else
                    return (0);
            }

            /// <summary>
            /// Adds a new entry to the dictionary.
            /// </summary>
            /// <param name="key">The key to add.</param>
            /// <param name="value">The value to add.</param>
            /// <returns>False if the key already exists.</returns>
            public bool TryAddCounted(K key, V value)
            {
                if (base.ContainsKey(key))
                    return false;

                // The key goes into the dictionary first, then the counter is added at 0. Both
                // steps always happen together here.
                base.Add(key, value);
                hitCounts.Add(key, 0);
                return (true);
            }

            /// <summary>
            /// Returns a string listing the entries of the dictionary.
            /// </summary>
            /// <returns>String of keys and values (formatted with \t and \n).</returns>
            public string Dump()
            {
                string s = "";

                foreach (KeyValuePair<K, V> x in this)
                    s += x.Key + "\t" + x.Value + "\n";

                return (s);
            }
        }

        /// <summary>
        /// A sorted dictionary with string keys that counts the lookups of each key.
        /// </summary>
        /// <typeparam name="V">The value data type.</typeparam>
        public class CountingSortedDictionary<V> : SortedDictionary<string, V>
        {
            /// <summary>
            /// The counts use the same comparer as the entries, so a key that differs in text but
            /// that the comparer treats as equal, such as in case, reaches its entry's count.
            /// </summary>
            private SortedDictionary<string, int> hitCounts;

            /// <summary>
            /// Initializes a new instance of CountingSortedDictionary.
            /// </summary>
            public CountingSortedDictionary(IComparer<string> comparer)
                : base(comparer)
            {
                hitCounts = new SortedDictionary<string, int>(comparer);
            }

            /// <summary>
            /// Gets the value associated with the specified key. Increments hit count.
            /// </summary>
            /// <param name="key">The key whose value to get.</param>
            /// <param name="value">An out parameter returning the value associated with the specified key. 
            /// If the key is not found, it returns the default value for the value type.</param>
            /// <returns>True if the key was found.</returns>
            public bool TryGetValueCounted(string key, out V value)
            {
                // ContainsKey and the count lookup below use the same sorted comparer.
                if (ContainsKey(key))
                {
                    hitCounts[key]++;
                    value = base[key];
                    return true;
                }
                else
                {
                    value = default(V);
                    return false;
                }
            }

            /// <summary>
            /// Returns the number of hits for a given key.
            /// </summary>
            /// <param name="key">The key whose hits to return.</param>
            /// <returns>The number of hits.</returns>
            public int GetCount(string key)
            {
                // An unknown key reports 0 hits.
                if (ContainsKey(key))
                    return (hitCounts[key]);
                else
                    return (0);
            }

            /// <summary>
            /// Adds a new entry to the dictionary.
            /// </summary>
            /// <param name="key">The key to add.</param>
            /// <param name="value">The value to add.</param>
            /// <returns>False if the key already exists.</returns>
            public bool TryAddCounted(string key, V value)
            {
                if (ContainsKey(key))
                    return false;

                // The key goes into the dictionary first, then the counter is added at 0.
                base.Add(key, value);
                hitCounts.Add(key, 0);
                return (true);
            }

            /// <summary>
            /// Returns a string listing the entries of the dictionary.
            /// </summary>
            /// <returns>String of keys and values (formatted with \t and \n).</returns>
            public string Dump()
            {
                string s = "";

                // Rows come in the comparer's key order, one "key\tvalue" line each.
                foreach (KeyValuePair<string, V> x in this)
                    s += x.Key + "\t" + x.Value + "\n";

                return (s);
            }
        }

        public partial class Latch
        {
            private bool signaled;

            /// <summary>
            /// Only sets the flag. Nothing here resets it or waits on it.
            /// </summary>
            public void RequestStop()
            {
                signaled = true;
            }
        }
    }
}
