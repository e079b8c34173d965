/*
 * Rebuilds the main form's station layer and keeps each station's tab, grid row and start/stop
 * controls in step with its session state. RebuildStations tears down and recreates the preamp
 * reader, the station parser and log-box arrays, the session grids and the station tab pages, then
 * reconnects the native library and restores the periodic timer. UpdateStationTab is the single
 * refresh point per station: it marshals itself onto the UI thread, then writes the running state
 * into the tab text, event grid row, session labels and frame queue. SetBoxEnabled and
 * HandleBoxUpdate route session events into that refresh, and the Show/Select methods translate a
 * station index into tab positions using boxIndexOffset.
 */
namespace App
{
	using MiteVex;
	using ClassLibraryShared;
	using System;
	using System.Windows.Forms;

	internal partial class MainForm : System.Windows.Forms.Form
	{

		#region Session event handlers

		/// <summary>
		/// Called with a station's new running state; when a session has stopped, the station's
		/// virtual output flags are pushed into the shadow grid before the tab and button refresh.
		/// </summary>
		private void SetBoxEnabled(bool running, int stationIndex)
		{
			#region Send/print message, if first information is available

			if (!running)
			{
				var session = boxes[stationIndex];
				// No DeviceManager means no output values exist yet, so the grid is left
				// unchanged.
				if (session.CurrentState.DeviceManager != null)
				{
					eventRelay.SetCheckValues(SessionTable.GridKind.Shadow, stationIndex,
						16, session.CurrentState.DeviceManager.VirtualOutputsForAllBoxes.GetBoolArray(stationIndex));
				}
			}

			#endregion

			UpdateStationTab(stationIndex); // Update start/stop button for station

			#region Update start/stop button for Spikes form

			// Only the station currently selected in ChannelHub drives the Spikes start/stop
			// button, and the button is enabled only while that station is not running.
			if (stationIndex >= 0 && stationIndex < ProgramPreferences.BoxCount
				&& ChannelHub.SelectedStation == stationIndex)
			{
				// The data here is from the session that is selected in the Spikes form
				if (preferences.InvokeRequired)
				{
					Delegate theDel = new System.Action(delegate
					{
						preferences.StartStopButton.Enabled = !running;
					});
					// BeginInvoke queues the change on the form's thread and returns without
					// waiting, so the button may update after this method has returned.
					BeginInvoke(theDel);
				}
				else
				{
					preferences.StartStopButton.Enabled = !running;
				}
			}

			#endregion
		}

		/// <summary>
		/// The running flag is not used here; UpdateStartStopButton is left to read the station's
		/// state itself.
		/// </summary>
		private void HandleBoxUpdate(int stationIndex, bool running)
		{
			UpdateStartStopButton(stationIndex);
		}

		#endregion

