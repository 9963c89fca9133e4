using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.ModuleSelector;
using RenmezaWeb;
using Xunit;
using static TestMonkey.Tests.ModuleSelectorTests;

namespace TestMonkey.Tests
{
    /// <summary>
    /// Shares the collection with the other simulated-module tests so they never run in parallel.
    /// That matters because they all use the same UDP port and the global proxy.
    /// </summary>
    [Collection("Simulated modules")]
    public class UpdateTests
    {
        /// <summary>Runs the stand-in web servers and makes them the program's HTTP proxy</summary>
        sealed class WebRun : IDisposable
        {
            /// <summary>
            /// Port 0 lets the server take a free port. The constructor reads Server.Port only
            /// after Start to build the proxy address.
            /// </summary>
            public readonly WebServer Server = new WebServer { Port = 0 };
            /// <summary>
            /// Captured when the object is built, so Dispose can put back whatever proxy the
            /// process had before.
            /// </summary>
            private readonly IWebProxy mProxy = WebRequest.DefaultWebProxy;

            public WebRun()
            {
                Server.Start();
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Server.Port);
            }

            public void Dispose()
            {
                Server.Stop();
                WebRequest.DefaultWebProxy = mProxy;
            }
        }

        /// <summary>The selector the module update checks report to (the update checker keeps the first one it is given)</summary>
        static void ReportTo(ModuleSelectorScreen Selector) =>
            typeof(SearchForModuleUpdates).GetField("mSelectionScreen", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Selector);

