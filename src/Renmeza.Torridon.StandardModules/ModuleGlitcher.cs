using System;
using System.Collections.Generic;

using Renmeza.Torridon.Helpers;

namespace Renmeza.Torridon.StandardModules {
    /// <summary>
    /// Glitching Functionality Container. Should only instantiate this class via a factory method inside the Module.
    /// </summary>
    public class ModuleGlitcher {

        internal bool mSignalGlitchAvail;
        internal int mSignalGlitchVersion;
        internal long mGlitchLength;
        internal long mGlitchCycleLength;
        internal ModuleRangeParam mGlitchLengthLimits;
        internal List<String> mGlitchMultiplierSettings;
        internal int mGlitchCycle;
        internal ModuleRangeParam mGlitchCycleLimits;
        internal string mGlitchPrbs;
        internal List<String> mGlitchPrbsSettings;
        /// <summary>
        /// Not set in the constructor, so it starts at None, the first member.
        /// </summary>
        internal Device_GlitchSequence mGlitchSequenceState;

        internal ModuleGlitcher() {
            mSignalGlitchAvail = false;
            mSignalGlitchVersion = 0;
            mGlitchLength = 0;
            mGlitchCycleLength = 0;
            mGlitchLengthLimits = null;
            mGlitchMultiplierSettings = null;
            mGlitchCycle = 0;
            mGlitchCycleLimits = null;
            mGlitchPrbs = null;
            mGlitchPrbsSettings = null;
        }

        /// <summary>
        /// Checks Time against one overall span: the smallest min and the largest max of every
        /// range times every multiplier. Gaps between ranges are not rejected. With multipliers of
        /// 1 ns and 10 ns and a range of 1 to 100, any value from 1 to 1000 passes. Both lists must
        /// be non-null.
        /// </summary>
        internal bool IsLengthInRange(long Time) {
            const long MAXMAXINT = 0x7FFFFFFF;
            const long MINMININT = -0x80000000;
            // Start inverted so the first product sets both bounds. With no multipliers or ranges
            // they stay inverted and every Time fails.
            long tmpmax = MINMININT;
            long tmpmin = MAXMAXINT;

            foreach (String str in mGlitchMultiplierSettings) {
                TimeValue.StringToTime(str, out TimeValue mult);
                // Multipliers are taken in TimeUnit.nS, so Time must use the same unit.
                long multVal = mult.ToLongTime(TimeUnit.nS);
                foreach (ModuleRangeItem item in mGlitchLengthLimits.mRanges) {
                    long tmpcal = multVal * item.mMaxValue;
                    if (tmpcal > tmpmax) tmpmax = tmpcal;
                    tmpcal = multVal * item.mMinValue;
                    if (tmpcal < tmpmin) tmpmin = tmpcal;
                }
            }
            if (Time >= tmpmin && Time <= tmpmax) return true;
            else return false;
        }

        /// <summary>
        /// Finds closest valid time value that can be programmed into the module.
        /// Returns out multipliers string and the number to enter, and returns the real time configured.
        /// </summary>
        /// <param name="Time">Time length required.</param>
        /// <param name="MultString">Out: Multiplier string to enter.</param>
        /// <param name="StepPart">Out: number to enter.</param>
        /// <returns>Actual setting after MultString and StepPart entered.</returns>
        public long GetClosestLengthValue(long Time, out string MultString, out int StepPart) {
            long closestDiff = long.MaxValue;
            long closestMul = 0;
            long closestBase = 0;
            string closestMulString = "";

            foreach (String str in mGlitchMultiplierSettings) {
                TimeValue.StringToTime(str, out TimeValue mult);
                long multVal = mult.ToLongTime(TimeUnit.nS);
                // Rounds to the nearest step count for positive values. Time 1234 with a 10 ns
                // multiplier gives 123.4 + 0.5, truncated to 123, then snapped by GetClosestValue.
                // If 1234 is an allowed step, a 1 ns multiplier gives a difference of 0 and wins.
                long wouldBe = (long)((double)Time / (double)multVal + 0.5);
                long closest = mGlitchLengthLimits.GetClosestValue(wouldBe);
                long closestDiffTemp = Math.Abs((closest * multVal) - Time);
                // Strict less-than keeps the earlier multiplier on a tie.
                if (closestDiffTemp < closestDiff) {
                    closestDiff = closestDiffTemp;
                    closestMul = multVal;
                    closestBase = closest;
                    closestMulString = str;
                }
            }
            MultString = closestMulString;
            StepPart = (int)closestBase;
            // With no multipliers this returns 0, MultString is empty and StepPart is 0.
            return closestBase * closestMul;
        }

        /// <summary>
        /// Current Glitch cycle value on the module.
        /// </summary>
        public int GlitchCycle { get { return mGlitchCycle; } }
        /// <summary>
        /// Limits for the valid range of glitch cycles
        /// </summary>
        public ModuleRangeParam GlitchCycleLimits { get { return mGlitchCycleLimits; } }
        /// <summary>
        /// Current Glitch length.
        /// </summary>
        public long GlitchLength { get { return mGlitchLength; } }
        /// <summary>
        /// Current Glitch cycle length.
        /// </summary>
        public long GlitchCycleLength { get { return mGlitchCycleLength; } }
        /// <summary>
        /// Limits for the valid range of glitch lengths
        /// </summary>
        public ModuleRangeParam GlitchLengthLimits { get { return mGlitchLengthLimits; } }
        /// <summary>
        /// Whether Signal Glitches are available on this module.
        /// </summary>
        public bool SignalGlitchAvail { get { return mSignalGlitchAvail; } }
        /// <summary>
        /// Which type of Signal Glitch is available. Will return 0 if there is no signal glitch available.
        /// </summary>
        public int SignalGlitchVersion { get { return mSignalGlitchVersion; } }

        /// <summary>
        /// The current glitch sequence state
        /// </summary>
        public Device_GlitchSequence GlitchSequenceState {  get { return mGlitchSequenceState; } }
        
    }
}
