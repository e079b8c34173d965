/*
 * Handles the main form's menu, button and tab events and the acquisition status callback.
 * Settings changes go through `ChannelHub.AppSession.Config` or the selected `virtualUnit`, and
 * are then pushed to `preampReader` with `SyncSettings` or a DSP reprogram. Afterwards the
 * affected trace views are redrawn. `RefreshView` can be called from any thread and is re-posted
 * to the UI thread. It uses `tickCounter` to drop status updates that arrive out of order. The
 * close handler stops sessions and DAQ, then waits a bounded time for pending work before the log
 * window is shut down.
 */
using System.Threading;
using System.Windows.Forms;
using System;
using System.Drawing;
using System.IO;
using ClassLibraryShared;
using GalmevanLibrary;
using MiteVex.DataStructures;

namespace App
{
	internal partial class MainForm : Form
	{
		#region Callbacks
		private void RefreshView(ChannelHub.ChannelChangeArgs cv_status, int cv_tick)
		{
			// Once shutdown has begun, late status callbacks do nothing, so they never touch
			// controls that are being torn down.
			if (Logger.IsShuttingDown) { return; }

			// Off the UI thread, the same call is queued with `BeginInvoke` and this call returns
			// at once; the queued call runs on the UI thread and continues past this check.
			if (InvokeRequired) { BeginInvoke(new Action(() => RefreshView(cv_status, cv_tick))); return; }

			// A tick equal to `tickCounter` is still applied. For example, with `tickCounter` 5, a
			// tick of 4 is dropped, while 5 or 6 is applied.
			if (cv_tick < tickCounter) { return; }                      ////If this update request is late, just return.
			else { tickCounter = cv_tick; }                     ////Otherwise, record the newest update.

			switch (cv_status)
			{
				case ChannelHub.ChannelChangeArgs.Idle: // a rebuild's end: the old reader was shut down
				case ChannelHub.ChannelChangeArgs.Stopped:
					// Pause is offered only when a reader exists and at least one box is
					// configured.
					pauseButton.Enabled = preampReader != null && ChannelHub.AppSession.BoxCount > 0;
					resumeButton.Enabled = false;
					break;
				case ChannelHub.ChannelChangeArgs.Started:
					pauseButton.Enabled = false;
					resumeButton.Enabled = true;

					// The stored integer preference is read as a `SwitchState`: On selects the
					// output tab, Off selects the log tab, and any other value leaves the
					// selection as it is.
					switch ((ProgramPreferences.SwitchState)ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.DefaultExperimentType))
					{
						default: break;
						case ProgramPreferences.SwitchState.On: if (mainTabs.Contains(outputTab)) { mainTabs.SelectTab(outputTab); } break;
						case ProgramPreferences.SwitchState.Off: if (mainTabs.Contains(logTab)) { mainTabs.SelectTab(logTab); } break;
					}
					break;
				case ChannelHub.ChannelChangeArgs.Resumed:
					pauseButton.Enabled = false;
					resumeButton.Enabled = true;
					break;
				default:
					break;
			}
		}

		private void ToggleChannelExcluded(object sender, EventArgs e)
		{
			ToolStripMenuItem menuItem = (ToolStripMenuItem)sender;
			// A checked item means the channel is already excluded, so only un-excluding is
			// blocked while this box's session runs; excluding is always allowed.
			if (menuItem.Checked && ChannelHub.IsSessionRunning(virtualUnit.BoxIndex))
			{
				MessageBox.Show("Can't unexclude channel while session is running.");
				return;
			}

			menuItem.Checked = !menuItem.Checked;
			virtualUnit.Exclude = menuItem.Checked;

			// The box's channel map is rebuilt only when the excluded-channel update reports a
			// change, but settings are synced and the display refreshed either way.
			if (ChannelHub.AppSession.Config.UpdateExcludedChannels(null))
			{
				ChannelHub.AppSession.BoxControllers[virtualUnit.BoxIndex].RebuildChannelMap(virtualUnit.BoxIndex);
			}
			preampReader.SyncSettings();
			RefreshChannelDisplay(virtualUnit.BoxIndex, virtualUnit.VirtualChannelIndex);
		}

