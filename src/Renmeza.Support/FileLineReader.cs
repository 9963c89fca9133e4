using System.Collections.Generic;
using System.IO;

namespace Renmeza.Support
{
    /// <summary>
    ///     Reads a text file a line at a time: lines come trimmed, blank lines and "#" comment lines are skipped,
    ///     and a line can be handed back to be read again
    /// </summary>
    public class FileLineReader
    {
        private readonly string[] mLines;
        private int mNext;
        private readonly Stack<string> mReturned = new Stack<string>();

        public FileLineReader(string FilePath)
        {
            // The whole file is read here. File.ReadAllLines throws when the file cannot be read.
            mLines = File.ReadAllLines(FilePath);
        }

        /// <summary>The next line, null at the end of the file</summary>
        public string GetNextLine()
        {
            // Returned lines come back first, newest first, exactly as they were given: no
            // trimming or filtering is done on them.
            if (mReturned.Count > 0) return mReturned.Pop();
            while (mNext < mLines.Length)
            {
                string Line = mLines[mNext++].Trim();
                // A line counts as a comment only when "#" is its first character after trimming.
                if (Line.Length > 0 && Line[0] != '#') return Line;
            }
            return null;
        }

        public void ReturnLine(string Line)
        {
            mReturned.Push(Line);
        }

        /// <summary>The whole file was read when the reader was made: nothing is held open</summary>
        public void Close()
        {
        }
    }
}
