/*
 * Test harness that runs the real program inside the test process and drives it only through
 * files, window messages and reflection. Prepare points the program's data, config and registry
 * locations, and its world and joystick files, at a fresh temporary folder, then builds a scenery
 * installation there. Start runs the program's entry point on an STA thread and waits until it
 * connects. Reset brings each test back to the same list of two aircraft. Tests then edit the
 * world file (Set), append keys (Press) and poll with Until on the UI thread (Ui, Get, List) until
 * the program reacts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;


namespace ValvaRio.Tests
{
    /// <summary>
    /// Runs MainDialog on its own UI thread against the SimConnect stand-in, with a world, keys
    /// and joystick file and a Prepar3D installation of its own in a temporary folder.
    /// </summary>
    public static class Sim
    {
        /// <summary>
        /// A new Guid per test run, so runs never share world, key or config files.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "valvario-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string World = Path.Combine(Root, "world.txt");
        public static readonly string Keys = Path.Combine(Root, "world.keys");
        public static readonly string Joysticks = Path.Combine(Root, "joysticks.txt");
        public static readonly string Install = Path.Combine(Root, "Prepar3D v4");
        /// <summary>
        /// Lies outside Root, so this scenery.cfg stays on disk after the run and is overwritten by
        /// each WriteInstallation.
        /// </summary>
        public static readonly string SceneryCfgFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lockheed Martin", "Prepar3D v4");
        /// <summary>
        /// Assigned in Prepare; Reset deletes every *.pln file in it.
        /// </summary>
        public static string ConfigDir;
        /// <summary>
        /// Installed as Console output by Prepare and never replaced, so Output, Count and Tail see
        /// everything written since then.
        /// </summary>
        static readonly Capture output = new Capture();
        /// <summary>
        /// Text of the last message box that AnswerMessageBox closed.
        /// </summary>
        public static string MessageBoxText;
        /// <summary>
        /// Recorded once per Start, before any world file exists.
        /// </summary>
        public static bool ButtonsDisabledBeforeConnect;
        /// <summary>
        /// Null until the first Start succeeds; Reset uses null to run Prepare and a disposed
        /// window to restart.
        /// </summary>
        public static MainDialog Main;
        /// <summary>
        /// The tug's position, equal to the first EDDF record written by WriteInstallation.
        /// </summary>
        public const double Lat = 50.0333, Lon = 8.5706;
        /// <summary>
        /// Keyed by object id; the sorted order makes WriteWorld emit sections by ascending id.
        /// </summary>
        public static SortedDictionary<uint, Dictionary<string, string>> Objects;

        /// <summary>
        /// The environment variables must be set before Start, because the program reads them while
        /// it runs in this same process.
        /// </summary>
        static void Prepare()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("SIMCONNECT_WORLD", World);
            Environment.SetEnvironmentVariable("DIRECTINPUT_JOYSTICKS", Joysticks);
            // Lives under XDG_DATA_HOME as set above; the empty left.pln only lasts until Reset
            // deletes all plans.
            ConfigDir = Path.Combine(Root, "data", "MELBETRA_SI", "ValvaRio_P3D_V4");
            Directory.CreateDirectory(ConfigDir);
            File.WriteAllText(Path.Combine(ConfigDir, "left.pln"), "");
            File.WriteAllText(Path.Combine(ConfigDir, "left.hdf"), "");
            // Same device line that Joystick rewrites, here with an empty button field and -1 for
            // the hat.
            File.WriteAllText(Joysticks, "Pad|6f1d2b61-d5a0-11cf-bfc7-444553540000|1||-1\n");
            WriteInstallation();
            // Done last, so only output produced after setup is captured.
            Console.SetOut(output);
        }

        /// <summary>
        /// Scenery: EDDF and EGLL in an active area, EDDM in an add-on package, LFPG in an inactive
        /// area; EGLL appears twice, first without runways, and EDDF twice, then without runways.
        /// </summary>
        public static void WriteInstallation()
        {
            // Written after Prepare has pointed MONO_REGISTRY_PATH into Root.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Lockheed Martin\Prepar3D v4"))
                key.SetValue("SetupPath", Install);
            Directory.CreateDirectory(Path.Combine(Install, "Scenery", "World", "scenery"));
            Directory.CreateDirectory(Path.Combine(Install, "Scenery", "Off", "scenery"));
            Directory.CreateDirectory(Path.Combine(Root, "package", "airports", "scenery"));
            // Two EDDF records and one EGLL record with runway count 0, mixed with real ones, to
            // exercise duplicate handling.
            BglFile.Write(Path.Combine(Install, "Scenery", "World", "scenery", "a.bgl"),
                new BglFile.Airport { Icao = "EDDF", Lat = 50.0333, Lon = 8.5706, AltMetres = 111, Runways = 4 },
                new BglFile.Airport { Icao = "EDDF", Lat = 1, Lon = 1, AltMetres = 1, Runways = 0 },
                new BglFile.Airport { Icao = "EGLL", Lat = 1, Lon = 1, AltMetres = 1, Runways = 0, Type = 0x003C });
            BglFile.Write(Path.Combine(Install, "Scenery", "World", "scenery", "b.bgl"),
                new BglFile.Airport { Icao = "EGLL", Lat = 51.4775, Lon = -0.4614, AltMetres = 25, Runways = 2 });
            // A zero-length .bgl among the valid files.
            File.WriteAllText(Path.Combine(Install, "Scenery", "World", "scenery", "empty.bgl"), "");
            BglFile.Write(Path.Combine(Install, "Scenery", "Off", "scenery", "c.bgl"),
                new BglFile.Airport { Icao = "LFPG", Lat = 49, Lon = 2.5, AltMetres = 119, Runways = 4 });
            BglFile.Write(Path.Combine(Root, "package", "airports", "scenery", "d.bgl"),
                new BglFile.Airport { Icao = "EDDM", Lat = 48.3538, Lon = 11.7861, AltMetres = 453, Runways = 2 });
            // Path is relative to the package folder, which add-ons.cfg below lists as active.
            File.WriteAllText(Path.Combine(Root, "package", "add-on.xml"), "<SimBase.Document Type=\"AddOnXml\" version=\"4,0\" id=\"add-on\"><AddOn.Component><Category>Scenery</Category><Path>airports</Path></AddOn.Component></SimBase.Document>");
            Directory.CreateDirectory(SceneryCfgFolder);
            // Local paths are relative to the installation; Area.002 is inactive, so LFPG should
            // not be found.
            File.WriteAllText(Path.Combine(SceneryCfgFolder, "scenery.cfg"),
                "[Area.001]\nTitle=World\nLocal=Scenery/World\nLayer=1\nActive=TRUE\n\n[Area.002]\nTitle=Off\nLocal=Scenery/Off\nLayer=2\nActive=FALSE\n");
            Directory.CreateDirectory(Path.Combine(Root, "config", "Lockheed Martin", "Prepar3D v4"));
            // Placed under XDG_CONFIG_HOME as set in Prepare.
            File.WriteAllText(Path.Combine(Root, "config", "Lockheed Martin", "Prepar3D v4", "add-ons.cfg"),
                "[Package.0]\nPATH=" + Path.Combine(Root, "package") + "\nTITLE=Airports\nACTIVE=TRUE\n");
        }

        /// <summary>
        /// The tug at EDDF and six AI aircraft: two eligible sleepers, one only with immediate
        /// departures, one too early, one without parking and one 5 nm away.
        /// </summary>
        public static void DefaultWorld()
        {
            // Replaces every object, so changes made through Set by an earlier test are dropped.
            Objects = new SortedDictionary<uint, Dictionary<string, string>>();
            // Object 1 is the only one with IS USER SIM=1.
            Objects[1] = Vars("TITLE=LTD Tug", "IS USER SIM=1", "CATEGORY=Airplane", "PLANE LATITUDE=" + F(Lat), "PLANE LONGITUDE=" + F(Lon), "PLANE ALTITUDE=364", "PLANE HEADING DEGREES TRUE=0", "STATIC CG TO GROUND=2", "ZULU TIME=36000");
            // The last argument is degrees of latitude north of the tug; object 2 sits 0.001°
            // north.
            Objects[2] = Aircraft("DLH4TX", "Lufthansa", "A320", "GATE A 12, RAMP", "sleep", 600, 0.001);
            Objects[3] = Aircraft("DLH9AB", "Lufthansa", "A321", "GATE A 14", "sleep", 1200, 0.0005);
            Objects[4] = Aircraft("BAW1", "Speedbird", "B744", "GATE B 2", "clearance", 0, 0.002);
            Objects[5] = Aircraft("AFR22", "Air France", "A319", "GATE B 4", "sleep", 3600, 0.0015);
            Objects[6] = Aircraft("UAE7", "Emirates", "B77W", "", "sleep", 900, 0.0025);
            Objects[7] = Aircraft("KLM8", "KLM", "B738", "GATE C 1", "sleep", 700, 0.08);
            WriteWorld();
        }

        /// <summary>
        /// "R" with the invariant culture writes a '.' decimal point and a value that parses back
        /// to the same double.
        /// </summary>
        public static string F(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }

        static Dictionary<string, string> Vars(params string[] pairs)
        {
            // Splits at the first '=' only, so a value may itself contain '='; a repeated key
            // makes ToDictionary throw.
            return pairs.ToDictionary(p => p.Substring(0, p.IndexOf('=')), p => p.Substring(p.IndexOf('=') + 1));
        }

        static Dictionary<string, string> Aircraft(string atcId, string airline, string model, string parking, string state, int etd, double north)
        {
            // The flight number is the ATC id from its fourth character on, e.g. "DLH4TX" gives
            // "4TX" and "BAW1" gives "1"; an id shorter than three characters would throw.
            return Vars("TITLE=" + model, "ATC ID=" + atcId, "ATC AIRLINE=" + airline, "ATC MODEL=" + model, "ATC FLIGHT NUMBER=" + atcId.Substring(3),
                "CATEGORY=Airplane", "IS USER SIM=0", "AI TRAFFIC STATE=" + state, "AI TRAFFIC ETD=" + etd, "AI TRAFFIC ASSIGNED PARKING=" + parking,
                "AI TRAFFIC FROMAIRPORT=EDDF", "AI TRAFFIC TOAIRPORT=EDDM", "AI TRAFFIC ASSIGNED RUNWAY=25C",
                "PLANE LATITUDE=" + F(Lat + north), "PLANE LONGITUDE=" + F(Lon), "PLANE ALTITUDE=370", "PLANE HEADING DEGREES TRUE=" + F(Math.PI),
                "PUSHBACK CONTACTZ=40", "STATIC CG TO GROUND=8", "TOTAL WEIGHT=140000");
        }

        public static void WriteWorld()
        {
            // Writing to a side file and swapping it in means the program never reads a
            // half-written world; File.Replace needs an existing target, hence Move on the first
            // write.
            string temp = World + ".new";
            // Each object becomes a "[id]" line followed by name=value lines, and sections are
            // joined by a single newline.
            File.WriteAllText(temp, string.Join("\n", Objects.Select(o => "[" + o.Key + "]\n" + string.Join("\n", o.Value.Select(v => v.Key + "=" + v.Value)))));
            if (File.Exists(World))
                File.Replace(temp, World, null);
            else
                File.Move(temp, World);
        }

        public static void Set(uint id, string name, object value)
        {
            // Doubles go through F so they keep full precision; the whole file is rewritten on
            // each call.
            Objects[id][name] = value is double ? F((double)value) : value.ToString();
            WriteWorld();
        }

        /// <summary>
        /// Starts MainDialog as Main does, without a world first, then with the default world, and
        /// answers the empty-database message box.
        /// </summary>
        static void Start()
        {
            // Without a world the first connection attempt fails, which the waits below rely on.
            if (File.Exists(World))
                File.Delete(World);
            // Cleared so the wait below finds the new window rather than a disposed one from an
            // earlier Start.
            FieldOf("instance").SetValue(null, null);
            MainDialog created = null;
            Exception failed = null;
            // ExecuteAssembly runs the program's entry point in this AppDomain, so its static
            // fields are reachable by reflection; exceptions are handed back through failed.
            var thread = new Thread(() => { try { AppDomain.CurrentDomain.ExecuteAssembly(typeof(MainDialog).Assembly.Location); } catch (Exception e) { failed = e; } });
            // Windows Forms needs an STA thread; the background flag keeps it from holding the
            // test process open.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Until(() => failed != null || ((created = (MainDialog)FieldOf("instance").GetValue(null)) != null && created.IsHandleCreated && created.Visible), "main window", 60);
            if (failed != null)
                throw new InvalidOperationException("start failed", failed);
            Main = created;
            ButtonsDisabledBeforeConnect = !Ui(() => Button("bHotkeys").Enabled);
            // errorTimeout above zero marks a failed connection attempt, so the world is created
            // only after one has happened.
            Until(() => (int)Get("errorTimeout") > 0, "a failed connection attempt");
            DefaultWorld();
            // Each poll closes any message box, which would otherwise block the connection.
            Until(() => { AnswerMessageBox(); return Ui(() => Button("bHotkeys").Enabled); }, "connection", 60);
        }

        static void AnswerMessageBox()
        {
            Ui(() =>
            {
                // Looked up by type name and an internal field of the Windows Forms
                // implementation; ToList copies the forms first because clicking OK closes the
                // form and changes OpenForms.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    MessageBoxText = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    form.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
                }
                // Ui needs a return value.
                return 0;
            });
        }

        /// <summary>
        /// Brings the program back to the aircraft list with the default world and key bindings,
        /// restarting it if a test closed it.
        /// </summary>
        public static void Reset()
        {
            if (Main == null)
                Prepare();
            if (Main == null || Main.IsDisposed)
                Start();
            // A tow bar whose id has not arrived yet would arrive after the release.
            Until(() => Get("currentPush") == null || (uint)Get("attachedTowBarId") != 0, "tow bar of the last selection");
            // Runs as one UI-thread call, so no timer tick or simulator callback can run between
            // these steps.
            Ui(() =>
            {
                SetField("pushReleased", false);
                ((System.Windows.Forms.Timer)Get("FPTimer")).Stop();
                Call("bRelease_Click", null, null);
                SetField("errFp", null);
                SetField("directionReversed", false);
                ((System.Collections.IDictionary)Get("availablePushes")).Clear();
                ((System.Collections.IList)Get("pusaList")).Clear();
                SetField("userPbOffsetZ", 14.94);
                ((CheckBox)Control("cbStatusBox")).Checked = ((CheckBox)Control("cbImmediate")).Checked = false;
                // With IncludeImmediate false, only the two eligible sleepers of DefaultWorld
                // should be listed.
                Settings["ShowMessageBox"] = Settings["IncludeImmediate"] = false;
                // Deleted before ReadXML, so the bindings are read without a saved hotkey file.
                File.Delete(Definitions.Instance.hotkeyConfigFile);
                foreach (string plan in Directory.GetFiles(ConfigDir, "*.pln"))
                    File.Delete(plan);
                Definitions.Instance.ReadXML();
                // Every registration takes a new simulator event id, and only a hundred are handled.
                Main.currentHotKeyEvent = MainDialog.INPUT_EVENTS.HOTKEY_EVENT_BASE;
                Call("UpdateHotkeys");
                return 0;
            });
            DefaultWorld();
            // Two entries in pusaList matches the two eligible sleepers in DefaultWorld.
            Until(() => List().StartsWith("Press key to select aircraft") && ((System.Collections.ICollection)Get("pusaList")).Count == 2, "aircraft list");
        }

        /// <summary>
        /// Posts a window message to the main window, as Windows does for a hotkey.
        /// </summary>
        public static void Post(int message, int lParam)
        {
            Assembly forms = typeof(Form).Assembly;
            Type msg = forms.GetType("System.Windows.Forms.Msg");
            // Calls the internal PostMessage of the Windows Forms implementation by reflection;
            // the window handle is read on the UI thread, wParam is zero and lParam is the
            // caller's.
            forms.GetType("System.Windows.Forms.XplatUI").GetMethod("PostMessage", BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null)
                .Invoke(null, new object[] { Ui(() => Main.Handle), Enum.ToObject(msg, message), IntPtr.Zero, new IntPtr(lParam) });
        }

        public static void Joystick(string buttons, int hat)
        {
            // Overwrites the file with a single device line.
            File.WriteAllText(Joysticks, "Pad|6f1d2b61-d5a0-11cf-bfc7-444553540000|1|" + buttons + "|" + hat + "\n");
        }

        public static System.Configuration.ApplicationSettingsBase Settings
        {
            // Looked up by name in the program's assembly.
            get { return (System.Configuration.ApplicationSettingsBase)typeof(MainDialog).Assembly.GetType("ValvaRio.Properties.Settings").GetProperty("Default").GetValue(null); }
        }

        public static void Click(Control control)
        {
            // BeginInvoke returns without waiting, so a handler that blocks, for example on a
            // message box, does not stall the test thread.
            Main.BeginInvoke((Action)(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty })));
        }

        /// <summary>
        /// Selects the first listed aircraft with the default simulator key 1.
        /// </summary>
        public static void Select()
        {
            // Keys are appended to the key file; nothing here waits until the key is read.
            Press("D1");
            Until(() => List().Contains("1 - Warp"), "warp choice");
            Until(() => (uint)Get("attachedTowBarId") != 0, "tow bar");
        }

        /// <summary>
        /// Selects, warps and confirms the tow bar.
        /// </summary>
        public static void ToTowBar()
        {
            Select();
            // D1 and D5 are appended back to back, and only the tow bar view is awaited.
            Press("D1");
            Press("D5");
            Until(() => List().Contains("Drive up to the tow bar"), "tow bar view");
        }

        /// <summary>
        /// Drives the tug onto the tow bar, 3 cm short.
        /// </summary>
        public static void HookUp()
        {
            var push = (PushedAircraft)Get("currentPush");
            var hitch = (GeoLocation)Get("userTowbarAttachPoint");
            var tug = (GeoLocation)Get("userPosition");
            Objects[1]["PLANE LONGITUDE"] = F(push.TowBarPoint.Longitude);
            // Moves the tug by the gap between the tow bar point and its hitch, keeping the
            // hitch's offset from the tug, then subtracts the 0.03 m of the summary in degrees;
            // the longitude line above is written to disk by this Set.
            Set(1, "PLANE LATITUDE", tug.Latitude + push.TowBarPoint.Latitude - hitch.Latitude - 0.03 / 111199.8);
            Until(() => List().Contains("WAIT FOR PUSHBACK CLEARANCE"), "connection");
        }

        /// <summary>
        /// Invoke blocks until the delegate has run on the UI thread and rethrows its exception.
        /// </summary>
        public static T Ui<T>(Func<T> action) { return (T)Main.Invoke(action); }

        static FieldInfo FieldOf(string name)
        {
            // Finds static and instance, public and non-public fields; an unknown name returns
            // null, and Get or SetField then throws.
            return typeof(MainDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static);
        }

        public static object Get(string name) { return FieldOf(name).GetValue(Main); }
        public static void SetField(string name, object value) { FieldOf(name).SetValue(Main, value); }

        public static object Call(string name, params object[] args)
        {
            // Without arguments the parameterless overload is taken; with any arguments the
            // (object, EventArgs) handler signature is always used, as in Call("bRelease_Click",
            // null, null).
            return typeof(MainDialog).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null,
                args.Length == 0 ? Type.EmptyTypes : new[] { typeof(object), typeof(EventArgs) }, null).Invoke(Main, args);
        }

        /// <summary>
        /// Searches only the direct children of the main window.
        /// </summary>
        public static Control Control(string name) { return Main.Controls[name]; }
        public static Button Button(string name) { return (Button)Control(name); }

        public static string List()
        {
            // One line per list item, read on the UI thread.
            return Ui(() => string.Join("\n", ((ListBox)Control("lbOutput")).Items.Cast<object>()));
        }

        public static string Output() { return output.ToString(); }

        /// <summary>
        /// Standard output, written by the UI thread and the simulator's frames at once.
        /// </summary>
        class Capture : TextWriter
        {
            /// <summary>
            /// Every override locks the same builder, so concurrent writers do not corrupt it.
            /// </summary>
            readonly System.Text.StringBuilder text = new System.Text.StringBuilder();
            public override System.Text.Encoding Encoding { get { return System.Text.Encoding.UTF8; } }
            public override void Write(char value) { lock (text) text.Append(value); }
            public override void Write(string value) { lock (text) text.Append(value); }
            /// <summary>
            /// Appends '\n' rather than Environment.NewLine, so Count and Tail see the same line
            /// ends on every platform.
            /// </summary>
            public override void WriteLine(string value) { lock (text) text.Append(value).Append('\n'); }
            public override string ToString() { lock (text) return text.ToString(); }
        }

        public static int Count(string text)
        {
            string all = Output();
            int count = 0;
            // The search resumes one character after each match, so overlapping matches count:
            // "aa" in "aaa" counts 2.
            for (int i = all.IndexOf(text); i >= 0; i = all.IndexOf(text, i + 1))
                count++;
            return count;
        }

        public static void Press(string key) { File.AppendAllText(Keys, key + "\n"); }

        public static void Until(Func<bool> condition, string what, int seconds = 30)
        {
            // Polls every 50 ms on the calling thread, so conditions touching controls must go
            // through Ui; on timeout the message lists key fields, the list and the end of the
            // output.
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                    throw new TimeoutException("waited for " + what + "; state " + string.Join(" ", new[] { "opState", "SelectionWindowOpen", "WarpWindowOpen", "attachedTowBarId", "currentPush" }.Select(f => f + "=" + Get(f))) + " disposed " + Main.IsDisposed + "; list:\n" + (Main != null && !Main.IsDisposed ? List() : "") + "\noutput:\n" + Tail());
                Thread.Sleep(50);
            }
        }

        public static string Tail()
        {
            string all = Output();
            // The last 3000 characters, or all of them when the output is shorter.
            return all.Substring(Math.Max(0, all.Length - 3000));
        }
    }
}
