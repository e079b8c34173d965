using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace App { internal partial class Language {

public partial class BoxState
{
    /*-------------------------------------------------------------------+
    |  Generate string that displays the sizes of the output files       |
    *--------------------------------------------------------------------*/
    public string DescribeFileSize()
    {
        if (dataStructures == null) { return ""; }
        string s;
        // Below 1,000,000 bytes the size shows as whole kB using integer division, so 999,999
        // shows as "999 kB". Above that it shows as MB with one decimal, so 2,500,000 shows as
        // "2.5 MB".
        if (dataStructures.WriteFileSize < 1000000) { s = "file size " + (dataStructures.WriteFileSize / 1000).ToString() + " kB"; }
        else { s = "file size " + ((double)dataStructures.WriteFileSize / 1000000.0).ToString("F1") + " MB"; }
        if (rawDataStructures != null && rawDataStructures.IsOpenForWriting())
        {
            if (rawDataStructures.WriteFileSize < 1000000) { s += ", raw file size " + (rawDataStructures.WriteFileSize / 1000).ToString() + " kB"; }
            else { s += ", raw file size " + ((double)rawDataStructures.WriteFileSize / 1000000.0).ToString("F1") + " MB"; }
        }
        // Only the first native file is checked for being open. Files must hold at least one
        // element, or indexing it throws.
        if (Files != null && Files[0].IsOpenForWriting())
        {
            s  += ", native file size";
            int i;
            for (i = 0; i < Files.Length; i++)
            {
                // Native files are numbered from 1 in the text.
                if (Files[i].WriteFileSize < 1000000) { s += " (" +  ( i + 1 ).ToString() + ") " + (Files[i].WriteFileSize / 1000).ToString() + " kB"; }
                else { s += " (" + ( i + 1 ).ToString() + ") " + ((double)Files[i].WriteFileSize / 1000000.0).ToString("F1") + " MB"; }
            }
        }
        return s;
    }

    /*-------------------------------------------------------------------+
    | Change the output files and streams (e.g. during a recording)      |
    *--------------------------------------------------------------------*/
    public void FinishExport(bool writeSummary)
    {
        // Close the current files
        FlushLog();
        Log.Close();
        BackupLog.Close();
        // Each close step swallows its own exception. A failure in one file still lets the others
        // close, the summary be written and the outputs be cleared.
        try { dataStructures.ReWriteHeaderForCurrentlyOpenFile(true, null); }
        catch { }
        try
        {
            if (rawDataStructures != null)
            {
                rawDataStructures.ReWriteHeaderForCurrentlyOpenFile(true, null);
            }
        }
        catch { }

        try
        {
            if (Files != null)
            {
                foreach (var v in Files)
                {
                    v.CloseForWriting();
                }
            }
        }
        catch { }

        // If requested, write to the MPC file
        { var mpcFileWithTimestamp = new LogFile("");
            // Totals are written before the value lists. Each block is separated by a blank line
            // and each line ends in CRLF.
            if (writeSummary)
            {
                try
                {
                    mpcFileWithTimestamp.OpenDailyFile();    // Open the file for appending
                    mpcFileWithTimestamp.Write("\r\n\r\n");
                    mpcFileWithTimestamp.Write("Date:\t" + System.DateTime.Now.ToShortDateString() + "\r\n");
                    mpcFileWithTimestamp.Write("Time:\t" + System.DateTime.Now.ToShortTimeString() + "\r\n");
                    mpcFileWithTimestamp.Write("Subject:\t" + StationName + "\r\n");
                    mpcFileWithTimestamp.Write("Chamber:\t" + ThisBoxID + "\r\n");
                    mpcFileWithTimestamp.Write("\r\n");
                    foreach (KeyValuePair<string, decimal> kvp in Totals)
                    {
                        mpcFileWithTimestamp.Write(kvp.Key.ToString() + ":\t" + kvp.Value.ToString() + "\r\n");
                    }
                    mpcFileWithTimestamp.Write("\r\n");
                    foreach (KeyValuePair<string, List<ArrayCell>> kvp in Samples)
                    {
                        mpcFileWithTimestamp.Write(kvp.Key + ":\r\n");
                        List<ArrayCell> lst = kvp.Value;
                        for (int i = 0; i < lst.Count; i++)
                        {
                            // A row of values ends either at the last cell or at any cell equal to
                            // the end-of-list marker -987.987. That cell is written without an index
                            // and followed by a blank line, but the loop goes on with any cells after it.
                            bool isLast = i == lst.Count - 1 || lst[i] == new ArrayCell(-987.987m);
                            if (!isLast)
                            {
                                // An index label starts every group of five values, so the rows
                                // begin "0:", "5:", "10:" and so on. The row then holds cells i to
                                // i+4.
                                if (i % 5 == 0) { mpcFileWithTimestamp.Write(i.ToString() + ":\t"); }
                                // Each value is right-aligned in 13 characters with three decimals
                                // and group separators from the current culture. For example, 1536
                                // prints as "1,536.000".
                                mpcFileWithTimestamp.Write(String.Format("{0,13:N3}", lst[i]));    // e.g. 1536	     32.000
                                if (i % 5 == 4) { mpcFileWithTimestamp.Write("\r\n"); }
                                else { mpcFileWithTimestamp.Write("\t"); }
                            }
                            else
                            {
                                mpcFileWithTimestamp.Write(String.Format("{0,13:N3}", lst[i]) + "\r\n\r\n");
                            }
                        }
                    }
                    mpcFileWithTimestamp.Close();
                }
                catch (Exception e)
                {
                    // A failed summary write only shows a message. The outputs are still cleared
                    // and the box is still marked not running.
                    System.Windows.Forms.MessageBox.Show("Error \"" + e.Message + "\" while writing MPC file");
                }
            }

            // Clear the virtual output lines of this box
            if (Devices != null)
            {
                // Box IDs are offset by FirstBoxId to give the zero-based slot in the shared
                // virtual outputs.
                Devices.VirtualOutputsForAllBoxes.ClearAll(ThisBoxID - ProgramPreferences.FirstBoxId);
                // The cleared state only reaches the hardware after this write.
                Devices.WriteVirtualLinesToHardware();
            }

            // Set last, after files are closed and the outputs are cleared.
            IsRunning = false;
        }
    }

    // Point in time collection
    public void WriteRawData(long timestamp, short x, short y)
    {
        // Samples that arrive while not recording are dropped, not buffered.
        if (!videoRecording) { return; }

        // Add the data to the collector
        Summary.TryRecord(timestamp, x, y);

        // If enough data points were added - write them out to the file
        if (Summary.HasBuckets()) { WriteContinuousRecords(); }
    }

    private bool WriteContinuousRecords()
    {
        // Get the data structure
        ClassLibraryShared.DataStructuresBase primaryFile = GetPrimaryFile();
        ClassLibraryShared.DataStructuresBase secondaryFile = GetSecondaryFile();

        // Get the next batch to write
        short[] xValues = null, yValues = null;
        long bucketStart = 0;
        int sampleCount = 0;
        // Drains every completed bucket, not only one, so the queue is empty after each call.
        while (Summary.TryDequeue(ref bucketStart, ref xValues, ref yValues, ref sampleCount))
        {
            // Write out the data to the file
            primaryFile.WriteContinuousRawData((short)(spikeVideoChannelOffset + 1), bucketStart, xValues, sampleCount, (short)0, ClassLibraryShared.DataStructuresBase.MAX_SLOW_BLOCK_SAMPLES);
            primaryFile.WriteContinuousRawData((short)(spikeVideoChannelOffset + 2), bucketStart, yValues, sampleCount, (short)0, ClassLibraryShared.DataStructuresBase.MAX_SLOW_BLOCK_SAMPLES);

            if (secondaryFile != null)
            {
                secondaryFile.WriteContinuousRawData((short)(rawVideoChannelOffset + 1), bucketStart, xValues, sampleCount, (short)0, ClassLibraryShared.DataStructuresBase.MAX_SLOW_BLOCK_SAMPLES);
                secondaryFile.WriteContinuousRawData((short)(rawVideoChannelOffset + 2), bucketStart, yValues, sampleCount, (short)0, ClassLibraryShared.DataStructuresBase.MAX_SLOW_BLOCK_SAMPLES);
            }
        }

        return true;
    }

    // Returns the data file for writing; null if file not open
    public ClassLibraryShared.DataStructuresBase GetPrimaryFile()
    {
        return dataStructures;
    }

    public ClassLibraryShared.DataStructuresBase GetSecondaryFile()
    {
        return rawDataStructures;
    }

    public void ResetSampleCount()
    {
        ElapsedTicks = 0;
    }

    public void SetLabel(int index, string text)
    {
        Timers.Add3(index, text, Store);
    }
    
    public void SetLabel(int row, int column, string text)
    {
        Timers.Add4(row, column, text, Store);
    }

    public void SetTitle(int row, int column, string text)
    {
        Timers.ReportError(row, column, text, Store);
    }
   
    public void SetLabel(SourceLocation location, string text)
    {
        Timers.AppendEntry(location, text, Store, ExportFormats.Error);
    }

    public void SetTitle(SourceLocation location, string message)
    {
        Timers.AppendEntry(location, message, Store, ExportFormats.Warning);
    }

    public bool RegisterKey(string key)
    {
        // Keys are stored upper-cased. Because Totals also ignores case, "rate" and "RATE" count
        // as the same key and the second one returns false.
        key = key.ToUpper(); // Upper case makes the keys easier to find in the files

        if (Totals.ContainsKey(key))
        {
            return false;
        }
        Totals.TryAddCounted(key, 0.0m);    // Default value is zero
        return true;
    }
    public void InitializeCollections()
    {
        // Both lookups ignore case, matching how keys are registered.
        Totals = new CountingSortedDictionary<decimal>(StringComparer.OrdinalIgnoreCase);
        Samples = new CountingDictionary<string, List<ArrayCell>>(StringComparer.OrdinalIgnoreCase);
        Labels = new OrderedDictionary();
        Timers = new DiagnosticCollection();
        Triggers = new HighlightList();
        Store = new SourceMap();
    }

    public void ClearChannelStates()
    {
        // Inputs and Outputs must each hold at least DefaultBufferLength entries.
        for (int i = 0; i < ProgramPreferences.DefaultBufferLength; i++)
        {
            Inputs[i].Advance();
            Outputs[i].Advance();
        }
    }
    private void RefreshHeader()
    {
        // Update the file names, etc.
        FlushLog();
    }
    
    
    // Class for a file that can be written in assembly output
    public class LogFile
    {
        // File name and directory
        private string extension;       // File name extension 
        public string FilePath;

        // Output writer
        private System.IO.TextWriter writer;       // Actual stream

        // File constructor for writing
        public LogFile(string extension)
        {
            this.extension = extension;
        }

        // Open the MPC file in append
        public bool OpenDailyFile()
        {
            // Get the file name
            System.DateTime now = System.DateTime.Now;
            // The name is "!" followed by year, two-digit month and two-digit day, with no
            // extension. It is relative to the working directory, so every session on the same day
            // appends to one file.
            string file_name = ("!" + now.Year.ToString() + "-" + now.Month.ToString("00") + "-" + now.Day.ToString("00"));

            // Try to open the file
            try
            {
                // Append creates the file if it is missing. FileShare.Read lets other programs
                // read the summary while it is open.
                System.IO.FileStream wstream = new System.IO.FileStream(file_name, System.IO.FileMode.Append,
                    System.IO.FileAccess.Write, System.IO.FileShare.Read);
                writer = new System.IO.StreamWriter(wstream);
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show("Error \"" + e.Message + "\" encountered while opening/creating file " + FilePath + " to append to");
                writer = null;
                return false;
            }
            return writer != null;
        }

        // Open a file for writing
        public bool OpenNewFile(string path)
        {
            if (path == null || path.Length == 0) { path = FilePath; }

            // Add underscores until we find a free file name
            string baseName = System.IO.Path.GetFileNameWithoutExtension(path);
            // Each candidate name is the bare file name plus underscores and the extension,
            // in the original directory. For example, if "run.txt" exists, the next try is
            // "run_" followed by the extension.
            while (System.IO.File.Exists(path))
            {
                baseName += "_";
                path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), baseName + extension);
            }

            // Close the old stream if there is one
            if (writer != null) { writer.Close(); }

            // Open the file
            try
            {
                // FileMode.Create would truncate an existing file. The loop above only reaches
                // this line with a name that did not exist when it was checked.
                System.IO.FileStream wstream = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
                writer = new System.IO.StreamWriter(wstream);
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show("Error \"" + e.Message + "\" encountered while opening file " + FilePath + " for writing");
                writer = null;
                return false;
            }
            return writer != null;
        }

        // Puts a string into the file
        public void Write(string text)
        {
            if (writer != null) { writer.Write(text); }
        }

        // Puts a string on a new line, opening the file if needed
        public void WriteOnNewLine(string text, int column)
        {
            // With no open writer, the file opens at FilePath. If that fails, the text is silently
            // skipped.
            if (writer == null) { OpenNewFile(""); }
            if (writer != null)
            {
                writer.Write("\r\n");
                writer.Write(text);
            }
        }

        // Write some numbers
        public bool WriteValues(long timestamp, double[] values, int start, int count)
        {
            if (writer == null) { return false; }
            // The count is clamped to what remains after start. For example, 10 values with start
            // 8 and count 5 write only 2.
            if (count > values.Length - start)
            {
                count = values.Length - start;
            }
            int i;
            for (i = 0; i < count; i++)
            {
                // Every value is preceded by a tab, and no line break is added.
                writer.Write("\t" + values[start + i].ToString());
            }
            return true;
        }

        // Pushes what is buffered to disk; the tick calls it now and then while a session runs
        public void Compact()
        {
            if (writer != null) { writer.Flush(); }
        }

        // Flush out the data
        public void Flush3()
        {
            // Unlike Write, this needs an open writer and throws when none is open.
            writer.Flush();
            return;
        }

        // Close a file
        public void Close()
        {
            if (writer != null)
            {
                // Flushing before closing makes sure buffered text reaches the file. Clearing the
                // writer makes a second Close do nothing.
                writer.Flush();
                writer.Close();
                writer = null;
            }
        }
    }
}
public partial class Statement
{
    private Keyword keyword;
    private List<Expression> arguments;
    /// <summary>
    /// Constructors without names leave this null, and so do some without arguments, so readers
    /// must check before using them.
    /// </summary>
    private List<String> names; // Can be null
    public SourceLocation Location;

