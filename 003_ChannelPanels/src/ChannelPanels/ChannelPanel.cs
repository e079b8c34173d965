using System;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ClassLibraryShared;

namespace ChannelPanels
{
    internal class ChannelPanel : ClassLibraryShared.SizeablePanel, IWindowLayout
    {
        #region Data
        /// <summary>
        /// The number of grid divisions is shared by every channel panel.
        /// </summary>
        public const int GridDivisions = 3;

        /// <summary>
        /// We maintain a reference to the main shared class for quick access.
        /// </summary>
        protected DisplayContext Context;

        /// <summary>
        /// We maintain a reference to the panels of all channels, for quick access.
        /// </summary>
        private ClassLibraryShared.SizeablePanel [] channelPanels;

        /// <summary>
        /// Array of pens for painting waveforms.
        /// </summary>
        protected static Pen [] ChannelPens;

        /// <summary>
        /// Array of dotted pens, one per unit color.
        /// </summary>
        protected static Pen [] ChannelDottedPens;

        /// <summary>
        /// Array of thick pens, one per unit color.
        /// </summary>
        protected static Pen [] ChannelThickPens;

        /// <summary>
        /// Array of darker brushes, one per unit color.
        /// </summary>
        static private Brush[] darkBrushes;

        /// <summary>
        /// Array of brushes for painting units.
        /// </summary>
        static private Brush[] channelBrushes;

        public IntPtr UserHandle;

        public IntPtr SecondaryHandle;

        /// <summary>
        /// Maintaining track of a channel within overall system wide dataset is important
        /// to get references to the right indices for accessing global electrode arrays and properties.
        /// -1 indicates unknown channel state.
        /// </summary>        
        public int ChannelIndex = -1;

        /// <summary>
        /// Associated tooltip for each channel panel.
        /// </summary>
        protected ToolTip ToolTip = new ToolTip ();

        public IntPtr LastHandle = (IntPtr)0;

        /// <summary>
        /// This panel's number among the channel panels.
        /// -1 indicates an unbound panel.
        /// </summary>        
        public int ChannelNumber = -1;

        /// <summary>
        /// Display of sorted spike marker lines.
        /// </summary>
        private int [] markerStarts = new int[2];

        /// <summary>
        /// Display of sorted spike marker lines.
        /// </summary>
        private int [] markerEnds = new int[2];

        /// <summary>
        /// Display of active sorted spike marker lines.
        /// </summary>
        private float[] activeMarkerStarts = new float[2];

        /// <summary>
        /// Display of active sorted spike marker lines.
        /// </summary>
        private float[] activeMarkerEnds = new float[2];

        private int markerThickness = 1;

        public ChannelPanel()
        {
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            ToolTip.Active = true;
            // Tooltip timing is in milliseconds: a one-second delay before showing and five
            // seconds before hiding.
            ToolTip.AutomaticDelay = 1000;
            ToolTip.AutoPopDelay = 5000;
            // The static event keeps a reference to every panel that subscribes. No unsubscribe is
            // shown here, so the event handler will keep these panels alive.
            ClassLibraryShared.EventAggregator.ChangedEnabledToolTip += new ClassLibraryShared.EventAggregator.ChangedEnabledToolTipHandler(OnChangedEnabledToolTip);
        }

        private static readonly Color [] darkColors = 
            new Color[] { Color.DarkRed, Color.DarkGoldenrod, 
                    Color.Green, Color.DarkCyan, Color.Blue,
                    Color.DarkViolet};
        private static readonly Color[] colors =
            new Color[] { Color.Red, Color.Yellow, Color.FromArgb(0, 255, 0),
                    Color.Cyan, Color.FromArgb(64, 64, 255), Color.Violet };
                    
        public static Pen RedHairlinePen = new Pen (Color.Red, 1);

