/*
 * Checks that TextBoxLogger stamps each entry with the current time, lets Log calls continue an
 * entry until LogLine ends it, drops the oldest lines to stay within MAX_LOG_LINES, and copies
 * entries to a file only while file logging is on.
 */
using System;
using System.IO;
using System.Windows.Forms;
using LaserPanelUserControl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TextBoxLoggerTests
{
    [Fact]
    public void LogContinuesAnEntryThatLogLineEnds_AndTheOldestLinesGo()
    {
        var box = new TextBox { Multiline = true };
        var log = new TextBoxLogger(box);
        log.Log("Detected port(s) ");
        log.Log("COM1 ");
        log.LogLine("");
        // The stamp is whatever precedes ": Detected", and it must parse as a time within the last
        // 5 seconds.
        string stamp = box.Text.Substring(0, box.Text.IndexOf(": Detected"));
        Assert.True((DateTime.Now - DateTime.Parse(stamp)).TotalSeconds < 5);
        // Three calls give a single stamped line ending in "\r\n".
        Assert.Equal(stamp + ": Detected port(s) COM1 \r\n", box.Text);

        for (int i = 1; i <= 30; i++)
            log.LogLine("line " + i);
        Assert.InRange(box.Lines.Length, 20, TextBoxLogger.MAX_LOG_LINES);
        Assert.DoesNotContain("Detected", box.Text);
        Assert.DoesNotMatch(@": line 3\b", box.Text);
        Assert.Matches(@": line 7\b", box.Text);
        Assert.EndsWith(": line 30", box.Text.TrimEnd());
    }

    [Fact]
    public void FileLogging_AppendsTheSameTextOnlyWhenOn()
    {
        var box = new TextBox { Multiline = true };
        var log = new TextBoxLogger(box);
        string path = Path.GetTempFileName();
        log.setFilePath(path);
        log.LogLine("not written");
        // GetTempFileName creates the file empty, so it can be read before anything is logged.
        Assert.Equal("", File.ReadAllText(path));

        log.setFileLogging(true);
        log.Log("written ");
        log.LogLine("once");
        string written = File.ReadAllText(path);
        Assert.EndsWith(": written once\r\n", written);
        // The box must end with exactly the text written to the file, preceded by the earlier
        // line's line break.
        Assert.EndsWith("\r\n" + written, box.Text);
        File.Delete(path);
    }
}
