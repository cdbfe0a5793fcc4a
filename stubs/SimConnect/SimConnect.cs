// Stand-in for Prepar3D's SimConnect client. Prepar3D is a host program and is not rebuilt:
// this class plays a small simulated world read from the text file that the environment
// variable SIMCONNECT_WORLD names, with just the members that ValvaRio calls.
//
// World file: an object starts with a line "[id]" (the first object is the user's tug), then
// "SIMULATION VARIABLE=value" lines (PLANE LATITUDE=47.4, PLANE HEADING DEGREES TRUE=3.14 in
// radians, ATC ID=DLH4TX, ...). The file is read again when it changes; deleting it ends the
// session. Keys: every line appended to the file beside it with the ending .keys (for example
// "Shift+VK_NUMPAD5") is a key press. What the simulator would show is printed to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;

namespace LockheedMartin.Prepar3D.SimConnect
{
    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;
        public const uint SIMCONNECT_UNUSED = 0xFFFFFFFF;
        public const uint SIMCONNECT_GROUP_PRIORITY_HIGHEST_MASKABLE = 10000000;
        public const uint SIMCONNECT_STATE_ON = 1;

        public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
        public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
        public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
        public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
        public delegate void RecvSimobjectDataBytypeEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data);
        public delegate void RecvEventEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT data);
        public delegate void RecvAssignedObjectIdEventHandler(SimConnect sender, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID data);
        public delegate void RecvWaypointListEventHandler(SimConnect sender, SIMCONNECT_RECV_WAYPOINT_LIST data);

        public event RecvOpenEventHandler OnRecvOpen;
        public event RecvQuitEventHandler OnRecvQuit;
        public event RecvExceptionEventHandler OnRecvException;
        public event RecvSimobjectDataEventHandler OnRecvSimobjectData;
        public event RecvSimobjectDataBytypeEventHandler OnRecvSimobjectDataBytype;
        public event RecvEventEventHandler OnRecvEvent;
        public event RecvAssignedObjectIdEventHandler OnRecvAssignedObjectId;
        public event RecvWaypointListEventHandler OnRecvWaypointList;

        class Request { public int define; public uint objectId; public SIMCONNECT_PERIOD period; public DateTime last; public bool pending; }

        readonly object sync = new object();
        readonly string worldFile, keysFile;
        readonly IntPtr hWnd;
        readonly uint userMessage;
        readonly Queue<Action> messages = new Queue<Action>();
        readonly Dictionary<uint, Dictionary<string, string>> objects = new Dictionary<uint, Dictionary<string, string>>();
        readonly HashSet<uint> created = new HashSet<uint>();
        readonly Dictionary<int, List<string>> definitions = new Dictionary<int, List<string>>();
        readonly Dictionary<int, Type> structs = new Dictionary<int, Type>();
        readonly Dictionary<int, Request> requests = new Dictionary<int, Request>();
        readonly Dictionary<string, int[]> inputs = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<int, bool> groupOn = new Dictionary<int, bool>();
        uint userId, nextId = 1000;
        DateTime worldWritten;
        long worldLength;
        int keysRead;
        Timer frames;

        /// <summary>
        /// szName, hEventHandle and ConfigIndex are ignored. Messages are announced only by posting
        /// UserEventWin32 to hWnd, whereas SimConnect can also signal the event handle.
        /// </summary>
        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
        {
            worldFile = Environment.GetEnvironmentVariable("SIMCONNECT_WORLD");
            if (string.IsNullOrEmpty(worldFile) || !File.Exists(worldFile))
                throw new COMException("No simulator is running", unchecked((int)0x80004005));
            keysFile = Path.ChangeExtension(worldFile, ".keys");
            keysRead = File.Exists(keysFile) ? File.ReadAllLines(keysFile).Length : 0;
            this.hWnd = hWnd;
            userMessage = UserEventWin32;
            ReadWorld();
            Queue(() => OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN()));
            frames = new Timer(Frame, null, 0, 33);
        }

        void ReadWorld()
        {
            var info = new FileInfo(worldFile);
            worldWritten = info.LastWriteTimeUtc;
            worldLength = info.Length;
            foreach (uint id in objects.Keys.Except(created).ToList())
                objects.Remove(id);
            Dictionary<string, string> vars = null;
            userId = 0;
            foreach (string raw in File.ReadAllLines(worldFile))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    uint id = uint.Parse(line.Substring(1, line.Length - 2));
                    objects[id] = vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    if (userId == 0)
                        userId = id;
                }
                else if (vars != null && line.Contains("=") && !line.StartsWith("#"))
                {
                    int eq = line.IndexOf('=');
                    vars[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        void Frame(object state)
        {
            lock (sync)
            {
                if (frames == null)
                    return;
                if (!File.Exists(worldFile))
                {
                    frames.Dispose();
                    frames = null;
                    Queue(() => OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV()));
                }
                else
                    Tick();
                if (messages.Count == 0)
                    return;
            }
            Post();
        }

        void Tick()
        {
            try
            {
                var info = new FileInfo(worldFile);
                if (info.LastWriteTimeUtc != worldWritten || info.Length != worldLength)
                    ReadWorld();
                if (File.Exists(keysFile))
                {
                    string[] keys = File.ReadAllLines(keysFile);
                    for (; keysRead < keys.Length; keysRead++)
                        Press(keys[keysRead].Trim());
                }
            }
            catch (IOException) { }
            DateTime now = DateTime.Now;
            foreach (var r in requests)
            {
                bool due = r.Value.period == SIMCONNECT_PERIOD.VISUAL_FRAME
                    || (r.Value.period == SIMCONNECT_PERIOD.SECOND && (now - r.Value.last).TotalSeconds >= 1);
                if (due && !r.Value.pending)
                    SendData(r.Key, r.Value);
            }
        }

        void Press(string definition)
        {
            int[] input;
            bool on;
            if (inputs.TryGetValue(definition, out input) && groupOn.TryGetValue(input[0], out on) && on)
                Queue(() => OnRecvEvent?.Invoke(this, new SIMCONNECT_RECV_EVENT { uEventID = (uint)input[1] }));
        }

        void Queue(Action message)
        {
            lock (sync)
                messages.Enqueue(message);
        }

        static MethodInfo postMessage;
        void Post()
        {
            // Windows Forms under Mono delivers a posted message through XplatUI.
            if (postMessage == null)
            {
                Assembly forms = Assembly.Load("System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
                Type msg = forms.GetType("System.Windows.Forms.Msg");
                postMessage = forms.GetType("System.Windows.Forms.XplatUI").GetMethod("PostMessage", BindingFlags.NonPublic | BindingFlags.Static,
                    null, new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null);
            }
            postMessage.Invoke(null, new object[] { hWnd, Enum.ToObject(postMessage.GetParameters()[1].ParameterType, (int)userMessage), IntPtr.Zero, IntPtr.Zero });
        }

        /// <summary>
        /// Raises the events of the messages queued so far, in order.
        /// </summary>
        public void ReceiveMessage()
        {
            Action message;
            while (true)
            {
                lock (sync)
                {
                    if (messages.Count == 0)
                        return;
                    message = messages.Dequeue();
                }
                message();
            }
        }

        /// <summary>
        /// Only stops the frame timer and drops queued messages; there is no connection to close.
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                if (frames != null)
                    frames.Dispose();
                frames = null;
                messages.Clear();
            }
        }

        static int Id(Enum e) { return Convert.ToInt32(e); }

        Dictionary<string, string> Object(uint objectId)
        {
            Dictionary<string, string> vars;
            objects.TryGetValue(objectId == SIMCONNECT_OBJECT_ID_USER ? userId : objectId, out vars);
            return vars;
        }

        object Fill(int define, Dictionary<string, string> vars)
        {
            Type type = structs[define];
            object data = Activator.CreateInstance(type);
            FieldInfo[] fields = type.GetFields();
            List<string> names = definitions[define];
            for (int i = 0; i < fields.Length && i < names.Count; i++)
            {
                string value;
                vars.TryGetValue(names[i], out value);
                if (fields[i].FieldType == typeof(string))
                    fields[i].SetValue(data, value ?? "");
                else if (fields[i].FieldType.IsPrimitive)
                    fields[i].SetValue(data, Convert.ChangeType(value == null ? 0 : double.Parse(value, CultureInfo.InvariantCulture), fields[i].FieldType));
            }
            return data;
        }

        void SendData(int requestId, Request r)
        {
            var vars = Object(r.objectId);
            if (vars == null)
                return;
            var data = new SIMCONNECT_RECV_SIMOBJECT_DATA { dwRequestID = (uint)requestId, dwObjectID = r.objectId, dwData = new[] { Fill(r.define, vars) } };
            r.last = DateTime.Now;
            r.pending = true;
            Queue(() => { r.pending = false; OnRecvSimobjectData?.Invoke(this, data); });
        }

        static void Print(string what, params object[] args)
        {
            Console.WriteLine("SimConnect: " + what + " " + string.Join(" ", args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture))));
        }

        /// <summary>
        /// These three have no effect here, unlike SimConnect. Only input events bound by
        /// MapInputEventToClientEvent reach OnRecvEvent, and only while their group is on.
        /// </summary>
        public void MapClientEventToSimEvent(Enum EventID, string EventName) { }
        public void AddClientEventToNotificationGroup(Enum GroupID, Enum EventID, bool bMaskable) { }
        public void SetInputGroupPriority(Enum GroupID, uint uPriority) { }

        public void SetInputGroupState(Enum GroupID, uint dwState)
        {
            lock (sync)
                groupOn[Id(GroupID)] = dwState == SIMCONNECT_STATE_ON;
        }

        /// <summary>
        /// Up events and both values are ignored, so a key press raises only the down event. Each
        /// definition string keeps one binding, and mapping it again, even for another group,
        /// replaces the earlier one.
        /// </summary>
        public void MapInputEventToClientEvent(Enum GroupID, string szInputDefinition, Enum DownEventID, uint DownValue, Enum UpEventID, uint UpValue, bool bMaskable)
        {
            lock (sync)
                inputs[szInputDefinition] = new[] { Id(GroupID), Id(DownEventID) };
        }

        public void RemoveInputEvent(Enum GroupID, string szInputDefinition)
        {
            int[] input;
            lock (sync)
                if (inputs.TryGetValue(szInputDefinition, out input) && input[0] == Id(GroupID))
                    inputs.Remove(szInputDefinition);
        }

        /// <summary>
        /// Units, data type, epsilon and DatumID are ignored. Each field gets the world file's
        /// value as written, with none of SimConnect's unit conversion.
        /// </summary>
        public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
        {
            lock (sync)
            {
                if (!definitions.ContainsKey(Id(DefineID)))
                    definitions[Id(DefineID)] = new List<string>();
                definitions[Id(DefineID)].Add(DatumName);
            }
        }

        public void RegisterDataDefineStruct<T>(Enum dwID)
        {
            lock (sync)
                structs[Id(dwID)] = typeof(T);
        }

        /// <summary>
        /// Flags, origin, interval and limit are ignored. Periods other than ONCE, NEVER,
        /// VISUAL_FRAME and SECOND are stored but never sent, so SIM_FRAME gives no data here.
        /// </summary>
        public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period, uint Flags, uint origin, uint interval, uint limit)
        {
            lock (sync)
            {
                requests.Remove(Id(RequestID));
                var r = new Request { define = Id(DefineID), objectId = ObjectID, period = Period };
                if (Period == SIMCONNECT_PERIOD.ONCE)
                    SendData(Id(RequestID), r);
                else if (Period != SIMCONNECT_PERIOD.NEVER)
                    requests[Id(RequestID)] = r;
            }
        }

        /// <summary>
        /// The object type is ignored, unlike SimConnect, which filters by it. Every world-file
        /// object within the radius is reported, the user's included; objects made by the AI calls
        /// never are.
        /// </summary>
        public void RequestDataOnSimObjectType(Enum RequestID, Enum DefineID, uint dwRadiusMeters, SIMCONNECT_SIMOBJECT_TYPE type)
        {
            lock (sync)
            {
                var user = Object(SIMCONNECT_OBJECT_ID_USER);
                foreach (var o in objects.Where(o => !created.Contains(o.Key)).ToList())
                {
                    if (Metres(user, o.Value) > dwRadiusMeters)
                        continue;
                    var data = new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE { dwRequestID = (uint)Id(RequestID), dwObjectID = o.Key, dwData = new[] { Fill(Id(DefineID), o.Value) } };
                    Queue(() => OnRecvSimobjectDataBytype?.Invoke(this, data));
                }
            }
        }

        static double Number(Dictionary<string, string> vars, string name)
        {
            string value;
            return vars.TryGetValue(name, out value) ? double.Parse(value, CultureInfo.InvariantCulture) : 0;
        }

        static double Metres(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            double rad = Math.PI / 180, lat1 = Number(a, "PLANE LATITUDE") * rad, lat2 = Number(b, "PLANE LATITUDE") * rad;
            double dLat = lat2 - lat1, dLon = (Number(b, "PLANE LONGITUDE") - Number(a, "PLANE LONGITUDE")) * rad;
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * 6371000 * Math.Asin(Math.Sqrt(h));
        }

        /// <summary>
        /// Flags are ignored. The values overwrite the object's variables and are printed; for an
        /// object not in the world, nothing is stored, but the print still happens.
        /// </summary>
        public void SetDataOnSimObject(Enum DefineID, uint ObjectID, SIMCONNECT_DATA_SET_FLAG Flags, object pDataSet)
        {
            lock (sync)
            {
                var vars = Object(ObjectID);
                List<string> names = definitions[Id(DefineID)];
                FieldInfo[] fields = pDataSet.GetType().GetFields();
                var set = new List<string>();
                for (int i = 0; vars != null && i < fields.Length && i < names.Count; i++)
                {
                    vars[names[i]] = Convert.ToString(fields[i].GetValue(pDataSet), CultureInfo.InvariantCulture);
                    set.Add(names[i] + "=" + vars[names[i]]);
                }
                Print("SetDataOnSimObject", ObjectID, string.Join(", ", set));
            }
        }

        uint Create(string title, double latitude, double longitude, Enum RequestID)
        {
            uint id = nextId++;
            objects[id] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "TITLE", title },
                { "PLANE LATITUDE", latitude.ToString(CultureInfo.InvariantCulture) },
                { "PLANE LONGITUDE", longitude.ToString(CultureInfo.InvariantCulture) }
            };
            created.Add(id);
            var data = new SIMCONNECT_RECV_ASSIGNED_OBJECT_ID { dwRequestID = (uint)Id(RequestID), dwObjectID = id };
            Queue(() => OnRecvAssignedObjectId?.Invoke(this, data));
            return id;
        }

        /// <summary>
        /// Creates a new object at the target's latitude and longitude. The offsets and angles are
        /// ignored, and the object does not follow the target afterwards.
        /// </summary>
        public void AttachObjectToSimObject(uint ObjectID, SIMCONNECT_DATA_XYZ offsetTo, SIMCONNECT_DATA_PBH anglesTo, string szContainerTitle, SIMCONNECT_DATA_XYZ offsetFrom, SIMCONNECT_DATA_PBH anglesFrom, Enum RequestID)
        {
            lock (sync)
            {
                var target = Object(ObjectID) ?? new Dictionary<string, string>();
                Print("AttachObjectToSimObject", ObjectID, szContainerTitle, "->", Create(szContainerTitle, Number(target, "PLANE LATITUDE"), Number(target, "PLANE LONGITUDE"), RequestID));
            }
        }

        /// <summary>
        /// Only the latitude and longitude of InitPos are kept.
        /// </summary>
        public void AICreateSimulatedObject(string szContainerTitle, SIMCONNECT_DATA_INITPOSITION InitPos, Enum RequestID)
        {
            lock (sync)
                Print("AICreateSimulatedObject", szContainerTitle, "->", Create(szContainerTitle, InitPos.Latitude, InitPos.Longitude, RequestID));
        }

        /// <summary>
        /// Only objects made by Create are removed; an id from the world file stays.
        /// </summary>
        public void AIRemoveObject(uint ObjectID, Enum RequestID)
        {
            lock (sync)
            {
                if (created.Remove(ObjectID))
                    objects.Remove(ObjectID);
            }
            Print("AIRemoveObject", ObjectID);
        }

        /// <summary>
        /// Only checks that the file loads as XML and follows no plan. A failure queues
        /// LOAD_FLIGHTPLAN_FAILED.
        /// </summary>
        public void AISetAircraftFlightPlan(uint ObjectID, string szFlightPlanPath, Enum RequestID)
        {
            try
            {
                new XmlDocument().Load(szFlightPlanPath);
                Print("AISetAircraftFlightPlan", ObjectID, szFlightPlanPath, "accepted");
            }
            catch (Exception)
            {
                Print("AISetAircraftFlightPlan", ObjectID, szFlightPlanPath, "failed");
                var data = new SIMCONNECT_RECV_EXCEPTION { dwException = (uint)SIMCONNECT_EXCEPTION.LOAD_FLIGHTPLAN_FAILED };
                Queue(() => OnRecvException?.Invoke(this, data));
            }
        }

        /// <summary>
        /// Text, views, camera windows, effects, vehicle changes, AI release and menu removal are
        /// only printed, not carried out.
        /// </summary>
        public void Text(SIMCONNECT_TEXT_TYPE type, float fTimeSeconds, Enum EventID, string pDataSet) { Print("Text", type, pDataSet.Replace("\n", " | ")); }
        public void OpenView(string szViewName, string szTitle) { Print("OpenView", szViewName); }
        public void CloseView(string szViewName) { Print("CloseView", szViewName); }
        public void SetCameraWindowPosition(string szViewName, uint uX, uint uY) { Print("SetCameraWindowPosition", szViewName, uX, uY); }
        public void SetCameraWindowSize(string szViewName, uint uWidth, uint uHeight) { Print("SetCameraWindowSize", szViewName, uWidth, uHeight); }
        public void CreateEffect(string szEffectName, SIMCONNECT_DATA_LATLONALT location, SIMCONNECT_DATA_XYZ offset, bool bAttachToObject, uint ObjectID, Enum RequestID, uint flags) { Print("CreateEffect", szEffectName, ObjectID); }
        public void ChangeVehicle(string szTitle) { Print("ChangeVehicle", szTitle); }
        public void AIReleaseControl(uint ObjectID, Enum RequestID) { Print("AIReleaseControl", ObjectID); }
        public void MenuDeleteSubItem(Enum MenuID, Enum SubMenuEventID) { Print("MenuDeleteSubItem", MenuID, SubMenuEventID); }
        public void AttachSimObjectToSimObject(uint ObjectID, SIMCONNECT_DATA_XYZ offsetTo, SIMCONNECT_DATA_PBH anglesTo, uint OtherObjectID, SIMCONNECT_DATA_XYZ offsetFrom, SIMCONNECT_DATA_PBH anglesFrom)
        {
            Print("AttachSimObjectToSimObject", ObjectID, OtherObjectID, "offset", offsetTo.x, offsetTo.y, offsetTo.z);
        }
        public void ReleaseSimObjectFromSimObject(uint ObjectID, uint OtherObjectID) { Print("ReleaseSimObjectFromSimObject", ObjectID, OtherObjectID); }
    }
}
