/*
 * Implements the text command channel to a module over TCP, telnet, serial and WinUSB. RunCommand
 * and BeginTerminalCommand both run through Exchange, which holds one lock per channel while it
 * discards stale input, sends the command with the subclass's Send, and parses the incoming bytes
 * in ReadReply. ReadReply fills an AsyncResponseReader that the caller reads. Subclasses supply
 * only opening, closing, Send, Receive and optionally Discard. TelnetComms strips option
 * negotiation out of the TCP stream before the parser sees it, and UsbComms adds a blocking binary
 * command that reports progress.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Renmeza.Torridon.WinUsb;

namespace Renmeza.Torridon.Terminal
{
    /// <summary>
    ///     A text command channel to a module
    /// </summary>
    public interface ITerminalComms
    {
        bool OpenPort();
        bool CheckComms();
        void Close();
        bool IsPortOpen { get; }
        /// <summary>
        /// The value is write-only and applies to commands started after it is set.
        /// </summary>
        uint Timeout { set; }
        SynchronousResponseReader RunCommand(string Command);
        AsyncResponseReader BeginTerminalCommand(string Command, ReaderType Type, ReaderParseMode ParseMode);
    }

    /// <summary>
    ///     The terminal framing every channel shares. A command goes out as one line ending CR LF. The module answers
    ///     with its reply lines, each ending CR LF, and then its prompt "> ". A binary reply is one block
    ///     "#[n][length in n digits][data]" before the prompt. A reply that stalls for Timeout ms (0: no limit), or a
    ///     channel that breaks, gives the Error "TIMEOUT": the module stopped answering.
    /// </summary>
    public abstract class TerminalComms : ITerminalComms
    {
        public const string Prompt = "> ";

        /// <summary>
        /// Milliseconds. 0 means no limit and becomes -1 where it is passed on.
        /// </summary>
        protected uint mTimeout;
        /// <summary>
        /// Makes each exchange run alone, so a command on a background thread and a synchronous one
        /// never mix their bytes on the channel.
        /// </summary>
        private readonly object mCommandLock = new object();

        protected TerminalComms(uint Timeout)
        {
            mTimeout = Timeout;
        }

        public abstract bool OpenPort();
        public abstract void Close();
        public abstract bool IsPortOpen { get; }

        public uint Timeout
        {
            set { mTimeout = value; }
        }

        /// <summary>Sends one command line; throws when the channel fails</summary>
        protected abstract void Send(string Command);

        /// <summary>Reads what has arrived: the byte count, 0 when nothing came within the timeout or the channel closed</summary>
        protected abstract int Receive(byte[] Buffer, int TimeoutMs);

        /// <summary>Drops input left over from an earlier reply</summary>
        protected virtual void Discard()
        {
        }

        /// <summary>The module answers an empty command with its prompt</summary>
        public bool CheckComms()
        {
            // The empty command still sends CR LF, and success needs the prompt to arrive within
            // the timeout.
            return IsPortOpen && RunCommand("").Success;
        }

        public SynchronousResponseReader RunCommand(string Command)
        {
            AsyncResponseReader Reply = new AsyncResponseReader(Command, ReaderType.String, ReaderParseMode.String);
            // Exchange runs on the calling thread here, so RunCommand blocks until the prompt
            // arrives, the reply fails or the timeout passes.
            Exchange(Reply, mTimeout);

            SynchronousResponseReader Result = new SynchronousResponseReader(Command, ReaderType.String, ReaderParseMode.String);
            // Lines splits the text on LF, drops one trailing empty piece and trims CR. The prompt
            // is never in the data.
            if (Reply.Success)
                Result.TerminalResponse = Reply.Lines();
            else
                Result.Error = Reply.Error;
            return Result;
        }

        public AsyncResponseReader BeginTerminalCommand(string Command, ReaderType Type, ReaderParseMode ParseMode)
        {
            AsyncResponseReader Reply = new AsyncResponseReader(Command, Type, ParseMode);
            // The timeout is captured now, so later changes to Timeout do not affect this command.
            uint Timeout = mTimeout;
            // The caller polls the returned reader's status and byte queue while this thread fills
            // them. IsBackground keeps a pending exchange from holding the process open.
            new Thread(() => Exchange(Reply, Timeout)) { IsBackground = true }.Start();
            return Reply;
        }

        protected void Exchange(AsyncResponseReader Reply, uint Timeout)
        {
            lock (mCommandLock)
            {
                if (!IsPortOpen)
                {
                    Reply.Fail("Connection to device is not open");
                    return;
                }

                try
                {
                    // Stale bytes are discarded before sending, so leftovers from an earlier
                    // timed-out reply are not parsed as part of this one.
                    Discard();
                    Send(Reply.Command);
                    ReadReply(Reply, Timeout == 0 ? -1 : (int)Timeout);
                }
                catch
                {
                    // Any exception ends as TIMEOUT, including a failed write and a block length
                    // that Int64.Parse rejects.
                    Reply.Fail("TIMEOUT");
                }
            }
        }

        private void ReadReply(AsyncResponseReader Reply, int Timeout)
        {
            // Bytes collect in Text until a block header is recognised or the prompt is seen. A
            // text reply therefore reaches the reader all at once, while block data is added chunk
            // by chunk as it arrives.
            byte[] Buffer = new byte[4096];
            List<byte> Text = new List<byte>();
            // Only binary reader types look for a block header, and only while the leading bytes
            // still fit one.
            bool BlockPossible = Reply.Type != ReaderType.String;
            bool BlockRead = false;
            long BlockLeft = 0;

            while (true)
            {
                int Count = Receive(Buffer, Timeout);
                // Receive returns 0 on a timeout and on a closed channel. Both fail the reply,
                // even if block bytes were already added.
                if (Count <= 0)
                {
                    Reply.Fail("TIMEOUT");
                    return;
                }

                for (int i = 0; i < Count;)
                {
                    // Inside a block, up to BlockLeft bytes of the current buffer go straight to
                    // the reader, and parsing resumes after them.
                    if (BlockLeft > 0)
                    {
                        int Take = (int)Math.Min(BlockLeft, Count - i);
                        byte[] Part = new byte[Take];
                        Array.Copy(Buffer, i, Part, 0, Take);
                        Reply.Add(Part, Take);
                        BlockLeft -= Take;
                        i += Take;
                        continue;
                    }

                    Text.Add(Buffer[i++]);

                    if (BlockPossible)
                    {
                        // A header starts with '#' and its second byte is a digit count from 1 to
                        // 9. Anything else makes this a plain text reply.
                        if (Text[0] != '#' || (Text.Count == 2 && (Text[1] < '1' || Text[1] > '9')))
                        {
                            BlockPossible = false;
                        }
                        else if (Text.Count > 1 && Text.Count == 2 + Text[1] - '0')
                        {
                            // For example, "#3512" has Count 5 = 2 + 3, so BlockLeft becomes 512
                            // and the next 512 bytes are data.
                            BlockLeft = Int64.Parse(Encoding.ASCII.GetString(Text.ToArray(), 2, Text.Count - 2));
                            BlockPossible = false;
                            BlockRead = true;
                            Text.Clear();
                            // continue skips the prompt check for the header, and Text restarts
                            // empty to watch for the prompt after the data.
                            continue;
                        }
                    }

                    int End = Text.Count;
                    // The prompt only counts at the very start or right after an LF, so "> "
                    // inside a line does not end the reply. In "OK\r\n> ", End is 6 and Text[3] is
                    // LF, so it matches.
                    if (End >= 2 && Text[End - 2] == '>' && Text[End - 1] == ' ' && (End == 2 || Text[End - 3] == '\n'))
                    {
                        // After a block, the text before the prompt is dropped. For a text reply,
                        // End - 2 leaves out the prompt's two bytes.
                        if (!BlockRead)
                            Reply.Add(Text.ToArray(), End - 2);
                        // Complete sets Success for String readers and Cancelled for binary ones.
                        Reply.Complete();
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    ///     Terminal over a raw TCP connection
    /// </summary>
    public class TCPComms : TerminalComms
    {
        /// <summary>Port a module's raw TCP terminal listens on when no other is known</summary>
        public const int DefaultPort = 9760;

        protected TcpClient mClient;
        protected NetworkStream mStream;
        protected readonly int mPort;

        public TCPComms(string Host, int Port, uint Timeout) : base(Timeout)
        {
            // A negative port selects DefaultPort.
            mPort = Port < 0 ? DefaultPort : Port;
            try
            {
                // Only the first resolved address is used. If resolution fails, TargetIp stays
                // null and OpenPort returns false.
                TargetIp = Dns.GetHostAddresses(Host)[0];
            }
            catch
            {
                TargetIp = null;
            }
        }

        public IPAddress TargetIp { get; }

        public override bool OpenPort()
        {
            // Any earlier connection is closed first, so calling OpenPort again reconnects.
            Close();
            if (TargetIp == null) return false;
            try
            {
                mClient = new TcpClient(TargetIp.AddressFamily) { NoDelay = true };
                IAsyncResult Connecting = mClient.BeginConnect(TargetIp, mPort, null, null);
                // Connecting is bounded by the command timeout, and 0 waits indefinitely.
                if (!Connecting.AsyncWaitHandle.WaitOne(mTimeout == 0 ? -1 : (int)mTimeout))
                {
                    Close();
                    return false;
                }
                mClient.EndConnect(Connecting);
                mStream = mClient.GetStream();
                return true;
            }
            catch
            {
                Close();
                return false;
            }
        }

        public override void Close()
        {
            if (mStream != null) mStream.Close();
            if (mClient != null) mClient.Close();
            mStream = null;
            mClient = null;
        }

        /// <summary>
        /// The port counts as open when a stream was obtained and Close has not run since.
        /// </summary>
        public override bool IsPortOpen => mStream != null;

        protected override void Send(string Command)
        {
            byte[] Line = Encoding.ASCII.GetBytes(Command + "\r\n");
            mStream.Write(Line, 0, Line.Length);
        }

        protected override int Receive(byte[] Buffer, int TimeoutMs)
        {
            // Poll takes microseconds, hence the factor of 1000. A closed connection also polls
            // readable, and Read then returns 0.
            if (!mClient.Client.Poll(TimeoutMs < 0 ? -1 : TimeoutMs * 1000, SelectMode.SelectRead))
                return 0;
            return mStream.Read(Buffer, 0, Buffer.Length);
        }

        protected override void Discard()
        {
            // Reads only what is already buffered, so bytes that arrive later are not dropped.
            byte[] Junk = new byte[1024];
            while (mClient.Available > 0) mStream.Read(Junk, 0, Junk.Length);
        }
    }

    /// <summary>
    ///     Terminal over telnet: a TCP terminal that refuses every telnet option the module offers
    /// </summary>
    public class TelnetComms : TCPComms
    {
        /// <summary>
        /// Telnet command byte values.
        /// </summary>
        private const byte IAC = 255, DONT = 254, DO = 253, WONT = 252, WILL = 251, SB = 250, SE = 240;

        /// <summary>
        /// Parser state is kept across Receive calls, so a sequence split between reads continues.
        /// The states are 0 for data, IAC, SB (inside subnegotiation), SE (IAC seen inside a
        /// subnegotiation), or WILL..DONT while waiting for the option byte.
        /// </summary>
        private int mState;

        public TelnetComms(string Host, int Port, uint Timeout) : base(Host, Port, Timeout)
        {
        }

        public override bool OpenPort()
        {
            // Each new connection starts the parser in the data state.
            mState = 0;
            return base.OpenPort();
        }

        protected override int Receive(byte[] Buffer, int TimeoutMs)
        {
            while (true)
            {
                int Count = base.Receive(Buffer, TimeoutMs);
                // A count of 0 is passed through so that ReadReply sees the timeout.
                if (Count <= 0) return Count;

                int Kept = 0;
                for (int i = 0; i < Count; i++)
                {
                    byte B = Buffer[i];
                    switch (mState)
                    {
                        case 0:
                            if (B == IAC) mState = IAC;
                            else Buffer[Kept++] = B;
                            break;
                        case IAC:
                            // IAC IAC is an escaped data byte 255.
                            if (B == IAC) { Buffer[Kept++] = B; mState = 0; }
                            else if (B == SB) mState = SB;
                            else if (B >= WILL && B <= DONT) mState = B;
                            else mState = 0;
                            break;
                        case SB:
                            if (B == IAC) mState = SE;
                            break;
                        case SE:
                            // IAC SE ends the subnegotiation, and any other byte after IAC stays
                            // inside it.
                            mState = B == SE ? 0 : SB;
                            break;
                        default:
                            // DO and DONT are answered with WONT, and WILL and WONT with DONT. For
                            // example, IAC DO 1 gets IAC WONT 1.
                            byte Answer = (mState == DO || mState == DONT) ? WONT : DONT;
                            mStream.Write(new byte[] { IAC, Answer, B }, 0, 3);
                            mState = 0;
                            break;
                    }
                }
                // A read that held only negotiation bytes reads again instead of returning 0,
                // which would look like a timeout. Each retry can wait the full timeout.
                if (Kept > 0) return Kept;
            }
        }
    }

    /// <summary>
    ///     Terminal over a serial (COM) port, 115200 baud 8N1
    /// </summary>
    public class UsartComms : TerminalComms
    {
        private readonly SerialPort mPort;

        public UsartComms(string PortName, bool Handshake, uint Timeout) : base(Timeout)
        {
            mPort = new SerialPort(PortName, 115200, Parity.None, 8, StopBits.One);
            // RTS/CTS hardware flow control is enabled only when requested.
            if (Handshake) mPort.Handshake = System.IO.Ports.Handshake.RequestToSend;
        }

        public override bool OpenPort()
        {
            try
            {
                // A port that is already open is left as it is and counts as success.
                if (!mPort.IsOpen) mPort.Open();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override void Close()
        {
            try
            {
                mPort.Close();
            }
            catch
            {
            }
        }

        public override bool IsPortOpen => mPort.IsOpen;

        protected override void Send(string Command)
        {
            mPort.Write(Command + "\r\n");
        }

        protected override int Receive(byte[] Buffer, int TimeoutMs)
        {
            // The -1 passed by Exchange maps to SerialPort.InfiniteTimeout.
            mPort.ReadTimeout = TimeoutMs < 0 ? SerialPort.InfiniteTimeout : TimeoutMs;
            try
            {
                return mPort.Read(Buffer, 0, Buffer.Length);
            }
            catch (TimeoutException)
            {
                return 0;
            }
        }

        protected override void Discard()
        {
            // Clears the driver's receive buffer before each command.
            mPort.DiscardInBuffer();
        }
    }

    /// <summary>
    ///     Terminal over the bulk pipes of a WinUSB device, with bulk reads of binary data
    /// </summary>
    public class UsbComms : TerminalComms
    {
        public UsbComms(WinUsbDevice Device, uint Timeout) : base(Timeout)
        {
            UsbDevice = Device;
        }

        public WinUsbDevice UsbDevice { get; }

        public bool SupportsStream { get; set; }

        private bool mOpen;

        public override bool OpenPort()
        {
            mOpen = UsbDevice.Open();
            return mOpen;
        }

        public override void Close()
        {
            // Only a device that this object opened is closed.
            if (mOpen) UsbDevice.Close();
            mOpen = false;
        }

        public override bool IsPortOpen => mOpen;

        protected override void Send(string Command)
        {
            // A failed write throws, so Exchange reports TIMEOUT.
            if (!UsbDevice.WritePipe(Encoding.ASCII.GetBytes(Command + "\r\n")))
                throw new Exception("USB write failed");
        }

        protected override int Receive(byte[] Buffer, int TimeoutMs)
        {
            return UsbDevice.ReadPipe(Buffer, TimeoutMs);
        }

        /// <summary>
        ///     Runs a command with a binary reply and waits for all of it, reporting the bytes as they arrive
        /// </summary>
        public bool RunCommand_Binary(string Command, int TimeoutMs, out byte[] Response, WinUsbDevice.ProgressCallBack Progress)
        {
            AsyncResponseReader Reply = new AsyncResponseReader(Command, ReaderType.Binary, ReaderParseMode.String);
            // Runs the exchange on a background thread with the caller's timeout instead of the
            // channel's.
            new Thread(() => Exchange(Reply, (uint)TimeoutMs)) { IsBackground = true }.Start();

            int Reported = 0;
            // The loop ends on Cancelled (prompt seen) or Error. Every 50 ms it reports newly
            // queued bytes as a delta: for example, counts 4096 and then 10000 give Progress(4096)
            // and then Progress(5904).
            while (Reply.GetAsyncReaderStatus() != ReaderStatus.Cancelled && Reply.GetAsyncReaderStatus() != ReaderStatus.Error)
            {
                Thread.Sleep(50);
                int Count = Reply.DataCount;
                if (Count > Reported && Progress != null) Progress(Count - Reported);
                Reported = Count;
            }

            // For a block reply the queue holds only the data, because the header and prompt are
            // never added. On failure the result is null even if some bytes arrived.
            Response = Reply.Success ? Reply.ToArray() : null;
            return Reply.Success;
        }
    }
}