		private void OpenConfigFile(object sender, EventArgs e)
		{
			if (preampReader == null) { MessageBox.Show("No DAQ board installed or detected."); return; }

			// With no remembered path, the default config file preference is used as the starting
			// point.
			if(lastFilePath == "")
			{
                lastFilePath = ProgramPreferences.GetPath(ProgramPreferences.PathPreference.DefaultConfigFile);
            }
			// The initial directory is set only while it is empty, so later opens keep whatever
			// directory the dialog already holds.
			if(openDialog.InitialDirectory == "")
			{
                try
                {
                    // `Path.GetDirectoryName` throws on a malformed path; in that case the config
                    // folder is used instead.
                    openDialog.InitialDirectory = Path.GetDirectoryName(lastFilePath);
                }
                catch
                {
                    openDialog.InitialDirectory = ProgramPreferences.ConfigFolder;
                }
            }
            openDialog.FileName = Path.GetFileName(lastFilePath);
			openDialog.Filter="Config Files|*.xml|All|*.*";

			DialogResult rtn;
			// Cancel leaves without loading; any result other than OK or Cancel shows the dialog
			// again.
			do
			{
				rtn = openDialog.ShowDialog();
				if(rtn == DialogResult.Cancel)return;
			}
			while(			 rtn != DialogResult.OK);
			// The chosen path is remembered even if the load below fails.
			lastFilePath = openDialog.FileName;

			if(ChannelHub.AppSession.Config.LoadConfigFile(openDialog.FileName) == true)
			{
				// After a successful load, the UI selection is reset, the DSPs are reprogrammed
				// with the new filter settings and the third-party recording list is rebuilt.
				ChannelHub.SetPointProcessingIndexInUI(-1, -1);
				preampReader.SendModulesFilterInfoToDSPs_And_Reprogram();

                preampReader.UpdateThirdPartyRecListFromChecks();
            }
		}
        
        private void ShutdownOnClose(object sender, FormClosingEventArgs e)
        {
			// With an invalid license that is not the free version, the form closes without
			// confirmation and without running the shutdown steps below.
			if (Logger.Current2.LicenseValid == false && Logger.Current2.IsFreeVersion == false) { return; }

			if (!ConfirmExit()) { e.Cancel = true; return; }

            Logger.Log("Starting to shut down all behavior sessions, DAQ and audio.");

			ChannelHub.RemoveSessions();
			periodicTimer.Stop();
			
			// The flag is raised before stopping so that status callbacks triggered by the stop
			// return early in `RefreshView`.
			Logger.IsShuttingDown = true;
			if (preampReader != null) { ChannelHub.Session_StopAll_UpdateUI(ChannelHub.MuteState.AllSessionsAndDAQ, -1, -1, -1); preampReader.StopAllInitializedDAQ(); }

			//************************************				sleep until callbacks are finished
			const int cnSleepTime = 50; int counter = 0; while(((preampReader != null) && 
				(ChannelHub.AnyImportRunning || ChannelHub.AnyScanRunning)) || 
				(periodicTimer.IsRunning || instanceCount > 0))
			{
				// `DoEvents` lets queued UI callbacks run while waiting. The wait polls every 50
				// ms and gives up after 2000 ms, which is at most 40 passes.
				Application.DoEvents();
				System.Threading.Thread.Sleep(cnSleepTime); counter += cnSleepTime;
				if (counter >= 2000) { break; }
			}

			// Settings are synced after the wait, so the final state is saved once callbacks have
			// settled.
			if (preampReader != null) { preampReader.SyncSettings(); }
			statusReporter.ShutDown();

			Logger.Log("Finished shutting down program.  Will now exit." + "\n\n\n");
        }

