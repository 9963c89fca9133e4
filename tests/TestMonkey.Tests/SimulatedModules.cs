using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.StandardModules;
using Renmeza.Torridon.Terminal;
using SimulatedModule;
using Xunit;

namespace TestMonkey.Tests
{
    /// <summary>Tests that run simulated modules on UDP 30303 run one at a time</summary>
    [CollectionDefinition("Simulated modules", DisableParallelization = true)]
    public class SimulatedModulesCollection
    {
    }

    /// <summary>
    ///     Starts a simulated module on 127.0.0.1 (free TCP and telnet ports) and finds it the way the program does:
    ///     UDP broadcast off, a search at 127.0.0.1
    /// </summary>
    public sealed class SimulatedModuleRun : IDisposable
    {
        public readonly Simulator Sim;
        public readonly LocateDevices Locator;

        public SimulatedModuleRun(string Type, Action<Simulator> Setup = null, string Modules = "power")
        {
            // Port 0 lets each run take free TCP and telnet ports.
            Sim = new Simulator(SimulatedModule.Program.CreateDevice(Type, null, Modules)) { TcpPort = 0, TelnetPort = 0 };
            // Setup gets the simulator before it starts.
            Setup?.Invoke(Sim);
            Sim.Start();
            // With UDP broadcast off, only the searched address is probed. Rest is tried first,
            // then Tcp, Telnet and ArrayController.
            Locator = new LocateDevices(new LocateParameters())
            {
                UdpBroadcastEnabled = false,
                LanTimeout = 1000,
                ConnectionPreferenceOrder = new[] { EnumeratedDeviceTarget.CommsType.Rest, EnumeratedDeviceTarget.CommsType.Tcp, EnumeratedDeviceTarget.CommsType.Telnet, EnumeratedDeviceTarget.CommsType.ArrayController }
            };
        }

        /// <summary>Searches 127.0.0.1 and waits for the module to be listed</summary>
        public AttachedDevice Find()
        {
            Locator.SearchForDeviceAtIpAddress(new[] { "127.0.0.1" });
            // The match on serial number ignores any other device listed at the address. After the
            // timeout the result is null.
            return WaitFor(() => Locator.AttachedDevices.FirstOrDefault(D => D.IdentityInfo.SerialNumber == Sim.Device.SerialNumber));
        }

        /// <summary>Finds the module, opens it and builds its module object with the loader, as the program does</summary>
        public T Bind<T>() where T : class, ITorridonBaseModule
        {
            AttachedDevice Device = Find();
            // The connection must be open before the loader builds the module object.
            Assert.True(Device.OpenConnection());
            return (T)new ModuleLoader(ModuleLoaderTests.ShippedConfigs).CreateModuleInterface(Device);
        }

        public static void Ok(CommandResponse Response) => Assert.True(Response.TotalSuccess, Response.Message);

        /// <summary>
        /// Polls every 50 ms, 10 s by default. Found is called at least once and returns null on
        /// timeout instead of throwing.
        /// </summary>
        public static T WaitFor<T>(Func<T> Found, int Milliseconds = 10000) where T : class
        {
            Stopwatch Clock = Stopwatch.StartNew();
            T Result;
            while ((Result = Found()) == null && Clock.ElapsedMilliseconds < Milliseconds)
                Thread.Sleep(50);
            return Result;
        }

        public void Dispose()
        {
            // Scans are stopped and the locator closed before the simulator stops.
            Locator.StopScans(true);
            Locator.Close();
            Sim.Stop();
        }
    }
}
