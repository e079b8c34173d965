/*
 * Holds the per-box running state of a script and the Language helpers that stop, finish and reset
 * it. Language methods act on CurrentState under Logger.SyncRoot, ask InputHandler to process
 * pending instructions, and on termination write a closing record to the box log, the output box
 * and the main log. BoxState keeps the box identity, recording flags, latches, counters and sample
 * series. Log text goes to the box's log file at once and is also buffered until FlushLog moves it
 * into the GUI output box. SaveSession writes the totals and sample series to a tab-separated data
 * file.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;
using ClassLibraryShared;
using MiteVex;

namespace App
{
    internal partial class Language
    {
        /// <summary>
        /// Only the primary latch is asked to stop; the lock keeps this in step with other code
        /// that holds Logger.SyncRoot.
        /// </summary>
        public void ClearPrimary()
        {
            lock (Logger.SyncRoot)
            {
                CurrentState.Primary.RequestStop();
            }
        }

        /// <summary>
        /// The primary latch is consumed rather than stopped, and the secondary latch is asked to
        /// stop, both inside one lock so other holders of Logger.SyncRoot see the two changes
        /// together.
        /// </summary>
        public void ClearAll()
        {
            lock (Logger.SyncRoot)
            {
                CurrentState.Primary.TryConsume();
                CurrentState.Secondary.RequestStop();
            }
        }
        /// <summary>
        /// Write an error message in several places when script terminates
        /// </summary>
        public void TerminateScript()
        {
            // The same text goes to the box log, the GUI output box and the main log; the box copy
            // gets two extra leading newlines.
            string terminationMessage = Logger.Timestamp() + ": ====== Script terminated in box " + CurrentState.ThisBoxID + ", elapsed time is " + Clock.FormatElapsed(CurrentState.ThisBoxIndex, true) + " ======\n\n";

            CurrentState.Log2("\n\n" + terminationMessage);
            // Flushing here pushes the termination text into the output box before the input state
            // sets are reset.
            CurrentState.FlushLog();
            Logger.WriteMain(terminationMessage); //Log to super output
            InputHandler.ResetAllStateSets();
            // The flag passed on is whether any instructions are still queued in InputHandler.
            CurrentState.FinishExport(InputHandler.Instructions.Count > 0);

            if (Logger.ResetBoxNamesOnStop)
                NeuroLibNative.ResetBoxNames(CurrentState.ThisBoxIndex);
        }

        public bool TryProcessPending(ref string errorMessage)
        {
            // With no input handler there is nothing to process, so this counts as success and
            // errorMessage is left untouched.
            if (InputHandler == null)
                return true;

            return InputHandler.ProcessInstructions(CurrentState, ref errorMessage);
        }

        /// <summary>
        /// Helper method to put everything back into its default origina state for pre-run and post-run administration
        /// </summary>
        public void Initialize()
        {
            CurrentState.InitializeCollections();
        }

        public partial class BoxState
        {
            public bool echoToConsole = true;
            protected string FileExtension = "";
            private StringBuilder pendingText = new StringBuilder();
            public FTDevices Devices;
            private int spikeVideoChannelOffset;
            private int rawVideoChannelOffset;
            private BoxID thisBoxId;
            private int thisBoxIndex;
            /// <summary>
            /// ID of this box
            /// </summary>
            public BoxID ThisBoxID
            {
                get { return thisBoxId; }
                private set { thisBoxId = value; }
            }
            /// <summary>
            /// Index of this box
            /// </summary>
            public int ThisBoxIndex
            {
                get { return thisBoxIndex; }
                private set { thisBoxIndex = value; }
            }
            private DataStructuresBase dataStructures, rawDataStructures;
            public FileBase[] Files;

            /// <summary>
            /// Strings for file naming
            /// </summary>
            public string DataFileName;
            public string Notes, Location;
            public string[] NativeFileNames = new string[2];
            public string StationName;
            public string Operator;
            public LogFile Log = new LogFile(".txt"), BackupLog = new LogFile(".txt");
            public int ChannelCount;
            /// <summary>
            /// Flag for recording ephys
            /// </summary>
            private bool ephysRecording, videoRecording, running;
            /// <summary>
            /// The setters of both recording flags throw while IsRunning is true, so they must be
            /// chosen before a run starts.
            /// </summary>
            public bool EphysRecording
            {
                get { return ephysRecording; }
                set
                {
                    if (IsRunning)
                        throw new Exception("Can't change ephys recording flag while running");
                    ephysRecording = value;
                }
            }
            /// <summary>
            /// Flag for recording video tracks
            /// </summary>
            public bool VideoRecording
            {
                get { return videoRecording; }
                set
                {
                    if (IsRunning)
                        throw new Exception("Can't change video track recording flag while running");
                    videoRecording = value;
                }
            }
            /// <summary>
            /// Flag for when script is running
            /// </summary>
            public bool IsRunning
            {
                get { return running; }
                set
                {
                    lock (Logger.SyncRoot) //script indicator update needs to be atomic
                    {
                        // ChannelHub is told only on a real change, so setting the same value
                        // twice sends no second update.
                        if (running != value)
                        {
                            running = value;

                            ChannelHub.SetScriptRunning(value, ThisBoxIndex);
                        }
                    }
                }
            }
            public string[] channelNames = new string[64];
            public decimal[] channelValues = new decimal[64];
            public bool[] channelStates = new bool[64];
            public Latch Primary = new Latch(), Secondary = new Latch();
            /// <summary>
            /// Event list for saving
            /// </summary>
            public CountingSortedDictionary<decimal> Totals;
            /// <summary>
            /// Variable for timing stuff
            /// </summary>
            public long ElapsedTicks;
            public ClassLibraryShared.EventNameListClass EventNames = new ClassLibraryShared.EventNameListClass();
            /// <summary>
            /// Time series
            /// </summary>
            public CountingDictionary<string, List<ArrayCell>> Samples;
            public OrderedDictionary Labels;
            public bool Enabled, Verbose, Trace, Paused, Dirty;
            public FlipFlop[] Inputs, Outputs;
            public SlidingWindowCounter Summary;
            public DiagnosticCollection Timers;
            public HighlightList Triggers;
            public SourceMap Store;

            /// <summary>
            /// Reference to the main GUI window's out box
            /// </summary>
            private RichTextBox outputBox;

            /// <summary>
            /// Constructor
            /// </summary>
            public BoxState()
            {
                // Collections are built first so that ResetSampleCount has them to work on.
                InitializeCollections();

                ResetSampleCount();

                // Input and output buffers are sized from the program preferences, while the
                // channel arrays are fixed at 64 entries.
                Inputs = new FlipFlop[ProgramPreferences.DefaultBufferLength];
                Outputs = new FlipFlop[ProgramPreferences.DefaultBufferLength];
                Summary = new SlidingWindowCounter();

                channelNames = new string[64];
                channelValues = new decimal[64];
                channelStates = new bool[64];
            }
            /// <summary>
            /// Set the script state up 
            /// </summary>
            /// <param name="passDev"></param>
            /// <param name="id"></param>
            /// <param name="boxId"></param>
            /// <param name="passOut"></param>
            public void Configure(FTDevices passDev, int id, BoxID boxId, RichTextBox passOut)
            {
                // This must run before FlushLog is called with buffered text, because outputBox is
                // only assigned here.
                Devices = passDev;
                ThisBoxID = boxId;
                ThisBoxIndex = id;
                outputBox = passOut;
            }
            /// <summary>
            /// For polling virtual inputs
            /// </summary>
            /// <param name="box"></param>
            public void ApplyVirtualInputs(int box)
            {
                // Without devices there are no virtual inputs to poll, so no events are recorded.
                if (Devices == null)
                    return;

                for (int i = 0; i < Devices.VirtualInputsForAllBoxes.GetNumLines(box); i++)
                {
                    // The else-if means that when both an on and an off toggle are reported for a
                    // line, only the on event is recorded.
                    if (Devices.VirtualInputsForAllBoxes.GetToggleOn(box, i + 1))
                    {
                        RecordEvent((short)(150 + i), (long)Clock.GetTicks(box));
                    }
                    else if (Devices.VirtualInputsForAllBoxes.GetToggleOff(box, i + 1))
                    {
                        RecordEvent((short)(200 + i), (long)Clock.GetTicks(box));
                    }
                }
            }
            /// <summary>
            /// Save behavioral data to file
            /// </summary>
            /// <returns></returns>
            public bool SaveSession(string fileName, string programName)
            {
                try
                {
                    // An existing file is never overwritten: the name gets an underscore and a
                    // .dat extension until it is free, so run.dat becomes run_.dat and then
                    // run__.dat, and any other extension is replaced by .dat.
                    while (File.Exists(fileName))
                    {
                        string baseName = Path.GetFileNameWithoutExtension(fileName);
                        string directory = Path.GetDirectoryName(fileName) ?? "";
                        fileName = Path.Combine(directory, baseName + "_.dat");
                    }
                    StreamWriter writer = new StreamWriter(File.Open(fileName, FileMode.OpenOrCreate));
                    // One timestamp serves both the Date and End Time header lines, so they always
                    // agree.
                    DateTime now = DateTime.Now;
                    writer.WriteLine("Date:\t" + now.Year + "/" +
                        now.Month.ToString("D2") + "/" + now.Day.ToString("D2"));
                    writer.WriteLine("Subject:\t" + StationName);
                    writer.WriteLine("Box:\t" + ThisBoxID.ToString());
                    writer.WriteLine("End Time:\t" + now.Hour.ToString("D2") + ":" +
                        now.Minute.ToString("D2") + ":" + now.Second.ToString("D2"));
                    writer.WriteLine("MSN:\t" + programName);
                    writer.WriteLine("");

                    // Totals come first as one key and value pair per line, before any sample
                    // series.
                    foreach (KeyValuePair<string, decimal> entry in Totals)
                    {
                        writer.Write(entry.Key + ":\t" + entry.Value + "\r\n");
                    }

                    // Each series is written under its key in rows of five tab-separated values;
                    // an empty series writes only its key line.
                    foreach (KeyValuePair<string, List<ArrayCell>> series in Samples)
                    {
                        List<ArrayCell> values = series.Value;
                        writer.Write(series.Key + ":\n");

                        for (int i = 0; i < values.Count; i++)
                        {
                            if (i % 5 == 0)
                                writer.Write("\t");

                            writer.Write(values[i].Value);

                            // A series ends early at the sentinel value -987.987, which is itself
                            // written, or at its last element; either way two line breaks close
                            // the block.
                            if (values[i].Value == -987.987m || i == values.Count - 1)
                            {
                                writer.Write("\r\n\r\n");
                                break;
                            }
                            else if (i % 5 == 4)
                                writer.Write("\r\n");
                            else
                                writer.Write("\t");
                        }
                    }

                    writer.Write("\r\n");
                    writer.Close();
                }
                catch (Exception e)
                {

                    // Any failure while opening or writing is shown to the user and reported as
                    // false instead of being thrown.
                    MessageBox.Show("Error " + e.Message + " opening or writing to file " + fileName + " for writing");
                    return false; // Failed
                }

                return true; //Success
            }
            /// <summary>
            /// Log function that writes a timestamped message
            /// </summary>
            /// <param name="message">String to be written</param>
            public void LogLine(string message)
            {
                // Each line starts on a new line with a timestamp; the log file gets newlines
                // converted to CRLF, while the buffer keeps the text as built here.
                message = "\r\n" + Logger.Timestamp() + ": " + message;
                Log.Write(message.Replace("\n", "\r\n"));
                // The buffered copy only reaches the output box at the next FlushLog.
                pendingText.Append(message);
            }
            /// <summary>
            /// Log function to log messages to the GUI output box
            /// </summary>
            /// <param name="message">String to be written</param>
            public void Log2(string message, bool flush = false)
            {
                // Unlike LogLine, no timestamp or leading newline is added, and the file log is
                // flushed only when asked.
                Log.Write(message.Replace("\n", "\r\n"));
                if (flush)
                    Log.Flush3(); 
                pendingText.Append(message);
            }

            public void FlushLog()
            {
                // An empty buffer makes the call a no-op, even off the UI thread.
                if (pendingText.Length == 0)
                    return;

                // From a non-UI thread the work is handed to RefreshHeader on the UI thread and
                // this call returns with the buffer unchanged.
                if (outputBox.InvokeRequired)
                {
                    outputBox.BeginInvoke(new Action(RefreshHeader));
                    return;
                }

                // Once the box holds over 500000 characters the first 250000 are dropped before
                // the new text is added, which bounds how much text it keeps.
                if (outputBox.Text.Length > 500000)
                {
                    outputBox.Text = outputBox.Text.Substring(250000) + pendingText.ToString();
                }
                else
                {
                    outputBox.AppendText(pendingText.ToString());
                }

                // The buffer is cleared only after its text has been placed in the box, so nothing
                // is lost on the early returns above.
                pendingText.Clear();

                outputBox.ScrollToCaret();
                GalmevanLibrary.Tools.ScrollToBottom(outputBox);
            }
        }
    }
}
