using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Renmeza.Torridon.Helpers
{
    /// <summary>
    ///     Time units; None is a plain number of seconds
    /// </summary>
    public enum TimeUnit
    {
        /// <summary>
        /// None has no case in Nanoseconds, so it takes the default scale and counts as seconds,
        /// the same as SEC.
        /// </summary>
        None,
        nS,
        uS,
        mS,
        SEC,
        /// <summary>
        /// Aliases share the numeric value of mS and uS, so they convert, compare and print exactly
        /// as those members do.
        /// </summary>
        ms = mS,
        MicroSeconds = uS
    }

    /// <summary>
    ///     A time: a number and its unit, written as the modules write it ("25mS", "10uS", "50nS")
    /// </summary>
    public class TimeValue : ICloneable
    {
        private readonly double mValue;
        private readonly TimeUnit mUnit;

        public TimeValue(double Value, TimeUnit Unit)
        {
            mValue = Value;
            mUnit = Unit;
        }

        /// <summary>Unit as the config files and modules spell it: ns, us, ms or s, in any case</summary>
        public TimeValue(double Value, string Unit) : this(Value, ParseUnit(Unit))
        {
        }

        public double TimeVal => mValue;

        public TimeUnit TimeUnit => mUnit;

        /// <summary>
        /// Indexed by the enum's numeric value, so the order must follow the declaration: None (0)
        /// and SEC (4) both print "S".
        /// </summary>
        private static readonly string[] UnitText = { "S", "nS", "uS", "mS", "S" };

        /// <summary>
        /// Nanoseconds per unit. The default branch covers SEC and None.
        /// </summary>
        private static double Nanoseconds(TimeUnit Unit)
        {
            switch (Unit)
            {
                case TimeUnit.nS: return 1;
                case TimeUnit.uS: return 1e3;
                case TimeUnit.mS: return 1e6;
                default: return 1e9;
            }
        }

        private static TimeUnit ParseUnit(string Unit)
        {
            // Case and surrounding whitespace are ignored, so "MS" means milliseconds. A null unit
            // throws NullReferenceException here, not FormatException.
            switch (Unit.Trim().ToLowerInvariant())
            {
                case "ns": return TimeUnit.nS;
                case "us":
                case "µs": return TimeUnit.uS;
                case "ms": return TimeUnit.mS;
                case "s":
                case "sec": return TimeUnit.SEC;
            }
            // StringToTime relies on this exception type to turn an unknown unit into a false
            // result.
            throw new FormatException("Unknown time unit: " + Unit);
        }

        /// <summary>The time expressed in a unit</summary>
        public double ToPreciseTime(TimeUnit Unit)
        {
            // Converts through nanoseconds. For example, 25 mS in uS is 25 * 1e6 / 1e3 = 25000.
            return mValue * Nanoseconds(mUnit) / Nanoseconds(Unit);
        }

        public double ToPreciseTime(string Unit)
        {
            return ToPreciseTime(ParseUnit(Unit));
        }

        /// <summary>The time as a whole number of a unit</summary>
        public long ToLongTime(TimeUnit Unit)
        {
            // Math.Round rounds halves to even by default, so 2.5 gives 2 and 3.5 gives 4.
            return (long)Math.Round(ToPreciseTime(Unit));
        }

        /// <summary>
        ///     The time in the largest unit that keeps it a whole number, e.g. "25mS" for 25000 uS
        /// </summary>
        public string ToMinString(bool WithUnit)
        {
            // Tried from largest to smallest; the first unit giving a whole number wins. 25000 uS
            // is 0.025 in SEC, which is not whole, and 25 in mS, giving "25mS". A time with
            // fractional nanoseconds falls through to nS and keeps its decimals, e.g. "0.5nS".
            TimeUnit[] Units = { TimeUnit.SEC, TimeUnit.mS, TimeUnit.uS, TimeUnit.nS };
            TimeUnit Best = TimeUnit.nS;
            foreach (TimeUnit Unit in Units)
            {
                double Value = ToPreciseTime(Unit);
                // The tolerance absorbs floating error from the scale division, so 0.1 SEC still
                // counts as a whole 100 mS.
                if (Math.Abs(Value - Math.Round(Value)) < 1e-9)
                {
                    Best = Unit;
                    break;
                }
            }
            // Invariant culture keeps "." as the decimal separator whatever the machine's locale.
            string Number = ToPreciseTime(Best).ToString(CultureInfo.InvariantCulture);
            return WithUnit ? Number + UnitText[(int)Best] : Number;
        }

        /// <summary>
        ///     Reads a time written as a number and a unit ("25mS", "0ms", "10 uS"); false when it is not one
        /// </summary>
        public static bool StringToTime(string Text, out TimeValue Time)
        {
            Time = null;
            // Null is matched as an empty string, which fails. The number needs a digit after any
            // decimal point ("5." fails, ".5" passes) and has no exponent form. The unit is
            // letters or µ, with optional spaces around.
            Match Parts = Regex.Match(Text ?? "", @"^\s*([-+]?[0-9]*\.?[0-9]+)\s*([A-Za-zµ]+)\s*$");
            if (!Parts.Success) return false;
            try
            {
                // The number group always parses after the match; the FormatException caught here
                // comes from an unknown unit such as "kS".
                Time = new TimeValue(Double.Parse(Parts.Groups[1].Value, CultureInfo.InvariantCulture), Parts.Groups[2].Value);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public object Clone()
        {
            return new TimeValue(mValue, mUnit);
        }

        public static bool operator ==(TimeValue A, TimeValue B)
        {
            if (ReferenceEquals(A, B)) return true;
            if ((object)A == null || (object)B == null) return false;
            // Compared in nanoseconds within 1e-6 ns, so 1 mS equals 1000 uS. Two nulls are equal
            // through ReferenceEquals above.
            return Math.Abs(A.ToPreciseTime(TimeUnit.nS) - B.ToPreciseTime(TimeUnit.nS)) < 1e-6;
        }

        public static bool operator !=(TimeValue A, TimeValue B)
        {
            return !(A == B);
        }

        public override bool Equals(object obj)
        {
            // A non-TimeValue becomes null, and since this is never null the result is false.
            return this == obj as TimeValue;
        }

        public override int GetHashCode()
        {
            // Rounded to whole nanoseconds so that equal times written in different units hash
            // alike.
            return Math.Round(ToPreciseTime(TimeUnit.nS)).GetHashCode();
        }

        public override string ToString()
        {
            return ToMinString(true);
        }
    }
}