		/// <summary>
		/// onComplete is only invoked when the rebuild reaches its end; the busy check and the
		/// splash-screen exit check return early without calling it.
		/// </summary>
		private void RebuildStations(System.Action onComplete)
		{
			#region To the extent possible, prepare for reset
			// Nothing has been stopped yet at this point, so bailing out here leaves the timer and
			// reader untouched.
			if (ChannelHub.IsBusy())
			{
				return;
			}

			// The timer's state is remembered so it can be restarted at the end only if it was
			// running before.
			var spikeTimerIsRunning = periodicTimer.IsRunning;
			periodicTimer.Stop();

			if (preampReader != null)
			{
				// A Channel manager cell still being edited is committed, so the save holds it.
				ChannelHub.AppSession.ConfigurationWindow.CommitEdits();
				preampReader.ApplyLatencyConfig();
				// note that this can take a second or so
			}
			ProgramPreferences.LoadPreferences();
			timingSource.BoxNumber.
				Minimum = ProgramPreferences.FirstBoxId.Value;
			timingSource.BoxNumber.
				Maximum = ProgramPreferences.LastBoxId.Value;
			// Shutdown runs after ApplyLatencyConfig so the reader's configuration is saved before
			// it is released.
			if (preampReader != null)
			{
				preampReader.Shutdown();
					// If we don't do the following, this can cause graphics problems when we create a new Spikes form
				preampReader = null;
			}

			// A new reader is created only when at least one hardware device is in use; otherwise
			// preampReader stays null and the non-ephys branches below are taken.
			if (ChannelHub.AppSession.Hardware.CountDevicesInUse() > 0)
			{
				tickCounter = 0;
				preampReader = new ParallelPortLatencyTester();
			}
			// The new reader's channels start from the defaults; the settings saved at the last
			// exit (or the file the preference names) are read back over them.
			selectStartupConfigFile();

			Clock.Reset();
			statusReporter.Clear();

			sharedState = new SharedState();
			sharedState.Initialize();

			// Both arrays are sized from the freshly loaded BoxCount, and ChannelHub is given the
			// same array instance, so later per-station writes are visible through ChannelHub.
			boxes = new BasicParser[ProgramPreferences.BoxCount];
			logBoxes = new RichTextBox[ProgramPreferences.BoxCount];
			ChannelHub.BoxSessions = boxes;

			if (ProgramPreferences.FirstRun)
			{
				ProgramPreferences.FirstRun = false;
			}

			if (Logger.SplashScreen != null)
			{
				// If the application is exiting, the rebuild stops here and the timer stopped
				// above stays stopped.
				if (Logger.SplashScreen.ApplicationExiting)
				{
					return;
				}
				Logger.SplashScreen.UpdateLabelText("Creating graphics ....", 1);
			}
			Logger.GraphicsManager.
				AttachDevice(preampReader, this);
			// The station views below need the installed USB devices, so they are counted first.
			if (ftDevices != null)
			{
				ftDevices.ScanDevices(0, false);
			}

			// The behavioral flag depends only on whether the USB device form reports any
			// installed device; with no ftDevices the flag is false.
			if (ftDevices == null || ftDevices.DeviceDictionaryForm.CountInstalledUSBDevices() == 0)
			{
				Logger.HasBehavioralHardware = false;
				// Remove Behavioral tab
			}
			else
			{
				Logger.HasBehavioralHardware = true; // Add Behavioral tab
			}
			if (Logger.IsBehaviorAvailable() &&
				Logger.HasBehavioralHardware)
			{
				boxViewer =
						new StationLogView(boxSelector,
							Language.KeyDescriptions,
							Language.KeyNames);
			}

			pluginHost.StatusReporter = statusReporter;
			zoomLevel = 0;
			selectedChannel = 0;
			#endregion

			#region Create graphics

			eventSplitter.Panel1.Controls.Clear();
			preferences.ResetView();
			logger.ResetView();
			channelView.ResetView();
			recorder.ResetView();
			deviceView.ResetView();
			outputView.ResetView();

			bool spikesOnly = false;
			if (preampReader != null && !spikesOnly)
		
			{
				// Spikes stuff
				if (ChannelHub.AppSession.GetRecorder() != null && ChannelHub.AppSession.GetRecorder().NeedsHighPriority())
				{
					// Raising this thread's priority only happens when the recorder asks for it.
					SetThreadPriority((System.IntPtr)System.AppDomain.GetCurrentThreadId(), 31);
				}

				ChannelHub.SelectedStation = -1;

				// USV mode places the logger view in the splitter panel; otherwise the preferences
				// view is used, and either one supplies primaryTraces.
				if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode))
				{
					eventSplitter.Panel1.Controls.Add(logger);
					logger.Dock = DockStyle.Fill;
					logTab.Text = "Show USV";
					logger.Initialize(out primaryTraces,
						new TabDescriptor(preampReader, debugTabs, "USV", tabContextMenu, null, true));
				}
				else
				{
					eventSplitter.Panel1.Controls.Add(preferences);
					preferences.Dock = DockStyle.Fill;
					logTab.Text = "Show Spikes";
					preferences.Initialize(out primaryTraces,
						new TabDescriptor(preampReader, debugTabs, "Spikes", tabContextMenu, null, true));
				}

