/*
 * Drives the live display hosts and the main window through xUnit, feeding them from the device
 * object that the constructor creates. Some facts build one host into a bare window through Show,
 * and others start the whole main window with MainWindow.Start. They then start acquisition, send
 * synthetic mouse events or button clicks, paint, and check channel state and unit settings. The
 * constructor writes a one-box DaqMap and deletes the saved config before each fact, and Dispose
 * stops the channels and deletes the map file again. Mouse reaches protected Control handlers by
 * reflection, and WaitFor pumps messages while polling so that UI-thread work keeps running.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using App;
using ClassLibraryShared;
using MiteVex.DataStructures;
using MiteVex.Library;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The live displays as the MainForm builds them (a host's Initialize into a tab control),
    /// fed by the demo device: the spikes panel, the cluster plot and its sort polygon, the ISI
    /// histograms, the raster and the LFP sweep.
    /// </summary>
    [Collection("Acquisition")]
    public class DisplayTests : IDisposable
    {
        /// <summary>
        /// The device object is new for each fact and is passed into every TabDescriptor; its
        /// StartAnalogChannels begins acquisition, and Dispose ends it with StopAllChannels.
        /// </summary>
        ParallelPortLatencyTester devices;
        /// <summary>
        /// Only Show sets this, so it stays null in facts that use MainWindow.Start, and Dispose
        /// then skips the view reset.
        /// </summary>
        Form window;
        /// <summary>
        /// The host's ResetView, captured alongside window so that Dispose can detach the grids of
        /// whichever host Show built.
        /// </summary>
        Action resetView;

        /// <summary>
        /// xUnit makes a new instance per fact, so this setup runs again before each one.
        /// </summary>
        public DisplayTests()
        {
            // Current2 is set only when it is null, so an instance set by an earlier fact is kept.
            if (Logger.Current2 == null) Logger.Current2 = new LicenseState();
            ProgramPreferences.Initialize();
            // The count matches the one-box map below; a fact that raises it puts it back to 1 in
            // its finally block.
            ProgramPreferences.BoxCount = 1;
            DaqMap map = new DaqMap(1);
            map.SetDevice(0, 0, 0, 0, 4, false);
            Xml.WriteXml(map, ProgramPreferences.XmlDaqMapFile);
            // A MainForm reads the channel settings saved at the last exit: these tests start from the defaults.
            File.Delete(ProgramPreferences.ConfigFile);
            // A fresh HardwareManager per fact, so unit settings and channel data reached through
            // ChannelHub.AppSession don't carry over from an earlier fact.
            ChannelHub.AppSession = new HardwareManager(null, false);
            devices = new ParallelPortLatencyTester();
            ChannelHub.Initialize(0);
        }

        public void Dispose()
        {
            // Acquisition is stopped first, before the window and its grids are torn down.
            devices.StopAllChannels();
            if (window != null)
            {
                // The grids leave the hub's events, as when the MainForm rebuilds its views.
                resetView();
                window.Dispose();
            }
            // Facts that write their own map use the same file, so this removes theirs too.
            File.Delete(ProgramPreferences.XmlDaqMapFile);
        }

        /// <summary>Builds a host's grids into a shown window as MainForm.RebuildStations does; returns box 0's grid.</summary>
        GridPanel<T> Show<T>(GraphTabControl<T> host, string title) where T : ChartControlBase, IPanelLayout, new()
        {
            // The tab control fills the window and the host is docked left, the same placement
            // that Initialize receives through the TabDescriptor.
            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            window = new Form { Size = new Size(800, 600) };
            window.Controls.Add(tabs);
            window.Controls.Add(host);
            host.Dock = DockStyle.Left;
            GridPanel<T>[] grids;
            // Captured from the same host before Initialize, so that Dispose undoes exactly this
            // build.
            resetView = host.ResetView;
            // Initialize fills one grid per box through the out array, and only box 0's grid is
            // returned.
            host.Initialize(out grids, new TabDescriptor(devices, tabs, title, new ContextMenuStrip(), new ContextMenuStrip(), true));
            // Showing the form and pumping messages creates the handles and lays out the cells,
            // whose Width and Height the facts use for mouse coordinates.
            window.Show();
            Application.DoEvents();
            return grids[0];
        }

        static void Paint(Control cell)
        {
            // DrawToBitmap runs the cell's own painting code, as a screen repaint would; the
            // bitmap itself is thrown away. A zero width or height makes the Bitmap constructor
            // throw.
            using (Bitmap bitmap = new Bitmap(cell.Width, cell.Height))
                cell.DrawToBitmap(bitmap, new Rectangle(Point.Empty, cell.Size));
        }

        static void Mouse(Control cell, string handler, MouseButtons button, int x, int y, int clicks = 1)
        {
            // The handler is looked up on Control, so Invoke dispatches virtually to the cell's
            // override. A misspelled name gives a null method and a NullReferenceException. The
            // wheel delta is always 0.
            typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(cell, new object[] { new MouseEventArgs(button, clicks, x, y, 0) });
        }

        static void WaitFor(Func<bool> condition, int milliseconds)
        {
            // The condition is checked before each 20 ms sleep, so 5000 ms allows at most 250
            // rounds. On timeout it returns silently, which is why callers assert the condition
            // afterwards.
            for (int waited = 0; waited < milliseconds && !condition(); waited += 20)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Box 0, channel 0 of whichever session is current, read afresh each time so it follows a
        /// new AppSession.
        /// </summary>
        static ChannelState Channel0 { get { return ChannelHub.AppSession.EphysData[0, 0]; } }

        [Fact]
        public void DemoSpikesReachTheSpikesPanel()
        {
            // The first cell of box 0's grid.
            TraceChannelControl cell = Show(new SpikesControl(), "Spikes").cells[0];
            devices.StartAnalogChannels(false, false);
            WaitFor(() => Channel0.NumSamples >= 5, 5000);

            // The cell is bound to the very first virtual unit of box 0 in the session config.
            Assert.Same(ChannelHub.AppSession.Config.VirtualUnits[0][0], cell.Unit);
            Assert.True(Channel0.NumSamples >= 5);
            Paint(cell);
            // Drawing clears the channel's NewData flag, which shows the paint consumed the new
            // samples.
            Assert.False(Channel0.NewData);
        }

        [Fact]
        public void StatusLineAndSpikesStayLiveAfterTheStationsRebuild()
        {
            // The main window builds its stations, leaving the Spikes form with no station.
            using (var form = MainWindow.Start())
            {
                form.Show();
                // The box argument -1 with Started announces the acquisition start to the hub from
                // the form.
                ChannelHub.ChangeAcquisitionStatus(form, -1, ChannelHub.ChannelChangeArgs.Started);
                // SpinUntil waits up to 3 s without pumping messages; the fact goes on even if no
                // data arrived.
                SpinWait.SpinUntil(() => Channel0.NewData, 3000);
                var flags = BindingFlags.NonPublic | BindingFlags.Instance;
                // MainWindow.Field reads a private field of the form by its name.
                var traces = MainWindow.Field<GridPanel<TraceChannelControl>[]>(form, "primaryTraces");
                int refreshes = 0;
                // Every invalidation of the first spikes cell counts as a refresh.
                traces[0].cells[0].Invalidated += (sender, e) => refreshes++;

                // The display tick's work, which the 1 ms tick queues once past the licence check.
                MethodInfo tick = typeof(MainForm).GetMethod("OnDisplayTick", flags);
                // The assertions need only some refresh and the status text after all 500 calls,
                // made with tick values 1 to 500 in order.
                for (int i = 1; i <= 500; i++)
                    tick.Invoke(form, new object[] { i });

                Assert.True(refreshes > 0);
                // The event log text must by now include the continuous display time line.
                Assert.Contains("Continuous display time", MainWindow.Field<Control>(form, "eventLog").Text);
            }
        }

        [Fact]
        public void StartDisplayStartsTheAcquisitionAgainAfterTheStationsRebuild()
        {
            using (var form = MainWindow.Start())
            {
                // The button in the field named pauseButton acts as start here, and resumeButton
                // as stop.
                var start = MainWindow.Field<ToolStripButton>(form, "pauseButton");
                var stop = MainWindow.Field<ToolStripButton>(form, "resumeButton");
                start.PerformClick();
                ChannelHub.RequestStationsRebuild(null);
                // After the rebuild the start button must be usable again and stop disabled; the
                // second click must then make a channel active.
                Assert.True(start.Enabled);
                Assert.False(stop.Enabled);

                start.PerformClick();
                Assert.True(ChannelHub.LatencyTester.AnyChannelActive());
            }
        }

        [Fact]
        public void AChannelSettingChangedInThisRunIsKeptThroughTheStationsRebuild()
        {
            using (var form = MainWindow.Start())
            {
                // The LFP panel's box, which saves nothing itself.
                Mouse(MainWindow.Field<GridPanel<ChannelTraceControl>[]>(form, "quinaryTraces")[0].cells[3], "OnMouseDown", MouseButtons.Left, 24, 8);
                // Channel 2's LFP box ticked in the Channel manager, its cell not yet left.
                ChannelHub.AppSession.ShowConfigurationWindow();
                // The first page of the channel manager tab control holds the channel grid.
                DataGridView grid = ((TabControl)ChannelHub.AppSession.ConfigurationWindow.Controls.Find("tabControlChannelManager", true)[0]).TabPages[0].Controls.OfType<DataGridView>().First();
                grid.CurrentCell = grid.Rows[3].Cells[grid.Columns.Cast<DataGridViewColumn>().First(c => c.HeaderText.StartsWith("Enable\r\nLFP")).Index];
                ((IDataGridViewEditingCell)grid.CurrentCell).EditingCellFormattedValue = true;
                // The edit is only marked dirty, not committed, so the rebuild itself must pick it
                // up.
                grid.NotifyCurrentCellDirty(true);
                ChannelHub.RequestStationsRebuild(null);
                // Both changes survive the rebuild: the LFP panel's box click on unit 3 and the
                // uncommitted grid edit on unit 2.
                Assert.True(ChannelHub.AppSession.Config.VirtualUnits[0][3].RecordLfp);
                Assert.True(ChannelHub.AppSession.Config.VirtualUnits[0][2].RecordLfp);
            }
        }

        [Fact]
        public void AChannelIncludedAgainTakesAClickOnItsLfpBox()
        {
            using (var form = MainWindow.Start())
            {
                ChannelHub.AppSession.ShowConfigurationWindow();
                // The same channel grid as in the other channel manager facts.
                DataGridView grid = ((TabControl)ChannelHub.AppSession.ConfigurationWindow.Controls.Find("tabControlChannelManager", true)[0]).TabPages[0].Controls.OfType<DataGridView>().First();
                Action<string> click = header =>
                {
                    // The click lands in the centre of row 3's cell in the first column whose
                    // header starts with the given text.
                    Rectangle cell = grid.GetCellDisplayRectangle(grid.Columns.Cast<DataGridViewColumn>().First(c => c.HeaderText.StartsWith(header)).Index, 3, false);
                    foreach (string handler in new[] { "OnMouseDown", "OnMouseUp", "OnMouseClick" })
                        Mouse(grid, handler, MouseButtons.Left, cell.X + cell.Width / 2, cell.Y + cell.Height / 2);
                    // The cell left, as the next click elsewhere does; then the grid is drawn.
                    grid.EndEdit();
                    Paint(grid);
                };
                // Exclude is set, then cleared, and only then is the LFP box clicked; that last
                // click must take effect on the re-included channel.
                click("Exclude");
                Assert.True(ChannelHub.AppSession.Config.VirtualUnits[0][2].Exclude);
                click("Exclude");
                click("Enable\r\nLFP");
                Assert.False(ChannelHub.AppSession.Config.VirtualUnits[0][2].Exclude);
                Assert.True(ChannelHub.AppSession.Config.VirtualUnits[0][2].RecordLfp);
            }
        }

        /// <summary>
        /// An NI board's hardware references, 16 channels a bank: "All" copies the clicked channel's
        /// choice to its own bank, and a choice refused (an excluded channel) goes back to the last
        /// one, a channel or Gnd.
        /// </summary>
        [Fact]
        public void HardwareReferencesStayInTheirBankAndARefusedOneIsUndone()
        {
            // Set before MainWindow.Start so that the board is found, and cleared in finally
            // whatever the outcome.
            Environment.SetEnvironmentVariable("NIDAQ_SIMULATED_DEVICES", "Dev1");
            DaqMap map = new DaqMap(1);
            // This map replaces the constructor's map in the same file, which Dispose deletes.
            map.SetDevice(0, 1, 0, 0, 32, false);
            Xml.WriteXml(map, ProgramPreferences.XmlDaqMapFile);
            try
            {
                using (var form = MainWindow.Start())
                {
                    ChannelHub.AppSession.ShowConfigurationWindow();
                    DataGridView grid = ((TabControl)ChannelHub.AppSession.ConfigurationWindow.Controls.Find("tabControlChannelManager", true)[0]).TabPages[0].Controls.OfType<DataGridView>().First();
                    int column = grid.Columns.Cast<DataGridViewColumn>().First(c => c.HeaderText.StartsWith("Hardware")).Index;
                    int exclude = grid.Columns.Cast<DataGridViewColumn>().First(c => c.HeaderText.StartsWith("Exclude")).Index;
                    // Reads row channel's combo box cell in the hardware reference column.
                    Func<int, DataGridViewComboBoxCell> reference = channel => (DataGridViewComboBoxCell)grid.Rows[channel].Cells[column];

                    reference(16).Value = reference(16).Items[2];
                    // The reference column's cell in row 0, clicked at its centre.
                    Rectangle all = grid.GetCellDisplayRectangle(column, 0, false);
                    foreach (string handler in new[] { "OnMouseDown", "OnMouseUp", "OnMouseClick" })
                        Mouse(grid, handler, MouseButtons.Left, all.X + all.Width / 2, all.Y + all.Height / 2);
                    // Rows 1 and 17 lie 16 apart, a whole bank, so after the copy only the first
                    // bank shows "2" and row 17 keeps "Gnd".
                    Assert.Equal("2", reference(1).Value);
                    Assert.Equal("Gnd", reference(17).Value);

                    // Row 3 is excluded before the refused choice below is tried.
                    grid.Rows[3].Cells[exclude].Value = true;
                    // While the answerer lives, its Messages must hold exactly the one refusal
                    // text.
                    using (var answerer = new DataFileTests.Answerer())
                    {
                        reference(5).Value = reference(5).Items[3];
                        Assert.Equal(new[] { "Can't reference channel 5 to an excluded channel" }, answerer.Messages);
                    }
                    // The refused choice is undone back to the earlier "2".
                    Assert.Equal("2", reference(5).Value);
                    // The same refusal in the second bank falls back to "Gnd", the choice that row
                    // 20 had before.
                    grid.Rows[18].Cells[exclude].Value = true;
                    using (var answerer = new DataFileTests.Answerer())
                        reference(20).Value = reference(20).Items[2];
                    Assert.Equal("Gnd", reference(20).Value);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("NIDAQ_SIMULATED_DEVICES", null);
            }
        }

        [Fact]
        public void TheReferencingBoxShowsTheSelectedStationsOwnSetting()
        {
            // Two boxes, each with its own device entry; finally restores the single box the
            // constructor set up.
            ProgramPreferences.BoxCount = 2;
            DaqMap map = new DaqMap(2);
            map.SetDevice(0, 0, 0, 0, 4, false);
            map.SetDevice(1, 0, 1, 0, 4, false);
            Xml.WriteXml(map, ProgramPreferences.XmlDaqMapFile);
            try
            {
                using (var form = MainWindow.Start())
                {
                    ChannelHub.AppSession.ShowConfigurationWindow();
                    Form manager = ChannelHub.AppSession.ConfigurationWindow;
                    var tabs = (TabControl)manager.Controls.Find("tabControlChannelManager", true)[0];
                    var referencing = (CheckBox)manager.Controls.Find("checkBoxAdvancedReferencing", true)[0];
                    // Checked on the first station, the box must read unchecked on the second tab
                    // and checked again on return.
                    referencing.Checked = true;
                    tabs.SelectedIndex = 1;
                    Assert.False(referencing.Checked);
                    tabs.SelectedIndex = 0;
                    Assert.True(referencing.Checked);
                }
            }
            finally
            {
                ProgramPreferences.BoxCount = 1;
            }
        }

        [Fact]
        public void DraggingTheThresholdChangesWhichSamplesAreSpikes()
        {
            TraceChannelControl cell = Show(new SpikesControl(), "Spikes").cells[0];
            VirtualUnitInfo unit = cell.Unit;
            // span is the channel's range as a fraction of the maximum analog voltage, and y maps
            // the threshold onto the cell. For example, a height of 200, a span of 2 and a
            // threshold of 0.1 give y = 100 - 0.1 * 200 / 2 = 90.
            double span = ChannelHub.AppSession.Config.GetEphysRange(unit) / ActiveRecording.EphysAcquisitionMaxAnalogVoltage;
            int y = (int)(cell.Height / 2 - unit.ThresholdVoltage * cell.Height / span);
            // Dragged to the bottom edge the threshold lies below every demo spike.
            Mouse(cell, "OnMouseDown", MouseButtons.Left, 10, y);
            Mouse(cell, "OnMouseMove", MouseButtons.Left, 10, cell.Height - 1);
            Mouse(cell, "OnMouseUp", MouseButtons.Left, 10, cell.Height - 1);
            // With a span of 2 the threshold must end below -0.9, within the bottom tenth of the
            // half-span.
            Assert.True(unit.ThresholdVoltage < -span / 2 * 0.9);

            devices.StartAnalogChannels(false, false);
            // A fixed second of acquisition must count no spike at all.
            Thread.Sleep(1000);
            Assert.Equal(0, Channel0.SpikeCount);

            // Back at zero, the noise and the spikes cross it.
            Mouse(cell, "OnMouseDown", MouseButtons.Left, 10, cell.Height - 4);
            Mouse(cell, "OnMouseMove", MouseButtons.Left, 10, cell.Height / 2);
            Mouse(cell, "OnMouseUp", MouseButtons.Left, 10, cell.Height / 2);
            WaitFor(() => Channel0.SpikeCount > 0, 3000);
            Assert.True(Channel0.SpikeCount > 0);
        }

        [Fact]
        public void SpikesInADrawnPolygonBecomeAUnitWithIntervals()
        {
            // The demo's channel 5 fires six times a second.
            SortPolygonOverlay cell = Show(new ChannelView(), "Clusters").cells[4];
            int w = cell.Width, h = cell.Height;
            // A drag starts the polygon and its release arms it; each click fixes a corner, the
            // double-click the last one.
            Mouse(cell, "OnMouseDown", MouseButtons.Left, 2, 2);
            Mouse(cell, "OnMouseMove", MouseButtons.Left, 20, 2);
            Mouse(cell, "OnMouseUp", MouseButtons.Left, 20, 2);
            Mouse(cell, "OnMouseClick", MouseButtons.Left, 20, 2);
            foreach (Point corner in new[] { new Point(w - 2, 2), new Point(w - 2, h - 2), new Point(2, h - 2) })
            {
                Mouse(cell, "OnMouseMove", MouseButtons.None, corner.X, corner.Y);
                Mouse(cell, "OnMouseClick", MouseButtons.Left, corner.X, corner.Y);
            }
            // clicks = 2 makes this a double-click, closing the polygon at the last corner.
            Mouse(cell, "OnMouseDoubleClick", MouseButtons.Left, 2, h - 2, 2);
            VirtualUnitInfo unit = cell.Unit;
            Assert.Single(unit.SortPolygonList);
            Assert.True(unit.SortPolygonList[0].IsClosed);

            devices.StartAnalogChannels(false, false);
            ChannelState channel = ChannelHub.AppSession.EphysData[0, 4];
            // Up to 8 s for three intervals to reach histogram slot 1.
            WaitFor(() => channel.History.Histograms[1].TotalElements >= 3, 8000);
            // Unit A's dots (slot 1) in the cluster plot, and its interval count.
            Assert.Equal(1, channel.SpikeList.Dequeue().Unit);
            Assert.True(channel.History.Histograms[1].TotalElements >= 3);
            // Slot 0 stays empty, so no spike fell outside the polygon.
            Assert.Equal(0, channel.History.Histograms[0].TotalElements);
        }

        [Fact]
        public void AStimulusWindowBecomesARasterRow()
        {
            ChannelPlot cell = Show(new ControlRasters(), "Rasters").cells[0];
            devices.StartAnalogChannels(false, false);
            WaitFor(() => Channel0.SpikeCount >= 2, 5000);
            SpikeIntervalRecorder history = Channel0.History;
            // The timestamp of the first recorded spike anchors both stimulus marks.
            long spike = history.GetEvent(0).Timestamp;
            // Two stimulations marked on the unit, as the NI board's laser pulses do.
            ChannelHub.AppSession.EphysData.SelectUnit(0, 0, 0);
            // The two marks are 100000 timestamp units apart on the selected unit 0, 0, 0.
            ChannelHub.AppSession.EphysData.SetCurrentUnitValue(spike, -1, -1);
            ChannelHub.AppSession.EphysData.SetCurrentUnitValue(spike + 100000, -1, -1);
            // Until drawn, the window waits as one bucket holding at least one event.
            Assert.Equal(1, history.Buckets.Count);
            Assert.True(history.GetFirstBucket().EventCount >= 1);

            cell.Invalidate();
            Paint(cell);
            // Painting the raster consumes the bucket into a row.
            Assert.Equal(0, history.Buckets.Count);
        }

        [Fact]
        public void TheLfpTimeZoomNarrowsTheSweep()
        {
            var host = new FieldPotentialsControl();
            ChannelTraceControl cell = Show(host, "LFP").cells[0];
            // Box 0 is selected before the zoom button is clicked.
            ChannelHub.SelectedBox = 0;
            devices.StartAnalogChannels(false, false);
            WaitFor(() => Channel0.Samples.Count > 100, 3000);
            // The private xStep field of the trace cell, read before and after the zoom.
            FieldInfo step = typeof(ChannelTraceControl).GetField("xStep", BindingFlags.NonPublic | BindingFlags.Instance);
            Paint(cell);
            double before = (double)step.GetValue(cell);

            host.Controls.Find("buttonTimeZoomIn", true).OfType<Button>().Single().PerformClick();
            Paint(cell);

            // One click raises the horizontal zoom to 2, and xStep must be the old value times
            // TimeRanges[2], to 6 decimals.
            Assert.Equal(2, (int)cell.Group.HorizontalZoom);
            Assert.Equal(before * FieldPotentialsControl.TimeRanges[2], (double)step.GetValue(cell), 6);
        }

        [Fact]
        public void TickingAnLfpPanelsBoxRecordsItsLfp()
        {
            // The second cell, whose unit must start with LFP recording off.
            ChannelTraceControl cell = Show(new FieldPotentialsControl(), "LFP").cells[1];
            Assert.False(cell.Unit.RecordLfp);
            // The box in the panel's top left corner; the whole box's traces are redrawn.
            Mouse(cell, "OnMouseDown", MouseButtons.Left, 24, 8);
            Assert.True(cell.Unit.RecordLfp);
        }

        [Fact]
        public void EachPanelsMenuActsOnTheClickedPanel()
        {
            using (var form = MainWindow.Start())
            {
                ChannelTraceControl cell = MainWindow.Field<GridPanel<ChannelTraceControl>[]>(form, "quinaryTraces")[0].cells[2];
                // Releasing the right button over the cell opens the grid menu for that panel.
                Mouse(cell, "OnMouseUp", MouseButtons.Right, 10, 10);
                var menu = MainWindow.Field<ContextMenuStrip>(form, "gridContextMenu");
                // The menu is closed at once; its items still act when clicked.
                menu.Close();

                // "Record LFP" turns the clicked panel's LFP on.
                menu.Items[0].PerformClick();
                Assert.True(cell.Unit.RecordLfp);

                // The Spikes and Clusters panels' menus open on their clicked panels too.
                TraceChannelControl spikes = MainWindow.Field<GridPanel<TraceChannelControl>[]>(form, "primaryTraces")[0].cells[3];
                Mouse(spikes, "OnMouseUp", MouseButtons.Right, 10, 10);
                // The spikes cell opens the tab menu and the clusters cell the channel menu, and
                // each click must set the form's virtualUnit field to that cell's tag.
                MainWindow.Field<ContextMenuStrip>(form, "tabContextMenu").Close();
                Assert.Same(spikes.tag, MainWindow.Field<object>(form, "virtualUnit"));
                SortPolygonOverlay clusters = MainWindow.Field<GridPanel<SortPolygonOverlay>[]>(form, "secondaryTraces")[0].cells[4];
                Mouse(clusters, "OnMouseUp", MouseButtons.Right, 10, 10);
                MainWindow.Field<ContextMenuStrip>(form, "channelContextMenu").Close();
                Assert.Same(clusters.tag, MainWindow.Field<object>(form, "virtualUnit"));
            }
        }
    }
}
