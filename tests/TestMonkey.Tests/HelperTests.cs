/*
 * These tests check two helpers. TimeValue parses strings with units, converts between units and
 * compares values across units. CSV reads key=value settings, either from one line with quoted
 * lists or from a block of lines.
 */
using Renmeza.Support;
using Renmeza.Torridon.Helpers;
using Xunit;

namespace TestMonkey.Tests
{
    public class HelperTests
    {
        [Fact]
        public void TimeValue_ParsesConvertsAndCompares()
        {
            TimeValue Time;
            Assert.True(TimeValue.StringToTime("25mS", out Time));
            // 25 ms is 25000 us; ToMinString gives back the form it was parsed from.
            Assert.Equal(25000, Time.ToLongTime(TimeUnit.uS));
            Assert.Equal("25mS", Time.ToMinString(true));
            // Lowercase units and a space before them are accepted. The value stays 1500uS in its
            // minimal string and is 1.5 when asked for in ms.
            Assert.True(TimeValue.StringToTime("1500 us", out Time));
            Assert.Equal("1500uS", Time.ToMinString(true));
            Assert.Equal(1.5, Time.ToPreciseTime("ms"));
            Assert.True(new TimeValue(1, "s") == new TimeValue(1000, TimeUnit.ms));
            Assert.True(new TimeValue(1, TimeUnit.uS) != new TimeValue(1, TimeUnit.nS));
            // A number without a unit, or with a unit that is not known, must fail to parse.
            Assert.False(TimeValue.StringToTime("25", out Time));
            Assert.False(TimeValue.StringToTime("25 parsecs", out Time));
        }

        [Fact]
        public void Csv_SplitsBlocksRowsAndQuotedLists()
        {
            CSV.SettingsGroup Row = new CSV.SettingsGroup("Name=ALL, Signals=\"A,B, C\",Empty=");
            // Quotes keep the commas inside one value. An empty value reads as "", while a missing
            // key gives null.
            Assert.Equal("A,B, C", Row.GetValue("Signals"));
            Assert.Equal("", Row.GetValue("Empty"));
            Assert.Null(Row.GetValue("Missing"));
            // The splitter trims the space before C.
            Assert.Equal(new[] { "A", "B", "C" }, CSV.CsvLineSplitter(Row.GetValue("Signals")));
            Assert.Empty(CSV.CsvLineSplitter(""));

            // In a block, spaces around = are ignored, a repeated key returns all its values in
            // order, and only the first = splits key from value.
            CSV.SettingsGroup Block = new CSV.SettingsGroup(new System.Collections.Generic.List<string> { "Limits = us,1,2,1", "Limits=us,4,8,2", "Key=a=b" });
            Assert.Equal(new[] { "us,1,2,1", "us,4,8,2" }, Block.GetAllValues("Limits"));
            Assert.Equal("a=b", Block.GetValue("Key"));
            Assert.Null(Block.GetAllValues("None"));
        }
    }
}
