/*
 * Each test runs one user-facing job end to end. The constructor calls Sim.Reset; the test then
 * acts through the main window, keys, the joystick or the simulated objects, waits with Sim.Until
 * for list text, simulator output or program state, and asserts on it. Program fields are read
 * through Sim.Get by name, and simulator calls through Sim.Output and Sim.Count, so the expected
 * strings must match what the program sends.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ValvaRio.Tests
{
    /// <summary>
    /// One test a job of shared/JOBS.md, through MainDialog and the stand-ins.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from whatever Sim.Reset
        /// sets up.
        /// </summary>
        public JobTests() { Sim.Reset(); }

        [Fact]
        public void Job01_StartsConnectsAndEnablesButtons()
        {
            Assert.True(Sim.ButtonsDisabledBeforeConnect);
            // The title must carry a version such as 1.23 b45: two digits after the point and two
            // after the b.
            Assert.Matches(@"^ValvaRio \(1\.\d\d b\d\d\) © 2020 MELBETRA-SI$", Sim.Ui(() => Sim.Main.Text));
            Assert.True(Sim.Ui(() => Sim.Button("bScanScenery").Enabled && Sim.Button("bSwitchToTug").Enabled && Sim.Button("bAttach").Enabled));
            Assert.False(File.Exists(Path.Combine(Sim.ConfigDir, "left.pln")) || File.Exists(Path.Combine(Sim.ConfigDir, "left.hdf")));
            Assert.True(File.Exists(Path.Combine(Sim.ConfigDir, "LTD_AP_DB.sqlite")));
        }

        [Fact]
        public void Job02_EmptyDatabaseOnConnectStartsScan()
        {
            // EDDF being present shows that the scan ran without any button press.
            Assert.Equal("Airport database is empty!\nScanning scenery now!", Sim.MessageBoxText);
            Assert.NotNull(Definitions.Instance.gateinfo.GetAirport("EDDF"));
        }

        [Fact]
        public void Job03_ScanSceneryButtonFillsDatabaseFromActiveAreasAndPackages()
        {
            var db = Definitions.Instance.gateinfo;
            // Deleting EDDM first gives the wait a change to look for: the scan must add it back.
            db.DeleteAirport("EDDM");
            Sim.Click(Sim.Button("bScanScenery"));
            Sim.Until(() => Sim.Ui(() => db.GetAirport("EDDM")) != null, "scan");
            Assert.Equal(3, Sim.Ui(() => db.GetNumberOfAirports()));
            Assert.Null(Sim.Ui(() => db.GetAirport("LFPG")));
            var egll = Sim.Ui(() => db.GetAirport("EGLL"));
            Assert.Equal(51.4775, egll.latitude, 4);
            Assert.Equal(-0.4614, egll.longitude, 4);
            // Altitude is stored in feet and rounded: 25 m / 0.3048 = 82.02, so 82.
            Assert.Equal(Math.Round(25 / 0.3048), egll.altitude);
            Assert.Equal(48.3538, Sim.Ui(() => db.GetAirport("EDDM")).latitude, 4);
            Assert.Equal(50.0333, Sim.Ui(() => db.GetAirport("EDDF")).latitude, 4);
        }

        [Fact]
        public void Job04_ListsEligibleAircraftByDepartureThenDistance()
        {
            // The lines carry 10 and then 20 minutes, so this checks the order by departure time;
            // the final \n is part of the expected text.
            Assert.Equal("Press key to select aircraft\n1: DLH4TX is Lufthansa A320, at GATE A 12 departure in 10 minutes.\n2: DLH9AB is Lufthansa A321, at GATE A 14 departure in 20 minutes.\n", Sim.List());
        }

        [Fact]
        public void Job05_IncludeImmediateDeparturesListsClearanceAndIsSaved()
        {
            Sim.Click(Sim.Control("cbImmediate"));
            // The immediate departure's line has no departure time, and it comes ahead of DLH4TX.
            Sim.Until(() => Sim.List().Contains("1: BAW1 is Speedbird B744, at GATE B 2.\n2: DLH4TX"), "immediate departure");
            Assert.True((bool)Sim.Settings["IncludeImmediate"]);
        }

        [Fact]
        public void Job06_ShowSimMessageBoxShowsListInSimulatorAndIsSaved()
        {
            // Counts earlier sends of the same text first, since the list may already have been
            // shown; list lines are joined with " | " in the simulator message.
            int before = Sim.Count("Text MESSAGE_WINDOW Press key to select aircraft | 1: DLH4TX");
            Sim.Click(Sim.Control("cbStatusBox"));
            Sim.Until(() => Sim.Count("Text MESSAGE_WINDOW Press key to select aircraft | 1: DLH4TX") > before, "simulator text");
            Assert.True((bool)Sim.Settings["ShowMessageBox"]);
        }

        [Fact]
        public void Job07_DoubleClickOnListLineSpawnsTowBarAndOffersWarpOrDrive()
        {
            Sim.Ui(() =>
            {
                var list = (ListBox)Sim.Control("lbOutput");
                // Index 0 is the header line, so index 1 is the first aircraft, DLH4TX;
                // OnMouseDoubleClick is protected and is called through reflection.
                list.SelectedIndex = 1;
                return typeof(Control).GetMethod("OnMouseDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(list, new object[] { new MouseEventArgs(MouseButtons.Left, 2, 5, 30, 0) });
            });
            Sim.Until(() => Sim.List().Contains("Press key to select\n1 - Warp\n2 - Drive") && (uint)Sim.Get("attachedTowBarId") != 0, "warp choice");
            Assert.Contains("AttachObjectToSimObject 2 LTD_Towbar", Sim.Output());
            Assert.Equal("DLH4TX", ((PushedAircraft)Sim.Get("currentPush")).atcId);
        }

        [Fact]
        public void Job08_WarpPutsTugInFrontOfAircraftFacingIt()
        {
            Sim.Select();
            Sim.Press("D1");
            var push = (PushedAircraft)Sim.Get("currentPush");
            // A latitude change of more than 0.0005° from the start position shows that the tug
            // has been moved.
            Sim.Until(() => Math.Abs(((GeoLocation)Sim.Get("userPosition")).Latitude - Sim.Lat) > 0.0005, "warp");
            var tug = (GeoLocation)Sim.Get("userPosition");
            // The tug must end 35 ft from the attach point, to the nearest foot, and face the
            // aircraft, its heading equal to the aircraft heading plus 180 within three decimals.
            Assert.Equal(35, GeoCalc.distanceFeet(tug, push.AttachPoint), 0);
            Assert.Equal(0, GeoCalc.GetAngleBetween(push.headingDegrees + 180, tug.Heading), 3);
            Sim.Until(() => Sim.List().Contains("Press key to move tow bar"), "tow bar keys");
        }

        [Fact]
        public void Job09_TowBarKeysMoveTheBarAndFiveOpensTowBarView()
        {
            Sim.Select();
            Sim.Press("D2");
            Sim.Until(() => Sim.List().Contains("1: forward"), "tow bar keys");
            // The six presses net out to a tow bar offset of Y 3.15 and Z 45.75 in feet; the
            // attach call gets metres: 3.15 × 0.3048 = 0.96012 and 45.75 × 0.3048 = 13.9446.
            foreach (string key in new[] { "D1", "D1", "D2", "D3", "D4", "D4" })
                Sim.Press(key);
            var push = (PushedAircraft)Sim.Get("currentPush");
            Sim.Until(() => Math.Abs(push.pushbackOffsetY - 3.15) < 1e-9, "tow bar moved");
            Assert.Equal(45.75, push.pushbackOffsetZ, 6);
            Assert.Contains("AttachSimObjectToSimObject 2 " + Sim.Get("attachedTowBarId") + " offset 0 0.96012 13.9446", Sim.Output());
            Sim.Press("D5");
            Sim.Until(() => Sim.List().Contains("Drive up to the tow bar until it connects"), "tow bar view");
            Assert.Contains("OpenView Tow bar", Sim.Output());
        }

        [Fact]
        public void Job10_HookUpConnectsWithinTenCentimetres()
        {
            Sim.ToTowBar();
            // The regex needs a distance of 2.something metres and an angle of 0° on their own
            // line before the hook-up.
            Sim.Until(() => System.Text.RegularExpressions.Regex.IsMatch(Sim.List(), @"\n2\.\d+ m 0°\n"), "distance and angle");
            // Counting before and after shows that the hook-up plays the connection effect exactly
            // once.
            int sounds = Sim.Count("CreateEffect fx_LTD_connection");
            Sim.HookUp();
            Assert.Equal(sounds + 1, Sim.Count("CreateEffect fx_LTD_connection"));
            Assert.Contains("CloseView Tow bar", Sim.Output());
        }
    
        [Fact]
        public void Job11_PushbackSteersAircraftUntilClearanceAndRelease()
        {
            Sim.ToTowBar();
            Sim.HookUp();
            // Throttle set on object 1 must appear as a positive body Z velocity sent to object 0;
            // the regex needs a non-zero digit after "0.", so a zero speed does not match.
            Sim.Set(1, "GENERAL ENG THROTTLE LEVER POSITION:1", 0.9);
            Sim.Until(() => System.Text.RegularExpressions.Regex.IsMatch(Sim.Output(), @"SetDataOnSimObject 0 VELOCITY BODY Z=0\.\d*[1-9]"), "tug speed");
            Sim.Until(() => Sim.Output().Contains("SetDataOnSimObject 2 ROTATION VELOCITY BODY Y=") && Sim.Output().Contains("SetDataOnSimObject 2 RUDDER POSITION="), "aircraft steered");
            // The AI TRAFFIC STATE strings drive the phases: "push back 2" must bring the
            // clearance and "pre taxi out" the release of AI control.
            Sim.Set(2, "AI TRAFFIC STATE", "push back 2");
            Sim.Until(() => Sim.List().Contains("CLEARED TO PUSH"), "clearance");
            Sim.Set(2, "AI TRAFFIC STATE", "pre taxi out");
            Sim.Until(() => Sim.Output().Contains("AIReleaseControl 2"), "release of control");
        }

        [Fact]
        public void Job12_DisconnectReleaseWritesAndAssignsFlightPlan()
        {
            Sim.ToTowBar();
            Sim.HookUp();
            uint bar = (uint)Sim.Get("attachedTowBarId");
            Sim.Set(2, "AI TRAFFIC STATE", "push back 2");
            Sim.Until(() => Sim.List().Contains("CLEARED TO PUSH"), "clearance");
            Sim.Press("D5");
            Sim.Until(() => Sim.List().Contains("5: wave off and release"), "wave off");
            // After the wave-off menu, the bar is attached to object 0 at z = (14.94 + 12.82) ×
            // 0.3048 = 8.461248 m, the sum in feet turned into metres.
            Assert.Contains("AttachSimObjectToSimObject 0 " + bar + " offset 0 0.3048 " + (14.94 + 12.82) * 0.3048, Sim.Output());
            Sim.Press("D5");
            Sim.Until(() => Directory.GetFiles(Sim.ConfigDir, "*.pln").Length == 1, "flight plan file");
            string plan = File.ReadAllText(Directory.GetFiles(Sim.ConfigDir, "*.pln")[0]);
            // The plan must be IFR, depart from EDDF's position given in degrees, minutes and
            // seconds with altitude 364, and go to EDDM.
            Assert.Contains("<FPType>IFR</FPType>", plan);
            Assert.Contains("<DepartureLLA>N50° 1' 59\",E8° 34' 14\",+000364.00</DepartureLLA>", plan);
            Assert.Contains("<DestinationID>EDDM</DestinationID>", plan);
            Assert.Contains("AIRemoveObject " + bar, Sim.Output());
            // D2 then assigns the plan; the wait gets an explicit limit of 40, and no plan may be
            // sent to object 3.
            Sim.Press("D2");
            Sim.Until(() => Sim.Output().Contains("AISetAircraftFlightPlan 2 " + Directory.GetFiles(Sim.ConfigDir, "*.pln")[0] + " accepted"), "flight plan assigned", 40);
            Assert.DoesNotContain("AISetAircraftFlightPlan 3", Sim.Output());
        }

        [Fact]
        public void Job13_ReverseGearTogglesReverseDrivingAndMirror()
        {
            // R toggles reverse: the first press opens the left mirror view and makes throttle
            // drive backwards, and the second closes the mirror.
            Sim.Press("R");
            Sim.Until(() => Sim.Output().Contains("OpenView Mirror Left"), "mirror");
            Sim.Set(1, "GENERAL ENG THROTTLE LEVER POSITION:1", 0.5);
            Sim.Until(() => Sim.Output().Contains("SetDataOnSimObject 0 VELOCITY BODY Z=-"), "reverse speed");
            Sim.Press("R");
            Sim.Until(() => Sim.Output().Contains("CloseView Mirror Left"), "mirror closed");
        }

        [Fact]
        public void Job14_SwitchToTugAsksForTheTug()
        {
            // Counted first so that an earlier ChangeVehicle request cannot satisfy the wait.
            int before = Sim.Count("ChangeVehicle LTD Tug");
            Sim.Click(Sim.Button("bSwitchToTug"));
            Sim.Until(() => Sim.Count("ChangeVehicle LTD Tug") > before, "vehicle change");
        }

        [Fact]
        public void Job15_SetAttachmentPointCalibratesHitch()
        {
            Sim.Select();
            Sim.Press("D1");
            // Waits for both the tow bar menu and the tug's move, so the warp has finished before
            // calibrating.
            Sim.Until(() => Sim.List().Contains("Press key to move tow bar") && Math.Abs(((GeoLocation)Sim.Get("userPosition")).Latitude - Sim.Lat) > 0.0005, "warp");
            Sim.Click(Sim.Button("bAttach"));
            // 14.94 is the starting hitch offset; calibration must give 14.94 + 35 − 15.14 − 12.3
            // = 22.5 within one decimal.
            Sim.Until(() => (double)Sim.Get("userPbOffsetZ") != 14.94, "calibration");
            Assert.Equal(14.94 + 35 - 15.14 - 12.3, (double)Sim.Get("userPbOffsetZ"), 1);
        }

        [Fact]
        public void Job16_ControlsDialogBindsKeyAndSavesIt()
        {
            var dialog = Controls.Open();
            Controls.Modify(dialog, 0);
            // A lone Shift press comes first, as a user holding Shift would send, then F5 with
            // Shift.
            Sim.Ui(() => { dialog.AssignKeyPress(null, new KeyEventArgs(Keys.ShiftKey | Keys.Shift)); dialog.AssignKeyPress(null, new KeyEventArgs(Keys.F5 | Keys.Shift)); return 0; });
            Assert.Equal("SHIFT F5", Controls.Cell(dialog, 0));
            // bKeyAssign confirms the capture; the binding must then be live in the main window's
            // hotkeys and written to the hotkey config file.
            Controls.Press(dialog, "bKeyAssign");
            Controls.Press(dialog, "bClose");
            Sim.Until(() => !Sim.Ui(() => dialog.Visible), "dialog closed");
            Assert.Equal("SHIFT F5", Sim.Ui(() => Sim.Main.hotkeys[0].Assigned));
            Assert.Contains("<key>F5</key>", File.ReadAllText(Definitions.Instance.hotkeyConfigFile));
        }

        [Fact]
        public void Job17_NormalKeysAndJoystickButtonsAndHatsRunTheirActions()
        {
            var dialog = Controls.Open();
            // Binds button 0 to row 10 and hat direction 9000 to row 0, releasing each ("" and −1)
            // before confirming.
            Controls.Modify(dialog, 10);
            Sim.Joystick("0", -1);
            Sim.Until(() => Controls.Cell(dialog, 10) == "Pad Button <0>", "button bound");
            Sim.Joystick("", -1);
            Controls.Press(dialog, "bKeyAssign");
            Controls.Modify(dialog, 0);
            Sim.Joystick("", 9000);
            Sim.Until(() => Controls.Cell(dialog, 0) == "Pad POV <0> DIR <9000>", "hat bound");
            Sim.Joystick("", -1);
            Controls.Press(dialog, "bKeyAssign");
            Controls.Press(dialog, "bClose");
            Sim.Until(() => !Sim.Ui(() => dialog.Visible), "dialog closed");
            // Two presses of button 0 toggle reverse on and then off; between them the test waits
            // until no active joystick reports a held button, so the second press is a new one.
            for (int press = 1; press <= 2; press++)
            {
                Sim.Joystick("0", -1);
                Sim.Until(() => Sim.Count(press == 1 ? "OpenView Mirror Left" : "CloseView Mirror Left") > 0 && (bool)Sim.Get("directionReversed") == (press == 1), "reverse gear from button");
                Sim.Joystick("", -1);
                Sim.Until(() => ((System.Collections.Generic.List<ActiveJoystick>)Sim.Get("activeJoysticks")).All(j => j.activeButton == -1), "button released");
            }
            // Hat 9000, now bound to row 0, must select an aircraft.
            Sim.Joystick("", 9000);
            Sim.Until(() => Sim.Get("currentPush") != null, "selection from hat");
            Sim.Joystick("", -1);
            Sim.Reset();
            // After a reset, row 0 is registered as a Windows hotkey instead of a simulator key;
            // WM_HOTKEY carries the key code in the high word of lParam, and posting it with
            // Keys.D1 must also select an aircraft.
            Assert.True(Sim.Ui(() => { Sim.Main.hotkeys[0].isSimKey = false; return Sim.Main.hotkeys[0].Register(); }));
            Sim.Post(HotkeyConstants.WM_HOTKEY_MSG_ID, (int)Keys.D1 << 16);
            Sim.Until(() => Sim.Get("currentPush") != null, "selection from normal key");
        }
    
        [Fact]
        public void Job18_CloseSavesSettingsReleasesTowBarAndSimulatorQuitCloses()
        {
            Sim.Select();
            uint bar = (uint)Sim.Get("attachedTowBarId");
            Sim.Click(Sim.Control("cbStatusBox"));
            Sim.Until(() => (bool)Sim.Settings["ShowMessageBox"], "setting");
            Sim.Click(Sim.Button("bClose"));
            // Closing must detach the tow bar from object 0, remove it, and save the checked
            // setting to user.config under Sim.Root's data folder.
            Sim.Until(() => Sim.Main.IsDisposed, "window closed");
            Assert.Contains("ReleaseSimObjectFromSimObject 0 " + bar, Sim.Output());
            Assert.Contains("AIRemoveObject " + bar, Sim.Output());
            Assert.Matches("<setting name=\"ShowMessageBox\" serializeAs=\"String\">\\s*<value>True</value>",
                File.ReadAllText(Directory.GetFiles(Path.Combine(Sim.Root, "data"), "user.config", SearchOption.AllDirectories).Single()));
            Sim.Reset();
            // With the state reset, deleting the file that Sim.World names must make the main
            // window close, the simulator-quit case.
            File.Delete(Sim.World);
            Sim.Until(() => Sim.Main.IsDisposed, "window closed by simulator quit");
        }
    }
}
