/*
 * Checks the text, number and INI helpers of MSSDUtils on small inputs, including their fallbacks:
 * a piece past the end gives empty text, unparsable numbers give 0, and absent keys read as empty.
 */
using System.IO;
using MSSDUtils;
using Xunit;

namespace MSSLibrary.Tests
{
    public class cUtilsTests
    {
        [Fact]
        public void ExtractStringAndMiddle()
        {
            Assert.Equal("b", cStrings.sysExtractString("a;b;c", 2, ";"));
            Assert.Equal("", cStrings.sysExtractString("a;b;c", 4, ";"));
            // Positions are 1-based: from position 5 of "[CD:10+5]", four characters give "10+5".
            // From position 8, a length of 10 is cut to the two characters left.
            Assert.Equal("10+5", cStrings.sysMiddle("[CD:10+5]", 5, 4));
            Assert.Equal("5]", cStrings.sysMiddle("[CD:10+5]", 8, 10));
        }

        [Fact]
        public void NumbersFromText()
        {
            Assert.Equal(12, cConversions.sysStringToInt("12"));
            Assert.Equal(0, cConversions.sysStringToInt("abc"));
            Assert.Equal(2.5, cConversions.sysStringToDouble("2.5"));
            Assert.Equal(0, cConversions.sysStringToDouble("x"));
            // "12,345" with two decimals gives "12.35", so the comma is read as the decimal
            // separator, the value is rounded and a point is written. With the quote flag, invalid
            // text becomes a quoted zero.
            Assert.Equal("12.35", cConversions.sysStringToDecimalAsString("12,345", false, 2));
            Assert.Equal("'0'", cConversions.sysStringToDecimalAsString("x", true, 0));
        }

        [Fact]
        public void IniWriteThenRead()
        {
            string sFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ini");

            cIniFile.sysIniWriteValue(sFile, "LASTSYNCR", "STATE", "unsuccessfully");
            // Section and key names match regardless of case.
            Assert.Equal("unsuccessfully", cIniFile.sysIniReadValue(sFile, "lastsyncr", "state"));

            File.WriteAllLines(sFile, new[] { "[BACKOFFICE]", "TYPE=2", "", "[LASTSYNCR]", "STATE=old", "ERROR=e" });
            // An existing key is rewritten in place, and a new key is added to its existing
            // section. The file grows from six lines to seven, so nothing is duplicated.
            cIniFile.sysIniWriteValue(sFile, "LASTSYNCR", "STATE", "successfully");
            cIniFile.sysIniWriteValue(sFile, "BACKOFFICE", "TERMINAL", "3");

            Assert.Equal("successfully", cIniFile.sysIniReadValue(sFile, "LASTSYNCR", "STATE"));
            Assert.Equal("e", cIniFile.sysIniReadValue(sFile, "LASTSYNCR", "ERROR"));
            Assert.Equal("2", cIniFile.sysIniReadValue(sFile, "BACKOFFICE", "TYPE"));
            Assert.Equal("3", cIniFile.sysIniReadValue(sFile, "BACKOFFICE", "TERMINAL"));
            // STATE exists only under LASTSYNCR, so reading it from BACKOFFICE gives empty text.
            Assert.Equal("", cIniFile.sysIniReadValue(sFile, "BACKOFFICE", "STATE"));
            Assert.Equal(7, File.ReadAllLines(sFile).Length);

            File.Delete(sFile);
        }
    }
}
