/*
 * Holds one hotkey binding as plain public fields, and GetHotkey turns it back into a live
 * GlobalHotkey tied to a form. Clear removes the keyboard and joystick binding but keeps the
 * action, label, repeat count and joystick name. HotkeyDatabase wraps the stored bindings under
 * one field.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ValvaRio
{
    // This class is the serialized format of the GlobalHotkey class.
    public class HotkeyConfig
    {
        public string Label;
        public HOTKEY_ACTION action;
        public int modifier;
        public System.Windows.Forms.Keys key;
        public int repeat;
        public Guid joystickGuid;
        public string joystickName;
        public bool isSimKey;
        /// <summary>
        /// A value of -1 means that no joystick button or POV is bound, so a plain keyboard binding
        /// keeps these defaults.
        /// </summary>
        public int joystickButton = -1;
        public int joystickPovControl = -1;
        public int joystickPovDirection = -1;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; the field initializers still
        /// apply here.
        /// </summary>
        public HotkeyConfig()
        {
        }
        public HotkeyConfig(HOTKEY_ACTION action, string label, int modifier, Keys key, 
                            int repeat, Guid joystickGuid, string joystickName,
                            int joystickButton, int joystickPovControl, int joystickPovDirection,
                            bool isSimKey)
        {
            this.action = action;
            this.Label = label;
            this.modifier = modifier;
            this.key = key;
            this.repeat = repeat;
            this.joystickGuid = joystickGuid;
            this.joystickName = joystickName;
            this.joystickButton = joystickButton;
            this.joystickPovControl = joystickPovControl;
            this.joystickPovDirection = joystickPovDirection;
            this.isSimKey = isSimKey;
        }
        /// <summary>
        /// Resets to the same empty state the constructor defaults give: no modifier, Keys.None, an
        /// empty Guid and -1 for all joystick fields.
        /// </summary>
        public void Clear()
        {
            this.isSimKey = false;
            this.modifier = 0;
            this.key = System.Windows.Forms.Keys.None;
            this.joystickGuid = Guid.Empty;
            this.joystickButton = -1;
            this.joystickPovControl = -1;
            this.joystickPovDirection = -1;
        }

        // Deserialization
        public GlobalHotkey GetHotkey(Form form) {
            // The form is not stored here; each call creates a new GlobalHotkey for the given
            // form.
            return new GlobalHotkey(action, Label, modifier, key, repeat, joystickGuid, joystickName, 
                                    joystickButton, joystickPovControl, joystickPovDirection,
                                    isSimKey, form);
        }
    }

    public class HotkeyDatabase
    {
        public AircraftHotkeys globalHotkeys;
    }
}
