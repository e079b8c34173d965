/*
 * Drives the spike-sorting control end to end: each test builds a Host, which writes a fresh
 * sample file, resets the shared EventAggregator and preference state, shows the sorter on a form
 * and loads the file. The tests then act as a user would, picking channels, pressing the cluster
 * control's private buttons, drawing polygons with fake mouse events and answering modal dialogs
 * with a timer. Private fields and protected handlers are reached by reflection. The assertions
 * check unit counts, sort points, histograms, undo and redo, saving and preferences against the
 * sample's fixed layout of 150 spikes per unit, 450 per channel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ChannelPanels;
using ClassLibraryShared;
using MiteVex;
using Xunit;

namespace Tests
{
    /// <summary>The offline sorter's jobs, run through ControlSpikeSorter as the example program hosts it.</summary>
    public class SorterTests
    {
        /// <summary>A form holding the sorter with a loaded sample file, set up as the example program does.</summary>
        class Host
        {
            public readonly ControlSpikeSorter Sorter = new ControlSpikeSorter { Dock = DockStyle.Fill };
            public readonly RichTextBox Headers = new RichTextBox();
            public readonly DataFilesPlexon Data = new DataFilesPlexon(null);
            public readonly string File;

            /// <summary>
            /// beforeLoad runs after the form is shown and before LoadFile, so anything it creates
            /// already exists when the file loads.
            /// </summary>
            public Host(string file = null, Action beforeLoad = null)
            {
                // Without a given file, each Host writes its own sample into a new directory, so
                // tests never share or overwrite one file.
                File = file ?? NewSample();
                PreferenceStore.Initialize();
                // The EventAggregator members are static and shared by all tests, so each Host
                // resets them before loading, and a second Host in one test replaces the first
                // one's values.
                EventAggregator.SelectedFileRegionTrackBarRange = new TrackbarRange();
                EventAggregator.channelManager = new ChannelManager(null);
                EventAggregator.progressBar = new ProgressBar();
                EventAggregator.CheckBoxEvents = new CheckBox[0];
                var form = new Form { Width = 1280, Height = 800 };
                form.Controls.Add(Sorter);
                form.Show();
                beforeLoad?.Invoke();
                Assert.True(Sorter.LoadFile(Data, Headers, File, new FileBase.SelectiveLoadParameters()));
                // Moves the selected region's end to the file's last timestamp, so the whole file
                // is selected; a test can shrink it later.
                EventAggregator.SelectedFileRegionTrackBarRange.SelectedMaxIndex = (long)Data.CurrentReadHeader.LastTimestampTicks;
                Application.DoEvents();
            }

            public static string NewSample()
            {
                string dir = Path.Combine(Path.GetTempPath(), "sorter" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                string name = Path.Combine(dir, "sample.plx");
                SorterSample.Write(name);
                return name;
            }

            /// <summary>
            /// Reads the sorter's private field by name; a rename there makes this return null or
            /// throw.
            /// </summary>
            public ClusterControl Clusters { get { return Field<ClusterControl>(Sorter, "controlClusters1"); } }
            /// <summary>
            /// Panels[0] is the cluster plot of channel group 0, the channel the sorting tests
            /// pick.
            /// </summary>
            public ClusterPlot Plot { get { return Field<PanelGrid<ClusterPlot>>(Sorter, "clusterGrid").Panels[0]; } }
            /// <summary>
            /// Each channel group holds one wire in the sample, so WireList[0] is that channel's
            /// spike data.
            /// </summary>
            public EphysDataArray.SpikeChannel Wire(int group) { return Data.DataArray.TrodeArray[group].WireList[0]; }
            /// <summary>
            /// Counts always come from group 0's wire, whichever channel is picked.
            /// </summary>
            public int Count(int unit) { return Wire(0).NumCountedSpikes[unit]; }

            public void PickChannel(int group)
            {
                // Item 0 of the list is the "Choose channel to analyze" prompt, so group g sits at
                // index g + 1.
                Sorter.ChannelList.SelectedIndex = group + 1;
                Application.DoEvents();
            }

            public void Click(string button)
            {
                Field<Button>(Clusters, button).PerformClick();
                // DoEvents lets the UI messages posted by the click run before the test checks the
                // result.
                Application.DoEvents();
            }

            /// <summary>Selects a unit in the ISI grid, presses a sort button and draws a polygon around the given unit's points.</summary>
            public void SortRegion(int selectedUnit, string button, int unitToEnclose)
            {
                EventAggregator.OnChangedInterspikePanelFocus(null, selectedUnit);
                Click(button);
                ClusterPlot plot = Plot;
                var state = Field<PanelGrid<ClusterPlot>>(Sorter, "clusterGrid").State;
                // Pixels per sort unit on each axis, from the plot size, the divisor 65536 and the
                // user zoom.
                double ppuX = plot.Width / 65536.0 * state.UserScaleFactorX, ppuY = plot.Height / 65536.0 * state.UserScaleFactorY;
                // Each spike of the enclosed unit is mapped to plot pixels: x grows with Sort1, y
                // is flipped so larger Sort2 lies higher, both offset by the user's centre.
                var pixels = Wire(0).Spikes.Take(Wire(0).NumTotalReadSpikes).Where(s => s.SortUnitID == unitToEnclose)
                    .Select(s => new PointF((float)(plot.Width / 2 + ppuX * (state.UserCenterX + s.SpikeSortPoint.Sort1)), (float)(plot.Height / 2 - ppuY * (state.UserCenterY + s.SpikeSortPoint.Sort2)))).ToList();
                // The bounding box of those pixels, widened by 3 pixels on each side so edge
                // points fall inside the polygon.
                int left = (int)pixels.Min(p => p.X) - 3, right = (int)pixels.Max(p => p.X) + 3, top = (int)pixels.Min(p => p.Y) - 3, bottom = (int)pixels.Max(p => p.Y) + 3;
                // Mouse down with one click starts the polygon at the top-left corner; the moves
                // carry zero clicks.
                Mouse(plot, "OnMouseDown", left, top, 1);
                // Traces the box clockwise and ends one pixel below the start.
                foreach (Point p in new[] { new Point(right, top), new Point(right, bottom), new Point(left, bottom), new Point(left, top + 1) })
                    Mouse(plot, "OnMouseMove", p.X, p.Y, 0);
                Mouse(plot, "OnMouseUp", left, top + 1, 1);
                Application.DoEvents();
            }

            static void Mouse(Control c, string handler, int x, int y, int clicks)
            {
                // OnMouseDown, OnMouseMove and OnMouseUp are protected on Control, so reflection
                // calls them directly without real input.
                typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, clicks, x, y, 0) });
            }
        }

        static T Field<T>(object o, string name)
        {
            // Looks up the field on the object's runtime type; GetField returns null for a missing
            // name, so the cast or GetValue then throws.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>Runs an action that shows message boxes, answering each with OK as a user would.</summary>
        static void AnsweringMessageBoxes(Action action)
        {
            // A Windows Forms timer ticks on the UI thread and keeps ticking inside a modal
            // dialog's own message loop, so it can close that dialog.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // The list is copied first because setting DialogResult closes the form and
                // changes OpenForms while it is enumerated.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    f.DialogResult = DialogResult.OK;
            };
            timer.Start();
            try { action(); }
            finally { timer.Dispose(); }
        }

        [Fact]
        public void LoadShowsHeadersAndListsChannels()
        {
            var host = new Host();
            Assert.Contains("sorter sample", host.Headers.Text);
            // Both channels hold 450 waveforms: three units of SpikesPerUnit spikes each.
            Assert.Equal(new[] { "Choose channel to analyze", "Single channel 1, (450 waveforms)", "Single channel 2, (450 waveforms)" }, host.Sorter.ChannelList.Items.Cast<string>());

            // The picked channel's cluster plot shows on the screen: its black background, not the grey beneath it.
            host.PickChannel(1);
            // Panels[1] is the plot of group 1, the channel just picked.
            ClusterPlot plot = Field<PanelGrid<ClusterPlot>>(host.Sorter, "clusterGrid").Panels[1];
            using (var bitmap = new Bitmap(1, 1))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.CopyFromScreen(plot.PointToScreen(new Point(plot.Width / 4, plot.Height / 4)), Point.Empty, bitmap.Size);
                Assert.Equal(Color.Black.ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
            }
        }

        [Fact]
        public void PickedChannelGetsClustersIsiHistogramsAndZoom()
        {
            var host = new Host();
            host.PickChannel(1);
            var wire = host.Wire(1);
            Assert.Equal(DataStructuresBase.SortType.PeakVoltage, wire.SortType1);
            // With Peak Voltage, Sort1 is the waveform's maximum and Sort2 its minimum.
            Assert.Equal(wire.Spikes[0].RawWaveform.Max(), wire.Spikes[0].SpikeSortPoint.Sort1);
            Assert.Equal(wire.Spikes[0].RawWaveform.Min(), wire.Spikes[0].SpikeSortPoint.Sort2);
            // Unit 1 has 150 spikes, so 149 intervals lie between them.
            Assert.Equal(SorterSample.SpikesPerUnit - 1, wire.ChannelRasterData.isiHistogram[1].TotalElements);
            // The ISI grid's six histograms stand in two columns: the third starts the second row.
            IsiView third = Field<PanelGrid<IsiView>>(host.Sorter, "isiGrid").Panels[2];
            // Left 0 and Top above 0 means the third panel starts a new row in the first column.
            Assert.True(third.Left == 0 && third.Top > 0);

            // PCA separates the two units along its first component.
            host.Sorter.FirstSortCombo.SelectedItem = "PCA1";
            Application.DoEvents();
            Assert.Equal(DataStructuresBase.SortType.PCA1A, wire.SortType1);
            var pca1 = wire.Spikes.Take(wire.NumTotalReadSpikes).ToLookup(s => s.SortUnitID, s => s.SpikeSortPoint.Sort1);
            // The two units' PCA1 value ranges do not overlap, in whichever order they lie.
            Assert.True(pca1[1].Max() < pca1[2].Min() || pca1[2].Max() < pca1[1].Min());

            var zoom = Field<TextBox>(host.Clusters, "textBoxZoom");
            double auto = double.Parse(zoom.Text);
            host.Click("buttonZoomIn");
            // One zoom-in step multiplies the zoom by 1.25, compared to 2 decimals.
            Assert.Equal(auto * 1.25, double.Parse(zoom.Text), 2);
            host.Click("buttonResetMagnification");
            Assert.Equal(auto, double.Parse(zoom.Text), 2);
        }

        [Fact]
        public void SortEditsChangeUnitsAndUndoRedoThem()
        {
            var host = new Host();
            host.PickChannel(0);
            host.Sorter.FirstSortCombo.SelectedItem = "Peak Voltage";
            host.Click("buttonResetMagnification");
            int n = SorterSample.SpikesPerUnit;

            host.SortRegion(1, "buttonAdd", 0);
            // Adding unit 0's region to unit 1 gives counts 0, 300, 150.
            Assert.Equal(new[] { 0, 2 * n, n }, new[] { host.Count(0), host.Count(1), host.Count(2) });
            host.Data.Undo();
            Assert.Equal(new[] { n, n, n }, new[] { host.Count(0), host.Count(1), host.Count(2) });
            // After Undo the spikes still hold their raw waveforms.
            Assert.NotNull(host.Wire(0).Spikes[0].RawWaveform);
            host.Data.Redo();
            Assert.Equal(2 * n, host.Count(1));

            host.SortRegion(1, "buttonRemove", 1);
            // Removing unit 1's region sends its 150 spikes back to unit 0: 150 + 150 = 300.
            Assert.Equal(2 * n, host.Count(0));
            host.SortRegion(2, "buttonInvalidate", 2);
            Assert.Equal(0, host.Count(2));
            // Invalidated spikes get SortUnitID -1 and leave every counted unit.
            Assert.Equal(n, host.Wire(0).Spikes.Count(s => s.SortUnitID == -1));
            host.Click("buttonRevalidate");
            // Revalidation moves the 150 invalidated spikes into unit 0: 300 + 150 = 450.
            Assert.Equal(3 * n, host.Count(0));
            host.Data.Undo();
            // Undo puts the 150 spikes back into the invalidated state.
            Assert.Equal(n, host.Wire(0).Spikes.Count(s => s.SortUnitID == -1));

            // PCA leaves out invalidated waveforms: after revalidation a recalculation moves the points.
            host.Sorter.FirstSortCombo.SelectedItem = "PCA1";
            double before = host.Wire(0).Spikes[0].SpikeSortPoint.Sort1;
            host.Click("buttonRevalidate");
            host.Click("buttonRecalculate");
            // Compared to 3 decimals.
            Assert.NotEqual(before, host.Wire(0).Spikes[0].SpikeSortPoint.Sort1, 3);
        }

        [Fact]
        public void RevalidatingInATimeRangeKeepsTheCountsOfLaterSpikes()
        {
            var host = new Host();
            host.PickChannel(0);
            host.Clusters.useTimeRangeCheckBox.Checked = true;
            // Halves the selected region, so spikes in the later half lie outside the time range.
            EventAggregator.SelectedFileRegionTrackBarRange.SelectedMaxIndex = (long)host.Data.CurrentReadHeader.LastTimestampTicks / 2;
            host.Click("buttonRevalidate");
            int n = SorterSample.SpikesPerUnit;
            // All three units keep 150 spikes, including those outside the range.
            Assert.Equal(new[] { n, n, n }, new[] { host.Count(0), host.Count(1), host.Count(2) });
        }

        [Fact]
        public void DeletingAUnitAndAChannelCanBeUndone()
        {
            var host = new Host();
            host.PickChannel(0);
            EventAggregator.OnChangedInterspikePanelFocus(null, 1);
            host.Click("buttonDeleteUnit");
            // Deleting unit 1 moves its spikes into unit 0, and the former unit 2 is counted as
            // unit 1: 300, 150, 0.
            Assert.Equal(new[] { 2 * SorterSample.SpikesPerUnit, SorterSample.SpikesPerUnit, 0 }, new[] { host.Count(0), host.Count(1), host.Count(2) });

            // Deleting the wire shows message boxes, which the timer answers with OK.
            AnsweringMessageBoxes(() => host.Click("buttonDeleteWire"));
            Assert.Equal(0, host.Wire(0).NumTotalReadSpikes);
            host.Data.Undo();
            Assert.Equal(3 * SorterSample.SpikesPerUnit, host.Wire(0).NumTotalReadSpikes);

            // Undo on two channels, then Redo: channel 0 gets back its own edit, not channel 1's spikes.
            host.PickChannel(1);
            EventAggregator.OnChangedInterspikePanelFocus(null, 1);
            host.Click("buttonDeleteUnit");
            host.Data.Undo();
            // The second Undo reverts channel 0's unit deletion, since channel 0's wire deletion
            // was already undone above.
            host.Data.Undo();
            // Redo reapplies channel 0's deletion, so channel 0 reads 300, 150, 0 again.
            host.Data.Redo();
            Assert.Equal(new[] { 2 * SorterSample.SpikesPerUnit, SorterSample.SpikesPerUnit, 0 }, new[] { host.Count(0), host.Count(1), host.Count(2) });
        }

        [Fact]
        public void CrossCorrelogramsAreDrawnForUnitPairs()
        {
            DockCrossCorr dock = null;
            // The cross-correlogram window is created and shown before the file loads.
            var host = new Host(beforeLoad: () => { dock = new DockCrossCorr(); dock.Show(); });
            var grid = Field<PanelGrid<CrossCorrPanel>>(dock.controlCrossCorrelograms1, "grid");
            Assert.Equal(2, grid.Panels.Length);
            // Units 1 and 2 fire in one stream of spikes, so their cross-correlogram holds
            // entries.
            Assert.True(host.Wire(0).ChannelRasterData.crossCorrHistogram[1, 2].TotalElements > 0);

            var panel = grid.Panels[0];
            var bitmap = new Bitmap(panel.Width, panel.Height);
            using (Graphics g = Graphics.FromImage(bitmap))
                typeof(CrossCorrPanel).GetMethod("DrawMeGraphics", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panel, new object[] { g, true });
            // The a-a cell (upper left) holds red auto-correlogram bars.
            Assert.Contains(Enumerable.Range(0, bitmap.Width / 2).SelectMany(x => Enumerable.Range(0, bitmap.Height / 2).Select(y => bitmap.GetPixel(x, y))), c => c.R == 255 && c.G == 0);
        }

        [Fact]
        public void SavedFileReloadsWithTheEdits()
        {
            var host = new Host();
            host.PickChannel(0);
            EventAggregator.OnChangedInterspikePanelFocus(null, 1);
            host.Click("buttonDeleteUnit");
            string saved = Path.Combine(Path.GetDirectoryName(host.File), "saved.plx");
            // Resave goes inside AnsweringMessageBoxes, because a modal message box would
            // otherwise stall the test.
            AnsweringMessageBoxes(() => Assert.True(host.Data.Resave(saved, new FileBase.SelectiveSaveParameters(), true, DataStructuresBase.FileFormats.PLX)));

            // The reloaded Host resets the shared state and loads the saved file in place of a
            // fresh sample.
            var reloaded = new Host(saved);
            Assert.Contains("Single channel 1, (450 waveforms)", reloaded.Sorter.ChannelList.Items.Cast<string>());
            reloaded.PickChannel(0);
            Assert.Equal(new[] { 2 * SorterSample.SpikesPerUnit, SorterSample.SpikesPerUnit, 0 }, new[] { reloaded.Count(0), reloaded.Count(1), reloaded.Count(2) });
        }

        [Fact]
        public void ChangedPreferenceIsSavedAndLimitsTheDrawnPoints()
        {
            var host = new Host();
            host.PickChannel(0);
            var preferences = new FormPreferences();
            preferences.Show();
            // The preferences form keeps its NumericUpDown controls in a private list, each tagged
            // with its preference; this picks the one for MaxDraw.
            var maxDraw = Field<System.Collections.Generic.List<NumericUpDown>>(preferences, "list_numericUpDowns").Single(u => (PreferenceStore.PreferenceInteger)u.Tag == PreferenceStore.PreferenceInteger.MaxDraw);
            try
            {
                maxDraw.Value = 10;
                // The OK button stores the value, which the next line reads back.
                Field<Button>(preferences, "buttonOK").PerformClick();
                Assert.Equal(10, PreferenceStore.ReadIntegerFromRegistry(PreferenceStore.PreferenceInteger.MaxDraw));

                ClusterPlot plot = host.Plot;
                using (var bitmap = new Bitmap(plot.Width, plot.Height))
                using (Graphics g = Graphics.FromImage(bitmap))
                    typeof(ClusterPlot).GetMethod("Redraw", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plot, new object[] { g, true });
                // With MaxDraw at 10 the redrawn plot may hold at most 2 * 10 + 2 = 22 rows.
                Assert.True(Field<int>(plot, "rowcount") <= 2 * 10 + 2);
            }
            finally
            {
                // The stored preference outlives this test, so the finally block puts back the
                // default even when an assertion fails.
                PreferenceStore.SetIntegerPreference(PreferenceStore.PreferenceInteger.MaxDraw, PreferenceStore.integerPreferences[PreferenceStore.PreferenceInteger.MaxDraw].DefaultValue);
            }
        }
    }
}