        #region Picture Box Mouse Sort Info Changes
        private void CopyTimeCursorToSiblings(object sender, EventArgs e)
        {
            int currentBox = virtualUnit.BoxIndex;
			if (ChannelHub.IsSessionRunning(currentBox))
			{
				DialogResult dialogResult = MessageBox.Show("Changing threshold while recording session is running is not recommended. Proceed anyway?", "Warning", MessageBoxButtons.YesNo);
				if (dialogResult == DialogResult.No) { return; }
			}


			// This is the selected unit's cursor array; each sibling receives its values element
			// by element into its own array.
			int[] savedTimeCursor = virtualUnit.TimeCursor;
			// This bound is the module array's length, the same bound the threshold copy uses.
			for (int channel = 0; channel < ChannelHub.AppSession.Config.PointProcessingModules[currentBox].Length; channel++)
			{
				// The source channel is skipped so that it is not overwritten with its own values.
				if (channel != virtualUnit.VirtualChannelIndex)
				{
					for (int cursor = 0; cursor < ChannelHub.AppSession.Config.PointProcessingModules[currentBox][channel].TimeCursor.Length; cursor++)
					{
						ChannelHub.AppSession.Config.PointProcessingModules[currentBox][channel].TimeCursor[cursor] = savedTimeCursor[cursor];
					}
				}
			}
            // The reader is updated before the box's primary traces are redrawn with the new
            // cursors.
            preampReader.SyncSettings();
			primaryTraces[currentBox].InvalidateAll();
		}
        private void CopyThresholdToSiblings(object sender, EventArgs e)
        {
            int currentBox = virtualUnit.BoxIndex;
			if (ChannelHub.IsSessionRunning(currentBox))
			{
				DialogResult dialogResult = MessageBox.Show("Changing threshold while recording session is running is not recommended. Proceed anyway?", "Warning", MessageBoxButtons.YesNo);
				if (dialogResult == DialogResult.No) { return; }
			}

			// The threshold is read through the `SortInformationGeneric` view of the unit and
			// written to every other module of the same box through the same cast.
			double savedThresholdVoltage = ((SortInformationGeneric)virtualUnit).ThresholdVoltage;
			for (int channel = 0; channel < ChannelHub.AppSession.Config.PointProcessingModules[currentBox].Length; channel++)
			{
				if (channel != virtualUnit.VirtualChannelIndex)
				{
					((SortInformationGeneric)ChannelHub.AppSession.Config.PointProcessingModules[currentBox][channel]).ThresholdVoltage = savedThresholdVoltage;
				}
			}
            preampReader.SyncSettings();
			primaryTraces[currentBox].InvalidateAll();
		}
        #endregion

		private void ShowLogFromMenu(object sender, EventArgs e) { ActivateLogWindow(); }

		private void ToggleLfpRecording(object sender, EventArgs e)
		{
			ToolStripMenuItem menuItem = (ToolStripMenuItem)sender;
			// An unchecked item means LFP is currently off, so only enabling is blocked during a
			// running session; disabling is allowed.
			if (!menuItem.Checked && ChannelHub.IsSessionRunning(virtualUnit.BoxIndex))
			{
				MessageBox.Show("Can't enable LFP recording while session is running.");
				return;
			}

			menuItem.Checked = !menuItem.Checked;
			virtualUnit.RecordLfp = menuItem.Checked;
			// The box's recording channel list is recomputed after the flag change and before
			// settings are synced.
			ChannelHub.UpdateRecordingChannels(virtualUnit.BoxIndex, -1, true);
			preampReader.SyncSettings();
		}

		private void DeleteSelectedSortPolygon(object sender, EventArgs e)
		{
			VirtualUnitInfo unit = virtualUnit;
			if (unit == null) { return; }

			// `updateCounter` is used as the polygon index; a negative value means there is
			// nothing to delete.
			if (updateCounter >= 0)
			{
				((SortInformationGeneric)unit).DeleteSortPolygon(updateCounter);
				preampReader.SyncSettings();
				secondaryTraces[unit.BoxIndex].Graphs[unit.VirtualChannelIndex].InvalidateEraseRedraw();
			}
		}