        public static Pen DarkGridPen = new Pen(Color.FromArgb(48, 48, 48), 1);
        public static Pen GrayHairlinePen = new Pen(Color.DarkGray, 1);
        public static Pen WhiteThinPen = new Pen(Color.White, 2);
        public static Pen LightGrayPen = new Pen(Color.LightGray, 2);
        public static Pen GrayPen = new Pen(Color.Gray, 2);
        public static Pen DarkGrayPen = new Pen(Color.DarkGray, 2);
        public static Pen RedThinPen = new Pen(Color.Red, 2);
        public static Pen DashedGridPen = new Pen(Color.Gray);
        public static Pen ThickRedPen = new Pen(Color.Red, 6);
        public static Pen ThickWhitePen = new Pen(Color.White, 3);
        public static Pen ThickGrayPen = new Pen(Color.Gray, 6);
        public static Pen ThickBlackPen = new Pen(Color.Black, 3);
        public static Pen WhitePen = new Pen(Color.White);
        public static Pen DimGridPen = new Pen(Color.DimGray);
        public static Pen GreenPen = new Pen(Color.Green);


        /// <summary>
        /// Dotted pens for selected events.
        /// </summary>
        public static Pen [] DottedPens = new Pen[]{
            new Pen(Color.DarkGoldenrod),
            new Pen(Color.Sienna)
        };

        
        /// <summary>
        /// Pens for painting the status of a channel.
        /// </summary>
        public static Pen[] StatusPens =
            {
                WhiteThinPen,
                LightGrayPen,
                GrayPen,
                DarkGrayPen,
                DarkGrayPen,
                DarkGrayPen,
                DarkGrayPen,
                DarkGrayPen
        };

        /// <summary>
        /// Default font.
        /// </summary>
        public static Font LabelFont = new Font("Arial", 10, FontStyle.Regular);

        #region Brushes {
        /// <summary>
        /// Brushes.
        /// </summary>
        protected static Brush DarkBrush = new SolidBrush(Color.FromArgb(48, 48, 48));
        /// <summary>
        /// Brushes.
        /// </summary>
        protected static Brush WhiteBrush = new SolidBrush(Color.White);
        /// <summary>
        /// Brushes.
        /// </summary>
        protected static Brush LightGrayBrush = new SolidBrush(Color.LightGray);
        /// <summary>
        /// Brushes.
        /// </summary>
        protected static Brush GrayBrush = new SolidBrush(Color.Gray);
        #endregion
#endregion

        #region Operations

        /// <summary>
        /// Index of the trode holding this channel.
        /// </summary>
        public int TrodeIndex
        {
            get
            {
                // Integer division maps a flat channel index to its trode; with a divisor of 4,
                // channel 9 falls in trode 2. While ChannelIndex is -1 this gives 0, since C#
                // division truncates toward zero.
                return ChannelIndex / Context.ChannelsPerGroup;
            }
        }

        /// <summary>
        /// Position of this channel within its trode.
        /// </summary>
        protected int ChannelWithinTrode
        {
            get
            {
                // The remainder pairs with TrodeIndex; with a divisor of 4, channel 9 is position
                // 1 in trode 2. While ChannelIndex is -1 the result is -1.
                return ChannelIndex % Context.ChannelsPerGroup;
            }
        }

        private void OnChangedEnabledToolTip(bool enabled)
        {
            ToolTip.Active = enabled;
        }

        /// <summary>
        /// Fetch the channel's sorting parameters on some channel.
        /// </summary>
        public SortInformationTrodalGroup SortInfo
        {
            get
            {
                return Context.DataStructures.DataArray.TrodeArray[
                    TrodeIndex].ChannelSortInfo;
            }
        }