				channelView.Initialize(out secondaryTraces,
					new TabDescriptor(preampReader, channelTabs, "Clusters", null, channelContextMenu, true));

				recorder.Initialize(out tertiaryTraces,
					new TabDescriptor(preampReader, settingsTabs, "Rasters", null, null, false));

				deviceView.Initialize(out quaternaryTraces,
					new TabDescriptor(preampReader, outputTabs, "ISI", null, null, false));

				outputView.Initialize(out quinaryTraces,
					new TabDescriptor(preampReader, statusTabs, "LFP", gridContextMenu, null, false));
			}
			else
			{
				if (ChannelHub.AppSession.IsLoading || spikesOnly)
				{
					// If EPPM is in the process of loading OR Med-PC is not available ... 
					var logBox = Logger.CreateLogBox();
					eventSplitter.Panel2.Controls.Clear();
					eventSplitter.Panel2.Controls.Add(logBox);
						// ... then that's the only graphic that's relevant, so add it to main form
				}
				pauseButton.Enabled = false;
			}

			frameQueue.ConfigureBoxes(ProgramPreferences.BoxCount, this, ftDevices);
			#endregion

			#region Behavioral tab (if any)

			// Without behavioral hardware every main tab except the first is removed and
			// acquisitionTab is cleared, which also skips the shadow grid setup below.
			mainToolStrip.Items.Remove(startButton);
			if (!Logger.HasBehavioralHardware)
			{
				while (mainTabs2.TabCount > 1)
				{
					// Since we want to delete arbitrary tabs, can't use a foreach
					mainTabs2.TabPages.RemoveAt(1);
				}
				analysisTab.Text = "Status";
				acquisitionTab = null;
			}
			if (Logger.IsBehaviorAvailable() &&
				Logger.HasBehavioralHardware)
			{
				if (boxTab == null)
				{
					// Kluge to get tab stops written out at the beginning rather than the end:
					boxTab = previewTab;
					mainTabs.TabPages.Add(boxTab);
				}
			}
			else
			{
				// When behavior is unavailable the box tab is taken out and kept in previewTab, so
				// a later rebuild with behavior can re-add the same page; boxIndexOffset drops to
				// 0 so station tabs start at the first page.
				if (boxTab != null)
				{
				// Kluge
					previewTab = boxTab;
					mainTabs.TabPages.Remove(boxTab);
					boxTab = null;
				}
				boxIndexOffset = 0;
				eventGrid = null;
			}

			// A new SessionTable is built on every rebuild, so its grid handlers are attached here
			// to the new grids.
			eventRelay =
				new SessionTable(ProgramPreferences.BoxCount,
					Logger.HasBehavioralHardware);

			eventRelay.MainGrid.CellContentClick +=
				OnGridCellContentClick;
			eventRelay.MainGrid.MouseDown += OnGridMouseDownLockCell;
			eventRelay.MainGrid.MouseUp += OnGridMouseUpUnlockCell;

			analysisTab.Controls.Clear();
			analysisTab.Controls.Add(eventRelay.MainGrid);

			if (acquisitionTab != null)
			{
				acquisitionTab.Controls.Clear();
				acquisitionTab.Controls.Add(eventRelay.ShadowGrid);
				eventRelay.ShadowGrid.CellValueChanged +=
					VirtualOutputsGridView_OnCellValueChanged;
				// The event grid gets one Station column plus a label and value column per output;
				// with MaxOutputs of 3 that gives 7 columns.
				if (eventGrid != null)
				{
					eventGrid.Columns.Clear();
					eventGrid.Columns.Add("Box", "Station ");
					eventGrid.Columns[0].SortMode = DataGridViewColumnSortMode.NotSortable;

					for (var n = 0; n < ProgramPreferences.MaxOutputs; n++)
					{
						string nn = (n + 1).ToString();
						int columnIx;

						columnIx = eventGrid.Columns.Add("ColumnOutput" + nn, nn);
						using (DataGridViewColumn column = eventGrid.Columns[columnIx])
						{
							column.SortMode = DataGridViewColumnSortMode.NotSortable;
							column.Width = 70;
						}

						columnIx = eventGrid.Columns.Add("ColumnValue" + nn, " ");
						using (DataGridViewColumn column = eventGrid.Columns[columnIx])
						{
							column.SortMode = DataGridViewColumnSortMode.NotSortable;
							column.Width = 50;
							column.DefaultCellStyle.Format = "0.###";
						}
					}
				}
			}
			#endregion

