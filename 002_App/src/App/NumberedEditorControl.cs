/*
 * Wraps a rich text editor with a painted line-number gutter on its left and keeps the gutter in
 * step with scrolling and selection. Scroll and selection events store the first visible line, and
 * for scrolls the hidden fraction of that line, on the editor; OnPaint then draws numbers from
 * there and resizes the editor to sit beside them. TryCaptureRtf copies the editor's RTF into a
 * separate snapshot box from any thread, and SetRtfOnUiThread writes it back; both poll a shared
 * cancel flag while waiting on the UI thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace App
{
    internal class NumberedEditorControl : UserControl
    {
        private System.ComponentModel.IContainer components;

        private CodeTextBox myRichTextBox;

        /// <summary>
        /// Null until TryCaptureRtf runs, and replaced by a new box on each call.
        /// </summary>
        private CodeTextBox snapshotBox;

        public NumberedEditorControl()
        {
            InitializeComponent();
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // ResizeRedraw makes the gutter repaint, and the editor resize, whenever the control's
            // size changes.
            SetStyle(ControlStyles.ResizeRedraw, true);
            myRichTextBox.SelectionChanged += HandleSelectionChanged;
            myRichTextBox.VScroll += HandleVScroll;
        }

        /// <summary>
        /// The location and size set here hold only until the first paint, when DrawLineNumbers
        /// moves the editor beside the gutter.
        /// </summary>
        private void InitializeComponent()
        {
            myRichTextBox = new CodeTextBox();
            this.SuspendLayout();
            //
            // editBox
            //
            myRichTextBox.AcceptsTab = true;
            myRichTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            myRichTextBox.DetectUrls = false;
            myRichTextBox.Font = new Font("Courier New", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            myRichTextBox.Location = new Point(27, 3);
            myRichTextBox.Name = "editBox";
            myRichTextBox.Size = new Size(122, 117);
            myRichTextBox.TabIndex = 0;
            myRichTextBox.Text = "";
            myRichTextBox.WordWrap = false;
            myRichTextBox.SetSelectionMargin(true);

            // NumberedTextBox
            Controls.Add(myRichTextBox);
            Name = "NumberedTextBox";
            Size = new Size(152, 123);
            ResumeLayout(false);
        }

        public CodeTextBox Snapshot
        {
            get
            {
                return snapshotBox;
            }
        }

        public CodeTextBox EditBox
        {
            get
            {
                return myRichTextBox;
            }
        }

        private string MyGetText()
        {
            // Returning null is how a cancel reaches TryCaptureRtf, which treats a null result as
            // failure.
            if (!IFileLoader.UserHasCanceledCitation)
                return myRichTextBox.Rtf;
            return null;
        }

        public bool TryCaptureRtf()
        {
            snapshotBox = new CodeTextBox();
            snapshotBox.WordWrap = false;
            snapshotBox.Rtf = "";

            // From a worker thread the RTF is read on the UI thread through BeginInvoke, polled
            // every millisecond so a cancel can end the wait with false.
            if (myRichTextBox.InvokeRequired)
            {
                Func<string> d = MyGetText;
                IAsyncResult ar = myRichTextBox.BeginInvoke(d);

                while (!ar.IsCompleted)
                {
                    if (IFileLoader.UserHasCanceledCitation) return false;
                    System.Threading.Thread.Sleep(1);
                }

                string rtf = (string)myRichTextBox.EndInvoke(ar);
                if (rtf == null) return false;
                snapshotBox.Rtf = rtf;
            }
            else
            {
                snapshotBox.Rtf = myRichTextBox.Rtf;
            }

            return (snapshotBox.Rtf != null);
        }

        /// <summary>
        /// Copies the Snapshot content back into the editor on the UI thread; needs a prior
        /// TryCaptureRtf, since snapshotBox is null before it.
        /// </summary>
        public void SetRtfOnUiThread()
        {
            string rtfText = snapshotBox.Rtf;

            // Posted, not sent, so the caller can return as soon as the cancel flag is set,
            // possibly before the text is written.
            IAsyncResult ar = myRichTextBox.BeginInvoke(new Action(() => SetTextBack(rtfText)));

            while (!ar.IsCompleted)
            {
                if (IFileLoader.UserHasCanceledCitation) return;
                System.Threading.Thread.Sleep(1);
            }
        }

        private void SetTextBack(string rtfText)
        {
            // The flag is raised for the whole assignment and lowered after it, and drawing is
            // suspended so the replaced text repaints once.
            myRichTextBox.ignoreSelectionChanged = true;
            myRichTextBox.SuspendDrawing(true);
            myRichTextBox.Rtf = rtfText;
            myRichTextBox.ResumeDrawing(true);
            myRichTextBox.ignoreSelectionChanged = false;
        }

        private void HandleSelectionChanged(object sender, EventArgs e)
        {
            if (!myRichTextBox.IsDisposing)
            {
                // Only the whole line is updated here; the fractional offset keeps its value from
                // the last scroll.
                myRichTextBox.firstLineToDraw = GetFirstVisibleLine();
                Invalidate();
            }
        }

        private int GetFirstVisibleLine()
        {
            // The character at pixel (1,1) of the editor marks the top visible line.
            int firstVisibleCharIndex = myRichTextBox.GetCharIndexFromPosition(new Point(1, 1));
            return myRichTextBox.GetLineFromCharIndex(firstVisibleCharIndex);
        }

        private int GetFirstVisibleLine(out double firstLineFraction)
        {
            Graphics gfx = CreateGraphics();
            int firstVisibleCharIndex = myRichTextBox.GetCharIndexFromPosition(new Point(1, 1));
            SizeF charSize = gfx.MeasureString("A", Font);
            int first = myRichTextBox.GetLineFromCharIndex(firstVisibleCharIndex);
            firstLineFraction = 0.0;
            // Probes nine points within one character height; the first probe landing on a later
            // line gives the hidden part of the top line. With a 15-pixel height, a change at
            // probe 3 (y about 5) gives 0.7; no change gives 0.
            const int probeSteps = 10;
            for (int fraction = 1; fraction < probeSteps; fraction++)
            {
                firstVisibleCharIndex = myRichTextBox.GetCharIndexFromPosition(new Point(1, (int)(1 + charSize.Height * fraction / probeSteps)));
                int line = myRichTextBox.GetLineFromCharIndex(firstVisibleCharIndex);
                if (line > first)
                {
                    firstLineFraction = 1.0 - (double)fraction / probeSteps;
                    break;
                }
            }
            return first;
        }

        private void DrawLineNumbers(Graphics gfx)
        {
            gfx.Clear(BackColor);

            int lineNumber = myRichTextBox.firstLineToDraw + 1;
            // Measuring at least 999 keeps the gutter three digits wide even for small line
            // numbers.
            SizeF charSize = gfx.MeasureString(Math.Max(lineNumber, 999).ToString(), Font);
            // Shifts the first number up by the hidden fraction, so with a 15-pixel height and 0.7
            // it starts at y = -8 and lines up with the partly scrolled text.
            int y = 2 - (int)(charSize.Height * myRichTextBox.myFractionalLineToStart);

            int width = 0;

            Brush brush = new SolidBrush(ForeColor);
            int x = 3;
            while (y < (ClientRectangle.Height - 15))
            {
                charSize = gfx.MeasureString(Math.Max(lineNumber, 999).ToString(), Font);
                gfx.DrawString(lineNumber.ToString(), Font, brush, new Point(x, y));
                lineNumber += 1;
                y = y + (int)charSize.Height;
                if (width < charSize.Width) width = (int)charSize.Width;
            }

            width = width + 6; // Make space aroung the linenumbers
            // Moves the editor to just right of the widest number plus 6 pixels and gives it the
            // rest of the control.
            myRichTextBox.Location = new Point(width, 0);
            myRichTextBox.Size = new Size(ClientRectangle.Width - width, ClientRectangle.Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            DrawLineNumbers(e.Graphics);
            e.Graphics.TranslateTransform(50.0F, 0);
            // The editor is invalidated after DrawLineNumbers may have moved or resized it.
            myRichTextBox.Invalidate();
            base.OnPaint(e);
        }

        private void HandleVScroll(object sender, EventArgs e)
        {
            if (!myRichTextBox.IsDisposing)
            {
                // Scrolling updates both the first line and its fractional offset before the
                // gutter repaints.
                myRichTextBox.firstLineToDraw = GetFirstVisibleLine(out myRichTextBox.myFractionalLineToStart);
                Invalidate();
            }
        }
    }
}
