// STAND-IN for the Torridon Updater, the maker's separate firmware updater program that TestMonkey starts from its
// toolbar. It updates nothing: it records that it was started, with its arguments and working folder, in
// "Torridon Updater.log" beside it. Put "Torridon Updater.exe" beside TestMonkey.exe, where the program looks for it.
using System;
using System.IO;

namespace TorridonUpdater
{
    public static class Program
    {
        public static int Main(string[] Args)
        {
            string Folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            File.AppendAllText(Path.Combine(Folder, "Torridon Updater.log"), DateTime.Now.ToString("s") + " started with [" + string.Join(" ", Args) +
                "] in " + Environment.CurrentDirectory + Environment.NewLine);
            return 0;
        }
    }
}