        /// <summary>Answers the folder dialog with the folder given: OK, then the folder, read once the dialog returns</summary>
        static void ChooseFolder(Form Dialog, string Folder)
        {
            // The shown form keeps its FolderBrowserDialog in a private "owner" field, and that
            // dialog keeps its OK button in a private "okButton" field.
            FolderBrowserDialog Owner = (FolderBrowserDialog)Dialog.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Dialog);
            ((Button)typeof(FolderBrowserDialog).GetField("okButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Owner)).PerformClick();
            Owner.SelectedPath = Folder;
        }

        [Fact]
        public void SoftwareCheckOffersANewerVersionAndSaysWhenUpToDateOrUnreachable()
        {
            using (WebRun Web = new WebRun())
            {
                SoftwareUpdateHandler Offered = null;
                Web.Server.Version = "2.1.0";
                // The callback records the handler the check offers, so the test can see an
                // install was proposed.
                SearchForSoftwareUpdates Check = new SearchForSoftwareUpdates(null, Handler => Offered = Handler);
                // "Yes" answers the install prompt in the message box.
                Assert.Equal("TestMonkey 2.1.0 is available.\n\nInstall now?", MessageBoxText(() => Check.SearchForUpdate(true), "Yes"));
                Assert.NotNull(Offered);
                Assert.Contains("http://www.renmeza.example" + WebServer.VersionFile, Web.Server.Requests);

                // The served version is lowered to 2.0.0, which the check reports as up to date.
                Web.Server.Version = "2.0.0";
                Web.Server.LastModified = DateTime.UtcNow.AddDays(-200);        // a version file unchanged for long is still read
                Assert.Equal("TestMonkey is up to date", MessageBoxText(() => new SearchForSoftwareUpdates(null, Handler => { }).SearchForUpdate(true)));

                // With the server stopped, the proxy refuses connections and the check reports a
                // failed scan.
                Web.Server.Stop();
                Assert.Equal("Error: Scan failed to initialise", MessageBoxText(() => new SearchForSoftwareUpdates(null, Handler => { }).SearchForUpdate(true)));
            }
        }

        [Fact]
        public void InstallDownloadsTheFilesAndRunsTheInstaller()
        {
            string Temp = Path.GetTempPath();
            // Deletes leftovers from earlier runs, so the wait on the log file below sees only
            // this run's output.
            foreach (string File in new[] { "setup.exe", "TestMonkey2 Installer.msi", "TestMonkey2 Installer.log" }) System.IO.File.Delete(Temp + File);
            {
                using (WebRun Web = new WebRun())
                {
                    InternalController Program = StartProgram();
                    Web.Server.Version = "2.1.0";
                    // Answering "Yes" starts the download and then the installer.
                    MessageBoxText(() => Program.SoftwareUpdateSearchRequest(true), "Yes");
                    Pump(() => File.Exists(Temp + "TestMonkey2 Installer.log"), 20000);
                    // The downloaded setup.exe is expected to equal the WebServer assembly's
                    // bytes, and the msi to hold the product name and version.
                    Assert.Equal(File.ReadAllBytes(typeof(WebServer).Assembly.Location), File.ReadAllBytes(Temp + "setup.exe"));
                    Assert.Equal("TestMonkey2 2.1.0", File.ReadAllText(Temp + "TestMonkey2 Installer.msi"));
                    // The log line shows the downloaded setup.exe actually ran.
                    Assert.EndsWith("setup.exe ran: TestMonkey2 2.1.0", File.ReadAllText(Temp + "TestMonkey2 Installer.log").Trim());
                    // Once the installer has been started, the program is expected to close its
                    // selection screen.
                    Pump(() => Program.SelectionScreen.IsDisposed, 3000);
                    Assert.True(Program.SelectionScreen.IsDisposed);
                    Pump(() => false, 500);
                }
            }
        }

        [Fact]
        public void ModuleChecksMarkOlderFirmwareAndReportModulesWithoutUpdates()
        {
            using (WebRun Web = new WebRun())
            {
                using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
                {
                    InternalController Program = StartProgram();
                    // Each test starts a new program, but the checker's static field would still
                    // point at the previous program's screen, so it is reset here.
                    ReportTo(Program.SelectionScreen);
                    // The served update data is dated 200 days back.
                    Web.Server.LastModified = DateTime.UtcNow.AddDays(-200);
                    // Daily scanning makes the address search below also run a module update
                    // check.
                    Renmeza.Torridon.ModuleSelector.Properties.Settings.Default.ScanForDeviceUpdates = UpdateCheckerFrequency.Daily;
                    Program.SelectionScreen.SearchAddress("127.0.0.1");
                    LocateDevices Locator = Locator<LocateDevices>(Program);
                    Pump(() => Locator.AttachedDevices.Any(D => D.HasUpdateAvailable));
                    AttachedDevice Power = Locator.AttachedDevices.Single();
                    Assert.True(Power.HasUpdateAvailable);
                    // The colUpdate cell is filled after the device flag is set, so the test waits
                    // for it separately.
                    Pump(() => Program.SelectionScreen.Grid.Rows.Count > 0 && Program.SelectionScreen.Grid.Rows[0].Cells["colUpdate"].Value != null, 2000);
                    Assert.NotNull(Program.SelectionScreen.Grid.Rows[0].Cells["colUpdate"].Value);
                    // The firmware search is made by part number without the module's suffix.
                    Assert.Contains("http://renmeza.example/product-check/firmware-search?field_part_number_value=QTL9003", Web.Server.Requests);

                    Program.SelectionScreen.Grid.Rows[0].Selected = true;
                    // The expected text lists each module needing an update with its new firmware
                    // version, then a count of the modules already up to date.
                    Assert.Equal("QTL9003-01-0001: FW Update: 1.100\n0 module(s) up to date", MessageBoxText(() => Program.SelectionScreen.CheckForModuleUpdates()));
                    Exit(Program);
                }
                using (SimulatedModuleRun Run = new SimulatedModuleRun("mux"))
                {
                    InternalController Program = StartProgram();
                    ReportTo(Program.SelectionScreen);
                    Program.SelectionScreen.SearchAddress("127.0.0.1");
                    Pump(() => Program.SelectionScreen.Grid.Rows.Count > 0);
                    Program.SelectionScreen.Grid.Rows[0].Selected = true;
                    // The mux is listed by serial only, gets no update flag, and is not counted as
                    // up to date.
                    Assert.Equal("QTL9002-01-0001\n0 module(s) up to date", MessageBoxText(() => Program.SelectionScreen.CheckForModuleUpdates()));
                    Assert.False(Locator<LocateDevices>(Program).AttachedDevices.Single().HasUpdateAvailable);
                    Exit(Program);
                }
            }
        }

        [Fact]
        public void ASecondModuleCheckWaitsForTheScanUnderwayAndAClosedCheckEndsItsScanQuietly()
        {
            TcpListener Server = new TcpListener(IPAddress.Loopback, 0);         // takes the requests and answers none until closed
            Server.Start();
            List<TcpClient> Requests = new List<TcpClient>();
            // Accepts connections and keeps them open without replying, so update requests hang.
            // The loop ends with a SocketException once the listener is closed.
            new Thread(() => { try { while (true) { TcpClient Client = Server.AcceptTcpClient(); lock (Requests) Requests.Add(Client); } } catch (SocketException) { } }) { IsBackground = true }.Start();
            IWebProxy Proxy = WebRequest.DefaultWebProxy;
            // Sends the update requests to this silent listener.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)Server.LocalEndpoint).Port);
            object Unhandled = null;
            UnhandledExceptionEventHandler Crash = (S, E) => Unhandled = E.ExceptionObject;      // would end the program
            AppDomain.CurrentDomain.UnhandledException += Crash;
            try
            {
                InternalController Program = StartProgram();
                ReportTo(Program.SelectionScreen);
                // DeviceUpdates is static and keeps results from earlier tests, so it is cleared
                // to make the checks start empty.
                ModuleUpdatesHandler.DeviceUpdates.Clear();
                // Builds a one-device list of a demo module with part number QTL9003-01 and the
                // given serial.
                Func<string, List<AttachedDevice>> Power = Serial => new List<AttachedDevice> { new AttachedDemoDevice(new DeviceIdentity(Serial) { PartNumber = "QTL9003-01" }) };
                SearchForModuleUpdates First = new SearchForModuleUpdates(Program.SelectionScreen, true);
                First.SearchForUpdate(Power("QTL9003-01-0001"));
                // Waits until the first check's request has reached the listener, so its scan is
                // underway.
                Pump(() => Requests.Count > 0);
                SearchForModuleUpdates Second = new SearchForModuleUpdates(Program.SelectionScreen, true);
                Assert.Contains("QTL9003-01-0002", MessageBoxText(() =>
                {
                    Second.SearchForUpdate(Power("QTL9003-01-0002"));
                    Pump(() => false, 500);
                    // Only one request arrived, so the second check waited instead of starting its
                    // own scan.
                    Assert.Single(Requests);
                    // Disposing the first check, then closing the listener and the open
                    // connections, makes its hung scan fail. The test expects that failure to end
                    // quietly while the second check finishes and shows its message.
                    First.Dispose();
                    Server.Server.Close();
                    lock (Requests) Requests.ForEach(C => C.Close());
                }));
                Pump(() => false, 300);
                // The failure of the disposed check must not reach the AppDomain as an unhandled
                // exception.
                Assert.Null(Unhandled);
                Exit(Program);
            }
            finally
            {
                // Runs even when an assertion fails, so later tests get the normal proxy and no
                // leftover handler.
                AppDomain.CurrentDomain.UnhandledException -= Crash;
                Server.Stop();
                WebRequest.DefaultWebProxy = Proxy;
            }
        }

        [Fact]
        public void UpdatePacksOfOneAndOfSeveralModulesDownloadIntoTheChosenFolder()
        {
            using (WebRun Web = new WebRun())
            using (SimulatedModuleRun Run = new SimulatedModuleRun("controller", null, "power,breaker"))
            {
                InternalController Program = StartProgram();
                ReportTo(Program.SelectionScreen);
                Program.SelectionScreen.SearchAddress("127.0.0.1");
                LocateDevices Locator = Locator<LocateDevices>(Program);
                Pump(() => Locator.AttachedDevices.Any(D => D.IsController));
                AttachedDevice Controller = Locator.AttachedDevices.Single(D => D.IsController);
                for (int Scan = 0; Scan < 3 && Locator.FindChildren(Controller).Length < 2; Scan++)     // the first program run of a test run may be slow to answer: scan again as a user would
                {
                    Locator.SearchForControllerSubDevices(Controller, true, out string Error);
                    Pump(() => Locator.FindChildren(Controller).Length == 2);
                }
                AttachedDevice[] Modules = Locator.FindChildren(Controller);
                // One of the two modules has an update and the other is counted as up to date.
                Assert.Equal("QTL9003-01-0011: FW Update: 1.100\n1 module(s) up to date",
                    MessageBoxText(() => new SearchForModuleUpdates(Program.SelectionScreen, true).SearchForUpdate(Modules.ToList())));

                // Each download gets a new, uniquely named temporary folder, so files from earlier
                // runs cannot satisfy the checks.
                string One = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tm-pack-" + Guid.NewGuid().ToString("N"))).FullName;
                // While a single pack downloads, message boxes are closed and the folder dialog is
                // answered with the chosen folder.
                WhileShown(() => Assert.True(ControllerAbstract.DownloadUpdateFile(Modules[0])), F => F.GetType().Name == "DialogForm" || F.GetType().Name == "MessageBoxForm",
                    F => { if (F.GetType().Name == "MessageBoxForm") F.Close(); else ChooseFolder(F, One); });
                Pump(() => false, 300);
                // Each pack served holds its own file name as text.
                Assert.Equal("Torridon update pack QTL9003-01 Update Pack.zip", File.ReadAllText(Path.Combine(One, "QTL9003-01 Update Pack.zip")));

                string Several = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tm-pack-" + Guid.NewGuid().ToString("N"))).FullName;
                // Downloading several modules is expected to show one folder dialog and save every
                // pack into that folder.
                WhileShown(() => Assert.True(ControllerAbstract.DownloadUpdateFiles(Modules.ToList())), F => F.GetType().Name == "DialogForm", F => ChooseFolder(F, Several));
                // The names are sorted because Directory.GetFiles gives no order.
                Assert.Equal(new[] { "QTL9001-01 Update Pack.zip", "QTL9003-01 Update Pack.zip" }, Directory.GetFiles(Several).Select(Path.GetFileName).OrderBy(N => N));

                string Windows = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tm-pack-" + Guid.NewGuid().ToString("N"))).FullName;
                // The link mixes a backslash with %20 escapes, and the saved file is expected to
                // carry the decoded name after the backslash.
                DownloadModuleUpdates.DownloadUpdate(new ModuleUpdateInfo { PackageLink = "http://www.renmeza.example/packs\\QTL9003-01%20Update%20Pack.zip" }, Windows);
                Assert.Equal(new[] { "QTL9003-01 Update Pack.zip" }, Directory.GetFiles(Windows).Select(Path.GetFileName));
                Exit(Program);
            }
        }
    }
}
