using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.ModuleSelector;
using SimulatedModule;
using Xunit;
using static TestMonkey.Tests.ModuleSelectorTests;

namespace TestMonkey.Tests
{
    /// <summary>
    /// xUnit never runs tests in the same collection in parallel, so these tests and any others in
    /// this collection do not share Application.OpenForms or the simulated modules at the same
    /// time.
    /// </summary>
    [Collection("Simulated modules")]
    public class PowerScreenTests
    {
        /// <summary>Starts the program, searches 127.0.0.1 and opens the simulated power module as the selector does</summary>
        internal static PowerMainScreen Open(out InternalController Program)
        {
            // Pump is given the condition below and Single comes after it, so the wait must end
            // with exactly one device attached. Single throws if the loopback search finds none or
            // more than one.
            Program = StartProgram();
            Program.SelectionScreen.SearchAddress("127.0.0.1");
            LocateDevices Locator = Locator<LocateDevices>(Program);
            Pump(() => Locator.AttachedDevices.Any());
            AttachedDevice Device = Locator.AttachedDevices.Single();
            Program.PhysicalDeviceSelected(Device, Device.DeviceTarget.DeviceComms);
            // Last takes the most recently opened PowerMainScreen, so a screen left open by an
            // earlier step cannot be picked by mistake.
            return Application.OpenForms.OfType<PowerMainScreen>().Last();
        }

        /// <summary>Back to the selector, then the program's windows closed</summary>
        static void Close(InternalController Program, PowerMainScreen Screen)
        {
            // Returns to the selector before exiting, the same order the change-device command
            // uses, so each test ends with the program's windows closed.
            Program.ChildFormChangeModule(Screen);
            Exit(Program);
        }

        /// <summary>
        /// Reads a field of the screen by name, public or not, so tests can reach controls the form
        /// does not expose. A misspelt name makes GetField return null and GetValue throw, and a
        /// wrong T makes the cast throw, so a renamed control fails the test instead of passing
        /// silently.
        /// </summary>
        static T Get<T>(PowerMainScreen Screen, string Name) =>
            (T)typeof(PowerMainScreen).GetField(Name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(Screen);

        /// <summary>
        /// The cast throws if the run was started for some other kind of module. Every test here
        /// uses "power", so it holds.
        /// </summary>
        static SimulatedPowerModule State(SimulatedModuleRun Run) => (SimulatedPowerModule)Run.Sim.Device;

        [Fact]
        public void TheScreenOpensAndShowsTheModulesSettingsWithoutWritingThem()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                // These values are set before Open, so the screen shows them only if it reads them
                // from the module when it opens.
                State(Run).Rails["12v"].Level = 11000;
                State(Run).Rails["5v"].Limit = 5500;
                State(Run).Average = "64";
                PowerMainScreen Screen = Open(out InternalController Program);

                Assert.True(Screen.Visible);
                Assert.False(Program.SelectionScreen.Visible);
                Assert.Equal("TestMonkey 2 - QTL9003-01-0001 - Simulated Power Module", Screen.Text);
                // No sync splash may stay open once the screen is showing.
                Assert.Empty(Application.OpenForms.OfType<Renmeza.Torridon.Controls.SyncSplash>());
                Assert.Equal(11000, Screen.numeric12vDcLevel.Value);
                Assert.Equal(5500, Get<NumericUpDown>(Screen, "numeric5vOutputVoltageLimit").Value);
                // The averaging combo shows its entries as the value followed by a colon, so
                // module average "64" shows as text starting "64:".
                Assert.StartsWith("64:", Get<ComboBox>(Screen, "comboAveMode").Text);
                Assert.Equal("5V", Get<ComboBox>(Screen, "comboOutputMode").Text);
                Assert.Equal("5V", Get<Label>(Screen, "labOutModeValue").Text);
                // The limit is still 5500 after the screen opened and showed it, which shows that
                // opening does not write settings back to the module.
                Assert.Equal(5500, State(Run).Rails["5v"].Limit);
                Close(Program, Screen);

                Program = StartProgram();
                // The second half opens the demo power module instead of the simulator. The title
                // then shows N/A for the serial and ends in "(Demo Mode)".
                Program.DemoDeviceSelected(Program.LoadDemoDevices().Single(D => D.IdentityInfo.PartNumber == "QTL9003-xx"), "xx");
                Screen = Application.OpenForms.OfType<PowerMainScreen>().Last();
                Assert.Equal("TestMonkey 2 - N/A - Torridon Demo Power Module (Demo Mode)", Screen.Text);
                Assert.True(Screen.Visible);
                Close(Program, Screen);
            }
        }

