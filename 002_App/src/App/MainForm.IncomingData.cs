/*
 * Moves queued data from the native NeuroLibNative interface into the main form, and polls
 * preamplifier health. ProcessIncomingData empties four native queues in a fixed order: task
 * commands, text lines, event codes and video events. Each loop re-checks Logger.IsConnected and
 * rejects box indices outside ProgramPreferences.BoxCount. Event and video timestamps are
 * converted from high-resolution ticks into box time before they are recorded. After that, under
 * Logger.LoopLock, buffered per-box state is pushed into the grids and viewers at a throttled
 * interval. CheckPreamplifiers tracks consecutive pulse-detected polls per device to report
 * preamplifier loss and reconnection.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using MiteVex;
using ClassLibraryShared;

using System.Drawing;

namespace App
{
    partial class MainForm : Form
    {
        /// <summary>
        /// Returns at once while logging is paused, so no queue is drained and acqStopIndex does
        /// not advance. The variable k receives the box index from every native call and is reused
        /// later as the box index in the display pass.
        /// </summary>
        private void ProcessIncomingData()
        {
            int k = 0;
            int paramHundredths = 0;
            int paramValue = 0;
            int taskCode;
            IntPtr intPtrToLine;
            long timestamp = 0;
            int veType = 0, veX = 0, veY = 0;
            short e = 0;

            if (Logger.IsPaused)
                return;
            // Counts unpaused calls; the display pass below calls Flush2 on every 10000th one.
            acqStopIndex++;

            // process each task command sent this tick (if any)
            while (Logger.IsConnected && (taskCode = NeuroLibNative.GetBehTask(ref k, ref paramHundredths, ref paramValue)) >= 0)
            {
                // An out-of-range command is only logged and dropped, and draining continues with
                // the next command.
                if (k < 0 || k >= (int)ProgramPreferences.BoxCount)
                    Logger.LogMessage("Warning: receiving task from box " + ProgramPreferences.FirstBoxId.AddOffset(k) +
                        " that is out of range " + ProgramPreferences.FirstBoxId + " to " + ProgramPreferences.LastBoxId);
                else
                {
                    switch (taskCode)
                    {
                        // Code 1 starts a session. USV mode needs both the preference and a device
                        // object for the box. The wideband and video flags come from the event
                        // relay's current settings for the box.
                        case 1:
                            {
                                int subjectNumber = NeuroLibNative.GetSubjectNumber(k);
                                string programName = Marshal.PtrToStringAnsi(NeuroLibNative.GetProgramName(k));
                                UpdateEventNames(k);
                                bool usvMode = ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode) && ChannelHub.AppSession.Devices[k] != null;
                                frameQueue.StartSession(k, usvMode, subjectNumber.ToString(), programName, LocalOrRemote.MedPC, eventRelay.GetWideband(k), eventRelay.GetVideoChecked(k));
                                // Brings the box's analysis tab forward; boxIndexOffset shifts box
                                // index to tab index, so box 0 with an offset of 1 selects tab 1.
                                analysisTabs.SelectedIndex = k + boxIndexOffset;
                                break;
                            }
                        case 2:
                            // Skipped silently when no preamp reader exists. paramHundredths is
                            // divided by 100d, so 250 is passed as 2.5.
                            if (preampReader != null)
                                preampReader.ConfigureChannel(ChannelHub.DataChannel.Recording, k, false, paramValue, paramHundredths / 100d);
                            break;
                        case 3:
                            if (preampReader != null)
                                preampReader.ConfigureChannel(ChannelHub.DataChannel.Stimulation, k, false, paramValue, paramHundredths / 100d);
                            break;
                        // Code 9 stops the box and shows its analysis tab.
                        case 9:
                            frameQueue.StopBox(k);
                            analysisTabs.SelectedIndex = k + boxIndexOffset;
                            break;
                        // Code 10 differs from code 1 by forcing both USV mode and wideband on,
                        // whatever the preference or relay state.
                        case 10:
                            {
                                int subjectNumber = NeuroLibNative.GetSubjectNumber(k);
                                string programName = Marshal.PtrToStringAnsi(NeuroLibNative.GetProgramName(k));
                                UpdateEventNames(k);
                                frameQueue.StartSession(k, true, subjectNumber.ToString(), programName, LocalOrRemote.MedPC, true, eventRelay.GetVideoChecked(k));
                                analysisTabs.SelectedIndex = k + boxIndexOffset;
                                break;
                            }
                        // Code 21 forces USV mode but keeps the relay's wideband setting.
                        case 21:
                            {
                                int subjectNumber = NeuroLibNative.GetSubjectNumber(k);
                                string programName = Marshal.PtrToStringAnsi(NeuroLibNative.GetProgramName(k));
                                UpdateEventNames(k);
                                frameQueue.StartSession(k, true, subjectNumber.ToString(), programName, LocalOrRemote.MedPC, eventRelay.GetWideband(k), eventRelay.GetVideoChecked(k));
                                analysisTabs.SelectedIndex = k + boxIndexOffset;
                                break;
                            }
                        // Unrecognised codes are consumed and ignored.
                        default:
                            break;
                    }
                }
            }

            // process each text line sent this tick (if any)
            while (Logger.IsConnected &&
                (intPtrToLine = NeuroLibNative.GetMPCText(ref k)) != IntPtr.Zero)
            {
                // Unlike the other loops, this range warning goes straight to the messages text
                // box instead of through Logger.LogMessage.
                if (k < 0 || k >= (int)ProgramPreferences.BoxCount)
                    Logger.Display.MessagesTextBox.AppendText("Warning: receiving text from box " + ProgramPreferences.FirstBoxId.AddOffset(k) +
                        " that is out of range " + ProgramPreferences.FirstBoxId + " to " + ProgramPreferences.LastBoxId);
                else
                {
                    // Text for a box slot with no handler is discarded.
                    if (boxes[k] != null)
                    {
                        var lineToDisplay = Marshal.PtrToStringAnsi(intPtrToLine);

                        // warn if text arrives while no script is running
                        if (!boxes[k].CurrentState.IsRunning && !lineToDisplay.Contains("DLL process attached"))
                        {
                            boxes[k].CurrentState.LogLine(
                                "Warning: received text from MED-PC program, but Neurosys program is not running " +
                                "a script.  Text will display on screen but will NOT save to file.\n");
                            // The warning is flushed before the text itself is passed to Log2.
                            // Lines containing "DLL process attached" never trigger it.
                            boxes[k].CurrentState.FlushLog();
                        }

                        boxes[k].CurrentState.Log2(lineToDisplay, false);
                    }
                }
            }

            // process each event code sent this tick (if any)
            while (Logger.IsConnected && NeuroLibNative.GetEvent(ref k, ref e, ref timestamp))
            {
                // Events with a negative code or timestamp are dropped without any warning.
                if (e >= 0 && timestamp >= 0)
                {
                    // The box range is checked first, then codes above 249 are rejected, so
                    // accepted codes run from 0 to 249.
                    if (k < 0 || k >= (int)ProgramPreferences.BoxCount)
                        Logger.LogMessage("Warning: received event " + e + " from station " + ProgramPreferences.FirstBoxId.AddOffset(k) +
                            " that is out of range " + ProgramPreferences.FirstBoxId + " to " + ProgramPreferences.LastBoxId);
                    else if (e > 249)
                        Logger.LogMessage("Warning: received event " + e + " from station " + ProgramPreferences.FirstBoxId.AddOffset(k) +
                             " that is out of range 0 to " + 249);
                    else
                    {
                        // High-resolution ticks elapsed since the event's timestamp, meaning how
                        // long ago it was captured.
                        var timeSinceRunStart = ((long)HighResolutionTimer.CurrentTicks - timestamp);
                        // adjust for the box's clock rate:
                        double clockRateAdjustment = ChannelHub.AppSession.Devices[k]?.BoxClockMultiplier ?? 10000d;
                        // Scales elapsed ticks to box units: ticks times the box clock multiplier
                        // (10000 when the device slot is null), divided by TicksPerSecond. For
                        // example, 500000 ticks at 1000000 per second with the default multiplier
                        // gives 5000. The product is computed in double.
                        double timeSinceRunStartAdjusted = (timeSinceRunStart * clockRateAdjustment) / HighResolutionTimer.TicksPerSecond;

                        // Backdates the event to current box time minus the elapsed interval,
                        // truncated to long. With box time 12000 and an interval of 5000, the
                        // event is recorded at 7000.
                        boxes[k].CurrentState.RecordEvent(e,
                            (long)(Clock.GetBoxTime(k) - timeSinceRunStartAdjusted));
                    }
                }
            }

            // Video events use the same negative-value and box-range filters as normal events, but
            // the type code has no upper bound.
            while (Logger.IsConnected && NeuroLibNative.GetVideoEvent(ref k, ref veType, ref veX, ref veY, ref timestamp))
            {
                if (veType >= 0 && timestamp >= 0)
                {
                    if (k < 0 || k >= (int)ProgramPreferences.BoxCount)
                        Logger.LogMessage("Warning: received video event " + veType + " from station " + ProgramPreferences.FirstBoxId.AddOffset(k) +
                            " that is out of range " + ProgramPreferences.FirstBoxId + " to " + ProgramPreferences.LastBoxId);
                    else
                    {
                        // Compute time adjustment, same as in normal event handling above:
                        double clockRateAdjustment = ChannelHub.AppSession.Devices[k]?.BoxClockMultiplier ?? 10000d;
                        long timeSinceRunStart = (long)HighResolutionTimer.CurrentTicks - timestamp;
                        double timeSinceRunStartAdjusted = (timeSinceRunStart * clockRateAdjustment) / HighResolutionTimer.TicksPerSecond;
                        long timestampAdjusted = (long)(Clock.GetBoxTime(k) - timeSinceRunStartAdjusted);

                        switch (veType)
                        {
                            case 0:
                                // Type 0 writes a raw coordinate pair. veX and veY are narrowed to
                                // short, so values outside -32768 to 32767 wrap.
                                boxes[k].CurrentState.WriteRawData(timestampAdjusted, (short)veX, (short)veY);
                                break;
                            case 1:
                                // Types 1, 2 and 5 adjust the status reporter and do not use k.
                                statusReporter.SetPosition(veX, veY);
                                break;
                            case 2:
                                statusReporter.SetScale(veX);
                                statusReporter.ApplyScale();
                                break;
                            case 3:
                                // Types 3 and 4 set the box's video flag, which task codes 1, 10
                                // and 21 read when a session starts.
                                eventRelay.SetVideoChecked(k, true);
                                break;
                            case 4:
                                eventRelay.SetVideoChecked(k, false);
                                break;
                            case 5:
                                statusReporter.SetSize(veX, veY);
                                break;
                            default:
                                break;
                        }
                    }
                }
            }

            // The display pass is skipped while closing, although the queues above have already
            // been drained.
            if (ChannelHub.ApplicationClosing)
                return;

            lock (Logger.LoopLock)
            {
                foreach (Language medCodeHandler in boxes)
                {
                    // The first null slot ends the pass, so boxes after a gap are not updated.
                    if (medCodeHandler == null) break;

                    // ChannelCount serves here as a count of passes since the last screen update.
                    medCodeHandler.CurrentState.ChannelCount++;
                    // Derives the zero-based box index from the box's own ID instead of from its
                    // position in boxes.
                    k = medCodeHandler.CurrentState.ThisBoxID - ProgramPreferences.FirstBoxId;

                    // Fires once ChannelCount times TickPeriod reaches the configured interval.
                    // With a period of 10 and an interval of 100, it fires every tenth pass.
                    if (medCodeHandler.CurrentState.ChannelCount * ProgramPreferences.TickPeriod >= ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.MedCodeScreenUpdateIntervalMilliseconds) && !ChannelHub.ApplicationClosing)
                    {
                        medCodeHandler.CurrentState.ChannelCount = 0;
                        medCodeHandler.CurrentState.FlushLog();

                        // Uncommitted virtual input changes for the box are pushed as 16 check
                        // values to the Main grid.
                        if (ftDevices != null && ftDevices.VirtualInputsForAllBoxes.AnyUncommittedChanges(k))
                            eventRelay.SetCheckValues(SessionTable.GridKind.Main, k, 16, ftDevices.VirtualInputsForAllBoxes.GetBoolArray(k));

                        // Patterns are highlighted only while the box tab shows this box.
                        // Otherwise Enabled stays set and is retried at later updates.
                        if (medCodeHandler.CurrentState.Enabled && mainTabs.SelectedTab == boxTab && boxSelector.SelectedIndex == k)
                        {
                            boxViewer.HighlightPatterns(k, medCodeHandler.InputHandler, false);
                            medCodeHandler.CurrentState.Enabled = false;
                        }

                        if (medCodeHandler.CurrentState.Verbose)
                        {
                            boxViewer.FillResultGrid(k, medCodeHandler.CurrentState);
                            medCodeHandler.CurrentState.Verbose = false;
                        }

                        // channelStates holds 64 dirty flags. Each set flag is cleared, and its
                        // name and value are written to the station cell.
                        for (int j = 0; j < 64; j++)
                        {
                            if (medCodeHandler.CurrentState.channelStates[j])
                            {
                                medCodeHandler.CurrentState.channelStates[j] = false;
                                SetStationCell(k, j, medCodeHandler.CurrentState.channelNames[j], medCodeHandler.CurrentState.channelValues[j]);
                            }
                        }
                        // Undisplayed virtual output changes go to the Shadow grid.
                        if (ftDevices != null && ftDevices.VirtualOutputsForAllBoxes.AnyUndisplayedChanges(k))
                            eventRelay.SetCheckValues(SessionTable.GridKind.Shadow, k, 16, ftDevices.VirtualOutputsForAllBoxes.GetBoolArray(k));
                    }
                    // Runs independently of the update interval, for example on the 10000th and
                    // 20000th unpaused call.
                    if (acqStopIndex % 10000 == 0)
                        medCodeHandler.CurrentState.Flush2();
                }
            }
        }
		
		/// <summary>
		/// For each device, counts consecutive polls with PulseDetected set. A poll with no pulse
		/// logs the preamplifier as not detected. After 25 consecutive pulse polls, while the hub
		/// reports the box disconnected, a reconnection is reported.
		/// </summary>
		private void CheckPreamplifiers()
        {
            double pollStartMilliseconds = Clock.GetMilliseconds();
            // Without a reader, every count is reset, so the streaks start from zero once a reader
            // exists.
            if (preampReader == null)
            {
                for (int j = 0; j < preampMissCounts.Length; j++)
                {
                    preampMissCounts[j] = 0;
                }
                return;
            }

            bool thisPollIsAPulse = false;
            for (int k = 0; k < ChannelHub.AppSession.DeviceCount; k++)
            {
                thisPollIsAPulse = preampReader.GetChannelFlags(k).PulseDetected;
                if (thisPollIsAPulse)
                {
                    preampMissCounts[k]++;
                }
                else
                {
                    // One poll without a pulse resets the streak. The loss is logged and the
                    // colour set only if the hub does not already report the box disconnected.
                    preampMissCounts[k] = 0;
                    if (!ChannelHub.IsPreampDisconnected(k))
                    {
                        string line = "Preamplifier for box " + ProgramPreferences.FirstBoxId.AddOffset(k) + " not detected.";
                        Logger.LogMessage(line);
                        ChannelHub.SetPreampColor(k, true);
                    }
                }

                // Reconnection needs both the hub's disconnected state and a streak of at least
                // 25. The device's lines are cleared before the colour is reset.
                if (ChannelHub.IsPreampDisconnected(k) && preampMissCounts[k] >= 25)
                {
                    ChannelHub.AppSession.Devices[k].ClearAllLines(k);
                    ChannelHub.SetPreampColor(k, false);
                    Logger.LogMessage("Preamplifier for box " + ProgramPreferences.FirstBoxId.AddOffset(k) + " has reconnected.");
                }

                // This check sits inside the device loop, so the log background changes only when
                // DeviceCount is above zero.
                if (ChannelHub.DidMouseSpikeFalsePositiveOccur())
                    eventLog.BackColor = ControlPaint.Light(System.Drawing.Color.Red);
                else
                    eventLog.BackColor = SystemColors.Window;
            }

            // Diagnostic type 8 records this poll's elapsed milliseconds against the device shown
            // in the port viewer, if there is one.
            if (ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.DiagnosticType) == 8)
            {
                double milliseconds = Clock.GetMilliseconds();
                ChannelInfo npm = ChannelHub.AppSession.GetDevice(ChannelHub.currentCbusControllerShownInPortViewer);
                if (npm != null)
                    ChannelHub.AppSession.EphysData.AddEphysDatum(npm.DeviceId, (milliseconds - pollStartMilliseconds), false);
            }
        }
    }
}