			#region Medstation tabs

			if (ftDevices != null)
			{
				ftDevices.UpdateCheckboxArray();
			}

			// Pages before boxIndexOffset are kept; everything from that position on is treated as
			// a station page and removed.
			while (analysisTabs.TabPages.Count > boxIndexOffset)
			{
				// Remove medstation tab pages; since we want to delete arbitrary tabs, we can't use a foreach loop
				analysisTabs.TabPages.RemoveAt(boxIndexOffset);
			}

			for (var n = 0; n < ProgramPreferences.BoxCount; n++)
			{
				// The array was just allocated, so every slot is null here and each station gets a
				// new parser.
				if (boxes[n] == null)
				{
					boxes[n] = new BasicParser();
				}
				// Station n is labelled by adding n to FirstBoxId, and its page lands at index n +
				// boxIndexOffset, which is the mapping ShowStationTab and UpdateStationTab rely
				// on.
				var ci = ProgramPreferences.FirstBoxId.AddOffset(n);
				string nn = "Station  " + ci;
				var t = new TabPage(nn);
				analysisTabs.TabPages.Add(t);

				logBoxes[n] = new RichTextBox();
				logBoxes[n].DetectUrls = false;
				logBoxes[n].Dock = DockStyle.Fill;
				logBoxes[n].Font = StationDefaults.DisplayFont;
				t.Controls.Add(logBoxes[n]);
				logBoxes[n].AppendText(nn + "\r\n");

				if (eventGrid != null)
				{
					// Rows are added in station order, so row n of the event grid belongs to
					// station n.
					eventGrid.Rows.Add();
					eventGrid.Rows[n].Cells[0].Value = ci;
				}

				boxes[n].CurrentState.Attach(ftDevices, n, ci, logBoxes[n]);
			}

			PerformLayout();
			UpdateStationViews();

			#endregion

			#region Create (MED/ED gateway)

			// A failure to reach the native library is reported and recorded in
			// NativeLibraryAvailable but does not stop the rebuild; ephys setup continues.
			try
			{
				NeuroLibNative.SetFirstBoxID(ProgramPreferences.FirstBoxId.Value);
				Logger.NativeLibraryAvailable = true;
			}
			catch (Exception x)
			{
				MessageBox.Show("Behavioral/video integration with Med-PC or Python code is unavailable because program could not communicate with DLL: \"NS_Library.dll\", " + x.Message + ".\r\n\r\nEphys recording will still be available.");
				Logger.NativeLibraryAvailable = false;
			}
			#endregion

			// ChannelHub is sized to zero channels when there is no preamp reader.
			ChannelHub.Initialize(preampReader != null ? ChannelHub.AppSession.ChannelCount : 0);
			for (var n = 0; n < preampMissCounts.Length; n++)
			{
				preampMissCounts[n] = 0;
			}