		private void ClearSortPolygonsForUnit(object sender, EventArgs e)
		{
			VirtualUnitInfo unit = virtualUnit;
			((SortInformationGeneric)unit).DeleteAllSortPolygons();
			preampReader.SyncSettings();
			secondaryTraces[unit.BoxIndex].Graphs[unit.VirtualChannelIndex].InvalidateEraseRedraw();
		}

		private void ResetDaqConfig(object sender, EventArgs e)
		{
			if (preampReader == null) { MessageBox.Show("No DAQ board installed or detected."); return; }

			// Defaults are restored first, then the DSPs are reprogrammed, and only then is the UI
			// selection reset and the recording list refreshed.
			ChannelHub.AppSession.Config.ResetToDefaults(-1);
			preampReader.SendModulesFilterInfoToDSPs_And_Reprogram();
			ChannelHub.SetPointProcessingIndexInUI(-1, -1);
			preampReader.UpdateThirdPartyRecListFromChecks();
		}

        private void SaveConfigFileAs(object sender, EventArgs e)
		{
			if(lastFilePath == "")
			{
                lastFilePath = ProgramPreferences.GetPath(ProgramPreferences.PathPreference.DefaultConfigFile);
            }
			// The config folder is used directly only when both the path and the dialog directory
			// are empty; otherwise the directory is taken from the path, falling back to the
			// config folder if that throws.
			if(lastFilePath == "" && saveDialog.InitialDirectory == "")
			{
                saveDialog.InitialDirectory = ProgramPreferences.ConfigFolder;
            }
			else
			{
                try
                {
                    saveDialog.InitialDirectory = Path.GetDirectoryName(lastFilePath);
                }
                catch
                {
                    saveDialog.InitialDirectory = ProgramPreferences.ConfigFolder;
                }
             }
			if(lastFilePath == "")
			{
				// With no path at all, the dialog proposes `config.xml` as the file name.
				lastFilePath = "config.xml";
			}

			saveDialog.FileName = Path.GetFileName(lastFilePath);
			saveDialog.OverwritePrompt = true;
			saveDialog.Filter="Config Files|*.xml|All|*.*";
			
			DialogResult rtn;
			do
			{
				rtn = saveDialog.ShowDialog();
				if(rtn == DialogResult.Cancel)return;
			}
			while(			 rtn != DialogResult.OK);
			ChannelHub.AppSession.Config.SaveConfigFile(saveDialog.FileName, true);

			// The path is remembered only after the save call returns.
			lastFilePath = saveDialog.FileName;
		}

		private void ActivateLogWindow()
		{
			// This lowers the priority of the calling thread, which for menu and tray events is
			// the UI thread.
			Thread.CurrentThread.Priority = ThreadPriority.Lowest;
			// A log window that is already shown is restored and raised rather than shown a second
			// time.
			if (statusReporter.Visible) { statusReporter.WindowState = FormWindowState.Normal; statusReporter.BringToFront(); }
			else { statusReporter.Show(); }
		}

		private void DrawTabHeader(object sender, DrawItemEventArgs e)
		{
			TabPage page = mainTabs.TabPages[e.Index];
			e.Graphics.FillRectangle(new SolidBrush(page.BackColor), e.Bounds);

			Rectangle textBounds = e.Bounds;
			// Unselected tabs draw their text one pixel lower than the selected tab.
			int yOffset = e.State == DrawItemState.Selected ? 0 : 1;
			SizeF textSize = e.Graphics.MeasureString(page.Text, labelFont);

			// `isPaused` acts as a one-time flag here. On the first draw, `ItemSize` grows to fit
			// the largest tab text plus 12 by 5 pixels. For example, text measuring 80 by 14 with
			// an item size of 60 by 18 becomes 92 by 19.
			if (!isPaused)
			{
				foreach (TabPage tabPage in mainTabs.TabPages)
				{
					textSize = e.Graphics.MeasureString(tabPage.Text, labelFont);
					if (textSize.Width > mainTabs.ItemSize.Width || textSize.Height > mainTabs.ItemSize.Height)
					{
						mainTabs.ItemSize = new Size((int)textSize.Width + 12, (int)textSize.Height + 5);
					}
				}
				isPaused = true;
			}

			textBounds.Offset(1, yOffset);
			TextRenderer.DrawText(e.Graphics, page.Text, labelFont, textBounds, page.ForeColor);
		}

