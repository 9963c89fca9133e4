using System;
using System.Collections.Generic;

namespace Renmeza.Torridon.StandardModules {
    /// <summary>
    /// Details of module parameters that can be set to some number of fixed values including
    /// min, max and step-size
    /// </summary>
    public class ModuleRangeParam {

        /// <summary>
        /// A value is allowed when it lies inside any one of these ranges. Within a range the
        /// allowed values are the minimum plus whole steps, and they never go past that range's
        /// maximum.
        /// </summary>
        internal List<ModuleRangeItem> mRanges; //A fixed value range consists of min/max and step size
        /// <summary>
        /// Set by the first item added. Every later item is compared against it with an exact,
        /// case-sensitive string match.
        /// </summary>
        internal String mRangeUnit; //All entries must share the same value type

        internal ModuleRangeParam() {
            mRanges = new List<ModuleRangeItem>();
            mRangeUnit = null;
        }

        //Internal use to add new entry
        internal bool Add(ModuleRangeItem NewItem) {

            // The item is appended before any check, so it stays in the list even when false is
            // returned. False only reports that a check failed.
            mRanges.Add(NewItem);

            // The first item only fixes the unit. Its step is not tested against its minimum.
            if (mRangeUnit == null) { //First entry - no comparison needed
                mRangeUnit = NewItem.mUnit;
                return true;
            } else {
                if (NewItem.mUnit == mRangeUnit) {
                    // Tests that the minimum is a whole multiple of the step. With min 20 and step
                    // 5 the test compares 4.0 with 4 and passes; with min 22 it compares 4.4 with
                    // 4 and fails. A zero step throws on the integer division.
                    if ((double)NewItem.mMinValue / (double)NewItem.mStepValue == (Int32)NewItem.mMinValue / (Int32)NewItem.mStepValue) {
                        return true; //Maths passed
                    } else {
                        return false; //Fails modulo test
                    }
                } else {
                    return false; //Mismatch on data value type
                }
            }

        }

        /// <summary>
        /// Bounds are inclusive and steps are ignored, so any value between a range's limits
        /// passes. With ranges 0..10 and 20..30, 25 is accepted and 15 is rejected. GetClosestValue
        /// snaps an accepted value onto the steps afterwards.
        /// </summary>
        internal bool IsInRange(Int64 Value) {
            Boolean MinInRange = false;
            Boolean MaxInRange = false;

            if (mRanges == null) { return false; } //No data or single empty range

            foreach (ModuleRangeItem R in mRanges) {
                MinInRange = R.mMinValue <= Value;
                MaxInRange = R.mMaxValue >= Value;
                if (MinInRange && MaxInRange) { return true; } //Both limits of one range
            }

            return false;
        }

        /// <summary>
        /// Returns the nearest allowed value over all ranges, or 0 when there are none. When two
        /// ranges are equally close the earlier one wins, because only a strictly smaller distance
        /// replaces the best. With ranges 0..10 and 20..30, both in steps of 5, a value of 15
        /// returns 10.
        /// </summary>
        public Int64 GetClosestValue(Int64 Value) {
            Int64 InitialClosest = Int64.MinValue;
            Int64 BestDist = Int64.MaxValue;
            Int64 ValueDist = 0;
            Int64 ValueProposed = 0;

            if (mRanges == null || mRanges.Count == 0) { return 0; } //No data or single empty range

            foreach (ModuleRangeItem R in mRanges) {
                ValueProposed = GetClosestValue(R, Value);
                ValueDist = Math.Abs(ValueProposed - Value);
                if (ValueDist < BestDist) {
                    BestDist = ValueDist;
                    InitialClosest = ValueProposed;
                }
            }
            return InitialClosest;
        }//end GetClosestValue

        /// <summary>
        /// Values outside the range are clamped to its limits. Values inside round to the nearest
        /// step counted from the minimum, and a tie goes up. With min 10 and step 20, 47 lies
        /// between 30 and 50 and returns 50; 40 is a tie and also returns 50.
        /// </summary>
        internal static Int64 GetClosestValue(ModuleRangeItem Range, Int64 Value) {

            if (Value < Range.mMinValue) { return Range.mMinValue; }

            if (Value > Range.mMaxValue) { return Range.mMaxValue; }

            Int64 RoundDown = Range.mMinValue + (Value - Range.mMinValue) / Range.mStepValue * Range.mStepValue; //Steps count from the minimum
            Int64 RoundUp = RoundDown + Range.mStepValue;

            // Rounding up is refused when the result would pass the maximum. With min 0, max 95
            // and step 10, a value of 94 returns 90 rather than 100.
            if (RoundUp > Range.mMaxValue || Math.Abs(RoundDown - Value) < Math.Abs(RoundUp - Value)) { return RoundDown; }
            else { return RoundUp; }
        }

        /// <summary>
        /// An enumerable list of ranges - min/max/step
        /// </summary>
        public List<ModuleRangeItem> Ranges { get { return mRanges; } }

        /// <summary>
        /// The unit string for the value that is common to all entries in the range list
        /// </summary>
        public String RangeUnit { get { return mRangeUnit; } }
    }

    /// <summary>
    /// A single range
    /// </summary>
    public class ModuleRangeItem {

        internal Int64 mMinValue;
        internal Int64 mMaxValue;
        internal Int64 mStepValue;
        internal String mUnit;

        /// <summary>
        /// The minimum value
        /// </summary>
        public Int64 MinValue { get { return mMinValue; } }

        /// <summary>
        /// The maximum value
        /// </summary>
        public Int64 MaxValue { get { return mMaxValue; } }

        /// <summary>
        /// The step size
        /// </summary>
        public Int64 StepValue { get { return mStepValue; } }

    }
}