        [Fact]
        public void MeasurementsTemperaturesAndFaultsShowAndAFaultResetClearsThem()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                PowerMainScreen Screen = Open(out InternalController Program);
                Get<Button>(Screen, "bPowerUp").PerformClick();
                Assert.Equal("12000 mV", Get<TextBox>(Screen, "tb12vValue").Text);
                Assert.Equal("200 mA", Get<TextBox>(Screen, "tb12iValue").Text);
                Chart Chart = Get<Chart>(Screen, "chartPushVoltage");
                // The chart plots volts while the text box shows millivolts, so 12000 mV appears
                // as 12.
                Pump(() => Chart.Series["12v Voltage"].Points.Last().Y == 12);
                Assert.Equal(12, Chart.Series["12v Voltage"].Points.Last().Y);
                // The power series value is the product of the two readings: 12 V times 200 mA
                // gives 2400 mW.
                Assert.Equal(2400, Chart.Series["12v Power"].Points.Last().Y);

                // The load and the fault are changed in the simulator only. The screen has to
                // notice both on its own, so the test waits for the labels.
                State(Run).Rails["12v"].LoadOhms = 10;
                State(Run).Faults.Add("Output protection tripped on 12v");
                Label Faults = Get<Label>(Screen, "labFaults"), Temperature = Get<Label>(Screen, "labTempStatus");
                Pump(() => Faults.Text == "FAILURE\nDETECTED" && Temperature.Text == "Temperature\nHIGH");
                Assert.Equal("FAILURE\nDETECTED", Faults.Text);
                Assert.Equal("Temperature\nHIGH", Temperature.Text);
                // Label has no PerformClick and Control.OnClick is protected, so it is called by
                // reflection to click the fault label. The message box lists each fault on a line
                // prefixed with "* ".
                Assert.Equal("* Output protection tripped on 12v", MessageBoxText(() =>
                    typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Faults, new object[] { EventArgs.Empty })));

                Get<Button>(Screen, "bFaultReset").PerformClick();
                Pump(() => Faults.Text == "Test Status\nOK");
                Assert.Equal("Test Status\nOK", Faults.Text);
                // The reset click must also clear the simulator's fault list, not only the label.
                Assert.Empty(State(Run).Faults);
                Close(Program, Screen);
            }
        }

        [Fact]
        public void PowerLevelsAndTheOverrideChosenWhenNoCableIsFound()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                PowerMainScreen Screen = Open(out InternalController Program);
                SimulatedPowerModule Sim = State(Run);
                Screen.numeric5vDcLevel.Value = 4800;
                // No Pump is called here, so setting the numeric's Value must write the 5v level
                // to the module straight away.
                Assert.Equal(4800, Sim.Rails["5v"].Level);
                Get<Button>(Screen, "bZeroOutputs").PerformClick();
                Assert.Equal(new[] { 0, 0 }, new[] { Sim.Rails["12v"].Level, Sim.Rails["5v"].Level });
                Get<Button>(Screen, "bNominalOutputs").PerformClick();
                Assert.Equal(new[] { 12000, 5000 }, new[] { Sim.Rails["12v"].Level, Sim.Rails["5v"].Level });
                // The nominal button updates the numeric on the screen as well as the module.
                Assert.Equal(12000, Screen.numeric12vDcLevel.Value);

                // With no fixture detected, power up opens OutputOverrideSelect instead of
                // powering the rails. WhileShown picks 3V3 and confirms with OK.
                Sim.SetFixture("NONE");
                WhileShown(() => Get<Button>(Screen, "bPowerUp").PerformClick(), F => F is OutputOverrideSelect, Dialog =>
                {
                    Dialog.Controls.OfType<RadioButton>().Single(R => R.Text == "3V3").Checked = true;
                    Dialog.Controls.OfType<Button>().Single(B => B.Text == "OK").PerformClick();
                });
                // Choosing the override sets fixture OVERRIDE and mode 3V3 but leaves power off,
                // so a second power up click is needed below.
                Assert.False(Sim.Power);
                Assert.Equal(new[] { "OVERRIDE", "3V3" }, new[] { Sim.Fixture, Sim.Mode });

                Get<Button>(Screen, "bPowerUp").PerformClick();
                Assert.True(Sim.Power);
                // While powered, power up is disabled. Power down enables it again.
                Assert.False(Get<Button>(Screen, "bPowerUp").Enabled);
                Get<Button>(Screen, "bPowerDown").PerformClick();
                Assert.False(Sim.Power);
                Assert.True(Get<Button>(Screen, "bPowerUp").Enabled);
                Close(Program, Screen);
            }
        }

        [Fact]
        public void EachSettingReachesTheModuleAndSurvivesAResync()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                PowerMainScreen Screen = Open(out InternalController Program);
                SimulatedPowerModule Sim = State(Run);
                // These local helpers only save repeating Get with the control type for the many
                // settings below.
                ComboBox Combo(string Name) => Get<ComboBox>(Screen, Name);
                NumericUpDown Number(string Name) => Get<NumericUpDown>(Screen, Name);
                CheckBox Check(string Name) => Get<CheckBox>(Screen, Name);

                // Index 2 of the averaging combo stands for module average "4", as checked below.
                Combo("comboAveMode").SelectedIndex = 2;
                Check("checkRecord5i").Checked = false;
                Number("numericMemoryDepth").Value = 50;
                Number("numericPreRecord").Value = 20;
                Combo("comboRecordTriggerMode").SelectedItem = "THRESHOLD";
                Combo("comboPatternTriggerMode").SelectedItem = "EXTERNAL";
                Combo("comboTriggerOutAction").SelectedItem = "RECORD";
                Combo("comboPowerTriggerMode").SelectedItem = "EXTERNAL";
                Check("cb12vCurrThreshDisable").Checked = false;
                Combo("comboTrigOut12vCurrent").SelectedItem = "mA";
                Number("numeric12vCurrentThresh").Value = 300;
                Check("cb5vPowerThreshDisable").Checked = false;
                Number("numeric5vPowerThresh").Value = 900;
                Combo("comboTrigOut5vPower").SelectedItem = "uW";
                Number("numeric12vOutputVoltageLimit").Value = 13000;
                Check("checkOutputPulldown5v").Checked = true;
                Check("checkOutputCaps12v").Checked = false;

                // Every setting above is checked on the simulator with no Pump, so each one must
                // reach the module as soon as its control changes.
                Assert.Equal("4", Sim.Average);
                Assert.False(Sim.Rails["5v"].RecordCurrent);
                // Assert.Equal on object arrays compares boxed values, so the record limit must be
                // the double 50.0. An int 50 would not match. Pattern trigger "EXTERNAL" shows as
                // PatternExternalTrigger true.
                Assert.Equal(new object[] { 50.0, 20, "THRESHOLD", true, "RECORD", "EXTERNAL" },
                    new object[] { Sim.RecordLimit, Sim.PreTrigger, Sim.RecordTriggerMode, Sim.PatternExternalTrigger, Sim.TriggerOutMode, Sim.PowerTriggerMode });
                // 300 with unit "mA" reaches the module as 300000 times 1000, a factor of
                // 1,000,000. Below, 900 with "uW" becomes 900000, a factor of 1000.
                Assert.Equal(300000000, Sim.Rails["12v"].CurrentThreshold);
                Assert.Equal(900000, Sim.Rails["5v"].PowerThreshold);
                Assert.Equal(13000, Sim.Rails["12v"].Limit);
                Assert.True(Sim.Rails["5v"].PullDown);
                Assert.False(Sim.Rails["12v"].Capacitance);

                // SyncAllFromDevice returns true and reloads every control from the module. The
                // asserts after it show that each value survives the round trip, units combos
                // included.
                Assert.True(Screen.SyncAllFromDevice());
                Assert.StartsWith("4:", Combo("comboAveMode").Text);
                Assert.False(Check("checkRecord5i").Checked);
                Assert.Equal(new decimal[] { 50, 20, 300, 900, 13000 }, new[] { "numericMemoryDepth", "numericPreRecord", "numeric12vCurrentThresh", "numeric5vPowerThresh", "numeric12vOutputVoltageLimit" }.Select(N => Number(N).Value));
                Assert.Equal(new[] { "THRESHOLD", "EXTERNAL", "RECORD", "EXTERNAL", "mA", "uW" },
                    new[] { "comboRecordTriggerMode", "comboPatternTriggerMode", "comboTriggerOutAction", "comboPowerTriggerMode", "comboTrigOut12vCurrent", "comboTrigOut5vPower" }.Select(N => Combo(N).Text));
                Assert.Equal(new[] { true, false, false }, new[] { Check("checkOutputPulldown5v").Checked, Check("checkOutputCaps12v").Checked, Check("cb12vCurrThreshDisable").Checked });

                Check("cb12vCurrThreshDisable").Checked = true;
                // Ticking the disable box sends -1 as the 12v current threshold and greys out its
                // numeric.
                Assert.Equal(-1, Sim.Rails["12v"].CurrentThreshold);
                Assert.False(Number("numeric12vCurrentThresh").Enabled);
                Combo("comboOutputMode").SelectedItem = "3V3";
                // Changing the output mode combo writes the mode to the module, and a later resync
                // keeps 3V3.
                Assert.Equal("3V3", Sim.Mode);
                Assert.True(Screen.SyncAllFromDevice());
                Assert.Equal("3V3", Combo("comboOutputMode").Text);
                Close(Program, Screen);
            }
        }

        [Fact]
        public void PatternRunsAndStopsAndARecordingShowsItsBufferState()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                SimulatedPowerModule Sim = State(Run);
                // The 5v pattern and the "32k" average are set before Open, so the screen opens
                // with them already on the module.
                Sim.Rails["5v"].Pattern.Add(new SimulatedPowerModule.PatternPoint { TimeUs = 60000000, Millivolts = 4000 });
                Sim.Average = "32k";
                PowerMainScreen Screen = Open(out InternalController Program);
                Button RunPattern = Get<Button>(Screen, "bRunPattern1"), StopPattern = Get<Button>(Screen, "bStopPattern");

                RunPattern.PerformClick();
                // While a pattern runs, only Stop is visible. Stopping it brings back Run and
                // hides Stop.
                Pump(() => StopPattern.Visible);
                Assert.False(RunPattern.Visible);
                StopPattern.PerformClick();
                Pump(() => RunPattern.Visible);
                Assert.False(StopPattern.Visible);

                Get<Button>(Screen, "bManualTrigger").PerformClick();
                // The manual trigger starts recording on the module at once. The buffer and memory
                // labels then change as the screen polls them.
                Assert.True(Sim.Recording);
                Label Buffer = Get<Label>(Screen, "labBufferStatus"), Memory = Get<Label>(Screen, "labMemoryState");
                Pump(() => Buffer.Text == "TRIGGERED" && Memory.Text == "FILLING");
                Assert.Equal(new[] { "TRIGGERED", "FILLING" }, new[] { Buffer.Text, Memory.Text });
                // Opening the record while memory is still FILLING only shows this message box and
                // opens no viewer.
                Assert.Equal("Unable to Display Data: This Module does not support the viewing of part-recorded data.\n\nPlease stop the recording or wait for it to complete before viewing the result.",
                    MessageBoxText(() => Get<Button>(Screen, "bOpenRecord").PerformClick()));

                Get<Button>(Screen, "bStopRecord").PerformClick();
                Assert.False(Sim.Recording);
                // Stopping the recording returns the buffer label to READY.
                Pump(() => Buffer.Text == "READY");
                Assert.Equal("READY", Buffer.Text);
                Close(Program, Screen);
            }
        }

        [Fact]
        public void VersionHelpDebugLogAndChangeDevice()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                PowerMainScreen Screen = Open(out InternalController Program);
                ToolStripMenuItem Command(string Name) => Get<ToolStripMenuItem>(Screen, Name);

                Assert.StartsWith("Version: ", MessageBoxText(() => Command("cmdShowVersion").PerformClick()));
                // The help file must exist at the path the help provider names, or ReadAllBytes
                // throws.
                string Chm = Get<HelpProvider>(Screen, "helpProvider1").HelpNamespace.Replace('\\', Path.DirectorySeparatorChar);     // as Help.ShowHelp reads it
                string Help = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Chm));
                Assert.StartsWith("ITSF", Help);     // a compiled HTML Help file, holding the help page
                // The help file must contain the program's help page name.
                Assert.Contains("/TestMonkey2.html", Help);
                Get<Button>(Screen, "bPowerUp").PerformClick();
                Command("cmdShowDebugLog").PerformClick();
                ScriptLogViewer Log = Application.OpenForms.OfType<ScriptLogViewer>().Single();
                Assert.True(Log.Visible);
                // Power up was clicked first, so the debug log must hold the command it sent.
                Assert.Contains("RUN:POWer UP", Log.Controls.OfType<TextBox>().Single().Text);
                Log.Close();
                Assert.False(Log.Visible);
                // Closing the log viewer only hides it. The form is not disposed, so it can be
                // shown again.
                Assert.False(Log.IsDisposed);

                // The change-device command asks for confirmation, and the answer "OK" goes ahead.
                // The screen is then disposed and the selector shown, while exitRequested stays
                // false, so the program keeps running until Exit.
                Assert.Equal("This will close the currently connected module", MessageBoxText(() => Command("cmdChangeDevice").PerformClick(), "OK"));
                Assert.True(Screen.IsDisposed);
                Assert.True(Program.SelectionScreen.Visible);
                Assert.False(Program.exitRequested);
                Exit(Program);
            }
        }

        /// <summary>
        /// Finds a button by its text in the window's single FlowLayoutPanel. Single throws if the
        /// panel or the button is missing or repeated.
        /// </summary>
        static Button Button(Control Window, string Text) => Window.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(B => B.Text == Text);

        [Fact]
        public void ScriptExecuterShowsRepliesAndResyncsTheScreenAfterAChange()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                PowerMainScreen Screen = Open(out InternalController Program);
                Get<ToolStripMenuItem>(Screen, "cmdScriptExecute").PerformClick();
                ScriptExecuter Executer = Application.OpenForms.OfType<ScriptExecuter>().Single();
                // The order of Controls decides the boxes: the first is read as the log and the
                // second is written as the script.
                TextBox[] Boxes = Executer.Controls.OfType<TextBox>().ToArray();
                // The script holds a comment line, a set, a query and an unknown command. The
                // asserts below show that the comment is not logged and that each command is
                // echoed with its reply indented on the next line.
                Boxes[1].Text = "# 12v to 9V\nsig:12v:volt 9000\nsig:12v:volt?\nno:such:command";
                Button(Executer, "Run Script").PerformClick();

                string Log = Boxes[0].Text;
                Assert.DoesNotContain("# 12v to 9V", Log);
                Assert.Contains("sig:12v:volt 9000" + Environment.NewLine + "  OK" + Environment.NewLine + "sig:12v:volt?" + Environment.NewLine + "  9000 mV", Log);
                // An unknown command is logged with "FAIL" and does not stop the script, since the
                // level written earlier still holds.
                Assert.Contains("no:such:command" + Environment.NewLine + "  FAIL", Log);
                Assert.Equal(9000, State(Run).Rails["12v"].Level);
                // The numeric shows 9000 after the script, so the screen resyncs from the module
                // once the script has changed it.
                Assert.Equal(9000, Screen.numeric12vDcLevel.Value);
                Close(Program, Screen);
            }
        }

        [Fact]
        public void PatternEditorStoresReloadsAndDeletesPointsOnBothRails()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                PowerMainScreen Screen = Open(out InternalController Program);
                Get<Button>(Screen, "bEditPatterns").PerformClick();
                PowerPatternEditor Editor = Application.OpenForms.OfType<PowerPatternEditor>().Single();
                DataGridView[] Grids = Editor.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<DataGridView>().ToArray();
                // The cells are time, voltage and ramp in that order. Time and voltage are given
                // as text and ramp as a bool.
                void AddPoint(DataGridView Grid, int Time, int Voltage, bool Ramp)
                {
                    DataGridViewRow Row = Grid.Rows[Grid.Rows.Add()];
                    Row.Cells[2].Value = Ramp;
                    Row.Cells[1].Value = Voltage.ToString();
                    Row.Cells[0].Value = Time.ToString();
                }
                AddPoint(Grids[0], 2000, 9000, true);
                // Points are entered out of time order, 2000 before 1000. The store below sends
                // them sorted by time, with the ramp flag stored as Interpolate.
                AddPoint(Grids[0], 1000, 10000, false);
                AddPoint(Grids[1], 500, 3000, false);
                Button(Editor, "Store to Module").PerformClick();

                SimulatedPowerModule Sim = State(Run);
                Assert.Equal(new[] { "1000:10000:False", "2000:9000:True" }, Sim.Rails["12v"].Pattern.Select(P => P.TimeUs + ":" + P.Millivolts + ":" + P.Interpolate));
                Assert.Equal(new[] { "500:3000:False" }, Sim.Rails["5v"].Pattern.Select(P => P.TimeUs + ":" + P.Millivolts + ":" + P.Interpolate));

                // A point is added on the simulator only, so the reload must fetch it. It sorts
                // after 500, so it shows as row 1 of the 5v grid, with int cell values.
                Sim.Rails["5v"].Pattern.Add(new SimulatedPowerModule.PatternPoint { TimeUs = 800, Millivolts = 3500 });
                Button(Editor, "Reload from Module").PerformClick();
                Assert.Equal(new object[] { 800, 3500 }, new[] { Grids[1].Rows[1].Cells[0].Value, Grids[1].Rows[1].Cells[1].Value });
                // The first value 0.0 makes this a double array. The 12v line starts at (0, 12000)
                // and holds until 1000, where the point without ramp gives a step shown as two
                // points at X 1000, 12000 then 10000. The ramp point then runs in a straight line
                // to (2000, 9000).
                Assert.Equal(new[] { 0.0, 12000, 1000, 12000, 1000, 10000, 2000, 9000 },
                    Editor.Controls.OfType<Chart>().Single().Series[0].Points.SelectMany(P => new[] { P.X, P.Y }));

                // After the reload sort, row 0 of the 12v grid is the 1000 point. Only it is
                // selected, and no 5v row, so the delete leaves 12v with 2000 and 5v with both its
                // points.
                Grids[0].Rows[0].Selected = true;
                Grids[1].ClearSelection();
                Button(Editor, "Delete Selected Points").PerformClick();
                Button(Editor, "Store to Module").PerformClick();
                Assert.Equal(new long[] { 2000 }, Sim.Rails["12v"].Pattern.Select(P => P.TimeUs));
                Assert.Equal(2, Sim.Rails["5v"].Pattern.Count);
                Close(Program, Screen);
            }
        }

        [Fact]
        public void RecordViewerShowsTheRecordedRowsAndSavesThemAsCsv()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                PowerMainScreen Screen = Open(out InternalController Program);
                SimulatedPowerModule Sim = State(Run);
                Get<Button>(Screen, "bPowerUp").PerformClick();
                Get<Button>(Screen, "bManualTrigger").PerformClick();
                // Waits until more than ten samples have been recorded before stopping.
                Pump(() => Sim.Samples.Count > 10);
                Get<Button>(Screen, "bStopRecord").PerformClick();
                Label Memory = Get<Label>(Screen, "labMemoryState");
                // Opening the record while memory is still FILLING would show the part-recorded
                // message instead of the viewer, so the test waits first.
                Pump(() => Memory.Text != "FILLING");

                Get<Button>(Screen, "bOpenRecord").PerformClick();
                PowerRecordViewer Viewer = Application.OpenForms.OfType<PowerRecordViewer>().Single();
                DataGridView Table = Viewer.Controls.OfType<DataGridView>().Single();
                // The table fills after the viewer opens, so the test waits until it has rows.
                Pump(() => Table.RowCount > 0);
                Assert.Equal(Sim.Samples.Count, Table.RowCount);
                Assert.Equal(new[] { "Time (mS)", "5v", "5i", "12v", "12i", "5p", "12p", "TP", "Trigger" }, Table.Columns.Cast<DataGridViewColumn>().Select(C => C.HeaderText));
                SimulatedPowerModule.Sample First = Sim.Samples[0];
                // The viewer converts units: time in µs divided by 1000 gives ms, for example 2500
                // becomes 2.5, current in µA is divided by 1000, and voltages stay in mV as
                // doubles.
                Assert.Equal(new object[] { First.TimeUs / 1000.0, (double)First.Millivolts5, First.Microamps5 / 1000.0, (double)First.Millivolts12 },
                    Enumerable.Range(0, 4).Select(C => Table.Rows[0].Cells[C].Value));
                Assert.Equal(Sim.Samples.Count, Viewer.Controls.OfType<Chart>().Single().Series["12v"].Points.Count);

                // The local named File hides the File class, which is why ReadAllLines is written
                // with System.IO below.
                string File = Path.GetTempFileName();
                Viewer.SaveCsv(File);
                string[] Lines = System.IO.File.ReadAllLines(File);
                Assert.Equal("Time (mS),5v,5i,12v,12i,5p,12p,TP,Trigger", Lines[0]);
                // The file holds the header line plus one line per sample.
                Assert.Equal(Sim.Samples.Count + 1, Lines.Length);
                // Invariant culture gives '.' as the decimal point whatever the machine's culture.
                // The trailing comma is there because more columns follow the first four.
                Assert.StartsWith(string.Join(",", new object[] { First.TimeUs / 1000.0, First.Millivolts5, First.Microamps5 / 1000.0, First.Millivolts12 }.Select(V => Convert.ToString(V, System.Globalization.CultureInfo.InvariantCulture))) + ",", Lines[1]);
                Close(Program, Screen);
            }
        }
    }
}
