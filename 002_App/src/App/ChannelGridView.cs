using System;
using System.Drawing;
using System.Windows.Forms;

namespace App
{
    /// <summary>
    /// The channel manager's grid of one box: row 0 holds the "All" buttons and each further row is
    /// a channel. Reference cells list "Gnd"/"Avg" and the channel numbers (1-based, "5 (self)").
    /// </summary>
    internal class ChannelGridView : DataGridView
    {
        public readonly int GridIndex;

        public ChannelGridView(int gridIndex)
        {
            GridIndex = gridIndex;
        }

        /// <summary>Channel rows, without the "All" row.</summary>
        public int ChannelRowCount()
        {
            return Math.Max(0, Rows.Count - 1);
        }

        /// <summary>Position of the cell's value in its list, or -1.</summary>
        public int GetSelectedIndex(DataGridViewCell cell)
        {
            DataGridViewComboBoxCell comboCell = cell as DataGridViewComboBoxCell;
            return comboCell == null || comboCell.Value == null ? -1 : comboCell.Items.IndexOf(comboCell.Value);
        }

        /// <summary>The channel (0-based) the cell's value names, or -1 when it names none.</summary>
        public int GetSelectedChannel(DataGridViewCell cell)
        {
            string text = cell == null || cell.Value == null ? "" : cell.Value.ToString();
            int end = 0;
            while (end < text.Length && char.IsDigit(text[end]))
                end++;
            int channel;
            return end > 0 && int.TryParse(text.Substring(0, end), out channel) ? channel - 1 : -1;
        }

        /// <summary>Paints a cell that can't be edited: greyed background, no content.</summary>
        public void PaintDisabledCell(Graphics graphics, Rectangle bounds, Color backColor)
        {
            using (Brush brush = new SolidBrush(ControlPaint.Dark(backColor, 0.1f)))
                graphics.FillRectangle(brush, bounds);
            using (Pen pen = new Pen(GridColor))
            {
                graphics.DrawLine(pen, bounds.Left, bounds.Bottom - 1, bounds.Right - 1, bounds.Bottom - 1);
                graphics.DrawLine(pen, bounds.Right - 1, bounds.Top, bounds.Right - 1, bounds.Bottom - 1);
            }
        }
    }
}
