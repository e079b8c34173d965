/*
 * Moves each channel viewer between three layouts and drives the periodic processing tick. The
 * three layouts are a tab page in the main tab control, a borderless fill inside a dashboard
 * panel, and a sizable free-floating child of the content panel. SetViewMode is the entry point,
 * also reached from the selector's change event: it passes every host through ApplyModeToAll and
 * ApplyViewMode, shows or hides mainTabs and dashboardView, tells trace panels whether to run, and
 * records CurrentMode. In detached mode LayoutViewers tiles the hosts once and afterwards only
 * pulls stray windows back into view, and a resize forces a fresh tiling. OnSliceTick runs under a
 * lock, skips deferred or overlapping ticks, measures the gap between slices, and every TickPeriod
 * frames calls ProcessChannels, which reads hardware inputs, steps each active box under
 * Logger.SyncRoot and then writes virtual lines.
 */
#pragma warning disable 0168
namespace App
{
    internal partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Places one host's content control according to the mode; because a WinForms control has
        /// a single parent, each Controls.Add below also pulls the content out of wherever it was
        /// before.
        /// </summary>
        private void ApplyViewMode(MainForm.PageHost host, MainForm.ChannelConfig mode)
        {
            System.Windows.Forms.Control content = host.Content;
            System.Windows.Forms.TabPage page = host.Page;
            switch (mode)
            {
                case MainForm.ChannelConfig.Detached: //unlink
                    // Reparents the content from its tab page into the host form, which then
                    // becomes a child of contentPanel.
                    host.Controls.Add(content);
                    this.contentPanel.Controls.Add(host);
                    // Undocked and sizable so it can be positioned freely; ApplyModeToAll calls
                    // LayoutViewers after all hosts are added to set their bounds.
                    host.Dock = System.Windows.Forms.DockStyle.None;
                    host.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
                    break;

                    
                case MainForm.ChannelConfig.Docked://link
                    // Takes the host out of contentPanel so it no longer appears as a floating
                    // viewer.
                    if (this.contentPanel.Controls.Contains(host))
                    {
                        this.contentPanel.Controls.Remove(host);
                    }
                    // Paneled hosts live inside their PanelHost instead of a tab, so their page is
                    // removed to avoid leaving an empty tab behind.
                    if (host.IsPaneled)
                    {
                        if (this.mainTabs.TabPages.Contains(page))
                        {
                            this.mainTabs.TabPages.Remove(page);
                        }
                        host.Controls.Add(content);
                        host.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                        // Borderless plus DockStyle.Fill makes the host occupy the whole
                        // PanelHost.
                        host.PanelHost.Controls.Add(host);
                        host.Visible = true;
                        host.Dock = System.Windows.Forms.DockStyle.Fill;
                    }
                    else
                    {
                        // Hosts without a panel behave as in Tabbed: the page is re-added only if
                        // missing, so repeated calls do not duplicate it.
                        if (!this.mainTabs.TabPages.Contains(page))
                        {
                            this.mainTabs.TabPages.Add(page);
                        }
                        page.Controls.Add(content);
                    }
                    break;

                
                // The host form itself is left out of every container; only its content is shown,
                // inside the tab page.
                case MainForm.ChannelConfig.Tabbed: //tabbed
                    if (this.contentPanel.Controls.Contains(host))
                    {
                        this.contentPanel.Controls.Remove(host);
                    }
                    if (!this.mainTabs.TabPages.Contains(page))
                    {
                        this.mainTabs.TabPages.Add(page);
                    }
                    
                    page.Controls.Add(content);
                    break;
            }
        }


        /// <summary>
        /// Detached hosts are tiled only after every host has been added, so LayoutViewers sees the
        /// full set at once.
        /// </summary>
        void ApplyModeToAll(MainForm.ChannelConfig mode, MainForm.PageHost[] hosts)
        {
            foreach (MainForm.PageHost host in hosts)
            {
                this.ApplyViewMode(host, mode);
            }
            if (mode == MainForm.ChannelConfig.Detached)
            {
                this.LayoutViewers();
            }
        }


