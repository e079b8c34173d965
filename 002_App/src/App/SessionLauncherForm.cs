/*
 * Lets the user tick stations in a grid, pick a script from the script folder, and then load,
 * start and stop a session on each station. Grid row i stands for station i and is used as the
 * index into ChannelHub.Parsers; the Behavior, Ephys and Raw checkboxes in a row decide whether
 * that station is selected and whether recording is requested. Loading (LoadStart_Load) prepares
 * each selected parser, calls BeginSession and marks it running, and
 * StartSelectedBoxes/StartOneBox then send ClearPrimary as the start trigger; with no program
 * selected, StartSession begins a session without a script. ConfigureBoxes must run before the
 * click handlers, since it sets the row count, the main form and the device set they use. Hub
 * events keep the Stop buttons and the integrated-behavior controls in step with hardware changes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Threading;

namespace App
{
    internal partial class SessionLauncherForm : Form
    {
        /// <summary>
        /// These indices must match the order in which InitializeComponent adds the grid columns
        /// (Behavior, Ephys, Raw samples, Start, Stop, Subject name); reordering the designer
        /// columns without updating them breaks every cell lookup below.
        /// </summary>
        private const int colBehavior = 0; //columns in dataGridViewSelectBoxes
        private const int colEphys = 1;
        private const int colRaw = 2;
        private const int colStart = 3;
        private const int colStop = 4;
        private const int colSubject = 5;

        /// <summary>
        /// Set by ConfigureBoxes to the number of grid rows; the load, start and stop loops use it
        /// as the bound when indexing ChannelHub.Parsers.
        /// </summary>
        int boxCount;
        MainForm hardwareGUI;
        /// <summary>
        /// Reset to OK at the start of StartSelectedBoxes and overwritten by the OK/Cancel prompts
        /// in StartOneBox; a Cancel ends the loop over the remaining stations.
        /// </summary>
        DialogResult promptResult; //last answer received in a continue/cancel user prompt

        /// <summary>
        /// Stays null until ConfigureBoxes runs, and RefreshIntegratedBehavior returns early while
        /// it is null.
        /// </summary>
        MiteVex.FTDevices ftDevices;

        /// <summary>
        /// One instance is reused to show parameters during loading; buttonSetParams_Click replaces
        /// it with a new one each time it opens the dialog.
        /// </summary>
        private DisplayUserVarsForm userVarsForm = new DisplayUserVarsForm();

        public SessionLauncherForm()
        {
            InitializeComponent();
            // ftDevices is still null here, so this call returns at once; the effective refresh
            // happens at the end of ConfigureBoxes.
            RefreshIntegratedBehavior();
            // These hub events can arrive off the UI thread; UpdateBoxAvailability re-posts itself
            // to the UI thread when InvokeRequired.
            ChannelHub.FlagChanged += UpdateBoxAvailability;
            ChannelHub.UsbDevicesChanged += RefreshIntegratedBehavior;
        }
        /// <summary>
        /// enable stop button based on availability of a box
        /// </summary>
        /// <param name="isBehaviorOnly"></param>
        /// <param name="boxIndex"></param>
        private void UpdateBoxAvailability(bool isBehaviorOnly, int boxIndex)
        {
            // A negative index means every row. Each row is handled by a recursive call, so (true,
            // -1) with 4 rows runs the single-row branch for rows 0 to 3. Positive indices past
            // the last row are ignored.
            if (boxIndex < 0)
            {//whole array is becoming (un)available at once
                for (int i = 0; i < dataGridViewSelectBoxes.Rows.Count; i++)
                {
                    UpdateBoxAvailability(isBehaviorOnly, i);
                }
            }
            else if (boxIndex >= 0
                && boxIndex < dataGridViewSelectBoxes.Rows.Count)
            {
                // When called from another thread, the same call is queued on the UI thread with
                // BeginInvoke and this call returns without waiting, so the grid is only changed
                // on the UI thread.
                if (InvokeRequired)
                {
                    System.Action refresh = () =>
                    {
                        UpdateBoxAvailability(isBehaviorOnly, boxIndex);
                    };
                    BeginInvoke(refresh);
                    return;
                }
                // Only the Stop button of this row changes; it is enabled only when isBehaviorOnly
                // is true, and the Start button keeps its state.
                dataGridViewSelectBoxes.SetButtonEnabled(boxIndex, colStop, isBehaviorOnly);
            }
        }

        /// <summary>
        /// Rebuilds the grid from scratch with one row per box, clearing all checkboxes and
        /// resetting subject names to defaults. It stores the main form and device set that the
        /// load, start and stop handlers use later.
        /// </summary>
        public void ConfigureBoxes(
            int boxCount, 
            MainForm mainForm,
            MiteVex.FTDevices devices
            )
        {
            hardwareGUI = mainForm;
            ftDevices = devices;
            // Zero or a negative count becomes 1, so the grid always has at least one row.
            if (boxCount < 1) boxCount = 1; //need a nonzero number for DataGridView to work
            dataGridViewSelectBoxes.Rows.Clear();
            this.boxCount = boxCount;
            for (int i = 0; i < boxCount; i++)
            {
                dataGridViewSelectBoxes.Rows.Add();
                // The row header and the default subject name are both built from the station ID
                // at this index.
                MiteVex.BoxID boxId = ProgramPreferences.GetBoxIdAt(i);
                dataGridViewSelectBoxes.Rows[i].HeaderCell.Value = "Station  " + boxId;
                DataGridViewCellCollection cells = dataGridViewSelectBoxes.Rows[i].Cells;
                cells[colSubject].Value = "Subject" + boxId;
                cells[colBehavior].Value = false;
                cells[colEphys].Value = false;
                cells[colRaw].Value = false;
                // Ephys and Raw can be ticked only for a station that has an acquisition entry; if
                // the Acquisitions array itself is null, every row gets them as read-only.
                bool hasAcquisition = ChannelHub.AppSession.Acquisitions != null && ChannelHub.AppSession.Acquisitions[i] != null;
                cells[colEphys].ReadOnly = !hasAcquisition;
                cells[colRaw].ReadOnly = !hasAcquisition;
                // The cast relies on the Start and Stop columns producing DataGridViewButtonCell
                // cells; UseColumnTextForButtonValue makes each button show its column's Text,
                // "Start" or "Stop".
                DataGridViewButtonCell bcell = (DataGridViewButtonCell)cells[colStart];
                bcell.UseColumnTextForButtonValue = true;
                bcell.FlatStyle = ButtonCell.PopupStyle;
                bcell.Style.BackColor = Color.LightGreen;
                bcell = (DataGridViewButtonCell)cells[colStop];
                bcell.UseColumnTextForButtonValue = true;
                bcell.FlatStyle = ButtonCell.PopupStyle;
                bcell.Style.BackColor = Color.Pink;
            }
            // Disables every Stop button at first, because isBehaviorOnly is false for every row.
            UpdateBoxAvailability(false, -1);
            // With ftDevices now set, this applies the integrated-behavior state, which also
            // unticks every Behavior checkbox again.
            RefreshIntegratedBehavior();
        }

        /// <summary>
        /// Lists the .mpc scripts in the script folder by name only, without extension. The folder
        /// setting may be missing or unreadable, so any exception is shown as a message instead of
        /// being thrown.
        /// </summary>
        public void LoadProgramList()
        { 
            try
            {
                String sfolder = ProgramPreferences.ScriptFolder;
                // If GetFiles throws, the current list stays as it is, because Clear has not run
                // yet.
                string[] files = System.IO.Directory.GetFiles(sfolder);
                listBoxPrograms.Items.Clear();
                foreach (var file in files)
                {
                    if (file.EndsWith(".mpc", StringComparison.CurrentCultureIgnoreCase)
                    || file.EndsWith(".lib", StringComparison.CurrentCultureIgnoreCase))
                    {
                        string ext = System.IO.Path.GetExtension(file);
                        // Only .MPC files are added, in any letter case: "Lever.mpc" shows as
                        // "Lever", while "Common.lib" passes the first filter but is skipped here.
                        if (ext.ToUpper() == ".MPC")
                        {
                            string fileNoExt = System.IO.Path.GetFileNameWithoutExtension(file);
                            listBoxPrograms.Items.Add(fileNoExt);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error:\r\n\r\n" + e.Message + "\r\n\r\nencountered while trying to find script folder. Please check folder settings.");
            }
        }

        /// <summary>
        /// Unless Logger.PermitClose is set, closing is turned into hiding, so the form and its
        /// grid state remain for the next time it is shown.
        /// </summary>
        private void LoadStart_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (Logger.PermitClose) return;  //"permit close"
            e.Cancel = true;
            Hide();
        }

        /// <summary>
        /// check whether the checkbox for this box has been checked on
        /// </summary>
        /// <param name="boxIndex"></param>
        /// <returns></returns>
        private bool IsBoxSelected(int boxIndex)
        {
            // Rows out of range count as not selected. The bool casts rely on ConfigureBoxes
            // having put false in every checkbox cell.
            if (boxIndex < 0
                || boxIndex >= dataGridViewSelectBoxes.Rows.Count)
                return false;
            DataGridViewCellCollection cells = dataGridViewSelectBoxes.Rows[boxIndex].Cells;
            // A station counts as selected when any one of its three checkboxes is ticked.
            return (bool)cells[colBehavior].Value || (bool)cells[colEphys].Value || (bool)cells[colRaw].Value;
        }

        /// <summary>
        /// count how many boxes are checked 
        /// </summary>
        /// <returns></returns>
        private int CountSelectedBoxes()
        {
            // Counts across all grid rows, which equals boxCount after ConfigureBoxes.
            int i=0;
            for (int boxIndex = 0; boxIndex < dataGridViewSelectBoxes.Rows.Count; boxIndex++)
                if (IsBoxSelected(boxIndex)) i++;
            return i;
        }

        /// <summary>
        /// check whether Behavior checkbox for this box has been checked on
        /// </summary>
        /// <param name="boxIndex"></param>
        /// <returns></returns>
        private bool IsBehaviorSelected(int boxIndex)
        {
            if (boxIndex < 0 || boxIndex >= dataGridViewSelectBoxes.Rows.Count)
                return false;
            DataGridViewCellCollection cells = dataGridViewSelectBoxes.Rows[boxIndex].Cells;
            return (bool)cells[colBehavior].Value;
        }

        /// <summary>
        /// check whether Ephys or RawSamples checkbox for this box has been checked on
        /// </summary>
        /// <param name="boxIndex"></param>
        /// <returns></returns>
        private bool IsEphysSelected(int boxIndex)
        {
            if (boxIndex < 0 || boxIndex >= dataGridViewSelectBoxes.Rows.Count)
                return false;
            DataGridViewCellCollection cells = dataGridViewSelectBoxes.Rows[boxIndex].Cells;
            // Raw samples alone also counts as an ephys request, matching StartSession, which
            // turns on requestEphys whenever rawSamples is set.
            return (bool)cells[colEphys].Value || (bool)cells[colRaw].Value;
        }

        /// <summary>
        /// check whether RawSamples checkbox for this box has been checked on
        /// </summary>
        /// <param name="boxIndex"></param>
        /// <returns></returns>
        private bool IsRawSelected(int boxIndex)
        {
            if (boxIndex < 0 || boxIndex >= dataGridViewSelectBoxes.Rows.Count)
                return false;
            DataGridViewCellCollection cells = dataGridViewSelectBoxes.Rows[boxIndex].Cells;
            return (bool)cells[colRaw].Value;
        }

        /// <summary>
        /// Sets only Behavior and Ephys; the Raw checkbox keeps its value.
        /// </summary>
        private void SetSelection(int boxIndex, bool behavior, bool ephys)
        {
            if (boxIndex < 0 || boxIndex >= dataGridViewSelectBoxes.Rows.Count)
                return;
            DataGridViewCellCollection cells = dataGridViewSelectBoxes.Rows[boxIndex].Cells;
            cells[colBehavior].Value = behavior;
            cells[colEphys].Value = ephys;
        }

        public string GetSubjectName(int boxIndex)
        {
            if (boxIndex < 0 || boxIndex >= dataGridViewSelectBoxes.Rows.Count)
                return null;
            // Returns the text in the subject column, which starts as the default from
            // ConfigureBoxes and can be edited in the grid; the cast assumes the cell holds a
            // string.
            return (string)dataGridViewSelectBoxes.Rows[boxIndex].Cells[colSubject].Value;
        }
        public void SetSubjectName(int boxIndex, string subjectName)
        {
            if (boxIndex < 0 || boxIndex >= dataGridViewSelectBoxes.Rows.Count)
                return;
            dataGridViewSelectBoxes.Rows[boxIndex].Cells[colSubject].Value = subjectName;
        }

        /// <summary>
        /// For each selected station that is not running, loads the chosen script into its parser
        /// (or sets up a scriptless local queue), checks for script errors and USB hardware, begins
        /// the session and validates the script's inputs. Only at the end does it offer to trigger
        /// all loaded stations.
        /// </summary>
        private void LoadStart_Load(object sender, EventArgs e)
        {
            string scriptFile = "", programName = "";
            int selectedCount = 0;  //number selected
            int loadedCount = 0;  //number loaded
            bool loadFailed = false; //did loading fail for any station?
            // These checks come before any station is touched, so a missing selection stops the
            // whole operation.
            if (listBoxPrograms.SelectedItem == null)
            {
                MessageBox.Show("Please select a program from list");
                return;
            }
            //check for at least one box having program selected
            for (int box = 0; box < boxCount; box++)
            {
                BasicParser parser = ChannelHub.Parsers[box];
                if (IsBoxSelected(box) && !parser.CurrentState.IsRunning
                && listBoxPrograms.SelectedIndex < 0)
                {
                    MessageBox.Show("No program is selected");
                    return;
                }
            }
            //load and start the boxes
            for (int box = 0; box < boxCount; box++)
            {
                bool showParameters = false;
                BasicParser parser = ChannelHub.Parsers[box];
                if (IsBoxSelected(box))
                {
                    selectedCount++;
                    // A station that is already running is reported and skipped, not reloaded.
                    if (parser.CurrentState.IsRunning)
                    {
                        MessageBox.Show("Script already running in box " + ProgramPreferences.GetBoxIdAt(box) + ", will skip");
                    }
                    else if (!(IsEphysSelected(box) && !EnsureDisplayStarted(box)))
                    {
                        // Reached only when ephys is not requested or the display is running or
                        // was just started; otherwise EnsureDisplayStarted has already shown its
                        // message and the station is skipped.
                        if (listBoxPrograms.SelectedIndex >= 0)
                        {
                            // The list shows names without extension, so ".MPC" is added back:
                            // "Lever" becomes file "Lever.MPC" and program name "Lever".
                            scriptFile = (String)listBoxPrograms.SelectedItem + ".MPC";
                            programName = Path.GetFileNameWithoutExtension(scriptFile);
                        }
                        else
                        {
                            scriptFile = "";
                            programName = "";
                        }
                        //switch to the script folder
                        try
                        {
                            // scriptFile is a bare file name, so the working directory is set to
                            // the script folder before loading; if that fails, the whole load
                            // ends, including stations not yet processed.
                            Directory.SetCurrentDirectory(ProgramPreferences.ScriptFolder);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Error: \"" + ex.Message + "\" encountered while looking for script folder \"" + ProgramPreferences.ScriptFolder + "\"");
                            return;
                        }

                        //load the script, or prepare a local session without one
                        if (scriptFile == "")
                        {
                            // Without a script the parser gets an empty event queue and Local
                            // scope; loadedCount is not raised, so such stations alone do not lead
                            // to the start prompt.
                            parser.InputHandler = new Language.EventQueue("");
                            parser.Scope = ClassLibraryShared.LocalOrRemote.Local;
                        }
                        else
                        {
                            parser.LoadScript(scriptFile, null);
                            parser.Scope = ClassLibraryShared.LocalOrRemote.Integrated;
                            // The main form is updated with the load result before the error count
                            // is checked, so a station with script errors still shows its report.
                            hardwareGUI.boxViewer.ShowReport(box, ChannelHub.Parsers[box].SelectedKey, ChannelHub.Parsers[box].CurrentState.State); //update hardware
                            // A script with errors brings that station forward in the main form,
                            // sets loadFailed and skips the station; loadFailed later suppresses
                            // the start prompt for all stations.
                            if (parser.CurrentState.State.CountErrors() > 0)
                            {
                                hardwareGUI.SelectStation(box);
                                loadFailed = true;
                                continue;
                            }

                            //Check for USB behavioral hardware
                            DialogResult answer;
                            // If no device set exists or none is installed for this station, the
                            // user must confirm; answering No skips the station without setting
                            // loadFailed.
                            if (parser.CurrentState.Devices == null || !parser.CurrentState.Devices.DeviceDictionaryForm.DoesBoxHaveInstalledDevice(box))
                            {
                                answer = MessageBox.Show("There is no USB behavioral hardware detected for station " + ProgramPreferences.GetBoxIdAt(box) + ".  Run anyway?", "Warning", MessageBoxButtons.YesNo);
                                if (answer != DialogResult.Yes) continue;
                            }
                            loadedCount++;
                        }

                        // Recording is turned on only when Ephys or Raw is ticked and the station
                        // has an acquisition entry.
                        parser.CurrentState.RecordEphys = IsEphysSelected(box)
                            && ChannelHub.AppSession.Acquisitions[box] != null;

                        //populate events table with defaults
                        parser.CurrentState.Events.CreateLocalScriptEvents(parser.Scope, parser.CurrentState.RecordEphys);

                        Clock.ResetStation(box);

                        DateTime startTime = DateTime.Now;

                        if (parser.CurrentState.RecordEphys)
                        {
                            ChannelHub.AppSession.EphysData.PrepareStation(box);
                        }
                        parser.CurrentState.ProgramName = programName;
                        // The file names are built from the subject name, so it is set first.
                        parser.CurrentState.SubjectName = GetSubjectName(box);
                        // BeginSession gets the acquisition config only for recording sessions; if
                        // it returns false, the station is neither marked running nor flagged as
                        // failed.
                        if (parser.CurrentState.BeginSession(parser.CurrentState.RecordEphys ? ChannelHub.AppSession.Config : null
                                , parser.Scope
                                , IsRawSelected(box)
                                , ChannelHub.AppSession.SaveOptions.saveFileFormat
                                , startTime
                                , false))
                        {
                            string ErrorMessage="";
                            // ValidateEntries also reports through showParameters whether the
                            // parameter form should be shown; a validation failure is logged, sets
                            // loadFailed and skips the station.
                            if (!parser.InputHandler.ValidateEntries(ChannelHub.Parsers[box].CurrentState, out showParameters, ref ErrorMessage))
                            {
                                Logger.LogError(ErrorMessage);
                                loadFailed = true;
                                continue; 
                            }
                            hardwareGUI.boxViewer.HighlightPatterns(box, ChannelHub.Parsers[box].InputHandler, true); //update status of script
                            // StartOneBox later requires this flag before it sends ClearPrimary to
                            // a loaded station.
                            parser.CurrentState.IsRunning = true;   //Mark RP as running

                            // The parameter form is shown modelessly and messages are pumped until
                            // it is hidden, so loading pauses at this station while the UI keeps
                            // responding.
                            if (showParameters)
                            {//Pause for 100ms and show RP parameters 
                                Thread.Sleep(100);
                                userVarsForm.LoadVariables(ChannelHub.Parsers[box].CurrentState);
                                userVarsForm.Show();
                                while (userVarsForm.Visible) { Application.DoEvents(); };
                            }
                        }
                    }
                }
            }

            // If any station failed, neither the start prompt nor the tab switch happens, but
            // stations that did load stay loaded and marked running.
            if (loadFailed)
            {
                return;
            }
            // The prompt appears only if at least one station loaded a script; answering Yes
            // triggers every selected station through StartSelectedBoxes.
            if (loadedCount > 0)
            {
                DialogResult answer =     MessageBox.Show("Issue START command to the boxes you just loaded?", "", MessageBoxButtons.YesNo);
                if (answer == DialogResult.Yes)
                {
                    StartSelectedBoxes();
                }
            }
            hardwareGUI.ShowOverviewTab();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            Hide();
        }

        /// <summary>
        /// Works through every station whose parser is null or has Integrated scope, regardless of
        /// the grid checkboxes: for a null parser it unticks Behavior and Ephys, and otherwise it
        /// shows that station's parameters in a modal dialog and then refreshes the main form's
        /// result grid with them.
        /// </summary>
        private void buttonSetParams_Click(object sender, EventArgs e)
        {
            int selectedCount = 0; //number selected
            for (int box = 0; box < boxCount; box++)
            {
                if (ChannelHub.Parsers[box] == null || ChannelHub.Parsers[box].Scope == ClassLibraryShared.LocalOrRemote.Integrated)
                {
                    selectedCount++;
                    if (ChannelHub.Parsers[box] == null)
                    {
                        SetSelection(box, false, false);
                    }
                    else
                    {
                        // Under Mono a form once shown modelessly (while loading) comes up disabled as a dialog.
                        userVarsForm.Dispose();
                        userVarsForm = new DisplayUserVarsForm();
                        userVarsForm.LoadVariables(ChannelHub.Parsers[box].CurrentState);
                        userVarsForm.Text = "Parameters for Station  " + ProgramPreferences.GetBoxIdAt(box);
                        userVarsForm.ShowDialog();
                        hardwareGUI.BringToFront();
                        hardwareGUI.boxViewer.FillResultGrid(box, ChannelHub.Parsers[box].CurrentState);
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Issues start box command
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            StartSelectedBoxes();
        }

        private void StartSelectedBoxes()
        {
            int startedCount = 0;   //number actually started
            int selectedCount = 0; //number selected
            bool allStarted = true;  //means all scripts found
            bool anyEphys = false; //was an ephys (or raw-only) session requested?   if so, stay on the current view
            // OK means no prompt has been cancelled yet in this run.
            promptResult = DialogResult.OK;    //we've seen no cancel events yet.

            for (int box = 0; box < boxCount; box++)
            {
                // Any row with Ephys or Raw ticked keeps the current view afterwards, even if that
                // station does not start.
                if (IsEphysSelected(box)) anyEphys = true;
                if (IsBoxSelected(box))
                {
                    selectedCount++;
                    // The selection count is taken again for each station; with more than one
                    // selected, a failure asks OK/Cancel instead of showing a plain message.
                    if (StartOneBox( box, (CountSelectedBoxes()>1), ref allStarted))
                    {
                        startedCount++;
                    }
                    // Cancel in such a prompt stops the later stations; stations already triggered
                    // keep running.
                    if (promptResult == DialogResult.Cancel)
                    {
                        break;
                    }
                }
            }

            //if every selected box started, hide form
            if (allStarted && startedCount > 0)
            {
                // The form hides only when no station failed and at least one started. With 3
                // selected, 2 started and 1 failed, allStarted is false and the form stays open.
                if (!anyEphys)
                {
                    hardwareGUI.ShowOverviewTab();
                }
                Hide();
            }
            // The warning appears only when no row is ticked at all.
            if (selectedCount == 0)
            {
                GalmevanLibrary.Tools.MessageBoxTopMost("Warning: you did not select any boxes", "");
            }
        }

        /// <summary>
        /// starts one box, making sure appropriate ephys functionality launches if needed
        /// </summary>
        private bool StartOneBox(
            int boxIndex
            , bool multipleSelected //whether multiple boxes are selected 
            , ref bool allStarted //becomes false if we start a script that doesn't work, is still false if no box is selected because that's just prudent to check
            )
        {
            // An unselected station returns false and only warns when it is the single one in
            // play; the caller handles the warning in multi-station runs.
            if (IsBoxSelected(boxIndex))
            {
                // With no program selected, a scriptless Local session is started directly through
                // StartSession.
                if( listBoxPrograms.SelectedIndex<0 )
                {//running session without loading new script
                    // A station that is already running counts as started: the method returns true
                    // and shows its tab.
                    if (ChannelHub.Parsers[boxIndex].CurrentState.IsRunning)
                    {
                        MessageBox.Show("Session already running in station " + ProgramPreferences.GetBoxIdAt(boxIndex), "NeuroPhys warning");
                        hardwareGUI.ShowStationTab(boxIndex);
                        return true;
                    }
                    StartSession(boxIndex, IsEphysSelected(boxIndex)
                        , GetSubjectName(boxIndex),  "", ClassLibraryShared.LocalOrRemote.Local, IsRawSelected(boxIndex), false);
                } else
                {
                    // With a program selected, the parser must exist and must already have been
                    // marked running by LoadStart_Load; otherwise allStarted is cleared and false
                    // is returned.
                    if (ChannelHub.Parsers.Length<= boxIndex
                        || ChannelHub.Parsers[boxIndex] == null)
                    { //user was warned while openning file
                        allStarted = false;
                        if (multipleSelected)
                        {
                            promptResult = MessageBox.Show("Cannot start station " + ProgramPreferences.GetBoxIdAt(boxIndex) + " because script was not loaded.  Continue starting remaining boxes?", "Warning", MessageBoxButtons.OKCancel);
                        }
                        else
                        {
                            MessageBox.Show("Cannot start station " + ProgramPreferences.GetBoxIdAt(boxIndex) + " because script was not loaded.");
                        }
                        return false;
                    }
                    if (ChannelHub.Parsers[boxIndex] == null
                        || !ChannelHub.Parsers[boxIndex].CurrentState.IsRunning)
                    {
                        allStarted = false;
                        if (multipleSelected)
                        {
                            promptResult = MessageBox.Show("Cannot start station " + ProgramPreferences.GetBoxIdAt(boxIndex) + " because script contained errors or may have already exited.  Continue starting remaining boxes?", "Warning", MessageBoxButtons.OKCancel);
                        }
                        else
                        {
                            MessageBox.Show("Cannot start station " + ProgramPreferences.GetBoxIdAt(boxIndex) + " because script was not loaded.");
                        }
                        return false;
                    }
                    // ClearPrimary is issued as a software trigger, also for behaviour-only
                    // stations; an ephys request needs the display started first. If the display
                    // cannot start, the station is still reported as started.
                    if (!(IsEphysSelected(boxIndex) && !EnsureDisplayStarted(boxIndex)))
                    {
                        ChannelHub.Parsers[boxIndex].ClearPrimary();  //do software trig
                    }
                }
                //show the station to acknowledge press
                hardwareGUI.ShowStationTab(boxIndex);
                return true;
            }
            if (!multipleSelected)//if this is the only one, warn now; if multiple, caller will issue a warning if some are and some aren't checked
            {
                MessageBox.Show("No session type (behavior or ephys) has been selected for station " + ProgramPreferences.GetBoxIdAt(boxIndex));
            }
            return false;
        }

        /// <summary>
        /// Starts acquisition when the display for this station is not running, but only if no
        /// session is running anywhere, since the start would disrupt them. Returns false after
        /// telling the user in that case, and true when the display was already running or a start
        /// was just requested.
        /// </summary>
        private bool EnsureDisplayStarted(int boxIndex)
        {
            if (!ChannelHub.IsDisplayStarted(boxIndex))
            {
                if (MainForm.AnySessionRunning())
                {
                    MessageBox.Show("You are requesting an ephys session but you did not start the display first. Because display start will disrupt ongoing sessions, you must stop any ongoing sessions and start the display before starting a recording session.");
                    return false;
                }
                ChannelHub.ChangeAcquisition(this, 0, ChannelHub.ChannelChangeArgs.Start);
            }
            return true;
        }
        private void LoadRemoteEventNames(int boxIndex, BasicParser parser)
        {
            // Event names are fetched only when the native library is loaded; otherwise the events
            // table is left as it is.
            if(!Logger.NeuroLibLoaded)
            {
                return;
            }
            int bytecount = 0;
            // bytecount is filled by the native call with the size of the returned name list,
            // which SetEventNamesFromByteArray then reads.
            IntPtr eventNames = NeuroLibNative.GetEventNameList(boxIndex, ref bytecount);
            parser.CurrentState.Events.SetEventNamesFromByteArray( bytecount, eventNames);
        }

        /// <summary>
        /// Starts a session on one station without loading a script, with the input queue, scope,
        /// names and recording settings chosen by the caller. It returns true only when
        /// BeginSession succeeds and the station is marked running.
        /// </summary>
        public bool StartSession(int boxIndex
                , bool requestEphys
                , string subjectName
                , string programName
                , ClassLibraryShared.LocalOrRemote scope
                , bool rawSamples
                , bool trackLatency
            )
        {
            BasicParser parser = ChannelHub.Parsers[boxIndex];
            // Raw samples imply ephys, so rawSamples true with requestEphys false still takes the
            // ephys path.
            if (rawSamples)
            {
                requestEphys = true;
            }
            // This check comes before any parser fields change, so a running session keeps its
            // queue, names and scope.
            if (parser.CurrentState.IsRunning)
            {//Session is already running; can't start another
                GalmevanLibrary.Tools.MessageBoxTopMost("Session already running in box " + ProgramPreferences.GetBoxIdAt(boxIndex),"NeuroPhys warning");
                return false;
            }
            // A fresh event queue replaces the old one, labelled by scope: local sessions get one
            // text, and both Integrated and Remote get the remote text.
            parser.InputHandler = new Language.EventQueue((scope == ClassLibraryShared.LocalOrRemote.Local) ? "- local session running -" 
                    : "remote session running (e.g. MedPC)");
            parser.CurrentState.SubjectName = subjectName;
            parser.CurrentState.ProgramName = programName;
            parser.Scope = scope;

            if (requestEphys)
            {//requesting ephys recording functionality
                // If the display cannot start, the method returns false with the new queue, names
                // and scope already set, but the station is not marked running.
                if ( !EnsureDisplayStarted(boxIndex)) return false;
                // With an acquisition entry, recording is enabled and, for Local or Integrated
                // scope, default ephys events are set; without one, the user can continue with
                // behavior only (RecordEphys false) or abort.
                if (ChannelHub.AppSession.Acquisitions[boxIndex] != null)
                {//acq system (open ephys, Sync_PP) is launched and ready
                    parser.CurrentState.RecordEphys = requestEphys;
                    if( (scope == ClassLibraryShared.LocalOrRemote.Local || scope == ClassLibraryShared.LocalOrRemote.Integrated) ) parser.CurrentState.Events.SetDefaultEphysEvents();
                }                
                else if (MessageBox.Show("Warning: Requested ephys recording for operant station " + ProgramPreferences.GetBoxIdAt(boxIndex) + ", but no acquisition hardware available for that station.  Run anyway?", "Warning", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    parser.CurrentState.RecordEphys = false;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                ChannelHub.Parsers[boxIndex].CurrentState.RecordEphys = false;
            }

            //If remote, the Med-PC variable names are fetched to name the events.
            if( scope == ClassLibraryShared.LocalOrRemote.Remote)
            {
                LoadRemoteEventNames(boxIndex, parser);
            } else
            {
                //populate events table with defaults
                parser.CurrentState.Events.CreateLocalScriptEvents(parser.Scope, parser.CurrentState.RecordEphys);
            }
            
            // The station clock is reset just before the start time is taken and passed to
            // BeginSession.
            Clock.ResetStation(boxIndex);

            DateTime startTime = DateTime.Now;

            if (parser.CurrentState.RecordEphys)
            {
                ChannelHub.AppSession.EphysData.PrepareStation(boxIndex);
            }
            // The latency monitor is set up on the station clock only when latency tracking is
            // requested.
            if (trackLatency)
            {
                parser.CurrentState.LatencyMonitor.Initialize(Clock.GetStationClock(boxIndex), 30);
            }

            parser.CurrentState.TrackLatency = trackLatency;

            if ( parser.CurrentState.BeginSession(parser.CurrentState.RecordEphys ? ChannelHub.AppSession.Config : null
                , parser.Scope
                , rawSamples
                , ChannelHub.AppSession.SaveOptions.saveFileFormat 
                , startTime
                , trackLatency
                ) )
            {
                parser.CurrentState.IsRunning = true;   //Mark RP as running
                return true;
            }
            return false;
        }
        /// <summary>
        /// Stop session in one box
        /// </summary>
        /// <param name="boxIndex"></param>
        public void StopBox(int boxIndex)
        {
            // Stops without asking for confirmation; if the station has no parser or is not
            // running, nothing happens.
            if (ChannelHub.Parsers[boxIndex] == null
                || !ChannelHub.Parsers[boxIndex].CurrentState.IsRunning)
            {//SOMETHING WRONG HERE!  NO SCRIPT RUNNING
                return;
            }
            ChannelHub.Parsers[boxIndex].ClearAll();
        }
        /// <summary>
        /// Stop all boxes listed as running
        /// </summary>
        private void buttonStop_Click(object sender, EventArgs e)
        {
            int stoppedCount = StopRunningBoxes();
            if( stoppedCount==0)
            {
                GalmevanLibrary.Tools.MessageBoxTopMost("No boxes were stopped.","");
            }
        }
        /// <summary>
        /// force stop every box that's running -  used by app closer, etc
        /// </summary>
        /// <returns></returns>
        public int StopRunningBoxes()
        {
            // Only stations that are ticked in the grid and running are considered, and each asks
            // for confirmation; the return value counts confirmed stops only.
            int stoppedCount = 0; //number of scripts stopped by this function
            int requestedCount = 0; //number of boxes that were selected for stopping
            bool stoppedEphys = false;//whether a box with ephys selected was stopped
            for (int box = 0; box < boxCount; box++)
            {
                if (IsBoxSelected(box) && ChannelHub.Parsers[box] != null
                    && ChannelHub.Parsers[box].CurrentState.IsRunning)
                {//otherwise, was not running in the first place
                    // This is set before the confirmation, so it also counts an ephys station
                    // whose stop the user cancelled.
                    if (IsEphysSelected(box))
                    {
                        stoppedEphys = true;
                    }
                    requestedCount++;
                    if (ConfirmStopBox(box)) 
                        stoppedCount++;
                }
            }
            // The main form shows its overview only if at least one station stopped and an ephys
            // station was among those considered.
            if (stoppedCount > 0)
            {
                if (stoppedEphys)
                {
                    hardwareGUI.ShowOverviewTab();
                }
            }
            return stoppedCount;
        }
        /// <summary>
        /// Stop single box, if running
        /// </summary>
        /// <param name="boxIndex"></param>
        /// <returns></returns>
        public bool ConfirmStopBox( int boxIndex)
        {
            // Stops one station after an OK/Cancel prompt; used by the grid's Stop button and by
            // StopRunningBoxes. Returns false when nothing runs there or the user cancels.
            BasicParser parser = ChannelHub.Parsers[boxIndex];

            if (parser == null || !parser.CurrentState.IsRunning)
            {
                MessageBox.Show("There is no session running in Box " + ProgramPreferences.GetBoxIdAt(boxIndex) + ".", "Warning");
                return false;
            }

            String prompt;
            // Remote sessions get a stronger prompt, because they are normally closed from the
            // controlling program.
            if (parser.Scope == ClassLibraryShared.LocalOrRemote.Remote)
            {
                prompt = "Session in box " + ProgramPreferences.GetBoxIdAt(boxIndex) + " is remotely controlled from another program (e.g. Med-PC or MATLAB), and normally should be closed from there instead. Force close anyway?";
            } else
            {
                prompt = "Confirm stopping session in box " + ProgramPreferences.GetBoxIdAt(boxIndex);
            }

            DialogResult answer = MessageBox.Show(
                prompt
                , "Confirm?", MessageBoxButtons.OKCancel);

            if (answer == DialogResult.Cancel )
            { return false; }

            ChannelHub.Parsers[boxIndex].ClearAll();
            // RecordEphys is read after ClearAll to decide whether to announce that a recording
            // stopped.
            if (parser.CurrentState.RecordEphys)
            {
                MessageBox.Show("Recording session has stopped in box " + ProgramPreferences.GetBoxIdAt(boxIndex));
            }
            return true;
        }

        /// <summary>
        /// Disables the program list but hides the Load and Set Parameters buttons instead of
        /// disabling them.
        /// </summary>
        private void SetProgramControlsEnabled(bool enabled)
        {
            listBoxPrograms.Enabled = enabled;
            buttonLoad.Visible = enabled;
            buttonSetParameters.Visible = enabled;
        }

        /// <summary>
        /// this method addresses the guiding principles for having a sensible check/uncheck behavior for Behavioral and Ephys buttons
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dataGridViewSelectBoxes_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            int column = e.ColumnIndex;
            int row = e.RowIndex;
            switch (column)
            {
                case colStart:
                    // A single station started from its grid button uses multipleSelected false,
                    // so a failure shows a plain message; the allStarted result is not used.
                    bool started = true;
                    StartOneBox(row, false, ref started);
                    break;
                // Ticking Raw also ticks Ephys, and unticking Ephys clears Raw, so Raw is never
                // left on without Ephys.
                case colRaw:
                    DataGridViewCellCollection cells = dataGridViewSelectBoxes.Rows[row].Cells;
                    if ((bool)cells[colRaw].Value)
                    {
                        dataGridViewSelectBoxes.Rows[row].Cells[colEphys].Value = true;
                    }
                    break;
                case colEphys:
                    DataGridViewCellCollection cells2 = dataGridViewSelectBoxes.Rows[row].Cells;
                    if (!(bool)cells2[colEphys].Value)
                    {
                        dataGridViewSelectBoxes.Rows[row].Cells[colRaw].Value = false;
                    }
                    break;
                // The Stop button stops only its own row after confirmation, whatever its
                // checkboxes say.
                case colStop:
                    ConfirmStopBox(row);
                    break;
            }


        }

        private void buttonClearProgramSelection_Click(object sender, EventArgs e)
        {
            // With no program selected, Start runs scriptless local sessions instead of triggering
            // loaded scripts.
            listBoxPrograms.SelectedIndex = -1;
        }

        private enum ColumnIndex { None, Behavior, Ephys };


        private void checkBoxUseIntegratedBehavior_CheckedChanged(object sender, EventArgs e)
        {
            RefreshIntegratedBehavior();
        }

        /// <summary>
        /// Switches the form between integrated mode (program list, Load and Set Parameters shown,
        /// Behavior editable) and remote mode (those hidden, Behavior disabled, grid docked left).
        /// Runs on construction, on checkbox changes, on USB device changes and at the end of
        /// ConfigureBoxes.
        /// </summary>
        private void RefreshIntegratedBehavior()
        {
            if (ftDevices == null)
            {
                //form can be shown prematurely
                return;
            }
            // Integrated mode needs at least one installed USB device; with none, the checkbox is
            // disabled and forced off.
            bool hasUsbDevices = ftDevices.DeviceDictionaryForm.CountInstalledUSBDevices() > 0;
            checkBoxUseIntegratedBehavior.Enabled = hasUsbDevices;
            if (!hasUsbDevices)
            {
                checkBoxUseIntegratedBehavior.Checked = hasUsbDevices;
            }
            bool useIntegrated = checkBoxUseIntegratedBehavior.Checked;
            buttonClearProgramSelection.Visible = useIntegrated;
            listBoxPrograms.Visible = useIntegrated;
            buttonLoad.Visible = useIntegrated;
            buttonSetParameters.Visible = useIntegrated;
            //if we're in remote mode, clear the program selection and set all boxes to behavior off
            if (!useIntegrated) listBoxPrograms.SelectedIndex = -1;
            // Every row's Behavior is unticked on each refresh, both when switching on and when
            // switching off, so a mode change always clears the behavior selections.
            for (int i = 0; i < dataGridViewSelectBoxes.Rows.Count; i++)
            {
                dataGridViewSelectBoxes.Rows[i].Cells[colBehavior].Value = false;
                dataGridViewSelectBoxes.SetCellEnabled(i, colBehavior, useIntegrated);
                //dont change ephys cells; which are enabled even in remote mode (so that you can pass events through)
                //dont change the rawonly, which stays false in remote mode
            }

            // In remote mode the program list is hidden, and the grid docks left to take up the
            // space. Undocked, it takes back its own bounds.
            if (dataGridViewSelectBoxes.Dock == DockStyle.None)
                undockedGridBounds = dataGridViewSelectBoxes.Bounds;
            dataGridViewSelectBoxes.Dock = useIntegrated ? DockStyle.None : DockStyle.Left;
            if (useIntegrated)
            {
                // Mono takes back the bounds without moving the window, so a change is forced.
                dataGridViewSelectBoxes.Bounds = System.Drawing.Rectangle.Empty;
                // The bounds saved during the last refresh in which the grid was undocked are
                // applied again.
                dataGridViewSelectBoxes.Bounds = undockedGridBounds;
            }
        }

        /// <summary>
        /// First filled on the first refresh after ConfigureBoxes, while the grid still has the
        /// designer's undocked layout; it is updated whenever a refresh finds the grid undocked.
        /// </summary>
        private System.Drawing.Rectangle undockedGridBounds;
    }
}
