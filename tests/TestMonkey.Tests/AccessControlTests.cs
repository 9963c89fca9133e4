/*
 * Tests the program's access control from outside. They write the settings its access-control
 * client reads from the local machine registry and serve permissions from a local WebServer. They
 * then check that opening a module is allowed or refused, and that an open screen closes when
 * permission goes away. The client class is nested and non-public in ControllerAbstract, so its
 * properties, methods and static field are reached by reflection. Configure must come before each
 * step that depends on new settings. Each test ends with Exit, and the first restores the registry
 * and the client's flag in its finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.ModuleSelector;
using Renmeza.Torridon.Terminal;
using RenmezaWeb;
using Xunit;
using static TestMonkey.Tests.ModuleSelectorTests;

namespace TestMonkey.Tests
{
    /// <summary>
    /// Shares an xUnit collection with the other simulated-module tests, so none of them runs in
    /// parallel with these. That matters because these change machine-wide registry settings and
    /// the client's static state.
    /// </summary>
    [Collection("Simulated modules")]
    public class AccessControlTests
    {
        const string KeyPath = "SOFTWARE\\Renmeza\\TestMonkey2\\AccessControl\\";     // as the program names it: Mono keeps a key's values by its name

        /// <summary>The program's access-control client (a nested class only the controller may name)</summary>
        static readonly Type Access = typeof(ControllerAbstract).GetNestedType("ExternalAccessControl", BindingFlags.NonPublic);

        /// <summary>
        /// On 64-bit Windows a 32-bit test process would otherwise be redirected to the 32-bit
        /// registry view. Choosing the view by the operating system's bitness puts the key in the
        /// 64-bit view there.
        /// </summary>
        static RegistryKey Machine() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

        /// <summary>Writes the access-control settings (none: the key removed) and has the client read them at once</summary>
        static void Configure(int? AccessControl, string Server = null)
        {
            using (RegistryKey Base = Machine())
            {
                // The path loses its trailing backslash for DeleteSubKeyTree, and false means
                // removing settings that are already gone raises no error.
                if (AccessControl == null)
                    Base.DeleteSubKeyTree(KeyPath.TrimEnd('\\'), false);
                else
                    using (RegistryKey Key = Base.CreateSubKey(KeyPath))
                    {
                        // AccessControl is written as a DWORD, while poll rate, timeout and
                        // retries are written as strings with small values.
                        Key.SetValue("AccessControl", AccessControl.Value, RegistryValueKind.DWord);
                        Key.SetValue("AccessControlServer", Server);
                        Key.SetValue("ServerPollRate", "1");
                        Key.SetValue("ServerTimeout", "2");
                        Key.SetValue("ServerRetries", "1");
                    }
            }
            // CheckImmediate is set on the client before the wait. The wait's condition holds once
            // the client reports access control enabled exactly when settings were written, and,
            // when enabled, reports the URL just written. Configure(null) checks only the first
            // part.
            Access.GetProperty("CheckImmediate").SetValue(null, true);
            Pump(() => (bool)Access.GetMethod("isAccessControlEnabled").Invoke(null, null) == (AccessControl != null) &&
                       (AccessControl == null || Equals(Access.GetProperty("AccessControlServerURL").GetValue(null), Server)), 3000);
        }

        [Fact]
        public void ModulesOpenWhereAllowedAreRefusedOrClosedWhereNotAndAnUnreachableServerEndsTheProgram()
        {
            // The permissions line ends in QTL9003-01-0001, the serial the check request below
            // carries for both controller and module. Rewriting it later to end in -0099 is what
            // brings the denial.
            string Permissions = Path.GetTempFileName();
            File.WriteAllText(Permissions, "*,*,*,QTL9003-01-0001\n");
            WebServer Server = new WebServer { Port = 0, PermissionsFile = Permissions };
            Server.Start();
            try
            {
                using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
                {
                    InternalController Program = StartProgram();
                    Program.SelectionScreen.SearchAddress("127.0.0.1");
                    LocateDevices Locator = Locator<LocateDevices>(Program);
                    Pump(() => Locator.AttachedDevices.Any());
                    AttachedDevice Power = Locator.AttachedDevices.Single();
                    // Access control is switched on only after the module has been found, so
                    // opening it is the first step the client checks with the server.
                    Configure(1, "http://127.0.0.1:" + Server.Port + "/");

                    Program.PhysicalDeviceSelected(Power, Power.DeviceTarget.DeviceComms);
                    PowerMainScreen Screen = Application.OpenForms.OfType<PowerMainScreen>().Single();
                    Assert.Contains(Server.Requests, R => R.Contains("/CheckPortPermission?controller_serial=QTL9003-01-0001&ip=127.0.0.1&port=-1&module_serial=QTL9003-01-0001&username="));

                    // The action passed to MessageBoxText is empty: the denial comes from the
                    // client checking again after the file changes, not from a call made here. The
                    // open screen must then close within the 2000 given to Pump.
                    File.WriteAllText(Permissions, "*,*,*,QTL9003-01-0099\n");
                    Assert.StartsWith("Permission denied: ", MessageBoxText(() => { }));
                    Pump(() => Screen.IsDisposed, 2000);
                    Assert.True(Screen.IsDisposed);
                    // After the screen closes, the client's DeviceSNo is back to an empty string.
                    Assert.Equal("", Access.GetProperty("DeviceSNo").GetValue(null));

                    // Selecting the same module again is refused at once, and no power screen
                    // opens.
                    Assert.StartsWith("Permission denied: ", MessageBoxText(() => Program.PhysicalDeviceSelected(Power, Power.DeviceTarget.DeviceComms)));
                    Assert.Empty(Application.OpenForms.OfType<PowerMainScreen>());

                    // Nothing is expected to accept connections on port 1 of the loopback address,
                    // and the client reports that as ConnectFailure.
                    Configure(17, "http://127.0.0.1:1/");
                    List<string> Told = new List<string>();
                    // Each message box is read through its non-public msgbox_text field and
                    // closed, until one reports the connection failure. Other messages may come
                    // before it.
                    WhileShown(() => Program.PhysicalDeviceSelected(Power, Power.DeviceTarget.DeviceComms), F => F.GetType().Name == "MessageBoxForm", Box =>
                    {
                        Told.Add((string)Box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Box));
                        Box.Close();
                    }, () => Told.Any(T => T.StartsWith("Failed to obtain authorization: ConnectFailure")));
                    Assert.Contains(Told, T => T.StartsWith("Failed to obtain authorization: ConnectFailure"));
                    Assert.Empty(Application.OpenForms.OfType<PowerMainScreen>());
                    // An unreachable server does more than refuse the module: it sets both exit
                    // flags.
                    Assert.True(Program.AccessControlRequiresExit);
                    Assert.True(Program.exitRequested);
                    Exit(Program);
                }
            }
            finally
            {
                // This block runs even when an assertion fails. The server stops, the key is
                // removed and the client's accessControlRequired field is reset before the next
                // test in the collection.
                Server.Stop();
                Configure(null);
                Access.GetField("accessControlRequired", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);    // the client stopped with the program
            }
        }

        [Fact]
        public void AccessRevokedWhileAnEarlierMessageIsOpenStillClosesTheScreen()
        {
            InternalController Program = StartProgram();
            // The demo power device opens with no network module behind it.
            Program.DemoDeviceSelected(Program.LoadDemoDevices().Single(D => D.IdentityInfo.PartNumber == "QTL9003-xx"), "xx");
            PowerMainScreen Screen = Application.OpenForms.OfType<PowerMainScreen>().Single();
            // AccessControlEvent is non-public, so it is called by reflection. The last event
            // argument decides whether access ends: false pairs with "Server busy", true with
            // "Permission denied".
            Action<bool> Event = Terminate => typeof(InternalController).GetMethod("AccessControlEvent", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Program, new object[] { null, new ControllerAbstract.AccessControllerEventArgs("", "", Terminate ? "Permission denied" : "Server busy", "", Terminate) });
            // The first event does not terminate and shows a message box. The terminating event is
            // raised while that box is open, and the box is closed through BeginInvoke so the
            // close runs after this handler returns. The wait ends when the screen is disposed,
            // showing that the pending message does not hold back the closing.
            WhileShown(() => Event(false), F => F.GetType().Name == "MessageBoxForm", Box =>
            {
                Event(true);                                        // revoked while the first message is open
                Box.BeginInvoke(new Action(Box.Close));
            }, () => Screen.IsDisposed);
            Assert.True(Screen.IsDisposed);
            Exit(Program);
        }

        [Fact]
        public void AModuleThatAsksForAUserIdGetsThePromptWhichRefusesAnIdOfTheWrongLength()
        {
            // RestPort 80 adds the 0x84 field with value 80 to the simulator's discovery reply.
            // UserId makes its REST handler answer 401 to any request whose X-User-Id differs.
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power", Sim => { Sim.RestPort = 80; Sim.UserId = "AB12CD34"; }))
            {
                InternalController Program = StartProgram();
                Program.SelectionScreen.SearchAddress("127.0.0.1");
                LocateDevices Locator = Locator<LocateDevices>(Program);
                Pump(() => Locator.AttachedDevices.Any());
                AttachedDevice Device = Locator.AttachedDevices.Single();
                bool RefusedShortId = false;
                // The REST connection is chosen explicitly. The prompt titled User ID first gets a
                // 7-character ID, which must leave it visible, and then the 8-character ID the
                // simulator expects.
                WhileShown(() => Program.PhysicalDeviceSelected(Device, EnumeratedDeviceTarget.CommsType.Rest), F => F.Text == "User ID", Prompt =>
                {
                    TextBox Id = Prompt.Controls.OfType<TextBox>().Single();
                    Button Ok = Prompt.Controls.OfType<Button>().Single(B => B.Text == "Ok");
                    Id.Text = "AB12CD3";
                    Ok.PerformClick();
                    RefusedShortId = Prompt.Visible;
                    Id.Text = "AB12CD34";
                    Ok.PerformClick();
                });
                Assert.True(RefusedShortId);
                PowerMainScreen Screen = Application.OpenForms.OfType<PowerMainScreen>().Single();
                // Reading 12000 for the 12V DC level shows that values came through REST once the
                // matching ID was given.
                Assert.Equal(12000, Screen.numeric12vDcLevel.Value);
                Program.ChildFormChangeModule(Screen);
                Exit(Program);
            }
        }
    }
}
