using System.Windows.Forms;

namespace GalmevanLibrary
{
    public static partial class Tools
    {
        /// <summary>Scrolls a text box to its last line (the station log after new text).</summary>
        public static void ScrollToBottom(RichTextBox box)
        {
            box.SelectionStart = box.TextLength;
            box.ScrollToCaret();
        }
    }
}
