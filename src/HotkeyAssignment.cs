using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using SharpDX.DirectInput;
using System.Linq;

// Keys are stored in a Windows.Form.DataGridView.  There is one column widget (label) to display
// the key description (the key's label) and another column widget for the keydef.

// The settings for a key are edited by clicking the Modify button (changes to Save after clicking).
// The context menu is only activated for keys and not for joystick buttons in order to distinguish
// between game keys and simulator keys.


namespace ValvaRio 
{
    /// <summary>
    /// Settings window over MainDialog.Instance.hotkeys. While assignKeys is true the form is in
    /// edit mode: keyboard, joystick buttons and hat directions are captured into one row, and
    /// Modify/Save or a click on the key definition column toggles that mode.
    /// </summary>
    public class HotkeyAssignment : Form
    {
        private System.Windows.Forms.Timer joystickDefTimer;

        private Definitions profile = Definitions.Instance; // the profile to which the keydefs belong

        public bool assignKeys = false;

        /// <summary>
        /// Holds the same GlobalHotkey objects as MainDialog, since members are assigned through
        /// the list, so edits here change the live hotkeys. The grid row index is used as the index
        /// into this list everywhere.
        /// </summary>
        private List<GlobalHotkey> hotkeys = new List<GlobalHotkey>();
        private int currentMouseOverRow;
        private int lastMouseOverRow;

        public HotkeyAssignment()
        {
            InitializeComponent();
            this.KeyPreview = true;
            this.PreviewKeyDown += OnPreviewKeyDown;
            this.KeyDown += AssignKeyPress;

            joystickDefTimer = new System.Windows.Forms.Timer();
            joystickDefTimer.Interval = 10; // 10ms
            joystickDefTimer.Tick += JoystickDefTimer_Tick;

            InitDataGridViews();

            dgvKeydefs.ContextMenuStrip = contextMenuStrip1;
            dgvKeydefs.MouseDown += DgvKeydefs_MouseDown;
            dgvKeydefs.MouseUp += DgvKeydefs_MouseUp;
            contextMenuStrip1.ItemClicked += ContextMenuStrip1_ItemClicked;
            lastMouseOverRow = -1;
            this.FormClosing += HotkeyAssignment_FormClosing;
            
        }

