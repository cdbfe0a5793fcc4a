/*
 * Helpers that open the Controls dialog from the main window, read and edit its key definition
 * grid, and press its buttons. Reads and changes of the dialog are wrapped in Sim.Ui, and waits
 * for a new state go through Sim.Until.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace ValvaRio.Tests
{
    /// <summary>
    /// Drives the Controls dialog (HotkeyAssignment) that the main window's Controls button opens.
    /// </summary>
    public static class Controls
    {
        public static HotkeyAssignment Open()
        {
            Sim.Click(Sim.Button("bHotkeys"));
            HotkeyAssignment dialog = null;
            // Only a visible HotkeyAssignment counts, so a form that is open but hidden is
            // skipped.
            Sim.Until(() => (dialog = Sim.Ui(() => Application.OpenForms.OfType<HotkeyAssignment>().FirstOrDefault(f => f.Visible))) != null, "Controls dialog");
            return dialog;
        }

        public static DataGridView Grid(HotkeyAssignment dialog) { return (DataGridView)dialog.Controls["dgvKeydefs"]; }

        public static string Cell(HotkeyAssignment dialog, int row)
        {
            // Convert.ToString turns an empty cell into an empty string rather than null.
            return Sim.Ui(() => Convert.ToString(Grid(dialog)[(int)KEYDEF_DGVCOL.COL_KEYDEF, row].Value));
        }

        public static void Press(HotkeyAssignment dialog, string button)
        {
            Sim.Ui(() => { ((Button)dialog.Controls[button]).PerformClick(); return 0; });
        }

        /// <summary>
        /// Clicks the row's key definition cell, which starts editing it.
        /// </summary>
        public static void Modify(HotkeyAssignment dialog, int row)
        {
            Sim.Ui(() =>
            {
                DataGridView grid = Grid(dialog);
                grid.CurrentCell = grid[(int)KEYDEF_DGVCOL.COL_KEYDEF, row];
                System.Drawing.Rectangle cell = grid.GetCellDisplayRectangle((int)KEYDEF_DGVCOL.COL_KEYDEF, row, false);
                // OnMouseUp is protected, so it is called through reflection, with a left click 5
                // pixels inside the cell's on-screen rectangle; a rule test shows that a point
                // outside the cell starts no editing.
                return typeof(Control).GetMethod("OnMouseUp", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(grid, new object[] { new MouseEventArgs(MouseButtons.Left, 1, cell.X + 5, cell.Y + 5, 0) });
            });
            Sim.Until(() => dialog.assignKeys, "edit mode");
        }
    }
}
