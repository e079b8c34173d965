/*
 * Draws two live traces from the session recorder in a black WinForms chart: the main sample
 * buffer and the buffer of the selected box. A paint redraws everything through DrawAll, and a
 * channel change only invalidates the control. Each signaled event queues RefreshTraces on the UI
 * thread, which draws just the stretch written since the positions held in displayPositions, using
 * a Graphics made from the control that every paint disposes. Left-drag pans through zoomOffset
 * and the wheel changes the X scale of the shared DiagnosticControl, and both keep zoomOffset at
 * or below zero.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ClassLibraryShared;
using MiteVex;

namespace App {
    class ZoomableTraceView : ChartControlBase {
        const int DisplaySampleCount = 2000;
        /// <summary>
        /// Static, so every instance reads and writes the same zoom source, and each call to
        /// Initialize replaces it; its XScale drives the pan and wheel math.
        /// </summary>
        public static DiagnosticControl SharedZoom;
        /// <summary>The designer's name for SharedZoom.</summary>
        public DiagnosticControl ThisDiagnosticControl { get { return SharedZoom; } set { SharedZoom = value; } }
        /// <summary>
        /// Horizontal pan in units that become pixels once multiplied by XScale, as in the last
        /// DrawTrace argument; DrawAll resets it to 0 whenever the X scale is 1.
        /// </summary>
        private double zoomOffset = 0; //zoom x position
        private bool isScrolling = false; //scrolling
        /// <summary>
        /// Mouse X and offset captured at left-button down, so each move computes the pan from the
        /// drag start rather than adding up small steps.
        /// </summary>
        private int scrollStartX; //scroll x position
        private double scrollStartOffset; //offset

        /// <summary>
        /// Last write index drawn for each trace: [0] for the main sample buffer, [1] for the
        /// selected box's buffer; DrawAll sets them and RefreshTraces compares against them.
        /// </summary>
        private readonly int[] displayPositions = new int[2];
        /// <summary>
        /// Made lazily by RefreshTraces and disposed on each paint, so the next refresh creates a
        /// fresh one.
        /// </summary>
        private Graphics cachedGraphics = null;

        public ZoomableTraceView() {

        }

        /// <summary>
        /// Attaches the paint, mouse and hub handlers with +=, so a second call would attach each
        /// handler twice and draw twice per event.
        /// </summary>
        public void Initialize(DiagnosticControl sharedZoom) {
            SharedZoom = sharedZoom;
            this.Paint += OnTracePaint;
            this.MouseMove += OnTraceMouseMove;
            ChannelHub.ChannelChanged += OnChannelChanged;
            ChannelHub.EventSignaled += OnEventSignaled;
            this.DoubleBuffered = true;
        }

        private void OnChannelChanged(int boxIndex, int channelIndex) {
            Invalidate();
        }

        /// <summary>The latency thread logged a value (on its own thread): the shown graph follows.</summary>
        private void OnEventSignaled(int code) {
            if (Visible) {
                // BeginInvoke returns at once without waiting, and a hidden control skips the
                // refresh entirely.
                BeginInvoke(new Action(RefreshTraces));
            }
        }

        public override void OnParentUserControlChanged(UserControl parent) {
        }

        public void ResetView() {
        }

        private void OnTraceMouseMove(object sender, MouseEventArgs e) {
            if (isScrolling){
                int deltaX = e.X - scrollStartX;
                // The pixel drag is divided by the X scale: at XScale 2, a 100 px drag to the
                // right from offset -80 gives -80 + 50 = -30. The clamp to 0 stops panning before
                // the buffer start.
                double newOffset = scrollStartOffset + deltaX / SharedZoom.XScale;
                if (newOffset > 0){
                    newOffset = 0;
                }
                zoomOffset = newOffset;
                Invalidate();
            }
            // Runs on every move, dragging or not, so the readout follows the pointer.
            UpdateCursorReadout(e.X, e.Y);
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            if (e.Button == MouseButtons.Left){
                scrollStartX = e.X;
                scrollStartOffset = zoomOffset;
                isScrolling = true;
                Cursor = Cursors.Hand;
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            if (e.Button == MouseButtons.Left){
                StopScrolling();
            }
            base.OnMouseUp(e);
        }
        protected override void OnMouseLeave(EventArgs e) {
            // Ending the drag here keeps a button released outside the control from leaving
            // panning switched on.
            StopScrolling();
            base.OnMouseLeave(e);
        }
        private void StopScrolling(){
            isScrolling = false;
            Cursor = Cursors.Arrow;
        }

        public override void OnSettingsChanged() {
        }

        public override void UpdateCursorReadout(int x, int y) {
            // Scales come from Logger.Instance.diagnosticControl here, while panning uses
            // SharedZoom.
            DiagnosticControl control = Logger.Instance.diagnosticControl;
            if (Visible) {
                int zeroY = Height / 2; //zero of Y axis
                // Assigning with = replaces the earlier readout, and the lines below append to it.
                control.statusTextBox.Text = "X Zoom = " + control.XScale + " x\r\n" +
                                                      "Y Zoom = " + control.YScale + " x\r\n";
                //deflate mouse x to get sample number

                if (x > 0) {
                    // The pixel distance from the panned origin, times the ScaleToUnits factor for
                    // width, buffer size and X scale. For x = 300, zoomOffset = -50 and XScale =
                    // 2, that is 300 + 100 = 400 px before scaling.
                    double sampleValue = (x - zoomOffset * control.XScale)
                               * ScaleToUnits(Width, Logger.Instance.diagnosticControl.GetBufferSize(), control.XScale);
                    control.statusTextBox.Text += "X value = " + sampleValue.ToString("F3") + " samples\r\n";

                    // Pixels above the midline, times the factor for a 2000-unit span, so points
                    // below the centre give negative values.
                    double yValue = (zeroY - y) * ScaleToUnits(Height, 2000.0, control.YScale);
                    control.statusTextBox.Text += "Y value = " + yValue.ToString("F3") + "\r\n";
                }
            }
        }

        private void OnTracePaint(object sender, PaintEventArgs e) {
            if (cachedGraphics != null){
                cachedGraphics.Dispose();
                cachedGraphics = null;
            }
            DrawAll(e.Graphics);
        }

        private void DrawAll(Graphics graphics) {
            graphics.Clear(Color.Black);

            if (Logger.Instance.diagnosticControl.XScale == 1) {
                zoomOffset = 0;
            }

            //draw zero-line
            float zeroY = Height / 2;
            // The clear and the zero line are drawn before the early returns, so the view shows
            // them even with no recording or device.
            graphics.DrawLine(ChartControlBase.ZeroLinePen, 0, zeroY, Width, zeroY);

            if (ActiveRecording.Current == null) {
                return;
            }
            ChannelInfo device = ChannelHub.AppSession.GetDevice(
                ChannelHub.SelectedBoxIndex);
            if (device == null) {
                return;
            }
            SpikeRecorder recorder = ChannelHub.AppSession.EphysData;
            DaqDeviceId deviceId = ChannelHub.AppSession.GetDevice(ChannelHub.SelectedBoxIndex).DeviceId;

            // k = 0 is the main buffer drawn with PrimaryTracePen, and k = 1 is the selected box's
            // buffer drawn with SecondaryTracePen.
            for (int k = 0; k < 2; k++){
                if (k == 0){
                    displayPositions[k] = recorder.sampleWriteIndex;
                } else{
                    displayPositions[k] = (int) recorder.boxWriteIndex[deviceId.ArrayIndex];
                }

                // Draws from index 0 up to the current write position, storing that position so
                // the next RefreshTraces only adds the new part.
                DrawTrace(graphics, k == 0 ? ChartControlBase.PrimaryTracePen : ChartControlBase.SecondaryTracePen, k,
                    k == 0 ? recorder.sampleBuffer : recorder.boxSampleBuffers[deviceId.ArrayIndex], 0, displayPositions[k],
                    Logger.Instance.diagnosticControl.GetBufferSize(), 2000, Logger.Instance.diagnosticControl.YScale, 0,
                    true, true, true, Logger.Instance.diagnosticControl.XScale, (int) (zoomOffset * SharedZoom.XScale));

                recorder.dataWritten = false;
            }
        }

        public void RefreshTraces() {
            if (cachedGraphics == null){
                cachedGraphics = CreateGraphics();
            }

            // While frozen or with no recording nothing is drawn, and displayPositions stays where
            // it was.
            if (Logger.Instance.freezeCheckBox.Checked || ActiveRecording.Current == null) {
                return;
            }

            bool needsRedraw = false;
            ChannelInfo device = ChannelHub.AppSession.GetDevice(
                ChannelHub.SelectedBoxIndex);
            if (device == null) {
                return;
            }
            SpikeRecorder recorder = ChannelHub.AppSession.EphysData;
            DaqDeviceId deviceId = ChannelHub.AppSession.GetDevice(ChannelHub.SelectedBoxIndex).DeviceId;

            for (int k = 0; k < 2; k++) {
                int position;
                if (k == 0){
                    position = recorder.sampleWriteIndex;
                } else{
                    position = (int) recorder.boxWriteIndex[deviceId.ArrayIndex];
                }

                // The trace is drawn when the write index moved backwards, when boxIsFiltered is
                // set at index k, or when it advanced 10 or more. With 100 shown, a position of
                // 105 is skipped, while 110 draws samples 100 to 110.
                if (position < displayPositions[k] || recorder.boxIsFiltered[k] || position >= displayPositions[k] + 10) {
                    //the display point needs to be updated
                    int previousPosition = displayPositions[k];
                    displayPositions[k] = (int) position;

                    //if the viewpoint has gone backwards, redraw
                    if (displayPositions[k] < previousPosition) {
                        // The break skips the other trace's incremental draw, because DrawAll
                        // below repaints both from index 0.
                        cachedGraphics.Clear(Color.Black);
                        needsRedraw = true;
                        break;
                    }

                    else {
                        //update the "cached" slice of the buffer (%2000) 
                        //and draw the waveform from the new viewpoint to the new cursor position
                        DrawTrace(cachedGraphics,
                            k == 0 ? ChartControlBase.PrimaryTracePen : ChartControlBase.SecondaryTracePen, k,
                            k == 0 ? recorder.sampleBuffer : recorder.boxSampleBuffers[deviceId.ArrayIndex], previousPosition,
                            displayPositions[k], Logger.Instance.diagnosticControl.GetBufferSize(), 2000,
                            Logger.Instance.diagnosticControl.YScale, 0, true, true, true,
                            Logger.Instance.diagnosticControl.XScale, (int) (zoomOffset * SharedZoom.XScale));
                    }
                }
            }

            if (needsRedraw) {
                DrawAll(cachedGraphics);
                return;
            }
            // This is reached only on the incremental path, because DrawAll clears the flag
            // itself.
            recorder.dataWritten = false;
        }

        protected override void OnMouseWheel(MouseEventArgs e) {
            double oldScale = SharedZoom.XScale;
            // One notch (delta 120) becomes a 1/3 step passed to AdjustXGain.
            SharedZoom.AdjustXGain(e.Delta/120.0/3);
            double newScale = SharedZoom.XScale;

            // The offset shifts by x times the change in 1/scale, and the int cast truncates it.
            // From scale 1 to 2 at x = 200, the shift is 200 × (0.5 − 1) = −100.
            int newOffset = (int)(zoomOffset + e.X * (1.0 / newScale - 1 / oldScale));
            if (newOffset > 0) {
                newOffset = 0;
            }
            zoomOffset = newOffset;
            base.OnMouseWheel(e);
        }
    }
}
