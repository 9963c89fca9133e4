// STAND-IN for the maker's web servers (see WebServer.cs), and for the TestMonkey installer: started under the name
// setup.exe (as the program downloads and runs it) it installs nothing, but records that it ran and the version of the
// installer package beside it in "TestMonkey2 Installer.log".
using System;
using System.IO;

namespace RenmezaWeb
{
    public static class Program
    {
        public const string Usage = "RenmezaWeb [--port 8080] [--version 2.0.0] [--updates updates.csv] [--permissions permissions.csv]";

        public static int Main(string[] Args)
        {
            string Exe = typeof(Program).Assembly.Location;
            if (Path.GetFileName(Exe).Equals("setup.exe", StringComparison.OrdinalIgnoreCase))
                return Install(Path.GetDirectoryName(Exe));

            WebServer Server = new WebServer();
            for (int i = 0; i + 1 < Args.Length; i++)
            {
                if (Args[i] == "--port") Server.Port = int.Parse(Args[i + 1]);
                else if (Args[i] == "--version") Server.Version = Args[i + 1];
                else if (Args[i] == "--updates") Server.UpdatesFile = Args[i + 1];
                else if (Args[i] == "--permissions") Server.PermissionsFile = Args[i + 1];
            }
            try
            {
                Server.Start();
            }
            catch (Exception Ex)
            {
                Console.Error.WriteLine(Ex.Message);
                Console.Error.WriteLine(Usage);
                return 1;
            }
            Console.WriteLine("Renmeza web servers at 127.0.0.1:" + Server.Port + " (as an HTTP proxy), offering TestMonkey " + Server.Version);
            Console.WriteLine("Press Enter to stop.");
            if (Console.ReadLine() == null)
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);      // no console: run until killed
            Server.Stop();
            return 0;
        }

        private static int Install(string Folder)
        {
            string Package = Path.Combine(Folder, "TestMonkey2 Installer.msi");
            string Version = File.Exists(Package) ? File.ReadAllText(Package).Trim() : "no installer package";
            File.AppendAllText(Path.Combine(Folder, "TestMonkey2 Installer.log"), DateTime.Now.ToString("s") + " setup.exe ran: " + Version + Environment.NewLine);
            Console.WriteLine("Installed " + Version);
            return 0;
        }
    }
}
