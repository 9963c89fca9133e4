// STAND-IN for a Torridon breaker module (the device): signals switched between sources, timed sources with pin
// bounce, a glitch engine, hot-plug control and triggering, answering the breaker module's commands from that state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SimulatedModule
{
    public class SimulatedBreakerModule : SimulatedDevice
    {
        public class Signal
        {
            public string Name;
            public bool CanGlitch, CanDrive, Glitch;
            public int Source;
            public string DriveClosed = "NONE", DriveOpen = "NONE";
        }

        public class Source
        {
            public int Number;
            public bool Timed, Enabled = true;
            public long DelayUs, BounceLengthUs, BouncePeriodUs = 10;
            public int Duty = 50;
            public string BounceMode = "Simple";
            public ushort[] Pattern = new ushort[7];
        }

        public static readonly string[] Multipliers = { "10ns", "100ns", "1us" };
        public static readonly string[] HostChannels = { "3V3_HOST", "12V_HOST" };

        public readonly List<Signal> Signals = new List<Signal>();
        public readonly Dictionary<string, string[]> Groups = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        public readonly List<Source> Sources = new List<Source>();
        public int GlitchSteps = 10, GlitchCycles = 1, Prbs = 2;
        public string GlitchMultiplier = "10ns", GlitchRun = "NONE";
        public bool Plugged = true, InjectionSync, InjectionJumper = true;
        public string TriggerInMode = "OFF", TriggerInSource = "EXTERNAL", TriggerInGlitchMode = "ONCE", TriggerInType = "EDGE", TriggerOutMode = "OFF";
        public readonly List<string> Interrupts = new List<string>();

        public SimulatedBreakerModule(string Serial) : base("QTL9001", "Simulated Breaker Module", Serial)
        {
            Signals.Add(new Signal { Name = "VBUS", CanGlitch = true, Source = 1 });
            Signals.Add(new Signal { Name = "DATA_P", CanGlitch = true, CanDrive = true, Source = 1 });
            Signals.Add(new Signal { Name = "DATA_N", CanGlitch = true, CanDrive = true, Source = 1 });
            Signals.Add(new Signal { Name = "GND", Source = 2 });
            Groups["ALL"] = new[] { "VBUS", "DATA_P", "DATA_N", "GND" };
            Groups["DATA"] = new[] { "DATA_P", "DATA_N" };
            Sources.Add(new Source { Number = 0 });
            Sources.Add(new Source { Number = 1, Timed = true });
            Sources.Add(new Source { Number = 2 });
        }

        protected override int ReadRegister(int Address) => Address == 0 ? (Plugged ? 1 : 0) : base.ReadRegister(Address);

        /// <summary>A signal, or every signal of a group</summary>
        private List<Signal> Find(string Name)
        {
            string[] Members;
            if (Groups.TryGetValue(Name, out Members)) return Signals.Where(S => Members.Contains(S.Name)).ToList();
            return Signals.Where(S => S.Name.Equals(Name, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        protected override Reply Handle(string Command, string[] Words)
        {
            string[] P = Words[0].Split(':');
            bool Query = P[P.Length - 1].EndsWith("?");
            P[P.Length - 1] = P[P.Length - 1].TrimEnd('?');
            string Arg = Words.Length > 1 ? Words[1] : null;
            if (!Query && Arg == null) return Reply.Fail(0x20, "Missing value");

            if (P.Length >= 3 && Is(P[0], "SIGnal")) return SignalCommand(Find(P[1]), P.Skip(2).ToArray(), Query, Arg);
            if (P.Length >= 3 && Is(P[0], "SOURce"))
            {
                int Number;
                Source S = int.TryParse(P[1], out Number) ? Sources.FirstOrDefault(X => X.Number == Number) : null;
                if (S == null) return Reply.Fail(0x21, "No source " + P[1]);
                return SourceCommand(S, P.Skip(2).ToArray(), Query, Words);
            }
            if (Is(P[0], "GLITch")) return GlitchCommand(P.Skip(1).ToArray(), Query, Words);
            if (P.Length == 3 && Is(P[0], "TRIGger")) return TriggerCommand(P[1], P[2], Query, Arg);

            string Path = string.Join(":", P).ToLowerInvariant();
            switch (Path)
            {
                case "run:pow":
                    if (Query) return new Reply(Plugged ? "PLUGGED" : "PULLED");
                    if (Arg != "up" && Arg != "down") return Reply.Fail(0x20, "Expected up or down");
                    if (Plugged != (Arg == "up")) Interrupts.Add("PLUG_CHANGE");
                    Plugged = Arg == "up";
                    return Reply.Ok();
                case "run:glit":
                    if (Query) return new Reply(GlitchRun);
                    if (Arg != "stop" && !Signals.Any(S => S.Glitch)) return Reply.Fail(0x40, "No signal has glitching enabled");
                    switch (Arg)
                    {
                        case "once": Interrupts.Add("GLITCH_DONE"); GlitchRun = "NONE"; break;
                        case "cyc": GlitchRun = "CYCLE"; break;
                        case "prbs": GlitchRun = "PRBS"; break;
                        case "stop": GlitchRun = "NONE"; break;
                        default: return Reply.Fail(0x20, "Invalid glitch run");
                    }
                    return Reply.Ok();
                case "run:int":
                    string List = Interrupts.Count == 0 ? "NONE" : string.Join(",", Interrupts);
                    Interrupts.Clear();
                    return new Reply(List);
                case "conf:inj:sync":
                    if (Query) return new Reply(InjectionSync ? "ON" : "OFF");
                    return OnOff(Arg, V => InjectionSync = V);
                case "conf:inj:mode":
                    return Query ? new Reply(InjectionJumper ? "ON" : "OFF") : null;
            }
            if (P[0].ToLowerInvariant() == "meas" && Arg != null && Arg.EndsWith("?")) return Measure(Path, Arg.TrimEnd('?'));
            return null;
        }

        private Reply SignalCommand(List<Signal> Targets, string[] P, bool Query, string Arg)
        {
            if (Targets.Count == 0) return Reply.Fail(0x21, "No such signal");
            if (Query && Targets.Count > 1) return Reply.Fail(0x22, "Groups cannot be queried");
            Signal First = Targets[0];
            if (P.Length == 1 && Is(P[0], "SOURce"))
            {
                if (Query) return new Reply(First.Source.ToString());
                int Number;
                if (!int.TryParse(Arg, out Number) || !Sources.Any(S => S.Number == Number)) return Reply.Fail(0x21, "No source " + Arg);
                Targets.ForEach(S => S.Source = Number);
                return Reply.Ok();
            }
            if (P.Length == 2 && Is(P[0], "GLITch") && Is(P[1], "ENAble"))
            {
                if (!Targets.Any(S => S.CanGlitch)) return Reply.Fail(0x23, "Signal cannot glitch");
                if (Query) return new Reply(First.Glitch ? "ON" : "OFF");
                return OnOff(Arg, V => Targets.Where(S => S.CanGlitch).ToList().ForEach(S => S.Glitch = V));
            }
            if (P.Length == 2 && Is(P[0], "DRIve") && (Is(P[1], "CLOsed") || Is(P[1], "OPEn")))
            {
                if (Targets.Count > 1 || !First.CanDrive) return Reply.Fail(0x23, "Signal cannot be driven");
                bool Closed = Is(P[1], "CLOsed");
                if (Query) return new Reply(Closed ? First.DriveClosed : First.DriveOpen);
                string Mode = new[] { "NONE", "HIGH", "LOW" }.FirstOrDefault(M => M.Equals(Arg, StringComparison.OrdinalIgnoreCase));
                if (Mode == null) return Reply.Fail(0x20, "Expected NONE, HIGH or LOW");
                if (Closed) First.DriveClosed = Mode; else First.DriveOpen = Mode;
                return Reply.Ok();
            }
            return null;
        }

        /// <summary>A time in µs from the module's form: a number with a unit, or a plain number of µs times DefaultScale</summary>
        private static long ParseUs(string Text, long DefaultScale)
        {
            string Lower = Text.ToLowerInvariant();
            double Nanoseconds = Lower.EndsWith("ns") ? 1 : Lower.EndsWith("us") ? 1e3 : Lower.EndsWith("ms") ? 1e6 : Lower.EndsWith("s") ? 1e9 : DefaultScale * 1e3;
            double Value;
            if (!double.TryParse(Lower.TrimEnd('n', 'u', 'm', 's'), NumberStyles.Float, CultureInfo.InvariantCulture, out Value)) return -1;
            return (long)Math.Round(Value * Nanoseconds / 1e3);
        }

        private static string TimeText(long Us, bool Milliseconds)
        {
            return Milliseconds && Us % 1000 == 0 ? Us / 1000 + "mS" : Us + "uS";
        }

        private Reply SourceCommand(Source S, string[] P, bool Query, string[] Words)
        {
            string Arg = Words.Length > 1 ? Words[1] : null;
            if (P.Length == 1 && Is(P[0], "STATE"))
                return Query ? new Reply(S.Enabled ? "ON" : "OFF") : OnOff(Arg, V => S.Enabled = V);
            if (!S.Timed) return Reply.Fail(0x24, "Source " + S.Number + " is not timed");
            if (P.Length == 1 && Is(P[0], "DELAY"))
                return Query ? new Reply(TimeText(S.DelayUs, true)) : Time(Arg, 1000, 0, 10000000, V => S.DelayUs = V);
            if (P.Length < 2 || !Is(P[0], "BOUNce")) return null;
            if (P.Length == 2 && Is(P[1], "LENgth"))
                return Query ? new Reply(TimeText(S.BounceLengthUs, true)) : Time(Arg, 1000, 0, 1000000, V => S.BounceLengthUs = V);
            if (P.Length == 2 && Is(P[1], "PERiod"))
                return Query ? new Reply(TimeText(S.BouncePeriodUs, false)) : Time(Arg, 1, 10, 1000, V => S.BouncePeriodUs = V);
            if (P.Length == 2 && Is(P[1], "DUTY"))
            {
                if (Query) return new Reply(S.Duty + "%");
                int Duty;
                if (!int.TryParse(Arg, out Duty) || Duty < 1 || Duty > 99) return Reply.Fail(0x21, "Value out of range");
                S.Duty = Duty;
                return Reply.Ok();
            }
            if (P.Length == 2 && Is(P[1], "MODE"))
            {
                if (Query) return new Reply(S.BounceMode);
                string Mode = new[] { "Simple", "User" }.FirstOrDefault(M => M.Equals(Arg, StringComparison.OrdinalIgnoreCase));
                if (Mode == null) return Reply.Fail(0x20, "Expected Simple or User");
                S.BounceMode = Mode;
                return Reply.Ok();
            }
            if (P.Length == 3 && Is(P[1], "PATtern"))
            {
                int Word = Convert.ToInt32(Arg, 16);
                if (Word < 0 || Word >= S.Pattern.Length) return Reply.Fail(0x21, "No pattern word " + Arg);
                if (Is(P[2], "READ")) return new Reply("0x" + S.Pattern[Word].ToString("X4"));
                if (!Is(P[2], "WRIte") || Words.Length < 3) return Reply.Fail(0x20, "Invalid pattern command");
                S.Pattern[Word] = Convert.ToUInt16(Words[2], 16);
                return Reply.Ok();
            }
            return null;
        }

        private Reply GlitchCommand(string[] P, bool Query, string[] Words)
        {
            string Arg = Words.Length > 1 ? Words[1] : null;
            if (P.Length == 1 && Is(P[0], "LENgth") && Query) return new Reply(GlitchSteps.ToString());
            if (P.Length == 1 && Is(P[0], "MULTiplier") && Query) return new Reply(GlitchMultiplier.Replace("ns", "nS").Replace("us", "uS"));
            if (P.Length == 1 && Is(P[0], "SETup"))
            {
                string Multiplier = Multipliers.FirstOrDefault(M => M.Equals(Arg, StringComparison.OrdinalIgnoreCase));
                int Steps;
                if (Multiplier == null || Words.Length < 3 || !int.TryParse(Words[2], out Steps) || Steps < 1 || Steps > 255) return Reply.Fail(0x21, "Invalid glitch setup");
                GlitchMultiplier = Multiplier;
                GlitchSteps = Steps;
                return Reply.Ok();
            }
            if (P.Length == 1 && Is(P[0], "CYCle"))
            {
                if (Query) return new Reply(GlitchCycles.ToString());
                int Cycles;
                if (!int.TryParse(Arg, out Cycles) || Cycles < 1 || Cycles > 1000) return Reply.Fail(0x21, "Value out of range");
                GlitchCycles = Cycles;
                return Reply.Ok();
            }
            if (P.Length == 1 && Is(P[0], "PRBS"))
            {
                if (Query) return new Reply("1:" + Prbs);
                int Ratio;
                if (!int.TryParse(Arg, out Ratio) || !new[] { 2, 4, 8, 16 }.Contains(Ratio)) return Reply.Fail(0x21, "Invalid PRBS ratio");
                Prbs = Ratio;
                return Reply.Ok();
            }
            if (P.Length == 1 && Is(P[0], "MODE"))
                return Query ? new Reply(TriggerInGlitchMode) : Choose(Arg, new[] { "ONCE", "PRBS", "CYCLE" }, V => TriggerInGlitchMode = V);
            return null;
        }

        private Reply TriggerCommand(string Direction, string Setting, bool Query, string Arg)
        {
            if (Is(Direction, "IN") && Is(Setting, "MODE"))
                return Query ? new Reply(TriggerInMode) : Choose(Arg, new[] { "POWER", "GLITCH", "OFF" }, V => TriggerInMode = V);
            if (Is(Direction, "IN") && Is(Setting, "SOURce"))
                return Query ? new Reply(TriggerInSource) : Choose(Arg, new[] { "EXTERNAL" }.Concat(HostChannels).ToArray(), V => TriggerInSource = V);
            if (Is(Direction, "IN") && Is(Setting, "TYPE"))
                return Query ? new Reply(TriggerInType) : Choose(Arg, new[] { "EDGE", "LEVEL" }, V => TriggerInType = V);
            if (Is(Direction, "OUT") && Is(Setting, "MODE"))
                return Query ? new Reply(TriggerOutMode) : Choose(Arg, new[] { "POWER", "GLITCH", "OFF" }.Concat(HostChannels).ToArray(), V => TriggerOutMode = V);
            return null;
        }

        private Reply Measure(string Path, string Name)
        {
            bool Host = Name.Equals("12V_HOST", StringComparison.OrdinalIgnoreCase);
            switch (Path)
            {
                case "meas":
                    if (Name.Equals("sense", StringComparison.OrdinalIgnoreCase)) return new Reply((Plugged ? 1650 : 0) + "mV");
                    break;
                case "meas:voltage":
                    if (Host) return new Reply((Plugged ? 12000 : 0) + "mV");
                    break;
                case "meas:current":
                    if (Host) return new Reply((Plugged ? 150 : 0) + "mA");
                    break;
                case "meas:volt:self":
                    if (Name.Equals("3v3_ref", StringComparison.OrdinalIgnoreCase)) return new Reply("3300mV");
                    break;
            }
            return Reply.Fail(0x22, "Unknown measurement: " + Name);
        }

        private static Reply Time(string Arg, long DefaultScale, long Minimum, long Maximum, Action<long> Set)
        {
            long Us = ParseUs(Arg ?? "", DefaultScale);
            if (Us < Minimum || Us > Maximum) return Reply.Fail(0x21, "Value out of range");
            Set(Us);
            return Reply.Ok();
        }
    }
}
