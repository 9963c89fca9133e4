// STAND-IN for a Renmeza Torridon module: a console program that runs one simulated module (see Simulator.cs).
using System;
using System.Net;

namespace SimulatedModule
{
    public static class Program
    {
        public const string Usage =
            "SimulatedModule --type power|breaker|mux|controller [--serial S] [--modules power,breaker,mux]\n" +
            "                [--bind 127.0.0.1] [--udp 30303] [--tcp 9760] [--telnet 0] [--rest -1] [--user-id ID]\n" +
            "  ports: 0 takes a free port, -1 leaves that server off";

        public static int Main(string[] Args)
        {
            Simulator Sim;
            try
            {
                Sim = FromArguments(Args);
                Sim.Start();
            }
            catch (Exception Ex)
            {
                Console.Error.WriteLine(Ex.Message);
                Console.Error.WriteLine(Usage);
                return 1;
            }

            Console.WriteLine(Sim.Device.Name + " " + Sim.Device.SerialNumber + " at " + Sim.BindAddress +
                              ": UDP " + Sim.UdpPort + ", TCP " + Sim.TcpPort + ", telnet " + Sim.TelnetPort + ", REST " + Sim.RestPort);
            Console.WriteLine("Press Enter to stop.");
            if (Console.ReadLine() == null)
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);      // no console: run until killed
            Sim.Stop();
            return 0;
        }

        public static Simulator FromArguments(string[] Args)
        {
            string Type = "power", Serial = null, Modules = "power";
            Simulator Sim = null;
            Func<string, int, int> Port = (Name, Default) =>
            {
                int At = Array.IndexOf(Args, Name);
                return At >= 0 && At + 1 < Args.Length ? int.Parse(Args[At + 1]) : Default;
            };
            for (int i = 0; i + 1 < Args.Length; i++)
            {
                if (Args[i] == "--type") Type = Args[i + 1];
                if (Args[i] == "--serial") Serial = Args[i + 1];
                if (Args[i] == "--modules") Modules = Args[i + 1];
            }

            Sim = new Simulator(CreateDevice(Type, Serial, Modules));
            int Bind = Array.IndexOf(Args, "--bind");
            if (Bind >= 0) Sim.BindAddress = IPAddress.Parse(Args[Bind + 1]);
            Sim.UdpPort = Port("--udp", Simulator.UdpDiscoveryPort);
            Sim.TcpPort = Port("--tcp", 9760);
            Sim.TelnetPort = Port("--telnet", 0);
            Sim.RestPort = Port("--rest", -1);
            int User = Array.IndexOf(Args, "--user-id");
            if (User >= 0) Sim.UserId = Args[User + 1];
            return Sim;
        }

        public static SimulatedDevice CreateDevice(string Type, string Serial, string Modules = "power")
        {
            switch (Type)
            {
                case "controller":
                    SimulatedController Controller = new SimulatedController(Serial);
                    string[] Types = Modules.Split(',');
                    for (int i = 0; i < Types.Length; i++)
                    {
                        SimulatedDevice Module = CreateDevice(Types[i], null);
                        Module.SerialNumber = Module.PartNumber + "-" + (i + 11).ToString("D4");
                        Controller.Modules[(i + 1) + ".1"] = Module;
                    }
                    return Controller;
                case "power":
                    return new SimulatedPowerModule(Serial);
                case "breaker":
                    return new SimulatedBreakerModule(Serial);
                case "mux":
                    return new SimulatedMuxModule(Serial);
            }
            throw new ArgumentException("Unknown module type: " + Type);
        }
    }
}
