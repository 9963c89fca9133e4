/*
 * These tests call the device layer directly, without the UI, against simulated modules. They
 * cover finding a module by UDP, finding one by terminal probing and REST when UDP is off, and
 * checking a module's other connections. They also cover scan-complete events, terminal commands
 * with their FAIL and timeout replies, and modules reached through a controller. Each test opens a
 * SimulatedModuleRun, uses its Locator and Sim, and disposes it at the end.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.Terminal;
using Xunit;

namespace TestMonkey.Tests
{
    [Collection("Simulated modules")]
    public class DeviceLayerTests
    {
        [Fact]
        public void SearchAtIpAddress_FindsModuleByUdpWithItsConnections()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                // The identity, MAC address and TCP and Telnet ports checked below all come from
                // the one UDP find.
                AttachedDevice Device = Run.Find();

                Assert.NotNull(Device);
                Assert.True(Device.IdentityInfo.HasBeenIdentified);
                Assert.Empty(Device.IdentificationErrors);
                Assert.Equal("QTL9003-01", Device.IdentityInfo.PartNumber);
                Assert.Equal("Simulated Power Module", Device.IdentityInfo.Name);
                Assert.Equal(1.000m, Device.IdentityInfo.FirmwareVer);
                Assert.Equal("1.0", Device.IdentityInfo.FpgaNumbers.Single().FpgaVersion.ToString());
                Assert.Equal("00-0d-61-5a-00-01", Device.ConnectionSignature.MacAddress);
                Assert.Equal("127.0.0.1", Device.IpAddress);
                Assert.Equal(Run.Sim.TcpPort.ToString(), Device.AvailableConnectionTypes[EnumeratedDeviceTarget.CommsType.Tcp].TcpPort);
                Assert.Equal(Run.Sim.TelnetPort.ToString(), Device.AvailableConnectionTypes[EnumeratedDeviceTarget.CommsType.Telnet].TelnetPort);
            }
        }

        [Fact]
        public void SearchAtIpAddress_WithoutUdp_ProbesTerminalAndIdentifies()
        {
            // UdpPort -1 with TCP on the default port means the find must fall back to probing the
            // terminal, which the TCP comms type checked below confirms.
            using (SimulatedModuleRun Run = new SimulatedModuleRun("breaker", Sim => { Sim.UdpPort = -1; Sim.TcpPort = TCPComms.DefaultPort; Sim.RestPort = 0; }))
            {
                AttachedDevice Device = Run.Find();

                Assert.NotNull(Device);
                Assert.Equal(EnumeratedDeviceTarget.CommsType.Tcp, Device.DeviceTarget.DeviceComms);
                Assert.Equal("QTL9001-01", Device.IdentityInfo.PartNumber);
                Assert.Equal("Simulated Breaker Module", Device.IdentityInfo.Name);
                Assert.Equal("QTL9001-50", Device.IdentityInfo.FirmwareNumber);
                Assert.Equal("QTL9001-01-0001", Device.IdentityInfo.SerialNumber);
                Assert.Empty(Device.IdentificationErrors);

                // The REST probe, as the command line's -a <address> uses it
                EnumeratedDeviceTarget Rest = Run.Locator.LocateRestTargets("127.0.0.1:" + Run.Sim.RestPort).Single();
                // A device built from the REST target alone must identify over REST within a 1000
                // timeout.
                AttachedDevice OverRest = new AttachedDevice(Rest) { LanTimeout = 1000 };
                Assert.True(Run.Locator.IdentifyTerminalDevice(OverRest, true));
                Assert.Equal("QTL9001-01-0001", OverRest.IdentityInfo.SerialNumber);
                // Nothing answers REST on port 1, so no target is returned.
                Assert.Empty(Run.Locator.LocateRestTargets("127.0.0.1:1"));

                // Other connections of the module: the one asked about is checked, and a port that opens but gives no prompt is none
                Assert.True(Device.ConnectionExists(Rest));
                // Port 0 lets the system pick a free port. The listener accepts connections but
                // never sends a prompt, so ConnectionExists must return false.
                TcpListener Silent = new TcpListener(IPAddress.Loopback, 0);
                Silent.Start();
                Assert.False(Device.ConnectionExists(new EnumeratedDeviceTarget { DeviceComms = EnumeratedDeviceTarget.CommsType.Tcp, DevicePath = "127.0.0.1", TcpPort = ((IPEndPoint)Silent.LocalEndpoint).Port.ToString() }));
                Silent.Stop();

                // A locator given no connection preference order, with two watchers of its scan
                LocateDevices Plain = new LocateDevices(new LocateParameters()) { UdpBroadcastEnabled = false, LanTimeout = 1000 };
                int Completed = 0;
                Plain.ScanComplete += (Sender, E) => Interlocked.Increment(ref Completed);
                // Two handlers on one event: reaching a count of 2 shows that each handler ran
                // once when the scan finished.
                Plain.ScanComplete += (Sender, E) => Interlocked.Increment(ref Completed);
                Plain.SearchForDeviceAtIpAddress(new[] { "127.0.0.1" });
                Assert.NotNull(SimulatedModuleRun.WaitFor(() => Plain.AttachedDevices.FirstOrDefault()));
                Plain.ScanForDevices(out List<string> Errors, new List<EnumeratedDeviceTarget.CommsType> { EnumeratedDeviceTarget.CommsType.Tcp });
                // WaitFor waits for a non-null result, so the lambda returns a string only once
                // both handlers have run.
                SimulatedModuleRun.WaitFor(() => Completed == 2 ? "" : null);
                Assert.Equal(2, Completed);
                // Scans are stopped and the locator closed so that no background work outlives the
                // simulated module.
                Plain.StopScans(true);
                Plain.Close();
            }
        }

        [Fact]
        public void ExecuteTerminalCommand_ReturnsReplyLines_FailAndTimeout()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("power"))
            {
                AttachedDevice Device = Run.Find();
                Assert.True(Device.OpenConnectionType(EnumeratedDeviceTarget.CommsType.Telnet));

                SynchronousResponseReader Reply = Device.ExecuteTerminalCommand("*IDN?");
                Assert.True(Reply.Success);
                // The first reply line is the family; the serial line may be anywhere in the
                // reply.
                Assert.Equal("Family: Torridon System", Reply.TerminalResponse[0]);
                Assert.Contains("Serial#: QTL9003-01-0001", Reply.TerminalResponse);

                Reply = Device.ExecuteTerminalCommand("no:such:command");
                // An unknown command still counts as success because the module answered; the
                // failure is carried in the single FAIL: 0x01 line.
                Assert.True(Reply.Success);
                Assert.StartsWith("FAIL: 0x01", Reply.TerminalResponse.Single());

                ManualResetEvent TimedOut = new ManualResetEvent(false);
                Device.DeviceTimeout += (Sender, E) => TimedOut.Set();
                // With the simulator silent, the command must come back with Error TIMEOUT. The
                // DeviceTimeout event must be raised within 5000 and the flag left set.
                Run.Sim.Silent = true;
                Reply = Device.ExecuteTerminalCommand("*SERIAL?");
                Assert.False(Reply.Success);
                Assert.Equal("TIMEOUT", Reply.Error);
                Assert.True(TimedOut.WaitOne(5000));
                Assert.True(Device.TimeoutHasBeenFlagged);
                // A 65-character command must throw System.Exception.
                Assert.Throws<System.Exception>(() => Device.ExecuteTerminalCommand(new string('x', 65)));
                Device.CloseConnection();
            }
        }

        [Fact]
        public void ControllerSubDevices_AreListedAndAnswerThroughTheController()
        {
            using (SimulatedModuleRun Run = new SimulatedModuleRun("controller", null, "power,mux"))
            {
                AttachedDevice Controller = Run.Find();
                Assert.True(Controller.IsController);

                ManualResetEvent Scanned = new ManualResetEvent(false);
                Run.Locator.ControllerScanComplete += (Sender, E) => Scanned.Set();
                string Error;
                // The sub-device search completes in the background, and ControllerScanComplete
                // signals when it is done.
                Assert.True(Run.Locator.SearchForControllerSubDevices(Controller, true, out Error));
                Assert.True(Scanned.WaitOne(10000));

                AttachedDevice[] Modules = Run.Locator.FindChildren(Controller);
                // The children come back in the listed order, power then mux, with addresses 1.1
                // and 2.1.
                Assert.Equal(new[] { "1.1", "2.1" }, Modules.Select(M => M.DeviceTarget.Address));
                Assert.Equal(new[] { "QTL9003-01", "QTL9002-01" }, Modules.Select(M => M.IdentityInfo.PartNumber));
                Assert.True(Modules[1].IsControllerSubDevice);
                Assert.Null(Run.Locator.ErrorForControllerScan(Controller));

                // The mux is opened and queried as a sub-device, so its *IDN? reply reaches the
                // test through the controller.
                Assert.True(Modules[1].OpenConnection());
                Assert.Contains("Name: Simulated Mux Module", Modules[1].ExecuteTerminalCommand("*IDN?").TerminalResponse);
                Modules[1].CloseConnection();
            }
        }
    }
}