			// Restarting the timer, clearing the channel selection and auto-starting ephys are
			// skipped when the splash screen reports the application is exiting, but onComplete
			// below still runs.
			if (Logger.SplashScreen == null || !Logger.SplashScreen.ApplicationExiting)
			{
				if (spikeTimerIsRunning)
				{
					periodicTimer.Start();
				}
				if (preampReader == null && logTab != null && mainTabs.Contains(logTab))
				{
					mainTabs.SelectTab(logTab);
				}
				ChannelHub.SelectChannel(-1, -1);

				// With a reader and the auto-start preference on, analog acquisition starts
				// immediately; in every other case ChannelHub is set to Idle.
				if (preampReader != null && ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.AutomaticallyStartEphys))
				{
					preampReader.StartAnalogChannels(false, false);
				}
				else
				{
					ChannelHub.SetStatus(ChannelHub.ChannelChangeArgs.Idle);
				}
			}

			if (onComplete != null)
			{
				onComplete();
			}
		}

		private void HandleDataEvent(ChannelHub.DataEvent dataEvent)
		{
			statusReporter.Report(dataEvent);
		}

		public void SelectStation(int stationIndex)
		{
			// Returns without action when the box tab is absent or not currently in mainTabs.
			if (boxTab == null || !mainTabs.TabPages.Contains(boxTab))
				// there aren't any such tabs
				return;

			// If we're dealing with an advanced station tabs we may have to go through a kluge to get it to show up, since "DataGridView" graphics are so slow to change.
			mainTabs.SelectTab(boxTab);

			// Go to Med tab
			if (stationIndex >= 0 && stationIndex < boxSelector.TabCount)
			{
				boxSelector.SelectedIndex = stationIndex;
			}
		}

		public void ShowOverviewTab()
		{
			mainTabs.SelectTab(defaultTab);
				// Go to Hardware tab; this is always possible

			analysisTabs.SelectedIndex = 0;
		}

		// We pass an index to the tab pages collection ...
		public void ShowStationTab(int stationIndex)
		{
			TabControl.TabPageCollection tabPageCollection = analysisTabs.TabPages;
			// Valid indices run from 0 to Count - boxIndexOffset - 1; for example with offset 1
			// and 5 pages, stations 0 to 3 exist and station 2 selects page 3.
			if (stationIndex >= tabPageCollection.Count - boxIndexOffset || stationIndex < 0)
			{
				MessageBox.Show("Warning: program is trying to show nonexistent tab index " + stationIndex);
				return;
			}
			analysisTabs.SelectedIndex =
				stationIndex + boxIndexOffset;
		}

		// stationIndex is a 0-based index into count potential graphics
		public void UpdateStationTab(int stationIndex)
		{
			// Calls from other threads re-post this method to the UI thread and return at once, so
			// the work below always runs on the form's thread.
			if (InvokeRequired)
			{
				Delegate theDel = new System.Action(delegate
				{
					UpdateStationTab(stationIndex);
				});
				BeginInvoke(theDel);
				return;
			}

			TabControl.TabPageCollection tabPageCollection = analysisTabs.TabPages;
			var running = boxes[stationIndex].CurrentState.IsRunning;

			string experimentTitle;
			if (running)
			{
				experimentTitle = boxes[stationIndex].InputHandler.Title;
				// A running session with an empty title is labelled as remotely controlled.
				if (experimentTitle == null || experimentTitle == "")
				{
					experimentTitle = "Remotely controlled (Med-PC)";
				}
			}
			else
			{
				experimentTitle = "--- No session running ---";
			}

			// The stop state in the session table is set before the tab index range is checked.
			eventRelay.SetStopEnabled(stationIndex, running);

			if (stationIndex >= tabPageCollection.Count - boxIndexOffset || stationIndex < 0)
			{
				MessageBox.Show("Warning: program is trying to set tab text for nonexistent tab index " + stationIndex);
				return;
			}

			var boxID = ProgramPreferences.FirstBoxId.AddOffset(stationIndex);
			// For a running station with ID 7 this gives "7 - Running", so the tab reads "Station
			// 7 - Running"; when stopped it is just the ID.
			string run = boxID + (running ? " - Running" : "");

			tabPageCollection[stationIndex + boxIndexOffset].Text = "Station  " + run;

			if (eventGrid != null)
			{
				eventGrid.Rows[stationIndex].Cells[0].Value = run;
			}

			eventRelay.SetSessionLabels(stationIndex, experimentTitle, boxes[stationIndex].CurrentState.Subject);
			frameQueue.SetSubjectName(stationIndex, boxes[stationIndex].CurrentState.Subject);

			// The box viewer only tracks running state for stations whose scope is Remote.
			if (boxViewer != null && boxes[stationIndex].Scope ==LocalOrRemote.Remote)
				boxViewer.SetTabRunning(stationIndex, running);
			UpdateStartStopButton(stationIndex); // Update start/stop button for station
		}
	}
}
