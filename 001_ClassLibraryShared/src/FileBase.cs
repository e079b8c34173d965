/*
 * Wraps one file for binary reading and one for binary writing: it opens, tracks, writes to and
 * closes them. Reading goes through fs and br; OpenForWriting makes its own FileStream, held only
 * inside bw, so the two sides are opened and closed apart. Write-side methods lock on the
 * instance, so they can share bw and WriteFileSize across threads. A flag separates the header
 * phase from the data phase: it is cleared on open and set by the caller or by
 * SignalHeadersFinished. ReadString is a static helper for fixed-width, zero-padded text fields.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Text;

namespace ClassLibraryShared
{
    public class FileBase
    {
        protected string currentWriteFilename = "";
        public string CurrentReadFilename { get; protected set; }

        protected long dataStart;
        /// <summary>
        /// Bytes passed to WriteBinary since the last OpenForWriting; reset to zero on open and on
        /// CloseForWriting.
        /// </summary>
        public long WriteFileSize = 0;

        protected BinaryReader br = null;
        protected BinaryWriter bw = null;
        protected FileStream fs = null;

        /// <summary>
        /// Cleared on each OpenForWriting and CloseForWriting; WriteBinary does not read it, so the
        /// gating is up to whatever checks it.
        /// </summary>
        public bool allowDataWriting { get; private set; }
        public void SignalHeadersFinished()
        {
            allowDataWriting = true;
        }

        public bool IsOpenForWriting()
        {
            // Same lock as the other write methods, so bw cannot be closed or swapped while it is
            // being checked.
            lock (this) 
            {
                try
                {
                    if (null == bw)
                        return false;
                    else
                        return bw.BaseStream.CanWrite;
                }
                catch (Exception ex)
                {
                    // Any exception from reaching the underlying stream is reported as not
                    // writable.
                    return false;
                }
            }
        }

        public bool IsOpenForReading()
        {
            return fs != null && br != null;
        }

        public bool OpenForReading(string filename)
        {
            try
            {
                // FileShare.ReadWrite lets another process keep writing the file while it is read
                // here.
                fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening file " + filename + ": " + ex.Message + "\n");
                // Both handles are cleared on failure, so IsOpenForReading returns false.
                fs = null;
                br = null;
                return false;
            }

            CurrentReadFilename = filename;
            // CurrentReadFilename is set only after the stream opens, so a failed open keeps the
            // previous name for GetFileSize.
            br = new BinaryReader(fs);
            return true;
        }

        public long GetFileSize()
        {
            // Returns -1 when no file was ever opened for reading or the file is gone; otherwise
            // the current length on disk, which may grow if another writer is active.
            if (CurrentReadFilename == null || CurrentReadFilename == "")
                return -1;
            if (!File.Exists(CurrentReadFilename))
                return -1;
            System.IO.FileInfo fi = new System.IO.FileInfo(CurrentReadFilename);
            return fi.Length;
        }

        /// <summary>
        /// Releases only the read side; a writer opened with OpenForWriting stays open.
        /// </summary>
        public virtual void CloseFile()
        {
            if (fs != null)
            {
                fs.Close();
                fs.Dispose();
                fs = null;
            }
            if (br != null)
            {
                br.Close();
                br = null;
            }
        }

        public bool OpenForWriting(string filepath, bool immediatelyAllowDataWriting, bool autoGenerateUniqueFilename)
        {
            lock (this)
            {
                allowDataWriting = false;

                // If there's an existing file we want to open, make a new filename for this NEV
                string directory = Path.GetDirectoryName(filepath);
                string dotless_nevname = Path.Combine(directory, Path.GetFileNameWithoutExtension(filepath));
                string nevExtension = Path.GetExtension(filepath);
                // With auto-naming on, underscores are added until the name is free, e.g. rec.nev
                // exists, then rec_.nev, then rec__.nev. With it off, FileMode.Create below
                // overwrites the existing file.
                while (File.Exists(filepath) && (autoGenerateUniqueFilename != false))
                {
                    dotless_nevname += "_";
                    filepath = dotless_nevname + nevExtension;
                }

                // A writer left open from before is closed first, so only one write file is held
                // at a time.
                if (null != bw)
                {
                    bw.Close();
                    bw = null;
                }

                try
                {
                    // FileShare.Read lets readers, such as OpenForReading, open the file while it
                    // is being written.
                    FileStream fileStream = new FileStream(filepath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);

                    bw = new BinaryWriter(fileStream);
                    // On success the flag takes the caller's choice; otherwise it stays false from
                    // the start of the method.
                    allowDataWriting = immediatelyAllowDataWriting;
                }
                catch (Exception exc)
                {
                    MessageBox.Show("Error \"" + exc.Message + "\" encountered while opening file " + filepath + " for writing");
                    return false;
                }

                WriteFileSize = 0;
                currentWriteFilename = filepath;
                return (bw != null);
            }
        }

        public bool WriteBinary(byte[] buf)
        {
            lock (this)
            {
                if (bw == null)
                    return false;

                try
                {
                    bw.Write(buf);
                    // Counts only completed writes; if Write throws, the size is left unchanged
                    // and false is returned.
                    WriteFileSize += buf.Length;
                    return true;
                }
                catch (Exception ex)
                {
                    return false;
                }
            }
        }

        public void CloseForWriting()
        {
            lock (this)
            {
                if (bw != null)
                {
                    try
                    {
                        // The inner catch reports the error, and the finally still resets the
                        // state, so a failed close still leaves the object ready for a new
                        // OpenForWriting.
                        try
                        {
                            bw.Flush();
                            bw.Close();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Error " + ex.Message + " trying to close file " + currentWriteFilename);
                        }
                    }
                    finally
                    {
                        bw = null;
                        WriteFileSize = 0;
                        allowDataWriting = false;
                    }
                }
            }
        }

        public void Flush()
        {
            lock (this)
            {
                if (bw != null)
                {
                    bw.Flush();
                }
            }
        }

        public void Delete()
        {
            try
            {
                lock (this)
                {
                    // CloseForWriting takes the same lock again, which is allowed because Monitor
                    // locks are re-entrant for the same thread.
                    if (bw != null)
                        CloseForWriting();

                    File.Delete(currentWriteFilename);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error " + ex.Message + " trying to delete file " + currentWriteFilename);
            }
            finally 
            {
                // Cleared even when deletion fails, so a second Delete will not target the same
                // file.
                currentWriteFilename = "";
            }
        }

        /// <summary>
        /// The base version reads nothing and returns false; subclasses override it for their own
        /// formats.
        /// </summary>
        public virtual bool ReadDisplayAllHeaders(ListBox availableChannels, RichTextBox rtbHeaderText, string filename, SelectiveLoadParameters contents)
        {
            return false;
        }

        /// <summary>
        /// Always consumes exactly length bytes, so the reader ends just past the field. Text stops
        /// at the first zero byte, e.g. length 6 with bytes 'A','B',0,'C',0,0 gives "AB". Each byte
        /// maps to the char with the same code.
        /// </summary>
        public static string ReadString(BinaryReader br, int length)
        {
            byte[] tempBuff = new byte[8];
            StringBuilder sb = new StringBuilder();

            // Find the first zero, then pass silently over any subsequent ones:
            bool foundFirstZero = false;
            for (int i = 0; i < length; i++)
            {
                int bytesRead = br.Read(tempBuff, 0, 1);
                // A short read throws EndOfStreamException instead of returning a partial field.
                if (bytesRead <= 0)
                    throw new System.IO.EndOfStreamException(String.Format("Unexpected end of file"));

                // Wake up and decide whether or not to set the zero flag
                if (!foundFirstZero)
                {
                    if (tempBuff[0] == 0)
                        foundFirstZero = true;
                }
                // We only add the character to the string if the flag THIS ITERATION is not yet set.
                if (!foundFirstZero)
                    sb.Append(Convert.ToChar(tempBuff[0]));
            }

            return sb.ToString();
        }

        public class SelectiveSaveParameters
        {
            public bool SkipInvalid;
            public bool SkipUnsorted;
            public bool SkipUnselectedItems;
            public bool SaveSelectedTimeRangeOnly;
            public bool UseRelativeTimestampsForSelectedTimeRange;
            public bool SaveWaveforms;
            public bool UseSecondsInsteadOfTicks;

            public SelectiveSaveParameters()
            {
                Reset();
            }
            /// <summary>
            /// Resets the flags to their starting values: skips off, whole time range, relative
            /// timestamps and waveforms on.
            /// </summary>
            public void Reset()
            {
                SkipInvalid = false;
                SkipUnsorted = false;
                SkipUnselectedItems = false;
                SaveSelectedTimeRangeOnly = false;
                UseRelativeTimestampsForSelectedTimeRange = true;
                SaveWaveforms = true;
            }
        }

        public class SelectiveLoadParameters
        {
            /// <summary>
            /// All three data kinds are on unless the caller turns them off.
            /// </summary>
            public bool MakeSpikeDataAvailable = true;
            public bool MakeEventDataAvailable = true;
            public bool MakeContinuousDataAvailable = true;

            public SelectiveLoadParameters()
            {
                
            }
        }
    }
}
