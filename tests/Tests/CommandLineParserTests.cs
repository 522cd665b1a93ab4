/*
 * ParseCmdLine with prefix "/" must map "/verbose" to "true", split "/key=a=b" at its first "=",
 * trim the spaces in " port = 80 ", and drop "plain" and "-x", leaving three entries.
 */
using CommandLineParser;
using Xunit;

// 003 CommandLineParse.ParseCmdLine
public class CommandLineParserTests
{
    [Fact]
    public void ParsesSwitchesValuesAndSkipsUnprefixed()
    {
        var p = CommandLineParse.ParseCmdLine(new[] { "/verbose", "/key=a=b", "plain", "-x", "/ port = 80 " }, "/");
        Assert.Equal(3, p.Count);
        Assert.Equal("true", p["verbose"]);
        Assert.Equal("a=b", p["key"]);
        Assert.Equal("80", p["port"]);
    }
}
