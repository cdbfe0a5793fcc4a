/*
 * Checks the pieces that the jobs rest on: the airport table against a fresh SQLite file, the BGL
 * reader against files written by BglFile, single GeoCalc results, the aircraft list filter, the
 * tow bar and flight plan error paths, and the Controls dialog's capture rules. Most tests change
 * Sim.Objects or press keys, then wait with Sim.Until for list text, simulator output or log
 * lines.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ValvaRio.Bgl;
using ValvaRio.Database;
using Xunit;

namespace ValvaRio.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        public RuleTests() { Sim.Reset(); }

        [Fact]
        public void AirportTable_UnknownIsNullClearDeleteAndRestart()
        {
            string file = Path.Combine(Sim.Root, "rules.sqlite");
            // CreateFile makes a new empty file on every run, so counts start from zero.
            SQLiteConnection.CreateFile(file);
            using (var connection = new SQLiteConnection("Data Source=" + file + ";Version=3;"))
            {
                connection.Open();
                var db = new GateInformationDbHandler(connection);
                Assert.Null(db.GetAirport("EDDF"));
                db.AddAirport(new AirportInformation { icao = "EDDF", latitude = 50.03, longitude = 8.57, altitude = 364 });
                // O'HA carries an apostrophe, so the handler must store and find an ICAO that
                // contains a quote character.
                db.AddAirport(new AirportInformation { icao = "O'HA", latitude = 41.97, longitude = -87.9, altitude = 668 });
                db.AddAirport(new AirportInformation { icao = "EDDM", latitude = 48.35, longitude = 11.78, altitude = 1487 });
                db.DeleteAirport("EDDM");
                Assert.Null(db.GetAirport("EDDM"));
                Assert.Equal(2, db.GetNumberOfAirports());
                Assert.Equal(-87.9, db.GetAirport("O'HA").longitude);
            }
            // A second connection to the same file shows that the rows were written to the file
            // and not only held by the first connection.
            using (var connection = new SQLiteConnection("Data Source=" + file + ";Version=3;"))
            {
                connection.Open();
                var db = new GateInformationDbHandler(connection);
                Assert.Equal(668, db.GetAirport("O'HA").altitude);
                db.ClearDatabase();
                Assert.Equal(0, db.GetNumberOfAirports());
            }
        }

        [Fact]
        public void BglHeader_ReadsFsxAndP3dAirportRecordsOnly()
        {
            string file = Path.Combine(Sim.Root, "rules.bgl");
            // K2W4 uses record type 0x003C and Y9 the default 0x0056, so both airport record types
            // are read; Y9 also has a two-character code, a longitude near −180 and no runways.
            BglFile.Write(file,
                new BglFile.Airport { Icao = "K2W4", Lat = -33.9461, Lon = 151.1772, AltMetres = -3, Runways = 1, Type = 0x003C },
                new BglFile.Airport { Icao = "Y9", Lat = 0.5, Lon = -179.5, AltMetres = 2000, Runways = 0 });
            using (var stream = File.OpenRead(file))
            {
                var header = new Header(stream);
                // Sections come back in file order, 0x65 then 0x03; the first holds no airports,
                // and the 0x0003 record in the second is skipped, which leaves the two airports in
                // the order written.
                Assert.Equal(new uint[] { 0x65, 0x03 }, header.sections.Select(s => s.type));
                Assert.Empty(header.sections[0].subSections.SelectMany(s => s.subSectionData));
                var airports = header.sections[1].subSections.SelectMany(s => s.subSectionData).ToList();
                Assert.Equal(new[] { "K2W4", "Y9" }, airports.Select(a => a.icao));
                Assert.Equal(new[] { 1, 0 }, airports.Select(a => a.numRunways));
                // Five decimals hold because one raw latitude unit is 180 / 2^29 ≈ 3.4e-7 degrees
                // and one longitude unit is 360 / (3 × 2^28) ≈ 4.5e-7.
                Assert.Equal(-33.9461, airports[0].latitude, 5);
                Assert.Equal(151.1772, airports[0].longitude, 5);
                // Altitude comes back in feet without rounding: −3 m / 0.3048 ≈ −9.84252.
                Assert.Equal(-3 / 0.3048, airports[0].altitude, 5);
                Assert.Equal(-179.5, airports[1].longitude, 5);
            }
        }

        [Fact]
        public void GeoCalc_IasBandCloneNameAndSamePosition()
        {
            // With 7500 as the second argument, the result is the ground speed divided by 1.155;
            // the found point must keep the source Name, and the same point twice must give
            // exactly zero.
            Assert.Equal(100 / 1.155, GeoCalc.GetIasFromGsNew(100, 7500), 9);
            Assert.Equal("DLH4TX", GeoCalc.FindPointAtDistanceFrom(new GeoLocation(50.06, 8.57) { Name = "DLH4TX" }, 90, 35, 0).Name);
            Assert.Equal(0, GeoCalc.distanceFeet(50.06, 8.57, 50.06, 8.57));
        }

        [Fact]
        public void AircraftList_FilterBoundariesOverrideOrderAndDrop()
        {
            // Objects 3 and 5 get ETDs of 120 and 1799; object 6 gets gate D 1, ETD 0 and a water
            // rudder of 0.15, which the list shows as 15 minutes.
            Sim.Objects[3]["AI TRAFFIC ETD"] = "120";
            Sim.Objects[5]["AI TRAFFIC ETD"] = "1799";
            Sim.Objects[6]["AI TRAFFIC ASSIGNED PARKING"] = "GATE D 1";
            Sim.Objects[6]["AI TRAFFIC ETD"] = "0";
            Sim.Objects[6]["WATER RUDDER HANDLE POSITION"] = "0.15";
            // Each copy of object 2 differs in one value: CFG1 sits 0.0003° north, 9 is a
            // helicopter, 10 has PUSHBACK CONTACTZ 10 and 11 is the user's object, and none of
            // those last three may be listed.
            Sim.Objects[8] = Sim.Objects[2].ToDictionary(v => v.Key, v => v.Value);
            Sim.Objects[8]["ATC ID"] = "CFG1";
            Sim.Objects[8]["PLANE LATITUDE"] = Sim.F(Sim.Lat + 0.0003);
            Sim.Objects[9] = Sim.Objects[8].ToDictionary(v => v.Key, v => v.Key == "CATEGORY" ? "Helicopter" : v.Value);
            Sim.Objects[10] = Sim.Objects[8].ToDictionary(v => v.Key, v => v.Key == "PUSHBACK CONTACTZ" ? "10" : v.Value);
            Sim.Objects[11] = Sim.Objects[8].ToDictionary(v => v.Key, v => v.Key == "IS USER SIM" ? "1" : v.Value);
            Sim.WriteWorld();
            // CFG1 and DLH4TX both leave in 10 minutes and CFG1 must come first; the list is
            // compared in full, so any extra line fails.
            Sim.Until(() => Sim.List() == "Press key to select aircraft\n1: CFG1 is Lufthansa A320, at GATE A 12 departure in 10 minutes.\n"
                + "2: DLH4TX is Lufthansa A320, at GATE A 12 departure in 10 minutes.\n3: UAE7 is Emirates B77W, at GATE D 1 departure in 15 minutes.\n"
                + "4: AFR22 is Air France A319, at GATE B 4 departure in 30 minutes.\n", "filtered list");
            Sim.Set(2, "AI TRAFFIC STATE", "taxi out");
            Sim.Until(() => !Sim.List().Contains("DLH4TX"), "dropped aircraft");
        }

        [Fact]
        public void TowBar_ResetInWarpChoiceDriveKeepsTugWrongWayFailsAndBreakReleases()
        {
            Sim.Select();
            uint bar = (uint)Sim.Get("attachedTowBarId");
            // D5 in the warp-or-drive menu resets: the aircraft list returns, the tow bar is
            // removed, and the list is refilled with two aircraft.
            Sim.Press("D5");
            Sim.Until(() => Sim.List().StartsWith("Press key to select aircraft") && Sim.Output().Contains("AIRemoveObject " + bar), "reset");
            Sim.Until(() => ((System.Collections.ICollection)Sim.Get("pusaList")).Count == 2, "aircraft list");
            Sim.Select();
            // Choosing Drive must not move the tug: the count of latitude writes to object 0 stays
            // the same and the tug's latitude is still Sim.Lat.
            int moves = Sim.Count("SetDataOnSimObject 0 Plane Latitude");
            Sim.Press("D2");
            Sim.Until(() => Sim.List().Contains("Press key to move tow bar"), "drive");
            Assert.Equal(moves, Sim.Count("SetDataOnSimObject 0 Plane Latitude"));
            Assert.Equal(Sim.Lat, ((GeoLocation)Sim.Get("userPosition")).Latitude);
            Sim.Press("D5");
            Sim.Until(() => Sim.List().Contains("Drive up to the tow bar"), "tow bar view");
            var push = (PushedAircraft)Sim.Get("currentPush");
            // A forward body velocity with the tug 2 / 364828.8 degrees south of the tow bar point
            // must fail the hook-up, play the fail effect and back the tug off at −0.001.
            Sim.Objects[1]["VELOCITY BODY Z"] = "1";
            Sim.Objects[1]["PLANE LONGITUDE"] = Sim.F(push.TowBarPoint.Longitude);
            Sim.Set(1, "PLANE LATITUDE", push.TowBarPoint.Latitude - 2 / 364828.8);
            Sim.Until(() => Sim.Output().Contains("CreateEffect fx_LTD_conn_fail") && Sim.Output().Contains("SetDataOnSimObject 0 VELOCITY BODY Z=-0.001"), "failed hook-up");
            // Without the velocity the hook-up succeeds; moving the tug 0.0004° east must then
            // break the connection and clear the current push.
            Sim.Objects[1].Remove("VELOCITY BODY Z");
            Sim.HookUp();
            Sim.Set(1, "PLANE LONGITUDE", Sim.Lon + 0.0004);
            Sim.Until(() => Sim.Output().Contains("CreateEffect fx_LTD_conn_break") && Sim.Get("currentPush") == null, "broken connection");
        }

        [Fact]
        public void FlightPlan_UnknownAirportReleasesWithoutPlanFailedLoadIsRetriedElevenTimes()
        {
            // ZZZZ is not in the database, so release must end the push with no plan file; EDDM
            // then runs the same steps and leaves the loop after the two D5 presses.
            foreach (string destination in new[] { "ZZZZ", "EDDM" })
            {
                Sim.Objects[2]["AI TRAFFIC TOAIRPORT"] = destination;
                Sim.WriteWorld();
                Sim.ToTowBar();
                Sim.HookUp();
                Sim.Set(2, "AI TRAFFIC STATE", "push back 2");
                Sim.Until(() => Sim.List().Contains("CLEARED TO PUSH"), "clearance");
                Sim.Press("D5");
                Sim.Press("D5");
                if (destination == "EDDM")
                    break;
                Sim.Until(() => Sim.Get("currentPush") == null && Sim.List().StartsWith("Press key to select aircraft"), "release without plan");
                Assert.Empty(Directory.GetFiles(Sim.ConfigDir, "*.pln"));
                Sim.Reset();
            }
            Sim.Until(() => Directory.GetFiles(Sim.ConfigDir, "*.pln").Length > 0, "flight plan file");
            string plan = Directory.GetFiles(Sim.ConfigDir, "*.pln").Single();
            // Deleting the plan makes each assignment fail; 12 failures are the first try plus
            // eleven retries, after which errFp is null and the log holds SimConnect exception 24.
            File.Delete(plan);
            string failed = "AISetAircraftFlightPlan 2 " + plan + " failed";
            Sim.Until(() => Sim.Count(failed) == 12 && Sim.Get("errFp") == null, "retries", 40);
            Assert.Equal(12, Sim.Count(failed));
            Assert.Contains("SimConnect exception 24", File.ReadAllText(Directory.GetFiles(Sim.ConfigDir, "ValvaRio_log_*.txt").Single()));
        }

        [Fact]
        public void SetAttachmentPointWithoutAircraftIsLogged()
        {
            Sim.Click(Sim.Button("bAttach"));
            Sim.Until(() => Directory.GetFiles(Sim.ConfigDir, "ValvaRio_log_*.txt").Any(f => File.ReadAllText(f).Contains("simconnect_OnRecvEventObject reference not set")), "log entry");
            // With no aircraft, the click only logs the reference error and the hitch offset stays
            // at 14.94.
            Assert.Equal(14.94, (double)Sim.Get("userPbOffsetZ"));
        }

        [Fact]
        public void ControlsDialog_CaptureTakeOverDeleteCancelAndSimulatorKeySwitch()
        {
            var dialog = Controls.Open();
            Action<Keys> key = k => Sim.Ui(() => { dialog.AssignKeyPress(null, new KeyEventArgs(k)); return 0; });
            Controls.Modify(dialog, 0);
            // D2, captured for row 0, takes the key over from row 1, which shows None.
            key(Keys.D2);
            Assert.Equal("None", Controls.Cell(dialog, 1));
            // While row 0 is still being edited, D1 and D2 select nothing, yet R still turns
            // reverse gear on.
            Sim.Press("D1");
            Sim.Press("D2");
            Sim.Press("R");
            Sim.Until(() => Sim.Output().Contains("OpenView Mirror Left") && (bool)Sim.Get("directionReversed"), "reverse gear");
            Assert.Null(Sim.Get("currentPush"));
            // Shift then Ctrl here, and Ctrl then Shift for row 1, both give the cell text SHIFT
            // CTRL F6.
            key(Keys.ShiftKey | Keys.Shift);
            key(Keys.ControlKey | Keys.Control | Keys.Shift);
            key(Keys.F6 | Keys.Control | Keys.Shift);
            Assert.Equal("SHIFT CTRL F6", Controls.Cell(dialog, 0));
            Controls.Press(dialog, "bKeyAssign");
            Controls.Modify(dialog, 1);
            key(Keys.ControlKey | Keys.Control);
            key(Keys.ShiftKey | Keys.Shift | Keys.Control);
            // Giving row 1 the same combination empties row 0.
            key(Keys.F6 | Keys.Control | Keys.Shift);
            Assert.Equal("SHIFT CTRL F6", Controls.Cell(dialog, 1));
            // Lone Shift and Ctrl presses after the combination do not replace it: row 1 is still
            // saved as SHIFT CTRL F6.
            key(Keys.ShiftKey | Keys.Shift);
            key(Keys.ControlKey | Keys.Control);
            Assert.Equal("None", Controls.Cell(dialog, 0));
            Controls.Press(dialog, "bKeyAssign");
            Controls.Modify(dialog, 2);
            key(Keys.Delete);
            Controls.Press(dialog, "bKeyAssign");
            Controls.Modify(dialog, 3);
            key(Keys.F7);
            // Cancel drops the F7 capture and keeps D4 (Sim).
            Controls.Press(dialog, "bCancelKeyMod");
            Assert.Equal("D4 (Sim)", Controls.Cell(dialog, 3));
            Sim.Ui(() =>
            {
                DataGridView grid = Controls.Grid(dialog);
                System.Drawing.Rectangle cell = grid.GetCellDisplayRectangle((int)KEYDEF_DGVCOL.COL_KEYDEF, 4, false);
                // A right-button OnMouseDown on row 4 opens the context menu, which is read from
                // its private field; clicking its first item, Normal key, through
                // ToolStrip.OnItemClicked makes row 4 save as D5 without (Sim).
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { new MouseEventArgs(MouseButtons.Right, 1, cell.X + 5, cell.Y + 5, 0) });
                var menu = (ContextMenuStrip)typeof(HotkeyAssignment).GetField("contextMenuStrip1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
                Assert.Equal("Normal key", menu.Items[0].Text);
                typeof(ToolStrip).GetMethod("OnItemClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(menu, new object[] { new ToolStripItemClickedEventArgs(menu.Items[0]) });
                return 0;
            });
            Controls.Press(dialog, "bKeyAssign");
            // With row 2 current, bKeyAssign starts a capture, F9 is taken, and the next
            // bKeyAssign confirms it.
            Sim.Ui(() => Controls.Grid(dialog).CurrentCell = Controls.Grid(dialog)[(int)KEYDEF_DGVCOL.COL_KEYDEF, 2]);
            Controls.Press(dialog, "bKeyAssign");
            key(Keys.F9);
            Controls.Press(dialog, "bKeyAssign");
            // F9 is now registered by the program, so a second GlobalHotkey for F9 must fail to
            // register.
            Assert.False(Sim.Ui(() => new GlobalHotkey((HOTKEY_ACTION)99, "", 0, Keys.F9, 0, Guid.Empty, "", -1, -1, -1, false, Sim.Main).Register()));
            Sim.Ui(() =>
            {
                DataGridView grid = Controls.Grid(dialog);
                System.Drawing.Rectangle cell = grid.GetCellDisplayRectangle((int)KEYDEF_DGVCOL.COL_KEYDEF, 0, false);
                // The click lies 5 pixels above row 0's cell, outside it, so no editing starts.
                return typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { new MouseEventArgs(MouseButtons.Left, 1, cell.X + 5, cell.Y - 5, 0) });
            });
            Assert.False(dialog.assignKeys);
            // Closing while row 5 is being edited must stop joystickDefTimer and keep D6 (Sim).
            Controls.Modify(dialog, 5);
            Controls.Press(dialog, "bClose");
            Sim.Until(() => !Sim.Ui(() => dialog.Visible), "dialog closed");
            Assert.False(((Timer)typeof(HotkeyAssignment).GetField("joystickDefTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog)).Enabled);
            Assert.Equal(new[] { "None", "SHIFT CTRL F6", "F9", "D4 (Sim)", "D5", "D6 (Sim)" }, Sim.Ui(() => Sim.Main.hotkeys.Take(6).Select(h => h.Assigned).ToArray()));
        }

        [Fact]
        public void ControlsDialog_JoystickButtonHatAndKeyReplaceEachOtherAndTakeOverIsSaved()
        {
            var dialog = Controls.Open();
            Controls.Modify(dialog, 0);
            Sim.Joystick("0", -1);
            Sim.Until(() => Controls.Cell(dialog, 0) == "Pad Button <0>", "button bound");
            Sim.Joystick("", -1);
            Controls.Press(dialog, "bKeyAssign");
            Controls.Modify(dialog, 10);
            Sim.Joystick("", 9000);
            Sim.Until(() => Controls.Cell(dialog, 10) == "Pad POV <0> DIR <9000>", "hat bound");
            Sim.Joystick("", -1);
            // Waits until the main window's first joystick reports the hat as centred before the
            // key is sent.
            Sim.Until(() => Sim.Ui(() => Sim.Main.allJoysticks[0].joyState.PointOfViewControllers[0]) == -1, "hat centred");
            Sim.Ui(() => { dialog.AssignKeyPress(null, new KeyEventArgs(Keys.F10)); return 0; });
            Assert.Equal("F10", Controls.Cell(dialog, 10));
            // While row 10 is still being edited, button 0 replaces F10 and takes the button from
            // row 0; the hat then replaces the button, and only the hat is saved.
            Sim.Joystick("0", -1);
            Sim.Until(() => Controls.Cell(dialog, 10) == "Pad Button <0>", "button bound");
            Assert.Equal("None", Controls.Cell(dialog, 0));
            Sim.Joystick("", 9000);
            Sim.Until(() => Controls.Cell(dialog, 10) == "Pad POV <0> DIR <9000>", "hat replaces button");
            Sim.Joystick("", -1);
            Controls.Press(dialog, "bKeyAssign");
            Controls.Press(dialog, "bClose");
            Sim.Until(() => !Sim.Ui(() => dialog.Visible), "dialog closed");
            Assert.Equal(new[] { "None", "Pad POV <0> DIR <9000>" }, Sim.Ui(() => new[] { Sim.Main.hotkeys[0].Assigned, Sim.Main.hotkeys[10].Assigned }));
        }
    }
}
