/*
 * Starts a recording session for one box by creating the data-file writers, choosing file names
 * and folders, and writing every file header before any data arrives. StartSession picks a writer
 * from the saved format option and builds a base name from the session time, station name,
 * operator and USV mode. It then sets the data folder as the process current directory and opens
 * the timestamp file, writing its headers in a fixed order: main header, spike channels, events,
 * continuous channels, then SignalHeadersFinished. Next it opens the screen-text log, and then the
 * optional raw and native-stream files in the wideband folder. The dataStructures and
 * rawDataStructures fields set here are what RecordEvent and Flush2 write to, and a false return
 * means no session was started.
 */
using System;
using System.Linq;

using System.Windows.Forms;
using ClassLibraryShared;
using GalmevanLibrary;
using MiteVex.DataStructures;



namespace App
{
    internal partial class Language
    {
        public partial class BoxState
        {

#region data file headers

            /// <summary>opens file(s) for writing and saves headers to them</summary>
            public bool StartSession(ChannelMap setupCollection, LocalOrRemote locOrRem,
                bool recordRaw, DataStructuresBase.FileFormats fileFormat,
                DateTime sessionFileTime, bool recordVideoTracking)
            {
                // Stays empty unless the raw branch runs, and is only printed in the summary when
                // raw or native data is saved.
                string rawDirectory = "";
                string fileDateString;
                // Clearing the writer fields first means an early return, such as an unsupported
                // format, leaves RecordEvent and Flush2 with nothing to write to rather than a
                // previous session's writers.
                dataStructures = null;
                rawDataStructures = null;
                Files = null;

                // get saving options
                DataStructuresBase.FileFormats mySaveFormat = ChannelHub.AppSession.SaveOptions.saveFileFormat;

                // create file writers.  dataStructures is the object which controls writing to various binary data files
                switch (mySaveFormat)
                {
                    // The writer is chosen from the session save options, not from the fileFormat
                    // parameter; that parameter is only passed on to OpenForWriting below.
                    case DataStructuresBase.FileFormats.Plexon:
                        dataStructures = new DataFilesPlexon(null);
                        break;

                    // Returns before any file name is built or any file is created.
                    case DataStructuresBase.FileFormats.Neuralynx:
                        System.Windows.Forms.MessageBox.Show("Saving to Neuralynx file format is not supported yet.");
                        return false;

                    // Any other format leaves dataStructures null, which the check below turns
                    // into a failed start.
                    default:

                        break;
                }

                // used to check extensions when renaming files
                FileExtension = DataStructuresBase.extensionDictionary[ChannelHub.AppSession.SaveOptions.saveFileFormat];


                // A null writer here means the switch matched no supported format.
                if (dataStructures == null)
                {
                    System.Windows.Forms.MessageBox.Show("Unable to create data files. Will not start session");
                    return false;
                }
                else if (dataStructures.IsOpenForWriting()) // files are already open - maybe from a previous session that wasn't stopped correctly? 
                {
                    // Nothing is closed or reset here; the open files are left as they are.
                    Logger.Warn("Warning: PLX file from previous session is still open in " + ThisBoxID + " will not start new session");
                    return false;
                }


                // Build file name for saving data
                String[] dateElements = new String[] { sessionFileTime.Year.ToString(), "-", sessionFileTime.Month.ToString("D2"), sessionFileTime.Day.ToString("D2"),
                                                            "-", sessionFileTime.Hour.ToString("D2"), sessionFileTime.Minute.ToString("D2"), "_" };
                // The pattern is year, hyphen, two-digit month and day, hyphen, two-digit hour and
                // minute, then an underscore, so hour 9 and minute 5 become "0905" in the name.
                fileDateString = string.Concat(dateElements);

                // we will get a "0" if the user did not enter anything into the textbox
                if (StationName == "0" || StationName == "-1")
                {
                    // The replacement is stored back into StationName, so it persists for later
                    // use; for example box ID 3 gives "Station 3".
                    StationName = "Station " + ThisBoxID.ToString();
                }

                // get string for appending which indicates data files were recorded in ultrasonic vocalization mode

                string ending = "";

                // The USV suffix is added after the operator name, so it is the last part of the
                // base name before any extension or other suffix.
                if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode))
                    ending = "_USV";

