/*
 * Presents one box's channel settings as an editable grid, with one row per channel and a top row
 * of "All" buttons that copy one row's setting to the other channels. RebuildGrid picks one of
 * four column tables, depending on whether the device uses software or hardware referencing and
 * whether full columns are wanted, and builds the rows from that layout. User edits arrive in
 * OnCellValueChanged, which checks them and turns them into ReferenceCommand objects sent through
 * ChannelInfo.ApplyCommand. Hardware reference choices also go through the bank's six crosspoint
 * slots. Stored settings flow back the other way through RefreshChannel and RefreshVirtualUnits,
 * which raise IsUpdating so the writes are not sent again. Initialize must run before any refresh,
 * and Detach unhooks the ChannelHub events.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Forms;
using System.Drawing;

namespace App
{
	class ChannelReferenceGrid
	{
		/// <summary>
		/// Used two ways: as the Darken percentage for disabled cells, and as the blue share of a
		/// referenced row's colour.
		/// </summary>
		const int ShadePercent = 40;
		/// <summary>
		/// Row headers are drawn at 90% of their row's background, so each header is slightly
		/// darker than its cells.
		/// </summary>
		const int HeaderShadePercent = 90;

		/// <summary>
		/// While true, the edit handlers send no commands; rebuilds, refreshes and gain-list
		/// updates set it around their own cell writes.
		/// </summary>
		public bool IsUpdating;
		/// <summary>
		/// Passed by ref to ReferenceCommand.Send, which holds it true for the length of
		/// ApplyCommand; RefreshChannel and OnCrosspointReferenceChanged return early while it is
		/// set.
		/// </summary>
		public bool IsBusy;
		ChannelInfo channelInfo;
		ChannelMap channelMap;

		/// <summary>
		/// A value of -1 means the column is absent or no row has been clicked yet. The two item
		/// offsets count the fixed entries before the per-channel entries in the reference combo
		/// lists: 2 for software (Gnd, Avg) and 1 for hardware (Gnd).
		/// </summary>
		int boxIndex = -1, gainColumnIndex = -1, excludeColumnIndex = -1, lastClickedRow = -1, softwareReferenceItemOffset = -1, hardwareReferenceItemOffset = -1;
		/// <summary>
		/// Set around writes made in code, so the next CellValueChanged is swallowed; the handler
		/// also clears it when it consumes it.
		/// </summary>
		bool suppressValueChanged;

		/// <summary>
		/// Holds one entry per channel. For software reference it stores the selected combo item
		/// index; for hardware reference it stores the reference channel, or -1 for Gnd. The
		/// previous choice is restored from here when an edit is rejected.
		/// </summary>
		int[] selectedReferenceIndices;

		/// <summary>
		/// Kept across SetGainOptions calls, so a call with null or a zero voltage rebuilds the
		/// gain lists from the last values it was given.
		/// </summary>
		List<double> gainOptions;
		double fullScaleVoltage;

		/// <summary>
		/// The box's settings array taken from channelMap; RefreshVirtualUnits reads it and may
		/// change it.
		/// </summary>
		MiteVex.DataStructures.VirtualUnitInfo[] virtualUnits;

		/// <summary>
		/// True only while the hardware-reference "All" copy loop runs.
		/// </summary>
		private bool isApplyingToBank = false;

		/// <summary>
		/// Each entry gives the header text, the cell type for the "All" row (a button), the cell
		/// type for channel rows, and the kind that the handlers switch on. The array order becomes
		/// the column order.
		/// </summary>
		ColumnDefinition[] softwareRefColumnsFull = new ColumnDefinition[]
		{
			new ColumnDefinition("Software\r\nReference",      typeof(DataGridViewButtonCell), typeof(DataGridViewComboBoxCell), ChannelColumnKind.SoftwareReference),
			new ColumnDefinition("Enable\r\nspike\r\nrecording", typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.RecordSpikes),
			new ColumnDefinition("Enable\r\nLFP/EEG\r\nrecording",   typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.RecordLfp),
			new ColumnDefinition("Enable\r\nrecording all\r\nfiltered samples", typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.RecordAllFilteredSamples),
			new ColumnDefinition("Spike\r\nlow cut\r\nfilter",  typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.UseLowCutFilter),
			new ColumnDefinition("Spike\r\nlow cut\r\nfreq (Hz)",  typeof(DataGridViewButtonCell), typeof(DataGridViewTextBoxCell), ChannelColumnKind.LowCutFreq),
			new ColumnDefinition("Spike\r\nhigh cut\r\nfilter", typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.UseHighCutFilter),
			new ColumnDefinition("Spike\r\nhigh cut\r\nfreq (Hz)", typeof(DataGridViewButtonCell), typeof(DataGridViewTextBoxCell), ChannelColumnKind.HighCutFreq),
			new ColumnDefinition("EEG/LFP\r\nlow cut\r\nfilter",   typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.UseLowCutFilterLfp),
			new ColumnDefinition("EEG/LFP\r\nlow cut\r\nfreq (Hz)",  typeof(DataGridViewButtonCell), typeof(DataGridViewTextBoxCell), ChannelColumnKind.LowCutFreqLfp),
			new ColumnDefinition("EEG/LFP\r\nhigh cut\r\nfilter",  typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.UseHighCutFilterLfp),
			new ColumnDefinition("EEG/LFP\r\nhigh cut\r\nfreq (Hz)", typeof(DataGridViewButtonCell), typeof(DataGridViewTextBoxCell), ChannelColumnKind.HighCutFreqLfp),
			new ColumnDefinition("Use for\r\nsoftware\r\naveraging",     typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.UseForAverageReference),
			new ColumnDefinition("Exclude",                       typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.Exclude),
		};

		/// <summary>
		/// Basic layout: reference, spike and LFP recording, and Exclude only.
		/// </summary>
		ColumnDefinition[] softwareRefColumnsBasic = new ColumnDefinition[]
		{
			new ColumnDefinition("Software\r\nReference",      typeof(DataGridViewButtonCell), typeof(DataGridViewComboBoxCell), ChannelColumnKind.SoftwareReference),
			new ColumnDefinition("Enable\r\nspike\r\nrecording", typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.RecordSpikes),
			new ColumnDefinition("Enable\r\nLFP/EEG\r\nrecording",   typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.RecordLfp),
			new ColumnDefinition("Exclude",                       typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.Exclude),
		};

		/// <summary>
		/// Same layout as the software full table but without the software-averaging column, since
		/// hardware reference has no average.
		/// </summary>
		ColumnDefinition[] hardwareRefColumnsFull = new ColumnDefinition[]
		{
			new ColumnDefinition("Hardware\r\nReference",      typeof(DataGridViewButtonCell), typeof(DataGridViewComboBoxCell), ChannelColumnKind.HardwareReference),
			new ColumnDefinition("Enable\r\nspike\r\nrecording", typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.RecordSpikes),
			new ColumnDefinition("Enable\r\nLFP/EEG\r\nrecording",   typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.RecordLfp),
			new ColumnDefinition("Enable\r\nrecording all\r\nfiltered samples", typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.RecordAllFilteredSamples),
			new ColumnDefinition("Spike\r\nlow cut\r\nfilter",  typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.UseLowCutFilter),
			new ColumnDefinition("Spike\r\nlow cut\r\nfreq (Hz)",  typeof(DataGridViewButtonCell), typeof(DataGridViewTextBoxCell), ChannelColumnKind.LowCutFreq),
			new ColumnDefinition("Spike\r\nhigh cut\r\nfilter", typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.UseHighCutFilter),
			new ColumnDefinition("Spike\r\nhigh cut\r\nfreq (Hz)", typeof(DataGridViewButtonCell), typeof(DataGridViewTextBoxCell), ChannelColumnKind.HighCutFreq),
			new ColumnDefinition("EEG/LFP\r\nlow cut\r\nfilter",   typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.UseLowCutFilterLfp),
			new ColumnDefinition("EEG/LFP\r\nlow cut\r\nfreq (Hz)",  typeof(DataGridViewButtonCell), typeof(DataGridViewTextBoxCell), ChannelColumnKind.LowCutFreqLfp),
			new ColumnDefinition("EEG/LFP\r\nhigh cut\r\nfilter",  typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.UseHighCutFilterLfp),
			new ColumnDefinition("EEG/LFP\r\nhigh cut\r\nfreq (Hz)", typeof(DataGridViewButtonCell), typeof(DataGridViewTextBoxCell), ChannelColumnKind.HighCutFreqLfp),
			new ColumnDefinition("Exclude",                       typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.Exclude),
		};

		ColumnDefinition[] hardwareRefColumnsBasic = new ColumnDefinition[]
		{
			new ColumnDefinition("Hardware\r\nReference",      typeof(DataGridViewButtonCell), typeof(DataGridViewComboBoxCell), ChannelColumnKind.HardwareReference),
			new ColumnDefinition("Enable\r\nspike\r\nrecording", typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.RecordSpikes),
			new ColumnDefinition("Enable\r\nLFP/EEG\r\nrecording",   typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.RecordLfp),
			new ColumnDefinition("Exclude",                       typeof(DataGridViewButtonCell), typeof(DataGridViewCheckBoxCell), ChannelColumnKind.Exclude),
		};

		/// <summary>
		/// The working layout for the current grid. Column j of the grid is described by
		/// columns[j]; the LFP filter entries may have been removed, so use FindColumn rather than
		/// fixed positions.
		/// </summary>
		ColumnDefinition[] columns;

		/// <summary>
		/// Creates the grid view and routes its events here. It also subscribes to ChannelHub
		/// events, which keep this instance reachable until Detach is called.
		/// </summary>
		public ChannelReferenceGrid(int gridIndex)
		{
			gridView = new ChannelGridView(gridIndex);
			gridView.AllowUserToAddRows = false;
			gridView.AllowUserToOrderColumns = false;

			lastClickedRow = -1;

			gridView.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(OnCellValueChanged);
			gridView.SelectionChanged += new EventHandler(OnSelectionChanged);

			gridView.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(OnCellClick);
			
			gridView.CellContentClick += new DataGridViewCellEventHandler(OnCellContentClick);

			gridView.CellPainting += new System.Windows.Forms.DataGridViewCellPaintingEventHandler(OnCellPainting);

			// Entering a cell starts editing at once, so checkbox and combo cells respond to a
			// single click.
			gridView.EditMode = DataGridViewEditMode.EditOnEnter;

			ChannelHub.GainOptionsChanged += SetGainOptions;
			ChannelHub.ReferenceApplied += OnReferenceApplied;
			ChannelHub.CrosspointReferenceChanged += OnCrosspointReferenceChanged;
		}

		public ChannelGridView DataGridViewObject
		{
			get { return gridView; }
			private set { gridView = value; }
		}
		ChannelGridView gridView;

		/// <summary>
		/// Row 0 is the "All" row, so row r holds channel r-1. Row 0 maps to -1, which the handlers
		/// treat as "not a channel"; ChannelToRow is the inverse.
		/// </summary>
		int RowToChannel(int rowIndex)
		{
			return (rowIndex - 1);
		}
		int ChannelToRow(int channel)
		{
			return (channel + 1);
		}

		/// <summary>
		/// Undoes the ChannelHub subscriptions from the constructor and drops the grid reference;
		/// OnCellPainting checks for a null grid after this.
		/// </summary>
		public void Detach()
		{
			ChannelHub.GainOptionsChanged -= SetGainOptions;
			ChannelHub.ReferenceApplied -= OnReferenceApplied;
			ChannelHub.CrosspointReferenceChanged -= OnCrosspointReferenceChanged;

			DataGridViewObject = null;
		}

		/// <summary>
		/// A click on a channel row only records lastClickedRow. A click on an "All" button in row
		/// 0 takes the value in a source row and copies it to the other channels. Writing each cell
		/// raises CellValueChanged for that row, which does the checking and sending per channel.
		/// </summary>
		void OnCellContentClick(object sender, DataGridViewCellEventArgs e)
		{
			if (e.RowIndex >= 1)
			{
				lastClickedRow = e.RowIndex;

				// This code just ensures that clicking on a row header selects the row, as it should
				if (e.ColumnIndex < 0)
				{
					gridView.CurrentCell = gridView.Rows[e.RowIndex].Cells[0];
				}
				return;
			}
			// Negative row indices (the column header) stop here, so only the "All" row goes on.
			if (e.RowIndex != 0)
				return;

			// The grid needs at least one channel row below the "All" row to copy from.
			if (gridView.Rows.Count < 2)
				return;

			if (e.ColumnIndex < 0)
				return;

			DataGridViewCell cell = gridView.Rows[0].Cells[e.ColumnIndex];
			// Only button cells act as "All"; the text cells in row 0 are read-only and do
			// nothing.
			if (cell.GetType() != typeof(DataGridViewButtonCell))
				return;

			var op = columns[e.ColumnIndex].Kind;

			// The source row is the last channel row clicked. If none has been clicked, a fallback
			// is chosen below.
			int r = lastClickedRow;

			// For Exclude the fallback is the first channel. Otherwise it is the first channel
			// that is neither excluded nor referenced, or the first channel if none qualifies. For
			// example, if channel 0 is excluded, channel 1 is referenced and channel 2 is neither,
			// then r becomes row 3.
			if (r <= 0)
			{
				if (op == ChannelColumnKind.Exclude)
				{
					r = 1;
				}
				else
				{
					r = 1;

					for (int i = 0; i < gridView.ChannelRowCount(); i++)
					{
						if ((bool)gridView.Rows[ChannelToRow(i)].Cells[excludeColumnIndex].Value == false)
						{
							if (!IsReferenced(i))
							{
								r = ChannelToRow(i);
								break;
							}
						}
					}
				}
			}

			bool bSpikes_Instead_Of_Lfp;
			bool bLowCut;

			switch (op)
			{
				// Copies the source row's selected item index to every non-excluded channel.
				// Rows.Count - 1 equals the channel count, because of the "All" row.
				case ChannelColumnKind.Gain:
					{
						DataGridViewComboBoxCell pRowCell = (DataGridViewComboBoxCell)gridView.Rows[r].Cells[e.ColumnIndex];

						int idx = gridView.GetSelectedIndex(pRowCell);

						if (idx < 0)
							return;

						for (int i = 0; i < gridView.Rows.Count - 1; i++)
						{
							if ((bool)gridView.Rows[ChannelToRow(i)].Cells[excludeColumnIndex].Value == false)
							{
								DataGridViewComboBoxCell refCell = (DataGridViewComboBoxCell)gridView.Rows[ChannelToRow(i)].Cells[e.ColumnIndex];
								refCell.Value = refCell.Items[idx];
							}
						}
					}
					return;

				case ChannelColumnKind.HardwareReference: // hw ref
					{
						// Within one bank every row has the same list (Gnd, then that bank's
						// channels), so copying the item index gives every row in the bank the
						// same reference channel.
						DataGridViewComboBoxCell pRowCell = (DataGridViewComboBoxCell)gridView.Rows[r].Cells[e.ColumnIndex];

						int idx = gridView.GetSelectedIndex(pRowCell);
						int self_idx = gridView.GetSelectedChannel(pRowCell);

						// The copy is limited to one bank, because hardware reference choices only
						// list the channels of their own bank. Example with 16 channels per bank:
						// channel 20 gives row_start 16 and row_end 32, clamped to the channel count.
						int row_i = RowToChannel(r) / channelMap.GetChannelsPerBank(boxIndex);
						int row_start = row_i * channelMap.GetChannelsPerBank(boxIndex);
						int row_end = Math.Min(row_start + channelMap.GetChannelsPerBank(boxIndex), gridView.ChannelRowCount());

						isApplyingToBank = true;

						for (int i = row_start; i < row_end; i++)
						{
							DataGridViewRow targetRow = gridView.Rows[ChannelToRow(i)];

							if ((bool)targetRow.Cells[excludeColumnIndex].Value == false)
							{
								DataGridViewComboBoxCell targetCell = (DataGridViewComboBoxCell)targetRow.Cells[e.ColumnIndex];
								targetCell.Value = targetCell.Items[idx];
							}
						}

						isApplyingToBank = false;
					}
					return;

				case ChannelColumnKind.SoftwareReference: /* Software reference */
					{
						// Every row lists Gnd, Avg and then all channels, so the same item index
						// means the same reference. Picking the source row's "(self)" item makes
						// the other rows reference the source channel.
						DataGridViewComboBoxCell pRowCell = (DataGridViewComboBoxCell)gridView.Rows[r].Cells[e.ColumnIndex];

						int idx = gridView.GetSelectedIndex(pRowCell);
						int self_idx = gridView.GetSelectedChannel(pRowCell);

						for (int i = 0; i < gridView.ChannelRowCount(); i++)
						{
							DataGridViewRow targetRow = gridView.Rows[ChannelToRow(i)];

							if ((bool)targetRow.Cells[excludeColumnIndex].Value == false)
							{
								DataGridViewComboBoxCell targetCell = (DataGridViewComboBoxCell)targetRow.Cells[e.ColumnIndex];
								targetCell.Value = targetCell.Items[idx];
							}
						}
					}
					return;

				// The four frequency kinds only set these flags and break out, so the shared
				// copy-and-send code after the switch runs.
				case ChannelColumnKind.HighCutFreq: // Spike high cut
					bSpikes_Instead_Of_Lfp = true;
					bLowCut = false;
					break;

				case ChannelColumnKind.LowCutFreq: // Spike low cut
					bSpikes_Instead_Of_Lfp = true;
					bLowCut = true;
					break;

				case ChannelColumnKind.HighCutFreqLfp: // EEG/LFP high cut
					bSpikes_Instead_Of_Lfp = false;
					bLowCut = false;
					break;

				case ChannelColumnKind.LowCutFreqLfp: // EEG/LFP low cut
					bSpikes_Instead_Of_Lfp = false;
					bLowCut = true;
					break;

				// Boolean columns. Every target is set to the inverse of the source row's value:
				// if the source box is checked, the button clears all of them. Exclude also
				// reaches excluded channels, so they can be included again.
				default:
					{
						if (gridView.Rows[r].Cells[e.ColumnIndex].ValueType != typeof(bool))
							return;

						bool value = (bool)gridView.Rows[r].Cells[e.ColumnIndex].Value;

						for (int i = 0; i < gridView.ChannelRowCount(); i++)
						{
							if (op == ChannelColumnKind.Exclude || (bool)gridView.Rows[ChannelToRow(i)].Cells[excludeColumnIndex].Value == false)
							{
								gridView.Rows[ChannelToRow(i)].Cells[e.ColumnIndex].Value = !value;
							}
						}
					}
					return;
			}

			// Copies the source row's frequency text to the other non-excluded rows. Each row then
			// gets its own command, built from that row's enable checkbox and the copied
			// frequency.
			DataGridViewTextBoxCell pRow = (DataGridViewTextBoxCell)gridView.Rows[r].Cells[e.ColumnIndex];
			int selfIdx = gridView.GetSelectedIndex(pRow);
			string sCutFreq = pRow.Value.ToString();

			ReferenceCommand nm = new ReferenceCommand();
			nm.ChannelIndex = boxIndex;

			for (int i = 0; i < gridView.ChannelRowCount(); i++)
			{
				// The source row already holds the value, so it is skipped.
				if (r == ChannelToRow(i))
					continue;

				int rowIndex = ChannelToRow(i);

				DataGridViewRow targetRow = gridView.Rows[ChannelToRow(i)];
				if ((bool)targetRow.Cells[excludeColumnIndex].Value == false)
				{
					DataGridViewTextBoxCell pRowCell = (DataGridViewTextBoxCell)targetRow.Cells[e.ColumnIndex];

					pRowCell.Value = pRow.Value;

					nm.TargetChannel = i;

					ApplyFilterSetting(rowIndex, nm, bSpikes_Instead_Of_Lfp, bLowCut);
					if (!IsUpdating)
						nm.Send(channelInfo, ref IsBusy);
				}
			}
		}

		void OnCellClick(object sender, DataGridViewCellEventArgs e)
		{
		}

		/// <summary>
		/// Draws cells of excluded channels as disabled and marks them handled, so the default
		/// painting is skipped. The "All" row and header cells are left alone because their channel
		/// or column is negative.
		/// </summary>
		void OnCellPainting(object sender, DataGridViewCellPaintingEventArgs e)
		{
			if (RowToChannel(e.RowIndex) < 0 || e.ColumnIndex < 0)
				return;

			if (gridView == null)
				return;

			// IsCellDisabled also sets the cell's ReadOnly flag, so each repaint keeps the
			// editable state in step with exclusion.
			if (IsCellDisabled(e.ColumnIndex, RowToChannel(e.RowIndex)))
			{
				gridView.PaintDisabledCell(e.Graphics, e.CellBounds, e.CellStyle.BackColor);
				e.Handled = true;
			}
		}

		/// <summary>
		/// No cell stays highlighted; row colours carry the state instead.
		/// </summary>
		void OnSelectionChanged(object sender, EventArgs e)
		{
			gridView.ClearSelection();
		}

		/// <summary>
		/// Turns one user edit into device commands. Reference kinds check the choice, send their
		/// own commands and return; the other kinds fill in n and break to the shared send at the
		/// end.
		/// </summary>
		private void OnCellValueChanged(object sender, DataGridViewCellEventArgs e)
		{
			if (suppressValueChanged)
			{
				suppressValueChanged = false;
				return;
			}

			int changedReference = -1;

			// RebuildGrid holds this shared flag true while it fills cells, so the values it
			// writes are not treated as edits.
			if (ChannelManagerForm.IsTestAllowed)
				return;

			int channel = RowToChannel(e.RowIndex);

			if (e.ColumnIndex < 0 || channel < 0)
				return;

			var pDataGridViewCell = gridView.Rows[e.RowIndex].Cells[e.ColumnIndex];

			var n = new ReferenceCommand();
			n.ChannelIndex = boxIndex;
			n.TargetChannel = channel;

			var kind = columns[e.ColumnIndex].Kind;
			switch (kind)
			{
				// Items are 0 Gnd, 1 Avg, then channel k at item k + 2. The command carries -1 for
				// Gnd, -2 for Avg, or the channel number; for example item 5 (shown as "4") sends
				// channel 3. RefreshChannel decodes the same numbers.
				case ChannelColumnKind.SoftwareReference:
					{
						int itemIndex = gridView.GetSelectedIndex(pDataGridViewCell);
						if (itemIndex < 0)
							return;

						if (itemIndex >= softwareReferenceItemOffset)
						{
							/* User choice binding */
							if (!ChannelManagerForm.IsTestAllowed)
							{
								string s = null;
								bool invalid = false;
								// An excluded channel cannot be a reference unless the editing
								// channel is itself excluded.
								if (IsExcluded(itemIndex - softwareReferenceItemOffset) && !IsExcluded(channel))
								{
									invalid = true;
									s = "Can't choose excluded channel as reference";
								}

								if (invalid)
								{
									MessageBox.Show(s);

									// Puts back the previous item without re-entering this
									// handler, then commits so the combo editor shows the restored
									// value.
									suppressValueChanged = true;
									pDataGridViewCell.Value = ((DataGridViewComboBoxCell)pDataGridViewCell).Items[selectedReferenceIndices[RowToChannel(e.RowIndex)]];
									suppressValueChanged = false;

									gridView.RefreshEdit();
									gridView.CommitEdit(DataGridViewDataErrorContexts.Commit);
									return;
								}
							}

							if (!IsUpdating)
							{
								n = new ReferenceCommand();

								n.SetSoftwareReference(boxIndex, channel, itemIndex - 2);

								n.Send(channelInfo, ref IsBusy);
							}
						}
						else
						{
							if (!IsUpdating)
							{
								n = new ReferenceCommand();

								if (itemIndex == 0)
								{
									n.SetSoftwareReference(boxIndex, channel, -1);
								}
								else if (itemIndex == 1)
								{
									n.SetSoftwareReference(boxIndex, channel, -2);
								}
								n.Send(channelInfo, ref IsBusy);
							}
						}

						// Recolours the rows of the old and new reference. For Gnd or Avg the
						// offset subtraction gives a negative number (0 - 2 = -2), and
						// RefreshRowColors then recolours every row.
						if (itemIndex != selectedReferenceIndices[RowToChannel(e.RowIndex)])
						{
							RefreshRowColors(itemIndex - softwareReferenceItemOffset);
							RefreshRowColors(selectedReferenceIndices[RowToChannel(e.RowIndex)] - softwareReferenceItemOffset);

							selectedReferenceIndices[RowToChannel(e.RowIndex)] = itemIndex;
						}
						if (!IsUpdating)
							lastClickedRow = e.RowIndex;
					}
					return;

				// Hardware reference. The channel points at one of six crosspoint slots in its
				// bank, and each slot is wired to one reference channel.
				case ChannelColumnKind.HardwareReference: // bank ref
					{
						int itemIndex = gridView.GetSelectedIndex(pDataGridViewCell);
						if (itemIndex < 0)
							return;

						int slot = -1;

						bool isNewSlot = false;

						int referenceChannel = gridView.GetSelectedChannel(pDataGridViewCell);

						if (itemIndex >= hardwareReferenceItemOffset)
						{
							// Returns the slot already wired to referenceChannel, or else the
							// first free slot with isNewSlot set. If all six are taken by other
							// channels it returns -1.
							slot = FindReferenceSlot(referenceChannel, out isNewSlot);

							if (!ChannelManagerForm.IsTestAllowed)
							{
								/* User choice binding */
								string s = null;
								bool invalid = false;
								// Checks apply only to channels that are not excluded. Under
								// simulation the excluded-reference and slot-limit checks are
								// skipped, but the bank check still applies.
								if (!IsExcluded(channel))
								{
									if (!ChannelManagerForm.IsSimulationEnabled)
									{
										if (IsExcluded(referenceChannel))
										{
											invalid = true;
											s = "Can't reference channel " + (channel + 1).ToString() + " to an excluded channel";
										}
										else if (slot < 0)
										{
											invalid = true;
											s = "Can't choose channel " + (referenceChannel + 1).ToString() + " because it would create more than " + 6 + " unique references";
										}
									}

									if (!invalid)
									{
										// Example with 16 channels per bank: reference 20 lies in
										// bank 1, so choosing it for channel 5 (bank 0) is
										// rejected.
										int referenceBank = referenceChannel / channelMap.GetChannelsPerBank(boxIndex);

										if (referenceBank != channel / channelMap.GetChannelsPerBank(boxIndex))
										{
											invalid = true;
											s = "Can't choose channel " + (referenceChannel + 1).ToString() + " because it is in different bank than channel " + (channel + 1).ToString();
										}
									}
								}

								if (invalid)
								{
									if (s != null)
										MessageBox.Show(s);

									// The stored reference is a channel, or -1 for Gnd (item 0); a channel's
									// item lies at its place in the bank, after Gnd.
									var storedReference = selectedReferenceIndices[RowToChannel(e.RowIndex)];
									suppressValueChanged = true;
									// With 16 channels per bank, a stored reference of 20 restores
									// item 20 % 16 + 1 = 5.
									pDataGridViewCell.Value = ((DataGridViewComboBoxCell)pDataGridViewCell).Items[storedReference < 0 ? 0 : storedReference % channelMap.GetChannelsPerBank(boxIndex) + hardwareReferenceItemOffset];
									suppressValueChanged = false;
									gridView.RefreshEdit();

									gridView.CommitEdit(DataGridViewDataErrorContexts.Commit);
									return;
								}

								// Releases crosspoint slots that no channel in the bank references
								// any more. This call is skipped under simulation or while
								// IsTestAllowed is set.
								ClearUnusedReferences(boxIndex);
							}

							// A new slot must first be wired to the reference channel. If that
							// command fails, the handler stops before pointing the channel at the
							// slot.
							if (isNewSlot && !IsUpdating)
							{
								n = new ReferenceCommand();

								n.SetCrosspoint(boxIndex, (short)(referenceChannel / channelMap.GetChannelsPerBank(boxIndex)), (MiteVex.DataStructures.ReferenceID)slot, referenceChannel);

								if (!n.Send(channelInfo, ref IsBusy))
								{
									return;
								}
							}

							if (!IsUpdating)
							{
								n = new ReferenceCommand();
								n.SetReference(boxIndex, channel, (MiteVex.DataStructures.ReferenceID)slot);

								n.Send(channelInfo, ref IsBusy);

								// When the ZeroOutReferences preference is on, the reference
								// channel is also pointed at the same slot, and its row is redrawn
								// further down.
								if (referenceChannel != channel && ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.ZeroOutReferences))
								{
									n.SetReference(boxIndex, referenceChannel, (MiteVex.DataStructures.ReferenceID)slot);

									n.Send(channelInfo, ref IsBusy);

									changedReference = referenceChannel;
								}
							}
						}
						else
						{
							// Choosing Gnd points the channel at animal ground and then releases
							// any slot this leaves unused.
							if (!IsUpdating)
							{
								n = new ReferenceCommand();
								n.SetReference(boxIndex, channel, MiteVex.DataStructures.ReferenceID.AnimalGround);

								n.Send(channelInfo, ref IsBusy);
							}

							ClearUnusedReferences(boxIndex);
						}

						// Here the stored value is a channel number, or -1 for Gnd; a negative
						// value makes RefreshRowColors redraw every row.
						int previousReference = selectedReferenceIndices[RowToChannel(e.RowIndex)];
						if (referenceChannel != previousReference)
						{
							RefreshRowColors(referenceChannel);
							RefreshRowColors(previousReference);

							selectedReferenceIndices[RowToChannel(e.RowIndex)] = referenceChannel;
						}

						if (!IsUpdating)
							lastClickedRow = e.RowIndex;

						if (changedReference >= 0)
						{
							RefreshChannel(changedReference);
						}

						channelMap.PurgeStaleReferences(null);
					}
					return;

				// SetGainOptions builds the items in gainOptions order, so item index i stands for
				// gainOptions[i].
				case ChannelColumnKind.Gain:
					if (!IsUpdating)
					{
						int gainIndex = gridView.GetSelectedIndex((DataGridViewComboBoxCell)pDataGridViewCell);
						if (gainIndex < 0)
							return;

						if (gainOptions == null)
							return;

						n.SetGain(gainOptions[gainIndex]);
					}
					break;

				case ChannelColumnKind.RecordSpikes:
				case ChannelColumnKind.RecordAllFilteredSamples:
				case ChannelColumnKind.RecordLfp:
				case ChannelColumnKind.UseLowCutFilter:
				case ChannelColumnKind.UseHighCutFilter:
				case ChannelColumnKind.UseLowCutFilterLfp:
				case ChannelColumnKind.UseHighCutFilterLfp:
				case ChannelColumnKind.Exclude:
				case ChannelColumnKind.UseForAverageReference:
					// With Shift held, the value applies to every row between lastClickedRow and
					// this row. For example, if the last click was row 3 and Shift-click is on row
					// 7, rows 3 to 7 each get the value and a command.
					if (!IsUpdating)
					{
						bool isChecked = pDataGridViewCell.Value != null && (bool)pDataGridViewCell.Value;

						// On the first click there is no earlier row, so the range is just this
						// row.
						if (lastClickedRow < 0)
							lastClickedRow = e.RowIndex;

						int rowEnd = e.RowIndex;
						if ((Control.ModifierKeys & Keys.Shift) != 0 && !IsUpdating)
						{
							rowEnd = lastClickedRow;
						}
						int rowStart = Math.Min(e.RowIndex, rowEnd);
						rowEnd = Math.Max(e.RowIndex, rowEnd);

						for (int i = rowStart; i <= rowEnd; i++)
						{
							if (i != e.RowIndex)
							{
								// Guarded so that writing the other rows does not re-enter this
								// handler once per row.
								suppressValueChanged = true;
								gridView.Rows[i].Cells[e.ColumnIndex].Value = isChecked;
								suppressValueChanged = false;
								RefreshRowColors(RowToChannel(i));
							}

							// One command object is reused: each row resets TargetChannel and the
							// setting before it is sent.
							n.TargetChannel = RowToChannel(i);

							switch (columns[e.ColumnIndex].Kind)
							{
								case ChannelColumnKind.RecordSpikes: /* spike record */
									n.SetRecordSpikes(isChecked);
									break;

								case ChannelColumnKind.RecordAllFilteredSamples: // full spike recording
									n.SetRecordAllFilteredSamples(isChecked);
									break;

								case ChannelColumnKind.RecordLfp: // record LFP
									n.SetRecordLfp(isChecked);
									break;

								case ChannelColumnKind.UseForAverageReference: // use for software reference calc
									n.SetUseForAverage(isChecked);
									break;

								case ChannelColumnKind.Exclude: // exclude
									RefreshRowColors(RowToChannel(i));

									n.SetExclude(isChecked);
									break;

								// The filter cases read the enable and frequency cells from row i,
								// so each row sends its own cut frequency.
								case ChannelColumnKind.UseLowCutFilter: // spikes low cut filter
									ApplyFilterSetting(i, n, true, true);
									break;

								case ChannelColumnKind.UseHighCutFilter: // spikes high cut filter
									ApplyFilterSetting(i, n, true, false);
									break;

								case ChannelColumnKind.UseLowCutFilterLfp: // lfp low cut filter
									ApplyFilterSetting(i, n, false, true);
									break;

								case ChannelColumnKind.UseHighCutFilterLfp: // lfp high cut filter
									ApplyFilterSetting(i, n, false, false);
									break;
							}

							if (!IsUpdating)
								n.Send(channelInfo, ref IsBusy);
						}

						// Run this code if the checkbox that was just changed was "exclude"
						if (kind == ChannelColumnKind.Exclude)
						{
							// Exclusion changes which cells are disabled, so every row is redrawn;
							// then listeners are told about the box, with -1 as the second
							// argument.
							RefreshAllRowColors();

							ChannelHub.NotifyChannelsExcluded(boxIndex, -1);
						}
					}
					return;

				// A frequency edit sends the row's own enable state together with the parsed
				// frequency, both read from the grid by ApplyFilterSetting.
				case ChannelColumnKind.LowCutFreq: // Spike LowCut Freq
					if (!IsUpdating)
						ApplyFilterSetting(e.RowIndex, n, true, true);
					break;

				case ChannelColumnKind.HighCutFreq: // Spike HighCut freq
					if (!IsUpdating)
						ApplyFilterSetting(e.RowIndex, n, true, false);
					break;

				case ChannelColumnKind.LowCutFreqLfp: // EEGLFP LowCut freq
					if (!IsUpdating)
						ApplyFilterSetting(e.RowIndex, n, false, true);
					break;

				case ChannelColumnKind.HighCutFreqLfp: // EEGLFP HighCut freq
					if (!IsUpdating)
						ApplyFilterSetting(e.RowIndex, n, false, false);
					break;

				default:
					return;
			}

			// Shared send for the kinds that broke out of the switch; it also makes this row the
			// anchor for the next Shift-click.
			if (!IsUpdating)
			{
				lastClickedRow = e.RowIndex;

				n.Send(channelInfo, ref IsBusy);
			}
		}

		/// <summary>
		/// rowIndex is a grid row, not a channel. The enable and frequency columns are found by
		/// kind in the current layout, and their values in this row are loaded into command as a
		/// single filter setting.
		/// </summary>
		void ApplyFilterSetting(int rowIndex, ReferenceCommand command, bool spikes, bool lowCut)
		{
			int enableColumn;

			if (spikes)
			{
				enableColumn = FindColumn(lowCut ? ChannelColumnKind.UseLowCutFilter : ChannelColumnKind.UseHighCutFilter);
			}
			else
			{
				enableColumn = FindColumn(lowCut ? ChannelColumnKind.UseLowCutFilterLfp : ChannelColumnKind.UseHighCutFilterLfp);
			}

			DataGridViewCell enableCell = gridView.Rows[rowIndex].Cells[enableColumn];
			bool filterEnabled = enableCell.Value != null && (bool)enableCell.Value;

			int frequencyColumn;
			if (spikes)
			{
				frequencyColumn = FindColumn(lowCut ? ChannelColumnKind.LowCutFreq : ChannelColumnKind.HighCutFreq);
			}
			else
			{
				frequencyColumn = FindColumn(lowCut ? ChannelColumnKind.LowCutFreqLfp : ChannelColumnKind.HighCutFreqLfp);
			}
			// Used as the frequency when the layout has no frequency column for this filter.
			double frequency = 300.0;

			if (frequencyColumn >= 0)
			{
				DataGridViewTextBoxCell frequencyCell = (DataGridViewTextBoxCell)gridView.Rows[rowIndex].Cells[frequencyColumn];

				frequency = ParseCutFrequency(frequencyCell.Value.ToString(), spikes, lowCut);
			}

			if (spikes)
			{
				if (lowCut)
				{
					command.SetLowCutFrequency(filterEnabled, frequency);
				}
				else
				{
					command.SetHighCutFrequency(filterEnabled, frequency);
				}
			}
			else
			{
				if (lowCut)
				{
					command.SetLowCutFrequencyLfp(filterEnabled, frequency);
				}
				else
				{
					command.SetHighCutFrequencyLfp(filterEnabled, frequency);
				}
			}
		}

		/// <summary>
		/// double.TryParse sets result to 0 on failure, so the starting 300 never survives. Text
		/// that fails to parse, such as the "unknown" placeholder, gets a fallback instead: 300 or
		/// 6000 Hz for spike low or high cut, and 1 or 100 Hz for LFP low or high cut.
		/// </summary>
		private double ParseCutFrequency(string text, bool spikes, bool lowCut)
		{
			double result = 300.0;

			if (!double.TryParse(text, out result))
			{
				if (spikes)
				{
					result = lowCut ? 300 : 6000;
				}
				else
				{
					result = lowCut ? 1 : 100;
				}
			}

			return result;
		}

		void OnCrosspointReferenceChanged(int boxIndex, MiteVex.DataStructures.ReferenceID reference)
		{
			if (boxIndex != this.boxIndex)
				return;

			if (IsBusy)
				return;
		}

		/// <summary>
		/// Redraws one channel when its settings were applied for this box. RefreshChannel ignores
		/// the call while a Send is in progress.
		/// </summary>
		void OnReferenceApplied(int boxIndex, int channel)
		{
			if (boxIndex != this.boxIndex)
				return;

			RefreshChannel(channel);
		}

		/// <summary>
		/// A null info or map keeps the one given before, so the first call must supply a map. The
		/// grid is built here without loading values; call RefreshVirtualUnits or RebuildGrid(true,
		/// ...) to fill it.
		/// </summary>
		public void Initialize(int boxIndex, ChannelInfo info, ChannelMap map, bool fullColumns)
		{
			this.boxIndex = boxIndex;

			if ((object)info != null)
				channelInfo = info;
			if (map != null)
				channelMap = map;

			// One stored reference per virtual unit of the box; its length must cover the channel
			// rows built in RebuildGrid.
			selectedReferenceIndices = new int[channelMap.VirtualUnits[boxIndex].Length];

			virtualUnits = channelMap.VirtualUnits[boxIndex];

			RebuildGrid(false, fullColumns);
		}

		/// <summary>
		/// Rebuilds columns and rows from scratch. Steps in order: clear the grid, choose and trim
		/// the layout, add the "All" row with button cells, switch the templates to the editor
		/// types, add the channel rows, size the headers, and then, if refreshValues, load gain
		/// lists and stored settings.
		/// </summary>
		public void RebuildGrid(bool refreshValues, bool fullColumns)
		{
			gainColumnIndex = -1;
			excludeColumnIndex = -1;
			lastClickedRow = -1;

			// A box with no board number leaves the grid as it was.
			if (channelMap.GetBoardNumOfBox(boxIndex) < 0)
				return;

			ChannelInfo device = ChannelHub.AppSession.GetDevice(boxIndex);
			int channelCount = ChannelHub.AppSession.GetChannelCount(boxIndex);

			// Leaving the current cell commits its edit (Mono keeps it open when the focus moves
			// on), and under Mono clearing the columns while a cell is current throws.
			gridView.CurrentCell = null;
			// Both flags keep OnCellValueChanged from acting on cells filled during the build;
			// IsUpdating is restored near the end.
			IsUpdating = true;
			ChannelManagerForm.IsTestAllowed = true;
			gridView.AllowUserToResizeRows = false;
			gridView.SuspendLayout();
			gridView.Columns.Clear();
			gridView.Rows.Clear();
			gridView.EnableHeadersVisualStyles = false;

			ColumnDefinition[] source = null;
			if (channelInfo.UsesSoftwareReference)
			{
				if (fullColumns)
				{
					source = softwareRefColumnsFull;
				}
				else
				{
					source = softwareRefColumnsBasic;
				}
			}
			else
			{
				if (fullColumns)
				{
					source = hardwareRefColumnsFull;
				}
				else
				{
					source = hardwareRefColumnsBasic;
				}
			}

			// Copied so that removing columns never changes the shared definition tables.
			columns = new ColumnDefinition[source.Length];
			Array.Copy(source, columns, source.Length);

			// Without LFP filter support, remove the LFP filter columns
			if (fullColumns && !device.SupportsLfpFilters())
			{
				// Each removal shifts the later entries left and retries the same index. The
				// hardware full table has 13 entries; dropping the four LFP filter entries leaves
				// 9.
				int count = columns.Length;
				for (int i = 0; i < columns.Length; i++)
				{
					ChannelColumnKind op = columns[i].Kind;

					switch (op)
					{
						case ChannelColumnKind.UseLowCutFilterLfp:
						case ChannelColumnKind.LowCutFreqLfp:
						case ChannelColumnKind.UseHighCutFilterLfp:
						case ChannelColumnKind.HighCutFreqLfp:

							for (int k = i + 1; k < columns.Length; k++)
								columns[k - 1] = columns[k];

							count--;
							i--;
							break;
					}
				}

				Array.Resize(ref columns, count);
			}

			for (int j = 0; j < columns.Length; j++)
			{
				// Each column starts with the "All"-row cell type as its template, so the row
				// added next gets button cells.
				var col = new DataGridViewColumn((DataGridViewCell)Activator.CreateInstance(columns[j].CellType));

				col.HeaderText = columns[j].Header;

				var op = columns[j].Kind;
				switch (op)
				{
					case ChannelColumnKind.Gain:
						gainColumnIndex = j;
						break;

					case ChannelColumnKind.Exclude:
						excludeColumnIndex = j;
						break;
				}

				col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
				col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
				col.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
				gridView.Columns.Add(col);
			}

			DataGridViewRow row;

			gridView.Rows.Add();
			row = gridView.Rows[0];
			row.HeaderCell.Value = "-";

			for (int j = 0; j < gridView.Columns.Count; j++)
			{
				if (row.Cells[j].GetType() == typeof(DataGridViewButtonCell))
				{
					row.Cells[j].Value = "All";
				}
				else if (row.Cells[j].GetType() == typeof(DataGridViewTextBoxCell))
				{
					row.Cells[j].ReadOnly = true;
				}
			}

			for (int j = 0; j < gridView.Columns.Count; j++)
			{
				// The templates switch to the editor types only after row 0 exists, so the channel
				// rows added below get combo, checkbox and text cells.
				gridView.Columns[j].CellTemplate = (DataGridViewCell)Activator.CreateInstance(columns[j].EditorType);
			}

			for (int i = 0; i < channelCount; i++)
			{
				gridView.Rows.Add();
				row = gridView.Rows[ChannelToRow(i)];
				row.HeaderCell.Value = "Channel " + ChannelToRow(i).ToString();
				row.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;

				for (int j = 0; j < columns.Length; j++)
				{
					var op = columns[j].Kind;

					switch (op)
					{
						case ChannelColumnKind.SoftwareReference:
							{
								DataGridViewComboBoxCell pRowCell = (DataGridViewComboBoxCell)row.Cells[j];

								pRowCell.Items.Add("Gnd");
								pRowCell.Items.Add("Avg");

								// Records 2 here, the number of fixed items before channel 0.
								softwareReferenceItemOffset = pRowCell.Items.Count;

								// Every channel of the box is offered, and the row's own channel
								// is marked "(self)".
								for (int k = 0; k < channelCount; k++)
								{
									if (k == i)
									{
										pRowCell.Items.Add((k + 1).ToString() + " (self)");
									}
									else
									{
										pRowCell.Items.Add((k + 1).ToString());
									}
								}

								pRowCell.Value = pRowCell.Items[0];
							}
							break;

						case ChannelColumnKind.HardwareReference: // hw ref
							{
								DataGridViewComboBoxCell pRowCell = (DataGridViewComboBoxCell)row.Cells[j];

								pRowCell.Items.Add("Gnd");
								// The row starts on Gnd, which the stored reference holds as -1.
								selectedReferenceIndices[i] = -1;

								// Records 1 (Gnd only). Only the row's bank is listed. With 16 per
								// bank and 40 channels, channel 35 lists channels 32 to 39, shown
								// as "33" to "40", with "36 (self)".
								hardwareReferenceItemOffset = pRowCell.Items.Count;

								int row_i = i / channelMap.GetChannelsPerBank(boxIndex);
								int row_start = row_i * channelMap.GetChannelsPerBank(boxIndex);
								int row_end = Math.Min(row_start + channelMap.GetChannelsPerBank(boxIndex), channelCount);

								for (int k = row_start; k < row_end; k++)
								{
									if (k == i)
									{
										pRowCell.Items.Add((k + 1).ToString() + " (self)");
									}
									else
									{
										pRowCell.Items.Add((k + 1).ToString());
									}
								}

								pRowCell.Value = pRowCell.Items[0];
							}
							break;

						case ChannelColumnKind.Gain:
							{
								DataGridViewComboBoxCell pRowCell = (DataGridViewComboBoxCell)row.Cells[j];
								// Holds the cell until SetGainOptions fills in the real range
								// items.
								pRowCell.Items.Add("");  // Just a placeholder
								pRowCell.Value = "";
							}
							break;

						case ChannelColumnKind.LowCutFreq:
						case ChannelColumnKind.HighCutFreq:
							{
								DataGridViewTextBoxCell pRowCell = (DataGridViewTextBoxCell)row.Cells[j];
								// Not a number, so until stored settings arrive a parse of this
								// text falls back to the default frequencies.
								pRowCell.Value = "unknown";
							}
							break;

						case ChannelColumnKind.UseLowCutFilter:
						case ChannelColumnKind.UseHighCutFilter:
							{
								DataGridViewCheckBoxCell pRowCell = (DataGridViewCheckBoxCell)row.Cells[j];
								// Both spike filters start enabled.
								pRowCell.Value = true;
							}
							break;

						case ChannelColumnKind.UseLowCutFilterLfp:
						case ChannelColumnKind.UseHighCutFilterLfp:
							{
								if (!device.SupportsLfpFilters())
								{
									DataGridViewCheckBoxCell pRowCell = (DataGridViewCheckBoxCell)row.Cells[j];
									pRowCell.FlatStyle = FlatStyle.Popup;
									pRowCell.ReadOnly = true;
									pRowCell.Style.ForeColor = SystemColors.GrayText;
									pRowCell.Style.BackColor = SystemColors.Control;
									if (i == 0)
									{
										gridView.Columns[j].ReadOnly = true;
										gridView.Columns[j].HeaderCell.Style.ForeColor = SystemColors.GrayText;
										gridView.Columns[j].HeaderCell.Style.BackColor = SystemColors.Control;
									}
								}
							}
							break;

						case ChannelColumnKind.LowCutFreqLfp:
						case ChannelColumnKind.HighCutFreqLfp:
							{
								if (!device.SupportsLfpFilters())
								{
									DataGridViewTextBoxCell pRowCell = (DataGridViewTextBoxCell)row.Cells[j];
									pRowCell.ReadOnly = true;
									pRowCell.Style.ForeColor = SystemColors.GrayText;

									if (i == 0)
									{
										gridView.Columns[j].ReadOnly = true;
										gridView.Columns[j].HeaderCell.Style.ForeColor = SystemColors.GrayText;
										gridView.Columns[j].HeaderCell.Style.BackColor = SystemColors.Control;
									}
								}
							}
							break;

						case ChannelColumnKind.RecordSpikes:
						case ChannelColumnKind.RecordAllFilteredSamples:
						case ChannelColumnKind.RecordLfp:
						case ChannelColumnKind.UseForAverageReference:
						case ChannelColumnKind.Exclude:
							// Recording, averaging and Exclude checkboxes start unchecked.
							row.Cells[j].Value = false;
							break;
					}
				}
			}

			var ptr = gridView.Handle; // Needed for AutoResizeColumnHeadersHeight...

			gridView.AutoResizeColumnHeadersHeight();

			gridView.AutoResizeRowHeadersWidth(DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders);

			// Rebuilds the gain lists from the stored options without changing them.
			if (refreshValues)
			{
				SetGainOptions(null, 0.0);
			}

			ChannelManagerForm.IsTestAllowed = false;

			if (refreshValues)
			{
				RefreshVirtualUnits();
			}

			IsUpdating = false;
			gridView.ResumeLayout();
		}

		/// <summary>
		/// Height is the header plus every visible row; width is the row headers plus every visible
		/// column, plus one pixel per column. For example, a 60-pixel header and 33 rows of 22 give
		/// a height of 786.
		/// </summary>
		public Size GetPreferredSize()
		{
			Size result = new Size();

			int height = gridView.ColumnHeadersHeight;

			var rowHeights = from row in gridView.Rows.OfType<DataGridViewRow>()
								where row.Visible
								select row.Height;

			height += rowHeights.Sum();

			result.Height = height;

			int width = gridView.RowHeadersWidth;

			var columnWidths = from column in gridView.Columns.OfType<DataGridViewColumn>()
									 where column.Visible
									 select column.Width;

			width += columnWidths.Sum();

			result.Width = width;

			result.Width += gridView.Columns.Count;

			return result;
		}

		/// <summary>
		/// Loads each channel's stored settings into its row, then redraws all rows. The IsUpdating
		/// value the caller had is put back at the end.
		/// </summary>
		public void RefreshVirtualUnits()
		{
			if (virtualUnits == null)
				return;
			int count = Math.Min(virtualUnits.Length, gridView.ChannelRowCount());

			bool wasUpdating = IsUpdating;
			IsUpdating = true;

			for (int channel = 0; channel < virtualUnits.Length && channel < count; channel++)
			{
				// A software reference beyond the rows shown becomes -1 (Gnd). The change is
				// written into virtualUnits itself, so later reads see -1 too.
				if (virtualUnits[channel].SoftwareReferenceVirtualChannelIndex >= count)
				{
					virtualUnits[channel].SoftwareReferenceVirtualChannelIndex = -1;
				}

				RefreshChannel(channel, virtualUnits[channel]);
			}

			RefreshAllRowColors();

			IsUpdating = wasUpdating;
		}

		/// <summary>
		/// Each channel's gain list shows the input range as fullScaleVoltage divided by gain; for
		/// example 5 V at gain 10 gives 0.5, shown through Logger.FormatValue. A channel keeps its
		/// item index if it is still in range, and otherwise moves to the first item.
		/// </summary>
		public void SetGainOptions(List<double> gainOptions, double fullScaleVoltage)
		{
			if (gainOptions != null)
				this.gainOptions = gainOptions;

			if (fullScaleVoltage > 0.0)
				this.fullScaleVoltage = fullScaleVoltage;

			if (gainColumnIndex < 0)
				return;

			bool wasUpdating = IsUpdating;
			IsUpdating = true;

			int rowCount = gridView.ChannelRowCount();

			for (int i = 0; i < rowCount; i++)
			{
				DataGridViewComboBoxCell pRowCell = (DataGridViewComboBoxCell)gridView.Rows[ChannelToRow(i)].Cells[gainColumnIndex];

				int idx = gridView.GetSelectedIndex(pRowCell);

				// The value is cleared before the items, so the cell never holds a value that is
				// missing from its list.
				pRowCell.Value = null;
				pRowCell.Items.Clear();

				foreach (var gainOption in this.gainOptions)
				{
					double gain = gainOption;

					double range = this.fullScaleVoltage / gain;
					string rangeText = Logger.FormatValue(range, 1, true);

					string itemText = "±" + rangeText + "V";

					pRowCell.Items.Add(itemText);
				}

				if (idx >= 0 && idx < pRowCell.Items.Count)
					pRowCell.Value = pRowCell.Items[idx];
				else
					pRowCell.Value = pRowCell.Items[0];
			}

			IsUpdating = wasUpdating;
		}

		/// <summary>
		/// Scales each colour channel and returns an opaque colour; for example 255 at 40% becomes
		/// 102.
		/// </summary>
		private Color Darken(Color color, int percent)
		{
			return Color.FromArgb(color.R * percent / 100, color.G * percent / 100, color.B * percent / 100);
		}

		/// <summary>
		/// Scans the six slots of the channel's bank. A slot already wired to the channel wins;
		/// otherwise the first empty slot is returned with isNewSlot true, or -1 if none is empty.
		/// </summary>
		private int FindReferenceSlot(int channel, out bool isNewSlot)
		{
			isNewSlot = false;
			int freeSlot = -1;
			short bank = (short)(channel / channelMap.GetChannelsPerBank(boxIndex));

			for (int i = 0; i < 6; i++)
			{
				int slotChannel = channelMap.GetReferenceChannel(boxIndex, bank, (MiteVex.DataStructures.ReferenceID)i);

				if (slotChannel == channel)
					return i;

				if (slotChannel < 0 && freeSlot < 0)
					freeSlot = i;
			}
			isNewSlot = true;
			return freeSlot;
		}

		/// <summary>
		/// Exclude is always editable. Every other cell of an excluded channel is made read-only
		/// and reported as disabled; once the channel is included again, it is as its column is.
		/// </summary>
		private bool IsCellDisabled(int column, int channel)
		{
			// Row 0 and other negative channels count as disabled.
			if (channel < 0)
				return true;

			DataGridViewCell pRowCell = gridView.Rows[ChannelToRow(channel)].Cells[column];

			var op = columns[column].Kind;

			switch (op)
			{
				case ChannelColumnKind.Exclude:
					pRowCell.ReadOnly = false;
					return false;
			}

			if (IsExcluded(channel))
			{
				pRowCell.ReadOnly = true;
				return true;
			}
			// An included channel takes the column's read-only state, which keeps grayed-out
			// columns locked.
			pRowCell.ReadOnly = gridView.Columns[column].ReadOnly;
			return false;
		}

		/// <summary>
		/// Rows are white, and unreferenced even rows are 93% grey (237). Rows used as a reference
		/// get 30/65/40% of full, which is (76, 165, 102), whatever their parity.
		/// </summary>
		private Color GetRowColor(bool evenRow, bool referenced)
		{
			int alpha = 255;
			int red = 255;
			int green = 255;
			int blue = 255;

			if (evenRow && !referenced)
			{
				red = red * 93 / 100;
				blue = blue * 93 / 100;
				green = green * 93 / 100;
			}

			if (referenced)
			{
				red = red * 30 / 100;
				green = green * 65 / 100;
				blue = blue * ShadePercent / 100;
			}

			return Color.FromArgb(alpha, red, green, blue);
		}

		private bool IsReferenced(int channel)
		{
			return channelMap.IsReferenced(boxIndex, channel);
		}

		/// <summary>
		/// Reads the stored setting, not the checkbox. A channel out of range, or a missing
		/// channelInfo, counts as not excluded.
		/// </summary>
		private bool IsExcluded(int channel)
		{
			if ((object)channelInfo == null)
				return false;

			if (channel < 0 || channel >= channelMap.VirtualUnits[boxIndex].Length)
				return false;

			return channelMap.VirtualUnits[boxIndex][channel].Exclude;
		}

		private void RefreshAllRowColors()
		{
			// Rows.Count - 1 is the channel count, because the "All" row is not counted.
			for (int i = 0; i < gridView.Rows.Count - 1; i++)
				RefreshRowColors(i);
		}

		/// <summary>
		/// A negative channel means "all rows", which callers use when the old or new reference is
		/// Gnd or Avg.
		/// </summary>
		private void RefreshRowColors(int channel)
		{
			if (channel < 0)
			{
				for (int i = 0; i < gridView.ChannelRowCount(); i++)
				{
					RefreshRowColors(i);
				}
				return;
			}

			if (channel < 0 || channel >= gridView.ChannelRowCount())
				return;

			bool evenRow = channel % 2 == 0;
			Color backColor = GetRowColor(evenRow, IsReferenced(channel));
			Color disabledColor = Darken(backColor, ShadePercent);

			for (int j = 0; j < gridView.Columns.Count; j++)
			{
				DataGridViewCell pCell = gridView.Rows[ChannelToRow(channel)].Cells[j];
				var op = columns[j].Kind;

				switch (op)
				{
					// The Exclude cell is never darkened, so an excluded channel can still be
					// included again.
					case ChannelColumnKind.Exclude:
						pCell.Style.BackColor = backColor;
						continue;
				}

				bool disabled = IsCellDisabled(j, channel);
				pCell.Style.BackColor = disabled ? disabledColor : backColor;
			}

			gridView.Rows[channel + 1].HeaderCell.Style.BackColor = Darken(backColor, HeaderShadePercent);
		}

		/// <summary>
		/// Returns -1 when the current layout has no column of that kind.
		/// </summary>
		private int FindColumn(ChannelColumnKind kind)
		{
			for (int i = 0; i < gridView.Columns.Count; i++)
			{
				if (columns[i].Kind == kind)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// The handlers switch on these kinds rather than on header text or column position.
		/// </summary>
		enum ChannelColumnKind
		{
			HardwareReference,
			SoftwareReference,

			Gain,

			RecordSpikes,
			RecordAllFilteredSamples,
			RecordLfp,

			UseLowCutFilter,
			LowCutFreq,

			UseHighCutFilter,
			HighCutFreq,

			UseLowCutFilterLfp,
			LowCutFreqLfp,

			UseHighCutFilterLfp,
			HighCutFreqLfp,

			Exclude,

			UseForAverageReference,
		}

		/// <summary>
		/// Skips the refresh during a rebuild, while a command is being sent, before Initialize,
		/// and for channels beyond the settings array.
		/// </summary>
		void RefreshChannel(int channel)
		{
			if (ChannelManagerForm.IsTestAllowed)
				return;

			if (IsBusy)
				return;

			if (virtualUnits == null)
				return;

			if (channel >= virtualUnits.Length)
				return;

			RefreshChannel(channel, virtualUnits[channel]);
		}

		/// <summary>
		/// Writes every column of one row from settings under IsUpdating, so the writes are not
		/// sent back to the device.
		/// </summary>
		void RefreshChannel(int channel, MiteVex.DataStructures.VirtualUnitInfo settings)
		{
			if (channel >= gridView.ChannelRowCount())
			{
				return;
			}

			bool wasUpdating = IsUpdating;

			IsUpdating = true;

			DataGridViewRowCollection rows = gridView.Rows;
			DataGridViewRow row = rows[ChannelToRow(channel)];

			for (int i = 0; i < columns.Length; i++)
			{
				var op = columns[i].Kind;

				switch (op)
				{
					case ChannelColumnKind.HardwareReference: // hw ref
						{
							DataGridViewComboBoxCell cell = (DataGridViewComboBoxCell)row.Cells[i];

							// Finds the channel wired to the slot this channel uses. With 16 per
							// bank, reference 20 selects item 20 % 16 + 1 = 5 ("21"); a negative
							// result selects Gnd.
							int r = channelMap.GetReferenceChannel(boxIndex, (short)(channel / channelMap.GetChannelsPerBank(boxIndex)), settings.CrosspointReference);

							if (r < 0)
							{
								cell.Value = cell.Items[0];
								continue;
							}

							string s = (string)cell.Value;

							cell.Value = cell.Items[r % channelMap.GetChannelsPerBank(boxIndex) + hardwareReferenceItemOffset];
						}
						break;

					case ChannelColumnKind.SoftwareReference: /* Software reference */
						{
							DataGridViewComboBoxCell cell = (DataGridViewComboBoxCell)row.Cells[i];
							int r = settings.SoftwareReferenceVirtualChannelIndex;

							// Decodes -1 to Gnd and -2 to Avg; a channel k selects item k + 2. Any
							// other negative value leaves the cell unchanged.
							if (r == -1)
							{
								cell.Value = cell.Items[0];
							}
							else if (r == -2)
							{
								cell.Value = cell.Items[1];
							}
							else if (r >= 0)
							{
								cell.Value = cell.Items[r + softwareReferenceItemOffset];
							}
						}
						break;

					case ChannelColumnKind.Gain:
						{
							double gain = settings.DaqGain;
							DataGridViewComboBoxCell cell = (DataGridViewComboBoxCell)row.Cells[i];

							// The gain must equal a listed option exactly; if it does not, the
							// cell is left as it was.
							int idx = gainOptions.IndexOf(gain);

							if (idx < 0)
								continue;

							cell.Value = cell.Items[idx];
						}
						break;

					case ChannelColumnKind.Exclude:
						row.Cells[i].Value = settings.Exclude;
						break;

					case ChannelColumnKind.RecordSpikes:
						row.Cells[i].Value = settings.RecordSpikes;
						break;

					case ChannelColumnKind.RecordAllFilteredSamples:
						row.Cells[i].Value = settings.RecordAllFilteredSamples;
						break;

					case ChannelColumnKind.RecordLfp:
						row.Cells[i].Value = settings.RecordLfp;
						break;

					case ChannelColumnKind.UseLowCutFilter:
						row.Cells[i].Value = settings.UseLowCutFilter;
						break;

					case ChannelColumnKind.LowCutFreq:
						row.Cells[i].Value = settings.LowCutFreq;
						break;

					case ChannelColumnKind.UseHighCutFilter:
						row.Cells[i].Value = settings.UseHighCutFilter;
						break;

					case ChannelColumnKind.HighCutFreq:
						row.Cells[i].Value = settings.HighCutFreq;
						break;

					case ChannelColumnKind.UseLowCutFilterLfp:
						row.Cells[i].Value = settings.UseLowCutFilterLfp;
						break;

					case ChannelColumnKind.LowCutFreqLfp:
						row.Cells[i].Value = settings.LowCutFreqLfp;
						break;

					case ChannelColumnKind.UseHighCutFilterLfp:
						row.Cells[i].Value = settings.UseHighCutFilterLfp;
						break;

					case ChannelColumnKind.HighCutFreqLfp:
						row.Cells[i].Value = settings.HighCutFreqLfp;
						break;

					case ChannelColumnKind.UseForAverageReference:
						row.Cells[i].Value = settings.UseForAverageReference;
						break;
				}
			}
			IsUpdating = wasUpdating;
		}

		/// <summary>
		/// For each bank, every slot that is wired to a channel is checked against that bank's
		/// channels. If no channel references it any more, the reference row is redrawn and the
		/// slot is reset to -1.
		/// </summary>
		void ClearUnusedReferences(int box)
		{
			if (ChannelManagerForm.IsTestAllowed || ChannelManagerForm.IsSimulationEnabled)
				return;

			for (short bank = 0; bank < channelMap.GetBankCount(box); bank++)
			{
				for (int b = 0; b < 6; b++)
				{
					int referenceChannel = channelMap.GetReferenceChannel(boxIndex, bank, (MiteVex.DataStructures.ReferenceID)b);
					if (referenceChannel < 0)
						continue;

					bool found = false;

					int bankStart = bank * channelMap.GetChannelsPerBank(boxIndex);

					for (int i = bankStart; i < Math.Min((bank + 1) * channelMap.GetChannelsPerBank(boxIndex), ChannelHub.AppSession.Devices[boxIndex].Settings.ChannelCount); i++)
					{
						int usedReference = channelMap.GetReferenceChannel(boxIndex, i);

						if (usedReference == referenceChannel)
						{
							found = true;
							break;
						}
					}

					if (!found)
					{
						if (referenceChannel >= 0)
						{
							RefreshRowColors(referenceChannel);
						}

						ReferenceCommand nm = new ReferenceCommand();
						nm.SetCrosspoint(boxIndex, bank, (MiteVex.DataStructures.ReferenceID)b, -1);
						nm.Send(channelInfo, ref IsBusy);
					}
				}
			}
		}

		/// <summary>
		/// A mutable request. Each Set method sets the kind and only the fields that kind needs, so
		/// a reused instance keeps the other fields; for example, after SetGain, ChannelIndex and
		/// TargetChannel keep their earlier values.
		/// </summary>
		public class ReferenceCommand
		{
			public enum ReferenceCommandKind
			{
				SetReference,
				SetGain,

				SetExclude,
				SetRecordSpikes,
				SetRecordAllFilteredSamples,
				SetRecordLfp,

				SetCrosspoint,
				SetDualReference,
				SetUseForAverage,

				SetLowCutFrequency,
				SetHighCutFrequency,
				SetLowCutFrequencyLfp,

				SetHighCutFrequencyLfp,
			}

			private ReferenceCommandKind kind;
			public int ChannelIndex;
			public short BankIndex;
			public int TargetChannel;
			public bool ValueFlag;
			public double Value;
			public MiteVex.DataStructures.ReferenceID Reference;
			public int SecondaryReference;
			
			public ReferenceCommandKind Operation
			{
				get
				{
					return kind;
				}
			}
			
			public void SetReference(int boxIndex, int channel, MiteVex.DataStructures.ReferenceID reference)
			{
				kind = ReferenceCommandKind.SetReference;
				ChannelIndex = boxIndex;
				TargetChannel = channel;
				Reference = reference;
			}

			public void SetSoftwareReference(int boxIndex, int channel, int referenceChannel)
			{
				// Software references travel as the dual-reference kind, with the channel, or -1
				// for Gnd and -2 for Avg, in SecondaryReference.
				kind = ReferenceCommandKind.SetDualReference;
				ChannelIndex = boxIndex;
				TargetChannel = channel;
				SecondaryReference = referenceChannel;
			}

			public void SetGain(double gain)
			{
				kind = ReferenceCommandKind.SetGain;
				Value = gain;
			}

			public void SetExclude(bool exclude)
			{
				kind = ReferenceCommandKind.SetExclude;
				// Stored inverted: ValueFlag true means the channel is included.
				ValueFlag = !exclude;
			}

			public void SetRecordSpikes(bool enabled)
			{
				kind = ReferenceCommandKind.SetRecordSpikes;
				ValueFlag = enabled;
			}
			
			public void SetRecordAllFilteredSamples(bool enabled)
			{
				kind = ReferenceCommandKind.SetRecordAllFilteredSamples;
				ValueFlag = enabled;
			}
			
			public void SetRecordLfp(bool enabled)
			{
				kind = ReferenceCommandKind.SetRecordLfp;
				ValueFlag = enabled;
			}

			public void SetUseForAverage(bool enabled)
			{
				kind = ReferenceCommandKind.SetUseForAverage;
				ValueFlag = enabled;
			}

			public void SetLowCutFrequency(bool enabled, double frequency)
			{
				kind = ReferenceCommandKind.SetLowCutFrequency;
				ValueFlag = enabled;
				Value = frequency;
			}
			
			public void SetHighCutFrequency(bool enabled, double frequency)
			{
				kind = ReferenceCommandKind.SetHighCutFrequency;
				ValueFlag = enabled;
				Value = frequency;
			}
			
			public void SetLowCutFrequencyLfp(bool enabled, double frequency)
			{
				kind = ReferenceCommandKind.SetLowCutFrequencyLfp;
				ValueFlag = enabled;
				Value = frequency;
			}
			
			public void SetHighCutFrequencyLfp(bool enabled, double frequency)
			{
				kind = ReferenceCommandKind.SetHighCutFrequencyLfp;
				ValueFlag = enabled;
				Value = frequency;
			}
			
			/// <summary>
			/// Passing -1 as the channel releases the slot, as ClearUnusedReferences does.
			/// </summary>
			public void SetCrosspoint(int boxIndex, short bankIndex, MiteVex.DataStructures.ReferenceID reference, int channel)
			{
				kind = ReferenceCommandKind.SetCrosspoint;
				Reference = reference;
				TargetChannel = channel;
				ChannelIndex = boxIndex;
				BankIndex = bankIndex;
			}
			
			/// <summary>
			/// The caller's busy flag is true only while ApplyCommand runs. The result is whatever
			/// ApplyCommand returns.
			/// </summary>
			public bool Send(ChannelInfo channelInfo, ref bool busy)
			{
				busy = true;

				bool result = channelInfo.ApplyCommand(this);
				
				busy = false;

				return result;
			}
		}

		/// <summary>
		/// One column of a layout: its header, the cell type used for the "All" row, the cell type
		/// used for channel rows, and the kind.
		/// </summary>
		private class ColumnDefinition
		{
			public string Header;
			public Type CellType;
			public Type EditorType;
			public ChannelColumnKind Kind;

			public ColumnDefinition(string header, Type cellType, Type editorType, ChannelColumnKind kind)
			{
				Header = header;
				CellType = cellType;
				EditorType = editorType;
				Kind = kind;
			}
		}
	}
}