        public void SetViewMode(MainForm.ChannelConfig mode)
        {
            // Selecting the current mode again does nothing, which also stops the selector update
            // at the end from looping back into this method.
            if (mode == this.CurrentMode)
            {
                return;
            }

            // The cases below call members of dashboardView, so the tab hosts are laid out first
            // when it has not been created yet.
            if (dashboardView == null)
            {
                LayoutTabHosts();
            }

            switch (mode)
            {
                // Values outside the three modes leave CurrentMode and the selector unchanged.
                default:
                    return;

                case MainForm.ChannelConfig.Docked:
                    this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
                    this.ApplyModeToAll(mode, tabHosts);
                    // Moving mainTabs into the dashboard's left panel takes it out of
                    // contentPanel.
                    dashboardView.GetLeftPanel().Controls.Add(mainTabs);
                    mainTabs.Show();
                    dashboardView.Show();
                    // Only the docked dashboard view sets trace panels to Active; both other modes
                    // set them Inactive.
                    this.NotifyListeners(ChartControlBase.RunState.Active);
                    hiddenButton.Visible = false;
                    break;
                    
                case MainForm.ChannelConfig.Tabbed:
                    this.WindowState = System.Windows.Forms.FormWindowState.Normal;
                    // The selection is captured before pages are removed and re-added, then
                    // restored below, falling back to defaultTab when nothing was selected.
                    System.Windows.Forms.TabPage selectedTab = mainTabs.SelectedTab;
                    if (selectedTab == null)
                    {
                        selectedTab = defaultTab;
                    }
                    this.ApplyModeToAll(mode, tabHosts);
                    // Puts the tab control back into contentPanel after docked mode moved it into
                    // the dashboard.
                    contentPanel.Controls.Add(mainTabs); //tabs in Neurophys Master
                    mainTabs.Show();
                    dashboardView.Hide();
                    this.NotifyListeners(ChartControlBase.RunState.Inactive);
                    mainTabs.SelectedTab = selectedTab;
                    hiddenButton.Visible = false;
                    break;

                case MainForm.ChannelConfig.Detached:
                    this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
                    this.ApplyModeToAll(mode, tabHosts);
                    mainTabs.Hide();
                    dashboardView.Hide();
                    this.NotifyListeners(ChartControlBase.RunState.Inactive);
                    // hiddenButton is shown only in detached mode.
                    hiddenButton.Visible = true;
                    break;
            }
            this.CurrentMode = mode;
            // CurrentMode is set first, so if this assignment raises the selector's change
            // handler, SetViewMode returns early on the matching mode.
            this.deviceSelector.SelectedIndex = (int)mode;
        }


        private void OnModeSelectorChanged(object sender, System.EventArgs e)
        {
            // The index is cast straight to ChannelConfig, so the selector's item order must match
            // the enum values.
            int selectedIndex = this.deviceSelector.SelectedIndex;
            this.SetViewMode((MainForm.ChannelConfig)selectedIndex);
        }


        /// <summary>
        /// Null arrays and null entries are skipped, so panels that were never created are ignored.
        /// </summary>
        private void NotifyListeners(ChartControlBase.RunState state)
        {
            if (this.secondaryTraces != null)
            {
                foreach (GridPanel<SortPolygonOverlay> panel in this.secondaryTraces)
                {
                    if (panel != null)
                    {
                        panel.HandleCellEvent(state);
                    }
                }
            }
            if (this.quaternaryTraces != null)
            {
                foreach (GridPanel<HistogramPanel> histogramPanel in this.quaternaryTraces)
                {
                    if (histogramPanel != null)
                    {
                        histogramPanel.HandleCellEvent(state);
                    }
                }
            }
        }