    public Statement(Keyword keyword, SourceLocation location)
    {
        this.keyword = keyword;
        names = null;
        arguments = null;
        Location = location;
    }
    public Statement(Keyword keyword, String name, SourceLocation location)
    {
        this.keyword = keyword;
        names = new List<String>(1);
        names.Add(name);
        Location = location;
    }
    public Statement(Keyword keyword, List<String> names, List<Expression> arguments, SourceLocation location)
    {
        this.keyword = keyword;
        this.names = names;
        this.arguments = arguments;
        Location = location;
    }
    public Statement(Keyword keyword, Expression argument, SourceLocation location)
    {
        this.keyword = keyword;
        arguments = new List<Expression>();
        arguments.Add(argument);
        Location = location;
    }
    public Statement(Keyword keyword, List<String> names, SourceLocation location)
    {
        this.keyword = keyword;
        this.names = names;
        Location = location;
    }
    public Statement(Keyword keyword, List<Expression> arguments, SourceLocation location)
    {
        this.keyword = keyword;
        this.arguments = arguments;
        Location = location;
    }
    public Statement(Keyword keyword, String name, Expression argument, SourceLocation location)
    {
        this.keyword = keyword;
        names = new List<String>(1);
        arguments = new List<Expression>();
        names.Add(name);
        arguments.Add(argument);
        Location = location;
    }
    public Statement(Keyword keyword, String name, List<ArrayCell> values, SourceLocation location)
    {
        this.keyword = keyword;
        names = new List<String>(1);
        names.Add(name);
        arguments = new List<Expression>();
        // Each array value becomes a constant expression that carries the statement's own
        // location.
        foreach (ArrayCell cell in values)
        {
            arguments.Add(new Expression(cell.Value, location));
        }
        Location = location;
    }

}
    } }
