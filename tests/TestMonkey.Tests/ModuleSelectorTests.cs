/*
 * UI tests that start the module selector program with its own settings file and drive its screens
 * against simulated modules. The helpers start and close the program, pump the WinForms message
 * loop until a condition holds or time runs out, and read grid cells by column name. They also
 * answer modal windows from a watcher thread and read private state by reflection. The tests cover
 * searching and rescanning, expanding controller rows, changing device, aliases and favourites
 * across a restart, the settings screen and demo devices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Renmeza.Controls.TreeGrid;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.ModuleSelector;
using SimulatedModule;
using TestMonkey;
using Xunit;
using Settings = Renmeza.Torridon.ModuleSelector.Properties.Settings;

namespace TestMonkey.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, not in parallel; these tests share
    /// simulated modules and the static Settings.Default.
    /// </summary>
    [Collection("Simulated modules")]
    public class ModuleSelectorTests
    {
        /// <summary>Starts the program as Main does, with its settings in a file of its own: broadcast off, LAN connections only</summary>
        internal static InternalController StartProgram(string SettingsFile = null, params string[] Args)
        {
            // Path.GetTempFileName creates a file, and appending ".settings" gives a path that
            // does not exist yet, so a call without a file always takes the defaults branch below.
            Settings.Default = new Settings(SettingsFile ?? Path.GetTempFileName() + ".settings");
            // Defaults are written only for a new file, so a file reused from an earlier start
            // keeps what that run saved, such as favourites, aliases and connection order.
            if (SettingsFile == null || !File.Exists(SettingsFile))
            {
                Settings.Default.UdpBroadcastEnabled = false;
                Settings.Default.ConnectionPreferenceOrder = "Tcp,Telnet,Rest,ArrayController";
                Settings.Default.LanTimeout = 1000;
                Settings.Default.ScanForDeviceUpdates = UpdateCheckerFrequency.Never;
            }
            InternalController Program = new InternalController(Args);
            Program.Start();
            return Program;
        }

        /// <summary>Closes the program's windows as an exit does, without ending the test's message loop</summary>
        internal static void Exit(InternalController Program)
        {
            // The flag is set before either window is closed.
            Program.exitRequested = true;
            Program.SelectionScreen.Close();
            Program.Close();
        }

        /// <summary>
        /// Keeps the UI thread handling events, polling every 20 ms. On timeout it returns without
        /// throwing, so the caller's following assertion is what reports the failure.
        /// </summary>
        internal static void Pump(Func<bool> Done, int Milliseconds = 10000)
        {
            Stopwatch Clock = Stopwatch.StartNew();
            while (!Done() && Clock.ElapsedMilliseconds < Milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Matches on the colPrimarySerial cell of each grid row and gives null when no row
        /// matches.
        /// </summary>
        internal static TreeGridNode Row(ModuleSelectorScreen Selector, string Serial) =>
            Selector.Grid.Rows.Cast<TreeGridNode>().FirstOrDefault(R => (string)Cell(Selector, R, "colPrimarySerial") == Serial);

        /// <summary>
        /// Looks up the column index by name; a null row gives null instead of throwing.
        /// </summary>
        internal static object Cell(ModuleSelectorScreen Selector, TreeGridNode Row, string Column) => Row?.Cells[Selector.Grid.Columns[Column].Index].Value;

        /// <summary>Runs what shows a message box, answers it (with the button given, else by closing it) and gives its text</summary>
        internal static string MessageBoxText(Action Show, string Button = null)
        {
            string Text = null;
            WhileShown(Show, F => F.GetType().Name == "MessageBoxForm", Box =>
            {
                // The box's text is read by reflection from its private msgbox_text field. With a
                // button name given, Single throws unless exactly one button has that text.
                Text = (string)Box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Box);
                if (Button == null) Box.Close();
                else Box.Controls.OfType<Button>().Single(B => B.Text == Button).PerformClick();
            });
            return Text;
        }

        /// <summary>Runs what shows modal windows (at once or later) and answers each as a user would, until one at least was answered (and Until holds)</summary>
        internal static void WhileShown(Action Show, Func<Form, bool> Wanted, Action<Form> Answer, Func<bool> Until = null)
        {
            // The counter and the stop flag are shared between the calling thread and the watcher
            // thread.
            int Answered = 0;
            bool Done = false;
            // Polls from a second thread because Show may block the UI thread in a modal loop;
            // that loop still services the Invoke calls made below.
            Thread Watcher = new Thread(() =>
            {
                Stopwatch Clock = Stopwatch.StartNew();
                while (!Done && Clock.ElapsedMilliseconds < 15000)
                {
                    // OpenForms is copied to an array first because the UI thread can open or
                    // close forms while it is being read.
                    Form Window = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(F => F.Visible && Wanted(F));
                    if (Window != null)
                    {
                        // Invoke runs the answer on the form's own UI thread; touching the form
                        // directly from the watcher thread is not allowed in WinForms.
                        Window.Invoke(new Action(() => Answer(Window)));
                        Answered++;
                        while (Window.Visible && Clock.ElapsedMilliseconds < 15000) Thread.Sleep(10);     // a window shown again is answered again
                    }
                    // The loop stops when Done is set or after 15 s, the same limit as the pump
                    // below.
                    Thread.Sleep(50);
                }
            });
            Watcher.Start();
            // Runs on the test's thread; if it shows a modal window, this call returns only after
            // the watcher has answered it.
            Show();
            // Waits until at least one window was answered and the optional extra condition holds,
            // capped at 15 s.
            Pump(() => Answered > 0 && (Until == null || Until()), 15000);
            Done = true;
            // Join makes sure the watcher has stopped before the caller goes on.
            Watcher.Join();
        }

        /// <summary>
        /// Reads the private mDevLocator field declared on ControllerAbstract; the cast throws if T
        /// is not the field's actual type.
        /// </summary>
        internal static T Locator<T>(InternalController Program) =>
            (T)typeof(ControllerAbstract).GetField("mDevLocator", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Program);

        [Fact]
        public void SearchListsTheModuleAndARescanKeepsIt()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                InternalController Program = StartProgram();
                ModuleSelectorScreen Selector = Program.SelectionScreen;

                // An empty address is rejected with a prompt, without any search.
                Selector.SearchAddress("");
                Assert.Equal("Enter the address or host name of a module", Selector.StatusText);
                Selector.SearchAddress("127.0.0.1");
                Pump(() => Selector.StatusText.StartsWith("Found"));
                // The status can read "Found" before the row is added, so the row is waited for
                // separately.
                Pump(() => Row(Selector, "QTL9003-01-0001") != null, 2000);
                TreeGridNode Module = Row(Selector, "QTL9003-01-0001");
                Assert.NotNull(Module);
                Assert.Equal("QTL9003-01", Cell(Selector, Module, "colPartNumber"));
                // Firmware is held as a decimal, so the expected value is written as 1.000m.
                Assert.Equal(1.000m, Cell(Selector, Module, "colFirmware"));
                Assert.Equal("127.0.0.1", Cell(Selector, Module, "colIP"));
                Assert.Equal("TCP", Cell(Selector, Module, "colConnection"));

                // Rescans the whole list; the status then reports the count found.
                Selector.LoadPhysicalDeviceList();
                Pump(() => Selector.StatusText.StartsWith("Modules found"));
                Assert.Equal("Modules found: 1", Selector.StatusText);
                Assert.NotNull(Row(Selector, "QTL9003-01-0001"));

                // The reserved .invalid top-level domain never resolves, so the search ends
                // without a module.
                Selector.SearchAddress("no-such-module.invalid");
                Pump(() => !Selector.StatusText.StartsWith("Searching"));
                Assert.Equal("No module found at no-such-module.invalid", Selector.StatusText);
                // A failed search leaves the earlier module as the only row.
                Assert.Single(Selector.Grid.Rows.Cast<DataGridViewRow>());

                Exit(Program);
            }
        }
    
        [Fact]
        public void ControllerRowExpandsToItsModulesAndARescanKeepsItExpanded()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("controller", null, "power,mux"))
            {
                InternalController Program = StartProgram();
                ModuleSelectorScreen Selector = Program.SelectionScreen;
                Selector.SearchAddress("127.0.0.1");
                Pump(() => Row(Selector, "QTL9000-01-0001") != null);
                TreeGridNode Controller = Row(Selector, "QTL9000-01-0001");
                // Before it is expanded, the controller row has a single placeholder child that
                // reads "Scanning...".
                Assert.Equal("Scanning...", Cell(Selector, Controller.Nodes.Single(), "colPrimarySerial"));

                Controller.Expand();
                Pump(() => Row(Selector, "QTL9002-01-0012") != null);
                // The modules behind the controller are listed in the order the simulated
                // controller gives, each with its enclosure position.
                Assert.Equal(new[] { "QTL9003-01-0011", "QTL9002-01-0012" }, Controller.Nodes.Select(N => (string)Cell(Selector, N, "colPrimarySerial")));
                Assert.Equal(new[] { "1.1", "2.1" }, Controller.Nodes.Select(N => (string)Cell(Selector, N, "colEnclosurePosition")));

                Selector.LoadPhysicalDeviceList();
                // Checked right after the rescan with no pumping, so the expanded state survives
                // the reload at once.
                Assert.True(Row(Selector, "QTL9000-01-0001").IsExpanded);
                Assert.NotNull(Row(Selector, "QTL9002-01-0012"));
                Exit(Program);
            }
        }

        /// <summary>Starts the program, searches 127.0.0.1 and expands the simulated controller's row until its power module is listed</summary>
        internal static InternalController ExpandController()
        {
            // This helper needs a "controller" simulated run, which puts the power module
            // QTL9003-01-0011 behind QTL9000-01-0001.
            InternalController Program = StartProgram();
            Program.SelectionScreen.SearchAddress("127.0.0.1");
            Pump(() => Row(Program.SelectionScreen, "QTL9000-01-0001") != null);
            Row(Program.SelectionScreen, "QTL9000-01-0001").Expand();
            Pump(() => Row(Program.SelectionScreen, "QTL9003-01-0011") != null);
            return Program;
        }

        [Fact]
        public void ChangeDeviceFromAModuleBehindAControllerShowsTheControllerExpanded()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("controller"))
            {
                InternalController Program = ExpandController();
                ModuleSelectorScreen Selector = Program.SelectionScreen;
                // Setting the current cell selects the module row that OpenSelected opens; Single
                // below throws unless exactly one power screen opened.
                Selector.Grid.CurrentCell = Row(Selector, "QTL9003-01-0011").Cells[Selector.Grid.Columns["colPrimarySerial"].Index];
                Selector.OpenSelected();
                PowerMainScreen Screen = Application.OpenForms.OfType<PowerMainScreen>().Single();

                // Changing module from the power screen brings back the selector with the
                // controller still expanded.
                Program.ChildFormChangeModule(Screen);
                Assert.True(Selector.Visible);
                Assert.True(Row(Selector, "QTL9000-01-0001").IsExpanded);
                Assert.NotNull(Row(Selector, "QTL9003-01-0011"));
                Exit(Program);
            }
        }

        [Fact]
        public void FavouriteAndAliasPersistAndConnectionFollowsPreference()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                // The same file is used for both starts, so what the first run saves is read by
                // the second.
                string File = Path.GetTempFileName() + ".settings";
                InternalController Program = StartProgram(File);
                ModuleSelectorScreen Selector = Program.SelectionScreen;
                Selector.SearchAddress("127.0.0.1");
                Pump(() => Row(Selector, "QTL9003-01-0001") != null);
                Assert.Equal("TCP", Cell(Selector, Row(Selector, "QTL9003-01-0001"), "colConnection"));
                // A click on column 0 of the module's row; after the restart the row is listed,
                // greyed, before any search.
                Selector.GridCellClick(Selector.Grid, new DataGridViewCellEventArgs(0, Row(Selector, "QTL9003-01-0001").Index));

                Program.ShowAliasSettings("QTL9003-01-0001");
                SettingsScreen Settings = Application.OpenForms.OfType<SettingsScreen>().Single();
                // The alias grid is on the second tab; the alias is typed into its current cell.
                DataGridView Aliases = Settings.Controls.OfType<TabControl>().Single().TabPages[1].Controls.OfType<DataGridView>().Single();
                Aliases.CurrentCell.Value = "Bench PSU";
                Settings.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(B => B.Text == "Save").PerformClick();
                // The grid shows the alias followed by a space.
                Pump(() => (string)Cell(Selector, Row(Selector, "QTL9003-01-0001"), "colAlias") == "Bench PSU ", 3000);
                Exit(Program);
                // The simulated module is stopped so the restarted program cannot reach it; the
                // row then comes only from the saved settings.
                Run.Sim.Stop();

                // Puts Telnet ahead of Tcp and saves it to the same file; StartProgram does not
                // overwrite an existing file with defaults.
                Renmeza.Torridon.ModuleSelector.Properties.Settings.Default = new Settings(File) { ConnectionPreferenceOrder = "Telnet,Tcp,Rest,ArrayController" };
                Renmeza.Torridon.ModuleSelector.Properties.Settings.Default.Save();
                Program = StartProgram(File);
                Selector = Program.SelectionScreen;
                TreeGridNode Favourite = Row(Selector, "QTL9003-01-0001");
                Assert.NotNull(Favourite);
                Assert.Equal("Bench PSU ", Cell(Selector, Favourite, "colAlias"));
                // The favourite row is grey while the module has not been reached.
                Assert.Equal(Color.Gray, Favourite.DefaultCellStyle.ForeColor);

                // With the module back, a search finds it over the preferred connection and merges
                // it into the favourite's row instead of adding a second one.
                Run.Sim.Start();
                Selector.SearchAddress("127.0.0.1");
                Pump(() => "Telnet".Equals(Cell(Selector, Row(Selector, "QTL9003-01-0001"), "colConnection")));
                Assert.Equal("Telnet", Cell(Selector, Row(Selector, "QTL9003-01-0001"), "colConnection"));
                Assert.Single(Selector.Grid.Rows.Cast<DataGridViewRow>());
                Exit(Program);
            }
        }

        [Fact]
        public void SettingsScreenSavesAndAppliesAdvancedModeAndDemoList()
        {
            // No simulated module is needed because only the settings screen is used.
            InternalController Program = StartProgram();
            ModuleSelectorScreen Selector = Program.SelectionScreen;
            Program.ShowSettingsScreen(Selector);
            SettingsScreen Settings = Application.OpenForms.OfType<SettingsScreen>().Single();
            TabPage Connections = Settings.Controls.OfType<TabControl>().Single().TabPages[0];
            // The third number box sets the LAN timeout, as the check on the locator below shows
            // (2500 against the default of 1000).
            Connections.Controls.OfType<NumericUpDown>().ElementAt(2).Value = 2500;
            // The broadcast box starts unchecked because StartProgram turned broadcast off.
            Assert.False(Connections.Controls.OfType<CheckBox>().Single().Checked);
            ListBox Order = Connections.Controls.OfType<ListBox>().Single();
            // Moving item 1 up swaps the first two entries: "Tcp,Telnet,..." becomes
            // "Telnet,Tcp,...".
            Order.SelectedIndex = 1;
            Connections.Controls.OfType<Button>().Single(B => B.Text == "Up").PerformClick();
            Settings.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(B => B.Text == "Save").PerformClick();
            // Saving closes and disposes the settings form; wait up to 2 s for that.
            Pump(() => Settings.IsDisposed, 2000);

            // Reading the live locator checks that saved values are applied to the running
            // program, not only stored.
            Assert.Equal(2500u, Locator<LocateDevices>(Program).LanTimeout);
            Assert.False(Locator<LocateDevices>(Program).UdpBroadcastEnabled);
            Assert.Equal("Telnet,Tcp,Rest,ArrayController", Renmeza.Torridon.ModuleSelector.Properties.Settings.Default.ConnectionPreferenceOrder);

            Program.Check_AdvancedMode(true);
            Assert.True(Renmeza.Torridon.ModuleSelector.Properties.Settings.Default.AdvancedMode);
            Program.Check_DemoListToggle(true);
            Assert.True(Selector.IsInDemoMode);
            Program.Check_DemoListToggle(false);
            Assert.False(Selector.IsInDemoMode);
            Exit(Program);
        }

        [Fact]
        public void DemoListAndModulesWithoutAScreen()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("breaker"))
            {
                InternalController Program = StartProgram();
                // Demo devices come back in part-number order, one for each of the four part
                // numbers.
                List<AttachedDemoDevice> Demos = Program.LoadDemoDevices();
                Assert.Equal(new[] { "QTL9000-xx", "QTL9001-xx", "QTL9002-xx", "QTL9003-xx" }, Demos.Select(D => D.IdentityInfo.PartNumber));
                // Demos 1, 2 and 0 each give the NotSupported message; the box is closed without
                // pressing a button.
                Assert.Equal(InternalController.NotSupported, MessageBoxText(() => Program.DemoDeviceSelected(Demos[1], "xx")));
                Assert.Equal(InternalController.NotSupported, MessageBoxText(() => Program.DemoDeviceSelected(Demos[2], "xx")));
                Assert.Equal(InternalController.NotSupported, MessageBoxText(() => Program.DemoDeviceSelected(Demos[0], "xx")));

                // Run.Find gives the simulated breaker as a found device; choosing it also gives
                // NotSupported.
                AttachedDevice Breaker = Run.Find();
                Assert.Equal(InternalController.NotSupported, MessageBoxText(() => Program.PhysicalDeviceSelected(Breaker, Breaker.DeviceTarget.DeviceComms)));
                Exit(Program);
            }
        }
    }
}
