/*
 * Checks Logger.WriteLine against the log file that GarmeMexTest prepares. It appends only while
 * LoggingEnabled is 1, logs when no config exists, and starts over once the log exceeds 5 MB.
 */
using System;
using System.IO;
using GarmeMex;
using Xunit;

public class LoggerTests : GarmeMexTest
{
    [Theory]
    [InlineData("1", true)]
    [InlineData("0", false)]
    public void LinesAreAppendedOnlyWhileLoggingIsEnabled(string loggingEnabled, bool logged)
    {
        File.WriteAllText(LogPath, "earlier line" + Environment.NewLine);
        WriteConfig(loggingEnabled: loggingEnabled);

        Logger.WriteLine("Testeintrag");

        Assert.StartsWith("earlier line", LogText());
        Assert.Equal(logged, LogText().Contains(" - Testeintrag"));
    }

    [Fact]
    public void WithoutConfigLoggingKeepsItsDefault()
    {
        File.Delete(ConfigPath);

        Logger.WriteLine("Testeintrag");

        Assert.Contains(" - Testeintrag", LogText());
    }

    [Fact]
    public void LogOverFiveMegabytesIsStartedAfresh()
    {
        // 5 × 1024 × 1024 + 1 = 5242881 ASCII characters, one byte over the limit.
        File.WriteAllText(LogPath, new string('x', 5 * 1024 * 1024 + 1));
        WriteConfig();

        Logger.WriteLine("Testeintrag");

        Assert.EndsWith(" - Testeintrag" + Environment.NewLine, LogText());
        // Exactly one newline left means only the new entry survived.
        Assert.Equal(1, LogText().Split('\n').Length - 1);
    }
}
