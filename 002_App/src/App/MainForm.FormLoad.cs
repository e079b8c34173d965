/*
 * Drives the main window's periodic display work, its grid click handlers, startup and shutdown.
 * OnDisplayTick runs under syncLock for each tick number it is given. It uses the tick modulo
 * several intervals to schedule plugin advancement, the status text, trace picture refreshes, idle
 * threshold recomputation, and a round-robin walk over spike panels. The walk's cursor is kept in
 * the zoomLevel and selectedChannel fields between calls. OnFormLoad settles device assignments,
 * raises priorities and starts periodicTimer; ShutdownForm stops it and sets Logger.ShuttingDown,
 * which makes later ticks return at once. The grid handlers pair a mouse-down lock with a mouse-up
 * unlock on data entry cells and start or stop sessions per station row.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Forms;
using ClassLibraryShared;
using NationalInstruments.DAQmx;
using MiteVex.DataStructures;

namespace App
{
    internal partial class MainForm : global::System.Windows.Forms.Form
    {
        /// <summary>
        /// Each step is keyed to tick modulo a fixed count, so it runs only on multiples of its
        /// interval. For example, tick 1000 rebuilds the status text (a multiple of 500) and
        /// refreshes trace pictures when refreshInterval is 500, but does not recompute thresholds,
        /// which needs a multiple of 2000.
        /// </summary>
        private void OnDisplayTick(int tick)
        {
            // Holding syncLock for the whole tick keeps two ticks from interleaving their updates
            // to the cursor fields and isStreaming.
            lock (syncLock)
            {
                // Set by ShutdownForm; once it is set, each later tick returns before touching any
                // display.
                if (Logger.ShuttingDown)
                {
                    return;
                }

                if (tick % 5 == 0)
                {
                    // Advancing by 5 on every fifth tick keeps the plugin host's count in step
                    // with tick while calling it a fifth as often.
                    pluginHost.Advance(5);
                }

                CheckPreamplifiers(); // Check for issues, update summary info window
                if (tick % 500 == 0)
                {
                    global::System.TimeSpan ts = Clock.Elapsed;
                    // logBuilder is reused across ticks, so it is cleared before each rebuild, and
                    // eventLog receives the finished text in one assignment.
                    logBuilder.Clear();
                    // TimeSpan.Hours is only the hours component (0 to 23), so 26 hours of running
                    // shows as 02 here.
                    logBuilder.Append("Total elapsed time: " + string.Format("{0:00}:{1:00}:{2:00}",
                        ts.Hours, ts.Minutes, ts.Seconds));
                    if (preampReader != null &&
                        ChannelHub.DisplayRunning)
                    {
                        ChannelInfo info = ChannelHub.AppSession.GetCurrentDevice();
                        ts = info.DisplayTime;
                        logBuilder.Append("\tContinuous display time: " + string.Format("{0:00}:{1:00}:{2:00}",
                            ts.Hours, ts.Minutes, ts.Seconds));
                    }
                    foreach (Language box in boxes)
                    {
                        if (box == null || !box.CurrentState.IsRunning) continue;
                        // Converts the box ID to a zero-based offset, e.g. with FirstBoxId 1, box
                        // 3 gives offset 2.
                        int boxOffset = box.CurrentState.ThisBoxID - ProgramPreferences.FirstBoxId;
                        string elapsedText = Clock.FormatBoxElapsed(boxOffset, false);
                        logBuilder.Append("\tBox " + box.CurrentState.ThisBoxID + ", elapsed time " + elapsedText + ", " +
                            box.CurrentState.GetStatusText());
                    }

                    if (preampReader != null && ChannelHub.DisplayRunning)
                    {
                        // GetDataLoss returns a fraction, since it is multiplied by 100 for
                        // display; 2e-5 is 0.002 percent, so smaller losses add nothing to the
                        // status text.
                        if ((double)ChannelHub.DataLossTracker.GetDataLoss(false, -1) > 2e-5)
                        {
                            double allTimeDataLoss = ChannelHub.DataLossTracker.GetDataLoss(false, -1);
                            double crossWindowDataLoss = ChannelHub.DataLossTracker.GetDataLoss(true, -1);
                            // A negative windowed value is treated as having no windowed figure,
                            // and only the all-time percentage is shown, e.g. 0.00015 prints as
                            // 0.015%.
                            if (crossWindowDataLoss < 0)
                            {
                                logBuilder.Append("\tData loss: " + (allTimeDataLoss * 100.0).ToString("0.000") + "%");
                            }
                            else
                            {
                                // Report average data loss over previous 30 seconds and over trial so far
                                logBuilder.Append("\tData loss in previous " + 30 + " seconds: " + (crossWindowDataLoss * 100.0).ToString("0.000") +
                                    "%, since start: " + (allTimeDataLoss * 100.0).ToString("0.000") + "%");
                            }
                            // maxSliceGap is reset only on ticks where a data loss line was
                            // written.
                            maxSliceGap = 0;
                        }
                    }

                    if (ChannelHub.AnyPreampDisconnected())
                    {
                        logBuilder.Append("\r\nOne or more preamplifier(s) not connected, or not powered on.  Audio will be disabled for those boxes.");
                    }
                    eventLog.Text = logBuilder.ToString();
                    Logger.Flush(false);
                }

                // Everything below needs the preamplifier reader; without it, a tick only advances
                // plugins, checks preamplifiers and rebuilds the status text.
                if (preampReader == null) { return; }
                if (ChannelHub.AppSession.EphysData.ConditioningActive && Logger.Dialogs.ConditioningDialog.Visible)
                {    // If a conditioning trial is ongoing and the conditioning dialog box is shown, update the threshold
                    Logger.Dialogs.ConditioningDialog.UpdateThreshold();
                }

                if (preampReader.NoEphysExpected()) { return; }    // Not expecting electrophysiology data.

                // A backlog above 20 skips the rest of this tick, including trace refreshes,
                // threshold updates and the spike panel walk.
                if (ChannelHub.DataLossTracker.Backlog > 20.0)
                {     // Workaround for lockup problem
                    return;
                }
                int refreshInterval = 500;
                // Selector index 2 slows picture refreshes fivefold, from every 500 ticks to every
                // 2500.
                if (deviceSelector.SelectedIndex == 2)
                {
                    refreshInterval = 500 * 5;
                }
                if (tick % refreshInterval == 0)
                {    // Update picture of pref/nonpref electrode
                    if (!ChannelHub.DisplayFrozen &&
                        secondaryTraces != null)
                    {
                        // Each tab control's selected index picks the matching trace set; the
                        // bound checks skip index -1 (no selection) and tabs that have no traces.
                        int tabIndex = channelTabs.SelectedIndex;
                        if (tabIndex >= 0 && secondaryTraces.Length > tabIndex && secondaryTraces[tabIndex] != null)
                        { secondaryTraces[tabIndex].UpdatePicture(); }
                        tabIndex = outputTabs.SelectedIndex;
                        if (tabIndex >= 0 && quaternaryTraces != null && quaternaryTraces.Length > tabIndex && quaternaryTraces[tabIndex] != null)
                        { quaternaryTraces[tabIndex].UpdatePicture(); }
                        tabIndex = settingsTabs.SelectedIndex;
                        if (tabIndex >= 0 && tertiaryTraces != null && tertiaryTraces.Length > tabIndex && tertiaryTraces[tabIndex] != null)
                        { tertiaryTraces[tabIndex].UpdatePicture(); }
                        tabIndex = statusTabs.SelectedIndex;
                        // Traces on the status tab are invalidated without erasing instead of
                        // being rebuilt through UpdatePicture.
                        if (tabIndex >= 0 && quinaryTraces != null && quinaryTraces.Length > tabIndex && quinaryTraces[tabIndex] != null)
                        { foreach (ChannelTraceControl trace in quinaryTraces[tabIndex].Traces) trace.InvalidateWithoutErase(); }
                    }
                }

                if (tick % 2000 == 0)
                {
                    bool usvMode = ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode);
                    if (ChannelHub.IsIdle)  // If not currently running
                    {
                        // The preference stores tenths, e.g. 45 gives 4.5 standard deviations,
                        // which becomes 9.0 in USV mode.
                        double stdDevs = (double)ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.AutoThresholdStandardDeviationsTimeTen) / 10.0;
                        if (usvMode) { stdDevs *= 2; }
                        for (int boxIndex = 0; boxIndex < ChannelHub.AppSession.StationCount; boxIndex++)
                        {
                            // Only the active box gets new thresholds; the other boxes keep
                            // theirs.
                            if (ChannelHub.AppSession.Devices[boxIndex] != null && ChannelHub.ActiveBoxIndex == boxIndex)
                            {   // Electrophysiology should run on this box now
                                // Counts down from ChannelCount - 1 to 0, because the
                                // post-decrement test stops after channel 0.
                                for (int channel = ChannelHub.AppSession.Devices[boxIndex].Layout.ChannelCount; channel-- > 0;)
                                {
                                    ChannelState channelState = ChannelHub.AppSession.EphysData[boxIndex, channel];
                                    global::MiteVex.DataStructures.VirtualUnitInfo unitInfo = ChannelHub.AppSession.Config.GetUnitInfo(boxIndex, channel);
                                    if (unitInfo != null) unitInfo.ThresholdVoltage = channelState.Statistics.ComputeThreshold(stdDevs);
                                }
                            }
                        }
                    }
                }

                if (!ChannelHub.DisplayFrozen && tick % defaultLineWidth == 0)
                {
                    channelCount = 1;    // new pages declared empty
                    int eraseInterval = ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.SpikeEraseInterval);
                    // The selected debug tab's Tag holds its box index. With no tabs, tabBox stays
                    // -1 and nothing is erased.
                    global::System.Windows.Forms.TabPage tb = (debugTabs != null && debugTabs.TabCount > 0) ? debugTabs.SelectedTab : null;
                    int tabBox = -1;
                    if (tb != null) { tabBox = (int)tb.Tag; }
                    // Statistics are erased on ticks that are multiples of SpikeEraseInterval
                    // while spikes are shown and that box is acquiring, or whenever isStreaming is
                    // set. isStreaming is then cleared, so that request is served once.
                    if (tb != null && ((tick % eraseInterval == 0 && preferences.SpikesCheckBox.Checked &&
                        ChannelHub.IsBoxAcquiring(tabBox)) || isStreaming))
                    {  // Erase channel stats, spikes 
                        if (tabBox >= 0 && primaryTraces[tabBox] != null) { primaryTraces[tabBox].EraseStatistics(); }
                        isStreaming = false;
                    }

                    // zoomLevel and selectedChannel are fields, so the walk resumes on the next
                    // call where this one stopped, and startBox marks where to stop after one full
                    // lap.
                    int startBox = zoomLevel;   // Don't loop around the edge
                    int renderedCount = 0;
                    while (primaryTraces != null)
                    {
                        // Each iteration moves one channel forward. Going past a box's last panel,
                        // or finding a missing display or an inactive box, moves on to the next
                        // box with selectedChannel set to -1, so the next increment lands on
                        // channel 0. Example: with four displays and active box 1, starting at box
                        // 1 channel 2 of 3 panels, channel 3 is past the end, boxes 2, 3 and 0 are
                        // skipped, and the walk stops on reaching box 1 again.
                        selectedChannel++;
                        // Also limits the walk to the configured box count even if more displays
                        // exist; wrapping here ends the walk at once when startBox is 0.
                        if (zoomLevel >= primaryTraces.Length || zoomLevel >= ProgramPreferences.BoxCount)
                        {     // Start over from first box
                            zoomLevel = 0;
                            if (zoomLevel == startBox)
                            {     // Gone through all EphysDisplays
                                break;
                            }
                            selectedChannel = 0;
                        }
                        if (primaryTraces[zoomLevel] == null)
                        {      // This EphysDisplay doesn't exist, go to next
                            zoomLevel = (zoomLevel + 1) % primaryTraces.Length;
                            selectedChannel = -1;
                            if (zoomLevel == startBox)
                            {     // Gone through all EphysDisplays
                                break;
                            }
                            continue;
                        }
                        if (zoomLevel != ChannelHub.ActiveBoxIndex)
                        {     // Don't acquire electrophysiology data
                            zoomLevel = (zoomLevel + 1) % primaryTraces.Length;
                            selectedChannel = -1;
                            if (zoomLevel == startBox)
                            {     // Gone through all EphysDisplays
                                break;
                            }
                            continue;
                        }
                        if (zoomLevel < primaryTraces.Length &&
                            selectedChannel >= primaryTraces[zoomLevel].Panels.Length)
                        {
                            selectedChannel = -1;
                            zoomLevel = (zoomLevel + 1) % primaryTraces.Length;
                            if (zoomLevel == startBox)
                            {     // Gone through all EphysDisplays
                                break;
                            } continue;
                        }
                        // The RMS panel comes from secondaryTraces using the same box and channel
                        // indices as the spike panel.
                        global::ClassLibraryShared.SizeablePanel spikePanel = primaryTraces[zoomLevel].Panels[selectedChannel];   // Render panel for spike channel
                        global::ClassLibraryShared.SizeablePanel rmsPanel = secondaryTraces[zoomLevel].Panels[selectedChannel]; // RMS panel for spike channel
                        if (spikePanel != null && rmsPanel != null)
                        {
                            ChannelState data = ChannelHub.AppSession.EphysData[zoomLevel, selectedChannel];
                            if (data != null)
                            {
                                renderedCount++;
                                global::MiteVex.DataStructures.VirtualUnitInfo unit = ChannelHub.AppSession.Config.GetUnitInfo(zoomLevel, selectedChannel);
                                // Spikes are handled only when the spikes checkbox is on and the
                                // channel has unit info. Otherwise a live channel is only
                                // invalidated when its box's ephys tab is the selected debug tab.
                                bool renderSpikes = preferences.SpikesCheckBox.Checked && unit != null;
                                if (renderSpikes)
                                {     // Rendering spike events
                                    if (data.EraseRequested)
                                    {    // Erase Channel Stats and spikes
                                        // The erase request is cleared only when the panel is
                                        // visible and EraseChannel returns true; otherwise it
                                        // stays set and is retried on a later pass. A successful
                                        // erase ends the walk for this tick.
                                        if (spikePanel.Visible && primaryTraces[zoomLevel].EraseChannel(selectedChannel))
                                        {
                                            data.EraseRequested = false;
                                            spikePanel.Invalidate(false);     // Erase at next refresh
                                            break;
                                        }
                                    }
                                    else if (spikePanel.ErasePending())
                                    {     // Waveforms not erased yet, clean them up
                                        spikePanel.Invalidate();
                                    }
                                }
                                else if (data.IsLive)
                                {     // Live and recording spike events
                                    int ephysTab = ChannelHub.AppSession.Tabs.GetEphysTabIndexFromBoxIndex(zoomLevel);
                                    if (ephysTab == debugTabs.SelectedIndex)
                                    {
                                        spikePanel.Invalidate();  // Make sure any erase at next rendering
                                        // Ends the walk here, so the next tick resumes at the
                                        // following channel.
                                        break;
                                    }
                                }
                            }
                        }
                    } // stop going through spike channels/boxes
                }    // Time to update graphic displays
            }
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread, it queues itself through BeginInvoke
        /// with a cached delegate and returns before any cell is set. Each ADC takes two adjacent
        /// columns, name then voltage, e.g. ADC 3 writes columns 5 and 6, so column 0 is never
        /// written here.
        /// </summary>
        public void SetStationCell(int boxIndex, /* box number -1 */ int adcNumber/* ADC number, 1-based */, string adcName /* ADC name */, decimal adcVoltage /* ADC voltage */)
        {
            if (InvokeRequired)
            {
                if (triggerOptions == null) { triggerOptions = new MainForm.TriggerOptions(SetStationCell); }
                BeginInvoke(triggerOptions, boxIndex, adcNumber, adcName, adcVoltage);
                return;
            }
            if (adcNumber < 1 || adcNumber > 64) return;   // Only 64 ADCs per box recognized
            // Without behavioral hardware the rebuild leaves no event grid.
            if (eventGrid == null) return;
            eventGrid.Rows[boxIndex].Cells[adcNumber * 2 - 1].Value = adcName;
            eventGrid.Rows[boxIndex].Cells[adcNumber * 2].Value = adcVoltage;
        }

        private void RefreshCheckboxes()
        {    // multiple boxes state changed
            ftDevices.UpdateCheckboxArray();
        }

        /// <summary>
        /// Pairs with OnGridMouseUpUnlockCell: on a data entry column, the clicked cell is
        /// read-only and focus sits on the menu while the button is down, and mouse-up makes the
        /// cell editable again. Clicks on the header row (RowIndex -1) are ignored.
        /// </summary>
        private void OnGridMouseDownLockCell(object sender, MouseEventArgs e)
        {
            DataGridView.HitTestInfo hit = eventRelay.MainGrid.HitTest(e.X, e.Y);
            if (hit.ColumnIndex >= SessionTable.checkStartColumn)
            {       // Allow editing of data entry scalars
                if (hit.RowIndex < 0) return;
                eventRelay.MainGrid.Rows[hit.RowIndex].Cells[hit.ColumnIndex].ReadOnly = true;
                mainMenu.Focus();
            }
        }

        /// <summary>
        /// Routes by the clicked column: data entry columns are unlocked, the wideband column opens
        /// the view for that row's station, and the video column warns when the box is running.
        /// </summary>
        private void OnGridMouseUpUnlockCell(object sender, MouseEventArgs e)
        {
            DataGridView.HitTestInfo hit = eventRelay.MainGrid.HitTest(e.X, e.Y);
            if (hit.ColumnIndex >= SessionTable.checkStartColumn)
            {       // Allow editing of data entry scalars
                if (hit.RowIndex < 0) return;
                eventRelay.MainGrid.Rows[hit.RowIndex].Cells[hit.ColumnIndex].ReadOnly = false;
                autoScrollCheckBox.Focus();  // Ensures value is written to table
                eventRelay.MainGrid.ClearSelection();   // Don't start with any field highlighted
            }
            else if (hit.ColumnIndex == SessionTable.widebandColumn)
            {     // Electrophysiology button
                // Any click on a data row opens the wideband view for that station if its
                // device is connected.
                if (hit.RowIndex >= 0)      // Not checkbox, not the header row
                {
                    int row = hit.RowIndex;
                    // The view opens only when the row's wideband flag is set and the device
                    // reports a connection; the row index is used directly as the device index.
                    if (eventRelay.GetWideband(row))
                    {
                        ChannelInfo device = ChannelHub.AppSession.Devices[row];
                        if (device.IsConnected())
                        {
                            sharedState.SelectBox(row);
                            sharedState.Show();
                        }
                    }
                }
            }
            else if (hit.ColumnIndex == SessionTable.videoColumn)
            {
                int row = hit.RowIndex;
                // Only a running box triggers the warning; the click itself is not blocked.
                if (row >= 0 && boxes[row].CurrentState.IsRunning)
                {   // USVbox Callback setDataChangedHandler wasn't called before this box was created
                    Logger.ShowWarning("Warning: changes to video tracking will not take effect until next session.");
                }
            }
        }

        /// <summary>
        /// Header clicks, rows beyond the device array, null devices and cells the relay marks as
        /// not editable are all rejected before the start or stop column is handled.
        /// </summary>
        private void OnGridCellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            int row = e.RowIndex;
            if (row < 0) { return; }
            if (e.ColumnIndex < 0) return;
            if (row >= ChannelHub.AppSession.Devices.Length) return;
            ChannelInfo device = ChannelHub.AppSession.Devices[row];
            if (device == null) { return; }
            bool editable = eventRelay.IsCellEditable(row, e.ColumnIndex);
            if (!editable) return;

            if (e.ColumnIndex == SessionTable.startColumn)
            {
                // ok records whether ephys can be recorded. Only the first failed check sets the
                // message, so a stopped display hides the no-data message.
                bool ok = true; string message = "";
                if (!ChannelHub.DisplayRunning)
                {   // Make sure we learned something about hardware configuration
                    message = "Ephys display is not running (it can be started by clicking \"Start Display\" button near top of window)";
                    ok = false;
                }
                if (!device.DataReceived)
                {     // Did not receive any data, maybe because electrophysiology hardware is not installed
                    if (ok)
                    {
                        message = "No incoming data arriving for station " + ProgramPreferences.GetBoxIdAt(row) + ". Hardware may not be installed, powered on, or configured";
                        ok = false;
                    }
                }
                if (!ok)
                {
                    // Answering Yes keeps ok false, so the session starts without ephys and with
                    // mode text TTL_only.
                    DialogResult answer = MessageBox.Show(message + "\r\n\r\nContinue anyway? Will only record TTL signals, without electrophysiology.", "Warning", MessageBoxButtons.YesNo);
                    if (answer == DialogResult.No) return;
                }
                string subject = eventRelay.GetSubjectName(e.RowIndex);
                if (subject == null || subject == "")
                {
                    DialogResult answer = MessageBox.Show("You didn't enter a subject name, hence no name will be incorporated into filename. Proceed anyway?", "Warning", MessageBoxButtons.YesNo);
                    if (answer == DialogResult.No) return;
                    // A null subject is normalized to an empty string before it is passed on.
                    subject = "";
                }
                // ok selects both the ephys flag and the mode label, e.g. false passes false and
                // "TTL_only".
                frameQueue.StartSession(row, ok, subject, ok ? "Ephys" : "TTL_only", LocalOrRemote.Local, eventRelay.GetWideband(row), eventRelay.GetVideoChecked(row));
            }
            else if (e.ColumnIndex == SessionTable.stopColumn)
            {
                frameQueue.StopBox(row);
            }
        }

        private void ShutdownForm()
        {
            // Only the pass where AuxForm reports ApplicationExiting sets ShuttingDown, which
            // makes OnDisplayTick return at once, and stops periodicTimer. Every pass closes
            // AuxForm and clears the reference.
            if (Logger.AuxForm.ApplicationExiting)    // Close event is called for each GUI form. Only act once.
            {
                Logger.ShuttingDown = true;
                periodicTimer.Stop();
            }
            Logger.AuxForm.Close();
            Logger.AuxForm = null;
        }

        private void OnFormLoad(object sender, EventArgs e)
        {
            // Reopens the assignment dialog, logging the device map each round, until all devices
            // are assigned. Cancel leaves the loop with devices still unassigned, and a null
            // ftDevices skips it.
            while (ftDevices != null && !ftDevices.DeviceDictionaryForm.AreAllDevicesAssigned())
            {
                MessageBox.Show("Some USB devices were detected that are not assigned to a behavioral station, or not assigned a device type.  You will now be shown a dialog box to make these assignments.");
                Logger.Log(ftDevices.DeviceDictionaryForm.GetDeviceMapString());
                DialogResult result = ftDevices.ShowDialogDeviceInfoForm();
                if (result == DialogResult.Cancel) { break; }
            }
            Process process = Process.GetCurrentProcess();
            try
            {
                process.PriorityClass = ProcessPriorityClass.RealTime;     // Promote the executable in Windows in order to optimize for the intensive DAQ library calls
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Without the right to raise the priority (Linux, non-root), the program runs at normal priority.
            }
            // The current thread is raised to Highest whether or not the process priority change
            // succeeded.
            Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Highest;
            if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.VerboseDiagnosticMode))
            {
                // The logged threshold is twice TickPeriod, e.g. a TickPeriod of 2 gives slice
                // gaps over 4 ms.
                Logger.Log("Logging slice gaps > " + (ProgramPreferences.TickPeriod * 2) + " ms\n");
            }
            if (displayOptions == null)
            {      // Redraw time, occasionally
                // Created once and kept for later calls.
                displayOptions = new MainForm.TickCallback(ProcessIncomingData);
            }
            BringToFront();
            periodicTimer.Start();
            // zoomFactor takes the clock reading after the timer has been started.
            zoomFactor = Clock.Read();
        }

        /// <summary>
        /// Checks whether the current Windows identity is in the built-in Administrators role,
        /// using Windows security types.
        /// </summary>
        public static bool IsRunningAsAdministrator()
        {
            // Test administrator status
            System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(identity);
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Does nothing when the file is absent. Otherwise cmd runs takeown, and icacls then grants
        /// the current user (cmd expands %username%) full control only if takeown succeeded,
        /// because &amp;&amp; stops on failure. File.Delete then runs and throws if access is still
        /// denied.
        /// </summary>
        private void TakeOwnershipAndDelete(string path)
        {
            if (File.Exists(path))
            {
                using (Process process = new Process())
                {
                    // The /c switch ends the command once takeown and icacls have run, and the
                    // delete waits for it.
                    process.StartInfo = new ProcessStartInfo("cmd.exe", "/c takeown /f \"" + path + "\" && icacls \"" + path + "\" /grant %username%:F");
                    process.Start();
                    process.WaitForExit();
                }
                File.Delete(path);
            }
        }
    }
}
