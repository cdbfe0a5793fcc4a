/*
 * Binds one action to one input. The input is a Windows hotkey registered against a form's window,
 * a key routed through SimConnect input events, or a joystick button or POV direction that is only
 * stored and compared here. The setters keep these exclusive: a key or modifier clears joystick
 * data, and a joystick assignment zeroes key and modifier. Clear snapshots the current assignment
 * into the old fields and unregisters it, and Reset restores that snapshot. Register always
 * unregisters first, and the action value doubles as the Windows hotkey id.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LockheedMartin.Prepar3D.SimConnect;
using System;

namespace ValvaRio
{
    public class HotkeyActions
    {
        public HotkeyActions()
        {

        }
    }

    public class GlobalHotkey
    {
        /// <summary>
        /// RegisterHotKey makes Windows post WM_HOTKEY to hWnd with the given id when the
        /// combination is pressed; UnregisterHotKey removes it by the same hWnd and id.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);
        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        /// <summary>
        /// Shared converter for key names in getSzInputDefinition; Assigned creates its own
        /// converter.
        /// </summary>
        KeysConverter converter = new KeysConverter();
        public HOTKEY_ACTION hkaction;
        public string Action { get; set; }
        private int modifier;
        private int key;
        /// <summary>
        /// Compared with 0 by Repeat and XORed into the modifier flags passed to RegisterHotKey, so
        /// a NOREPEAT value here sets that flag.
        /// </summary>
        private int repeat;
        private IntPtr hWnd;
        /// <summary>
        /// The action value cast to int, used as the Windows hotkey id so that each action
        /// registers under its own id.
        /// </summary>
        private int id;
        // new stuff for joystick support
        private System.Guid joystickGuid;
        private string joystickName;
        private int joystickButton;
        /// <summary>
        /// -1 marks no assignment; a POV counts only when both control and direction are 0 or more.
        /// </summary>
        private int joystickPovControl;
        private int joystickPovDirection;
        /// <summary>
        /// Snapshot written by Clear and restored by Reset.
        /// </summary>
        private int oldmodifier;
        private int oldkey;
        private System.Guid oldjoystickGuid;
        private string oldjoystickName;
        private int oldjoystickButton;
        private int oldjoystickPovControl;
        private int oldjoystickPovDirection;
        private bool oldisSimKey;
        public bool isSimKey;
        /// <summary>
        /// Client event id taken at Register for a sim key; each such Register takes a new one.
        /// </summary>
        public MainDialog.INPUT_EVENTS attachedEvent;

        public GlobalHotkey(HOTKEY_ACTION action, string label, int modifier, Keys key, int repeat, System.Guid joyGuid, string joyName, int joyButton, int joyPovControl, int joyPovDirection, bool isSimKey, Form form)
        {
            this.hkaction = action;
            this.Action = label;
            this.modifier = modifier;
            this.key = (int)key;
            this.repeat = repeat;
            // Without a form, hWnd stays IntPtr.Zero, as it does for clones.
            if (form != null)
                this.hWnd = form.Handle;
            this.id = (int)action;
            joystickGuid = joyGuid;
            joystickName = joyName;
            joystickButton = joyButton;
            joystickPovControl = joyPovControl;
            joystickPovDirection = joyPovDirection;
            this.isSimKey = isSimKey;
        }

        public HotkeyConfig GetConfig()
        {
            // Copies the live assignment only; the old snapshot is not included.
            return new HotkeyConfig(hkaction, Action, modifier, (Keys)key, repeat, joystickGuid, joystickName, joystickButton, joystickPovControl, joystickPovDirection, isSimKey);
        }

        public void SetModifier(int modifier)
        {
            // Setting a keyboard key drops any joystick button or POV assignment.
            if (IsJoystickButton())
            {
                // joystickName is not cleared here; it stays unused while no button or POV is set.
                joystickGuid = System.Guid.Empty;
                joystickButton = -1;
                joystickPovControl = -1;
                joystickPovDirection = -1;
            }
            this.modifier = modifier;

        }

        public void SetKey(Keys key)
        {
            if (IsJoystickButton())
            {
                joystickGuid = System.Guid.Empty;
                joystickButton = -1;
                joystickPovControl = -1;
                joystickPovDirection = -1;
            }
            this.key = (int)key;
        }

        public void Clear()
        {
            // when clearing we also clear the sim key setting, as we want users to set the
            // hotkey explicitly if a sim key has been assigned
            oldisSimKey = isSimKey;

            oldmodifier = modifier;
            oldkey = key;
            oldjoystickGuid = joystickGuid;
            oldjoystickName = joystickName;
            oldjoystickButton = joystickButton;
            oldjoystickPovControl = joystickPovControl;
            oldjoystickPovDirection = joystickPovDirection;
            Unregister();
            // Cleared only after Unregister, which removes a sim key's input event.
            isSimKey = false;
            // joystickName stays as it was, and the snapshot holds until the next Clear overwrites
            // it.
            modifier = 0;
            key = 0;
            joystickGuid = System.Guid.Empty;
            joystickButton = -1;
            joystickPovControl = -1;
            joystickPovDirection = -1;
        }

        /// <summary>
        /// A joystick assignment removes the keyboard key and modifier; a button assignment also
        /// removes the POV direction, and a POV assignment the button.
        /// </summary>
        public void SetJoystick(System.Guid guid, string joyName, int buttonIndex)
        {
            modifier = 0;
            key = 0;
            joystickGuid = guid;
            joystickName = joyName;
            joystickButton = buttonIndex;
            joystickPovControl = -1;
            joystickPovDirection = -1;
        }

        public void SetJoystick(System.Guid guid, string joyName, int povIndex, int povDirection)
        {
            // POV form: povIndex selects the hat control and povDirection the direction value.
            // Both must be 0 or more for IsJoystickButton and Assigned to treat the POV as set.
            modifier = 0;
            key = 0;
            joystickGuid = guid;
            joystickName = joyName;
            joystickButton = -1;
            joystickPovControl = povIndex;
            joystickPovDirection = povDirection;
        }

        public bool IsJoystickButton()
        {
            // A button index of 0 or more, or a complete POV pair, counts as a joystick
            // assignment; a POV with only one part set does not.
            if (joystickButton >= 0 || (joystickPovDirection >= 0 && joystickPovControl >= 0))
                return true;
            return false;
        }

        public void Reset()
        {
            // Restores the last Clear snapshot without registering it. Before any Clear the
            // snapshot holds field defaults, so joystickButton and key both become 0.
            modifier = oldmodifier;
            key = oldkey;
            joystickGuid = oldjoystickGuid;
            joystickName = oldjoystickName;
            joystickButton = oldjoystickButton;
            joystickPovControl = oldjoystickPovControl;
            joystickPovDirection = oldjoystickPovDirection;
            isSimKey = oldisSimKey;
        }

        public string Assigned
        {
            get
            {
                // check joystick button
                if (this.joystickButton >= 0)
                {
                    // The button wins over the POV and the keyboard; a joystick named Pad with
                    // button 3 shows as "Pad Button <3>".
                    return this.joystickName + " Button <" + this.joystickButton + ">";
                }
                if (this.joystickPovControl >= 0 && this.joystickPovDirection >= 0)
                {
                    return this.joystickName + " POV <" + this.joystickPovControl + "> DIR <" + this.joystickPovDirection + ">";
                }
                string mod = "";
                // Modifier bits as in HotkeyConstants; combinations not listed, such as three
                // modifiers, show the key with no modifier.
                switch (this.modifier)
                {
                    case HotkeyConstants.NOMOD:
                        mod = ""; break;
                    case HotkeyConstants.CTRL:
                        mod = "CTRL "; break;
                    case HotkeyConstants.ALT:
                        mod = "ALT "; break;
                    case HotkeyConstants.SHIFT:
                        mod = "SHIFT "; break;
                    case HotkeyConstants.WIN:
                        mod = "WIN "; break;
                    case HotkeyConstants.SHIFT | HotkeyConstants.CTRL:
                        mod = "SHIFT CTRL "; break;
                    case HotkeyConstants.SHIFT | HotkeyConstants.ALT:
                        mod = "SHIFT ALT "; break;
                    case HotkeyConstants.SHIFT | HotkeyConstants.WIN:
                        mod = "SHIFT WIN "; break;
                    case HotkeyConstants.CTRL | HotkeyConstants.ALT:
                        mod = "CTRL ALT "; break;
                    case HotkeyConstants.ALT | HotkeyConstants.WIN:
                        mod = "ALT WIN "; break;
                    case HotkeyConstants.CTRL | HotkeyConstants.WIN:
                        mod = "CTRL WIN "; break;
                    default:
                        break;
                }

                // Comma and period get words and other keys use KeysConverter names, so CTRL with
                // F5 reads "CTRL F5"; a sim key then adds " (Sim)".
                switch ((Keys)this.key)
                {
                    case Keys.Oemcomma:
                        mod += "Comma"; break;
                    case Keys.OemPeriod:
                        mod += "Period"; break;
                    default:
                        mod += new KeysConverter().ConvertToString((Keys)this.key); break;
                }
                if (isSimKey)
                    mod += " (Sim)";
                return mod;
            }
        }

        public bool Register()
        {
            // Unregistering first lets Register run again after an assignment change without
            // leaving the previous binding in place.
            this.Unregister();

            if (isSimKey)
            {
                SimConnect simconnect = MainDialog.Instance.simconnect;
                // if this is a keypress that should be tied into P3D, let that happen as opposed to registering the hotkey with windows
                if (simconnect != null)
                {
                    // The post-increment hands out a fresh client event id from the counter shared
                    // through MainDialog.Instance, so sim keys registered one after another get
                    // different ids.
                    attachedEvent = MainDialog.Instance.currentHotKeyEvent++;
                    // Map the P3D keybinding the user asked for
                    simconnect.MapClientEventToSimEvent(attachedEvent, "");
                    // The input definition, such as "Ctrl+Shift+VK_NUMPAD5", fires attachedEvent
                    // on key down and NOOP on key up in HOTKEY_GROUP. The group is then switched
                    // on and given the highest maskable priority.
                    simconnect.MapInputEventToClientEvent(MainDialog.INPUT_GROUPS.HOTKEY_GROUP, this.getSzInputDefinition(), attachedEvent, 1, MainDialog.INPUT_EVENTS.NOOP, 1, true);
                    simconnect.AddClientEventToNotificationGroup(MainDialog.INPUT_GROUPS.HOTKEY_GROUP, attachedEvent, true);
                    simconnect.SetInputGroupState(MainDialog.INPUT_GROUPS.HOTKEY_GROUP, SimConnect.SIMCONNECT_STATE_ON);
                    simconnect.SetInputGroupPriority(MainDialog.INPUT_GROUPS.HOTKEY_GROUP, SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST_MASKABLE);
                    return true;
                }

            }
            else
            {
                if (RegisterHotKey(this.hWnd, id, (this.modifier ^ this.repeat), this.key))
                {
                    return true;
                }
            }
            // Reached when a sim key has no SimConnect connection, or when RegisterHotKey fails,
            // for example because the combination is already registered.
            return false;
        }

        // Is repeating enabled?
        public bool Repeat()
        {
            // True when repeat is 0, the REPEAT value in HotkeyConstants.
            return (this.repeat == 0);
        }

        public void Unregister()
        {
            if (isSimKey)
            {
                SimConnect simconnect = MainDialog.Instance.simconnect;
                // The input event is removed by its definition string, built from the current
                // modifier and key, so this has to run before they change, as Clear does.
                // UnregisterHotKey below runs for sim keys as well.
                if (simconnect != null)
                    simconnect.RemoveInputEvent(MainDialog.INPUT_GROUPS.HOTKEY_GROUP, this.getSzInputDefinition());
            }
            UnregisterHotKey(this.hWnd, this.id);
        }

        public string getSzInputDefinition()
        {
            // Builds the SimConnect input definition: modifier names in Alt, Ctrl, Shift order
            // joined by "+", the Windows key written as VK_LWIN, then the key name. CTRL|SHIFT
            // with NumPad5 gives "Ctrl+Shift+VK_NUMPAD5"; a three-modifier combination matches no
            // case and yields only the key.
            string rval = "";
            switch (this.modifier)
            {
                case HotkeyConstants.ALT:
                    rval += "Alt"; break;
                case HotkeyConstants.CTRL:
                    rval += "Ctrl"; break;
                case HotkeyConstants.ALT | HotkeyConstants.CTRL:
                    rval += "Alt+Ctrl"; break;
                case HotkeyConstants.SHIFT:
                    rval += "Shift"; break;
                case HotkeyConstants.ALT | HotkeyConstants.SHIFT:
                    rval += "Alt+Shift"; break;
                case HotkeyConstants.CTRL | HotkeyConstants.SHIFT:
                    rval += "Ctrl+Shift"; break;
                case HotkeyConstants.WIN:
                    rval += "VK_LWIN"; break;
                case HotkeyConstants.ALT | HotkeyConstants.WIN:
                    rval += "Alt+VK_LWIN"; break;
                case HotkeyConstants.CTRL | HotkeyConstants.WIN:
                    rval += "Ctrl+VK_LWIN"; break;
                case HotkeyConstants.SHIFT | HotkeyConstants.WIN:
                    rval += "Shift+VK_LWIN"; break;
                default:
                    break;
            }

            String str;
            str = converter.ConvertToString((Keys)this.key);
            // The listed keys get fixed names in place of the converter text; all other keys keep
            // it, for example "F5".
            switch ((Keys)this.key)
            {
                case Keys.Enter: str = "Enter"; break;
                case Keys.Back: str = "Backspace"; break;
                case Keys.Tab: str = "Tab"; break;
                case Keys.Space: str = "Space"; break;
                case Keys.NumPad0: str = "VK_NUMPAD0"; break;
                case Keys.NumPad1: str = "VK_NUMPAD1"; break;
                case Keys.NumPad2: str = "VK_NUMPAD2"; break;
                case Keys.NumPad3: str = "VK_NUMPAD3"; break;
                case Keys.NumPad4: str = "VK_NUMPAD4"; break;
                case Keys.NumPad5: str = "VK_NUMPAD5"; break;
                case Keys.NumPad6: str = "VK_NUMPAD6"; break;
                case Keys.NumPad7: str = "VK_NUMPAD7"; break;
                case Keys.NumPad8: str = "VK_NUMPAD8"; break;
                case Keys.NumPad9: str = "VK_NUMPAD9"; break;
                case Keys.Oemcomma: str = "VK_COMMA"; break;
                case Keys.OemPeriod: str = "VK_PERIOD"; break;
                case Keys.OemMinus: str = "VK_MINUS"; break;
                case Keys.Oemplus: str = "VK_PLUS"; break;
                case Keys.OemBackslash: str = "VK_BACKSLASH"; break;
                case Keys.Add: str = "VK_ADD"; break;
                case Keys.Subtract: str = "VK_SUBTRACT"; break;
                case Keys.Divide: str = "VK_DIVIDE"; break;
                case Keys.Multiply: str = "VK_MULTIPLY"; break;
                case Keys.Separator: str = "VK_SEPARATOR"; break;
                default:
                    break;
            }
            // The "+" is inserted only when a modifier was written, so an unmodified A gives just
            // "A".
            rval += (rval.Length > 0 ? "+" : "") + str;
            return rval;
        }

        public override int GetHashCode()
        {
            // XOR of modifier, repeat, key and window handle; the joystick fields are not part of
            // it.
            return this.modifier ^ this.repeat ^ this.key ^ ((int)this.hWnd);
        }

        public bool IsPressed(int lParam)
        {
            // WM_HOTKEY lParam holds the modifiers in the low word and the virtual key in the high
            // word.
            int key = (lParam >> 16) & 0xFFFF;
            // These locals shadow the fields, and the comparison below uses this.key and
            // this.modifier. For CTRL+F5, lParam is (0x74 << 16) | 0x0002.
            int modifier = lParam & 0xFFFF;

            if (key == this.key && modifier == this.modifier)
            {
                return true;
            }

            return false;
        }
        public int GetKey()
        {
            return this.key;
        }

        public int GetModifier()
        {
            return this.modifier;
        }

        public int GetJoystickButton()
        {
            return this.joystickButton;
        }

        public int GetJoystickPovControl()
        {
            return this.joystickPovControl;
        }

        public int GetJoystickPovDirection()
        {
            return this.joystickPovDirection;
        }

        public System.Guid GetJoystickGuid()
        {
            return this.joystickGuid;
        }

        public GlobalHotkey Clone()
        {
            // The copy gets no window handle, no Clear snapshot and no attachedEvent. The
            // constructor receives Keys.None, and key is set through the initializer, which can
            // write the private field from inside the class.
            return new GlobalHotkey(this.hkaction, this.Action, this.modifier, Keys.None, this.repeat, this.joystickGuid, this.joystickName, this.joystickButton, this.joystickPovControl, this.joystickPovDirection, this.isSimKey, null) { key = this.key };
        }

        public bool AssignmentEquals(GlobalHotkey other)
        {
            // Compares by this object's kind of assignment: button and device guid, or POV
            // control, direction and guid, or modifier and key. isSimKey and repeat are not
            // compared.
            if (this.joystickButton >= 0)
            {
                if (this.joystickButton == other.joystickButton &&
                    this.joystickGuid.Equals(other.joystickGuid))
                    return true;
            }
            else if (this.joystickPovControl >= 0)
            {
                if (this.joystickPovControl == other.joystickPovControl &&
                    this.joystickPovDirection == other.joystickPovDirection &&
                    this.joystickGuid.Equals(other.joystickGuid))
                    return true;
            }
            else
            {
                if (this.modifier == other.modifier && this.key == other.key)
                    return true;
            }
            return false;
        }
    }
}
