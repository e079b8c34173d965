using System.Drawing;
using System.Windows.Forms;

namespace MiteVex
{
    /// <summary>
    /// A list of the setup dialogs whose items starting with Prefix are shown greyed (the device
    /// families the licence does not enable); the prefix itself is not shown. DisabledColumn is
    /// appended to the text of such items.
    /// </summary>
    internal class DisableListBox : ListBox
    {
        public string Prefix = "$$";
        public string DisabledColumn = "";

        public DisableListBox()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
        }

        public bool IsDisabled(int index)
        {
            return index >= 0 && index < Items.Count && !string.IsNullOrEmpty(Prefix) && Items[index].ToString().StartsWith(Prefix);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= Items.Count)
                return;
            bool disabled = IsDisabled(e.Index);
            string text = Items[e.Index].ToString();
            if (disabled)
                text = text.Substring(Prefix.Length) + DisabledColumn;
            e.DrawBackground();
            Color color = disabled ? SystemColors.GrayText : ((e.State & DrawItemState.Selected) != 0 ? SystemColors.HighlightText : ForeColor);
            TextRenderer.DrawText(e.Graphics, text, Font, e.Bounds, color, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            e.DrawFocusRectangle();
        }
    }
}
