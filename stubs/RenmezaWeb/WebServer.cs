// STAND-IN for the maker's web servers (www.renmeza.example, www.software-updates.example, renmeza.example): a small
// HTTP server on 127.0.0.1 that the program reaches as its HTTP proxy, so that the program's own URLs stay as written.
// It serves the TestMonkey version file, the installer files (the installer is this program itself, see Program.cs),
// the firmware-search page made from a data file of module updates, the update packs named in that file, and the
// access-control endpoints, answered from a permissions file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RenmezaWeb
{
    public class WebServer
    {
        public const string VersionFile = "/software_update/testmonkey2/current_version.txt";
        public const string SetupFile = "/software_update/testmonkey2/setup.exe";
        public const string InstallerFile = "/software_update/testmonkey2/TestMonkey2 Installer.msi";

        /// <summary>Port to listen on (0: a free one, known after Start)</summary>
        public int Port = 8080;

        /// <summary>The TestMonkey version the version file offers</summary>
        public string Version = "2.0.0";

        /// <summary>The module updates file (see updates.csv)</summary>
        public string UpdatesFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates.csv");

        /// <summary>The permissions file (see permissions.csv)</summary>
        public string PermissionsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "permissions.csv");

        /// <summary>When the pages last changed: a request with If-Modified-Since at or after it is answered 304 Not Modified</summary>
        public DateTime LastModified = DateTime.UtcNow;

        /// <summary>Every URL asked for, in order</summary>
        public readonly List<string> Requests = new List<string>();

        private TcpListener mListener;

        public void Start()
        {
            mListener = new TcpListener(IPAddress.Loopback, Port);
            mListener.Start();
            Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient Client = mListener.AcceptTcpClient();
                        ThreadPool.QueueUserWorkItem(_ => Serve(Client));
                    }
                }
                catch (SocketException)
                {
                    // stopped
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener?.Server.Close();      // on Mono, Stop alone leaves a pending accept listening
            mListener?.Stop();
        }

        /// <summary>One request: an absolute URL (as sent to a proxy), or a path with a Host header</summary>
        private void Serve(TcpClient Client)
        {
            using (Client)
            using (NetworkStream Stream = Client.GetStream())
            {
                StreamReader Reader = new StreamReader(Stream, Encoding.ASCII);
                string[] RequestLine = (Reader.ReadLine() ?? "").Split(' ');
                string Host = "localhost", Line;
                DateTime ModifiedSince = DateTime.MinValue;
                while (!string.IsNullOrEmpty(Line = Reader.ReadLine()))
                    if (Line.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) Host = Line.Substring(5).Trim();
                    else if (Line.StartsWith("If-Modified-Since:", StringComparison.OrdinalIgnoreCase)) ModifiedSince = DateTime.Parse(Line.Substring(18).Trim()).ToUniversalTime();
                if (RequestLine.Length < 2) return;
                Uri Url = new Uri(RequestLine[1].StartsWith("http") ? RequestLine[1] : "http://" + Host + RequestLine[1]);
                lock (Requests) Requests.Add(Url.ToString());

                int Status;
                byte[] Body = Answer(Url, out Status);
                if (Status == 200 && ModifiedSince >= LastModified.AddSeconds(-1)) { Status = 304; Body = new byte[0]; }
                byte[] Head = Encoding.ASCII.GetBytes("HTTP/1.0 " + Status + (Status == 200 ? " OK" : Status == 403 ? " Forbidden" : Status == 304 ? " Not Modified" : " Not Found") + "\r\nContent-Length: " + Body.Length +
                                                      "\r\nContent-Type: " + (Url.AbsolutePath.EndsWith(".txt") || Url.AbsolutePath.EndsWith("search") ? "text/html" : "application/octet-stream") +
                                                      "\r\nConnection: close\r\n\r\n");
                Stream.Write(Head, 0, Head.Length);
                Stream.Write(Body, 0, Body.Length);
            }
        }

        internal byte[] Answer(Uri Url, out int Status)
        {
            Status = 200;
            string Path = Uri.UnescapeDataString(Url.AbsolutePath);
            if (Url.Host == "www.renmeza.example" && Path == VersionFile)
                return Encoding.UTF8.GetBytes(Version + "\n");
            if (Url.Host == "www.software-updates.example" && Path == SetupFile)
                return File.ReadAllBytes(typeof(WebServer).Assembly.Location);
            if (Url.Host == "www.software-updates.example" && Path == InstallerFile)
                return Encoding.UTF8.GetBytes("TestMonkey2 " + Version);
            if (Url.Host == "renmeza.example" && Path == "/product-check/firmware-search")
                return Encoding.UTF8.GetBytes(FirmwareSearchPage(Uri.UnescapeDataString(Url.Query.Split('=').Last())));
            if (Path == "/CheckAuthorization" || Path == "/CheckPortPermission")
                return Encoding.UTF8.GetBytes(Permission(Path, Url.Query, out Status));
            if (Updates().Any(U => new Uri(U[6]).AbsoluteUri == Url.AbsoluteUri))
                return Encoding.UTF8.GetBytes("Torridon update pack " + Path.Split('/').Last());
            Status = 404;
            return Encoding.UTF8.GetBytes("Not found");
        }

        /// <summary>The updates file's lines: part, firmware number, firmware version, FPGA number, FPGA version, description, pack link</summary>
        private IEnumerable<string[]> Updates()
        {
            return File.ReadAllLines(UpdatesFile).Where(L => L.Trim().Length > 0 && !L.StartsWith("#"))
                .Select(L => L.Split(new[] { ',' }, 7).Select(F => F.Trim()).ToArray());
        }

        /// <summary>
        ///     CheckAuthorization: allowed while the file grants anything. CheckPortPermission: "OK" when a line of the file
        ///     matches the user, controller, port and module asked about, else the reason it is refused.
        /// </summary>
        private string Permission(string Path, string Query, out int Status)
        {
            string[][] Lines = File.ReadAllLines(PermissionsFile).Where(L => L.Trim().Length > 0 && !L.StartsWith("#"))
                .Select(L => L.Split(',').Select(F => F.Trim()).ToArray()).ToArray();
            Dictionary<string, string> Asked = Query.TrimStart('?').Split('&').Where(P => P.Contains("="))
                .ToDictionary(P => P.Substring(0, P.IndexOf('=')), P => Uri.UnescapeDataString(P.Substring(P.IndexOf('=') + 1)));
            string[] Wanted = new[] { "username", "controller_serial", "port", "module_serial" }.Select(K => Asked.ContainsKey(K) ? Asked[K] : "").ToArray();
            bool Allowed = Path == "/CheckAuthorization" ? Lines.Length > 0 : Lines.Any(L => L.Length == 4 && Enumerable.Range(0, 4).All(i => L[i] == "*" || L[i] == Wanted[i]));
            Status = Allowed || Path == "/CheckPortPermission" ? 200 : 403;       // a refused port is told in the body
            return Allowed ? "OK" : Path == "/CheckAuthorization" ? "No one is authorised" : "Permission denied: " + Wanted[0] + " may not use " + Wanted[3] + " on " + Wanted[1] + " port " + Wanted[2];
        }

        /// <summary>The product's updates, a block of lines each, in one section; a product with none has no VER: line</summary>
        private string FirmwareSearchPage(string Product)
        {
            StringBuilder Page = new StringBuilder("<html><body>\n<h1>Firmware search: " + Product + "</h1>\n<section>\n");
            foreach (string[] U in Updates().Where(U => U[0].Split('-')[0] == Product))
                Page.Append("<p>VER:" + U[0] + "</p>\n<p>FW:" + U[1] + "," + U[2] + "</p>\n<p>FPGA:" + U[3] + "," + U[4] + "</p>\n<p>DESC:" + U[5] + "</p>\n<p>LINK:" + U[6] + "</p>\n");
            return Page.Append("</section>\n</body></html>\n").ToString();
        }
    }
}