                // build core filename
                string fileNameBase = fileDateString + StationName;

                // A null or empty operator adds nothing, not even the underscore separator.
                if (Operator != null && Operator.Length > 0)
                {
                    fileNameBase = fileNameBase + "_" + Operator;
                }

                // The result has the form date_station_operator_USV, with the operator and USV
                // parts present only when they apply.
                fileNameBase += ending;


                // build filenames for each of the saving options

                // spike file
                DataFileName = fileNameBase + "." + FileExtension;
                // Every output file shares the same base name and differs only by suffix or
                // extension.
                Location = fileNameBase + ".mpc";
                // These paths carry no folder; they rely on the current directory set below.
                Log.FilePath = fileNameBase + ".txt"; // for saving screen textbox output
                BackupLog.FilePath = fileNameBase + "_stimulations.txt";

                // keep flags about whether or not to save raw data or native data at all
                bool saveNativeStreams = false;
                // Raw and native saving never both start as true: recordRaw enables exactly one of
                // them, chosen by whether this box uses native streams.
                bool saveRawData = false;
                // When recordRaw is false, both flags stay false and no raw or native file names
                // are built.
                if (recordRaw)
                {
                    saveNativeStreams = MainForm.sharedState.UsesNativeStreams(ThisBoxIndex);

                    // Raw Plexon data is saved only for boxes that do not use native streams.
                    saveRawData = !saveNativeStreams;
                }

                // build raw filename, if saving raw data
                if (saveRawData)
                {
                    // Notes holds the raw file name; it is opened later and printed in the session
                    // summary.
                    Notes = fileNameBase + "_raw." + FileExtension;
                    // The raw writer is always the Plexon writer, whatever format the main file
                    // uses.
                    rawDataStructures = new DataFilesPlexon(null);
                }
                else
                {
                    Notes = "";
                }

                ChannelInfo channelInfo;

                // now if enabled, create native streams writers - one stream per basestation.
                if (saveNativeStreams)
                {
                    channelInfo = ChannelHub.AppSession.Devices[ThisBoxIndex];
                    // If the box is not in the discovery configuration, native saving is turned
                    // off and no Files array is created.
                    if (!channelInfo.IsDiscoveryBoxConfiguration())
                    {
                        Notes = "";
                        saveNativeStreams = false;
                    }
                    else
                    {
                        // There is one writer and one numbered file name per ADC card, numbered
                        // from 1, so a box with two cards gets "_native1.dat" and "_native2.dat".
                        Files = new FileBase[channelInfo.NumberOfAdcCardsInBox];
                        for (Int32 stream = 0; stream < channelInfo.NumberOfAdcCardsInBox; stream++)
                        {
                            NativeFileNames[stream] = fileNameBase + "_native" + (stream + 1).ToString() + ".dat";
                            Files[stream] = new FileBase();
                        }
                    }
                }
                else
                {
                    // Only the first two name slots are cleared here.
                    NativeFileNames[0] = NativeFileNames[1] = "";
                }


                // Now, open files for writing and save data to them

                string s;  // general purpose variable for holding header info etc

                // user prefs determine file saving location
                string saveDirectory = EphysRecording
                    ? ProgramPreferences.GetPath(ProgramPreferences.PathPreference.EphysDataFolder)
                    : ProgramPreferences.GetPath(ProgramPreferences.PathPreference.DataFolder);
                // If the configured folder is missing, the user is warned and saving falls back to
                // the Personal (My Documents) folder instead of failing.
                if (!System.IO.Directory.Exists(saveDirectory))
                {
                    GalmevanLibrary.Tools.MessageBoxTopMost("Warning: could not find data directory:\r\n\r\n\"" + saveDirectory + "\"\r\n\r\nWill save to MyDocuments, but you should fix folder settings in preferences.", "");
                    saveDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                }