        /// <summary>
        /// We create the pen objects once as needed, since they are heavy objects
        /// and are used over and over.
        /// </summary>
        private static void CreatePens()
        {
            // The pens and brushes are static and shared by every panel, so only the first Bind
            // call fills them in; later calls leave the existing objects in place.
            if (ChannelPens == null)
            {
                ChannelPens = new Pen[colors.Length];
                ChannelDottedPens = new Pen[colors.Length];
                ChannelThickPens = new Pen[colors.Length];
                
                darkBrushes = new Brush[colors.Length];
                channelBrushes = new Brush[colors.Length];
                
                DimGridPen.DashStyle = DashStyle.Dash;

                int i = 0;
                foreach (Color cl in colors)
                {
                    // The loop counter i is advanced only where the thick pen is stored, so every
                    // array filled in this loop must be assigned before that line.
                    ChannelPens[i] = new Pen(colors[i], 1);
                    ChannelDottedPens[i] = new Pen(cl, 1);
                    ChannelDottedPens[i].DashStyle = DashStyle.Dot;
                    
                    // darkColors is indexed in step with colors, so it must have at least as many
                    // entries as colors.
                    darkBrushes[i] = new SolidBrush(darkColors[i]);
                    channelBrushes[i] = new SolidBrush(cl);

                    ChannelThickPens[i++] = new Pen(cl, 3);
                }
            }

            // These settings are applied again on every call; setting the same style or alignment
            // twice leaves the pens unchanged.
            for (int i = 0; i < DottedPens.Length; i++)
            {
                DottedPens[i].DashStyle = DashStyle.Dot;
            }

            DashedGridPen.Alignment = PenAlignment.Inset;
            ThickRedPen.Alignment = PenAlignment.Inset;
            ThickWhitePen.Alignment = PenAlignment.Inset;
        }

        /// <summary>
        /// Fetch the Nth unit color pen, indexing the array in a ring fashion.
        /// </summary>
        /// <param name="unit">The channel unit, where 0 stands for noise.</param>
        /// <param name="track">Wheteher we wish to track this unit as a continuous curve.</param>
        /// <returns>Pen for drawing with.</returns>
        public Pen GetPen(int unit, bool track = false)
        {
            // For a negative unit, return non-clustered color.
            if (unit < 0)
                return !track ? DarkGridPen : DarkGrayPen;
            // Disambiguated unit?
            if (unit == 0)
                return !track ? GrayHairlinePen : WhiteThinPen;

            // Units start at 1, so unit 1 takes the first colour and unit 7 wraps back to it,
            // given six colours. This needs CreatePens to have run, which happens in Bind; before
            // that ChannelPens is null.
            int index = (unit - 1) % ChannelPens.Length; 
            return (!track ? ChannelPens : ChannelThickPens)[index];
        }

        /// <summary>
        /// Fetch the Nth unit color brush, indexing the array in a ring fashion.
        /// </summary>
        /// <param name="unit">The channel unit, where 0 stands for noise.</param>
        /// <returns>Brush for painting with.</returns>
        public Brush GetBrush(int unit)
        {
            // For a negative unit, return non-clustered color.
            if (unit < 0)
                return DarkBrush;
            // Disambiguated unit?
            if (unit == 0)
                return GrayBrush;

            // The brush index is taken from ChannelPens.Length, which works because channelBrushes
            // is built with the same length from the same colour table.
            int index = (unit - 1) % ChannelPens.Length; 
            return channelBrushes[index];
        }

        /// <summary>
        /// Answers whether this panel is selected.
        /// </summary>
        public bool IsCurrent
        {
            get
            {
                // ChannelNumber is compared with the context's shared selection value, so at most
                // one bound panel reports itself as current.
                return Context != null && Context.SelectedIndex == ChannelNumber;
            }
        }
        #region Public {
                
        /// <summary>
        /// Set the pointer to the main sharing class, typically used from the derived classes for simplicity.
        /// </summary>
        /// <param name="context">Main hub object.</param>
        /// <param name="panels">Array of channel panels.</param>
        /// <param name="channelNumber">This channel's index.</param>
        virtual public void Bind(DisplayContext context, ClassLibraryShared.SizeablePanel[] panels, int channelNumber)
        {
            Context = context;
            channelPanels = panels;
            // A null context is replaced by a fresh DisplayContext so the panel can still be built
            // and drawn without a real context.
            if (Context == null)                            // Note designer call
                Context = new DisplayContext();
            // Pens are created before any painting can ask for them through GetPen or GetBrush.
            CreatePens();

            ChannelNumber = channelNumber;
        }