        private void DgvKeydefs_MouseDown(object sender, MouseEventArgs e)
        {
            // RowIndex is -1 on the header or empty area, so only real rows of the key definition
            // column open the menu.
            if (e.Button == MouseButtons.Right 
                && dgvKeydefs.HitTest(e.X, e.Y).ColumnIndex == (int)KEYDEF_DGVCOL.COL_KEYDEF
                && dgvKeydefs.HitTest(e.X, e.Y).RowIndex >= 0)
            {
                currentMouseOverRow = dgvKeydefs.HitTest(e.X, e.Y).RowIndex;
                GlobalHotkey hk = hotkeys[currentMouseOverRow];
                // Joystick bindings get no menu, since the simulator/normal choice only applies to
                // keys.
                if (!(hk.IsJoystickButton()))
                {
                    // Rebuilt on each click so it holds the single option that flips the current
                    // state. Its text must match the strings compared in
                    // ContextMenuStrip1_ItemClicked.
                    contextMenuStrip1.Items.Clear();
                    if (!hk.isSimKey)
                    {
                        contextMenuStrip1.Items.Add("Simulator key");
                    }
                    else
                    {
                        contextMenuStrip1.Items.Add("Normal key");
                    }
                    contextMenuStrip1.Show(dgvKeydefs, new System.Drawing.Point(e.X, e.Y));
                }
            }
        }
        private void ContextMenuStrip1_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            contextMenuStrip1.Close();
            if (e.ClickedItem.Text.Equals("Simulator key"))
            {
                // Unregister key combination as regular game key and register it as simulator key
                hotkeys[currentMouseOverRow].Unregister();
                hotkeys[currentMouseOverRow].isSimKey = true;
                hotkeys[currentMouseOverRow].Register();
            }
            if (e.ClickedItem.Text.Equals("Normal key"))
            {
                // Unregister key combination as simulator key and register it as game key
                hotkeys[currentMouseOverRow].Unregister();
                hotkeys[currentMouseOverRow].isSimKey = false;
                hotkeys[currentMouseOverRow].Register();
            }
            assignKeys = true;
            bCancelKeyMod.Enabled = true;
            bKeyAssign.Text = "Save";
            // The mode change is written to the database at once rather than on Save.
            MainDialog.Instance.UpdateHotkey(hotkeys[currentMouseOverRow]); // update the database
            dgvKeydefs.Refresh();
        }
        private void DgvKeydefs_MouseUp(object sender, MouseEventArgs e)
        {
            // Right clicks are handled in MouseDown. Returning here keeps them from starting or
            // ending an edit.
            if (e.Button == MouseButtons.Right)
            {
                return;
            }
            // The header and the empty area have row index -1 and are no row to edit.
            if (dgvKeydefs.HitTest(e.X, e.Y).RowIndex < 0)
            {
                return;
            }
            int clickedColumnIndex = dgvKeydefs.HitTest(e.X, e.Y).ColumnIndex;
            if (clickedColumnIndex == (int)KEYDEF_DGVCOL.COL_KEYDEF)
            {
                // Runs before currentMouseOverRow is updated, so when already editing this saves
                // the row clicked earlier.
                bKeyAssign_Click(null, null);
            }

            // Clicking on a cell in the key definition column should automatically start
            // editing only if we are not currently editing a cell in the key definition column and
            // if we are trying to edit a cell of a different row than the currently edited row.
            currentMouseOverRow = dgvKeydefs.HitTest(e.X, e.Y).RowIndex;
            // Only after that call was a save: a click on another row then saves the old row and
            // opens the new one, and a second click on the same row just saves.
            if (!assignKeys && lastMouseOverRow != -1 
                && clickedColumnIndex == (int)KEYDEF_DGVCOL.COL_KEYDEF
                && lastMouseOverRow != currentMouseOverRow)
            {
                bKeyAssign_Click(null, null);
            }
            lastMouseOverRow = currentMouseOverRow;
        }
        private void HotkeyAssignment_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A close in edit mode skips Save and Cancel, which stop the capture timer.
            joystickDefTimer.Stop();
            joystickDefTimer.Dispose();
        }
        private void InitDataGridViews()
        {
            // Fill in the data grid view of the keyboard definitions
            hotkeys.Clear();
            foreach (GlobalHotkey hk in MainDialog.Instance.hotkeys)
            {
                hotkeys.Add(hk);
            }
            var source = new BindingSource();
            source.DataSource = hotkeys;
            dgvKeydefs.DataSource = source;

            dgvKeydefs.Columns[(int)KEYDEF_DGVCOL.COL_KEYLABEL].Width = 140;
            dgvKeydefs.Columns[(int)KEYDEF_DGVCOL.COL_KEYDEF].Width = 240;

            // Sorting stays off so a row index keeps matching its index in hotkeys.
            dgvKeydefs.Columns[(int)KEYDEF_DGVCOL.COL_KEYLABEL].SortMode = DataGridViewColumnSortMode.NotSortable;
            dgvKeydefs.Columns[(int)KEYDEF_DGVCOL.COL_KEYDEF].SortMode = DataGridViewColumnSortMode.NotSortable;

            dgvKeydefs.Refresh();
        }

        // Assign hotkeys section
        private void bKeyAssign_Click(object sender, EventArgs e)
        {
            if (assignKeys)
            {
                // Stop listening to keyboard/joysticks and commit the changes with the current assignment
                bKeyAssign.Text = "Modify";
                bCancelKeyMod.Enabled = false;
                assignKeys = false;
                joystickDefTimer.Stop();

                // The row whose editing began is committed, not necessarily the selected cell.
                GlobalHotkey hk = hotkeys[currentMouseOverRow];
                // An empty binding is only unregistered here; the loop below stores it like every
                // other row.
                if (hk.GetKey() != (int)Keys.None || hk.IsJoystickButton())
                {
                    // A keyboard binding is dropped first so the next Register does not add it
                    // twice.
                    if (!hk.IsJoystickButton())
                    {
                        hk.Unregister();
                    }
                    hk.Register();
                }
                else
                {
                    hk.Unregister();
                }
                // Every row is written, so a cleared binding and one taken from another row stay
                // that way after the dialog closes.
                foreach (GlobalHotkey row in hotkeys)
                    MainDialog.Instance.UpdateHotkey(row);
                dgvKeydefs.Refresh();
                // Called on both save and cancel, the two exits from edit mode, which began by
                // stopping MainDialog's joystickTimer.
                MainDialog.Instance.InitActiveJoysticks();
            }
            else
            {
                // If the function is called from a mouse click event then start assigning only 
                // if we a necessary cell was selected
                if (dgvKeydefs.SelectedCells != null && dgvKeydefs.SelectedCells.Count == 1)
                {
                    assignKeys = true;
                    bCancelKeyMod.Enabled = true;
                    bKeyAssign.Text = "Save";
                    // Save commits this row, also when it was chosen with the keyboard.
                    currentMouseOverRow = dgvKeydefs.SelectedCells[0].RowIndex;

                    // The binding is cleared and removed from the database as soon as editing
                    // starts. Save writes it back, and cancel resets the row.
                    hotkeys[dgvKeydefs.SelectedCells[0].RowIndex].Clear();
                    MainDialog.Instance.DeleteHotkey(hotkeys[dgvKeydefs.SelectedCells[0].RowIndex]); // delete from the database
                    dgvKeydefs.Refresh();

                    // Stopped so joystick input during editing is read only by joystickDefTimer.
                    MainDialog.Instance.joystickTimer.Stop();

                    // Scan the joystick to determine which button should be assigned
                    joystickDefTimer.Start();
                }
            }
        }
        /// <summary>
        /// Each tick the first button reported by GetChangedButtons, or else the first active hat,
        /// on any joystick binds to the selected row. The tick then returns, so one input binds per
        /// tick.
        /// </summary>
        private void JoystickDefTimer_Tick(object sender, EventArgs e)
        {
            // Scan all joystick buttons and the pov controls to determine if any button was pressed
            foreach (ActiveJoystick aj in MainDialog.Instance.allJoysticks)
            {
                JoystickState state = new JoystickState();
                aj.joystick.GetCurrentState(ref state);

                List<int> newlyPressedButtonIDs = aj.GetChangedButtons(state);
                foreach (int buttonID in newlyPressedButtonIDs)
                {
                    if (dgvKeydefs.SelectedCells != null && dgvKeydefs.SelectedCells.Count == 1)
                    {
                        GlobalHotkey hk = hotkeys[dgvKeydefs.SelectedCells[0].RowIndex];
                        if (!hk.IsJoystickButton())
                        {
                            // Keyboard bindings are unregistered before the row becomes a joystick
                            // binding. Joystick bindings are not registered as keys.
                            hk.Unregister();
                        }
                        hk.SetJoystick(aj.joystick.Information.InstanceGuid, aj.joystick.Information.InstanceName, buttonID);

                        // Unassign the joystick button or POV direction from any hotkeys that were previously bound to it
                        for (int i=0; i<hotkeys.Count; i++)
                        {
                            if (i != dgvKeydefs.SelectedCells[0].RowIndex && hotkeys[i].AssignmentEquals(hk))
                            {
                                hotkeys[i].SetModifier(0);
                                hotkeys[i].SetKey(Keys.None);
                                hotkeys[i].SetJoystick(Guid.Empty, "", -1);
                            }
                        }
                        dgvKeydefs.Refresh();
                    }
                    // Returns even without a single selected cell, so the press still ends this
                    // tick's scan.
                    return;
                }
                // Hats are checked only when no button on this joystick was reported.
                for (int j = 0; j < aj.joystick.Capabilities.PovCount; j++)
                {
                    int dir = state.PointOfViewControllers[j];
                    // A negative value counts as a centred hat. Any other value is bound as the
                    // direction.
                    if (dir >= 0)
                    {
                        if (dgvKeydefs.SelectedCells != null && dgvKeydefs.SelectedCells.Count == 1)
                        {
                            GlobalHotkey hk = hotkeys[dgvKeydefs.SelectedCells[0].RowIndex];
                            if (!hk.IsJoystickButton())
                            {
                                hk.Unregister();
                            }
                            hk.SetJoystick(aj.joystick.Information.InstanceGuid, aj.joystick.Information.InstanceName, j, dir);

                            // Unassign the joystick button or POV direction from any hotkeys that were previously bound to it
                            for (int i = 0; i < hotkeys.Count; i++)
                            {
                                if (i != dgvKeydefs.SelectedCells[0].RowIndex && hotkeys[i].AssignmentEquals(hk))
                                {
                                    hotkeys[i].SetModifier(0);
                                    hotkeys[i].SetKey(Keys.None);
                                    hotkeys[i].SetJoystick(Guid.Empty, "", -1);
                                }
                            }
                            dgvKeydefs.Refresh();
                        }
                        return;
                    }
                }
            }
        }

        // Here we are only concerned with binding the currently selected cell in the datagridview, and
        // only when the form is in Modify mode.
        public void AssignKeyPress(Object sender, KeyEventArgs e)
        {
            if (!assignKeys)
            {
                return;                      // Not assigning a key, just return
            }
            if (dgvKeydefs.SelectedCells != null && dgvKeydefs.SelectedCells.Count == 1)
            {
                GlobalHotkey hk = hotkeys[dgvKeydefs.SelectedCells[0].RowIndex];
                // A modifier combines with one earlier modifier, so Ctrl then Shift gives
                // MOD_CONTROL|MOD_SHIFT; after two modifiers it starts again on its own.
                switch (e.KeyCode)
                {
                    case Keys.ControlKey:
                        if ((hk.GetModifier() & (hk.GetModifier() - 1)) == 0)
                        {
                            hk.SetModifier(hk.GetModifier() | (int)KeyModifier.MOD_CONTROL);
                        }
                        else
                        {
                            hk.SetModifier((int)KeyModifier.MOD_CONTROL);
                        }
                        e.Handled = true;
                        break;
                    // Alt arrives as KeyCode Keys.Menu.
                    case Keys.Menu:			// same as alt
                    case Keys.Alt:
                        if ((hk.GetModifier() & (hk.GetModifier() - 1)) == 0)
                        {
                            hk.SetModifier(hk.GetModifier() | (int)KeyModifier.MOD_ALT);
                        }
                        else
                        {
                            hk.SetModifier((int)KeyModifier.MOD_ALT);
                        }
                        e.Handled = true;
                        break;
                    case Keys.ShiftKey:
                        if ((hk.GetModifier() & (hk.GetModifier() - 1)) == 0)
                        {
                            hk.SetModifier(hk.GetModifier() | (int)KeyModifier.MOD_SHIFT);
                        }
                        else
                        {
                            hk.SetModifier((int)KeyModifier.MOD_SHIFT);
                        }
                        e.Handled = true;
                        break;
                    // Only the left Windows key is a modifier. RWin falls through to default and
                    // becomes the main key.
                    case Keys.LWin:			// left windows key
                        if ((hk.GetModifier() & (hk.GetModifier() - 1)) == 0)
                        {
                            hk.SetModifier(hk.GetModifier() | (int)KeyModifier.MOD_WIN);
                        }
                        else
                        {
                            hk.SetModifier((int)KeyModifier.MOD_WIN);
                        }
                        e.Handled = true;
                        break;
                    // Delete empties the whole binding, so it cannot itself be bound.
                    case Keys.Delete:
                        hk.SetModifier(0);
                        hk.SetKey(Keys.None);
                        hk.SetJoystick(Guid.Empty, "", -1);
                        break;
                    default:
                        // The main key keeps the current modifier. A later non-modifier key
                        // replaces it.
                        hk.SetKey(e.KeyCode);
                        break;
                }

                // Unassign keycombination from any hotkeys that were previously bound to it
                for (int i = 0; i < hotkeys.Count; i++)
                {
                    if (i != dgvKeydefs.SelectedCells[0].RowIndex && hotkeys[i].AssignmentEquals(hk))
                    {
                        // Cleared like a row whose editing begins, which also unregisters it
                        // while its key is still set, so the combination is free.
                        hotkeys[i].Clear();
                        hotkeys[i].SetModifier(0);
                        hotkeys[i].SetKey(Keys.None);
                        hotkeys[i].SetJoystick(Guid.Empty, "", -1);
                    }
                }
                dgvKeydefs.Refresh();
            }
        }

        // This is handled in addition to setting the form's KeyPreview member to true.  
        // We want to intercept all keypresses including the tab key.  All of these key presses
        // are handled in AssignKeyPress.
        public void OnPreviewKeyDown(Object sender, PreviewKeyDownEventArgs e)
        {
            e.IsInputKey = true;
        }

        private void bCancelKeyMod_Click(object sender, EventArgs e)
        {
            if (assignKeys)
            {
                assignKeys = false;
                bKeyAssign.Text = "Modify";
                bCancelKeyMod.Enabled = false;
                // The row is restored only when the selected cell is in the key definition column.
                if (dgvKeydefs.SelectedCells != null && dgvKeydefs.SelectedCells.Count == 1
                    && dgvKeydefs.SelectedCells[0].ColumnIndex == (int)KEYDEF_DGVCOL.COL_KEYDEF)
                {
                    hotkeys[dgvKeydefs.SelectedCells[0].RowIndex].Reset();
                    dgvKeydefs.Refresh();
                }
                MainDialog.Instance.InitActiveJoysticks();
            }
        }
        private void bClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HotkeyAssignment));
            this.bCancelKeyMod = new System.Windows.Forms.Button();
            this.dgvKeydefs = new System.Windows.Forms.DataGridView();
            this.bKeyAssign = new System.Windows.Forms.Button();
            this.bClose = new System.Windows.Forms.Button();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.dgvKeydefs)).BeginInit();
            this.SuspendLayout();
            // 
            // bCancelKeyMod
            // 
            this.bCancelKeyMod.Enabled = false;
            this.bCancelKeyMod.Location = new System.Drawing.Point(93, 266);
            this.bCancelKeyMod.Name = "bCancelKeyMod";
            this.bCancelKeyMod.Size = new System.Drawing.Size(75, 23);
            this.bCancelKeyMod.TabIndex = 8;
            this.bCancelKeyMod.Text = "Cancel";
            this.bCancelKeyMod.UseVisualStyleBackColor = true;
            this.bCancelKeyMod.Click += new System.EventHandler(this.bCancelKeyMod_Click);
            // 
            // dgvKeydefs
            // 
            this.dgvKeydefs.AllowUserToAddRows = false;
            this.dgvKeydefs.AllowUserToDeleteRows = false;
            this.dgvKeydefs.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvKeydefs.Location = new System.Drawing.Point(12, 12);
            this.dgvKeydefs.MultiSelect = false;
            this.dgvKeydefs.Name = "dgvKeydefs";
            this.dgvKeydefs.ReadOnly = true;
            this.dgvKeydefs.RowHeadersVisible = false;
            this.dgvKeydefs.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this.dgvKeydefs.Size = new System.Drawing.Size(355, 248);
            this.dgvKeydefs.TabIndex = 7;
            // 
            // bKeyAssign
            // 
            this.bKeyAssign.Location = new System.Drawing.Point(12, 266);
            this.bKeyAssign.Name = "bKeyAssign";
            this.bKeyAssign.Size = new System.Drawing.Size(75, 23);
            this.bKeyAssign.TabIndex = 6;
            this.bKeyAssign.Text = "Modify";
            this.bKeyAssign.UseVisualStyleBackColor = true;
            this.bKeyAssign.Click += new System.EventHandler(this.bKeyAssign_Click);
            // 
            // bClose
            // 
            this.bClose.Location = new System.Drawing.Point(249, 266);
            this.bClose.Name = "bClose";
            this.bClose.Size = new System.Drawing.Size(118, 32);
            this.bClose.TabIndex = 9;
            this.bClose.Text = "Close";
            this.bClose.UseVisualStyleBackColor = true;
            this.bClose.Click += new System.EventHandler(this.bClose_Click);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(61, 4);
            // 
            // HotkeyAssignment
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(379, 306);
            this.Controls.Add(this.bClose);
            this.Controls.Add(this.bCancelKeyMod);
            this.Controls.Add(this.dgvKeydefs);
            this.Controls.Add(this.bKeyAssign);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "HotkeyAssignment";
            this.Text = "Controls";
            ((System.ComponentModel.ISupportInitialize)(this.dgvKeydefs)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button bCancelKeyMod;
        private System.Windows.Forms.DataGridView dgvKeydefs;
        private System.Windows.Forms.Button bKeyAssign;
        private System.Windows.Forms.Button bClose;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
    }
}
