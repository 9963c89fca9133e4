using System.Collections.Generic;
using System.Text;

namespace Renmeza.Torridon.Terminal
{
    public enum ReaderType { String, Binary, BinaryCommand }

    public enum ReaderParseMode { String }

    /// <summary>
    ///     Waiting: nothing received yet; DataReady: data is arriving; Success: a text reply is complete;
    ///     Cancelled: a binary transfer has ended; Error: the reply failed (see Error)
    /// </summary>
    public enum ReaderStatus { Waiting, DataReady, Success, Cancelled, Error }

    /// <summary>
    ///     The complete reply to one terminal command, one string a line
    /// </summary>
    public class SynchronousResponseReader
    {
        public SynchronousResponseReader(string Command, ReaderType Type, ReaderParseMode ParseMode)
        {
            this.Command = Command;
        }

        public string Command { get; }

        /// <summary>"TIMEOUT" when the module did not answer</summary>
        public string Error { get; set; }

        public List<string> TerminalResponse { get; internal set; }

        /// <summary>
        /// False while no reply has been stored, even when there is no error.
        /// </summary>
        public bool Success => Error == null && TerminalResponse != null;
    }

    /// <summary>
    ///     The reply to a terminal command, received in the background into a byte queue
    /// </summary>
    public class AsyncResponseReader
    {
        private readonly List<byte> mData = new List<byte>();
        /// <summary>
        /// Volatile because the status is set by the receiving side while another thread polls it.
        /// </summary>
        private volatile ReaderStatus mStatus = ReaderStatus.Waiting;
        private volatile string mError;

        public AsyncResponseReader(string Command, ReaderType Type, ReaderParseMode ParseMode)
        {
            this.Command = Command;
            this.Type = Type;
        }

        public string Command { get; }
        public ReaderType Type { get; }
        public string Error => mError;
        /// <summary>
        /// True while still waiting; only Fail makes it false.
        /// </summary>
        public bool Success => mError == null;

        public int DataCount
        {
            get { lock (mData) return mData.Count; }
        }

        public ReaderStatus GetAsyncReaderStatus()
        {
            return mStatus;
        }

        /// <summary>Takes the next byte, null once the queue is empty</summary>
        public object Dequeue()
        {
            lock (mData)
            {
                if (mData.Count == 0) return null;
                // Taking from the front shifts the rest of the list, so each take costs the length
                // of the queue.
                byte Next = mData[0];
                mData.RemoveAt(0);
                return Next;
            }
        }

        /// <summary>The byte at a position in the queue without taking it, null beyond its end</summary>
        public object Peek(int Index)
        {
            lock (mData)
            {
                if (Index >= mData.Count) return null;
                return mData[Index];
            }
        }

        /// <summary>Drops what is left in the queue</summary>
        public void Close()
        {
            lock (mData) mData.Clear();
        }

        internal void Add(byte[] Buffer, int Count)
        {
            lock (mData)
            {
                for (int i = 0; i < Count; i++) mData.Add(Buffer[i]);
            }
            // An empty read leaves the status as it was, so Waiting only ends once a byte has
            // arrived.
            if (Count > 0) mStatus = ReaderStatus.DataReady;
        }

        internal void Complete()
        {
            // Only a String reader ends as Success; Binary and BinaryCommand readers end as
            // Cancelled.
            mStatus = Type == ReaderType.String ? ReaderStatus.Success : ReaderStatus.Cancelled;
        }

        internal void Fail(string Error)
        {
            mError = Error;
            // The message is set before the status, so whoever sees Error also finds the message.
            mStatus = ReaderStatus.Error;
        }

        internal byte[] ToArray()
        {
            lock (mData) return mData.ToArray();
        }

        /// <summary>The received text as lines</summary>
        internal List<string> Lines()
        {
            string Text = Encoding.ASCII.GetString(ToArray());
            List<string> Result = new List<string>(Text.Split('\n'));
            // A trailing newline leaves one empty piece; only that one is dropped. "a\r\nb\r\n"
            // gives "a" and "b", and no data gives an empty list.
            if (Result[Result.Count - 1] == "") Result.RemoveAt(Result.Count - 1);
            // Removing the CR makes CRLF and LF endings give the same lines.
            for (int i = 0; i < Result.Count; i++) Result[i] = Result[i].TrimEnd('\r');
            return Result;
        }
    }
}
