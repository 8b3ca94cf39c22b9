/*
 * Checks Logger's level filter: a message below the level set just before it is dropped. A GUID in
 * every message picks this run's lines out of the log file, and SetDefaultLogLevel restores the
 * static level afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Robosync;
using Xunit;

public class LoggerTests
{
    [Fact]
    public void LevelDropsLowerMessagesButErrorAlwaysReachesTheLogFile()
    {
        string id = Guid.NewGuid().ToString("N");
        Logger.SetLoglevel("DEBUG");
        Logger.Debug("debug " + id);
        Logger.SetLoglevel("WARN");
        Logger.Info("info " + id);
        Logger.Warn("warn " + id);
        Logger.SetLoglevel("ERROR");
        Logger.Warn("second warn " + id);
        Logger.Error("error " + id);
        Logger.SetDefaultLogLevel();

        string[] lines;
        using (var log = new FileStream(Logger.GetLogFilePath(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            lines = new StreamReader(log).ReadToEnd().Split('\n').Where(l => l.Contains(id)).ToArray();

        // Kept: debug at DEBUG, warn at WARN, error at ERROR; info at WARN and warn at ERROR are
        // dropped.
        Assert.Equal(3, lines.Length);
        // the log viewer colours a line by a level word after its start
        Assert.True(lines[0].IndexOf("DEBUG") > 0 && lines[0].Contains("debug " + id));
        Assert.True(lines[1].IndexOf("WARN") > 0 && lines[1].Contains("warn " + id));
        Assert.True(lines[2].IndexOf("ERROR") > 0 && lines[2].Contains("error " + id));
    }
}
