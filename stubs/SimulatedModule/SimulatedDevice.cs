// STAND-IN for a Renmeza Torridon module (the device itself). It keeps a module's state and answers the
// commands TestMonkey's module classes send, in the formats their parsers read. See Simulator.cs for how it is
// reached (UDP discovery, TCP and telnet terminals, REST).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SimulatedModule
{
    /// <summary>
    ///     A module's reply: text lines, or one binary block
    /// </summary>
    public class Reply
    {
        public List<string> Lines = new List<string>();
        public byte[] Binary;

        public Reply(params string[] Lines)
        {
            this.Lines.AddRange(Lines);
        }

        public static Reply Ok() => new Reply("OK");

        public static Reply Fail(int Code, string Message) => new Reply("FAIL: 0x" + Code.ToString("X2") + " - " + Message);

        public static Reply Warning(int Code, string Message) => new Reply("WARNING: 0x" + Code.ToString("X2") + " - " + Message);
    }

    /// <summary>
    ///     A module: its identity and the commands every module answers
    /// </summary>
    public class SimulatedDevice
    {
        public string PartNumber;
        public string SerialNumber;
        public string Name;
        public string FirmwareNumber;
        public string FirmwareVersion = "1.000";
        public string BootloaderNumber;
        public string FpgaNumber;
        public string FpgaVersion = "1.0";
        public byte[] Mac = { 0x00, 0x0d, 0x61, 0x5a, 0x00, 0x01 };
        /// <summary>The separate LAN terminal: as set ("conf eth term on|off"), and as shown since the last reset ("*rst")</summary>
        public bool LanTerminalSetting, LanTerminalShown;

        public SimulatedDevice(string Product, string Name, string Serial)
        {
            PartNumber = Product + "-01";
            FirmwareNumber = Product + "-50";
            BootloaderNumber = Product + "-51";
            FpgaNumber = Product + "-60";
            this.Name = Name;
            SerialNumber = Serial ?? PartNumber + "-0001";
        }

        public string MacText => string.Join(":", Mac.Select(B => B.ToString("x2")));

        /// <summary>
        ///     Runs one command line and gives the module's reply
        /// </summary>
        public Reply Execute(string Command)
        {
            Command = Command.Trim();
            if (Command == "") return new Reply();

            if (Command.StartsWith("conf eth term ", StringComparison.OrdinalIgnoreCase))
                return OnOff(Command.Substring(14).Trim(), On => LanTerminalSetting = On);
            string Keyword = Command.Split(' ')[0].ToLowerInvariant();
            switch (Keyword)
            {
                case "version":
                    return new Reply("Firmware Version " + FirmwareVersion, "Part# " + PartNumber);
                case "*idn?":
                    return new Reply("Family: Torridon System", "Name: " + Name, "Part#: " + PartNumber,
                        "Processor: " + FirmwareNumber + "," + FirmwareVersion, "Bootloader: " + BootloaderNumber + ",1.00",
                        "Serial#: " + SerialNumber, "FPGA 1: " + FpgaNumber + "," + FpgaVersion);
                case "*serial?":
                    return new Reply(SerialNumber);
                case "*mac?":
                    return new Reply(MacText);
                case "*rst":
                    LanTerminalShown = LanTerminalSetting;
                    return Reply.Ok();
            }

            lock (this)
            {
                string[] Words = Command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                return Handle(Command, Words) ?? Common(Words) ?? Reply.Fail(0x01, "Unknown command: " + Command);
            }
        }

        public readonly Dictionary<int, int> Registers = new Dictionary<int, int>();

        /// <summary>A register's value; register 0 holds the module's status bits</summary>
        protected virtual int ReadRegister(int Address)
        {
            int Value;
            return Registers.TryGetValue(Address, out Value) ? Value : 0;
        }

        /// <summary>Commands every module type answers the same way: registers and a passing self test</summary>
        private Reply Common(string[] Words)
        {
            switch (Words[0].ToLowerInvariant())
            {
                case "reg:read":
                    return new Reply("0x" + ReadRegister(Convert.ToInt32(Words[1], 16)).ToString("X4"));
                case "reg:write":
                    if (Words.Length < 3) return Reply.Fail(0x20, "Missing value");
                    Registers[Convert.ToInt32(Words[1], 16)] = Convert.ToInt32(Words[2], 16);
                    return Reply.Ok();
                case "*tst?":
                    return new Reply("OK");
            }
            return null;
        }

        /// <summary>
        ///     The module type's own commands; null for a command the module does not know
        /// </summary>
        protected virtual Reply Handle(string Command, string[] Words)
        {
            return null;
        }

        /// <summary>
        ///     True when a command word matches a keyword given as "LONGform": the short form (its upper-case
        ///     letters) or the whole word, in any case
        /// </summary>
        protected static bool Is(string Word, string Keyword)
        {
            string Short = new string(Keyword.Where(char.IsUpper).ToArray());
            return Word.Equals(Keyword, StringComparison.OrdinalIgnoreCase) || Word.Equals(Short, StringComparison.OrdinalIgnoreCase);
        }

        protected static string Number(double Value) => Value.ToString(CultureInfo.InvariantCulture);

        protected static Reply OnOff(string Arg, Action<bool> Set)
        {
            string Value = (Arg ?? "").ToUpperInvariant();
            if (Value != "ON" && Value != "OFF") return Reply.Fail(0x20, "Expected ON or OFF");
            Set(Value == "ON");
            return Reply.Ok();
        }

        /// <summary>Takes one of a list of settings, in any case</summary>
        protected static Reply Choose(string Arg, string[] Values, Action<string> Set)
        {
            string Value = Values.FirstOrDefault(V => V.Equals(Arg, StringComparison.OrdinalIgnoreCase));
            if (Value == null) return Reply.Fail(0x21, "Invalid setting: " + Arg);
            Set(Value);
            return Reply.Ok();
        }
    }

    /// <summary>
    ///     An array controller: lists its modules and passes "@[address] [command]" on to the module at that port
    /// </summary>
    public class SimulatedController : SimulatedDevice
    {
        public readonly SortedDictionary<string, SimulatedDevice> Modules = new SortedDictionary<string, SimulatedDevice>();

        public SimulatedController(string Serial) : base("QTL9000", "Simulated Array Controller", Serial)
        {
        }

        protected override Reply Handle(string Command, string[] Words)
        {
            if (Words[0].StartsWith("@"))
            {
                SimulatedDevice Module;
                if (!Modules.TryGetValue(Words[0].Substring(1), out Module))
                    return Reply.Fail(0x20, "No module at port " + Words[0].Substring(1));
                return Module.Execute(Command.Substring(Words[0].Length));
            }
            if (Command.Equals("conf:list:modules?", StringComparison.OrdinalIgnoreCase))
            {
                if (Modules.Count == 0) return Reply.Fail(0x21, "No modules attached");
                return new Reply(Modules.Select(M => M.Key + ": " + M.Value.PartNumber + " " + M.Value.SerialNumber).ToArray());
            }
            return null;
        }
    }
}
