using System;
using System.Windows.Forms;

namespace ClassLibraryShared
{
    /// <summary>The selected region of the file's time track bar, in timestamp ticks.</summary>
    public class TrackbarRange
    {
        public long SelectedMinIndex;
        public long SelectedMaxIndex;
    }

    /// <summary>Receives zoom requests raised through EventAggregator.TriggerZoom.</summary>
    public interface TimeRangeZoomer
    {
        void ChangeZoom(bool zoomIn, double amount, double positionInWindow);
    }

    /// <summary>The "please wait" window shown while clusters are recalculated.</summary>
    public class WaitForCalculation : Form
    {
    }

    /// <summary>Where a bin's value sits: at its centre or at its left edge.</summary>
    public enum HistogramMode
    {
        CenterJustify,
        LeftJustify
    }

    /// <summary>What drives a session: local with no script, local with a script (Integrated), or a remote host such as Med-PC.</summary>
    public enum LocalOrRemote
    {
        Local,
        Remote,
        Integrated,
        MedPC = Remote,
        LocalScripted = Integrated,
        LocalNoScript = Local
    }
}
