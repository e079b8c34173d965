/*
 * Holds page-viewer display state and decides whether a page lies in the active channel's group,
 * where groups are fixed-size blocks starting at multiples of the group size; YGridSize and YZoom
 * both read and write VerticalZoom.
 */
namespace App {
using System.Windows.Forms;

internal class PageViewer {
    public int CurrentPage;
    public bool ShowScrollbars;
    public bool AutoFit;
    public bool ShowToolbar;
    public bool IsZoomed;
    public ParallelPortLatencyTester Document;
    public System.Windows.Forms.ContextMenuStrip PageContextMenu;
    public System.Windows.Forms.ContextMenuStrip ThumbnailContextMenu;
    public int SelectedPage = -1;
    public float HorizontalZoom = 1;
    public float VerticalZoom = 1;
    /// <summary>The Y grid size and Y zoom of the Spikes and USV tabs are the vertical zoom.</summary>
    public float YGridSize { get { return VerticalZoom; } set { VerticalZoom = value; } }
    public float YZoom { get { return VerticalZoom; } set { VerticalZoom = value; } }
    public int ItemCount;
    public bool IsEditing;
        public PageViewer() {
        }

        /// <summary>
        /// Returns false when no channel is active (negative index); e.g. position 7 with group
        /// size 4 gives groupStart 4, so pages 4 to 7 match.
        /// </summary>
        public bool IsPageInGroup(int page)
        {
            int channel = ChannelHub.ActiveChannel;
            if (channel < 0)
            {
                return false;
            }
            int groupSize = this.GetGroupSize(channel);
            int position = ChannelHub.ChannelPositions[channel];
            int groupStart = position - (position % groupSize);
            return ((page >= groupStart) && (page < (groupStart + groupSize)));
        }

        /// <summary>
        /// Falls back to 1 when no config is loaded or the stored size is zero or negative, so the
        /// modulo in IsPageInGroup never divides by zero.
        /// </summary>
        public int GetGroupSize(int channel)
        {
            if (ChannelHub.AppSession.Config == null)
            {
                return 1;
            }
            int groupSize = ChannelHub.AppSession.Config.GroupSizes[channel];
            if (groupSize <= 0)
            {
                return 1;
            }
            return groupSize;
        }
    }
}