                try
                {
                    // The file names built above have no folder, so the current directory decides
                    // where they are created.
                    System.IO.Directory.SetCurrentDirectory(saveDirectory); 
                }
                catch (Exception e2)
                {
                    MessageBox.Show("Error \"" + e2.Message  + "\" while navigating to data folder \"" + saveDirectory + "\".  Make sure folder exists and that you have access to it.");
                    // Failing to reach the data folder aborts the session before any file is
                    // opened.
                    return false;
                }


                // device info for all file types
                if (setupCollection != null)
                {
                    // The device information comes from the session devices, not from
                    // setupCollection; without a setup it stays null, and the ephys path is turned
                    // off below.
                    channelInfo = ChannelHub.AppSession.Devices[ThisBoxIndex];
                }
                else
                {
                    channelInfo = null;
                }

                // two extra continuous channels hold the X and Y video tracking positions
                int videoTrackChannels = recordVideoTracking ? 2 : 0;

                //  Now write header to spike file, with appropriate number of channels.
                if (dataStructures.OpenForWriting(DataFileName, false, true, fileFormat))
                {

                    // 1. Get number of unique event types.
                    Int32 numberEvents = EventNames.HighestDefinedEventNumber;
                        
                    // Without a setup, or with a box index outside the setup's units, the session
                    // is recorded as events only, and the header below declares no spike channels.
                    if (setupCollection == null)
                        EphysRecording = false;
                    else if (ThisBoxIndex < 0 || ThisBoxIndex >= setupCollection.VirtualUnits.Length)
                        EphysRecording = false;

                    // numChans stays 0 when ephys is off, which places the video tracking channels
                    // at numbers 1 and 2.
                    int numChans = 0;
                    if (EphysRecording)
                    {


                        // 2.  count number of channels to save
                        foreach (VirtualUnitInfo ch in setupCollection.VirtualUnits[ThisBoxIndex])
                        {
                            // Null slots are unused channels and are not counted.
                            if (ch != null)
                                numChans++;
                        }

                        // A mismatch only shows a message; the headers are still written using the
                        // counted number.
                        if (numChans != channelInfo.Buffers.ChannelCount)
                        {
                            MessageBox.Show("Number of active channels " + numChans + " does not equal setting in configuration object, " +
                                channelInfo.Buffers.ChannelCount + ".  Something is very wrong - please contact support@vendor.example");
                        }


                        // 3.  write MAIN HEADER for spike file
                        string creator = channelInfo.DevInfo.ProductIDString + "\t" + sessionFileTime.ToString("yyyy-MM-dd HH:mm:ss.fff");  // create/modify time info

                        // The rate is halved, multiplied by 1000 and truncated to an int; for
                        // example an AdcSampleRate of 40 gives 20000.
                        int timestampPrecisionUs = (int)((channelInfo.DevInfo.AdcSampleRate / 2f) * 1000);


                        // The header declares numChans spike channels, and 2 × numChans continuous
                        // channels (one LFP and one filtered per channel) plus the video channels.
                        // Precision is divided by the timestamp resolution, so 20000 with a
                        // resolution of 25 gives 800. The casts to ushort and byte truncate values
                        // that are out of range.
                        dataStructures.WriteHeader(new DataFilesPlexon.PlxFileHeader(channelInfo.SampleRateHz,
                                                                      numChans, numberEvents, numChans * 2 + videoTrackChannels,
                                                                      channelInfo.Sampling.AnalogSamples, channelInfo.Sampling.AlignmentSampleNumber,
                                                                      (byte)16, (ushort)(timestampPrecisionUs / channelInfo.DevInfo.PpolTimestampResolutionMicroseconds),
                                                                      (ushort)(timestampPrecisionUs), (ushort)channelInfo.SampleFrequencyHz,
                                                                      (byte)(channelInfo.DisplayScaleFactorBits - channelInfo.DevInfo.SaveFileOvervoltageBits), (byte)setupCollection.ChannelStride[ThisBoxIndex],
                                                                      creator, sessionFileTime), new FileBase.SelectiveSaveParameters());


                        //  ==========================  4.  write headers for spike channels  ==========================================
                        for (int channelNo = 0; channelNo < setupCollection.VirtualUnits[ThisBoxIndex].Length; channelNo++)
                        {
                            // Channel numbers follow each slot's position in the array, so null
                            // slots leave gaps; for example slots 0 and 2 give Spike1 and Spike3.
                            var thisCh = setupCollection.VirtualUnits[ThisBoxIndex][channelNo];
                            if (thisCh != null)
                            {
                                // The threshold voltage is converted to file units with the
                                // channel's scale factor and truncated to an int, and the
                                // reference channel index is shifted by one to be 1-based.
                                dataStructures.WriteSpikeChannelHeader(new DataFilesPlexon.PlxSpikeChanHeader("Spike" + (channelNo + 1).ToString(), channelNo + 1,
                                     (int)thisCh.DaqGain,
                                     (int)(((SortInformationGeneric)thisCh).ThresholdVoltage * channelInfo.ScaleFactor(thisCh)),
                                      null, setupCollection.GetReferenceChannel(thisCh) + 1));
                            }
                        }                    

                    }
                    else
                    {
                        // The event-only header has no spike channels and no analog settings; the
                        // sample rate comes from the clock for this box's offset from the first
                        // box ID.
                        dataStructures.WriteHeader(new DataFilesPlexon.PlxFileHeader(
                            Clock.SampleRateForBox(ThisBoxID - ProgramPreferences.FirstBoxId),
                                                                    0, numberEvents, videoTrackChannels,
                                                                   0, 0, (byte)0, (ushort)0, (ushort)0, 1, 0,  (byte)1,  "", sessionFileTime), null);
                    }



                    // ======================  5.  Write event headers ==================================
                    for (Int32 evn = 0; evn < numberEvents; evn++)
                    {
                        if (evn < EventNames.HighestDefinedEventNumber)
                        {
                            // Each event header uses its 0-based index as the event channel number
                            // and takes its name from the matching entry of EventNameArray.
                            dataStructures.WriteEventHeader(new DataStructuresBase.EventHeader(EventNames.EventNameArray[evn].ToString(), evn));
                        }
                        else // if these events were never defined as particular TLL conditions, then just call them "UserEvent" + number. 
                        {
                            dataStructures.WriteEventHeader(new DataStructuresBase.EventHeader("UserEvent" + evn.ToString(), evn));
                        }
                    }


                    //  ======================  6.  write continuous channel headers ============================

                    if (EphysRecording)
                    {
                        // The loop bound comes from the device buffer count, while the slots are
                        // read from the setup, so both are assumed to line up.
                        int chanCount = channelInfo.Buffers.ChannelCount;
                        for (int channelNo = 0; channelNo < chanCount; channelNo++)
                        {
                            var thisCh = setupCollection.VirtualUnits[ThisBoxIndex][channelNo];
                            if (thisCh != null)
                            {
                                // LFP channels take numbers 1 to chanCount, matching each slot's
                                // position.
                                dataStructures.WriteContinuousChannelHeader(new DataFilesPlexon.PlxContinuousChannelHeader("LFP" + (channelNo + 1).ToString(),
                                                                                                                        channelNo + 1,
                                                                                                                    channelInfo.LfpSampleRateHz, (int)thisCh.DaqGain, (int)channelInfo.SampleFrequencyHz));

                            }
                        }

                        string sampleNamer;

                        // In USV mode the second continuous block is named USV instead of
                        // Filtered.
                        if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode))
                            sampleNamer = "USV";
                        else
                            sampleNamer = "Filtered";


