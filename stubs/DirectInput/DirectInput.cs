// Stand-in for SharpDX.DirectInput. DirectInput is a Windows device API, so the joysticks here
// are virtual: the text file that the environment variable DIRECTINPUT_JOYSTICKS names holds one
// joystick a line, "name|instance guid|number of hats|pressed buttons|hat values", the last two
// comma separated (for example "Pad|6f1d2b61-d5a0-11cf-bfc7-444553540000|1|0,3|9000"). A hat
// value of -1 is centred. The file is read again on every GetCurrentState.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SharpDX.DirectInput
{
    public enum DeviceType { Mouse, Keyboard, Joystick }

    public enum DeviceEnumerationFlags { AttachedOnly }

    public class DeviceInstance
    {
        public Guid InstanceGuid;
        public string InstanceName;
        public int Hats;
        public int Index;
    }

    public class DirectInput
    {
        internal static List<string[]> Lines()
        {
            string file = Environment.GetEnvironmentVariable("DIRECTINPUT_JOYSTICKS");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return new List<string[]>();
            return File.ReadAllLines(file).Where(l => l.Trim().Length > 0).Select(l => (l + "||||").Split('|')).ToList();
        }

        /// <summary>
        /// Only Joystick yields devices here and the flags are ignored, whereas DirectInput also
        /// enumerates mice and keyboards.
        /// </summary>
        public IList<DeviceInstance> GetDevices(DeviceType deviceType, DeviceEnumerationFlags flags)
        {
            if (deviceType != DeviceType.Joystick)
                return new List<DeviceInstance>();
            return Lines().Select((f, i) => new DeviceInstance { InstanceName = f[0], InstanceGuid = new Guid(f[1]), Hats = int.Parse(f[2]), Index = i }).ToList();
        }
    }

    public class Capabilities { public int PovCount; }
    public class DeviceProperties { public int JoystickId; }

    public class JoystickState
    {
        public bool[] Buttons = new bool[128];
        public int[] PointOfViewControllers = { -1, -1, -1, -1 };
    }

    public class Joystick
    {
        public Capabilities Capabilities = new Capabilities();
        public DeviceProperties Properties = new DeviceProperties();
        public DeviceInstance Information;

        public Joystick(DirectInput directInput, Guid instanceGuid)
        {
            Information = directInput.GetDevices(DeviceType.Joystick, DeviceEnumerationFlags.AttachedOnly).First(d => d.InstanceGuid == instanceGuid);
            Capabilities.PovCount = Information.Hats;
            Properties.JoystickId = Information.Index;
        }

        /// <summary>
        /// Does nothing here, whereas DirectInput must acquire a device before its state can be
        /// read.
        /// </summary>
        public void Acquire() { }

        public void GetCurrentState(ref JoystickState state)
        {
            state = new JoystickState();
            string[] fields = DirectInput.Lines().FirstOrDefault(f => new Guid(f[1]) == Information.InstanceGuid);
            if (fields == null)
                return;
            foreach (string b in fields[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                state.Buttons[int.Parse(b)] = true;
            string[] hats = fields[4].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < hats.Length && i < state.PointOfViewControllers.Length; i++)
                state.PointOfViewControllers[i] = int.Parse(hats[i]);
        }
    }
}
