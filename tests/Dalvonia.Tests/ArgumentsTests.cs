/*
 * Checks how Arguments turns command-line tokens into options, and that SpeedComparer sorts speeds
 * fastest first.
 */
using BririRo;
using System.Collections.Generic;
using Xunit;

namespace Dalvonia.Tests
{
    public class ArgumentsTests
    {
        [Fact]
        public void OptionsTakeTheirValueFromTheNextToken()
        {
            // Both - and / start an option, and surrounding quotes are stripped. A repeated option
            // keeps its first value, which leaves two options.
            Arguments oArgs = new Arguments(new[] { "-datapath", "'/tmp/x'", "/settings", "a b", "-datapath", "second" });
            Assert.Equal("/tmp/x", oArgs["datapath"]);
            Assert.Equal("a b", oArgs.GetValue("settings"));
            Assert.Equal(2, oArgs.GetCount());
        }

        [Fact]
        public void OptionFollowedByOptionIsTrueAndLoneDashIsDropped()
        {
            // An option followed by another option gets true, and a lone dash adds nothing. For an
            // unknown key the indexer returns null and GetValue returns an empty string.
            Arguments oArgs = new Arguments(new[] { "-backup", "-x", "\"q\"", "-" });
            Assert.Equal("true", oArgs["backup"]);
            Assert.Equal("q", oArgs["x"]);
            Assert.Equal(2, oArgs.GetCount());
            Assert.Null(oArgs["unknown"]);
            Assert.Equal("", oArgs.GetValue("unknown"));
        }

        [Fact]
        public void SpeedComparerPutsTheFastestFirst()
        {
            List<double> lstSpeeds = new List<double> { 2.0, 5.0, 3.5 };
            lstSpeeds.Sort(new SpeedComparer());
            Assert.Equal(new List<double> { 5.0, 3.5, 2.0 }, lstSpeeds);
        }
    }
}
