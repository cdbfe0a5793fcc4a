/*
 * Holds a DirectInput joystick with its hotkey and last polled state, and finds buttons that were
 * just pressed by comparing each new state with the stored one.
 */
using SharpDX.DirectInput;
using System.Collections.Generic;

namespace ValvaRio
{
    public class ActiveJoystick
    {
        public Joystick joystick;
        public GlobalHotkey ghk;
        public JoystickState joyState;
        public int activeButton;
        public int activePov;

        public ActiveJoystick(Joystick joy, GlobalHotkey ghk)
        {
            joystick = joy;
            this.ghk = ghk;
            this.activeButton = -1;
            this.activePov = -1;
        }

        // note -- this function sets joyState once done !!!
        public List<int> GetChangedButtons(JoystickState newState)
        {
            List<int> rval = new List<int>();
            for (int idx = 0; idx < newState.Buttons.Length; ++idx)
            {
                // On the first call joyState is null, so every held button is reported; after that
                // a held button counts only on the poll where it changes from released.
                if (newState.Buttons[idx] == true &&
                    (this.joyState == null || newState.Buttons[idx] != joyState.Buttons[idx]))
                    rval.Add(idx);
            }
            joyState = newState;
            return rval;
        }
    }
}