        void LayoutViewers()
        {
            // After the first tiling, later calls only clamp positions, keeping any moves the user
            // made; OnLayoutResized clears the flag to force a full retile.
            if (this.isInitialized)
            {
                this.ClampViewerPositions();
                return;
            }

            if (this.tabHosts == null || this.tabHosts.Length == 0)
            {
                return;
            }

            int i = 0;

            int columns;
            // The grid has two rows, with 4 columns for more than six hosts and 3 otherwise.
            // Example: an 1200x800 panel with 8 hosts gives cells of 300x400, and host i=5 goes to
            // (300*1, 400*1) = (300, 400).
            if (this.tabHosts.Length > 6)
            {
                columns = 4;
            }
            else
            {
                columns = 3;
            }
            int width = this.contentPanel.Width / columns;
            int height = this.contentPanel.Height / 2;

            foreach (MainForm.PageHost host in this.tabHosts)
            {
                host.Location = new System.Drawing.Point(width * (i % columns), height * (i / columns));
                host.Width = width;
                host.Height = height;
                host.WindowState = System.Windows.Forms.FormWindowState.Normal;
                host.Dock = System.Windows.Forms.DockStyle.None;
                host.Visible = true;
                i++;
            }

            // Marks tiling as done so later detached switches keep the current placement.
            this.isInitialized = true;
        }


        /// <summary>
        /// Any host whose left or top edge lies more than 20 pixels past the far side of
        /// contentPanel's right or bottom edge is moved flush to that edge. Example: a panel 1000
        /// wide and a host 300 wide at x=990 gives 990 &gt; 980, so x becomes 700.
        /// </summary>
        void ClampViewerPositions()
        {
            if (this.tabHosts == null || this.tabHosts.Length == 0)
            {
                return;
            }

            foreach (MainForm.PageHost host in this.tabHosts)
            {
                bool moved = false;
                int x = host.Location.X;
                int y = host.Location.Y;
                if (x > this.contentPanel.Width - 20)
                {
                    x = this.contentPanel.Width - host.Width;
                    moved = true;
                }
                if (y > this.contentPanel.Height - 20)
                {
                    y = this.contentPanel.Height - host.Height;
                    moved = true;
                }
                if (moved)
                {
                    host.Location = new System.Drawing.Point(x, y);
                }
            }
        }


        private void OnFormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // User close requests are cancelled; the form closes only once Logger reports
            // shutdown.
            if (Logger.IsShuttingDown == true)
            {
                return;
            }

