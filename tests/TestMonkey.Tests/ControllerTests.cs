/*
 * These tests drive the whole TestMonkey program against simulated modules, using the start, pump,
 * exit and row helpers imported statically from ModuleSelectorTests. The tests cover four things:
 * the program opening a module from the command line, a live power screen recovering after its
 * module stops answering, the selector's context-menu and toolbar commands, and USB device-change
 * messages. StopAndReconnect is shared by the two reconnect tests. Every test that ends with a
 * PowerMainScreen open calls ChildFormChangeModule on it before Exit. The xUnit collection keeps
 * these tests from running in parallel with other tests that use simulated modules.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Renmeza.Controls.TreeGrid;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.Terminal;
using Xunit;
using static TestMonkey.Tests.ModuleSelectorTests;

namespace TestMonkey.Tests
{
    [Collection("Simulated modules")]
    public class ControllerTests
    {
        [Fact]
        public void TheCommandLineOpensTheModuleBehindTheControllersPortAndALinkToNoModuleShowsTheSelectorSayingWhy()
        {
            // The controller's REST port is 80 and it carries a breaker and then a power module,
            // so port 2 is the second one; the QTL9003 part expected below matches the power
            // module in the other tests.
            using (SimulatedModuleRun Run = new SimulatedModuleRun("controller", Sim => Sim.RestPort = 80, "breaker,power"))
            {
                // The -a, -c and -p switches name the controller by address and serial and the
                // port behind it. A PowerMainScreen must open straight away while the selector
                // stays hidden.
                InternalController Program = StartProgram(null, "-a", "127.0.0.1", "-c", "QTL9000-01-0001", "-p", "2");
                PowerMainScreen Screen = Application.OpenForms.OfType<PowerMainScreen>().Single();
                Assert.Equal("QTL9003-01-0012", Screen.Module.Device.IdentityInfo.PrimarySerialNumber);
                Assert.False(Program.SelectionScreen.Visible);
                StopAndReconnect(Run, Screen);
                // The screen is handed back to the program before Exit, as in every test here that
                // opens one.
                Program.ChildFormChangeModule(Screen);
                Exit(Program);

                Program = StartProgram(null, "testmonkey://127.0.0.1:3");
                Assert.Empty(Application.OpenForms.OfType<PowerMainScreen>());
                Assert.True(Program.SelectionScreen.Visible);
                Assert.Equal("No module found at 127.0.0.1 port 3", Program.SelectionScreen.StatusText);
                Exit(Program);
            }
        }

        [Fact]
        public void AModuleThatStopsAnsweringIsReportedOnceAndReconnectsWhenBackOrCarriesOnOffline()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                PowerMainScreen Screen = PowerScreenTests.Open(out InternalController Program);
                AttachedDevice Before = Screen.Module.Device;
                Run.Sim.Stop();
                int Told = 0;
                // Each MessageBoxForm shown is counted. The module is restarted before Yes is
                // clicked, so the reconnect finds it answering.
                WhileShown(() => { }, F => F.GetType().Name == "MessageBoxForm", Box =>
                {
                    Told++;
                    Run.Sim.Start();
                    Box.Controls.OfType<Button>().Single(B => B.Text == "Yes").PerformClick();
                });
                // Waits up to 15000 for the screen to swap in a new AttachedDevice, which is the
                // sign that the reconnect went through.
                Pump(() => Screen.Module.Device != Before, 15000);
                // Exactly one box proves the stop was reported only once, not once per failed
                // poll.
                Assert.Equal(1, Told);
                Assert.NotSame(Before, Screen.Module.Device);
                Assert.False(Screen.Module.DemoMode);
                Assert.DoesNotContain("(Demo Mode)", Screen.Text);

                Run.Sim.Stop();
                // With the module stopped again, answering No must leave the screen running
                // offline, shown as Demo Mode in its title.
                Assert.EndsWith("has stopped responding.\n\nTry to reconnect? (No: carry on offline)", MessageBoxText(() => { }, "No"));
                Pump(() => Screen.Module.DemoMode);
                Assert.EndsWith("(Demo Mode)", Screen.Text);
                Program.ChildFormChangeModule(Screen);
                Exit(Program);
            }
        }

        [Fact]
        public void AModuleBehindAControllerReconnectsWhenTheControllerIsBack()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("controller"))
            {
                InternalController Program = ExpandController();
                Locator<LocateDevices>(Program).LanTimeout = 3000;     // the default: Mono completes a connect on a pool thread, which may come late
                // The row's Tag holds the AttachedDevice; selecting it with ArrayController comms
                // opens the module through the controller rather than directly.
                Program.PhysicalDeviceSelected((AttachedDevice)Row(Program.SelectionScreen, "QTL9003-01-0011").Tag, EnumeratedDeviceTarget.CommsType.ArrayController);
                PowerMainScreen Screen = Application.OpenForms.OfType<PowerMainScreen>().Single();
                StopAndReconnect(Run, Screen);
                Program.ChildFormChangeModule(Screen);
                Exit(Program);
            }
        }

        /// <summary>Stops the simulated module, starts it again while the screen asks and answers Yes: the screen must go live on the module found again</summary>
        static void StopAndReconnect(SimulatedModuleRun Run, PowerMainScreen Screen)
        {
            // The current device is kept so that a reconnect can be spotted as a different
            // instance.
            AttachedDevice Before = Screen.Module.Device;
            Run.Sim.Stop();
            bool Asked = false;
            // The first box is answered Yes after the module restarts. A second box means the
            // module was not found, so it is closed and the screen goes offline, which fails the
            // assertions below. Waiting ends on either a new device or demo mode.
            WhileShown(() => { }, F => F.GetType().Name == "MessageBoxForm", Box =>
            {
                if (Asked) Box.Close();     // not found: carry on offline
                else
                {
                    Asked = true;
                    Run.Sim.Start();
                    Box.Controls.OfType<Button>().Single(B => B.Text == "Yes").PerformClick();
                }
            }, () => Screen.Module.Device != Before || Screen.Module.DemoMode);
            Assert.False(Screen.Module.DemoMode);
            // The reconnected device must carry the same serial, so the screen came back on the
            // same module.
            Assert.Equal(Before.IdentityInfo.PrimarySerialNumber, Screen.Module.Device.IdentityInfo.PrimarySerialNumber);
            Assert.DoesNotContain("(Demo Mode)", Screen.Text);
        }

        /// <summary>Starts the program, finds the simulated module and selects its row in the selector</summary>
        static InternalController SelectModule(out TreeGridNode Module)
        {
            InternalController Program = StartProgram();
            Program.SelectionScreen.SearchAddress("127.0.0.1");
            // The search runs in the background, so rows are pumped until the simulated module's
            // serial appears.
            Pump(() => Row(Program.SelectionScreen, "QTL9003-01-0001") != null);
            Module = Row(Program.SelectionScreen, "QTL9003-01-0001");
            // Clearing first leaves this row as the only selection that the context-menu commands
            // act on.
            Program.SelectionScreen.Grid.ClearSelection();
            Module.Selected = true;
            return Program;
        }

        static void Menu(InternalController Program, string Item) =>
            Program.SelectionScreen.Grid.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(I => I.Text == Item).PerformClick();

        [Fact]
        public void TheSelectedModulesLanTerminalIsShownAndHiddenAgainAtExit()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                InternalController Program = SelectModule(out TreeGridNode Module);
                Menu(Program, "Show LAN Terminal");
                // The simulated device records whether its LAN terminal is shown; Exit must hide
                // it again.
                Assert.True(Run.Sim.Device.LanTerminalShown);
                Exit(Program);
                Assert.False(Run.Sim.Device.LanTerminalShown);
            }
        }

        [Fact]
        public void TheSelectedModuleSwitchesToBootModeAndTheUpdaterIsStarted()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                InternalController Program = SelectModule(out TreeGridNode Module);
                Menu(Program, "Switch to Boot Mode");
                AttachedDevice Device = (AttachedDevice)Module.Tag;
                // The menu command only flags the request on the device; the mode checks follow
                // after switching to TCP.
                Assert.True(Device.MultiModeBootLoadRequested);
                Assert.True(Device.ChangeConnectionType(EnumeratedDeviceTarget.CommsType.Tcp));     // boot loading goes over TCP
                Assert.Equal(Device_Mode.BootloaderMode, Device.DeviceMode);

                string Log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Torridon Updater.log");
                // The old log is deleted so the wait below only succeeds on a log written by this
                // launch.
                File.Delete(Log);
                ToolStrip Toolbar = Program.SelectionScreen.Toolbar;     // a click, as the toolbar reports it (Mono's PerformClick does not)
                typeof(ToolStrip).GetMethod("OnItemClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Toolbar,
                    new object[] { new ToolStripItemClickedEventArgs(Toolbar.Items.Cast<ToolStripItem>().Single(I => I.Text == "Torridon Updater")) });
                Pump(() => File.Exists(Log) && new FileInfo(Log).Length > 0);
                // The updater must log that it started with an empty argument list.
                Assert.Contains("started with []", File.ReadAllText(Log));
                Exit(Program);
            }
        }

        [Fact]
        public void AUsbDeviceChangeMessageRescansUsbOnceForABurstOfMessages()
        {
            InternalController Program = StartProgram();
            MethodInfo WndProc = typeof(InternalController).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
            // 0x0219 is the Windows WM_DEVICECHANGE message, fed straight into the form's WndProc.
            void DeviceChange() => WndProc.Invoke(Program, new object[] { Message.Create(Program.Handle, 0x0219, IntPtr.Zero, IntPtr.Zero) });
            // The pause lets time pass since startup, so the first message is expected to trigger
            // a rescan.
            System.Threading.Thread.Sleep(600);
            DateTime Before = Program.LastUsbEventScan;
            DeviceChange();
            DateTime Scanned = Program.LastUsbEventScan;
            Assert.True(Scanned > Before);
            // A second message sent at once is part of the same burst and must leave the scan time
            // unchanged.
            DeviceChange();
            Assert.Equal(Scanned, Program.LastUsbEventScan);
            Exit(Program);
        }
    }
}
