/*
 * Checks how ModuleRangeParam combines range items: it snaps values onto each item's steps and
 * limits, tells whether a value lies in any range and refuses items it cannot merge. Two items in
 * "us" form a range with a gap between 1000 and 2000, and a single "mV" item with an odd minimum
 * shows that steps are counted from the minimum.
 */
using Renmeza.Torridon.StandardModules;
using Xunit;

namespace TestMonkey.Tests
{
    public class ModuleRangeParamTests
    {
        /// <summary>
        /// Builds one range item; the step counts from the minimum, so (5, 100, 10) allows 5, 15,
        /// ... 95.
        /// </summary>
        static ModuleRangeItem Item(string unit, long min, long max, long step)
        {
            return new ModuleRangeItem { mUnit = unit, mMinValue = min, mMaxValue = max, mStepValue = step };
        }

        [Fact]
        public void GetClosestValue_SnapsToStepsAndLimits()
        {
            ModuleRangeParam range = new ModuleRangeParam();
            Assert.True(range.Add(Item("us", 10, 1000, 10)));
            Assert.True(range.Add(Item("us", 2000, 10000, 100)));

            Assert.Equal(10, range.GetClosestValue(0));
            // Steps of 10 from 10 give 10, 20, ...; 17 is 3 from 20 and 7 from 10, so it snaps to
            // 20.
            Assert.Equal(20, range.GetClosestValue(17));
            Assert.Equal(10000, range.GetClosestValue(20000));
            // 1600 falls in the gap: it is 600 from 1000 and 400 from 2000, so the nearer limit of
            // the second range wins.
            Assert.Equal(2000, range.GetClosestValue(1600));
            // The second range steps by 100 from 2000; 2140 is 40 from 2100 and 60 from 2200.
            Assert.Equal(2100, range.GetClosestValue(2140));
            Assert.True(range.IsInRange(500));
            Assert.False(range.IsInRange(5));
            Assert.False(range.IsInRange(10001));
            Assert.False(range.IsInRange(1500));        // between the two ranges

            ModuleRangeParam offset = new ModuleRangeParam();
            Assert.True(offset.Add(Item("mV", 5, 100, 10)));
            Assert.Equal(15, offset.GetClosestValue(17));   // steps count from the minimum
            Assert.Equal(95, offset.GetClosestValue(99));   // the next step is past the maximum
            Assert.Equal("us", range.RangeUnit);
        }

        [Fact]
        public void Add_RefusesUnitClashAndOffStepMinimum()
        {
            ModuleRangeParam range = new ModuleRangeParam();
            Assert.True(range.Add(Item("ms", 0, 100, 1)));
            // Once a unit is set by the first item, an item in another unit is refused.
            Assert.False(range.Add(Item("us", 0, 100, 1)));
            // The unit matches, but the item is still refused.
            Assert.False(range.Add(Item("ms", 105, 200, 10)));
        }
    }
}
