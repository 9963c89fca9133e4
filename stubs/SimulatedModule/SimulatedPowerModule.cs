// STAND-IN for a Torridon power module (the device): two rails (12V, and 5V switching to 3V3) with their
// settings, patterns, a recording and trigger settings, answering the power module's commands from that state.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SimulatedModule
{
    public class SimulatedPowerModule : SimulatedDevice
    {
        public class PatternPoint
        {
            public long TimeUs;
            public int Millivolts;
            public bool Interpolate;
        }

        public class Rail
        {
            public string Name;
            public int Level, DefaultLevel, Maximum, Limit;
            public double LoadOhms;
            public bool PullDown, Capacitance = true, PatternEnable = true, RecordVoltage = true, RecordCurrent = true;
            public long CurrentThreshold = -1, PowerThreshold = -1;      // nA, nW; -1 = OFF
            public List<PatternPoint> Pattern = new List<PatternPoint>();
            public int Temperature;
        }

        /// <summary>One recorded row: the outputs of 12V and of the 5V/3V3 rail</summary>
        public class Sample
        {
            public long TimeUs;
            public int Millivolts5, Millivolts12, Microamps5, Microamps12;
            public bool Trigger;
        }

        public const int RecordCapacity = 4096;
        public static readonly string[] Averages = { "0", "2", "4", "8", "16", "32", "64", "128", "256", "512", "1k", "2k", "4k", "8k", "16k", "32k" };

        public readonly Dictionary<string, Rail> Rails = new Dictionary<string, Rail>();
        public string Fixture = "LEGACY";       // LEGACY (5V cable), NONE (no cable), OVERRIDE (mode chosen by the user)
        public string Mode = "5V";
        public bool Power;
        public string PowerTriggerMode, Average, RecordTriggerMode, RecordTriggerType, TriggerOutMode, PatternTriggerType;
        public bool PatternExternalTrigger, Recording;
        public int PreTrigger, PatternRepeats;
        public double RecordLimit;
        public readonly List<string> Faults = new List<string>();
        public readonly List<Sample> Samples = new List<Sample>();

        private readonly Stopwatch mClock = Stopwatch.StartNew();
        private long mPatternStart, mPatternEnd, mRecordStart;     // µs on mClock; pattern end -1 = runs until stopped
        private bool mPatternRunning, mPatternCompleted, mFixtureChanged;

        public SimulatedPowerModule(string Serial) : base("QTL9003", "Simulated Power Module", Serial)
        {
            AddRail("12v", 12000, 14000, 60);
            AddRail("5v", 5000, 6000, 25);
            AddRail("3v3", 3300, 4000, 16.5);
            SetDefaults();
        }

        private void AddRail(string Name, int Nominal, int Maximum, double LoadOhms)
        {
            Rails[Name] = new Rail { Name = Name, DefaultLevel = Nominal, Maximum = Maximum, LoadOhms = LoadOhms };
        }

        /// <summary>The state after "conf:def state"</summary>
        public void SetDefaults()
        {
            foreach (Rail R in Rails.Values)
            {
                R.Level = R.DefaultLevel;
                R.Limit = R.Maximum;
                R.PullDown = false;
                R.Capacitance = R.PatternEnable = R.RecordVoltage = R.RecordCurrent = true;
                R.CurrentThreshold = R.PowerThreshold = -1;
                R.Pattern.Clear();
            }
            Power = false;
            PowerTriggerMode = "MANUAL";
            Average = "16";
            RecordTriggerMode = "MANUAL";
            RecordTriggerType = PatternTriggerType = "EDGE";
            TriggerOutMode = "PATTERN";
            PatternExternalTrigger = Recording = mPatternRunning = false;
            PreTrigger = 0;
            PatternRepeats = 1;
            RecordLimit = 100;
            Samples.Clear();
        }

        private long Now => mClock.ElapsedTicks * 1000000 / Stopwatch.Frequency;

        /// <summary>The rail that 5V/3V3 commands reach in the present mode</summary>
        public Rail LowRail => Rails[Mode == "3V3" ? "3v3" : "5v"];

        private int IntervalUs => 4 * Math.Max(1, int.Parse(Average.TrimEnd('k')) * (Average.EndsWith("k") ? 1024 : 1));

        // ---------------- outputs ----------------

        private void Update()
        {
            if (mPatternRunning && mPatternEnd >= 0 && Now >= mPatternEnd)
                FinishPattern(mPatternEnd);
        }

        private long PatternLength => Rails.Values.Where(R => R.PatternEnable && R.Pattern.Count > 0).Select(R => R.Pattern.Last().TimeUs).DefaultIfEmpty(0).Max();

        private static int PatternValue(Rail R, long TimeUs)
        {
            PatternPoint Before = R.Pattern.LastOrDefault(P => P.TimeUs <= TimeUs) ?? R.Pattern[0];
            PatternPoint After = R.Pattern.FirstOrDefault(P => P.TimeUs > TimeUs);
            if (After == null || !After.Interpolate) return Before.Millivolts;
            return (int)(Before.Millivolts + (After.Millivolts - Before.Millivolts) * (TimeUs - Before.TimeUs) / (double)(After.TimeUs - Before.TimeUs));
        }

        /// <summary>The level a rail is driven to now: its pattern while one runs, else its DC level</summary>
        public int LevelNow(Rail R)
        {
            Update();
            if (mPatternRunning && R.PatternEnable && R.Pattern.Count > 0)
            {
                long Length = Math.Max(1, PatternLength);
                return PatternValue(R, (Now - mPatternStart) % Length);
            }
            return R.Level;
        }

        private void FinishPattern(long At)
        {
            long Length = Math.Max(1, PatternLength);
            long Elapsed = At - mPatternStart;
            foreach (Rail R in Rails.Values.Where(R => R.PatternEnable && R.Pattern.Count > 0))
                R.Level = At == mPatternEnd ? R.Pattern.Last().Millivolts : PatternValue(R, Elapsed % Length);
            mPatternRunning = false;
            mPatternCompleted = true;
        }

        public int OutputMillivolts(Rail R) => Power && (R == LowRail || R.Name == "12v") ? LevelNow(R) : 0;

        public int OutputMicroamps(Rail R) => (int)Math.Round(OutputMillivolts(R) / R.LoadOhms * 1000);

        // ---------------- commands ----------------

        protected override Reply Handle(string Command, string[] Words)
        {
            string Path = Words[0].ToLowerInvariant();
            string Arg = Words.Length > 1 ? Words[1] : null;
            string[] Part = Path.Split(':');
            Rail R;
            Update();

            switch (Path)
            {
                case "meas:out?":
                    return new Reply(OutputLine(LowRail, "voltage"), OutputLine(LowRail, "current"), OutputLine(Rails["12v"], "voltage"), OutputLine(Rails["12v"], "current"));
                case "conf:out:mode?":
                    return new Reply(Fixture == "NONE" ? "DISABLED" : Mode);
                case "conf:out:mode":
                    if (Arg != "5V" && Arg != "3V3") return Reply.Fail(0x21, "Invalid output mode");
                    Mode = Arg.ToUpperInvariant();
                    SetFixture("OVERRIDE");
                    return Reply.Ok();
                case "conf:fix?":
                    return new Reply(Fixture);
                case "run:pow?":
                    return new Reply(Power ? "ON" : "OFF");
                case "run:pow":
                    return PowerUpDown(Arg);
                case "conf:run:trig:mode?":
                    return new Reply(PowerTriggerMode);
                case "conf:run:trig:mode":
                    return Choose(Arg, new[] { "MANUAL", "EXTERNAL" }, V => PowerTriggerMode = V);
                case "*tst?":
                    return Faults.Count == 0 ? new Reply("OK") : new Reply(new[] { "FAIL" }.Concat(Faults).ToArray());
                case "conf:fault?":
                    return Faults.Count == 0 ? new Reply("OK") : new Reply(Faults.ToArray());
                case "conf:fault":
                    if (Arg != "reset") return null;
                    Faults.Clear();
                    return Reply.Ok();
                case "conf:def":
                    if (Arg != "state") return null;
                    SetDefaults();
                    return Reply.Ok();
                case "run:int?":
                    return new Reply(Interrupts());
                case "run:pat?":
                    return new Reply(mPatternRunning ? "RUNNING" : "STOPPED");
                case "run:pat":
                    return RunPattern(Arg);
                case "pat:rep?":
                    return new Reply(PatternRepeats.ToString());
                case "pat:rep":
                    return Number(Arg, -1, 65535, V => PatternRepeats = V);
                case "pat:trig:ext?":
                    return new Reply(PatternExternalTrigger ? "ON" : "OFF");
                case "pat:trig:ext":
                    return OnOff(Arg, V => PatternExternalTrigger = V);
                case "pat:trig:ext:type?":
                    return new Reply(PatternTriggerType);
                case "pat:trig:ext:type":
                    return Choose(Arg, new[] { "EDGE", "LEVEL" }, V => PatternTriggerType = V);
                case "rec:ave?":
                    return new Reply(Average + " (" + IntervalUs + "uS)");
                case "rec:ave":
                    return Choose(Arg, Averages, V => Average = V);
                case "rec:trig:mode?":
                    return new Reply(RecordTriggerMode);
                case "rec:trig:mode":
                    return Choose(Arg, new[] { "PATTERN", "POWER", "MANUAL", "EXTERNAL", "THRESHOLD" }, V => RecordTriggerMode = V);
                case "rec:trig:type?":
                    return new Reply(RecordTriggerType);
                case "rec:trig:type":
                    return Choose(Arg, new[] { "EDGE", "LEVEL" }, V => RecordTriggerType = V);
                case "rec:trig:pre?":
                    return new Reply(PreTrigger + "%");
                case "rec:trig:pre":
                    return Number(Arg, 0, 100, V => PreTrigger = V);
                case "rec:lim:per?":
                    return new Reply(Number(RecordLimit) + "%");
                case "rec:lim:per":
                    double Limit;
                    if (!double.TryParse(Arg, NumberStyles.Float, CultureInfo.InvariantCulture, out Limit) || Limit <= 0 || Limit > 100)
                        return Reply.Fail(0x21, "Value out of range");
                    RecordLimit = Limit;
                    return Reply.Ok();
                case "rec?":
                    return new Reply(Recording ? "ON" : "OFF");
                case "rec":
                    return Record(Arg);
                case "rec:dump":
                    return Dump(Words);
                case "trig:out:mode?":
                    return new Reply(TriggerOutMode);
                case "trig:out:mode":
                    return Choose(Arg, new[] { "PATTERN", "RECORD", "THRESHOLD" }, V => TriggerOutMode = V);
            }

            // meas:<type> <name>?
            if (Part[0] == "meas" && Arg != null && Arg.EndsWith("?"))
                return Measure(Path, Arg.TrimEnd('?').ToLowerInvariant());

            // sig:<rail>:..., conf:out:<rail>:..., conf:out:lim:<rail>:volt, trig:out:thr:<rail>:<type>, rec:<rail>:<channel>:ena
            if (Part.Length >= 3 && Part[0] == "sig" && Rails.TryGetValue(Part[1], out R))
                return Signal(R, string.Join(":", Part.Skip(2)), Words);
            if (Part.Length == 4 && Part[0] == "conf" && Part[1] == "out" && Rails.TryGetValue(Part[2], out R))
            {
                if (Part[3] == "pull?") return new Reply(R.PullDown ? "ON" : "OFF");
                if (Part[3] == "pull") return OnOff(Arg, V => R.PullDown = V);
                if (Part[3] == "cap?") return new Reply(R.Capacitance ? "ON" : "OFF");
                if (Part[3] == "cap") return OnOff(Arg, V => R.Capacitance = V);
            }
            if (Part.Length == 5 && Path.StartsWith("conf:out:lim:") && Rails.TryGetValue(Part[3], out R))
            {
                if (Part[4] == "volt?") return new Reply(R.Limit + " mV");
                if (Part[4] == "volt") return Number(Arg, 0, R.Maximum, V => R.Limit = V);
            }
            if (Part.Length == 5 && Path.StartsWith("trig:out:thr:") && Rails.TryGetValue(Part[3], out R))
                return Threshold(R, Part[4], Words);
            if (Part.Length == 4 && Part[0] == "rec" && Rails.TryGetValue(Part[1], out R) && (Part[3] == "ena?" || Part[3] == "ena"))
            {
                bool Voltage = Part[2] == "voltage";
                if (!Voltage && Part[2] != "current") return null;
                if (Part[3] == "ena?") return new Reply((Voltage ? R.RecordVoltage : R.RecordCurrent) ? "ON" : "OFF");
                return OnOff(Arg, V => { if (Voltage) R.RecordVoltage = V; else R.RecordCurrent = V; });
            }
            return null;
        }

        private string OutputLine(Rail R, string Kind)
        {
            return Kind == "voltage" ? R.Name + " voltage: " + OutputMillivolts(R) + "mV" : R.Name + " current: " + (OutputMicroamps(R) / 1000.0).ToString("0.000", CultureInfo.InvariantCulture) + "mA";
        }

        private Reply Measure(string Path, string Name)
        {
            Rail R;
            Rails.TryGetValue(Name, out R);
            switch (Path)
            {
                case "meas:volt:self":
                    return Name == "3v3_ref" ? new Reply("3300 mV") : Reply.Fail(0x22, "Unknown measurement: " + Name);
                case "meas:temp":
                    if (Name == "unit") return new Reply((30 + Rails.Values.Sum(P => OutputMillivolts(P) * (long)OutputMicroamps(P)) / 1000000000) + "C");
                    if (R != null) return new Reply((32 + OutputMillivolts(R) * (long)OutputMicroamps(R) / 500000000) + "C");
                    break;
                case "meas:volt":
                    if (R != null) return new Reply(OutputMillivolts(R) + " mV");
                    break;
                case "meas:cur":
                    if (R != null) return new Reply(OutputMicroamps(R) / 1000 + " mA");
                    break;
                case "meas:pow":
                    if (R != null) return new Reply(OutputMillivolts(R) * (long)OutputMicroamps(R) / 1000000 + " mW");
                    break;
            }
            return Reply.Fail(0x22, "Unknown measurement: " + Name);
        }

        private Reply Signal(Rail R, string Rest, string[] Words)
        {
            string Arg = Words.Length > 1 ? Words[1] : null;
            switch (Rest)
            {
                case "volt?":
                    return new Reply(LevelNow(R) + " mV");
                case "volt":
                    int Level;
                    if (!int.TryParse(Arg, out Level) || Level < 0 || Level > R.Maximum) return Reply.Fail(0x21, "Value out of range");
                    if (Level > R.Limit) return Reply.Fail(0x23, "Level above the output voltage limit of " + R.Name);
                    R.Level = Level;
                    return Reply.Ok();
                case "pat:ena?":
                    return new Reply(R.PatternEnable ? "ON" : "OFF");
                case "pat:ena":
                    return OnOff(Arg, V => R.PatternEnable = V);
                case "pat:dump?":
                    if (R.Pattern.Count == 0) return new Reply("No points");
                    return new Reply(new[] { "Index, Time, Voltage, Interpolate" }.Concat(R.Pattern.Select((P, i) =>
                        i + ", " + TimeText(P.TimeUs) + ", " + P.Millivolts + "mV, " + P.Interpolate)).ToArray());
                case "pat":
                    if (Arg == "cle")
                    {
                        R.Pattern.Clear();
                        return Reply.Ok();
                    }
                    if (Arg == "add" && Words.Length >= 4) return AddPoint(R, Words);
                    return Reply.Fail(0x20, "Invalid pattern command");
                case "pat:del":
                    int Index;
                    if (!int.TryParse(Arg, out Index) || Index < 0 || Index >= R.Pattern.Count) return Reply.Fail(0x21, "No pattern point " + Arg);
                    R.Pattern.RemoveAt(Index);
                    return Reply.Ok();
            }
            return null;
        }

        private static string TimeText(long Us)
        {
            if (Us % 1000000 == 0) return Us / 1000000 + "S";
            if (Us % 1000 == 0) return Us / 1000 + "mS";
            return Us + "uS";
        }

        private Reply AddPoint(Rail R, string[] Words)
        {
            string Time = Words[2].ToLowerInvariant();
            long Scale = Time.EndsWith("us") ? 1 : Time.EndsWith("ms") ? 1000 : Time.EndsWith("s") ? 1000000 : 0;
            long Value;
            int Millivolts;
            if (Scale == 0 || !long.TryParse(Time.TrimEnd('s', 'u', 'm'), out Value) || !int.TryParse(Words[3], out Millivolts))
                return Reply.Fail(0x20, "Invalid pattern point");
            if (Millivolts < 0 || Millivolts > R.Maximum) return Reply.Fail(0x21, "Value out of range");
            PatternPoint Point = new PatternPoint { TimeUs = Value * Scale, Millivolts = Millivolts, Interpolate = Words.Length > 4 && Words[4] == "i" };
            R.Pattern.RemoveAll(P => P.TimeUs == Point.TimeUs);
            if (R.Pattern.Count >= 256) return Reply.Fail(0x32, "Pattern is full");
            R.Pattern.Add(Point);
            R.Pattern.Sort((A, B) => A.TimeUs.CompareTo(B.TimeUs));
            return Reply.Ok();
        }

        private Reply PowerUpDown(string Arg)
        {
            if (Arg == "down")
            {
                Power = false;
                return Reply.Ok();
            }
            if (Arg != "up") return Reply.Fail(0x20, "Invalid power command");
            if (Fixture == "NONE") return Reply.Fail(0x60, "No cable detected, select the output mode");
            foreach (Rail R in new[] { Rails["12v"], LowRail })
            {
                if (R.Level > R.Limit)
                {
                    Faults.Add(R.Name + " output above its voltage limit");
                    Power = false;
                    return Reply.Fail(0x61, "Output protection tripped on " + R.Name);
                }
            }
            Power = true;
            return Reply.Ok();
        }

        public void SetFixture(string NewFixture)
        {
            mFixtureChanged |= NewFixture != Fixture;
            Fixture = NewFixture;
        }

        private Reply RunPattern(string Arg)
        {
            if (Arg == "stop" || Arg == "end")
            {
                if (mPatternRunning)
                {
                    long Length = Math.Max(1, PatternLength);
                    if (Arg == "stop") FinishPattern(Now);
                    else mPatternEnd = mPatternStart + ((Now - mPatternStart) / Length + 1) * Length;
                }
                return Reply.Ok();
            }
            int Count = Arg == "cycle" ? -1 : 0;
            if (Count == 0 && (!int.TryParse(Arg, out Count) || Count < 1)) return Reply.Fail(0x20, "Invalid pattern run count");
            if (!Rails.Values.Any(R => R.PatternEnable && R.Pattern.Count > 0)) return Reply.Fail(0x31, "No pattern to run");
            if (Fixture == "NONE") return Reply.Fail(0x60, "No cable detected, select the output mode");
            Power = true;
            mPatternRunning = true;
            mPatternStart = Now;
            mPatternEnd = Count < 0 ? -1 : mPatternStart + Count * PatternLength;
            Update();
            return Reply.Ok();
        }

        protected override int ReadRegister(int Address)
        {
            Update();
            return Address == 0 ? (mPatternRunning ? 0x0100 : 0) | (Power ? 0x0001 : 0) : base.ReadRegister(Address);
        }

        private string Interrupts()
        {
            List<string> Flags = new List<string>();
            if (mPatternCompleted) Flags.Add("COMPLETE");
            if (mFixtureChanged) Flags.Add("FIX_CHANGE");
            mPatternCompleted = mFixtureChanged = false;
            Flags.Add(Recording ? "M_TRIG" : Samples.Count > 0 ? "M_DONE" : "M_WAIT");
            // the memory fills while recording; a stopped recording is complete
            Flags.Add(Recording ? ((Now - mRecordStart) / IntervalUs >= Capacity ? "R_FULL" : "R_PART") : Samples.Count > 0 ? "R_FULL" : "R_EMPTY");
            return string.Join(" ", Flags);
        }

        // ---------------- recording ----------------

        private int Capacity => (int)(RecordCapacity * RecordLimit / 100);

        private Reply Record(string Arg)
        {
            if (Arg == "run")
            {
                Samples.Clear();
                Recording = true;
                mRecordStart = Now;
                return Reply.Ok();
            }
            if (Arg != "stop") return Reply.Fail(0x20, "Invalid record command");
            if (Recording)
            {
                Recording = false;
                int Interval = IntervalUs;
                int Count = (int)Math.Max(3, Math.Min(Capacity, (Now - mRecordStart) / Interval));
                Rail Low = LowRail, High = Rails["12v"];
                for (int k = 0; k < Count; k++)
                {
                    int Ripple = (k % 8) * 125;
                    Samples.Add(new Sample
                    {
                        TimeUs = (long)k * Interval,
                        Millivolts5 = OutputMillivolts(Low),
                        Millivolts12 = OutputMillivolts(High),
                        Microamps5 = Power ? OutputMicroamps(Low) + Ripple : 0,
                        Microamps12 = Power ? OutputMicroamps(High) + Ripple : 0,
                        Trigger = k == Count * PreTrigger / 100
                    });
                }
            }
            return Reply.Ok();
        }

        /// <summary>
        ///     "rec:dump ALL bin" / "rec:dump [from] [to] bin": the recording in dump layout 2. Header: record type,
        ///     channel mask (5V V 0x08, 5V I 0x04, 12V V 0x02, 12V I 0x01), row interval in µs (UInt32 LE). Then one
        ///     stripe a row, a word (UInt16 LE) a voltage (bit 15 valid, bit 14 trigger, mV) and two a current (µA,
        ///     bits 23-12 in the first with the valid and trigger bits, bits 11-0 in the second); the module reads
        ///     two rows ahead of the data, then ends with a zero word.
        /// </summary>
        private Reply Dump(string[] Words)
        {
            if (Words[Words.Length - 1].ToLowerInvariant() != "bin") return Reply.Fail(0x20, "Only binary dumps are supported");
            long From = 0, To = long.MaxValue;
            if (Words.Length == 4)
            {
                From = TimeToUs(Words[1]);
                To = TimeToUs(Words[2]);
                if (From < 0 || To < 0) return Reply.Fail(0x20, "Invalid dump range");
            }
            Rail Low = LowRail, High = Rails["12v"];
            int Mask = (Low.RecordVoltage ? 0x08 : 0) | (Low.RecordCurrent ? 0x04 : 0) | (High.RecordVoltage ? 0x02 : 0) | (High.RecordCurrent ? 0x01 : 0);
            if (Mask == 0) return Reply.Fail(0x33, "No channels recorded");

            List<Sample> Rows = Samples.Where(S => S.TimeUs >= From && S.TimeUs <= To).ToList();
            if (Rows.Count == 0) return Reply.Fail(0x34, "No recorded data");
            Rows.Add(Rows.Last());
            Rows.Add(Rows.Last());

            MemoryStream Data = new MemoryStream();
            BinaryWriter Out = new BinaryWriter(Data);
            Out.Write((byte)1);
            Out.Write((byte)Mask);
            Out.Write((uint)IntervalUs);
            foreach (Sample S in Rows)
            {
                int Flags = 0x8000 | (S.Trigger ? 0x4000 : 0);
                if ((Mask & 0x08) != 0) Out.Write((ushort)(Flags | S.Millivolts5));
                if ((Mask & 0x04) != 0) { Out.Write((ushort)(Flags | (S.Microamps5 >> 12))); Out.Write((ushort)(S.Microamps5 & 0xFFF)); }
                if ((Mask & 0x02) != 0) Out.Write((ushort)(Flags | S.Millivolts12));
                if ((Mask & 0x01) != 0) { Out.Write((ushort)(Flags | (S.Microamps12 >> 12))); Out.Write((ushort)(S.Microamps12 & 0xFFF)); }
            }
            Out.Write((ushort)0);
            return new Reply { Binary = Data.ToArray() };
        }

        private static long TimeToUs(string Text)
        {
            Text = Text.ToLowerInvariant();
            long Value;
            long Scale = Text.EndsWith("us") ? 1 : Text.EndsWith("ms") ? 1000 : Text.EndsWith("s") ? 1000000 : 0;
            return Scale > 0 && long.TryParse(Text.TrimEnd('s', 'u', 'm'), out Value) ? Value * Scale : -1;
        }

        // ---------------- trigger-out thresholds ----------------

        private Reply Threshold(Rail R, string Kind, string[] Words)
        {
            bool Current = Kind.StartsWith("current");
            if (!Current && !Kind.StartsWith("power")) return null;
            if (Kind.EndsWith("?"))
            {
                long Nano = Current ? R.CurrentThreshold : R.PowerThreshold;
                if (Nano < 0) return new Reply("OFF");
                string Unit = Current ? (Nano % 1000000 == 0 ? "mA" : "uA") : (Nano % 1000000 == 0 ? "mW" : Nano % 1000 == 0 ? "uW" : "nW");
                double Scale = Unit[0] == 'm' ? 1e6 : Unit[0] == 'u' ? 1e3 : 1;
                return new Reply((Nano / Scale).ToString(CultureInfo.InvariantCulture) + Unit);
            }
            if (Words.Length < 2) return Reply.Fail(0x20, "Missing threshold");
            long Set;
            if (Words[1].ToUpperInvariant() == "OFF") Set = -1;
            else
            {
                long Value;
                string Unit = Words.Length > 2 ? Words[2].ToLowerInvariant() : (Current ? "ma" : "mw");
                long Scale = Unit[0] == 'm' ? 1000000 : Unit[0] == 'u' ? 1000 : Unit[0] == 'n' && !Current ? 1 : 0;
                if (!long.TryParse(Words[1], out Value) || Scale == 0 || Unit[1] != (Current ? 'a' : 'w')) return Reply.Fail(0x20, "Invalid threshold");
                Set = Value * Scale;
                long Maximum = Current ? 5000L * 1000000 : 5000L * R.Maximum * 1000;
                if (Set < 0 || Set > Maximum) return Reply.Fail(0x21, "Value out of range");
            }
            if (Current) R.CurrentThreshold = Set; else R.PowerThreshold = Set;
            return Reply.Ok();
        }

        // ---------------- replies ----------------

        private static Reply Number(string Arg, int Minimum, int Maximum, Action<int> Set)
        {
            int Value;
            if (!int.TryParse(Arg, out Value) || Value < Minimum || Value > Maximum) return Reply.Fail(0x21, "Value out of range");
            Set(Value);
            return Reply.Ok();
        }
    }
}
