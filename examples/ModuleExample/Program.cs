// Example of the module API: finds the module at an address, builds its module object from the shipped configs,
// syncs it and prints one of its settings.
using System;
using System.Linq;
using System.Threading;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.StandardModules;
using Renmeza.Torridon.Terminal;

public static class ModuleExample
{
    public static int Main(string[] Args)
    {
        // With no argument the loopback address is searched.
        string Address = Args.Length > 0 ? Args[0] : "127.0.0.1";

        LocateDevices Locator = new LocateDevices(new LocateParameters())
        {
            UdpBroadcastEnabled = false,
            ConnectionPreferenceOrder = new[] { EnumeratedDeviceTarget.CommsType.Tcp, EnumeratedDeviceTarget.CommsType.Telnet, EnumeratedDeviceTarget.CommsType.Rest }
        };
        Locator.SearchForDeviceAtIpAddress(new[] { Address });
        // Polls every 100 ms for at most 100 tries (about 10 seconds) and stops as soon as a
        // device is listed. The loop relies on the search above filling AttachedDevices while it
        // waits.
        for (int Wait = 0; Wait < 100 && Locator.AttachedDevices.Length == 0; Wait++)
            Thread.Sleep(100);

        // Only the first attached device is used; null here means the wait ran out with none
        // found.
        AttachedDevice Device = Locator.AttachedDevices.FirstOrDefault();
        if (Device == null || !Device.OpenConnection())
        {
            Console.WriteLine("No module found at " + Address);
            // Every failure path returns 1; only a run that gets through the sync returns 0.
            return 1;
        }

        // Module configs are looked up from the executable's own base directory.
        ModuleLoader Loader = new ModuleLoader(AppDomain.CurrentDomain.BaseDirectory);
        ITorridonBaseModule Module = Loader.CreateModuleInterface(Device);
        Console.WriteLine(Device.IdentityInfo.Name + " " + Device.IdentityInfo.SerialNumber);
        // The identity line above is printed even when no module object could be built; the last
        // recorded loader error then explains why.
        if (Module == null)
        {
            Console.WriteLine(Loader.Errors.Last());
            return 1;
        }

        CommandResponse Sync = Module.SyncFromDevice();
        if (!Sync.TotalSuccess)
        {
            Console.WriteLine("Sync failed: " + Sync.Message);
            return 1;
        }

        // Only power, breaker and mux modules print a setting, and each branch reads entry 0, so
        // it needs at least one port or signal. Any other module type prints nothing and still
        // returns 0.
        if (Module is TorridonPowerModule Power)
        {
            PowerModulePort Rail = Power.Model_GetPortData()[0];
            Console.WriteLine("Rail " + Rail.PortName + " is set to " + Rail.DcVoltage + " mV");
        }
        else if (Module is TorridonBreakerModule Breaker)
        {
            ModuleSignal Signal = Breaker.Model_GetSignalData()[0];
            Console.WriteLine("Signal " + Signal.SignalName + " is on source " + Signal.SignalSource);
        }
        else if (Module is TorridonMuxModule Mux)
        {
            MuxModulePort Port = Mux.Model_GetPortData()[0];
            string Source;
            Mux.GetPortSource(Port.PortName, out Source, false);
            Console.WriteLine("Port " + Port.PortName + " is connected to " + Source);
        }

        Device.CloseConnection();
        Locator.Close();
        return 0;
    }
}
