// STAND-IN for a Torridon mux module (the device): host and device ports switched to each other, with per-port
// signal conditioning and a connection delay, answering the mux module's commands from that state.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SimulatedModule
{
    public class SimulatedMuxModule : SimulatedDevice
    {
        public class Port
        {
            public string Name, Source = "OFF";
            public int Amplitude, Equalisation, PreEmphasis;
            public int MaxAmplitude = -1, MaxEqualisation = -1, MaxPreEmphasis = -1;     // -1: the port has no such setting
        }

        public readonly List<Port> Ports = new List<Port>();
        public readonly Dictionary<string, string[]> Groups = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        public int Delay;

        public SimulatedMuxModule(string Serial) : base("QTL9002", "Simulated Mux Module", Serial)
        {
            Ports.Add(new Port { Name = "H1", MaxAmplitude = 14, MaxEqualisation = 15, MaxPreEmphasis = 3 });
            Ports.Add(new Port { Name = "H2", MaxAmplitude = 14 });
            Ports.Add(new Port { Name = "D1", MaxEqualisation = 15 });
            Ports.Add(new Port { Name = "D2" });
            Groups["HOSTS"] = new[] { "H1", "H2" };
            Groups["DEVICES"] = new[] { "D1", "D2" };
            SetDefaults();
        }

        public void SetDefaults()
        {
            foreach (Port P in Ports)
            {
                P.Source = "OFF";
                P.Amplitude = P.Equalisation = P.PreEmphasis = 0;
            }
            Delay = 0;
        }

        private Port Find(string Name) => Ports.FirstOrDefault(P => P.Name.Equals(Name, StringComparison.OrdinalIgnoreCase));

        protected override Reply Handle(string Command, string[] Words)
        {
            string[] P = Words[0].Split(':');
            bool Query = P[P.Length - 1].EndsWith("?");
            P[P.Length - 1] = P[P.Length - 1].TrimEnd('?');
            Port A = Words.Length > 1 ? Find(Words[1]) : null, B = Words.Length > 2 ? Find(Words[2]) : null;

            if (P.Length == 2 && Is(P[0], "MUX") && (Is(P[1], "CONnect") || Is(P[1], "FORward")))
            {
                if (A == null || B == null || A == B) return Reply.Fail(0x21, "Two different ports are needed");
                if (Is(P[1], "FORward"))
                {
                    B.Source = A.Name;
                    return Reply.Ok();
                }
                foreach (Port Other in Ports.Where(X => X.Source == A.Name || X.Source == B.Name)) Other.Source = "OFF";
                A.Source = B.Name;
                B.Source = A.Name;
                return Reply.Ok();
            }
            if (P.Length == 2 && Is(P[0], "MUX") && Is(P[1], "OFF"))
            {
                string[] Members;
                if (Words.Length < 2) return Reply.Fail(0x20, "Missing port");
                if (!Groups.TryGetValue(Words[1], out Members)) Members = A == null ? new string[0] : new[] { A.Name };
                if (Members.Length == 0) return Reply.Fail(0x21, "No port " + Words[1]);
                foreach (string Name in Members) Find(Name).Source = "OFF";
                return Reply.Ok();
            }
            if (P.Length == 3 && Is(P[0], "MUX") && Is(P[2], "SOURce") && Query)
            {
                Port Of = Find(P[1]);
                return Of == null ? Reply.Fail(0x21, "No port " + P[1]) : new Reply(Of.Source);
            }
            if (P.Length == 3 && Is(P[0], "CONFig") && Is(P[1], "MUX") && Is(P[2], "DELAY"))
                return Query ? new Reply(Delay.ToString()) : Setting(Words, 10, V => Delay = V);
            if (P.Length == 4 && Is(P[0], "CONFig") && Is(P[1], "MUX"))
            {
                Port Of = Find(P[2]);
                if (Of == null) return Reply.Fail(0x21, "No port " + P[2]);
                if (Is(P[3], "AMPlitude"))
                    return Query ? new Reply(Of.Amplitude.ToString()) : Setting(Words, Of.MaxAmplitude, V => Of.Amplitude = V);
                if (Is(P[3], "EQUalisation"))
                    return Query ? new Reply(Of.Equalisation.ToString()) : Setting(Words, Of.MaxEqualisation, V => Of.Equalisation = V);
                if (Is(P[3], "PREemphasis"))
                    return Query ? new Reply(Of.PreEmphasis.ToString()) : Setting(Words, Of.MaxPreEmphasis, V => Of.PreEmphasis = V);
            }
            if (P.Length == 2 && Is(P[0], "CONFig") && Is(P[1], "DEFault") && Words.Length > 1 && Is(Words[1], "STATE"))
            {
                SetDefaults();
                return Reply.Ok();
            }
            if (Words[0].Equals("meas:volt:self", StringComparison.OrdinalIgnoreCase) && Words.Length > 1)
                return Words[1].Equals("3v3_ref?", StringComparison.OrdinalIgnoreCase) ? new Reply("3300mV") : Reply.Fail(0x22, "Unknown measurement");
            return null;
        }

        private static Reply Setting(string[] Words, int Maximum, Action<int> Set)
        {
            int Value;
            if (Maximum < 0) return Reply.Fail(0x23, "The port has no such setting");
            if (Words.Length < 2 || !int.TryParse(Words[1], out Value) || Value < 0 || Value > Maximum) return Reply.Fail(0x21, "Value out of range");
            Set(Value);
            return Reply.Ok();
        }
    }
}