        /// <summary>
        /// Set this channel as the one having focus across all the channels.
        /// </summary>
        public void SelectChannel(bool redraw)
        {            
            Focus();

            if (Context == null)
                return;

            // The previous selection is read before it is overwritten, so that panel can be
            // redrawn without its highlight.
            int current = Context.SelectedIndex;
            if (current != ChannelNumber)
            {   
                if (redraw)          
                {
                    // A negative value means no panel was selected yet, so there is nothing in
                    // channelPanels to redraw.
                    if (current >= 0)
                        channelPanels[current].InvalidateEraseRedraw();
                    InvalidateEraseRedraw ();
                }
            }

            // This is written even when redraw is false, so the selection always moves and only
            // the repaint is skipped.
            Context.SelectedIndex = ChannelNumber;
        }
        #endregion
        #region Virtual {
        /// <summary>
        /// Base class for all the operating scheme.
        /// </summary>
        /// <param name="width">New width.</param>
        /// <param name="height">New height.</param>
        virtual public void Resize(int width, int height)
        { 
        }        

        /// <summary>
        /// Base class for all the operating scheme.
        /// </summary>
        virtual public void Apply()
        {
        }
        #endregion
        #region InteractShared{        
        public void HandleAction(ClickAction action)
        {
            // Selecting without redraw means the panel whose action this is becomes current before
            // the flag is changed.
            SelectChannel (false);
            ClickAction cl = action;
            switch (cl)
            {
                case ClickAction.Select:
                        Context.ShowGroupOnly = true;
                        break;

                case ClickAction.Deselect:
                        Context.ShowGroupOnly = false;
                        break;

                case ClickAction.Ignore:
                    break;
            }
        }

        public enum ClickAction
        {
            Select, Deselect, 
            Ignore
        }

        protected override void OnPaint(PaintEventArgs e)
        {            
            base.OnPaint(e);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            return base.ProcessCmdKey (ref msg, keyData);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Selection happens before the base handler runs, so mouse handlers further down
            // already see this panel as current.
            SelectChannel (true);
            base.OnMouseDown(e);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            // A double click only makes this panel current; the Ignore case leaves the shared flag
            // unchanged.
            HandleAction(ClickAction.Ignore);
            base.OnMouseDoubleClick(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {            
            base.OnMouseMove(e);                                                         // A must!
        }

        protected override void OnMouseLeave(EventArgs e)
        {
                base.OnMouseLeave (e);
        }


        /// <summary>
        /// Float to integer conversion for screen painting.
        /// </summary>
        /// <param name="item">Item being converted.</param>
        /// <param name="total">Total.</param>
        /// <param name="scale">Scaler.</param>
        /// <returns>Value item / total * scale</returns>
        protected double ToPixelValue (int item, double total, double scale)
        {
            return item /
                                            total *
                                            scale;
        }

        /// <summary>
        /// Integer to float conversion for data processsing.
        /// </summary>
        /// <param name="item">Item.</param>
        /// <param name="total">Total.</param>
        /// <param name="scale">Scale.</param>
        /// <returns>The inverse of ToPixelValue</returns>
        protected double FromPixelValue (int item, double total, double scale)
        {
            // This computes total / item / scale, which gives data units per pixel. For example,
            // with total 10, item 500 and scale 2, the result is 0.01. An item of zero gives
            // infinity, not an exception, because the arithmetic is done in doubles.
            return (double)total /
                                                        item /
                                                        scale;
        }

        protected double ComputeXCoordinate(int pixel, double range)
        {
            // The pixel is measured from the horizontal centre, scaled to data units, and then
            // shifted by the context offset. Width / 2 is integer division.
            return FromPixelValue(Width, range, Context.UserScaleFactorX) * (pixel - Width / 2) - Context.UserCenterX;
        }

        protected double ComputeYCoordinate(int pixel, double range)
        {
            // The sign is flipped because screen Y grows downwards. A pixel above the centre gives
            // a positive value before the offset is subtracted.
            return FromPixelValue(Height, range, Context.UserScaleFactorY) * (Height / 2 - pixel) - Context.UserCenterY;
        }

        /// <summary>
        /// Trigger an erase message.
        /// </summary>
        void IWindowLayout.Reset()
        {
            TriggerErase();
        }

        #endregion
        #endregion
    }
}
