// STAND-IN for a Renmeza Torridon module on the LAN: answers UDP discovery (unicast replies only, it never
// broadcasts), serves the module's terminal over raw TCP and telnet, and its REST interface over HTTP. The module's
// state and commands are in SimulatedDevice and the module type classes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SimulatedModule
{
    public class Simulator
    {
        public const int UdpDiscoveryPort = 30303;

        public readonly SimulatedDevice Device;
        public IPAddress BindAddress = IPAddress.Loopback;
        public int UdpPort = UdpDiscoveryPort;
        public int TcpPort = 9760;
        public int TelnetPort;
        public int RestPort = -1;

        /// <summary>When set, REST requests must carry this user ID (header X-User-Id), else they get 401</summary>
        public string UserId;

        /// <summary>A silent module takes commands but never answers them</summary>
        public volatile bool Silent;

        private UdpClient mUdp;
        private TcpListener mTcp, mTelnet;
        private HttpListener mRest;
        private readonly List<IDisposable> mConnections = new List<IDisposable>();
        private volatile bool mRunning;

        public Simulator(SimulatedDevice Device)
        {
            this.Device = Device;
        }

        /// <summary>
        ///     Starts the servers; a port of 0 takes a free port, a negative port leaves that server off
        /// </summary>
        public void Start()
        {
            mRunning = true;
            if (TcpPort >= 0) mTcp = Listen(TcpPort, false, out TcpPort);
            if (TelnetPort >= 0) mTelnet = Listen(TelnetPort, true, out TelnetPort);
            if (RestPort >= 0) StartRest();
            if (UdpPort >= 0)
            {
                mUdp = new UdpClient(new IPEndPoint(BindAddress, UdpPort));
                UdpPort = ((IPEndPoint)mUdp.Client.LocalEndPoint).Port;
                Run(AnswerDiscovery);
            }
        }

        public void Stop()
        {
            mRunning = false;
            if (mUdp != null) mUdp.Close();
            if (mTcp != null) mTcp.Stop();
            if (mTelnet != null) mTelnet.Stop();
            if (mRest != null) mRest.Close();
            lock (mConnections)
            {
                foreach (IDisposable Connection in mConnections) Connection.Dispose();
                mConnections.Clear();
            }
        }

        private static void Run(ThreadStart Work)
        {
            new Thread(Work) { IsBackground = true }.Start();
        }

        // ---------------- UDP discovery ----------------

        private void AnswerDiscovery()
        {
            while (mRunning)
            {
                try
                {
                    IPEndPoint From = null;
                    byte[] Request = mUdp.Receive(ref From);
                    if (Encoding.ASCII.GetString(Request) == "Discovery: Who is out there?" && !Silent)
                    {
                        byte[] Answer = DiscoveryReply();
                        mUdp.Send(Answer, Answer.Length, From);
                    }
                }
                catch
                {
                    if (!mRunning) return;
                }
            }
        }

        /// <summary>
        ///     Discovery reply: two leading lines, then one line a field, each "[key byte][value]" ending CR LF;
        ///     the MAC (raw bytes) must be the first field
        /// </summary>
        public byte[] DiscoveryReply()
        {
            MemoryStream Reply = new MemoryStream();
            Action<byte, byte[]> Field = (Key, Value) =>
            {
                if (Key != 0) Reply.WriteByte(Key);
                Reply.Write(Value, 0, Value.Length);
                Reply.Write(new byte[] { 13, 10 }, 0, 2);
            };
            Action<byte, string> Text = (Key, Value) => Field(Key, Encoding.ASCII.GetBytes(Value));

            Text(0, "TORRIDON");
            Text(0x01, "DISCOVERY");
            Field(0x02, Device.Mac);
            Text(0x80, Device.FirmwareNumber + "," + Device.FirmwareVersion);
            Text(0x81, Device.BootloaderNumber + ",1.00");
            Text(0x82, Device.FpgaNumber + "," + Device.FpgaVersion);
            Text(0x83, Device.SerialNumber);
            Text(0x89, Device.Name);
            if (TcpPort > 0) Text(0x85, TcpPort.ToString());
            if (TelnetPort > 0) Text(0x8A, TelnetPort.ToString());
            if (RestPort == 80) Text(0x84, "80");
            return Reply.ToArray();
        }

        // ---------------- Terminal over TCP and telnet ----------------

        private TcpListener Listen(int Port, bool Telnet, out int ActualPort)
        {
            TcpListener Listener = new TcpListener(BindAddress, Port);
            Listener.Start();
            ActualPort = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Run(() =>
            {
                while (mRunning)
                {
                    try
                    {
                        TcpClient Client = Listener.AcceptTcpClient();
                        lock (mConnections) mConnections.Add(Client);
                        Run(() => Serve(Client, Telnet));
                    }
                    catch
                    {
                        if (!mRunning) return;
                    }
                }
            });
            return Listener;
        }

        private void Serve(TcpClient Client, bool Telnet)
        {
            try
            {
                using (Client)
                {
                    NetworkStream Stream = Client.GetStream();
                    if (Telnet)
                        Stream.Write(new byte[] { 255, 251, 1, 255, 251, 3 }, 0, 6);     // WILL ECHO, WILL SUPPRESS-GO-AHEAD

                    List<byte> Line = new List<byte>();
                    int Skip = 0;
                    int Next;
                    while (mRunning && (Next = Stream.ReadByte()) >= 0)
                    {
                        if (Telnet && (Skip > 0 || Next == 255))
                        {
                            Skip = Skip > 0 ? Skip - 1 : 2;      // option negotiation: IAC, verb, option
                            continue;
                        }
                        if (Next == '\r') continue;
                        if (Next != '\n')
                        {
                            Line.Add((byte)Next);
                            continue;
                        }

                        byte[] Answer = TerminalAnswer(Encoding.ASCII.GetString(Line.ToArray()));
                        Line.Clear();
                        if (Answer != null) Stream.Write(Answer, 0, Answer.Length);
                    }
                }
            }
            catch
            {
                // connection closed
            }
        }

        /// <summary>
        ///     What the terminal sends for a command: the reply lines (or a binary block "#[n][length][data]") and
        ///     then the prompt "> "; nothing when the module is silent
        /// </summary>
        public byte[] TerminalAnswer(string Command)
        {
            if (Silent) return null;
            Reply Reply = Device.Execute(Command);
            MemoryStream Answer = new MemoryStream();
            if (Reply.Binary != null)
            {
                string Length = Reply.Binary.Length.ToString();
                byte[] Header = Encoding.ASCII.GetBytes("#" + Length.Length + Length);
                Answer.Write(Header, 0, Header.Length);
                Answer.Write(Reply.Binary, 0, Reply.Binary.Length);
                Answer.Write(new byte[] { 13, 10 }, 0, 2);
            }
            foreach (string Line in Reply.Lines)
            {
                byte[] Bytes = Encoding.ASCII.GetBytes(Line + "\r\n");
                Answer.Write(Bytes, 0, Bytes.Length);
            }
            Answer.Write(new byte[] { (byte)'>', (byte)' ' }, 0, 2);
            return Answer.ToArray();
        }

        // ---------------- REST ----------------

        private void StartRest()
        {
            if (RestPort == 0)
            {
                TcpListener Free = new TcpListener(BindAddress, 0);
                Free.Start();
                RestPort = ((IPEndPoint)Free.LocalEndpoint).Port;
                Free.Stop();
            }
            mRest = new HttpListener();
            mRest.Prefixes.Add("http://" + BindAddress + ":" + RestPort + "/api/");
            mRest.Start();
            Run(() =>
            {
                while (mRunning)
                {
                    try
                    {
                        HttpListenerContext Context = mRest.GetContext();
                        Run(() => ServeRest(Context));
                    }
                    catch
                    {
                        if (!mRunning) return;
                    }
                }
            });
        }

        private void ServeRest(HttpListenerContext Context)
        {
            try
            {
                string Command = new StreamReader(Context.Request.InputStream, Encoding.ASCII).ReadToEnd();
                if (UserId != null && Context.Request.Headers["X-User-Id"] != UserId)
                {
                    Context.Response.StatusCode = 401;
                    Context.Response.Close();
                    return;
                }
                byte[] Answer = Context.Request.Url.AbsolutePath == "/api/terminal" ? TerminalAnswer(Command) : null;
                if (Answer == null)
                {
                    if (Silent) return;
                    Context.Response.StatusCode = 404;
                    Answer = new byte[0];
                }
                Context.Response.ContentType = "text/plain";
                Context.Response.OutputStream.Write(Answer, 0, Answer.Length);
                Context.Response.Close();
            }
            catch
            {
                // client went away
            }
        }
    }
}
