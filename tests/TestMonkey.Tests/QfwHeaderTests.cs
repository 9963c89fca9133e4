/*
 * Writes small firmware files to temporary paths and checks what FWHeaderInfo.GetQfwDetails reads
 * from their first three lines: version, firmware version and description, then the compatible
 * product list, then the options. It also checks that unreadable or missing files give null
 * instead of an object.
 */
using System.IO;
using Renmeza.Torridon.MiscQfw;
using Xunit;

namespace TestMonkey.Tests
{
    public class QfwHeaderTests
    {
        static string WriteQfw(params string[] lines)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            return path;
        }

        [Fact]
        public void GetQfwDetails_ReadsHeaderProductsAndOptions()
        {
            // The fourth line stands for the firmware body after the three header lines.
            string path = WriteQfw("2,1.25,Power module firmware", "QTL1995-05, QTL2312", "Target Fpga-Qpf,Speed=Fast", "BODY");

            FWHeaderInfo info = FWHeaderInfo.GetQfwDetails(path);

            Assert.Equal(2, info.HeaderVersion);
            Assert.Equal(1.25f, info.FirmwareVersion);
            Assert.Equal("Power module firmware", info.FirmwareDescrip);
            Assert.True(info.IsCompatible("QTL1995-05"));
            // The listed entry names suffix -05, so suffix -04 is expected to fail.
            Assert.False(info.IsCompatible("QTL1995-04"));
            // The entry QTL2312 has no suffix, so a number written without the QTL prefix and with
            // any suffix is expected to match.
            Assert.True(info.IsCompatible("2312-02"));
            // The ?? suffix and the BLANK part number are both expected to be accepted.
            Assert.True(info.IsCompatible("QTL1995-??"));
            Assert.True(info.IsCompatible("BLANK"));
            Assert.False(info.IsCompatible("QTL9999"));
            // Option names are looked up case-insensitively: "speed" finds "Speed".
            Assert.Equal("Fast", info.GetOption("speed"));
            // "Target Fpga-Qpf" is expected to yield a TargetsFileType option holding the text
            // after the dash.
            Assert.Equal("Qpf", info.GetOption("TargetsFileType"));
            Assert.Null(info.GetOption("Missing"));
        }

        [Fact]
        public void GetQfwDetails_ReadsThreePartVersionsAndEveryOption()
        {
            FWHeaderInfo info = FWHeaderInfo.GetQfwDetails(WriteQfw("1,1.10.3,Updater firmware", "QTL1995", "A=1,Target Fpga-Qpf", "BODY"));

            Assert.Equal("1.10.3", info.StrFirmwareVersion);
            Assert.Equal("1", info.GetOption("A"));
            // The rebuilt options line keeps the options in order and splits the target entry into
            // "Target Fpga" and "TargetsFileType=Qpf".
            Assert.Equal("A=1,Target Fpga,TargetsFileType=Qpf", info.GetHeaderStrings()[2]);
        }

        [Fact]
        public void GetQfwDetails_RejectsCorruptHeaders()
        {
            // Header version 3 is rejected, as are a header line without a description, a file of
            // one line and a path with no file.
            Assert.Null(FWHeaderInfo.GetQfwDetails(WriteQfw("3,1.0,Unknown header version", "QTL1995", "Target")));
            Assert.Null(FWHeaderInfo.GetQfwDetails(WriteQfw("1,1.0", "QTL1995", "Target")));
            Assert.Null(FWHeaderInfo.GetQfwDetails(WriteQfw("not a header")));
            Assert.Null(FWHeaderInfo.GetQfwDetails(Path.Combine(Path.GetTempPath(), "no-such-file.qfw")));
        }
    }
}
