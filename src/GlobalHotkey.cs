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
        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);
        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        KeysConverter converter = new KeysConverter();
        /// <summary>
        /// hkaction also serves as the registration id with Windows, so each action can hold only
        /// one hotkey.
        /// </summary>
        public HOTKEY_ACTION hkaction;
        public string Action { get; set; }
        private int modifier;
        private int key;
        private int repeat;
        private IntPtr hWnd;
        private int id;
        // new stuff for joystick support
        private System.Guid joystickGuid;
        private string joystickName;
        private int joystickButton;
        private int joystickPovControl;
        private int joystickPovDirection;
        /// <summary>
        /// The old* fields keep the assignment as it was before Clear, so that Reset can restore
        /// it.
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
        public MainDialog.INPUT_EVENTS attachedEvent;

        public GlobalHotkey(HOTKEY_ACTION action, string label, int modifier, Keys key, int repeat, System.Guid joyGuid, string joyName, int joyButton, int joyPovControl, int joyPovDirection, bool isSimKey, Form form)
        {
            this.hkaction = action;
            this.Action = label;
            this.modifier = modifier;
            this.key = (int)key;
            this.repeat = repeat;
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
            return new HotkeyConfig(hkaction, Action, modifier, (Keys)key, repeat, joystickGuid, joystickName, joystickButton, joystickPovControl, joystickPovDirection, isSimKey);
        }

        public void SetModifier(int modifier)
        {
            // Setting a keyboard key drops any joystick button or POV assignment.
            if (IsJoystickButton())
            {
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

        /// <summary>
        /// Saves the current assignment for Reset, then unregisters while the old key is still set,
        /// since Unregister needs it.
        /// </summary>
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
            if (joystickButton >= 0 || (joystickPovDirection >= 0 && joystickPovControl >= 0))
                return true;
            return false;
        }

        public void Reset()
        {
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
                    case 0:
                        mod = ""; break;
                    case 2:
                        mod = "CTRL "; break;
                    case 1:
                        mod = "ALT "; break;
                    case 4:
                        mod = "SHIFT "; break;
                    case 8:
                        mod = "WIN "; break;
                    case 6:
                        mod = "SHIFT CTRL "; break;
                    case 5:
                        mod = "SHIFT ALT "; break;
                    case 12:
                        mod = "SHIFT WIN "; break;
                    case 3:
                        mod = "CTRL ALT "; break;
                    case 9:
                        mod = "ALT WIN "; break;
                    case 10:
                        mod = "CTRL WIN "; break;
                    default:
                        break;
                }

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
            // Any earlier registration is removed first, so calling this again does not leave the
            // old one in place.
            this.Unregister();

            if (isSimKey)
            {
                SimConnect simconnect = MainDialog.Instance.simconnect;
                // if this is a keypress that should be tied into P3D, let that happen as opposed to registering the hotkey with windows
                if (simconnect != null)
                {
                    // Each registration uses up a fresh client event id from the shared counter;
                    // ids are never given back.
                    attachedEvent = MainDialog.Instance.currentHotKeyEvent++;
                    // Map the P3D keybinding the user asked for
                    simconnect.MapClientEventToSimEvent(attachedEvent, "");
                    // The input definition string must use SimConnect key names, as built by
                    // getSzInputDefinition.
                    simconnect.MapInputEventToClientEvent(MainDialog.INPUT_GROUPS.HOTKEY_GROUP, this.getSzInputDefinition(), attachedEvent, (uint)1, MainDialog.INPUT_EVENTS.NOOP, (uint)1, true);
                    simconnect.AddClientEventToNotificationGroup(MainDialog.INPUT_GROUPS.HOTKEY_GROUP, attachedEvent, true);
                    simconnect.SetInputGroupState(MainDialog.INPUT_GROUPS.HOTKEY_GROUP, (uint)1);
                    simconnect.SetInputGroupPriority(MainDialog.INPUT_GROUPS.HOTKEY_GROUP, (uint)SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST_MASKABLE);
                    return true;
                }

            }
            else
            {
                // The repeat flag is combined with the modifier by XOR; NOREPEAT is 0x4000, so the
                // modifier bits are not changed.
                if (RegisterHotKey(this.hWnd, id, (this.modifier ^ this.repeat), this.key))
                {
                    return true;
                }
            }
            // A sim key while SimConnect is not connected is not registered and returns false.
            return false;
        }

        // Is repeating enabled?
        public bool Repeat()
        {
            return (this.repeat == 0);
        }

        public void Unregister()
        {
            if (isSimKey)
            {
                SimConnect simconnect = MainDialog.Instance.simconnect;
                if (simconnect != null)
                    simconnect.RemoveInputEvent(MainDialog.INPUT_GROUPS.HOTKEY_GROUP, this.getSzInputDefinition());
            }
            // Always called, even for sim keys; unregistering an id that was never registered
            // simply fails.
            UnregisterHotKey(this.hWnd, this.id);
        }

        /// <summary>
        /// Builds a SimConnect input string such as "Ctrl+Shift+VK_NUMPAD5"; the Win key is sent as
        /// VK_LWIN.
        /// </summary>
        public string getSzInputDefinition()
        {
            string rval = "";
            switch (this.modifier)
            {
                case 0x0001:
                    rval += "Alt"; break;
                case 0x0002:
                    rval += "Ctrl"; break;
                case 0x0003:
                    rval += "Alt+Ctrl"; break;
                case 0x0004:
                    rval += "Shift"; break;
                case 0x0005:
                    rval += "Alt+Shift"; break;
                case 0x0006:
                    rval += "Ctrl+Shift"; break;
                case 0x0008:
                    rval += "VK_LWIN"; break;
                case 0x0009:
                    rval += "Alt+VK_LWIN"; break;
                case 0x000A:
                    rval += "Ctrl+VK_LWIN"; break;
                case 0x000C:
                    rval += "Shift+VK_LWIN"; break;
                default:
                    break;
            }

            String str;
            str = converter.ConvertToString((Keys)this.key);
            // Keys whose KeysConverter names SimConnect would not accept are renamed.
            switch (this.key)
            {
                case 0x0D: str = "Enter"; break;
                case 0x08: str = "Backspace"; break;
                case 0x09: str = "Tab"; break;
                case 0x20: str = "Space"; break;
                case 0x60: str = "VK_NUMPAD0"; break;
                case 0x61: str = "VK_NUMPAD1"; break;
                case 0x62: str = "VK_NUMPAD2"; break;
                case 0x63: str = "VK_NUMPAD3"; break;
                case 0x64: str = "VK_NUMPAD4"; break;
                case 0x65: str = "VK_NUMPAD5"; break;
                case 0x66: str = "VK_NUMPAD6"; break;
                case 0x67: str = "VK_NUMPAD7"; break;
                case 0x68: str = "VK_NUMPAD8"; break;
                case 0x69: str = "VK_NUMPAD9"; break;
                case 188: str = "VK_COMMA"; break;
                case 190: str = "VK_PERIOD"; break;
                case 189: str = "VK_MINUS"; break;
                case 187: str = "VK_PLUS"; break;
                case 226: str = "VK_BACKSLASH"; break;
                case 107: str = "VK_ADD"; break;
                case 109: str = "VK_SUBTRACT"; break;
                case 111: str = "VK_DIVIDE"; break;
                case 106: str = "VK_MULTIPLY"; break;
                case 108: str = "VK_SEPARATOR"; break;
                default:
                    break;
            }
            rval += (rval.Length > 0 ? "+" : "") + str;
            return rval;
        }

        public override int GetHashCode()
        {
            return this.modifier ^ this.repeat ^ this.key ^ ((int)this.hWnd);
        }

        public bool IsPressed(int lParam)
        {
            // WM_HOTKEY lParam holds the modifiers in the low word and the virtual key in the high
            // word; m and k are named the other way round, and the comparison matches that.
            int m = (int)((lParam >> 16) & 0xFFFF);
            int k = (int)(lParam & 0xFFFF);

            if (m == this.key && k == this.modifier)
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
            // Key is passed afterwards because the constructor casts from Keys; a null form leaves
            // hWnd zero, so the clone is not tied to a window.
            return new GlobalHotkey(this.hkaction, this.Action, this.modifier, Keys.None, this.repeat, this.joystickGuid, this.joystickName, this.joystickButton, this.joystickPovControl, this.joystickPovDirection, this.isSimKey, null) { key = this.key };
        }

        /// <summary>
        /// Compares by the kind of input this hotkey uses: joystick button, then POV, then
        /// keyboard; the sim key flag and repeat are not compared.
        /// </summary>
        public bool AssignmentEquals(GlobalHotkey other)
        {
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
