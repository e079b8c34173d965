/*
 * Runs the main window's per-box tab titles, the choice of configuration file at startup, plot
 * redraws, exit confirmation and the context-menu handlers. Each context menu's Opening handler
 * stores the unit it was opened on in the shared field virtualUnit, and the click handlers read
 * that field later, so a menu must open before its items are clicked. Setting changes are written
 * into ChannelHub.AppSession.Config and then pushed out through
 * preampReader.triggerConfigUpdate(). Redraws either erase and repaint a whole station's plots, or
 * a single channel's shape, and then repaint every plot of that station without erasing.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace App {
	internal partial class MainForm : Form {
		/// <summary>
		/// Renames the four tab pages that belong to box b so their titles show the station number
		/// and its run state. For example: ", station N - Recording - WARNING: amplifier offline".
		/// </summary>
		public void ewscUpdateChamberTabs(int b) {
			if (b < 0) {
				return;
			}

			if (boxes == null || boxes.Length <= b || boxes[b] == null) {
				return;
			}

			bool isRunning = boxes[b].CurrentState.isRunning;

			// Box indexes start at zero, while station numbers start at the configured first box
			// id.
			MiteVex.BoxID station = ProgramPreferences.FirstBoxId.AddOffset(b);
			int tabIndex = ChannelHub.AppSession.Ephys.GetEphysTabIndexFromBoxIndex(b);

			if (tabIndex < 0)
				return;
			// A tab index past the last page means the box has no ephys tabs. The user is warned
			// only when the box is trying to record.
			if (tabIndex >= debugTabs.TabPages.Count) {
				if (boxes[b].CurrentState.IsWorldActive)
					MessageBox.Show("Warning: You are trying to do recordings in operant box number " + station + " that is not configured for electrophysiology. Please check the number of configured boxes in the settings.");
				return;
			}
			bool isOffline = ChannelHub.IsAmplifierOffline(b);
			string s = ", station ";
			s += station.ToString();
			// The same running flag reads "Recording" when the world is active and "Running"
			// otherwise.
			if (boxes[b].CurrentState.IsWorldActive) {
				s += isRunning ? " - Recording" : "";
			}
			else {
				s += isRunning ? " - Running" : "";
			}
			s += isOffline ? " - WARNING: amplifier offline" : "";
			// All four tab controls share the index tabIndex, so they have to hold the same number of
			// pages in the same box order.
			channelTabs.TabPages[tabIndex].Text = "Clusters" + s;
			settingsTabs.TabPages[tabIndex].Text = "Rasters" + s;
			statusTabs.TabPages[tabIndex].Text = "LFP" + s;

			if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode))
				debugTabs.TabPages[tabIndex].Text = "USV" + s;
			else
				debugTabs.TabPages[tabIndex].Text = "Spikes" + s;
		}
		#region config edit
		/// <summary>
		/// Sets lastFilePath from the startup-source preference, where an empty path means default
		/// settings. It then asks preampReader to refresh its config panel.
		/// </summary>
		private void selectStartupConfigFile() {
			if (preampReader == null) {
				return;
			}

			switch (ProgramPreferences.GetInteger(ProgramPreferences.PreferenceInteger.StartupConfigSource)) {
				case 0: // load specified config file at startup
					lastFilePath = ProgramPreferences.ConfigFile;

					// A file that exists but fails verification is deleted, so the next start
					// falls back to defaults. A missing file is left alone.
					if(File.Exists(lastFilePath) && !ChannelHub.AppSession.Config.verify(lastFilePath)) {
						MessageBox.Show("Ephys configuration file appears to be corrupted, unreadable, or formatted for an earlier version of this program.\n\nWill revert to default settings.");

						try {
							File.Delete(lastFilePath);
						}
						catch(Exception ex) {
							MessageBox.Show("Error \"" + ex.Message + "\" while attempting to delete file \"" + lastFilePath + "\".\n\n Please delete or overwrite it manually.");
						}
					}

					break;
				case 1: // start with default settings
					lastFilePath = "";
					break;
				case 2: // load most recently used config file at startup
					lastFilePath = ProgramPreferences.GetPath(ProgramPreferences.PathPreference.DefaultConfigFile);

					// Short-circuit order matters here: the dialog is shown only when a stored
					// path exists and does not verify.
					if (preampReader != null && lastFilePath != "" && !ChannelHub.AppSession.Config.verify(lastFilePath) &&
						GalmevanLibrary.Tools.MessageBoxTopMost("Unable to read config file \"" + lastFilePath + "\".  Would you like to select a different configuration file?  If you answer no, program will start with default settings.", "", MessageBoxButtons.YesNo) == DialogResult.Yes) {
						bool fileSelected = false;
						// Loops until the user cancels, declines to retry, or picks an existing
						// file. Only the last of these sets fileSelected.
						while (true) {
							// GetFullPath turns a relative stored path into an absolute one before
							// its directory is taken.
							openDialog.InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(lastFilePath));
							openDialog.FileName = Path.GetFileName(lastFilePath);

							openDialog.Filter = "Config Files|*.xml|All|*.*";
							DialogResult dr = openDialog.ShowDialog();

							if (dr == DialogResult.Cancel) {
								lastFilePath = "";
								break;
							}

							if (!File.Exists(openDialog.FileName)) {
								if (GalmevanLibrary.Tools.MessageBoxTopMost("Selected file \"" + openDialog.FileName + "\" does not exist, try again?", "Warning", MessageBoxButtons.YesNo) == DialogResult.No) {
									lastFilePath = "";
									break;
								}
							}
							else {
								fileSelected = true;
								break;
							}
						}

						if (fileSelected) {
							lastFilePath = openDialog.FileName;

							// A file chosen here becomes the stored default, so it loads on the
							// next start.
							ProgramPreferences.SetPath(ProgramPreferences.PathPreference.DefaultConfigFile, lastFilePath);
						}
					}
					break;
				default:
					break;
			}

			if (preampReader != null) {
				preampReader.updateSpikerConfigPanel();
			}
		}
		#endregion
		/// <summary>
		/// A negative channel redraws the whole chamber, and a channel at or past the shape count
		/// does nothing. In every case where a redraw happens, both plots are then repainted
		/// without erase.
		/// </summary>
		public void updateAllPlots(int chamber, int channel = -1) {
			if (chamber < 0 || chamber >= primaryTraces.Length)
				return;
			if (channel >= primaryTraces[chamber].tempNeuronShapes.Length)
				return;

			if (channel < 0) {
				primaryTraces[chamber].InvalidateEraseRedraw();
				secondaryTraces[chamber].InvalidateEraseRedraw();
			}
			else {
				primaryTraces[chamber].tempNeuronShapes[channel].InvalidateEraseRedraw();
				secondaryTraces[chamber].tempNeuronShapes[channel].InvalidateEraseRedraw();
			}

			primaryTraces[chamber].InvalidateWithoutErase_All();
			secondaryTraces[chamber].InvalidateWithoutErase_All();
		}

		/// <summary>
		/// Returns true when the window may close. Without a valid license, and outside the free
		/// version, it closes without asking.
		/// </summary>
		bool CheckForRunningAndClosingScripts() {
			if (!Logger.Current2.LicenseValid && !Logger.Current2.IsFreeVersion) {
				return true;
			}

			if (Logger.LicenseStatusForm != null)
				Logger.LicenseStatusForm.Hide();

			// Unsaved editor changes and running boxes add to one message, so the user answers a
			// single Yes/No. With neither, a plain OK/Cancel prompt is shown.
			string warningMessage = "";

			if (pluginHost.areUnsavedScriptsOpenForEdit()) {
				warningMessage += "You have unsaved edits in the code editor.\r\n";
			}
			if (ChannelHub.isAnyBoxRunning()) {
				warningMessage += "Scripts are still running in one or more chambers.\r\n";
			}

			if (warningMessage.Length > 0) {
				warningMessage += "\r\nDo you still want to exit, and lose unsaved/uncompleted work?";
			}

			if (warningMessage.Length > 0) {
				if (MessageBox.Show(warningMessage, "Warning:", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) {
					return true;
				}
			}
			else {
				if (GalmevanLibrary.Tools.MessageBoxTopMost("Really exit?", "Exit", MessageBoxButtons.OKCancel) == DialogResult.OK) {
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// The scan stops at the first null chamber and reports false without looking at later
		/// entries.
		/// </summary>
		public static bool scriptsAreRunning() {
			foreach (Language c in ChannelHub.chambers) {
				if (c == null)
					return false;

				if (c.CurrentState.isRunning) {
					return true;
				}
			}

			return false;
		}
		/// <summary>
		/// Counts a box only when it is running and its world is active. The scan stops at the
		/// first null box, like scriptsAreRunning.
		/// </summary>
		bool isScriptRunning() {
			foreach (Language c in boxes) {
				if (c == null)
					return false;

				if (c.CurrentState.isRunning && c.CurrentState.IsWorldActive)
					return true;
			}

			return false;
		}

		bool isScriptRunningForChamber(int chamber) {
			Language c = boxes[chamber];
			if (c == null)
				return false;

			return c.CurrentState.isRunning && c.CurrentState.IsWorldActive;
		}

		private void loopCheckBox_CheckedChanged(object sender, EventArgs e) {
			// The loop checkbox pins the window above other windows.
			TopMost = loopCheckBox.Checked;
		}

		private void autoScrollCheckBox_CheckedChanged(object sender, EventArgs e) {
			// The global flag is stored even when no plots exist yet, so plots built later can
			// read it.
			ChannelHub.AutoScroll = autoScrollCheckBox.Checked;
			if (primaryTraces == null) {
				return;
			}

			for (int b = 0; b < primaryTraces.Length; b++) {
				if (tertiaryTraces[b] != null) {
					tertiaryTraces[b].Chart.AutoScroll = ChannelHub.AutoScroll;
				}
			}
		}

		/******************context menus**************/
		private void globalContextMenu_Opening(object sender, CancelEventArgs e) {
			ContextMenuStrip c = (ContextMenuStrip)sender;
			// SourceControl is null when the menu is shown without a source control, so the
			// overlay is taken from Tag. The unit is also saved in virtualUnit for the click
			// handlers.
			MiteVex.DataStructures.VirtualUnitInfo selected = virtualUnit = ((SortPolygonOverlay)(c.SourceControl ?? c.Tag)).tag;

			if (selected != null) {
				bool isHovered;
				// TryGetHover writes the field updateCounter. The add item is enabled only when
				// that value is zero or more.
				secondaryTraces[selected.BoxIndex].tempNeuronShapes[selected.VirtualChannelIndex].TryGetHover(out updateCounter, out isHovered);
				addChannelMenuItem.Enabled = updateCounter >= 0;
			}
		}

		private void shapeContextMenu_Opening(object sender, CancelEventArgs e) {
			ContextMenuStrip c = (ContextMenuStrip)sender;
			MiteVex.DataStructures.VirtualUnitInfo selected = virtualUnit = ((TraceChannelControl)(c.SourceControl ?? c.Tag)).tag;

			if (selected == null) {
				return;
			}

			// This call sets closeTabMenuItem.Enabled, and the line after it overrides that, so
			// the final state depends only on Exclude.
			setUnitAbsentMenuItem(!selected.Exclude, ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.USVmode));

			closeTabMenuItem.Enabled = !selected.Exclude;
			closeTabMenuItem.Checked = selected.RecordSpikes;

			showAllMenuItem.Checked = selected.Exclude;
			resetMenuItem.Enabled = !selected.Exclude;
			resetMenuItem.Checked = selected.RecordAllFilteredSamples;
		}

		private void lfeContextMenu_Opening(object sender, CancelEventArgs e) {
			ContextMenuStrip c = (ContextMenuStrip)sender;
			MiteVex.DataStructures.VirtualUnitInfo selected = virtualUnit = ((ChannelTraceControl)(c.SourceControl ?? c.Tag)).tag;

			if (selected == null) {
				return;
			}

			gridCopyMenuItem.Enabled = !selected.Exclude;
			gridCopyMenuItem.Checked = selected.RecordLfp;
		}

		private void gauges_CellContentClick(object sender, DataGridViewCellEventArgs e) {
			int i = e.RowIndex;
			int j = e.ColumnIndex;
			// Header rows (negative index) and columns before the first checkbox column are
			// ignored.
			if (i < 0 || j < SessionTable.checkStartColumn) {
				return;
			}
			DataGridViewCell currentCell = eventRelay.ShadowGrid.Rows[i].Cells[j];

			// A cell that has never been set has a null value and counts as unchecked.
			bool newState = currentCell.Value == null ? false : (bool)currentCell.Value;

			if (ftDevices != null) {
				// Checkbox columns map to outputs numbered from 1. For example, if
				// checkStartColumn were 3, column 3 would map to output 1 and column 5 to output
				// 3. Rows map to box indexes.
				ftDevices.VirtualOutputsForAllBoxes.SetState(i, j - SessionTable.checkStartColumn + 1, newState);
			}

		}

		/// <summary>
		/// Turns spike recording off for every configured channel of the station the menu was
		/// opened on, then pushes the config and redraws the primary plot.
		/// </summary>
		private void absentMarkerToolStripMenuItem_Click(object sender, EventArgs e) {
			int station = virtualUnit.BoxIndex;
			for (int c = 0; c < ChannelHub.AppSession.getChannelCount(station); c++) {
				if (ChannelHub.AppSession.Config.instanceArray[station][c] != null)
					ChannelHub.AppSession.Config.instanceArray[station][c].RecordSpikes = false;
			}

			preampReader.triggerConfigUpdate();
			primaryTraces[station].InvalidateEraseRedraw();
		}

		private void exitToolStripMenuItem_Click(object sender, EventArgs e) {
			Close();
		}

		private void unitRecordSpikesToolStripMenuItem_Click(object sender, EventArgs e) {
			ToolStripMenuItem tsmi = (ToolStripMenuItem)sender;

			// Only turning recording on is blocked while the box runs. Turning it off is allowed
			// at any time.
			if (tsmi.Checked == false) {
				if (ChannelHub.isBoxRunning(virtualUnit.BoxIndex)) {
					MessageBox.Show("Can't change this setting while session is running.");
					return;
				}
			}

			tsmi.Checked = !tsmi.Checked;

			ChannelHub.AppSession.Config.setRecordSpikes(virtualUnit, tsmi.Checked);

			preampReader.triggerConfigUpdate();
		}

		/// <summary>
		/// Despite the handler's name, this turns spike recording on for every channel of the
		/// station. It is refused while that station runs.
		/// </summary>
		private void setRecordAllFilteredSamplesToolStripMenuItem_Click(object sender, EventArgs e) {
			int station = virtualUnit.BoxIndex;
			if (ChannelHub.isBoxRunning(station)) {
				MessageBox.Show("Can't change this setting while session is running.");
				return;
			}

			for (int c = 0; c < ChannelHub.AppSession.getChannelCount(station); c++) {
				if (ChannelHub.AppSession.Config.instanceArray[station][c] != null)
					ChannelHub.AppSession.Config.instanceArray[station][c].RecordSpikes = true;

				// Each channel index is redrawn, including slots whose config entry is null.
				updateAllPlots(station, c);
			}

			preampReader.triggerConfigUpdate();
		}

		/// <summary>
		/// In USV mode these four items stay disabled whatever the enabled argument says.
		/// </summary>
		private void setUnitAbsentMenuItem(bool enabled, bool usvMode) {
			if (usvMode) {
				closeTabMenuItem.Enabled = false;
				renameTabMenuItem.Enabled = false;
				moveLeftMenuItem.Enabled = false;
				detachMenuItem.Enabled = false;
			}
			else {
				closeTabMenuItem.Enabled = enabled;
				renameTabMenuItem.Enabled = enabled;
				moveLeftMenuItem.Enabled = enabled;
				detachMenuItem.Enabled = enabled;
			}
		}
		private void refreshSpikeShapePlots(int stationIndex, int virtualChannelNumber) {
			if (preampReader == null)
				return;

			// A negative station index recurses once for each box, with the same channel argument.
			if (stationIndex < 0) {
				for (int s = 0; s < ChannelHub.AppSession.BoxCount; s++) {
					refreshSpikeShapePlots(s, virtualChannelNumber);
				}
				return;
			}

			if (stationIndex >= ChannelHub.AppSession.BoxCount)
				return;

			if (primaryTraces[stationIndex] == null)
				return;

			// A negative channel erases all five plots of the station. Otherwise only that
			// channel's shape is erased in each plot, and out-of-range channels are ignored.
			if (virtualChannelNumber < 0) {
				primaryTraces[stationIndex].InvalidateEraseRedraw();
				secondaryTraces[stationIndex].InvalidateEraseRedraw();
				tertiaryTraces[stationIndex].InvalidateEraseRedraw();
				quaternaryTraces[stationIndex].InvalidateEraseRedraw();
				quinaryTraces[stationIndex].InvalidateEraseRedraw();
			}
			else {
				if (virtualChannelNumber >= ChannelHub.AppSession.getChannelCount(stationIndex))
					return;

				primaryTraces[stationIndex].tempNeuronShapes[virtualChannelNumber].InvalidateEraseRedraw();
				secondaryTraces[stationIndex].tempNeuronShapes[virtualChannelNumber].InvalidateEraseRedraw();
				tertiaryTraces[stationIndex].tempNeuronShapes[virtualChannelNumber].InvalidateEraseRedraw();
				quaternaryTraces[stationIndex].tempNeuronShapes[virtualChannelNumber].InvalidateEraseRedraw();
				quinaryTraces[stationIndex].tempNeuronShapes[virtualChannelNumber].InvalidateEraseRedraw();
			}

			primaryTraces[stationIndex].InvalidateWithoutErase_All();
			secondaryTraces[stationIndex].InvalidateWithoutErase_All();
			tertiaryTraces[stationIndex].InvalidateWithoutErase_All();
			quaternaryTraces[stationIndex].InvalidateWithoutErase_All();
			quinaryTraces[stationIndex].InvalidateWithoutErase_All();
		}

		/// <summary>
		/// The erase flag chooses between a full erase-and-redraw and a repaint over the existing
		/// image. This applies to the whole plot, or to one channel when virtualChannelNumber is
		/// zero or more.
		/// </summary>
		private void refreshQuinaryPlot(int stationIndex, int virtualChannelNumber, bool erase) {
			if (stationIndex < 0 || stationIndex >= quinaryTraces.Length)
				return;

			if (virtualChannelNumber < 0) {
				if (erase)
					quinaryTraces[stationIndex].InvalidateEraseRedraw();
				else
					quinaryTraces[stationIndex].InvalidateWithoutErase();
				return;
			}

			if (virtualChannelNumber >= quinaryTraces[stationIndex].tempNeuronShapes.Length)
				return;

			if (erase)
				quinaryTraces[stationIndex].tempNeuronShapes[virtualChannelNumber].InvalidateEraseRedraw();
			else
				quinaryTraces[stationIndex].tempNeuronShapes[virtualChannelNumber].InvalidateWithoutErase();
		}

		/// <summary>
		/// Does no bounds check, so callers must pass a valid station index.
		/// </summary>
		private void redrawTertiaryPlot(int stationIndex) {
			tertiaryTraces[stationIndex].InvalidateWithoutErase();
		}
	}
}
