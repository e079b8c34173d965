/*
 * Provides a black panel that can be resized by dragging a grip in its lower-right corner, can
 * show a clickable check box near its top-left corner, and can keep its drawing in a persistent
 * bitmap so new plot data overdraws old output instead of being erased on every paint. In overlay
 * mode, OnPaintBackground and OnPaint create that bitmap at client size when it is missing. They
 * erase it only after TriggerErase, InvalidateEraseRedraw or a resize, let Paint handlers draw
 * into it, and then copy it to the screen. ScrollUp and ScrollLeft shift the bitmap's contents so
 * a derived class can add new rows or columns, and InvalidateWithoutErase draws through the
 * virtual DrawFrame outside the normal paint cycle.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ClassLibraryShared
{
    public class SizeablePanel : Panel
    {
        /// <summary>
        /// Side length in pixels of the square resize grip; it also trims the width or height
        /// copied when scrolling, so the old grip is not carried along with the plot.
        /// </summary>
        private const int cGripSize = 20;

        //Keeps back buffer of channel overlay already drawn.
        private bool _overlay;

        /// <summary>
        /// Enables the corner grip; painting it in OnPaint and dragging it also require Dock to be
        /// None, while ScrollUp and ScrollLeft draw it whenever this is set.
        /// </summary>
        public bool ShowSizeGrip;


        /// <summary>
        /// Controls both drawing of the box and whether clicks inside it toggle IsChecked.
        /// </summary>
        public bool ShowCheckBox;
        /// <summary>
        /// Decides whether DrawCheckBoxOnPanel draws the box crossed.
        /// </summary>
        public bool IsChecked;

        /// <summary>
        /// Window handle captured in the constructor; DrawFrameInvoked builds its Graphics from it
        /// instead of calling CreateGraphics.
        /// </summary>
        private IntPtr localGraphicsHandle = new IntPtr(); //Initializes to null pointer.

        /// <summary>
        /// Raised after a click inside the check box flips IsChecked, and also whenever
        /// CheckStateChanged is called.
        /// </summary>
        public EventHandler OnCheckStateChangedEvent;
        public void CheckStateChanged()
        {
            OnCheckStateChanged();
        }
        private void OnCheckStateChanged()
        {
            if (OnCheckStateChangedEvent != null)
            {
                OnCheckStateChangedEvent(this, EventArgs.Empty);
            }
        }


        /// <summary>
        /// Set when a paint cycle erased the background and reset at the end of OnPaint, so Paint
        /// handlers and derived overrides can tell whether they are drawing onto a fresh
        /// background.
        /// </summary>
        protected bool backgroundJustErased = false;
        /// <summary>
        /// Held by DrawFrameInvoked while it draws; it is protected so derived classes can lock on
        /// it too.
        /// </summary>
        protected object graphicsLock = new object();
        private SolidBrush backgroundBrush = new SolidBrush(Color.Black);

        /// <summary>
        /// Stays true until the next background paint; in overlay mode it is the only thing that
        /// lets OnPaintBackground clear the back buffer.
        /// </summary>
        private bool _triggerErase = false;
        /// <summary>
        /// Graphics onto _backBuffer; FinalizePaint disposes it after each overlay paint, and the
        /// paint handlers rebuild it from the bitmap when they need it.
        /// </summary>
        Graphics graphicsBackbufferTemporary;

        public SizeablePanel()
        {
            Overlay = false;

            this.SetStyle(ControlStyles.ResizeRedraw, true);
            SetPanelBackColor(Color.Black);
            // Makes the first paint erase the background.
            _triggerErase = true;
            // Reading Handle here creates the window handle if needed, so DrawFrameInvoked and
            // BeginInvoke have one later.
            localGraphicsHandle = this.Handle;
            
        }

        public bool Overlay
        {
            get
            {
                return _overlay;
            }
            set
            {
                _overlay = value;
                // The panel keeps its own bitmap in overlay mode, so control double buffering is
                // switched off; setting false leaves DoubleBuffered unchanged.
                if (value == true)
                {
                    DoubleBuffered = false;
                }
            }
        }

        //Work around function to fix GDI handle leak.
        private void disposeOverlayObjects()
        {
            // Called when leaving overlay mode and on resize; the next overlay paint recreates
            // both objects at the current client size.
            if (graphicsBackbufferTemporary != null)
            {
                graphicsBackbufferTemporary.Dispose();
                graphicsBackbufferTemporary = null;
            }
            if (_backBuffer != null)
            {
                _backBuffer.Dispose();
                _backBuffer = null;
            }
        }

        public bool ErasePending()
        {
            return _triggerErase;
        }

        public Graphics GetBackBufferGraphics()
        {
            return graphicsBackbufferTemporary;
        }

        /// <summary>
        /// Shifts the back buffer up by numPixels into a freshly cleared bitmap and returns a
        /// Graphics on it for drawing the new rows; returns null when overlay is off. Example:
        /// Height 200, bottomPixelsToIgnore 20 and numPixels 30 copy source rows 30 to 179 to rows
        /// 0 to 149, leaving rows 150 onward cleared.
        /// </summary>
        public Graphics ScrollUp(int numPixels, int bottomPixelsToIgnore)
        {
            if (_overlay == false)
            {
                return null;
            }

            var tempBackBuffer = new Bitmap(this.Width, this.Height);
            Graphics interimGraphics = Graphics.FromImage(tempBackBuffer);

            interimGraphics.Clear(this.BackColor);

            var gripHeight = ShowSizeGrip ? cGripSize : 0;

            //only copy the back buffer in if it the amount we are shifting is smaller than the full panel
            if (numPixels < this.Height - bottomPixelsToIgnore)
                interimGraphics.DrawImage(_backBuffer, 0, 0, new Rectangle(0, numPixels, this.Width - gripHeight, this.Height - bottomPixelsToIgnore - (numPixels)), GraphicsUnit.Pixel);

            if (ShowSizeGrip)
            {
                ControlPaint.DrawSizeGrip(interimGraphics, this.BackColor,
                   new Rectangle(this.ClientSize.Width - cGripSize, this.ClientSize.Height - cGripSize, cGripSize, cGripSize));
            }

            // The new bitmap and its Graphics replace the old ones, which are disposed; the
            // returned Graphics becomes graphicsBackbufferTemporary, which FinalizePaint disposes
            // on the next overlay paint.
            if (graphicsBackbufferTemporary != null)
                graphicsBackbufferTemporary.Dispose();
            graphicsBackbufferTemporary = interimGraphics;
            if (_backBuffer != null)
                _backBuffer.Dispose();
            _backBuffer = tempBackBuffer;

            return interimGraphics;
        }

        public SolidBrush BackgroundBrush
        {
            get
            {
                return backgroundBrush;
            }
            set
            {
                backgroundBrush = value;
            }
        }

        /// <summary>
        /// Keeps BackColor and the brush ScrollLeft fills with in step.
        /// </summary>
        public void SetPanelBackColor(Color c)
        {
            BackColor = c;
            backgroundBrush = new SolidBrush(c);
        }

        /// <summary>
        /// Draws the back buffer shifted left by shiftAmount onto g and fills the vacated right
        /// strip with the background brush; returns null when overlay is off. Example: Width 300,
        /// rightPixelsToIgnore 10 and shiftAmount 40 copy source columns 40 to 289 to x 0, then
        /// fill from x 250 to the right edge.
        /// </summary>
        public Graphics ScrollLeft(Graphics g, int shiftAmount, int rightPixelsToIgnore)
        {
            if (_overlay == false)
            {
                return null;
            }

            var gripHeight = ShowSizeGrip ? cGripSize : 0;

            //only copy the back buffer in if it the amount we are shifting is smaller than the full panel
            if (shiftAmount < this.Width - rightPixelsToIgnore)
                g.DrawImage(_backBuffer, 0, 0, new Rectangle(shiftAmount, 0, this.Width - rightPixelsToIgnore - (shiftAmount), this.Height - gripHeight), GraphicsUnit.Pixel);

            // Clamping keeps the fill from starting left of x 0 when the shift covers the whole
            // usable width.
            if (shiftAmount >= this.Width - rightPixelsToIgnore)
                shiftAmount = this.Width - rightPixelsToIgnore;

            g.FillRectangle(backgroundBrush, this.Width - rightPixelsToIgnore - shiftAmount, 0, this.Width, this.Height);

            if (ShowSizeGrip)
            {
                ControlPaint.DrawSizeGrip(g, this.BackColor,
                   new Rectangle(this.ClientSize.Width - cGripSize, this.ClientSize.Height - cGripSize, cGripSize, cGripSize));
            }

            return g;

        }



        /// <summary>
        /// Only flags the erase, which happens at the next paint; InvalidateEraseRedraw also
        /// requests that paint.
        /// </summary>
        public void TriggerErase()
        {
            _triggerErase = true;
        }

        public void InvalidateEraseRedraw()
        {
            _triggerErase = true;
            Invalidate();
        }

        /// <summary>
        /// Queues DrawFrameInvoked on the control's UI thread, so this can be called from other
        /// threads.
        /// </summary>
        public void InvalidateWithoutErase()
        {
            BeginInvoke(new Action(() => { DrawFrameInvoked(); }));
        }

        private void DrawFrameInvoked()
        {
            // refresh just the panel without a complete redraw
            lock (graphicsLock)
            {

                // 'Graphics g = CreateGraphics()' works great normally, but when
                // the spikeplot update frequency is too high it will cause an
                // exception to be thrown one in while plotting when the data is 
                // burst plotted all at once.
                //
                // An ObjectDisposedException will be thrown by 'CreateGraphics()'.
                // The description is: "Cannot access a disposed object."
                //
                // The failure point is on 'PaintCore()' in Control.cs
                //
                // 'DeviceContext.FromHdc (dc);' also throws invalid 
                // argument exception if using mono.

                Graphics g = Graphics.FromHwnd(localGraphicsHandle);
                {
                    // DrawFrame draws straight to the window, not into the back buffer, and the
                    // check box is redrawn on top of it.
                    DrawFrame(g);
                    DrawCheckBoxOnPanel(g);
                    g.Dispose();
                }
            }
        }

        //this function should take all the scroll and shift amounts into account and fully redraw the image and store it in a buffer for the next pass through
        protected virtual void DrawFrame(Graphics g)
        {
        }

        /// <summary>
        /// The grip hit test applies only to undocked panels with the grip shown; the grip is the
        /// cGripSize square in the lower-right client corner.
        /// </summary>
        private bool IsOnGrip(Point pos)
        {
            if (Dock != DockStyle.None || !ShowSizeGrip) return false;

            return (pos.X >= this.ClientSize.Width - cGripSize) &&
                (pos.Y >= this.ClientSize.Height - cGripSize);
        }

        /// <summary>
        /// With the current constants x1 is 30, x2 is 18, y1 is 3 and y2 is 15, so the hit area is
        /// X 18 to 30 and Y 3 to 15 inclusive, the same square DrawCheckBoxOnPanel draws.
        /// </summary>
        protected bool IsInCheckBox(Point pos)
        {
            int x1 = CheckBoxOffset + CheckBoxSize;
            int x2 = CheckBoxOffset + CheckBoxBorder;
            int y1 = CheckBoxBorder;
            int y2 = CheckBoxSize;

            //see if the x position is within bounds
            if ((pos.X < Math.Min(x1, x2)) || (pos.X > Math.Max(x1, x2)))
                return false;

            //check to see if the y position is within bounds
            if ((pos.Y < Math.Min(y1, y2)) || (pos.Y > Math.Max(y1, y2)))
                return false;

            return true;
        }

        /// <summary>
        /// In overlay mode the background is painted only when an erase was triggered, and into the
        /// back buffer when one exists, so earlier drawing survives ordinary repaints; otherwise
        /// every paint erases normally.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            //Allow 'continuous' overdraw, when graphs don't need to be erased.
            if (_overlay)
            {
                if (_backBuffer == null)
                {
                    // A zero-size client area leaves the buffer null until a later paint.
                    if (this.ClientSize.Height > 0 && this.ClientSize.Width > 0)
                    {
                        _backBuffer = new Bitmap(this.ClientSize.Width, this.ClientSize.Height);
                        graphicsBackbufferTemporary = Graphics.FromImage(_backBuffer);
                        graphicsBackbufferTemporary.Clear(this.BackColor);
                    }
                }
                // FinalizePaint disposes this Graphics after each paint, so it is rebuilt here
                // from the surviving bitmap.
                if (graphicsBackbufferTemporary == null && _backBuffer!=null)
                {
                    graphicsBackbufferTemporary = Graphics.FromImage(_backBuffer);
                }
                if (_triggerErase)
                {
                    backgroundJustErased = true;
                    if (graphicsBackbufferTemporary != null)
                    {
                        PaintEventArgs modifiedArgs = new PaintEventArgs(graphicsBackbufferTemporary, e.ClipRectangle);
                        base.OnPaintBackground(modifiedArgs);
                    }
                    else
                    {
                        base.OnPaintBackground(e);
                    }
                    
                    _triggerErase = false;
                }
            }
            else
            {
                backgroundJustErased = true;
                base.OnPaintBackground(e);
                _triggerErase = false;
            }
        }



        /// <summary>
        /// Check box geometry and pen are static and shared by every panel.
        /// </summary>
        static Pen CheckBoxBorderPenThinGray = new Pen(Color.LightGray);
        static int CheckBoxSize = 15;
        static int CheckBoxBorder = 3;
        static int CheckBoxOffset = 15;

        /// <summary>
        /// Sorting the corners gives x 18 to 30 and y 3 to 15 with the current constants; the box
        /// is outlined, and crossed with both diagonals when IsChecked is set.
        /// </summary>
        protected void DrawCheckBoxOnPanel(Graphics g)
        {
            if (!ShowCheckBox) return;

            int x1 = CheckBoxOffset + CheckBoxSize;
            int x2 = CheckBoxOffset + CheckBoxBorder;
            int y1 = CheckBoxBorder;
            int y2 = CheckBoxSize;
            if (x1>x2)
            {
                var tmp = x1;
                x1 = x2;
                x2 = tmp;
            }
            if (y1 > y2)
            {
                var tmp = y1;
                y1 = y2;
                y2 = tmp;
            }
            g.DrawLine(CheckBoxBorderPenThinGray, x1, y1, x1, y2);//vertical segment on left
            g.DrawLine(CheckBoxBorderPenThinGray, x1, y2, x2, y2);//horizontal bottom segment
            g.DrawLine(CheckBoxBorderPenThinGray, x2, y1, x2, y2);//vertical segment on right
            g.DrawLine(CheckBoxBorderPenThinGray, x1, y1, x2, y1);//horizontal top segment

            if (IsChecked)
            {
                g.DrawLine(CheckBoxBorderPenThinGray, x1, y1, x2, y2);//diagonal segment
                g.DrawLine(CheckBoxBorderPenThinGray, x2, y1, x1, y2);//diagonal segment
            }
        }

        /// <summary>
        /// In overlay mode Paint handlers receive the back buffer's Graphics, the check box is
        /// drawn into the bitmap, and FinalizePaint copies the bitmap to the screen; otherwise
        /// everything draws directly to e.Graphics and any overlay bitmap is released.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            //Pass graphics context to deriedPanel.
            PaintEventArgs _eBackBuffer = null;
            if (_overlay)
            {
                if (_backBuffer == null)
                {
                    if (this.ClientSize.Height > 0 && this.ClientSize.Width > 0)
                    {
                        _backBuffer = new Bitmap(this.ClientSize.Width, this.ClientSize.Height);
                        graphicsBackbufferTemporary = Graphics.FromImage(_backBuffer);
                        graphicsBackbufferTemporary.Clear(this.BackColor);
                    }
                }
                if (graphicsBackbufferTemporary == null && _backBuffer != null)
                {
                    graphicsBackbufferTemporary = Graphics.FromImage(_backBuffer);
                }
                if (graphicsBackbufferTemporary != null)
                {
                    _eBackBuffer = new PaintEventArgs(graphicsBackbufferTemporary,e.ClipRectangle);
                }
            }
            else
            {
                disposeOverlayObjects();
            }

            if (Dock == DockStyle.None && ShowSizeGrip)
            {
                // The grip goes into the back buffer when one exists, so the copied image includes
                // it.
                ControlPaint.DrawSizeGrip(graphicsBackbufferTemporary != null ? graphicsBackbufferTemporary : e.Graphics, this.BackColor,
                    new Rectangle(this.ClientSize.Width - cGripSize, this.ClientSize.Height - cGripSize, cGripSize, cGripSize));
            }

            if (_overlay && graphicsBackbufferTemporary != null)
            {
                _eBackBuffer = new PaintEventArgs(graphicsBackbufferTemporary, e.ClipRectangle);
                base.OnPaint(_eBackBuffer);
                DrawCheckBoxOnPanel(_eBackBuffer.Graphics);
                FinalizePaint(e);
            }
            else
            {
                base.OnPaint(e);
                DrawCheckBoxOnPanel(e.Graphics);
            }
            // Clearing here limits backgroundJustErased to the one paint that followed the erase.
            if (backgroundJustErased)
            {
                backgroundJustErased = false;
            }
        }

        /// <summary>
        /// The Graphics is disposed after every overlay paint while the bitmap is kept, and the
        /// whole bitmap is then copied to the screen at its own pixel size.
        /// </summary>
        private void FinalizePaint(PaintEventArgs e)
        {
            if (graphicsBackbufferTemporary != null)
            {
                graphicsBackbufferTemporary.Dispose();
                graphicsBackbufferTemporary = null;
            }
            if (_backBuffer != null)
            {
                e.Graphics.DrawImageUnscaled(_backBuffer, 0, 0);
            }
        }

        //note, would also want to override functions like OnPaage, etc
        protected override void OnSizeChanged(EventArgs e)
        {
            //Dispose back buffer.
            disposeOverlayObjects();
            //back buffer won't be created until Invalidate is called.
            _triggerErase = true;
            base.OnSizeChanged(e);
        }

        /// <summary>
        /// A click inside the shown check box toggles it and raises the event; a press on the grip
        /// starts a resize drag; neither is passed to the base handler.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (ShowCheckBox && IsInCheckBox(e.Location))
            {
                IsChecked = !IsChecked;
                OnCheckStateChanged();
            }
            else
            {
                mDragging = IsOnGrip(e.Location);
                mDragPos = e.Location;
                if (mDragging) return;

                base.OnMouseDown(e);
            }

        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            mDragging = false;
            base.OnMouseUp(e);
        }

        /// <summary>
        /// During a drag the size grows by the mouse movement since the last event, and mDragPos
        /// advances so each move applies only its own change; BringToFront keeps the growing panel
        /// above its siblings.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (mDragging)
            {
                Size = new Size(Width + e.X - mDragPos.X,
                                Height + e.Y - mDragPos.Y);
                mDragPos = e.Location;
                BringToFront();
            }
            else
            {
                // Over the grip the cursor shows the diagonal resize shape; moves elsewhere reset
                // it and reach the base handler.
                if (IsOnGrip(e.Location))
                {
                    Cursor = Cursors.SizeNWSE;
                }
                else
                {
                    Cursor = Cursors.Default;
                    base.OnMouseMove(e);
                }
            }
        }

        /// <summary>
        /// Set on mouse down over the grip and cleared on mouse up.
        /// </summary>
        private bool mDragging;
        private Point mDragPos;

        /// <summary>
        /// Persistent overlay image; null outside overlay mode and after a resize until the next
        /// paint creates it.
        /// </summary>
        private Bitmap _backBuffer;
    }
}