                        // Counts channels that save every filtered sample, so the user can be
                        // warned about file size.
                        Int32 numFilterSavedChannels = 0;
                        int timestampResolution = channelInfo.DevInfo.PpolTimestampResolutionMicroseconds;
                        for (int adcChannel = 0; adcChannel < chanCount; adcChannel++)
                        {
                            var thisCh = setupCollection.VirtualUnits[ThisBoxIndex][adcChannel];
                            if (thisCh != null)
                            {
                                // Filtered channels are numbered after the LFP block; with 16
                                // channels, LFP1 to LFP16 use numbers 1 to 16 and Filtered1 uses
                                // number 17. The gain passed is the DaqGain scaled by the
                                // timestamp resolution.
                                dataStructures.WriteContinuousChannelHeader(new DataFilesPlexon.PlxContinuousChannelHeader(sampleNamer + (adcChannel + 1).ToString(),
                                                                                                                        chanCount + adcChannel + 1,
                                                                                                                    channelInfo.SampleRateHz, (int)thisCh.DaqGain * timestampResolution, (int)channelInfo.SampleFrequencyHz));

                                if (thisCh.RecordAllFilteredSamples)
                                {
                                    numFilterSavedChannels++;
                                }
                            }
                        }
                        // The size warning is skipped in USV mode, where every sample is recorded
                        // anyway.
                        if (numFilterSavedChannels > 0 && !ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode))
                        {
                            // The message box is modeless, so the session keeps starting while it
                            // is shown.
                            Tools.ModelessMessageBox("Warning: You have enabled \"all-samples\" recording for " + numFilterSavedChannels + " channels. This could produce very large files.", 0, "");
                        }

                    }

                    // Video channels come after both per-channel blocks; with 16 channels the X
                    // and Y tracks are numbered 33 and 34, and with no ephys they are 1 and 2.
                    // Their rate is the summary bucket width.
                    if (recordVideoTracking)
                    {
                        // write video tracking headers
                        spikeVideoChannelOffset = 2 * numChans; 
                        for (Int32 trackCh = 0; trackCh < videoTrackChannels; trackCh++)
                        {
                            dataStructures.WriteContinuousChannelHeader(new DataFilesPlexon.PlxContinuousChannelHeader("VideoTrack" + (trackCh == 0 ? "X" : "Y"),
                                                                                                                    spikeVideoChannelOffset + trackCh + 1,
                                                                                                                    Summary.BucketWidth, 1, 1));
                        }


                    }

                    // Must be called after the last header and before any data or events are
                    // written.
                    dataStructures.SignalHeadersFinished();
                }
                else
                {
                    // If the timestamp file cannot be opened, it is deleted and closed, and the
                    // session does not start.
                    dataStructures.Delete();
                    dataStructures.CloseForWriting();
                    return false;
                }


                //   ============================  now open the screen text log file =========
                if (Log.OpenNewFile(""))
                {
                    // The sample count is reset only once every required file is open.
                    ResetSampleCount();
                }
                else // fail
                {
                    // If the screen log fails, the already-written timestamp file is removed, so
                    // no partial session remains.
                    dataStructures.Delete();
                    dataStructures.CloseForWriting();
                    return false;
                }




                //   ============================== Now OPEN RAW FILES and SAVE RAW HEADER if that option is enabled  ============

                if (ephysRecording)
                {
                    // Raw and native files are only considered when ephys is on and raw recording
                    // was requested.
                    if (recordRaw)
                    {
                        rawDirectory = ProgramPreferences.GetPath(ProgramPreferences.PathPreference.WidebandFolder);
                        // An empty wideband preference means the raw files go in the main data
                        // folder.
                        if (rawDirectory == "")
                            rawDirectory = saveDirectory;

                        try
                        {
                            // After this call, the raw folder stays the current directory when the
                            // method returns, and native files are also created relative to it.
                            System.IO.Directory.SetCurrentDirectory(rawDirectory);
                        }
                        catch (Exception e2)
                        {
                            // Failure here only drops raw and native saving; the main data files
                            // are already open and recording continues.
                            Logger.Warn("Error \"" + e2.Message + "\" while navigating to raw data folder \"" + rawDirectory + "\". Make sure folder exists and that you have access to it. Will not record raw data, but standard ephys data will still be recorded.");
                            recordRaw = false;
                            saveRawData = false;
                            saveNativeStreams = false;

                        }

                        // Short-circuit evaluation means the raw file is only opened when raw
                        // saving is still enabled.
                        if (saveRawData && rawDataStructures.OpenForWriting(Notes, false, true, fileFormat))
                        {
                            // get number of unique event types.
                            Int32 numberEvents = EventNames.HighestDefinedEventNumber;

                            // count number of channels to save
                            int numChans = 0;
                            // Counts non-null slots the same way as the main file, so both files
                            // agree on the number of channels.
                            for (int channelNo = 0; channelNo < channelInfo.Buffers.ChannelCount; channelNo++)
                            {
                                if (setupCollection.VirtualUnits[ThisBoxIndex][channelNo] != null)
                                    numChans++;
                            }


                            // Uses the same precision rule as the main header. The raw header has
                            // no spike channels, numChans continuous channels plus video, and uses
                            // the buffer's spike window sizes.
                            int timestampPrecisionUs = (int)((channelInfo.DevInfo.AdcSampleRate / 2f) * 1000);



                            // write MAIN HEADER
                            rawDataStructures.WriteHeader(new DataFilesPlexon.PlxFileHeader(channelInfo.SampleRateHz,
                                                                            0, numberEvents, numChans + videoTrackChannels,
                                                                            channelInfo.Buffers.SpikeWindowSamples, channelInfo.Buffers.PreSpikeWindowSamples,
                                                                            (byte)16, (ushort)(timestampPrecisionUs / channelInfo.DevInfo.PpolTimestampResolutionMicroseconds),
                                                                            (ushort)(timestampPrecisionUs), (ushort)channelInfo.SampleFrequencyHz,
                                                                            (byte)(channelInfo.DisplayScaleFactorBits - channelInfo.DevInfo.SaveFileOvervoltageBits), (byte)setupCollection.ChannelStride[ThisBoxIndex],
                                                                            "", sessionFileTime), null);

                            // write HEADERS FOR EVENTS
                            for (Int32 evn = 0; evn < numberEvents; evn++)
                            {
                                if (evn < EventNames.HighestDefinedEventNumber)
                                {
                                    // Event headers match the main file's, so the same event
                                    // channels appear in both files.
                                    rawDataStructures.WriteEventHeader(new DataStructuresBase.EventHeader(EventNames.EventNameArray[evn].ToString(), evn));
                                }
                                else // if these events were never defined as particular TLL conditions, then just call them "UserEvent" + number. 
                                {
                                    rawDataStructures.WriteEventHeader(new DataStructuresBase.EventHeader("UserEvent" + evn.ToString(), evn));
                                }
                            }


                            // write HEADERS FOR RAW DATA CHANNELS

                            for (int channelNo = 0; channelNo < channelInfo.Buffers.ChannelCount; channelNo++)
                            {
                                var thisCh = setupCollection.VirtualUnits[ThisBoxIndex][channelNo];
                                if (thisCh != null)
                                {
                                    // Raw channels are numbered from 1 by slot position, with the
                                    // channel's DaqGain.
                                    rawDataStructures.WriteContinuousChannelHeader(new DataFilesPlexon.PlxContinuousChannelHeader("Raw" + (channelNo + 1).ToString(), channelNo + 1,
                                                                                                                                channelInfo.SampleRateHz,
                                                                                                                                (int)thisCh.DaqGain, 1));
                                }
                            }

                            if (recordVideoTracking)
                            {
                                // Raw video tracks come straight after the raw channels, so with
                                // 16 channels X and Y are numbered 17 and 18.
                                rawVideoChannelOffset = numChans;
                                for (Int32 trackCh = 0; trackCh < videoTrackChannels; trackCh++)
                                {
                                    rawDataStructures.WriteContinuousChannelHeader(new DataFilesPlexon.PlxContinuousChannelHeader("VideoTrack" + (trackCh == 0 ? "X" : "Y"),
                                                                                                                            rawVideoChannelOffset + trackCh + 1,
                                                                                                                            Summary.BucketWidth, 1, 1));
                                }
                            }
                            // The offset is set even when video tracking is off, so later writes
                            // always have a defined value.
                            rawVideoChannelOffset = numChans;
                            rawDataStructures.SignalHeadersFinished();
                        }
                        else
                        {
                            // The writer exists but is not open when raw saving was turned off; it
                            // is closed and then dropped by the check after this block.
                            if (rawDataStructures != null)
                                rawDataStructures.CloseForWriting();
                            saveRawData = false;
                        }

                        //
                        // ==================  now native data streams  ==================
                        //
                        if (saveNativeStreams)
                        {
                            // Native streams are all-or-nothing: one failed open stops the loop,
                            // then every writer is closed, including any that were never opened.
                            bool allOpen = true;
                            for (Int32 ns = 0; ns < Files.Length; ns++)
                            {
                                if (!Files[ns].OpenForWriting(NativeFileNames[ns], true, true))
                                {
                                    allOpen = false;
                                    break;
                                }
                            }

                            if (!allOpen) // close all files and shut off native data saving
                            {
                                foreach (FileBase writer in Files)
                                {
                                    writer.CloseForWriting();
                                }
                                saveNativeStreams = false;
                            }
                        }
                    }
                }




                // After this, rawDataStructures is non-null only when the raw file was opened and
                // given headers, so RecordEvent and Flush2 skip it otherwise.
                if (!ephysRecording || !saveRawData)
                    rawDataStructures = null;

                // Builds one summary of the folders and file names in use, and shows it in both
                // the screen log and the program log.
                s = Logger.StopwatchTimeString() + ", Started script \"" + Operator + "\" for station " + ProgramPreferences.GetBoxIdAt(ThisBoxIndex) +
                 "\n ======================= Data folder is : " + saveDirectory +
                  "\n =========== Saving screen text to file : " + Log.FilePath +
                  "\n ============ Saving timestamps to file : " + DataFileName + "\n";
                if (ephysRecording)
                {
                    if (saveRawData)
                    {
                        s = s + " ========== Saving raw data to folder : " + rawDirectory + "\n";
                        s = s + " ============ Saving raw data to file : " + Notes + "\n";
                    }
                    if (saveNativeStreams)
                    {
                        s = s + " ========== Saving native data to folder : " + rawDirectory + "\n";
                        for (Int32 ns = 0; ns < Files.Length; ns++)
                        {
                            s = s + " ============ Saving native data to file : " + NativeFileNames[ns] + "\n";
                        }

                    }
                }
                // Written after the screen-text log was opened above, so the summary is also saved
                // in that file.
                Log2("\n\n" + s + "\n", false);
                Logger.LogFilePrint(s);


                // True means the timestamp file and screen log are open; raw and native files may
                // still have been turned off along the way.
                return true;
            } // closing bracket for method StartSession




            /// <summary>adds event to the data files that are open for writing</summary>
            public void RecordEvent(Int16 channel, Int64 timestampMs)
            {
                // The same event channel and timestamp go to both the main and raw files, and a
                // null writer is skipped, so calls made before a session starts do nothing.
                if (dataStructures != null)
                    dataStructures.WriteEvent(channel, timestampMs, null);  

                if (rawDataStructures != null)
                    rawDataStructures.WriteEvent(channel, timestampMs, null);
            }


            /// <summary>forces file writing r even if no events</summary>
            public void Flush2()
            {
                // Flushes whichever writers StartSession left open, so buffered data reaches disk
                // even when no new events arrive.
                if (dataStructures != null)
                    dataStructures.Flush();

                if (rawDataStructures != null)
                    rawDataStructures.Flush();
            }



#endregion // data file headers
        }
    }
}
