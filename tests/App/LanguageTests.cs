using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using App;
using ClassLibraryShared;
using MiteVex;
using MiteVex.DataStructures;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Behaviour-box scripts: compile, run through the tick's own steps (the licence-gated tick
    /// itself is not started), stop, and the parameters form.
    /// </summary>
    public class LanguageTests : IDisposable
    {
        /// <summary>
        /// The script uses every construct the later tests check: a constant output line, a DIM
        /// array, a LIST read by index, a VAR_ALIAS parameter, a timer and an input response, and a
        /// second state set that sends Z1 to the first.
        /// </summary>
        const string ValidScript =
            "\\ demo\n^Light = 1\nDIM A = 4\nLIST B = 5, 10, 15\nVAR_ALIAS Required presses = N\n" +
            "S.S.1,\nS1,\n  #START: ON ^Light; SET N = 3 ---> S2\n" +
            "S2,\n  1#R1: ADD C; SET A(1) = C * 2 ---> S3\n  5\": SET A(0) = B(2) ---> S2\n" +
            "S3,\n  #Z1: OFF ^Light ---> StopAbortFlush\n" +
            "S.S.2,\nS1,\n  50#T: Z1 ---> S1\n";

        /// <summary>
        /// Each line carries one error, in the order the test expects: S1 has no comma, START turns
        /// on the undefined ^Lamp, #R1 has no colon, and S9 is never declared. ^Light is declared
        /// but never used, which gives the one warning.
        /// </summary>
        const string ScriptWithErrors =
            "^Light = 1\nS.S.1,\nS1\n  #START: ON ^Lamp ---> S2\nS2,\n  #R1 ADD C ---> S9\n";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and no two
        /// tests share script or data files.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "LanguageTests_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Dispose puts the working directory back to this value, so a test that leaves it
        /// elsewhere does not affect the next one.
        /// </summary>
        readonly string oldDirectory = Directory.GetCurrentDirectory();

        public LanguageTests()
        {
            ProgramPreferences.Initialize();
            // The licence state is process-wide, so it is loaded only if no earlier test has set
            // it.
            if (Logger.Current2 == null) Logger.Current2 = LicenseState.FromStoredLicense();
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The working directory is restored before the delete, because Windows will not remove
            // a folder that is a process's current directory.
            Directory.SetCurrentDirectory(oldDirectory);
            // A failed cleanup of the temp folder must not fail the test.
            try { Directory.Delete(folder, true); } catch { }
        }

        /// <summary>
        /// LoadScript takes a path, so the text goes to disk first. That full path, upper-cased,
        /// becomes the Name of each diagnostic.
        /// </summary>
        BasicParser Load(string name, string text)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            BasicParser parser = new BasicParser();
            parser.LoadScript(path, null);
            return parser;
        }

        /// <summary>One tick of a box as the main window's ProcessChannels runs it.</summary>
        static void Tick(BasicParser box, FTDevices devices)
        {
            // The steps run in the same order as the main window. Pending work is processed only
            // when the scheduler is not busy, a failure clears the box, and termination is checked
            // after processing.
            box.CurrentState.PrepareTick();
            box.CurrentState.UpdateInputs(box.CurrentState.ThisBoxIndex);
            if (!box.CurrentState.Scheduler.IsBusy())
            {
                string message = "";
                if (!box.TryProcessPending(ref message))
                    box.ClearAll();
            }
            if (box.CurrentState.Scheduler.ShouldTerminate())
                box.TerminateScript();
            box.CurrentState.TickCount++;
            // Copying last means the next tick sees this tick's input lines as the previous ones.
            // Tests without devices pass null.
            if (devices != null)
                devices.VirtualInputsForAllBoxes.CopyCurrentToPrevious();
        }

        [Fact]
        public void ValidExampleCompilesWithoutErrors()
        {
            BasicParser parser = Load("valid.MPC", ValidScript);
            Assert.Equal(0, parser.CurrentState.State.CountErrors());
            Assert.Equal(2, parser.InputHandler.Instructions.Count);
        }

        [Fact]
        public void ExampleWithErrorsListsEachErrorAndIsNotStartable()
        {
            BasicParser parser = Load("errors.MPC", ScriptWithErrors);
            Language.DiagnosticCollection diagnostics = parser.CurrentState.State;
            // The errors are listed in script order.
            string[] errors = diagnostics.Where(d => d.Level == Language.ExportFormats.Error).Select(d => d.Message).ToArray();
            Assert.Equal(new[] {
                "Need comma after state name",
                "STATE declaration S1 is not on a line by itself. Although MedEdit can interpret this, TRANS may give a cryptic error.",
                "Constant '^LAMP' not previously defined",
                "Missing colon after input and before statements",
                "Jump to undefined state S9" }, errors);
            Assert.Equal("Constant ^LIGHT is defined but never used",
                diagnostics.Single(d => d.Level == Language.ExportFormats.Warning).Message);
            // The launcher starts only scripts with no errors; the undefined state counts too.
            Assert.Equal(5, diagnostics.CountErrors());
            // The diagnostic's name is the script's full path, upper-cased.
            Assert.Equal(Path.Combine(folder, "errors.MPC").ToUpper(), diagnostics[0].Name);
        }

        [Fact]
        public void StationViewListsOnlyTheLastLoadedScriptsDiagnostics()
        {
            TabControl tabs = new TabControl();
            StationLogView view = new StationLogView(tabs, null, null);
            foreach (BasicParser parser in new[] { Load("errors.MPC", ScriptWithErrors), Load("valid.MPC", ValidScript) })
                view.ShowReport(0, parser.SelectedKey, parser.CurrentState.State); // as the launcher's Load does
            // WarningRTBs is private. Box 0's log must be empty, because showing the valid
            // script's report replaced the errored one.
            RichTextBox log = ((RichTextBox[])typeof(StationLogView).GetField("WarningRTBs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(view))[0];
            Assert.Equal("", log.Text);
        }

        [Fact]
        public void ScriptRunsFromStartThroughTimerInputAndStopMode()
        {
            BasicParser box = Load("valid.MPC", ValidScript);
            FTDevices devices = new FTDevices();
            devices.VirtualInputsForAllBoxes = new FTDevices.VirtualLinesForAllBoxes(1, 64);
            devices.VirtualOutputsForAllBoxes = new FTDevices.VirtualLinesForAllBoxes(1, 64);
            RichTextBox log = new RichTextBox();
            box.CurrentState.Configure(devices, 0, ProgramPreferences.FirstBoxId, log);
            box.CurrentState.SubjectName = "Rat1";
            box.CurrentState.ProgramName = "valid";
            box.CurrentState.Events.CreateLocalScriptEvents(LocalOrRemote.Integrated, false);
            // The session's save options without the acquisition hardware behind them.
            HardwareManager oldSession = ChannelHub.AppSession;
            // GetUninitializedObject skips the constructor. Only ChannelMap is set, which gives
            // BeginSession a save format.
            HardwareManager session = (HardwareManager)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(HardwareManager));
            session.ChannelMap = new DaqMap { saveFileFormat = DataStructuresBase.FileFormats.Plexon };
            string oldDataFolder = ProgramPreferences.PathPreferences[ProgramPreferences.PathPreference.DataFolder].Value;
            // This sends the .plx, the .txt log and the daily summary into the test folder.
            ProgramPreferences.PathPreferences[ProgramPreferences.PathPreference.DataFolder].Value = folder;
            ChannelHub.AppSession = session;
            try
            {
                Assert.True(box.CurrentState.BeginSession(null, LocalOrRemote.Integrated, false, session.SaveOptions.saveFileFormat, DateTime.Now, false));
            }
            finally
            {
                ProgramPreferences.PathPreferences[ProgramPreferences.PathPreference.DataFolder].Value = oldDataFolder;
                ChannelHub.AppSession = oldSession;
            }
            bool hasParameters;
            string error = "";
            Assert.True(box.InputHandler.ValidateEntries(box.CurrentState, out hasParameters, ref error));
            // The VAR_ALIAS line is what makes the script have parameters.
            Assert.True(hasParameters);
            box.CurrentState.IsRunning = true;

            Tick(box, devices);
            Assert.False(devices.VirtualOutputsForAllBoxes.GetState(0, 1)); // no START yet
            // The first tick leaves output 1 off. After ClearPrimary, the next tick fires #START.
            box.ClearPrimary();
            Tick(box, devices);
            Assert.True(devices.VirtualOutputsForAllBoxes.GetState(0, 1));
            // This comes from SET N = 3 in the START response.
            Assert.Equal(3m, box.CurrentState.Totals["N"]);

            // 5" is 500 ticks of 10 ms: the timer copies B(2) into A(0).
            int tickPeriodTicks = 5000 / ProgramPreferences.TickPeriod;
            // Using <= runs one tick past the 500, so the 5" timer has elapsed whichever tick it
            // started counting on.
            for (int i = 0; i <= tickPeriodTicks; i++)
                Tick(box, devices);
            // B is zero-based, so B(2) is the third LIST entry, 15.
            Assert.Equal(15m, box.CurrentState.Samples["A"][0].Value);

            devices.VirtualInputsForAllBoxes.SetState(0, 1, true);
            Tick(box, devices);
            Tick(box, devices);
            // ADD C takes C from 0 to 1, and A(1) = C * 2 = 2.
            Assert.Equal(1m, box.CurrentState.Totals["C"]);
            Assert.Equal(2m, box.CurrentState.Samples["A"][1].Value);

            // State set 2 sends Z1 every 50 ticks; S3 then ends the script with StopAbortFlush.
            for (int i = 0; i < 60 && box.CurrentState.IsRunning; i++)
                Tick(box, devices);
            Assert.False(box.CurrentState.IsRunning);
            // S3's OFF ^Light ran before StopAbortFlush ended the script.
            Assert.False(devices.VirtualOutputsForAllBoxes.GetState(0, 1));

            string plx = Path.Combine(folder, box.CurrentState.DataFileName);
            DataFilesPlexon.PlxFileHeader header = new DataFilesPlexon.PlxFileHeader();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(plx)))
                Assert.True(header.ReadHeader(reader));
            Assert.Equal(1, header.GetEventCount(50));  // ON 1
            Assert.Equal(1, header.GetEventCount(100)); // OFF 1
            Assert.Equal(1, header.GetEventCount(150)); // input 1 on

            // The text log has the same base name as the .plx, with the extension .txt.
            string text = File.ReadAllText(Path.Combine(folder, Path.GetFileNameWithoutExtension(plx) + ".txt"));
            Assert.Contains("Started script \"valid\"", text);
            Assert.Contains("Script terminated in box", text);

            // The daily summary is named "!" plus today's date. It holds the subject and each
            // total as "name:<tab>value".
            string summary = File.ReadAllText(Path.Combine(folder, "!" + DateTime.Now.ToString("yyyy-MM-dd")));
            Assert.Contains("Subject:\tRat1", summary);
            Assert.Contains("C:\t1", summary);
            Assert.Contains("N:\t3", summary);
        }

        [Fact]
        public void ParameterEditedInTheFormReachesTheScript()
        {
            BasicParser box = Load("params.MPC",
                "VAR_ALIAS Presses = N\nS.S.1,\nS1,\n  #START: SET C = N * 2 ---> S2\nS2,\n  1#T: ---> S2\n");
            Assert.Equal(0, box.CurrentState.State.CountErrors());
            box.CurrentState.Configure(null, 0, ProgramPreferences.FirstBoxId, new RichTextBox());
            bool hasParameters;
            string error = "";
            Assert.True(box.InputHandler.ValidateEntries(box.CurrentState, out hasParameters, ref error));

            using (DisplayUserVarsForm form = new DisplayUserVarsForm())
            {
                form.LoadVariables(box.CurrentState);
                DataGridView grid = (DataGridView)form.Controls.Find("dataGridViewUserVars", true)[0];
                // The grid shows the alias upper-cased, possibly padded, hence the Trim.
                Assert.Equal("PRESSES", ((string)grid.Rows[0].Cells[0].Value).Trim());
                // The edit is made before the form is disposed. The test then expects C = 7 * 2 =
                // 14 after START.
                grid.Rows[0].Cells[1].Value = "7";
            }

            box.CurrentState.IsRunning = true;
            box.ClearPrimary();
            Tick(box, null);
            Assert.Equal(14m, box.CurrentState.Totals["C"]);
            // IsRunning is cleared so the box is left stopped.
            box.CurrentState.IsRunning = false;
        }

        [Fact]
        public void SetAndIfEvaluateSignsAndPrecedence()
        {
            // Unary minus gives -53, and precedence gives 1 + 2 * 3 - 4 = 1 + 6 - 4 = 3. With AND
            // first, 1 OR (1 AND 0) = 1 and @True sets C = 1. Strict left-to-right, (1 OR 1) AND 0
            // = 0 would take @False and set C = 2.
            BasicParser box = Load("expr.MPC",
                "S.S.1,\nS1,\n  #START: SET A = -53, B = 1 + 2 * 3 - 4 ---> S2\n" +
                "S2,\n  1#T: IF 1 OR 1 AND 0 [@True, @False]\n    @True: SET C = 1 ---> S3\n    @False: SET C = 2 ---> S3\n" +
                "S3,\n  1#T: ---> S3\n");
            Assert.Equal(0, box.CurrentState.State.CountErrors());
            box.CurrentState.Configure(null, 0, ProgramPreferences.FirstBoxId, new RichTextBox());
            bool hasParameters;
            string error = "";
            Assert.True(box.InputHandler.ValidateEntries(box.CurrentState, out hasParameters, ref error));

            box.CurrentState.IsRunning = true;
            box.ClearPrimary();
            // Five ticks cover START, S2's one-tick timer and the move to S3.
            for (int i = 0; i < 5; i++)
                Tick(box, null);
            Assert.Equal(-53m, box.CurrentState.Totals["A"]);
            Assert.Equal(3m, box.CurrentState.Totals["B"]);
            Assert.Equal(1m, box.CurrentState.Totals["C"]); // AND binds tighter than OR
            box.CurrentState.IsRunning = false;
        }
    }
}
