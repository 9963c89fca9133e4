using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Renmeza.Torridon.Terminal
{
    /// <summary>
    ///     Terminal over the module's REST interface: each command is POSTed to http://[host]/api/terminal and the
    ///     response body is what the terminal would send, prompt included. The host may carry a port ("host:port").
    ///     A module with access control answers 401 until a request carries the user's ID (header X-User-Id): the ID is
    ///     asked for through the open parameters' callback and kept for the host.
    /// </summary>
    public class RestComms : TerminalComms
    {
        /// <summary>
        /// Static and keyed by the host string as given, so every instance reuses an ID once it is
        /// known. "host" and "host:80" are separate entries. Locked because instances may run on
        /// different threads.
        /// </summary>
        private static readonly Dictionary<string, string> sUserIds = new Dictionary<string, string>();
        private readonly string mHost;
        private readonly OpenParameters mOpenParameters;
        private Stream mReply;
        private bool mOpen;

        public RestComms(string Host, uint Timeout, OpenParameters Parameters) : base(Timeout)
        {
            mHost = Host;
            mOpenParameters = Parameters;
            try
            {
                Uri Target = new Uri("http://" + Host);
                TargetIp = Dns.GetHostAddresses(Target.Host)[0] + (Target.IsDefaultPort ? "" : ":" + Target.Port);
            }
            catch
            {
                TargetIp = null;
            }
        }

        /// <summary>The module's IP address, with the port when it is not the HTTP port</summary>
        public string TargetIp { get; }

        public override bool OpenPort()
        {
            // No network traffic: open only means the host name resolved.
            mOpen = TargetIp != null;
            return mOpen;
        }

        public override void Close()
        {
            if (mReply != null) mReply.Close();
            mReply = null;
            mOpen = false;
        }

        public override bool IsPortOpen => mOpen;

        protected override void Send(string Command)
        {
            if (mReply != null) mReply.Close();

            // Repeats after each ID the callback supplies, so a rejected ID leads to another 401
            // and another prompt. The loop ends on a reply, when the callback does not return
            // UserAccessSet, or on any other error.
            while (true)
            {
                string Id;
                lock (sUserIds) sUserIds.TryGetValue(mHost, out Id);
                HttpWebRequest Request = (HttpWebRequest)WebRequest.Create("http://" + mHost + "/api/terminal");
                Request.Method = "POST";
                Request.ContentType = "text/plain";
                Request.Proxy = null;
                // A timeout of 0 means wait without limit.
                Request.Timeout = mTimeout == 0 ? System.Threading.Timeout.Infinite : (int)mTimeout;
                if (Id != null) Request.Headers["X-User-Id"] = Id;
                byte[] Body = Encoding.ASCII.GetBytes(Command);
                using (Stream Out = Request.GetRequestStream())
                    Out.Write(Body, 0, Body.Length);

                try
                {
                    mReply = Request.GetResponse().GetResponseStream();
                    return;
                }
                catch (WebException Ex) when ((Ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized && mOpenParameters?.userAccesControlNeededCallback != null)
                {
                    Ex.Response.Close();
                    // Passes the ID last sent, or "" if there was none.
                    UserAccesControlInfo Info = mOpenParameters.userAccesControlNeededCallback(new UserAccesControlInfo { id = Id ?? "" });
                    if (Info.userAccesControlState != UserAccesControlState.UserAccessSet) throw;
                    lock (sUserIds) sUserIds[mHost] = Info.id;
                }
            }
        }

        protected override int Receive(byte[] Buffer, int TimeoutMs)
        {
            // Reads the reply of the last Send; each read can wait up to TimeoutMs.
            mReply.ReadTimeout = TimeoutMs;
            return mReply.Read(Buffer, 0, Buffer.Length);
        }
    }

    /// <summary>
    ///     Terminal to a module behind an array controller: each command goes over the controller's channel as
    ///     "@[address] [command]" and the controller hands back the module's reply
    /// </summary>
    public class IntermediaryArrayComms : ITerminalComms
    {
        private readonly ITerminalComms mController;
        private readonly string mAddress;
        private bool mOpen;

        public IntermediaryArrayComms(ITerminalComms ControllerComms, string PortAddress)
        {
            mController = ControllerComms;
            mAddress = PortAddress;
        }

        /// <summary>Opens the controller's channel again if it was closed</summary>
        public bool OpenPort()
        {
            // Reuses the controller's channel if it is open and opens it only when it is closed.
            mOpen = mController != null && (mController.IsPortOpen || mController.OpenPort());
            return mOpen;
        }

        public bool CheckComms()
        {
            // An empty command still goes through the controller, e.g. "@3.1 ".
            return IsPortOpen && RunCommand("").Success;
        }

        public void Close()
        {
            // Closes only this view; the controller's channel stays open.
            mOpen = false;
        }

        /// <summary>
        /// Becomes false as soon as the controller's channel closes, even if Close was not called
        /// here.
        /// </summary>
        public bool IsPortOpen => mOpen && mController.IsPortOpen;

        public uint Timeout
        {
            set { mController.Timeout = value; }
        }

        public SynchronousResponseReader RunCommand(string Command)
        {
            return mController.RunCommand("@" + mAddress + " " + Command);
        }

        public AsyncResponseReader BeginTerminalCommand(string Command, ReaderType Type, ReaderParseMode ParseMode)
        {
            return mController.BeginTerminalCommand("@" + mAddress + " " + Command, Type, ParseMode);
        }
    }
}