            e.Cancel = true;
        }

        
        private void OnLayoutResized(object sender, System.EventArgs e)
        {
            this.isInitialized = false;
            this.LayoutViewers();
        }


        /// <summary>
        /// Makes sure the run-time limit message is shown at most once.
        /// </summary>
        bool runTimeLimitShown;

        private void OnSliceTick(object sender, System.EventArgs e)
        {
            if (Logger.IsShuttingDown == true)
            {
                return;
            }

            try
            {
                lock (this)
                {
                    // Incremented before any early return and decremented in the finally block, so
                    // the count stays balanced on every exit path, including the skip returns.
                    MainForm.instanceCount++;
                    acqStartIndex++;

                    //Check skip ticks
                    if (sampleCounter > 0)
                    {
                        // Counts down ticks deferred after a very long slice gap; such ticks do no
                        // other work.
                        sampleCounter--;
                        return;
                    }

                    // frameCount and idleCounter advance even when the overlap check below
                    // returns, which lets frameCount run above TickPeriod.
                    frameCount++;
                    idleCounter++;
                    // A value above 1 means an earlier call has not yet reached its finally block,
                    // so this call does no work.
                    if (MainForm.instanceCount > 1)
                    {
                        Logger.Log("timer_Tick calls have overlapped. Will skip one tick.\n");
                        return;
                    }

                    if (Logger.Current2.IsRunTimeExceeded(Clock.RunTimeTicks) && !runTimeLimitShown)
                    {
                        // Shown once and modeless: the tick runs on the timer thread inside the lock.
                        runTimeLimitShown = true;
                        GalmevanLibrary.Tools.ModelessMessageBox("Free version is limited to " + (-1d) + " minutes of continuous running. Please close program and relaunch.", 0, "");
                    }
                    // Processing stops here when the licence is invalid and the build is not the
                    // free version.
                    if (Logger.Current2.LicenseValid == false && Logger.Current2.IsFreeVersion == false)
                    {
                        return;
                    }

                    System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Highest;

                    //slice time gap checks : get gap from last slice
                    double now = Clock.GetTime();
                    // On the first measured tick there is no previous slice, so the gap is zero;
                    // afterwards scaleMin holds the time since the last slice and maxSliceGap
                    // keeps the largest seen.
                    if (periodicTimer.ElapsedTicks == 0)
                    {
                        this.scaleMin = 0;
                        this.lastSliceTime = now;
                    }
                    else
                    {
                        this.scaleMin = now - this.lastSliceTime;
                        this.lastSliceTime = now;
                        if (this.scaleMin > maxSliceGap)
                        {
                            maxSliceGap = scaleMin;
                        }
                        // Gaps longer than two tick periods are logged only in verbose diagnostic
                        // mode.
                        if (this.scaleMin > 2 * ProgramPreferences.TickPeriod && ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.VerboseDiagnosticMode))
                        {
                            Logger.Log("Slice gap " + this.scaleMin.ToString("F3") + "\n");
                        }
                    }

                    // Rolling count. Example with TickPeriod 5: at 5 the channels are processed
                    // and the count drops to 0. At 7, after skipped ticks, it drops to 2, so the
                    // next pass comes sooner. Above 50 the count is reset to 0.
                    if (frameCount >= ProgramPreferences.TickPeriod)
                    {
                        // Channel info is fetched before processing so processing time can be
                        // recorded against it afterwards.
                        ChannelInfo channel = ChannelHub.AppSession.GetChannelInfo(ChannelHub.CurrentDevice);

                        //add gap to processor
                        if (!ProgramPreferences.ShowNiSkewNotSliceSkew && this.preampReader != null)
                        {
                            ChannelHub.AppSession.EphysData.AddSliceGap(this.scaleMin, false);
                        }
                        if (frameCount > ProgramPreferences.TickPeriod * 10)
                        {
                            frameCount = 0; //reset if its stuck out of sync
                        }
                        else
                        {
                            frameCount -= ProgramPreferences.TickPeriod; //so its a rolling count that can track if the machine gets behind
                        }

                        this.ProcessChannels();

                        // With diagnostic type 6, offsetX holds how long ProcessChannels took,
                        // measured from the time taken at the start of the tick.
                        if (this.preampReader != null && ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.DiagnosticType) == 6)
                        {
                            this.offsetX = Clock.GetTime() - now;
                            if (channel != null)
                            {
                                ChannelHub.AppSession.EphysData.AddProcessingTime(channel.ChannelIndex, this.offsetX, false);
                            }
                        }

                        // When the timer has stopped, the tick returns before the display update
                        // and the panel notification.
                        if (!periodicTimer.IsRunning) //may have stopped timer during step above
                        {
                            return;
                        }

                        //update Canvas
                        this.BeginInvoke(this.displayOptions);

                    }

                    //inform Panels of slice count, if Panel is listening
                    try
                    {
                        // The context captures acqStartIndex now, so the UI-thread callback queued
                        // by BeginInvoke sees this tick's value even if later ticks change the
                        // field; failures while queuing are ignored.
                        MainForm.TickContext context = new MainForm.TickContext();
                        context.Form = this;
                        context.Index = this.acqStartIndex;
                        this.BeginInvoke(new System.Action(context.Run));
                    }
                    catch (System.Exception)
                    {
                    }

                    // A gap above 5000 sets that many ticks minus 5000 to be skipped; for example
                    // a gap of 6200 skips the next 1200 ticks.
                    if (this.scaleMin > (double)5000)
                    {
                        this.sampleCounter = (int)this.scaleMin - 5000;
                        Logger.Log("Slice gap exceeds 5s. Will skip some ticks to allow system to catch up.\n");
                    }
                }
            }
            finally
            {
                MainForm.instanceCount--;
            }
        }


        /// <summary>
        /// Refreshes hardware inputs, advances every active box by one tick, then writes virtual
        /// outputs and periodically compacts event logs.
        /// </summary>
        private void ProcessChannels()
        {
            if (this.boxes.Length > 0 && this.ftDevices != null)
            {
                // A failed input read is logged, shown in the status line and reported, but the
                // boxes are still processed.
                if (this.ftDevices.CacheAndMapHardwareInputs() == false)
                {
                    Logger.Log("Warning: One or more USB devices is inaccessible (may be unplugged, or in use by another device). Behavioral events may not be recorded.");
                    Logger.ShowStatus("Warning: one or more USB devices unplugged or inaccessible. Behavioral events may not be recorded.");
                    ChannelHub.NotifyDeviceError();
                }
            }

            //for each box
            int index = -1;
            object lockObject = null;
            foreach (Language box in this.boxes)
            {
                // The loop stops at the first null entry, so no box after it is processed.
                if (box == null)
                {
                    break;
                }

                index = box.CurrentState.ThisBoxIndex;
                // Boxes with an index up to and including BoxCount that are marked active are
                // processed.
                if (index <= ProgramPreferences.BoxCount && box.CurrentState.IsActive)
                {
                    box.CurrentState.PrepareTick();

                    bool lockTaken = false;
                    try
                    {
                        // lockObject is assigned inside the Enter call, so the finally block
                        // releases the same object, and only when lockTaken shows it was actually
                        // acquired.
                        System.Threading.Monitor.Enter(lockObject = Logger.SyncRoot, ref lockTaken);
                        box.CurrentState.UpdateInputs(index);

                        if (box.InputHandler != null)
                        {
                            // Pending work runs only while the scheduler is idle; a failure clears
                            // the box and logs any message it produced.
                            if (box.CurrentState.Scheduler.IsBusy() == false)
                            {
                                string message = "";
                                if (box.TryProcessPending(ref message) == false)
                                {
                                    box.ClearAll();
                                    if (message.Length > 0)
                                    {
                                        Logger.LogMessage(message);
                                    }
                                }
                            }

                            if (box.CurrentState.Scheduler.ShouldTerminate() == true)
                            {
                                box.TerminateScript();
                            }
                        }
                        // The tick count advances for every processed box, whether or not it has
                        // an input handler.
                        box.CurrentState.TickCount++;
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            System.Threading.Monitor.Exit(lockObject);
                        }
                    }
                }
            }

            //Write virtual lines after processing all input states, so mapping to multiple lines is consistent
            if (this.boxes.Length > 0 && this.ftDevices != null)
            {
                this.ftDevices.WriteVirtualLinesToHardware();
            }

            //for each box
            if (this.idleCounter >= 10000)
            {
                this.idleCounter = 0;
                foreach (Language box in this.boxes)
                {
                    if (box == null)
                    {
                        break;
                    }

                    index = box.CurrentState.ThisBoxIndex;
                    if (index <= ProgramPreferences.BoxCount && box.CurrentState.IsActive)
                    {
                        box.CurrentState.EventLog.Compact();
                    }
                }
            }

        }


        /// <summary>
        /// Fetches the packed event name list for one box from the native library and hands its
        /// pointer and length to that box's event table; it does nothing when the native library is
        /// not available.
        /// </summary>
        private void UpdateEventNames(int boxIndex)
        {
            if (Logger.IsNativeAvailable == false)
            {
                return;
            }

            int dataLength = 0;
            System.IntPtr data = NeuroLibNative.GetEventNameList(boxIndex, ref dataLength);

            //step through the packed characters, send to box
            this.boxes[boxIndex].CurrentState.EventTable.SetEventNamesFromByteArray(dataLength, data);


        }


        /// <summary>
        /// Forwards the box index and position to the event relay when one is set, and otherwise
        /// does nothing.
        /// </summary>
        public void RelayEvent(int boxIndex, int positionX, int positionY)
        {
            if(this.eventRelay != null)
            {
                this.eventRelay.SetEditableCells(boxIndex, positionX, positionY);
            }
        }
    }
}
