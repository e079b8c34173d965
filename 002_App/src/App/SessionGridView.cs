using System;
using System.Drawing;
using System.Windows.Forms;

namespace App
{
    /// <summary>
    /// Session grid (launcher and main window) whose button and check cells can be switched off
    /// per station: a disabled cell is drawn greyed, ignores clicks and keeps its value.
    /// </summary>
    internal class SessionGridView : DataGridView
    {
        public void SetButtonEnabled(int row, int column, bool enabled)
        {
            // A cell that is not a ButtonCell is left as it is. Rows[row] still throws for a row
            // out of range.
            ButtonCell cell = Rows[row].Cells[column] as ButtonCell;
            if (cell == null) return;
            cell.Enabled = enabled;
            // Enabled is a plain field that raises nothing, so the cell is repainted here to show
            // its new look.
            InvalidateCell(cell);
        }

        public void SetCheckEnabled(int row, int column, bool enabled)
        {
            CheckCell cell = Rows[row].Cells[column] as CheckCell;
            if (cell == null) return;
            cell.Enabled = enabled;
            // ReadOnly keeps the value from changing. The click filter below only holds back the
            // grid's CellContentClick.
            cell.ReadOnly = !enabled;
            InvalidateCell(cell);
        }

        /// <summary>Switches a button or check cell.</summary>
        public void SetCellEnabled(int row, int column, bool enabled)
        {
            // Any cell that is not a ButtonCell goes to SetCheckEnabled, which ignores cells of
            // other types.
            if (Rows[row].Cells[column] is ButtonCell)
                SetButtonEnabled(row, column, enabled);
            else
                SetCheckEnabled(row, column, enabled);
        }

        private static bool IsEnabled(DataGridViewCell cell)
        {
            ButtonCell button = cell as ButtonCell;
            if (button != null) return button.Enabled;
            CheckCell check = cell as CheckCell;
            // Cells of any other type count as enabled.
            return check == null || check.Enabled;
        }

        protected override void OnCellContentClick(DataGridViewCellEventArgs e)
        {
            // Header clicks (index -1) always pass. A click on a disabled cell never reaches
            // CellContentClick handlers.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && !IsEnabled(Rows[e.RowIndex].Cells[e.ColumnIndex]))
                return;
            base.OnCellContentClick(e);
        }
    }

    internal class ButtonColumn : DataGridViewButtonColumn
    {
        public ButtonColumn() { CellTemplate = new ButtonCell(); }
    }

    internal class ButtonCell : DataGridViewButtonCell
    {
        public bool Enabled = true;

        /// <summary>Popup buttons; Mono's grid refuses Popup for button cells, so it gets Flat.</summary>
        public static readonly FlatStyle PopupStyle = Type.GetType("Mono.Runtime") == null ? FlatStyle.Popup : FlatStyle.Flat;

        /// <summary>
        /// The grid builds each new row's cells by cloning the column template, and base Clone
        /// knows nothing of Enabled. Without this copy, new cells would always start enabled.
        /// </summary>
        public override object Clone()
        {
            ButtonCell cell = (ButtonCell)base.Clone();
            cell.Enabled = Enabled;
            return cell;
        }

        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex,
            DataGridViewElementStates elementState, object value, object formattedValue, string errorText,
            DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            if (Enabled)
            {
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, elementState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);
                return;
            }
            using (Brush back = new SolidBrush(cellStyle.BackColor))
                graphics.FillRectangle(back, cellBounds);
            PaintBorder(graphics, clipBounds, cellBounds, cellStyle, advancedBorderStyle);
            // The greyed button sits 2 px inside the cell on each side, and its text is drawn in
            // GrayText.
            Rectangle button = Rectangle.Inflate(cellBounds, -2, -2);
            ControlPaint.DrawButton(graphics, button, ButtonState.Inactive);
            string text = formattedValue as string;
            if (!string.IsNullOrEmpty(text))
                TextRenderer.DrawText(graphics, text, cellStyle.Font, button, SystemColors.GrayText);
        }
    }

    internal class CheckColumn : DataGridViewCheckBoxColumn
    {
        public CheckColumn() { CellTemplate = new CheckCell(); }
    }

    internal class CheckCell : DataGridViewCheckBoxCell
    {
        public bool Enabled = true;

        public override object Clone()
        {
            CheckCell cell = (CheckCell)base.Clone();
            cell.Enabled = Enabled;
            return cell;
        }

        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex,
            DataGridViewElementStates elementState, object value, object formattedValue, string errorText,
            DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            if (Enabled)
            {
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, elementState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);
                return;
            }
            using (Brush back = new SolidBrush(cellStyle.BackColor))
                graphics.FillRectangle(back, cellBounds);
            PaintBorder(graphics, clipBounds, cellBounds, cellStyle, advancedBorderStyle);
            bool isChecked = value is bool && (bool)value;
            // The 13x13 box is centred. Example: a 60x22 cell puts it at X+23, Y+4.
            Rectangle box = new Rectangle(cellBounds.X + (cellBounds.Width - 13) / 2, cellBounds.Y + (cellBounds.Height - 13) / 2, 13, 13);
            ControlPaint.DrawCheckBox(graphics, box, ButtonState.Inactive | (isChecked ? ButtonState.Checked : ButtonState.Normal));
        }
    }
}