		private void RedrawSelectedTab(object sender, EventArgs e)
		{
			int box = ChannelHub.SelectedBoxIndex;
			if (box < 0) { return; }
			// Only the primary trace array is bounds-checked; the other trace arrays are indexed
			// with the same box.
			if (primaryTraces == null || box >= primaryTraces.Length || primaryTraces[box] == null) { return; }

			TabPage selectedTab = mainTabs.SelectedTab;
			// Each tab has its own trace set for the selected box, and only the set for the
			// visible tab is redrawn.
			if (selectedTab == logTab) { primaryTraces[box].Redraw(); }
			else if (selectedTab == settingsTab) { tertiaryTraces[box].Redraw(); }
			else if (selectedTab == channelsTab) { secondaryTraces[box].Redraw(); }
			else if (selectedTab == devicesTab) { quaternaryTraces[box].Redraw(); }
			else if (selectedTab == outputTab) { quinaryTraces[box].Redraw(); }
		}

		private void ShowOffsetEditor(object sender, EventArgs e)
		{
			timingSource.Initialize(boxes);
			// The offset control starts at `FirstBoxId` plus the selected box index.
			timingSource.OffsetUpDown.Value = (decimal)ProgramPreferences.FirstBoxId.AddOffset(ChannelHub.SelectedBoxIndex).Value;
			if (timingSource.Visible) { timingSource.WindowState = FormWindowState.Normal; timingSource.BringToFront(); }
			else { timingSource.Show(); }
		}

		private void StartAcquisition(object sender, EventArgs e)
		{
			if (IsAnySessionRunning())
			{
				MessageBox.Show("Can't start acquisition while any session is running. Please quit all sessions first.");
				return;
			}

			// The stimulus mode is cleared before acquisition is started for the -1 argument.
			ChannelHub.SetStimulusMode(ChannelHub.StimulusMode.None, -1d);
			ChannelHub.ChangeAcquisitionStatus(sender, -1, ChannelHub.ChannelChangeArgs.Started);
		}

		private void StopDisplay(object sender, EventArgs e)
		{
			// Only recordings block stopping the display; other running sessions do not.
			if (IsAnyRecordingRunning())
			{
				GalmevanLibrary.Tools.MessageBoxTopMost("You have recording sessions running.  Please stop them before stopping display.", "");
				return;
			}

			ChannelHub.ChangeAcquisitionStatus(sender, -1, ChannelHub.ChannelChangeArgs.Stopped);
		}

        #region Show Form Changes
        private void ShowDeviceWindow(object sender, EventArgs e) { if (pluginHost.Visible) { pluginHost.WindowState = FormWindowState.Normal; pluginHost.BringToFront(); } else { pluginHost.Show(); } }
		/// <summary>
		/// The program list is reloaded each time before the window is shown topmost, and the UI
		/// thread then sleeps for 100 ms.
		/// </summary>
		private void ShowOverlayWindow(object sender, EventArgs e) { frameQueue.LoadProgramList(); frameQueue.TopMost = true; frameQueue.WindowState = FormWindowState.Normal; frameQueue.Show(); Thread.Sleep(100); }
        #endregion

		private void ActivateLogFromTray(object sender, EventArgs e) { ActivateLogWindow(); }

		private void ShowDeviceInfo(object sender, EventArgs e)
		{
			// Device info is available only when the device object exists.
			if (ftDevices != null) { ftDevices.ShowDeviceInfoForm(); }
		}
        #endregion //Callbacks
    }
}
