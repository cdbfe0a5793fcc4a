/*
 * Runs a form that links to the simulator through SimConnect and lets the user's tug push back an
 * AI aircraft. A two-second timer retries the connection. Once it is open, data definitions are
 * registered and the user aircraft is read every visual frame, and that handler drives OP_STATE
 * from selection through tow-bar placement, hookup, pushback and wave-off. SimConnect events,
 * global hotkeys, polled joystick buttons and list-box double-clicks all end in
 * simconnect_OnRecvEvent. During pushback a second data loop steers and moves the chosen aircraft
 * from the tug's motion. Handlers run on the UI thread, since SimConnect messages are pumped
 * through DefWndProc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Ports;
using System.Xml.Serialization;
using System.Data.SQLite;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using SharpDX.DirectInput;

using LockheedMartin.Prepar3D.SimConnect;

using ValvaRio.Database;
using ValvaRio.Bgl;
using ValvaRio.Properties;

namespace ValvaRio
{
    /// <summary>
    /// The only form of the program. Its constructor is private, so it is reached through Instance.
    /// It owns the SimConnect session, the pushback state and the hotkey and joystick wiring, and
    /// its callbacks share the fields below instead of passing data between them.
    /// </summary>
    public class MainDialog : Form
    {
        #region Singleton
        private static MainDialog instance;
        /// <summary>
        /// Builds the form on first access and returns the same object on every later read. That
        /// first access therefore also reads the profile and creates all controls.
        /// </summary>
        public static MainDialog Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MainDialog();
                }
                return instance;
            }
        }

        /// <summary>
        /// The profile XML is read before InitializeComponent. Everything that needs the window
        /// handle or a live SimConnect waits for the Load event and then the connection timer. The
        /// Random is seeded from DateTime.Now.Millisecond, so its seed lies between 0 and 999.
        /// </summary>
        private MainDialog()
        {
            profile.ReadXML();

            InitializeComponent();
            this.Text = "ValvaRio ("+Definitions.Instance.version + ") © 2020 MELBETRA-SI";
            FormClosing += new FormClosingEventHandler(MainDialog_FormClosing);
            Load += new EventHandler(MainDialog_Load);
            rnd = new Random(DateTime.Now.Millisecond);
        }
        #endregion
        /// <summary>
        /// Window message id handed to the SimConnect constructor. DefWndProc watches for it and
        /// calls ReceiveMessage, and that call is what raises every SimConnect handler in this
        /// class.
        /// </summary>
        private const int WM_USER_SIMCONNECT = 0x04A2;
        /// <summary>
        /// Null until connectionTimer_Tick connects, and null again after closeConnection or a quit
        /// message. closeConnection and DefWndProc test it before use.
        /// </summary>
        public SimConnect simconnect = null;
        /// <summary>
        /// Scratch copy of the current AI scan reply, overwritten for each aircraft that
        /// simconnect_OnRecvSimobjectDataBytype receives.
        /// </summary>
        aiDataStruct aiData;
        /// <summary>
        /// Current step of the pushback flow, read every frame in the USER_DATA_LOOP branch. It
        /// starts at NONE and becomes SELECT_AIRCRAFT once the connection is up.
        /// </summary>
        OP_STATE opState = OP_STATE.NONE;
        userDataStruct userData;
        double userPbOffsetX = 0;
        /// <summary>
        /// userPbOffsetY and userPbOffsetZ place the tow bar relative to the tug in
        /// AttachTowBarToTug and RepositionTowBarOnTug. userPbOffsetZ also sets how far ahead of
        /// the tug position userTowbarAttachPoint lies, and MENU_ATTACH_TO_TUG_NOW changes it at
        /// run time.
        /// </summary>
        double userPbOffsetY = 1;
        double userPbOffsetZ = 14.94;
        /// <summary>
        /// Tug position refreshed every frame. Its Heading is kept in degrees, while
        /// userData.heading stays in radians.
        /// </summary>
        GeoLocation userPosition = new GeoLocation(0, 0);
        /// <summary>
        /// Hitch point on the tug, recomputed each frame from userPosition. All connect, distance
        /// and angle checks measure from here.
        /// </summary>
        GeoLocation userTowbarAttachPoint = new GeoLocation(0, 0);
        /// <summary>
        /// Angle in radians of the tow bar swung on the tug during WAVE_OFF. RepositionTowBarOnTug
        /// accumulates it and holds it within ±1.5, and AttachTowBarToTug resets it to zero.
        /// </summary>
        double tugTowBarAngle = 0;
        Timer connectionTimer = new Timer();
        /// <summary>
        /// Latest PUSH_DATA_LOOP reply for currentPush, with etd already rewritten to seconds
        /// remaining. The status text of every state after selection is built from it.
        /// </summary>
        aiDataStruct pushData;
        /// <summary>
        /// Candidate aircraft keyed by SimConnect object id, filled and pruned by the once-a-second
        /// AI scan. pusaList is a sorted copy of it rebuilt every frame, and its order is what keys
        /// 1 to 0 index into.
        /// </summary>
        Dictionary<uint, PushedAircraft> availablePushes = new Dictionary<uint, PushedAircraft>();
        List<PushedAircraft> pusaList = new List<PushedAircraft>();
        int currentTime;
        /// <summary>
        /// Throttles the AI scan request to at most one per second while selecting.
        /// </summary>
        DateTime lastAiUpdate;
        /// <summary>
        /// Last time the status text was pushed to the list box and the sim message window. It is
        /// used to throttle those updates.
        /// </summary>
        DateTime lastDisplayUpdate;
        DateTime lastVelocityUpdate;
        Timer FPTimer = new Timer();
        /// <summary>
        /// Counts failed connection attempts. connectionTimer_Tick closes the form once it passes
        /// 300.
        /// </summary>
        int errorTimeout = 0;
        /// <summary>
        /// Aircraft being handled. While it is non-null the AI scan ignores every reply. After a
        /// cleared release it stays set until FPTimer hands over the flight plan.
        /// </summary>
        PushedAircraft currentPush = null;
        /// <summary>
        /// Flight plan built once per push from the from and to airports, if both are in the
        /// airport database. bRelease_Click writes it to file, and FPTimer assigns it.
        /// </summary>
        AiFlightPlan aifp = null;
        /// <summary>
        /// Plan already sent to the aircraft, kept with its object id so simconnect_OnRecvException
        /// can resend it when loading fails.
        /// </summary>
        AiFlightPlan errFp = null;
        /// <summary>
        /// One rudder value written to both RUDDER_PEDAL_STRUCT and RUDDER_STRUCT on the pushed
        /// aircraft to steer its nose wheel.
        /// </summary>
        setNoseWheelStruct pushNoseWheel;
        /// <summary>
        /// Ids of placement markers created by ShowMarkers, recorded in simconnect_OnRecvAssignedId
        /// so the next ShowMarkers call can remove them.
        /// </summary>
        List<uint> markerIds = new List<uint>();
        /// <summary>
        /// Set when the aircraft's traffic state reaches "push back 2". It switches the text to
        /// CLEARED TO PUSH and lets bRelease_Click start the flight-plan handover.
        /// </summary>
        bool pushReleased = false;
        /// <summary>
        /// Keeps AIReleaseControl from being sent again on every frame while the traffic state
        /// stays "pre taxi out". It is cleared when the push is released.
        /// </summary>
        bool aiStateLock = false;
        /// <summary>
        /// FPTimer ticks since release. The plan is sent on the tick that brings it above 15.
        /// </summary>
        int FpTimeout = 0;
        /// <summary>
        /// The four fps fields turn a per-second frame count into adjustFpsFactor, which scales
        /// per-frame speed changes so that acceleration does not depend on frame rate.
        /// </summary>
        DateTime lastFpsUpdate = DateTime.Now;
        double fpsCount = 1;
        double currentFps = 1;
        double adjustFpsFactor = 1;

        /// <summary>
        /// Time of the last squeak effect, so that squeaks play at most every 0.5 s.
        /// </summary>
        DateTime lastSqueak = DateTime.Now;
        Random rnd;

        /// <summary>
        /// SelectionWindowOpen decides whether keys 1 to 0 pick an aircraft in
        /// simconnect_OnRecvEvent. WarpWindowOpen decides whether keys 1 and 2 mean warp or drive,
        /// rather than moving the tow bar.
        /// </summary>
        bool SelectionWindowOpen = false;
        bool WarpWindowOpen = false;
        /// <summary>
        /// Object id of the tow bar, with 0 meaning no bar. RepositionTowBar, AttachTowBarToTug and
        /// RepositionTowBarOnTug return early on 0, and ReleaseTowBar sets it back to 0.
        /// </summary>
        uint attachedTowBarId = 0;
        /// <summary>
        /// Id of the object attached in the ANCHOR_AI branch of simconnect_OnRecvAssignedId.
        /// </summary>
        uint anchorId = 0;
        
        /// <summary>
        /// Both angles are in degrees and are set in the PUSH_DATA_LOOP branch during pushback.
        /// aircraftAngle is the bar's direction relative to the aircraft heading, and towBarAngle
        /// is relative to the tug heading. Pushback breaks off when either one exceeds 75.
        /// </summary>
        double aircraftAngle = 0;
        double towBarAngle = 0;
        /// <summary>
        /// userVelocityZ.velocity is never read back from the sim. Each frame adds a delta to the
        /// value this program last sent, so it carries the commanded tug speed from frame to frame.
        /// </summary>
        velocityStruct userVelocityZ;
        velocityStruct userVelocityY;
        velRotStruct pushVelocityZ;
        /// <summary>
        /// Heading in radians from the previous frame. The value −99 means no frame has been seen
        /// yet, so the first frame gets an angleChange of 0.
        /// </summary>
        double lastHeading = -99;
        /// <summary>
        /// Toggled by REVERSE_DIRECTION. It flips the sign of the pushback speed model and, outside
        /// pushback, drives the tug backwards with its own model.
        /// </summary>
        bool directionReversed = false;
#region Controls buttons
        /// <summary>
        /// Registered global hotkeys. UpdateHotkeys and AssignmentDlg_FormClosed rebuild the list
        /// from the profile, and DefWndProc and simconnect_OnRecvEvent match against it.
        /// </summary>
        public List<GlobalHotkey> hotkeys = new List<GlobalHotkey>();
        public INPUT_EVENTS currentHotKeyEvent = INPUT_EVENTS.HOTKEY_EVENT_BASE;
        /// <summary>
        /// allJoysticks holds every attached device that opened as a Joystick at Load.
        /// activeJoysticks holds one entry per joystick hotkey, pairing the device with that
        /// hotkey, so one device may appear several times.
        /// </summary>
        public List<ActiveJoystick> allJoysticks = new List<ActiveJoystick>();
        public List<ActiveJoystick> activeJoysticks = new List<ActiveJoystick>();
        HotkeyAssignment hotkeydlg = null;
        bool initcb = false;
        public int hotkeyHashCode = 0;

        private DirectInput directInput;
        /// <summary>
        /// Polls activeJoysticks every 100 ms. InitActiveJoysticks runs it only when at least one
        /// hotkey is bound to an attached joystick.
        /// </summary>
        public Timer joystickTimer;
        /// <summary>
        /// Shared by all joystick entries. While a non-repeating button or POV is held, no further
        /// action fires until that same input is released.
        /// </summary>
        bool joystickActionInProgress = false;
#endregion        
        /// <summary>
        /// Both groups are switched on at the highest maskable priority in initDataRequest.
        /// </summary>
        public enum INPUT_GROUPS
        {
            INPUT_GROUP_JOBS,
            HOTKEY_GROUP
        }
        /// Define the SimConnect events that we use in the program
        public enum MENU_EVENTS
        {
            /// <summary>
            /// Numbered from 200, so subtracting NOOP (300) in simconnect_OnRecvEvent gives a
            /// negative key and a menu event is never taken as a list pick.
            /// </summary>
            TOP_MENU = 200,
            MENU_STARTSTOP_APP,
            MENU_SWITCH_TO_TUG,
            MENU_ATTACH_TO_TUG_NOW,
            MENU_QUIT
        };
        /// <summary>
        /// SELECT_ITEM_1 to SELECT_ITEM_10 must stay consecutive from NOOP + 1, because
        /// simconnect_OnRecvEvent turns id − 300 into a list index. For example, SELECT_ITEM_3 =
        /// 303 gives key 3, which picks pusaList[2]. REVERSE_DIRECTION = 311 gives key 11 and is
        /// never treated as a pick.
        /// </summary>
        public enum INPUT_EVENTS
        {
            NOOP=300,
            SELECT_ITEM_1,
            SELECT_ITEM_2,
            SELECT_ITEM_3,
            SELECT_ITEM_4,
            SELECT_ITEM_5,
            SELECT_ITEM_6,
            SELECT_ITEM_7,
            SELECT_ITEM_8,
            SELECT_ITEM_9,
            SELECT_ITEM_10,
            REVERSE_DIRECTION,
            /// <summary>
            /// Event ids from 1000 to 1100 inclusive are handled as hotkey events and matched
            /// against each GlobalHotkey's attachedEvent.
            /// </summary>
            HOTKEY_EVENT_BASE = 1000,
            HOTKEY_EVENT_END = 1100
        };
        /// <summary>
        /// Used as SimConnect request ids. Replies are dispatched by casting dwRequestID back to
        /// this enum, both for data loops and for assigned object ids.
        /// </summary>
        private enum DATA_REQUESTS
        {
            USER_DATA_LOOP,
            PUSH_DATA_LOOP,
            REQUEST_AI_DATA,
            ATTACH_TOW_BAR,
            REMOVE_OBJECT,
            MARKER_CREATE,
            RELEASE_CONTROL,
            SET_FLIGHTPLAN,
            GET_WAYPOINT_LIST,
            ANCHOR_AI,
            SOUND_EFFECT
        };
        private enum EVENTS
        {
            PAUSE,
            DISPLAY_AVAILABLE_PUSH,
            DISPLAY_WARP_SELECTION,
            DISPLAY_CONNECTION_DATA,
            DISPLAY_PUSHBACK_DATA,
            DISPLAY_SCAN_STATUS,
            FREEZE_LATITUDE_LONGITUDE_TOGGLE,
            AXIS_RUDDER_SET,
            AXIS_STEERING_SET,
            STEERING_SET
        };
        /// The various definitions that we use in the program
        private enum DEFINITIONS
        {
            AI_DATASTRUCT,
            USER_DATASTRUCT,
            SET_POSITION_STRUCT,
            SET_Z_VELOCITY,
            SET_Y_VELOCITY,
            SET_VELROT,
            RUDDER_STRUCT,
            RUDDER_PEDAL_STRUCT,
            WAYPOINT_LIST

        };

        /// <summary>
        /// The normal order is SELECT_AIRCRAFT, ATTACH_TOWBAR, ATTACH_TUG, PUSHBACK, WAVE_OFF.
        /// Every bRelease_Click returns to SELECT_AIRCRAFT, and MENU_STARTSTOP_APP toggles between
        /// NONE and selection.
        /// </summary>
        private enum OP_STATE
        {
            NONE,
            SELECT_AIRCRAFT,
            ATTACH_TOWBAR,
            ATTACH_TUG,
            PUSHBACK,
            WAVE_OFF
        };
        private enum NOTIFICATION_GROUPS
        {
            GROUP_FREEZE,
            GROUP_STEERING
        };


        /// <summary>
        /// Shared Definitions object. It supplies the airport database (gateinfo), the hotkey
        /// configuration, the XML profile and logIt.
        /// </summary>
        Definitions profile = Definitions.Instance;

        /// <summary>
        /// Prepares timers and input devices but does not talk to the sim. The connection itself is
        /// made later by connectionTimer_Tick.
        /// </summary>
        private void MainDialog_Load(object sender, EventArgs e)
        {
            #region Setup the SimConnect link

            // Restores both checkboxes from user settings. cbStatusBox_Click and cbImmediate_Click
            // store them back, and FormClosing saves them.
            cbStatusBox.Checked = ValvaRio.Properties.Settings.Default.ShowMessageBox;
            cbImmediate.Checked = ValvaRio.Properties.Settings.Default.IncludeImmediate;

            FPTimer.Tick += new System.EventHandler(FPTimer_Tick);
            FPTimer.Interval = 1000;

            // Buttons that need SimConnect stay disabled until connectionTimer_Tick connects.
            SetButtons(false);
            connectionTimer.Tick += new EventHandler(connectionTimer_Tick);
            connectionTimer.Interval = 2000;
            connectionTimer.Start();
            // The joystick timer is created here but not started. InitActiveJoysticks starts it
            // once it knows a hotkey uses a joystick.
            joystickTimer = new Timer();
            joystickTimer.Interval = 100;
            joystickTimer.Tick += new System.EventHandler(JoystickTimer_Tick);

            directInput = new DirectInput();
            // Walks every DirectInput device type and lists only attached devices. A device that
            // the Joystick constructor rejects is skipped by the catch, and only devices with a
            // non-negative JoystickId are kept.
            Array deviceTypes = Enum.GetValues(typeof(DeviceType));
            foreach (DeviceType type in deviceTypes)
            {
                foreach (DeviceInstance device in directInput.GetDevices(type, DeviceEnumerationFlags.AttachedOnly))
                {
                    Joystick joy;
                    try
                    {
                        joy = new Joystick(directInput, device.InstanceGuid);
                        int numPov = joy.Capabilities.PovCount;
                        if(joy.Properties.JoystickId >= 0)
                            allJoysticks.Add(new ActiveJoystick(joy, null));
                    }
                    catch
                    {
                        continue; 
                    }
                }
            }

            // Each kept device is acquired once here. JoystickTimer_Tick then reads its state with
            // GetCurrentState.
            foreach(ActiveJoystick ajt in allJoysticks)
            {
                ajt.joystick.Acquire();
            }
            #endregion
        }
        /// <summary>
        /// On the 16th one-second tick, the plan written in bRelease_Click is assigned, the push
        /// is cleared and the aircraft list opens. errFp keeps the plan so a LOAD_FLIGHTPLAN_FAILED
        /// exception can retry it. Until then currentPush stays set and the AI scan ignores new candidates.
        /// </summary>
        private void FPTimer_Tick(object sender, EventArgs e)
        {
            // bRelease_Click starts this timer only when aifp is non-null, and leaves currentPush
            // set, so both can be dereferenced on the final tick.
            FpTimeout++;
            if (FpTimeout > 15)
            {
                FPTimer.Stop();
                simconnect.AISetAircraftFlightPlan(currentPush.objectId, aifp.flightPlanFile, DATA_REQUESTS.SET_FLIGHTPLAN);
                // errFp is the same object as aifp. It keeps the aircraft id because currentPush
                // is cleared two lines below.
                errFp = aifp;
                errFp.objectId = currentPush.objectId;
                aifp = null;
                currentPush = null;
                SelectionWindowOpen = true;
            }
        }
        /// <summary>
        /// Toggles the controls that need a live connection. bClose stays usable at all times.
        /// </summary>
        private void SetButtons(bool enabled)
        {
            bHotkeys.Enabled = enabled;
            bScanScenery.Enabled = enabled;
            bSwitchToTug.Enabled = enabled;
            bAttach.Enabled = enabled;
        }

        /// <summary>
        /// Runs on every close, including those triggered by quit messages, timeouts or exceptions.
        /// Settings are saved before the SimConnect session is torn down.
        /// </summary>
        private void MainDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            ValvaRio.Properties.Settings.Default.Save();
            closeConnection();
        }
        /// <summary>
        /// closeConnection runs here and again in FormClosing. The second call does nothing,
        /// because the first one sets simconnect to null after Dispose.
        /// </summary>
        private void bClose_Click(object sender, EventArgs e)
        {
            closeConnection();
            Close();
        }

        #region Simconnect handling

        /// <summary>
        /// Routes the SimConnect window message to ReceiveMessage, and global hotkey messages to
        /// their actions. Anything else goes to the base handler. Any exception escaping this path
        /// closes the form.
        /// </summary>
        protected override void DefWndProc(ref System.Windows.Forms.Message m)
        {
            try
            {
                if (m.Msg == WM_USER_SIMCONNECT)
                {
                    if (simconnect != null)
                        simconnect.ReceiveMessage();
                }
                else if (m.Msg == HotkeyConstants.WM_HOTKEY_MSG_ID)
                {
                    // Iterates a snapshot of hotkeys, so that an action which rebuilds the hotkey
                    // list does not break the loop.
                    foreach (GlobalHotkey ghk in hotkeys.ToList())
                        if (ghk.IsPressed(m.LParam.ToInt32()))
                            CallKeyAction(ghk.hkaction);
                }
                else
                    base.DefWndProc(ref m);
            }
            catch (Exception)
            {
                Close();
            }
        }
        /// <summary>
        /// Fires every 2 s until a connection is made. On success it stops itself, prepares the
        /// session and enters aircraft selection.
        /// </summary>
        private void connectionTimer_Tick(object sender, EventArgs e)
        {
            if (simconnect == null)
            {
                try
                {
                    // A failed attempt throws and is counted in the catch. The timer keeps running
                    // and tries again two seconds later.
                    simconnect = new SimConnect("ValvaRio", this.Handle, WM_USER_SIMCONNECT, null, 0);
                    connectionTimer.Stop();
                    // With an empty airport database the user is told and the scenery is scanned
                    // before any data is requested. ScanScenery needs the open connection for its
                    // on-screen text.
                    if (profile.gateinfo.GetNumberOfAirports() == 0 &&
                        System.Windows.Forms.MessageBox.Show("Airport database is empty!\nScanning scenery now!", "ValvaRio", System.Windows.Forms.MessageBoxButtons.OK) ==
                        System.Windows.Forms.DialogResult.OK)
                    {
                        ScanScenery();
                    }
                    // initDataRequest must run before the request below, because it registers
                    // USER_DATASTRUCT and the handlers that receive the replies.
                    initDataRequest();
                    UpdateHotkeys();
                    simconnect.RequestDataOnSimObject(DATA_REQUESTS.USER_DATA_LOOP, DEFINITIONS.USER_DATASTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.VISUAL_FRAME, 0, 0, 0, 0);
                    lastAiUpdate = DateTime.Now;
                    SelectionWindowOpen = true;
                    opState = OP_STATE.SELECT_AIRCRAFT;
                    SetButtons(true);
                }
                catch
                {
                    errorTimeout ++;
                }

            }
            // 300 failed attempts at the 2 s interval is about 600 s.
            if (errorTimeout > 300) //wait for connection for 10 minutes
            {
                Close();
            }
        }
        /// <summary>
        /// Stops the aircraft and user data loops, detaches and deletes the tow bar, and disposes
        /// the SimConnect object. It does nothing when simconnect is already null.
        /// </summary>
        private void closeConnection()
        {
            if (simconnect != null)
            {
                // With a push in progress, its data loop is stopped and the bar is detached from
                // the tug. The next block then detaches and deletes the bar, as long as
                // attachedTowBarId is still set.
                if (currentPush != null)
                {
                    simconnect.RequestDataOnSimObject(DATA_REQUESTS.PUSH_DATA_LOOP, DEFINITIONS.AI_DATASTRUCT, currentPush.objectId, SIMCONNECT_PERIOD.NEVER, 0, 0, 0, 0);
                    simconnect.ReleaseSimObjectFromSimObject(SimConnect.SIMCONNECT_OBJECT_ID_USER, attachedTowBarId);
                }
                if (attachedTowBarId != 0)
                {
                    simconnect.ReleaseSimObjectFromSimObject(SimConnect.SIMCONNECT_OBJECT_ID_USER, attachedTowBarId);
                    simconnect.AIRemoveObject(attachedTowBarId, DATA_REQUESTS.REMOVE_OBJECT);
                }
                // Stops the per-frame user data loop started in connectionTimer_Tick.
                simconnect.RequestDataOnSimObject(DATA_REQUESTS.USER_DATA_LOOP, DEFINITIONS.USER_DATASTRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.NEVER, 0, 0, 0, 0);

                // Dispose serves the same purpose as SimConnect.Close()
                try
                {
                    simconnect.Dispose();
                    simconnect = null;
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Wires every SimConnect handler and declares the data definitions used by the requests
        /// and writes. A COMException here is only written to the console, so setup can end
        /// partway.
        /// </summary>
        private void initDataRequest()
        {
            try
            {
                // listen to connect and quit msgs
                simconnect.OnRecvOpen += new SimConnect.RecvOpenEventHandler(simconnect_OnRecvOpen);
                // Quit and exception handlers: a quit closes the form, and exceptions are logged
                // and may retry a flight plan.
                simconnect.OnRecvQuit += new SimConnect.RecvQuitEventHandler(simconnect_OnRecvQuit);

                // listen to exceptions
                simconnect.OnRecvException += new SimConnect.RecvExceptionEventHandler(simconnect_OnRecvException);

                // listen for sim object data in specific request
                simconnect.OnRecvSimobjectDataBytype += new SimConnect.RecvSimobjectDataBytypeEventHandler(this.simconnect_OnRecvSimobjectDataBytype);
                // One handler serves both the USER_DATA_LOOP and PUSH_DATA_LOOP replies. The
                // by-type handler serves the AI scan.
                simconnect.OnRecvSimobjectData += new SimConnect.RecvSimobjectDataEventHandler(this.simconnect_OnRecvSimobjectData);

                simconnect.OnRecvEvent += new SimConnect.RecvEventEventHandler(this.simconnect_OnRecvEvent);

                simconnect.OnRecvAssignedObjectId += new SimConnect.RecvAssignedObjectIdEventHandler(this.simconnect_OnRecvAssignedId);

                // Turns on both input groups at the highest maskable priority.
                simconnect.SetInputGroupState(INPUT_GROUPS.HOTKEY_GROUP, SimConnect.SIMCONNECT_STATE_ON);
                simconnect.SetInputGroupPriority(INPUT_GROUPS.HOTKEY_GROUP, SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST_MASKABLE);
                simconnect.SetInputGroupState(INPUT_GROUPS.INPUT_GROUP_JOBS, SimConnect.SIMCONNECT_STATE_ON);
                simconnect.SetInputGroupPriority(INPUT_GROUPS.INPUT_GROUP_JOBS, SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST_MASKABLE);


                // Maps FREEZE_LATITUDE_LONGITUDE_TOGGLE to a client event in GROUP_FREEZE, with
                // maskable set to false.
                simconnect.MapClientEventToSimEvent(EVENTS.FREEZE_LATITUDE_LONGITUDE_TOGGLE, "FREEZE_LATITUDE_LONGITUDE_TOGGLE");
                simconnect.AddClientEventToNotificationGroup(NOTIFICATION_GROUPS.GROUP_FREEZE, EVENTS.FREEZE_LATITUDE_LONGITUDE_TOGGLE, false);
                /// Define a data structure
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "Plane Latitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "Plane Longitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "Plane Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "PLANE PITCH DEGREES", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "PLANE BANK DEGREES", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "PLANE HEADING DEGREES TRUE", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // Bool values are requested as INT64, to match the Int64 isUserSim and etd fields
                // of aiDataStruct.
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "IS USER SIM", "Bool", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // AI TRAFFIC ETD is treated as seconds later on: the status text shows etd / 60.0
                // as minutes, and the scan accepts values between 120 and 1800.
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "AI TRAFFIC ETD", "Bool", SIMCONNECT_DATATYPE.INT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "WING SPAN", "Feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "PUSHBACK CONTACTX", "Feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "PUSHBACK CONTACTY", "Feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "PUSHBACK CONTACTZ", "Feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "STATIC CG TO GROUND", "Feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "STATIC PITCH", "Radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "TOTAL WEIGHT", "Pounds", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "RUDDER DEFLECTION PCT", "Percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // WATER RUDDER HANDLE POSITION is read as a departure-time override. A positive
                // value v becomes v × 100 × 60 seconds, so 0.15 gives 900 s.
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "WATER RUDDER HANDLE POSITION", "Percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                // Each string's STRING size matches the ByValTStr SizeConst of the corresponding
                // aiDataStruct field.
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "ATC ID", null, SIMCONNECT_DATATYPE.STRING64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "ATC MODEL", null, SIMCONNECT_DATATYPE.STRING128, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "ATC AIRLINE", null, SIMCONNECT_DATATYPE.STRING128, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "ATC FLIGHT NUMBER", null, SIMCONNECT_DATATYPE.STRING64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "AI TRAFFIC FROMAIRPORT", null, SIMCONNECT_DATATYPE.STRING64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "AI TRAFFIC TOAIRPORT", null, SIMCONNECT_DATATYPE.STRING64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "AI TRAFFIC STATE", null, SIMCONNECT_DATATYPE.STRING64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "AI TRAFFIC ASSIGNED RUNWAY", null, SIMCONNECT_DATATYPE.STRING64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "AI TRAFFIC ASSIGNED PARKING", null, SIMCONNECT_DATATYPE.STRING64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.AI_DATASTRUCT, "CATEGORY", null, SIMCONNECT_DATATYPE.STRING64, 0.0f, SimConnect.SIMCONNECT_UNUSED);


                // IMPORTANT: register it with the simconnect managed wrapper marshaller
                // if you skip this step, you will only receive a uint in the .dwData field.
                simconnect.RegisterDataDefineStruct<aiDataStruct>(DEFINITIONS.AI_DATASTRUCT);

                /// Define a user data structure
                simconnect.AddToDataDefinition(DEFINITIONS.USER_DATASTRUCT, "Plane Latitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.USER_DATASTRUCT, "Plane Longitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.USER_DATASTRUCT, "Plane Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.USER_DATASTRUCT, "PLANE PITCH DEGREES", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.USER_DATASTRUCT, "PLANE BANK DEGREES", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.USER_DATASTRUCT, "PLANE HEADING DEGREES TRUE", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // These USER_DATASTRUCT entries must follow userDataStruct field for field. The
                // throttle and left brake positions feed the pushback speed model.
                simconnect.AddToDataDefinition(DEFINITIONS.USER_DATASTRUCT, "STATIC CG TO GROUND", "Feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.USER_DATASTRUCT, "STATIC PITCH", "Radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.USER_DATASTRUCT, "GENERAL ENG THROTTLE LEVER POSITION:1", "Percent over 100", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.USER_DATASTRUCT, "BRAKE LEFT POSITION", "Position", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.USER_DATASTRUCT, "VELOCITY BODY X", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.USER_DATASTRUCT, "VELOCITY BODY Y", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.USER_DATASTRUCT, "VELOCITY BODY Z", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.USER_DATASTRUCT, "ROTATION VELOCITY BODY Y", "radians per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // ZULU TIME is requested as INT32, to match the int time field of userDataStruct.
                simconnect.AddToDataDefinition(DEFINITIONS.USER_DATASTRUCT, "ZULU TIME", "seconds", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.USER_DATASTRUCT, "TITLE", null, SIMCONNECT_DATATYPE.STRING256, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                simconnect.RegisterDataDefineStruct<userDataStruct>(DEFINITIONS.USER_DATASTRUCT);

                /// Define a position data
                simconnect.AddToDataDefinition(DEFINITIONS.SET_POSITION_STRUCT, "Plane Latitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // These six values are written through setPositionStruct by WarpToPlane. Position
                // is in degrees, while pitch, bank and heading are in radians.
                simconnect.AddToDataDefinition(DEFINITIONS.SET_POSITION_STRUCT, "Plane Longitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.SET_POSITION_STRUCT, "Plane Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.SET_POSITION_STRUCT, "PLANE PITCH DEGREES", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.SET_POSITION_STRUCT, "PLANE BANK DEGREES", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.SET_POSITION_STRUCT, "PLANE HEADING DEGREES TRUE", "radians", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                simconnect.RegisterDataDefineStruct<setPositionStruct>(DEFINITIONS.SET_POSITION_STRUCT);

                /// Define a rudder and steering data
                simconnect.AddToDataDefinition(DEFINITIONS.RUDDER_STRUCT, "RUDDER POSITION", "Position", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                // RUDDER_STRUCT and RUDDER_PEDAL_STRUCT each hold one double, so both share
                // setNoseWheelStruct, and one pushNoseWheel value is written to both.
                simconnect.RegisterDataDefineStruct<setNoseWheelStruct>(DEFINITIONS.RUDDER_STRUCT);
                simconnect.AddToDataDefinition(DEFINITIONS.RUDDER_PEDAL_STRUCT, "RUDDER PEDAL POSITION", "Position", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.RegisterDataDefineStruct<setNoseWheelStruct>(DEFINITIONS.RUDDER_PEDAL_STRUCT);

                // Single-value velocity definitions that share velocityStruct: SET_Z_VELOCITY sets
                // the tug's forward speed and SET_Y_VELOCITY its vertical bump.
                simconnect.AddToDataDefinition(DEFINITIONS.SET_Z_VELOCITY, "VELOCITY BODY Z", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.RegisterDataDefineStruct<velocityStruct>(DEFINITIONS.SET_Z_VELOCITY);
                simconnect.AddToDataDefinition(DEFINITIONS.SET_Y_VELOCITY, "VELOCITY BODY Y", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.RegisterDataDefineStruct<velocityStruct>(DEFINITIONS.SET_Y_VELOCITY);
                // The order of rotation Y, rotation X, rotation Z and then velocity Z must match
                // the field order of velRotStruct, which is written to the pushed aircraft.
                simconnect.AddToDataDefinition(DEFINITIONS.SET_VELROT, "ROTATION VELOCITY BODY Y", "radians per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.SET_VELROT, "ROTATION VELOCITY BODY X", "radians per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.SET_VELROT, "ROTATION VELOCITY BODY Z", "radians per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.SET_VELROT, "VELOCITY BODY Z", "feet per second", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.RegisterDataDefineStruct<velRotStruct>(DEFINITIONS.SET_VELROT);
                /// Waypoint list
                simconnect.AddToDataDefinition(DEFINITIONS.WAYPOINT_LIST, "AI WAYPOINT LIST", null, SIMCONNECT_DATATYPE.WAYPOINT, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.OnRecvWaypointList += new SimConnect.RecvWaypointListEventHandler(Simconnect_OnRecvWaypointList);

            }
            catch (COMException ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Writes each waypoint's latitude and longitude to the console.
        /// </summary>
        private void Simconnect_OnRecvWaypointList(SimConnect sender, SIMCONNECT_RECV_WAYPOINT_LIST data)
        {
            foreach (SIMCONNECT_DATA_WAYPOINT waypoint in data.rgData)
            {
                Console.WriteLine(waypoint.Latitude + ", " + waypoint.Longitude);
            }
        }
        /// <summary>
        /// Receives ids for objects created or attached with a request id, and continues the step
        /// that was waiting for that id.
        /// </summary>
        private void simconnect_OnRecvAssignedId(SimConnect sender, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID data)
        {
            DATA_REQUESTS requestId = (DATA_REQUESTS)data.dwRequestID;

            switch (requestId)
            {
                case DATA_REQUESTS.ATTACH_TOW_BAR:
                    attachedTowBarId = data.dwObjectID;
                    // Only once the bar exists is the aircraft's per-frame data loop started. From
                    // then on simconnect_OnRecvSimobjectData fills pushData for currentPush.
                    simconnect.RequestDataOnSimObject(DATA_REQUESTS.PUSH_DATA_LOOP, DEFINITIONS.AI_DATASTRUCT, currentPush.objectId, SIMCONNECT_PERIOD.VISUAL_FRAME, 0, 0, 0, 0);
                    break;
                // Attaches the newly assigned object to the current push aircraft. It sits offset
                // upward by staticCgToGround × Definitions.FeetInMeters and takes the aircraft's
                // static pitch and heading from pushData.
                case DATA_REQUESTS.ANCHOR_AI:
                    anchorId = data.dwObjectID;
                    // Create the attachment
                    SIMCONNECT_DATA_XYZ offsetTo;
                    offsetTo.x = 0;
                    offsetTo.y = pushData.staticCgToGround * Definitions.FeetInMeters;
                    offsetTo.z = 0;
                    SIMCONNECT_DATA_PBH anglesTo;
                    anglesTo.Pitch = 0;
                    anglesTo.Bank = 0;
                    anglesTo.Heading = 0;

                    SIMCONNECT_DATA_XYZ offsetFrom;
                    offsetFrom.z = 0;
                    offsetFrom.x = 0;
                    offsetFrom.y = 0;
                    SIMCONNECT_DATA_PBH anglesFrom;
                    anglesFrom.Pitch = GeoCalc.DegreesToRadians(pushData.staticPitch);
                    anglesFrom.Bank = 0;
                    anglesFrom.Heading = pushData.heading;

                    simconnect.AttachSimObjectToSimObject(anchorId, offsetTo, anglesTo, currentPush.objectId, offsetFrom, anglesFrom);

                    break;
                    
                case DATA_REQUESTS.MARKER_CREATE:
                    // Marker ids are kept so the next ShowMarkers call can remove them.
                    markerIds.Add(data.dwObjectID);
                    break;
            }

        }
        private void simconnect_OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
        {
            // nothing really to do when the connection opens
        }

        /// <summary>
        /// simconnect is cleared before Close, so that closeConnection, which runs from
        /// FormClosing, does not use a session the sim has ended.
        /// </summary>
        private void simconnect_OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
        {
            simconnect = null;
            Close();
        }

        /// <summary>
        /// Every exception is logged. A failed flight-plan load is resent while errFp is set, and
        /// errFp is dropped once its errorcount passes 10.
        /// </summary>
        private void simconnect_OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
        {
            if(data.dwException == (uint)LockheedMartin.Prepar3D.SimConnect.SIMCONNECT_EXCEPTION.LOAD_FLIGHTPLAN_FAILED &&
                errFp != null)
            {
                simconnect.AISetAircraftFlightPlan(errFp.objectId, errFp.flightPlanFile, DATA_REQUESTS.SET_FLIGHTPLAN);
                errFp.errorcount++;
                if(errFp.errorcount > 10)
                {
                    errFp = null;
                }
            }
            profile.logIt("SimConnect exception "+ data.dwException);
        }
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            closeConnection();
        }

        /// <summary>
        /// Handles both data loops. Any exception is caught and logged, so a bad frame does not
        /// stop later replies from being processed.
        /// </summary>
        private void simconnect_OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {

            try
            {
                DATA_REQUESTS requestId = (DATA_REQUESTS)data.dwRequestID;

                switch (requestId)
                {
                    case DATA_REQUESTS.USER_DATA_LOOP:
                        // The user aircraft snapshot is copied into userPosition. Heading is
                        // converted to degrees there, while lastHeading stays in radians.
                        userData = (userDataStruct)data.dwData[0];
                        userPosition.Latitude = userData.latitude;
                        userPosition.Longitude = userData.longitude;
                        userPosition.Altitude = userData.altitude;
                        userPosition.Heading = GeoCalc.RadiansToDegrees(userData.heading);
                        double angleChange = 0;
                        // angleChange is the heading change since the previous frame in radians.
                        // Only WAVE_OFF uses it to swing the bar on the tug.
                        if (lastHeading != -99)
                            angleChange = GeoCalc.GetAngleBetweenRadians(userData.heading, lastHeading);
                        lastHeading = userData.heading;
                        currentTime = userData.time;
                        // The hitch point is (userPbOffsetZ + 0.2) / Definitions.NmInFeet ahead of
                        // the tug along its heading.
                        userTowbarAttachPoint = GeoCalc.FindPointAtDistanceFrom(userPosition, userPosition.Heading,
                            (userPbOffsetZ + 0.2) / Definitions.NmInFeet);


                        fpsCount++;
                        // Once a second, the frame count is averaged with the previous rate. For
                        // example, a previous rate of 30 with 60 frames counted gives 45 and
                        // adjustFpsFactor 30 / 45 ≈ 0.67, so per-frame speed steps shrink as
                        // frames come faster.
                        TimeSpan span = new TimeSpan(DateTime.Now.Ticks - lastFpsUpdate.Ticks);
                        if (span.TotalSeconds >= 1)
                        {
                            lastFpsUpdate = DateTime.Now;
                            currentFps = (currentFps + fpsCount) / 2;
                            if (currentFps == 0)
                                currentFps = 1;
                            adjustFpsFactor = 30 / currentFps;
                            fpsCount = 0;
                        }

                        // Above 2 ft/s, a frame has a 10 % chance to squeak. The sound itself
                        // plays at most every 0.5 s, 9 units behind the tug.
                        if (Math.Abs(userData.velocityZ) > 2 && rnd.Next(100) < 10)
                        {
                            TimeSpan span2 = new TimeSpan(DateTime.Now.Ticks - lastSqueak.Ticks);
                            if (span2.TotalSeconds > 0.5)
                            {
                                lastSqueak = DateTime.Now;
                                SIMCONNECT_DATA_LATLONALT userLocation = new SIMCONNECT_DATA_LATLONALT();
                                SIMCONNECT_DATA_XYZ offset = new SIMCONNECT_DATA_XYZ();
                                offset.x = 0;
                                offset.y = 0;
                                offset.z = -9;
                                simconnect.CreateEffect("fx_LTD_squeak", userLocation, offset, true, SimConnect.SIMCONNECT_OBJECT_ID_USER, DATA_REQUESTS.SOUND_EFFECT, 1);
                            }
                            if (opState != OP_STATE.PUSHBACK)
                            {
                                // Outside pushback the tug gets a small upward speed. rnd.Next(20)
                                // / 10 is integer division, giving 0 or 1, and 5 ft/s adds 2 × 5 /
                                // 50 = 0.2.
                                userVelocityY.velocity = (rnd.Next(20) / 10) + 2 * Math.Abs(userData.velocityZ) / 50;
                                simconnect.SetDataOnSimObject(DEFINITIONS.SET_Y_VELOCITY, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, userVelocityY);
                            }
                        }

                        String txtDisplay = "";
                        switch (opState)
                        {
                            case OP_STATE.SELECT_AIRCRAFT:
                                // The AI scan within 3 × Definitions.NmInMeters is requested at
                                // most once a second. Replies arrive later in
                                // simconnect_OnRecvSimobjectDataBytype.
                                TimeSpan span1 = new TimeSpan(DateTime.Now.Ticks - lastAiUpdate.Ticks);
                                if (span1.TotalSeconds >= 1)
                                {
                                    lastAiUpdate = DateTime.Now;
                                    simconnect.RequestDataOnSimObjectType(DATA_REQUESTS.REQUEST_AI_DATA, DEFINITIONS.AI_DATASTRUCT, Convert.ToUInt32(3*Definitions.NmInMeters), SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT);
                                }
                                // Distances and bearings of all candidates are refreshed from the
                                // current tug position before sorting, so that the numbered list
                                // follows the tug.
                                foreach (PushedAircraft pa in availablePushes.Values)
                                {
                                    pa.distance = GeoCalc.distanceFeet(userPosition, pa.currentLoc) * Definitions.FeetInMeters;
                                    pa.bearing = GeoCalc.degreeBearing(userPosition, pa.currentLoc);
                                }
                                // pusaList is rebuilt and sorted with PushedAircraft's default
                                // comparer on every frame. A key pressed later indexes this exact
                                // order.
                                pusaList = availablePushes.Values.ToList<PushedAircraft>();
                                pusaList.Sort();

                                if (SelectionWindowOpen && pusaList.Count > 0)
                                {
                                    txtDisplay = "Press key to select aircraft\n";
                                    int i = 1;
                                    foreach (PushedAircraft pa in pusaList)
                                    {
                                        // At most ten lines are listed. The tenth is labelled 0 to
                                        // match the 0 key and SELECT_ITEM_10, for example "0: …"
                                        // for pusaList[9].
                                        txtDisplay = txtDisplay + (i == 10 ? 0 : i) + ": " + pa.GetRequestString() + "\n";
                                        i++;
                                        if (i > 10)
                                            break;
                                    }
                                    if (txtDisplay.Length == 0)
                                        txtDisplay = " ";
                                }
                                break;
                            // Shows the flight and either the warp-or-drive choice or the tow-bar
                            // nudge keys, with the live distance and bearing from the tug hitch to
                            // the aircraft's attach point.
                            case OP_STATE.ATTACH_TOWBAR:
                                txtDisplay = pushData.atcAirline + " " + pushData.atcFlightNumber + ": " + pushData.atcModel + " " + pushData.fromAirport + " - " + pushData.toAirport;
                                // etd is in seconds, so 450 shows as 7.5 minutes. Once it reaches
                                // zero, "Preparing to depart." shows until the push is released.
                                if (pushData.etd > 0)
                                {
                                    txtDisplay = txtDisplay + "\nDeparture in " + Math.Round(pushData.etd / 60.0, 1) + " minutes.";
                                }
                                else
                                {
                                    if (!pushReleased)
                                        txtDisplay = txtDisplay + "\nPreparing to depart.";
                                }

                                if (WarpWindowOpen)
                                {
                                    txtDisplay = txtDisplay + "\n\nPress key to select\n1 - Warp\n2 - Drive";
                                    txtDisplay = txtDisplay + "\n\n5: reset";
                                }
                                else
                                {
                                    txtDisplay = txtDisplay + "\n\nPress key to move tow bar:\n1: forward\n2: back\n3: down\n4: up" + "\n\n5: attach\n\n";
                                    if (currentPush != null)
                                    {
                                        double distanceFromTowbar = GeoCalc.distanceFeet(userTowbarAttachPoint, currentPush.AttachPoint) * Definitions.FeetInMeters;
                                        double bearingFromTowbar = GeoCalc.degreeBearing(userTowbarAttachPoint, currentPush.AttachPoint);
                                        txtDisplay = txtDisplay + "Aircraft is at " + currentPush.assignedParking + "\n" + Math.Round(distanceFromTowbar, 2) + " m\nbearing " + Math.Round(bearingFromTowbar) + "°";
                                    }
                                }
                                break;
                            // The tug is driven by the user. The bar connects when the hitch is
                            // within 0.1 of TowBarPoint and the angle to it is under 15°.
                            case OP_STATE.ATTACH_TUG:

                                txtDisplay = pushData.atcAirline + " " + pushData.atcFlightNumber + ": " + pushData.atcModel + " " + pushData.fromAirport + " - " + pushData.toAirport;
                                if (pushData.etd > 0)
                                {
                                    txtDisplay = txtDisplay + "\nDeparture in " + Math.Round(pushData.etd / 60.0, 1) + " minutes.";
                                }
                                else
                                {
                                    if (!pushReleased)
                                        txtDisplay = txtDisplay + "\nPreparing to depart.";
                                }
                                
                                txtDisplay = txtDisplay + "\n\nDrive up to the tow bar until it connects\n\n";
                                if (currentPush != null)
                                {
                                    double distanceFromTowbar = GeoCalc.distanceFeet(userTowbarAttachPoint, currentPush.TowBarPoint) * Definitions.FeetInMeters;
                                    double bearingFromTowbar = GeoCalc.degreeBearing(userTowbarAttachPoint, currentPush.TowBarPoint);
                                    // Angle between the tug heading and the bearing to the bar.
                                    // Connecting requires it to be below 15, and the refusal below
                                    // requires a magnitude above 90.
                                    double angleFromTowbar = GeoCalc.GetAngleBetween360(userPosition.Heading, bearingFromTowbar);
                                    txtDisplay = txtDisplay + Math.Round(distanceFromTowbar, 2) + " m " + Math.Round(angleFromTowbar) + "°";
                                    
                                    // On connect the state moves to PUSHBACK, the tow-bar camera
                                    // closes, and the aircraft data loop is re-requested at once a
                                    // second.
                                    if (distanceFromTowbar < 0.1 && angleFromTowbar < 15)
                                    {
                                        simconnect.MenuDeleteSubItem(MENU_EVENTS.TOP_MENU, MENU_EVENTS.MENU_ATTACH_TO_TUG_NOW);
                                        
                                        opState = OP_STATE.PUSHBACK;
                                        simconnect.CloseView("Tow bar");
                                        simconnect.RequestDataOnSimObject(DATA_REQUESTS.PUSH_DATA_LOOP, DEFINITIONS.AI_DATASTRUCT, currentPush.objectId, SIMCONNECT_PERIOD.NEVER, 0, 0, 0, 0);
                                        simconnect.RequestDataOnSimObject(DATA_REQUESTS.PUSH_DATA_LOOP, DEFINITIONS.AI_DATASTRUCT, currentPush.objectId, SIMCONNECT_PERIOD.SECOND, 0, 0, 0, 0);
                                        lastVelocityUpdate = DateTime.Now;
                                        CreateTowBarSound("fx_LTD_connection");
                                        // Returns before the display block, so the text of this
                                        // last ATTACH_TUG frame is not shown.
                                        return;
                                    }
                                    else
                                    {
                                        // Driving forward with the bar more than 90° off the tug
                                        // heading plays the failure sound and sets the tug speed
                                        // to −0.001, halting forward motion.
                                        if (Math.Abs(angleFromTowbar) > 90 && userData.velocityZ > 0 && !directionReversed)
                                        {
                                            CreateTowBarSound("fx_LTD_conn_fail");
                                            userVelocityZ.velocity = -0.001;
                                            simconnect.SetDataOnSimObject(DEFINITIONS.SET_Z_VELOCITY, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, userVelocityZ);
                                        }
                                    }
                                }
                                txtDisplay = txtDisplay + "\n\n5: release aircraft";
                                break;
                            // The tug speed is modelled from throttle, brakes and aircraft weight.
                            // The bar breaks when the bend is too large, and control goes back to
                            // the AI once it reaches "pre taxi out".
                            case OP_STATE.PUSHBACK:

                                txtDisplay = pushData.atcAirline + " " + pushData.atcFlightNumber + ": " + pushData.atcModel + " " + pushData.fromAirport + " - " + pushData.toAirport + " -> " + pushData.assignedRunway;
                                if (pushData.etd > 0)
                                {
                                    txtDisplay = txtDisplay + "\nDeparture in " + Math.Round(pushData.etd / 60.0, 1) + " minutes.";
                                }
                                else
                                {
                                    if (!pushReleased)
                                        txtDisplay = txtDisplay + "\nDeparture preparations.";
                                }
                                if (pushReleased)
                                {
                                    txtDisplay = txtDisplay + "\n\nCLEARED TO PUSH";
                                }
                                else
                                {
                                    txtDisplay = txtDisplay + "\n\nWAIT FOR PUSHBACK CLEARANCE";
                                }


                                // The angles come from the last once-a-second PUSH_DATA_LOOP
                                // reply. A bend above 75° on either side plays the break sound and
                                // releases the push.
                                if (Math.Abs(aircraftAngle) > 75 || Math.Abs(towBarAngle) > 75)
                                {
                                    CreateTowBarSound("fx_LTD_conn_break");
                                    bRelease_Click(null, null);
                                    return;
                                }
                                // Reattaches the bar every frame with the current aircraftAngle,
                                // so its heading follows the aircraft's turn.
                                RepositionTowBar();

                                if (pushData.totalWeight != 0)
                                {
                                    // Heavier aircraft respond more slowly. For 150 000 lb, 150000
                                    // × 0.0005 / 300 = 0.25 and 1 / 0.25 × 0.2 = 0.8. At 120 000
                                    // lb or less the factor reaches 1 and is capped there.
                                    double factor = 1 / (pushData.totalWeight * 0.0005 / 300) * 0.2;
                                    if (factor > 1) factor = 1;
                                    double dVelZ = 0;
                                    double maxPushSpeed = 20;
                                    // Speed is only added above 0.6 throttle, and it fades to zero
                                    // at 20 ft/s. Throttle 1 at 10 ft/s gives 0.01 × 1 × 0.5 =
                                    // 0.005. Between 0 and 0.6 throttle nothing is added and the
                                    // tug coasts.
                                    if (userData.velocityZ <= maxPushSpeed && userData.percentThrottle > 0.6)
                                    {
                                        dVelZ = 0.01 * userData.percentThrottle * (1 - userData.velocityZ / maxPushSpeed);
                                    }
                                    // Closed throttle drags the speed down by 0.1 per frame before
                                    // scaling.
                                    if (userData.percentThrottle == 0)
                                    {
                                        dVelZ = -0.1;
                                    }
                                    // Brakes subtract 0.02 × (b / 0.1) × 3 = 0.6 × b, so a left
                                    // brake position of 0.5 removes 0.3.
                                    dVelZ -= 0.02 * ((userData.percentBrakes / 0.1) * 3);
                                    // Reversing flips the whole delta. The clamps below then stop
                                    // the speed from crossing zero into the wrong direction.
                                    dVelZ = dVelZ * (directionReversed ? -1 : 1);
                                    userVelocityZ.velocity += dVelZ * factor * adjustFpsFactor;
                                    // The result, combining the 0.005 above with factor 0.8 at 30
                                    // fps, adds 0.004 per frame. The speed is held at zero or
                                    // above forward, and at zero or below in reverse.
                                    if (userVelocityZ.velocity < 0 && !directionReversed)
                                        userVelocityZ.velocity = 0;
                                    if (userVelocityZ.velocity > 0 && directionReversed)
                                        userVelocityZ.velocity = 0;
                                    simconnect.SetDataOnSimObject(DEFINITIONS.SET_Z_VELOCITY, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, userVelocityZ);
                                }
                                txtDisplay = txtDisplay + "\n\n5: disconnect tow bar";
                                // "push back 2" is the traffic state taken as pushback clearance.
                                // The text then shows CLEARED TO PUSH, and bRelease_Click will
                                // hand over the flight plan.
                                if (!pushReleased && pushData.trafficState.Equals("push back 2"))
                                {
                                    pushReleased = true;
                                    aiStateLock = false;
                                }
                                // Hands the aircraft back to AI control once per release, when its
                                // traffic state becomes "pre taxi out".
                                if(!aiStateLock &&pushData.trafficState.Equals("pre taxi out"))
                                {
                                    aiStateLock = true;
                                    simconnect.AIReleaseControl(currentPush.objectId, DATA_REQUESTS.RELEASE_CONTROL);
                                }

                                break;
                            case OP_STATE.WAVE_OFF:
                                // While the bar hangs on the tug, it is swung by 0.9 of the tug's
                                // heading change each frame, in the opposite direction.
                                RepositionTowBarOnTug(-angleChange * 0.9);
                                txtDisplay = pushData.atcAirline + " " + pushData.atcFlightNumber + ": " + pushData.atcModel + " " + pushData.fromAirport + " - " + pushData.toAirport + " -> " + pushData.assignedRunway;
                                txtDisplay = txtDisplay + "\n\n5: wave off and release";
                                break;
                            default:
                                break;
                        }

                        // Outside pushback, reverse mode drives the tug backwards. At rest with
                        // full throttle the delta is −0.02 × 1 × (1 − 0) = −0.02. Closed throttle
                        // adds 0.01 toward zero, brakes add 0.2 × b, and the speed is kept at zero
                        // or below.
                        if (directionReversed && opState != OP_STATE.PUSHBACK)
                        {
                            double dVelZ = -(0.02 * userData.percentThrottle) * (1 - userData.velocityZ / 20);
                            if (userData.percentThrottle == 0)
                                dVelZ = 0.01;
                            dVelZ += 0.02 * (userData.percentBrakes * 10);
                            userVelocityZ.velocity += dVelZ * adjustFpsFactor;
                            if (userVelocityZ.velocity > 0)
                                userVelocityZ.velocity = 0;
                            simconnect.SetDataOnSimObject(DEFINITIONS.SET_Z_VELOCITY, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, userVelocityZ);
                        }
                        // ATTACH_TUG refreshes every 0.1 s for its close-range distance readout,
                        // and other states refresh once a second. An empty text leaves the
                        // previous one shown. The sim message window is shown for 1.1 s, slightly
                        // longer than the one-second refresh.
                        TimeSpan refreshSpan = new TimeSpan(DateTime.Now.Ticks - lastDisplayUpdate.Ticks);
                        if (opState == OP_STATE.ATTACH_TUG && refreshSpan.TotalSeconds >= 0.1)
                        {
                            lastDisplayUpdate = DateTime.Now;
                            if (txtDisplay != null && txtDisplay.Length > 0)
                            {
                                PopulateListBox(txtDisplay);
                                if (cbStatusBox.Checked)
                                    simconnect.Text(SIMCONNECT_TEXT_TYPE.MESSAGE_WINDOW, 1.1f, EVENTS.DISPLAY_AVAILABLE_PUSH, txtDisplay);
                            }
                        }
                        else
                                if (refreshSpan.TotalSeconds >= 1 ||
                                (opState == OP_STATE.ATTACH_TUG && refreshSpan.TotalSeconds >= 0.1))
                        {
                            lastDisplayUpdate = DateTime.Now;
                            if (txtDisplay != null && txtDisplay.Length > 0)
                            {
                                PopulateListBox(txtDisplay);
                                if (cbStatusBox.Checked)
                                    simconnect.Text(SIMCONNECT_TEXT_TYPE.MESSAGE_WINDOW, 1.1f, EVENTS.DISPLAY_AVAILABLE_PUSH, txtDisplay);
                            }
                        }
                        break;
                    // Reply for the pushed aircraft: per visual frame during tow-bar placement and
                    // hookup, once a second during pushback.
                    case DATA_REQUESTS.PUSH_DATA_LOOP:
                        // A reply arriving after the push was cleared is ignored.
                        if (currentPush == null)
                            break;
                        pushData = (aiDataStruct)data.dwData[0];
                        double etd = pushData.etd;
                        // With the override set, etd counts down from v × 6000 seconds since the
                        // entry's createTs. For v = 0.15, 300 s after creation, that gives 900 −
                        // 300 = 600 s, shown as 10 minutes.
                        if(pushData.waterRudderHandlePosition > 0)
                        {
                            TimeSpan refSpan = new TimeSpan(DateTime.Now.Ticks - currentPush.createTs.Ticks);
                            etd = pushData.waterRudderHandlePosition * 100 * 60 - refSpan.TotalSeconds;
                        }
                        pushData.etd = Convert.ToInt64(etd); 
                        // The flight plan is built once per push, from airport positions in the
                        // database, with 25000 as its last argument. It stays null if either
                        // airport is missing, and then release ends the push without a plan.
                        if (aifp == null)
                        {
                            AirportInformation aifpFrom = profile.gateinfo.GetAirport(pushData.fromAirport);
                            AirportInformation aifpTo = profile.gateinfo.GetAirport(pushData.toAirport);
                            if(aifpFrom != null && aifpTo != null)
                                aifp = new AiFlightPlan(pushData.fromAirport, aifpFrom.latitude, aifpFrom.longitude, aifpFrom.altitude,
                                    pushData.toAirport, aifpTo.latitude, aifpTo.longitude, aifpTo.altitude, 25000);
                        }
                        lastVelocityUpdate = DateTime.Now;
                        // Only during pushback is the aircraft steered and moved here. The values
                        // are written once a second, matching the loop period.
                        if (opState == OP_STATE.PUSHBACK)
                        {
                            currentPush.currentLoc = new GeoLocation(pushData.latitude, pushData.longitude);
                            currentPush.headingDegrees = GeoCalc.RadiansToDegrees(pushData.heading);
                            // aircraftAngle is the bearing from the aircraft's attach point to the
                            // tug hitch, taken relative to the aircraft heading with
                            // GeoCalc.GetAngleBetween.
                            aircraftAngle = GeoCalc.degreeBearing(currentPush.AttachPoint, userTowbarAttachPoint);
                            aircraftAngle = GeoCalc.GetAngleBetween(currentPush.headingDegrees, aircraftAngle);
                            // The nose wheel is turned against the bar angle in proportion to it.
                            // For example, 30° gives a rudder position of −30 / 90 ≈ −0.33, and
                            // 90° gives −1.
                            pushNoseWheel.rudderPosition = -aircraftAngle / 90;
                            simconnect.SetDataOnSimObject(DEFINITIONS.RUDDER_PEDAL_STRUCT, currentPush.objectId, SIMCONNECT_DATA_SET_FLAG.DEFAULT, pushNoseWheel);
                            simconnect.SetDataOnSimObject(DEFINITIONS.RUDDER_STRUCT, currentPush.objectId, SIMCONNECT_DATA_SET_FLAG.DEFAULT, pushNoseWheel);
                            double aircraftAngleRad = GeoCalc.DegreesToRadians(aircraftAngle);
                            // towBarAngle is the bearing from the tug hitch back to the aircraft,
                            // relative to the tug heading. It sets how much of the tug speed acts
                            // along the bar.
                            towBarAngle = GeoCalc.degreeBearing(userTowbarAttachPoint, currentPush.AttachPoint);
                            towBarAngle = GeoCalc.GetAngleBetween(userPosition.Heading, towBarAngle);
                            double towBarAngleRad = GeoCalc.DegreesToRadians(towBarAngle);
                            // Push speed is the tug speed projected onto the bar, cos(towBarAngle)
                            // × velocityZ. At 3 ft/s and 0° the full 3 is used.
                            double vZpush = userData.velocityZ * Math.Cos(towBarAngleRad);
                            // Adds or subtracts, by the sign of towBarAngle, a term from the tug's
                            // yaw rate at the userPbOffsetZ distance.
                            double vZpushRot = userPbOffsetZ * Math.Sin(userData.yRotation / 2);
                            if (towBarAngleRad < 0)
                                vZpush = vZpush - vZpushRot;
                            else
                                vZpush = vZpush + vZpushRot;
                            // Corrects toward a bar length of 12.82. A gap of 13.32 gives −0.5 /
                            // 10 = −0.05, so the aircraft is pushed slightly slower and the gap
                            // closes.
                            double distF = GeoCalc.distanceFeet(currentPush.AttachPoint, userTowbarAttachPoint);
                            double distDiff = 12.82 - distF;
                            vZpush += distDiff / 10;
                            // Turn rate follows the bar angle over currentPush.pushbackOffsetZ,
                            // which already holds the +6 from AttachTowBar and any key nudges. For
                            // example, vZpush 3, 30° and offset 50 give −2 × asin(0.015) × 0.9 ≈
                            // −0.027 rad/s. At 0° there is no turn.
                            pushVelocityZ.yRotation = -2 * Math.Asin(vZpush * Math.Sin(aircraftAngleRad) / (2 * currentPush.pushbackOffsetZ)) * 0.9;
                            pushVelocityZ.xRotation = 0 ;
                            pushVelocityZ.zRotation = 0 ;

                            // The aircraft moves backwards at the push speed reduced by
                            // cos(aircraftAngle). At 0° and 3 ft/s zVelocity is −3.
                            pushVelocityZ.zVelocity = -vZpush * Math.Cos(aircraftAngleRad);
                            simconnect.SetDataOnSimObject(DEFINITIONS.SET_VELROT, currentPush.objectId, SIMCONNECT_DATA_SET_FLAG.DEFAULT, pushVelocityZ);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                profile.logIt("simconnect_OnRecvSimobjectData" + ex.Message);
            }
        }

        /// <summary>
        /// Collects push candidates from the AI scan. Each reply is one aircraft, which is added,
        /// updated or dropped from availablePushes according to the filter.
        /// </summary>
        private void simconnect_OnRecvSimobjectDataBytype(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
        {
            try {
                DATA_REQUESTS requestId = (DATA_REQUESTS)data.dwRequestID;

                if (requestId == DATA_REQUESTS.REQUEST_AI_DATA)
                {
                    lastAiUpdate = DateTime.Now;
                    // While an aircraft is being handled, scan replies are ignored, so
                    // availablePushes does not change during a push.
                    if (data.dwObjectID != 0 && currentPush == null)
                    {
                        aiData = (aiDataStruct)data.dwData[0];
                        // Only AI airplanes, matched case-insensitively on category, with
                        // |pushbackOffsetZ| above 15 are considered. Other aircraft are neither
                        // added nor removed.
                        if (aiData.isUserSim == 0 && aiData.category.ToLower().Equals("airplane") &&
                            Math.Abs(aiData.pushbackOffsetZ) > 15)
                        {
                            // Sleeping aircraft qualify when departure is between 120 and 1800 s
                            // away, that is 2 to 30 minutes, or when the override is set. With
                            // "Include immediate departures" ticked, "flt plan", "preflight
                            // support" and "clearance" also qualify. The strings must match
                            // exactly.
                            if (aiData.trafficState != null &&
                                ((cbImmediate.Checked && (aiData.trafficState.Equals("flt plan") ||
                                aiData.trafficState.Equals("preflight support") || aiData.trafficState.Equals("clearance"))) ||
                            (aiData.trafficState.Equals("sleep")
                                && ((aiData.etd > 120 && aiData.etd < 1800) || aiData.waterRudderHandlePosition > 0))
                            )
                            )
                            {
                                // A new candidate gets a PushedAircraft with its position,
                                // parking, runway, airline, model, etd, pushback offsets and CG
                                // data. Later replies refresh only its runway and etd.
                                if (!availablePushes.ContainsKey(data.dwObjectID))
                                {
                                    string assignedParking = null;
                                    // Parking text is cut at the first comma, so "A 12,X" becomes
                                    // "A 12". With no comma, or a comma at index 0, the whole text
                                    // is kept.
                                    if (aiData.assignedParking != null && aiData.assignedParking.Length > 0)
                                    {
                                        int nParking = aiData.assignedParking.IndexOf(',');
                                        if (nParking > 0)
                                        {
                                            assignedParking = aiData.assignedParking.Substring(0, nParking);
                                        }
                                        else
                                        {
                                            assignedParking = aiData.assignedParking;
                                        }
                                    }
                                    // An aircraft without parking text is skipped for this reply,
                                    // and an existing entry for it is left as it is.
                                    if (assignedParking == null)
                                        return;
                                    PushedAircraft pa = new PushedAircraft(data.dwObjectID, aiData.atcId);

                                    pa.currentLoc = new GeoLocation(aiData.latitude, aiData.longitude, aiData.altitude);
                                    pa.assignedParking = assignedParking;
                                    pa.assignedRunway = aiData.assignedRunway != null ? aiData.assignedRunway : "";
                                    pa.airline = Definitions.Capitalize(aiData.atcAirline);
                                    pa.aircraft = aiData.atcModel != null ? aiData.atcModel : "";
                                    // A new entry's etd is the override v × 6000 as it stands.
                                    // Existing entries subtract the seconds elapsed since their
                                    // createTs.
                                    double etd = aiData.etd;
                                    if (aiData.waterRudderHandlePosition > 0)
                                    {
                                        etd = aiData.waterRudderHandlePosition * 100 * 60;
                                    }
                                    pa.etd = etd;

                                    pa.distance = GeoCalc.distanceFeet(userPosition, pa.currentLoc) * Definitions.FeetInMeters;
                                    pa.bearing = GeoCalc.degreeBearing(userPosition, pa.currentLoc);
                                    pa.headingDegrees = GeoCalc.RadiansToDegrees(aiData.heading);
                                    pa.pushbackOffsetX = aiData.pushbackOffsetX;
                                    pa.pushbackOffsetY = aiData.pushbackOffsetY;
                                    pa.pushbackOffsetZ = aiData.pushbackOffsetZ;
                                    pa.staticCgToGround = aiData.staticCgToGround;
                                    pa.staticPitch = aiData.staticPitch;

                                    availablePushes.Add(pa.objectId, pa);
                                }
                                else
                                {
                                    availablePushes[data.dwObjectID].assignedRunway = aiData.assignedRunway != null ? aiData.assignedRunway : "";
                                    double etd = aiData.etd;
                                    if (aiData.waterRudderHandlePosition > 0)
                                    {
                                        TimeSpan refSpan = new TimeSpan(DateTime.Now.Ticks - availablePushes[data.dwObjectID].createTs.Ticks);
                                        etd = aiData.waterRudderHandlePosition * 100 * 60 - refSpan.TotalSeconds;
                                    }
                                    availablePushes[data.dwObjectID].etd = etd;
                                }
                            }
                            else
                            {
                                // An aircraft that no longer meets the state filter is dropped, so
                                // the list shrinks as aircraft wake up or move on.
                                if (availablePushes.ContainsKey(data.dwObjectID))
                                {
                                    availablePushes.Remove(data.dwObjectID);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                profile.logIt("simconnect_OnRecvSimobjectDataBytype" + ex.Message);
            }
        }
        /// <summary>
        /// Handles sim events as well as the events made by FakeEvent from hotkeys, joysticks,
        /// buttons and list clicks. Any exception is caught and logged.
        /// </summary>
        private void simconnect_OnRecvEvent(SimConnect sender, SIMCONNECT_RECV_EVENT recEvent)
        {
            try
            {
                // Hotkey events call the action of every hotkey whose attachedEvent matches, and
                // nothing else in this method runs for them.
                if (recEvent.uEventID >= (uint)INPUT_EVENTS.HOTKEY_EVENT_BASE
                    && recEvent.uEventID <= (uint)INPUT_EVENTS.HOTKEY_EVENT_END)
                {
                    foreach(GlobalHotkey ghk in hotkeys)
                    {
                        if(recEvent.uEventID == (uint)ghk.attachedEvent)
                        {
                            CallKeyAction(ghk.hkaction);
                        }
                    }
                    return;
                }

                // Menu ids give negative keys and REVERSE_DIRECTION gives 11, so only
                // SELECT_ITEM_1 to SELECT_ITEM_10 fall in the range 1 to 10.
                int key = System.Convert.ToInt32(recEvent.uEventID) - (int)INPUT_EVENTS.NOOP;// MENU_EVENTS.MENU_X base
                if (SelectionWindowOpen && key > 0 && key <= 10)
                {
                    opState = OP_STATE.ATTACH_TOWBAR;// player selects aircraft to push
                    // Picks from the sorted pusaList of the latest frame, which matches the
                    // numbers on screen. A key beyond its length throws, and the catch below logs
                    // it.
                    currentPush = pusaList[key - 1];
                    pushReleased = false;
                    aifp = null;
                    // The bar is created on the aircraft first, and then the warp-or-drive choice
                    // is offered. The next keys 1 and 2 answer that choice.
                    AttachTowBar();
                    SelectionWindowOpen = false;
                    WarpWindowOpen = true;
                    return;
                }
                switch (recEvent.uEventID)
                {
                    case (uint)INPUT_EVENTS.SELECT_ITEM_1:
                        // Key 1 either answers the warp choice or moves the bar by −0.25 along Z.
                        // Key 2 does the same with drive and +0.25.
                        if (WarpWindowOpen)// player selects to warp to tow bar instead of driving
                        {
                            WarpWindowOpen = false;
                            WarpToPlane();
                            opState = OP_STATE.ATTACH_TOWBAR;
                        }
                        else
                            if (opState == OP_STATE.ATTACH_TOWBAR && currentPush != null)
                            {
                                currentPush.pushbackOffsetZ -= 0.25;
                                RepositionTowBar();
                            }
                        break;
                    case (uint)INPUT_EVENTS.SELECT_ITEM_2:
                        if (WarpWindowOpen)// player selects to continue driving
                        {
                            WarpWindowOpen = false;
                            opState = OP_STATE.ATTACH_TOWBAR;
                        }
                        else
                            if (opState == OP_STATE.ATTACH_TOWBAR && currentPush != null)
                            {
                                currentPush.pushbackOffsetZ += 0.25;
                                RepositionTowBar();
                            }
                        break;
                    case (uint)INPUT_EVENTS.SELECT_ITEM_3:
                        // Keys 3 and 4 move the bar by −0.15 and +0.15 along Y, and only before
                        // hookup.
                        if (opState == OP_STATE.ATTACH_TOWBAR && currentPush != null)
                        {
                            currentPush.pushbackOffsetY -= 0.15;
                            RepositionTowBar();
                        }
                        break;
                    case (uint)INPUT_EVENTS.SELECT_ITEM_4:
                        if (opState == OP_STATE.ATTACH_TOWBAR && currentPush != null)
                        {
                            currentPush.pushbackOffsetY += 0.15;
                            RepositionTowBar();
                        }
                        break;
                    case (uint)INPUT_EVENTS.SELECT_ITEM_5:
                        // Key 5 depends on state. In ATTACH_TOWBAR, once the warp choice is made, it
                        // confirms the bar position and opens the tow bar camera. In PUSHBACK it moves
                        // the bar onto the tug and enters WAVE_OFF. Otherwise, the warp choice included,
                        // it releases.
                        if (opState == OP_STATE.ATTACH_TOWBAR && currentPush != null && !WarpWindowOpen)// tow bar positioned properly
                        {
                            opState = OP_STATE.ATTACH_TUG;
                            simconnect.OpenView("Tow bar", "Tow bar");
                            simconnect.SetCameraWindowPosition("Tow bar", 1100, 200);
                            simconnect.SetCameraWindowSize("Tow bar", 300, 300);
                        }
                        else
                        if(opState == OP_STATE.PUSHBACK)
                        { //Allow user to disengage from towing (for safety)
                            AttachTowBarToTug();
                            opState = OP_STATE.WAVE_OFF;
                        }
                        else
                            bRelease_Click(null, null);

                        break;
                    // Reverse mode opens a left mirror view and turning it off closes it. The flag
                    // changes both speed models in the frame handler.
                    case (uint)INPUT_EVENTS.REVERSE_DIRECTION:
                        directionReversed = !directionReversed;
                        if (directionReversed)
                        {
                            simconnect.OpenView("Mirror Left", "Mirror Left");
                            simconnect.SetCameraWindowPosition("Mirror Left", 0, 200);
                            simconnect.SetCameraWindowSize("Mirror Left", 150, 300);

                        }
                        else
                            simconnect.CloseView("Mirror Left");
                        break;
                    // When idle, starts selection. Otherwise the push is released first and the
                    // state is set to NONE.
                    case (uint)MENU_EVENTS.MENU_STARTSTOP_APP:
                        if (opState == OP_STATE.NONE)
                        {
                            lastAiUpdate = DateTime.Now;
                            SelectionWindowOpen = true;
                            opState = OP_STATE.SELECT_AIRCRAFT;
                        }
                        else
                        {
                            bRelease_Click(null, null);
                            opState = OP_STATE.NONE;
                        }
                        break;
                    case (uint)MENU_EVENTS.MENU_SWITCH_TO_TUG:// Switch back to tug if lost
                        simconnect.ChangeVehicle("LTD Tug");
                        break;
                    // Calibrates userPbOffsetZ so the tug hitch lands on the bar: the distance to
                    // TowBarPoint is added if the bar lies ahead within ±90° and subtracted if it
                    // lies behind.
                    case (uint)MENU_EVENTS.MENU_ATTACH_TO_TUG_NOW:
                        double distance = GeoCalc.distanceFeet(userTowbarAttachPoint, currentPush.TowBarPoint);
                        double bearing = GeoCalc.degreeBearing(userTowbarAttachPoint, currentPush.TowBarPoint);
                        double bearingFromTB = GeoCalc.GetAngleBetween(userPosition.Heading, bearing);
                        if (bearingFromTB > 90 || bearingFromTB < -90)
                        {
                            userPbOffsetZ -= distance;
                        }
                        else
                        {
                            userPbOffsetZ += distance;
                        }

                        break;
                    case (uint)MENU_EVENTS.MENU_QUIT:
                        Close();
                        break;
                    case (uint)INPUT_EVENTS.NOOP:
                        break;
                }

            }
            catch (Exception ex)
            {
                profile.logIt("simconnect_OnRecvEvent" + ex.Message);
            }
        }
        #endregion
        /// <summary>
        /// Moves the tug to face the aircraft near its attach point, with its altitude adjusted for
        /// the different CG heights of the two aircraft. It does nothing without a current push.
        /// </summary>
        private void WarpToPlane()
        {
            if (currentPush == null)
                return;
            setPositionStruct position = new setPositionStruct();
            // The target lies 35 / Definitions.NmInFeet from the aircraft's attach point along the
            // aircraft heading.
            GeoLocation targetPosition = GeoCalc.FindPointAtDistanceFrom(currentPush.AttachPoint, currentPush.headingDegrees, 35 / Definitions.NmInFeet);

            position.latitude = targetPosition.Latitude;
            position.longitude = targetPosition.Longitude;
            // Aircraft altitude minus its CG-to-ground height gives the ground level, and the
            // tug's own CG-to-ground height is added back on top.
            position.altitude = currentPush.currentLoc.Altitude - currentPush.staticCgToGround + userData.staticCgToGround;
            position.pitch = userData.pitch;
            position.bank = userData.bank;
            // The tug faces the opposite way. For example, an aircraft heading of 270 gives 450,
            // wrapped to 90, and the result is then converted to radians as SET_POSITION_STRUCT
            // expects.
            position.heading = currentPush.headingDegrees + 180;
            if (position.heading > 360)
                position.heading -= 360;
            position.heading = GeoCalc.DegreesToRadians(position.heading);
            simconnect.SetDataOnSimObject(DEFINITIONS.SET_POSITION_STRUCT, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, position);
        }
        /// <summary>
        /// Creates the tow bar attached to the aircraft at its pushback contact point. The id
        /// arrives later with request ATTACH_TOW_BAR.
        /// </summary>
        private void AttachTowBar()
        {
            // These increments change the PushedAircraft's own offsets. Later bar moves and the
            // pushback turn rate all use the shifted values.
            currentPush.pushbackOffsetY += 3;
            currentPush.pushbackOffsetZ += 6;

            SIMCONNECT_DATA_XYZ offsetTo;
            offsetTo.x = 0;
            offsetTo.y = currentPush.pushbackOffsetY * Definitions.FeetInMeters;
            offsetTo.z = currentPush.pushbackOffsetZ * Definitions.FeetInMeters;
            SIMCONNECT_DATA_PBH anglesTo;
            anglesTo.Pitch = 0;
            anglesTo.Bank = 0;
            anglesTo.Heading = 0 ;

            SIMCONNECT_DATA_XYZ offsetFrom;
            offsetFrom.z = 0;
            offsetFrom.x = 0;
            offsetFrom.y = 0;
            SIMCONNECT_DATA_PBH anglesFrom;
            anglesFrom.Pitch = 0;
            anglesFrom.Bank = 0;
            anglesFrom.Heading = 0;
            simconnect.AttachObjectToSimObject(currentPush.objectId, offsetTo, anglesTo, "LTD_Towbar", offsetFrom, anglesFrom, DATA_REQUESTS.ATTACH_TOW_BAR);
        }
        /// <summary>
        /// The bar is detached and reattached at the current aircraft offsets, with its heading
        /// turned by aircraftAngle. It does nothing without a push or a bar.
        /// </summary>
        private void RepositionTowBar()
        {
            if (currentPush == null || attachedTowBarId == 0)
                return;
            // The bar must be released before it is attached again at the new offset or angle.
            simconnect.ReleaseSimObjectFromSimObject(currentPush.objectId, attachedTowBarId);
            SIMCONNECT_DATA_XYZ offsetTo;
            offsetTo.x = 0;
            offsetTo.y = currentPush.pushbackOffsetY * Definitions.FeetInMeters;
            offsetTo.z = currentPush.pushbackOffsetZ * Definitions.FeetInMeters;
            SIMCONNECT_DATA_PBH anglesTo;
            anglesTo.Pitch = 0;
            anglesTo.Bank = 0;
            anglesTo.Heading = 0;

            SIMCONNECT_DATA_XYZ offsetFrom;
            offsetFrom.z = 0;
            offsetFrom.x = 0;
            offsetFrom.y = 0;
            SIMCONNECT_DATA_PBH anglesFrom;
            anglesFrom.Pitch = 0;
            anglesFrom.Bank = 0;
            anglesFrom.Heading = GeoCalc.DegreesToRadians(aircraftAngle);
            simconnect.AttachSimObjectToSimObject(currentPush.objectId, offsetTo, anglesTo, attachedTowBarId, offsetFrom, anglesFrom);

        }
        /// <summary>
        /// Moves the bar from the aircraft onto the tug, ahead of the hitch by the 12.82 bar length
        /// and turned by π. The swing angle starts again from zero.
        /// </summary>
        private void AttachTowBarToTug()
        {
            if (currentPush == null || attachedTowBarId == 0)
                return;
            simconnect.ReleaseSimObjectFromSimObject(currentPush.objectId, attachedTowBarId);
            SIMCONNECT_DATA_XYZ offsetTo;
            offsetTo.x = 0;
            offsetTo.y = userPbOffsetY * Definitions.FeetInMeters;
            offsetTo.z = (userPbOffsetZ + 12.82) * Definitions.FeetInMeters;
            SIMCONNECT_DATA_PBH anglesTo;
            anglesTo.Pitch = 0;
            anglesTo.Bank = 0;
            anglesTo.Heading = 0;

            SIMCONNECT_DATA_XYZ offsetFrom;
            offsetFrom.z = 0;
            offsetFrom.x = 0;
            offsetFrom.y = 0;
            SIMCONNECT_DATA_PBH anglesFrom;
            anglesFrom.Pitch = 0;
            anglesFrom.Bank = 0;
            anglesFrom.Heading = Math.PI;
            tugTowBarAngle = 0;


            simconnect.AttachSimObjectToSimObject(SimConnect.SIMCONNECT_OBJECT_ID_USER, offsetTo, anglesTo, attachedTowBarId, offsetFrom, anglesFrom);
        }
        /// <summary>
        /// Swings the bar on the tug. It follows heading changes, relaxes toward straight while the
        /// heading is steady, and is clamped to ±1.5 rad.
        /// </summary>
        private void RepositionTowBarOnTug(double headingDiff)
        {
            if (attachedTowBarId == 0)
                return;
            simconnect.ReleaseSimObjectFromSimObject(SimConnect.SIMCONNECT_OBJECT_ID_USER, attachedTowBarId);

            // Heading changes are added with their sign, so the bar lags the turn by 0.9 of the
            // tug's yaw, a factor supplied by the caller.
            double zRot = Math.Abs(headingDiff);
            if (headingDiff > 0)
            {
                tugTowBarAngle = tugTowBarAngle + zRot;
            }
            if (headingDiff < 0)
            {
                tugTowBarAngle = tugTowBarAngle - zRot;
            }
            // Under 0.0017 rad of change, the angle drifts toward zero by |velocityZ| / 1000 per
            // frame. At 5 ft/s that is 0.005 rad per frame.
            if (Math.Abs(headingDiff) < 0.0017)
            {
                zRot = Math.Abs(userData.velocityZ / 1000);
                if (tugTowBarAngle > 0)
                {
                    tugTowBarAngle = tugTowBarAngle - zRot;
                }
                if (tugTowBarAngle < 0)
                {
                    tugTowBarAngle = tugTowBarAngle + zRot;
                }
            }
            if (tugTowBarAngle > 1.5)
                tugTowBarAngle = 1.5;
            if (tugTowBarAngle < -1.5)
                tugTowBarAngle = -1.5;
            SIMCONNECT_DATA_XYZ offsetTo;
            double towBarLength = 12.82;
            // The bar's far end sits on a circle of radius 12.82. At angle 0 it is straight ahead
            // at userPbOffsetZ + 12.82, and at 0.5 rad it is offset sideways by 12.82 × sin(−0.5)
            // ≈ −6.15.
            offsetTo.x = (towBarLength * Math.Sin(-tugTowBarAngle)) * Definitions.FeetInMeters;
            offsetTo.y = userPbOffsetY * Definitions.FeetInMeters;
            offsetTo.z = (userPbOffsetZ + towBarLength * Math.Cos(tugTowBarAngle)) * Definitions.FeetInMeters;
            SIMCONNECT_DATA_PBH anglesTo;
            anglesTo.Pitch = 0;
            anglesTo.Bank = 0;
            anglesTo.Heading = -tugTowBarAngle;

            SIMCONNECT_DATA_XYZ offsetFrom;
            offsetFrom.z = 0;
            offsetFrom.x = 0;
            offsetFrom.y = 0;
            SIMCONNECT_DATA_PBH anglesFrom;
            anglesFrom.Pitch = 0;
            anglesFrom.Bank = 0;
            anglesFrom.Heading = Math.PI;
            simconnect.AttachSimObjectToSimObject(SimConnect.SIMCONNECT_OBJECT_ID_USER, offsetTo, anglesTo, attachedTowBarId, offsetFrom, anglesFrom);
        }
        /// <summary>
        /// The bar is detached from both the tug and the aircraft, because it may hang on either,
        /// and is then deleted. currentPush must be non-null here.
        /// </summary>
        private void ReleaseTowBar()
        {
            simconnect.ReleaseSimObjectFromSimObject(SimConnect.SIMCONNECT_OBJECT_ID_USER, attachedTowBarId);
            simconnect.ReleaseSimObjectFromSimObject(currentPush.objectId, attachedTowBarId);
            simconnect.AIRemoveObject(attachedTowBarId, DATA_REQUESTS.REMOVE_OBJECT);
            // Clearing the id makes every bar reposition method return early until a new bar is
            // created.
            attachedTowBarId = 0;

        }
        /// <summary>
        /// Clamps the value to ±16383, so 20000 becomes 16383. Non-negative values are returned
        /// unchanged. Negative ones come back as 0xFFFFFFFF + val, computed in long arithmetic, so
        /// −16383 becomes 0xFFFFC000.
        /// </summary>
        private UInt32 EncodeInt(int val)
        {
            if (val > 16383) val = 16383;
            if (val < -16383) val = -16383;
            if (val >= 0)
                return System.Convert.ToUInt32(val);
            else
                return System.Convert.ToUInt32(0xffffffff + val);
        }

        #region Functions
        /// <summary>
        /// Replaces all placement markers: every earlier marker is removed first, then one is
        /// created at each given location, with ids collected in simconnect_OnRecvAssignedId.
        /// </summary>
        internal void ShowMarkers(List<GeoLocation> markers)
        {
            foreach (uint markerId in markerIds)
            {
                simconnect.AIRemoveObject(markerId, DATA_REQUESTS.REMOVE_OBJECT);
            }
            markerIds.Clear();

            foreach (GeoLocation markerPos in markers)
            {
                SIMCONNECT_DATA_INITPOSITION initPos = new SIMCONNECT_DATA_INITPOSITION();
                initPos.Latitude = markerPos.Latitude;
                initPos.Longitude = markerPos.Longitude;
                initPos.Altitude = 20000;
                initPos.OnGround = 1;
                simconnect.AICreateSimulatedObject("LWR_PLACEMENT_MARKER", initPos, DATA_REQUESTS.MARKER_CREATE);
            }
        }
        #endregion

        /// <summary>
        /// Marks the tug hitch and, during a push, the aircraft's attach point, so their alignment
        /// can be checked visually.
        /// </summary>
        private void bMarkers_Click(object sender, EventArgs e)
        {
            List<GeoLocation> markers = new List<GeoLocation>();
            markers.Add(userTowbarAttachPoint);
            if (currentPush != null)
                markers.Add(currentPush.AttachPoint);
            ShowMarkers(markers);
        }

        /// <summary>
        /// Stops the aircraft data loop and removes the tow bar. After pushback clearance, with
        /// both airports in the database, currentPush is kept so FPTimer can assign the flight
        /// plan, and the aircraft list opens only then; otherwise the push ends at once. While
        /// FPTimer runs, a release leaves the push and its plan alone.
        /// </summary>
        private void bRelease_Click(object sender, EventArgs e)
        {
            if (currentPush != null && !FPTimer.Enabled)
            {
                simconnect.RequestDataOnSimObject(DATA_REQUESTS.PUSH_DATA_LOOP, DEFINITIONS.AI_DATASTRUCT, currentPush.objectId, SIMCONNECT_PERIOD.NEVER, 0, 0, 0, 0);
                ReleaseTowBar();
                // Only a cleared push with a built plan keeps currentPush. The plan file is
                // written here and FPTimer sends it on its sixteenth tick.
                if (pushReleased && aifp != null)
                {
                    pushReleased = false;
                    aifp.writeIFRPlanToFile();
                    FpTimeout = 0;
                    FPTimer.Start();
                }
                else
                {
                    currentPush = null;
                }

            }
            // The bend angles are reset so the 75° check of the next push does not act on values
            // left over from this one.
            aircraftAngle = 0;
            towBarAngle = 0;
            SelectionWindowOpen = !FPTimer.Enabled;
            opState = OP_STATE.SELECT_AIRCRAFT;
        }
        /// <summary>
        /// Plays the given effect 12.82 units behind the tug, near the bar joint.
        /// </summary>
        private void CreateTowBarSound(string effect)
        {
            SIMCONNECT_DATA_LATLONALT userLocation = new SIMCONNECT_DATA_LATLONALT();
            SIMCONNECT_DATA_XYZ offset = new SIMCONNECT_DATA_XYZ();
            offset.x = 0;
            offset.y = 0;
            offset.z = -12.82;
            simconnect.CreateEffect(effect, userLocation, offset, true, SimConnect.SIMCONNECT_OBJECT_ID_USER, DATA_REQUESTS.SOUND_EFFECT, 1);
        }

        /// <summary>
        /// Rebuilds the airport database from every scenery folder listed in the scenery
        /// configuration. It keeps one record per ICAO code and commits in batches.
        /// </summary>
        private void ScanScenery()
        {
            this.Cursor = Cursors.WaitCursor;
            simconnect.Text(SIMCONNECT_TEXT_TYPE.SCROLL_GREEN, 30, EVENTS.DISPLAY_SCAN_STATUS,
                "Scanning scenery");
            SceneryFinder sf = new SceneryFinder();
            sf.ReadSceneryCfgs();
            Dictionary<string, AirportSubSection> uniqueAirports = new Dictionary<string, AirportSubSection>();
            int cnt = 0;
            // The database is cleared first, so a scan always rebuilds it from scratch rather than
            // merging.
            profile.gateinfo.ClearDatabase();
            profile.gateinfo.BeginTransaction();
            foreach (SceneryElement se in sf.sections)
            {
                if (se.Local == null || se.Local.Length == 0)
                    continue;
                String path = se.Local;
                // A relative path is joined to the add-on package path for add-on XML entries, and
                // to the simulator folder otherwise. For example, "Addon Scenery\Foo" becomes the
                // simulator path plus "Addon Scenery\Foo\scenery".
                if (!Path.IsPathRooted(path))
                {
                    if (se.parent == PARENT.ADDONXML)
                    {
                        path = Path.Combine(se.packageRef.Path, path);
                    }
                    else
                    {
                        path = Path.Combine(sf.PathToSimulator, path);
                    }
                }
                // "\scenery" is appended unless the lower-cased path already ends with it. Folders
                // that do not exist are skipped.
                if (!path.ToLower().EndsWith("" + Path.DirectorySeparatorChar + "scenery"))
                {
                    path = Path.Combine(path, "scenery");
                }
                DirectoryInfo di = new DirectoryInfo(path);
                if (!di.Exists)
                    continue;
                FileInfo[] files = di.GetFiles("*.bgl");
                foreach (FileInfo fi in files)
                {
                    // Empty BGL files are skipped before parsing.
                    if (fi.Length == 0)
                        continue;
                    using (FileStream fileStream = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read))
                    {
                        // Header reads the section list from the stream. Only AIRPORT sections are
                        // turned into records.
                        Header header = new Header(fileStream);
                        foreach (Section section in header.sections)
                        {
                            foreach (SubSection subsection in section.subSections)
                            {
                                if (section.type == (UInt32)SECTION_TYPE.AIRPORT)
                                {
                                    foreach (AirportSubSection record in subsection.subSectionData)
                                    {
                                        AirportSubSection existing;
                                        // The first record for an ICAO code wins. The exception is
                                        // an entry with no runways, which is deleted and replaced
                                        // by a later record that has runways.
                                        if (uniqueAirports.TryGetValue(record.icao, out existing))
                                        {
                                            if (existing.numRunways == 0 && record.numRunways > 0)
                                            {
                                                //This entry better
                                                uniqueAirports.Remove(record.icao);
                                                profile.gateinfo.DeleteAirport(record.icao);
                                            }
                                        }
                                        if (!uniqueAirports.ContainsKey(record.icao))
                                        {

                                            AirportInformation rec = new AirportInformation();
                                            rec.latitude = record.latitude;
                                            rec.longitude = record.longitude;
                                            rec.altitude = Math.Round(record.altitude);
                                            rec.icao = record.icao;
                                            profile.gateinfo.AddAirport(rec);
                                            uniqueAirports.Add(record.icao, record);

                                            cnt++;
                                            // Commits every 498 new airports and reopens a
                                            // transaction. With 1200 airports, commits happen at
                                            // 498, at 996, and finally at the end for the
                                            // remaining 204.
                                            if (cnt >= 498)
                                            {
                                                cnt = 0;
                                                profile.gateinfo.CommitTransaction();
                                                simconnect.Text(SIMCONNECT_TEXT_TYPE.SCROLL_GREEN, 30, EVENTS.DISPLAY_SCAN_STATUS,
                                                    "Scanning scenery");
                                                profile.gateinfo.BeginTransaction();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        continue;
                    }
                }
            }
            // Any exception from the last commit is swallowed, so the cursor is still reset.
            try
            {
                profile.gateinfo.CommitTransaction();
            }
            catch { }
            this.Cursor = Cursors.Default;
        }
        /// <summary>
        /// Shows the text one line per list item, splitting on '\n'. Text identical to the last
        /// call leaves the list untouched, which avoids flicker on every refresh.
        /// </summary>
        private void PopulateListBox(String valStr)
        {
            if (lastValStr == null || !lastValStr.Equals(valStr))
            {
                String[] lines = valStr.Split(new char[] { '\n' });
                lbOutput.Items.Clear();
                foreach (String line in lines)
                {
                    lbOutput.Items.Add(line == null ? "" : line);
                }
                // Processes pending window messages so the new lines paint while this code is
                // still running inside message handling.
                Application.DoEvents();
            }
            lastValStr = valStr;
        }
        String lastValStr = null;

        /// <summary>
        /// Only the first character of the clicked line matters. For example, "3: …" sends
        /// SELECT_ITEM_3 and "0" sends SELECT_ITEM_10, matching the tenth entry's label. Lines
        /// without a leading digit send nothing.
        /// </summary>
        private void lbOutput_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (lbOutput.SelectedItem != null)
            {
                String step = lbOutput.SelectedItem.ToString();
                if (step.Length > 0)
                {
                    INPUT_EVENTS evt = INPUT_EVENTS.NOOP;
                    switch (step[0])
                    {
                        case '1':
                            evt = INPUT_EVENTS.SELECT_ITEM_1;
                            break;
                        case '2':
                            evt = INPUT_EVENTS.SELECT_ITEM_2;
                            break;
                        case '3':
                            evt = INPUT_EVENTS.SELECT_ITEM_3;
                            break;
                        case '4':
                            evt = INPUT_EVENTS.SELECT_ITEM_4;
                            break;
                        case '5':
                            evt = INPUT_EVENTS.SELECT_ITEM_5;
                            break;
                        case '6':
                            evt = INPUT_EVENTS.SELECT_ITEM_6;
                            break;
                        case '7':
                            evt = INPUT_EVENTS.SELECT_ITEM_7;
                            break;
                        case '8':
                            evt = INPUT_EVENTS.SELECT_ITEM_8;
                            break;
                        case '9':
                            evt = INPUT_EVENTS.SELECT_ITEM_9;
                            break;
                        case '0':
                            evt = INPUT_EVENTS.SELECT_ITEM_10;
                            break;
                    }
                    if (evt != INPUT_EVENTS.NOOP)
                    {
                        FakeEvent(evt);
                    }
                }
            }
        }
        /// <summary>
        /// Builds an event with just the id and calls the SimConnect event handler directly. The
        /// handler never reads the sender, so passing null is acceptable.
        /// </summary>
        private void FakeEvent(INPUT_EVENTS evt)
        {
            SIMCONNECT_RECV_EVENT emulatedEvent = new SIMCONNECT_RECV_EVENT();
            emulatedEvent.uEventID = (uint)evt;
            simconnect_OnRecvEvent(null, emulatedEvent);
        }
        private void FakeEvent(MENU_EVENTS mevt)
        {
            SIMCONNECT_RECV_EVENT emulatedEvent = new SIMCONNECT_RECV_EVENT();
            emulatedEvent.uEventID = (uint)mevt;
            simconnect_OnRecvEvent(null, emulatedEvent);
        }

        private void bStart_Click(object sender, EventArgs e)
        {
            FakeEvent(MENU_EVENTS.MENU_STARTSTOP_APP);
        }

        private void bScanScenery_Click(object sender, EventArgs e)
        {
            ScanScenery();
        }

        private void bSwitchToTug_Click(object sender, EventArgs e)
        {
            FakeEvent(MENU_EVENTS.MENU_SWITCH_TO_TUG);
        }

        private void bAttach_Click(object sender, EventArgs e)
        {
            FakeEvent(MENU_EVENTS.MENU_ATTACH_TO_TUG_NOW);
        }

        private void cbStatusBox_Click(object sender, EventArgs e)
        {
            ValvaRio.Properties.Settings.Default.ShowMessageBox = cbStatusBox.Checked;
        }

        /// <summary>
        /// Unregisters and drops every current hotkey, rebuilds them from the profile when it has
        /// hotkey entries, registers them, and then re-pairs joysticks.
        /// </summary>
        private void UpdateHotkeys()
        {
            foreach (GlobalHotkey ghk in hotkeys)
            {
                ghk.Unregister();
            }
            hotkeys.Clear();
            if (profile.hotkeyConfigs.globalHotkeys != null &&
                profile.hotkeyConfigs.globalHotkeys.hotkeys != null)
            {
                foreach (HotkeyConfig hkc in profile.hotkeyConfigs.globalHotkeys.hotkeys)
                {
                    hotkeys.Add(hkc.GetHotkey(this));
                }
                foreach (GlobalHotkey ghk in hotkeys)
                {
                    ghk.Register();
                }
            }
            InitActiveJoysticks();
        }
        /// <summary>
        /// The timer stops while the list is rebuilt. Each joystick hotkey is paired with the first
        /// attached device whose InstanceGuid matches, and hotkeys for absent devices are left out.
        /// </summary>
        public void InitActiveJoysticks()
        {
            
            joystickTimer.Stop();
            activeJoysticks.Clear();
            bool joystickUsed = false;
            foreach (GlobalHotkey ghk in hotkeys)
            {
                if (ghk.IsJoystickButton())
                {
                    foreach (ActiveJoystick joy in allJoysticks)
                    {
                        if (joy.joystick.Information.InstanceGuid.Equals(ghk.GetJoystickGuid()))
                        {
                            activeJoysticks.Add(new ActiveJoystick(joy.joystick, ghk));
                            joystickUsed = true;
                            break;
                        }
                    }
                }
            }
            if (joystickUsed)
                joystickTimer.Start();
            
        }
 
        /// <summary>
        /// Polls each hotkey-bound device and fires its action on a new press of the bound button
        /// or POV direction, or on every tick for repeating hotkeys.
        /// </summary>
        private void JoystickTimer_Tick(object sender, EventArgs e)
        {
            foreach(ActiveJoystick aj in activeJoysticks)
            {
                // The same JoystickState is reused and refilled on each tick through
                // GetCurrentState.
                if (aj.joyState == null)
                    aj.joyState = new JoystickState();
                aj.joystick.GetCurrentState(ref aj.joyState);
                int button = aj.ghk.GetJoystickButton();
                if(button>=0)
                {
                    if(aj.joyState.Buttons[button])
                    {
                        // A press fires when the hotkey repeats or the input differs from
                        // activeButton. A non-repeating action then blocks all joystick actions
                        // until its input is released.
                        if (aj.ghk.Repeat() || aj.activeButton != button)
                        {
                            aj.activeButton = button;
                            if (!joystickActionInProgress)
                            {
                                if (!aj.ghk.Repeat()) //if its a single key, dont repeat while button is pressed
                                    joystickActionInProgress = true;
                                // call action
                                CallKeyAction(aj.ghk.hkaction);
                            }
                            // Returning here ends the whole tick, so entries after this one are
                            // checked 100 ms later.
                            return;
                        }
                    }
                    else
                    {
                        // Releasing the active input clears activeButton and the shared block, so
                        // the next press fires.
                        if (aj.activeButton == button)
                        {
                            aj.activeButton = -1;
                            joystickActionInProgress = false;
                            return;
                        }
                    }
                }
                // A POV hotkey fires when the configured controller reports exactly the configured
                // direction value. That value is stored in activeButton the same way a button
                // index is.
                if(aj.ghk.GetJoystickPovControl() >= 0)
                {
                    if(aj.ghk.GetJoystickPovDirection()== aj.joyState.PointOfViewControllers[aj.ghk.GetJoystickPovControl()])
                    {
                        if (aj.ghk.Repeat() || aj.activeButton != aj.ghk.GetJoystickPovDirection())
                        {
                            aj.activeButton = aj.ghk.GetJoystickPovDirection();
                            if (!joystickActionInProgress)
                            {
                                if (!aj.ghk.Repeat()) //if its a single key, dont repeat while button is pressed
                                    joystickActionInProgress = true;
                                // call action
                                CallKeyAction(aj.ghk.hkaction);
                            }
                            return;
                        }
                    }
                    else
                    {
                        if (aj.activeButton == aj.ghk.GetJoystickPovDirection())
                        {
                            aj.activeButton = -1;
                            joystickActionInProgress = false;
                            return;
                        }
                    }
                }
            }

        }
        /// <summary>
        /// Maps hotkey actions to the same events that the sim and the list box produce. Actions
        /// with no mapping leave NOOP and do nothing.
        /// </summary>
        private void CallKeyAction(HOTKEY_ACTION action)
        {
            INPUT_EVENTS evt = INPUT_EVENTS.NOOP;
            switch (action)
            {
                case HOTKEY_ACTION.SOFTKEY_1:
                    evt = INPUT_EVENTS.SELECT_ITEM_1;
                    break;
                case HOTKEY_ACTION.SOFTKEY_2:
                    evt = INPUT_EVENTS.SELECT_ITEM_2;
                    break;
                case HOTKEY_ACTION.SOFTKEY_3:
                    evt = INPUT_EVENTS.SELECT_ITEM_3;
                    break;
                case HOTKEY_ACTION.SOFTKEY_4:
                    evt = INPUT_EVENTS.SELECT_ITEM_4;
                    break;
                case HOTKEY_ACTION.SOFTKEY_5:
                    evt = INPUT_EVENTS.SELECT_ITEM_5;
                    break;
                case HOTKEY_ACTION.SOFTKEY_6:
                    evt = INPUT_EVENTS.SELECT_ITEM_6;
                    break;
                case HOTKEY_ACTION.SOFTKEY_7:
                    evt = INPUT_EVENTS.SELECT_ITEM_7;
                    break;
                case HOTKEY_ACTION.SOFTKEY_8:
                    evt = INPUT_EVENTS.SELECT_ITEM_8;
                    break;
                case HOTKEY_ACTION.SOFTKEY_9:
                    evt = INPUT_EVENTS.SELECT_ITEM_9;
                    break;
                case HOTKEY_ACTION.SOFTKEY_0:
                    evt = INPUT_EVENTS.SELECT_ITEM_10;
                    break;
                case HOTKEY_ACTION.REVERSE_GEAR:
                    evt = INPUT_EVENTS.REVERSE_DIRECTION;
                    break;
            }
            if (evt != INPUT_EVENTS.NOOP)
            {
                FakeEvent(evt);
            }
        }
        #region Hotkeys
        /// <summary>
        /// Puts the hotkey back into the list if Modify took it out, replaces the profile entry for
        /// its action and writes the profile.
        /// </summary>
        public void UpdateHotkey(GlobalHotkey hks)
        {
            HotkeyConfig config = hks.GetConfig();
            // Save puts back the hotkey that Modify took out of the list.
            if (!hotkeys.Contains(hks))
                hotkeys.Add(hks);
            // The outer loop only confirms that a listed hotkey has this action. The profile entry
            // is then found by comparing action values and replaced with the new config.
            foreach (GlobalHotkey hk in hotkeys)
            {
                if (hk.hkaction.Equals(hks.hkaction))
                {
                    for (int i = 0; i < profile.hotkeyConfigs.globalHotkeys.hotkeys.Count; i++)
                    {
                        if (profile.hotkeyConfigs.globalHotkeys.hotkeys[i].action.Equals(config.action))
                        {
                            profile.hotkeyConfigs.globalHotkeys.hotkeys[i] = config;
                            break;
                        }
                    }
                    break;
                }
            }
            profile.WriteXML();
        }
        /// <summary>
        /// Removes the first hotkey with the same action from the list.
        /// </summary>
        public void DeleteHotkey(GlobalHotkey hks)
        {
            foreach (GlobalHotkey hk in hotkeys)
            {
                if (hk.hkaction.Equals(hks.hkaction))
                {
                    // The break is needed because List's foreach enumerator throws on the next
                    // step after the list has been changed.
                    hotkeys.Remove(hk);
                    break;
                }
            }
        }
        /// <summary>
        /// Opens the hotkey dialog modally. The hotkeys are rebuilt when it closes.
        /// </summary>
        private void bHotkeys_Click(object sender, EventArgs e)
        {
            hotkeydlg = new HotkeyAssignment();
            hotkeydlg.StartPosition = FormStartPosition.CenterParent;
            hotkeydlg.FormClosed += new FormClosedEventHandler(AssignmentDlg_FormClosed);
            hotkeydlg.ShowDialog(this);
        }
        /// <summary>
        /// Rebuilds and re-registers all hotkeys from the profile the dialog may have changed, then
        /// re-pairs joysticks.
        /// </summary>
        void AssignmentDlg_FormClosed(object sender, FormClosedEventArgs e)
        {

            hotkeydlg = null;
            if (hotkeys != null)
            {
                foreach (GlobalHotkey ghk in hotkeys)
                {
                    ghk.Unregister();
                }
            }
            hotkeys.Clear();
            foreach (HotkeyConfig hkc in profile.hotkeyConfigs.globalHotkeys.hotkeys)
            {
                hotkeys.Add(hkc.GetHotkey(this));
            }
            foreach (GlobalHotkey ghk in hotkeys)
            {
                ghk.Register();
            }
            InitActiveJoysticks();
        }
        #endregion

        /// <summary>
        /// Stores the new setting and empties the candidate list at once. The next once-a-second
        /// scan refills it under the new state filter.
        /// </summary>
        private void cbImmediate_Click(object sender, EventArgs e)
        {
            ValvaRio.Properties.Settings.Default.IncludeImmediate = cbImmediate.Checked;
            availablePushes.Clear();
        }

        #region Windows Form Designer generated code
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button bClose;
        private System.Windows.Forms.ListBox lbOutput;
        private System.Windows.Forms.Button bScanScenery;
        private System.Windows.Forms.Button bSwitchToTug;
        private System.Windows.Forms.Button bAttach;
        private System.Windows.Forms.CheckBox cbStatusBox;
        private System.Windows.Forms.Button bHotkeys;
        private System.Windows.Forms.CheckBox cbImmediate;

        /// <summary>
        /// Designer dispose pattern: components are disposed only when disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The output list starts with ten single-space items, so its rows are visible before the
        /// first status text arrives.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainDialog));
            this.bClose = new System.Windows.Forms.Button();
            this.lbOutput = new System.Windows.Forms.ListBox();
            this.bScanScenery = new System.Windows.Forms.Button();
            this.bSwitchToTug = new System.Windows.Forms.Button();
            this.bAttach = new System.Windows.Forms.Button();
            this.cbStatusBox = new System.Windows.Forms.CheckBox();
            this.bHotkeys = new System.Windows.Forms.Button();
            this.cbImmediate = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // bClose
            // 
            this.bClose.Location = new System.Drawing.Point(450, 274);
            this.bClose.Name = "bClose";
            this.bClose.Size = new System.Drawing.Size(140, 51);
            this.bClose.TabIndex = 2;
            this.bClose.Text = "Close";
            this.bClose.UseVisualStyleBackColor = true;
            this.bClose.Click += new System.EventHandler(this.bClose_Click);
            // 
            // lbOutput
            // 
            this.lbOutput.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lbOutput.FormattingEnabled = true;
            this.lbOutput.ItemHeight = 20;
            this.lbOutput.Items.AddRange(new object[] {
            " ",
            " ",
            " ",
            " ",
            " ",
            " ",
            " ",
            " ",
            " ",
            " "});
            this.lbOutput.Location = new System.Drawing.Point(12, 12);
            this.lbOutput.Name = "lbOutput";
            this.lbOutput.Size = new System.Drawing.Size(578, 244);
            this.lbOutput.TabIndex = 3;
            this.lbOutput.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.lbOutput_MouseDoubleClick);
            // 
            // bScanScenery
            // 
            this.bScanScenery.Location = new System.Drawing.Point(159, 304);
            this.bScanScenery.Name = "bScanScenery";
            this.bScanScenery.Size = new System.Drawing.Size(140, 34);
            this.bScanScenery.TabIndex = 5;
            this.bScanScenery.Text = "Scan scenery";
            this.bScanScenery.UseVisualStyleBackColor = true;
            this.bScanScenery.Click += new System.EventHandler(this.bScanScenery_Click);
            // 
            // bSwitchToTug
            // 
            this.bSwitchToTug.Location = new System.Drawing.Point(159, 264);
            this.bSwitchToTug.Name = "bSwitchToTug";
            this.bSwitchToTug.Size = new System.Drawing.Size(140, 34);
            this.bSwitchToTug.TabIndex = 6;
            this.bSwitchToTug.Text = "Switch to tug";
            this.bSwitchToTug.UseVisualStyleBackColor = true;
            this.bSwitchToTug.Click += new System.EventHandler(this.bSwitchToTug_Click);
            // 
            // bAttach
            // 
            this.bAttach.Location = new System.Drawing.Point(305, 264);
            this.bAttach.Name = "bAttach";
            this.bAttach.Size = new System.Drawing.Size(140, 34);
            this.bAttach.TabIndex = 7;
            this.bAttach.Text = "Set attachment point";
            this.bAttach.UseVisualStyleBackColor = true;
            this.bAttach.Click += new System.EventHandler(this.bAttach_Click);
            // 
            // cbStatusBox
            // 
            this.cbStatusBox.AutoSize = true;
            this.cbStatusBox.Location = new System.Drawing.Point(12, 274);
            this.cbStatusBox.Name = "cbStatusBox";
            this.cbStatusBox.Size = new System.Drawing.Size(136, 17);
            this.cbStatusBox.TabIndex = 8;
            this.cbStatusBox.Text = "Show sim message box";
            this.cbStatusBox.UseVisualStyleBackColor = true;
            this.cbStatusBox.Click += new System.EventHandler(this.cbStatusBox_Click);
            // 
            // bHotkeys
            // 
            this.bHotkeys.Location = new System.Drawing.Point(304, 304);
            this.bHotkeys.Name = "bHotkeys";
            this.bHotkeys.Size = new System.Drawing.Size(140, 34);
            this.bHotkeys.TabIndex = 9;
            this.bHotkeys.Text = "Controls";
            this.bHotkeys.UseVisualStyleBackColor = true;
            this.bHotkeys.Click += new System.EventHandler(this.bHotkeys_Click);
            // 
            // cbImmediate
            // 
            this.cbImmediate.AutoSize = true;
            this.cbImmediate.Location = new System.Drawing.Point(12, 308);
            this.cbImmediate.Name = "cbImmediate";
            this.cbImmediate.Size = new System.Drawing.Size(111, 30);
            this.cbImmediate.TabIndex = 10;
            this.cbImmediate.Text = "Include immediate\r\ndepartures";
            this.cbImmediate.UseVisualStyleBackColor = true;
            this.cbImmediate.Click += new System.EventHandler(this.cbImmediate_Click);
            // 
            // MainDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(603, 345);
            this.Controls.Add(this.cbImmediate);
            this.Controls.Add(this.bHotkeys);
            this.Controls.Add(this.cbStatusBox);
            this.Controls.Add(this.bAttach);
            this.Controls.Add(this.bSwitchToTug);
            this.Controls.Add(this.bScanScenery);
            this.Controls.Add(this.lbOutput);
            this.Controls.Add(this.bClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "MainDialog";
            this.Text = "ValvaRio";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        #region Structures
        /// <summary>
        /// Field order, types and string sizes must match the AddToDataDefinition calls for
        /// AI_DATASTRUCT one for one, because the reply is copied into this struct in sequence with
        /// Pack = 1; renaming a field here does not change what the sim sends.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
        public struct aiDataStruct
        {
            public double latitude;
            public double longitude;
            public double altitude;
            public double pitch;
            public double bank;
            public double heading;
            /// <summary>
            /// 0 means the aircraft is not the user's. The scan only accepts such aircraft.
            /// </summary>
            public Int64 isUserSim;
            public Int64 etd;
            public double wingSpan;
            public double pushbackOffsetX;
            public double pushbackOffsetY;
            public double pushbackOffsetZ;
            public double staticCgToGround;
            public double staticPitch;
            public double totalWeight;
            public double rudderDeflectionPct;
            /// <summary>
            /// A positive value overrides the departure time as value × 6000 seconds, both in the
            /// scan and in the push data loop.
            /// </summary>
            public double waterRudderHandlePosition;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String atcId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String atcModel;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String atcAirline;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String atcFlightNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public String title;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String fromAirport;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String toAirport;
            /// <summary>
            /// Compared with exact, case-sensitive strings such as "sleep", "push back 2" and "pre
            /// taxi out".
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String trafficState;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String assignedRunway;
            /// <summary>
            /// Only the text before the first comma is kept as the parking name.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String assignedParking;
            /// <summary>
            /// Lower-cased and compared with "airplane" by the scan.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public String category;
        };
        /// <summary>
        /// One double for one-value rudder definitions. Its order and size must match the single
        /// AddToDataDefinition call of each definition that uses it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct setNoseWheelStruct
        {
            public double rudderPosition;
        };
        /// <summary>
        /// Field order matches SET_POSITION_STRUCT. pitch, bank and heading are in radians, which
        /// is why WarpToPlane converts the heading before writing.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct setPositionStruct
        {
            public double latitude;
            public double longitude;
            public double altitude;
            public double pitch;
            public double bank;
            public double heading;
        };
        /// <summary>
        /// Field order, types and the 256-character title must match the USER_DATASTRUCT
        /// definitions one for one. The per-frame reply is copied into this struct in sequence.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
        public struct userDataStruct
        {
            public double latitude;
            public double longitude;
            public double altitude;
            public double pitch;
            public double bank;
            public double heading;
            public double staticCgToGround;
            public double staticPitch;
            /// <summary>
            /// Throttle is compared with 0 and 0.6 by the speed models, and brakes are scaled by
            /// 0.6 in pushback and 0.2 in reverse.
            /// </summary>
            public double percentThrottle;
            public double percentBrakes;
            public double velocityX;
            public double velocityY;
            public double velocityZ;
            public double yRotation;
            /// <summary>
            /// An int, because ZULU TIME is requested as INT32. A wider type here would shift the
            /// title that follows.
            /// </summary>
            public int time;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public String title;
        };
        /// <summary>
        /// The field order Y, X and Z rotation, then Z velocity, must match SET_VELROT. The
        /// pushback branch sets both rotations other than Y to zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct velRotStruct
        {
            public double yRotation;
            public double xRotation;
            public double zRotation;
            public double zVelocity;
        };
        /// <summary>
        /// Shared by SET_Z_VELOCITY and SET_Y_VELOCITY, each of which defines a single double.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct velocityStruct
        {
            public double velocity;
        };
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct wpListStruct
        {
            public SIMCONNECT_DATA_WAYPOINT wp;
        };
    #endregion
    }
}
