/*
 * Drives LogProg with a real RichTextBox and ProgressBar built on the shared UI thread. Log lines
 * go both to a timestamped file and to the box in per-line colours. IncProgress turns extraction
 * states and file counts into bar positions. MySqlCon.RunMySqlScriptAsync reports through
 * IncProgress into the same box. Each test gets a fresh LogProg from the constructor, and Dispose
 * removes the temp folder only if a test created it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using LoggingAndProgress;
using ManagerTextStyle;
using MySql.Conn;
using xLab.Enums;
using Xunit;

// 002 LogProg with a real RichTextBox and ProgressBar (needs an X display: xvfb-run).
[Collection("WinForms")]
public class LoggingAndProgressTests : IDisposable
{
    RichTextBox rtb;
    ProgressBar pb;
    LogProg lp;
    readonly string dir = Path.Combine(Path.GetTempPath(), "t002_" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The controls are created inside Ui.Run so they belong to the thread that later test bodies
    /// run on.
    /// </summary>
    public LoggingAndProgressTests() => Ui.Run(() => { lp = new LogProg { rtb_Progress = rtb = new RichTextBox(), Pb = pb = new ProgressBar() }; });

    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    // Colour of the box's text `text` (Mono keeps colour and font per run, back colour not).
    Color ColorOf(string text) { rtb.Select(rtb.Text.IndexOf(text), text.Length); return rtb.SelectionColor; }

    [Fact]
    public void LogFileGetsEveryLineInStyles() => Ui.Run(() =>
    {
        lp.m_LogFilePath = dir;
        lp.createLogFile("Zip");
        var file = Assert.Single(Directory.GetFiles(dir));
        // The file name is the prefix, a dash, twelve digits, then .log.
        Assert.Matches(@"^Zip-\d{12}\.log$", Path.GetFileName(file));
        lp.rtbAdd("plain line");
        lp.rtbAdd("error line", true);
        lp.rtbAdd("info line", new TextStyleManager(rtb).Info);
        // createLogFile writes the first line itself, naming the log file's own path.
        Assert.Equal(new[] { "Log File Created at: " + file, "plain line", "error line", "info line" }, File.ReadAllLines(file));
        Assert.Contains("plain line\nerror line\ninfo line", rtb.Text.Replace("\r", ""));
        Assert.Equal(Color.Yellow, ColorOf("error line"));
        Assert.Equal(Color.White, ColorOf("info line"));
        // ColorOf left "info line" selected, so this checks that line's font.
        Assert.True(rtb.SelectionFont.Bold);
        ColorOf("plain line");
        Assert.False(rtb.SelectionFont.Bold);
    });

    [Fact]
    public void IncProgressFollowsAnExtraction() => Ui.Run(() =>
    {
        pb.Maximum = 50;
        pb.Value = 30;
        // Opening resets Value to 0 and Maximum to 100, replacing the earlier 50 and 30.
        lp.IncProgress(State.Opening, "open a.zip", 0, 0);
        Assert.Equal(0, pb.Value);
        Assert.Equal(100, pb.Maximum);
        // 3 of 12 files gives 3 * 100 / 12 = 25.
        lp.IncProgress(State.Extracting, "file 3", 12, 3);
        Assert.Equal(25, pb.Value);
        lp.IncProgress(State.Completed, "done", 12, 12);
        Assert.Equal(100, pb.Value);
        lp.IncProgress(State.Cancelled, "cancelled", 12, 5);
        Assert.Equal(Color.Yellow, ColorOf("cancelled"));
        Assert.Contains("open a.zip\nfile 3\ndone\ncancelled", rtb.Text.Replace("\r", ""));

        lp.ResetProgress(50);
        // After ResetProgress(50), IncProgress(40) sets 40 and the bare call adds 1, giving 41;
        // asking for 50, equal to Maximum, leaves 41.
        lp.IncProgress(40);
        lp.IncProgress();
        Assert.Equal(41, pb.Value);
        lp.IncProgress(50);
        Assert.Equal(41, pb.Value);
    });

    [Fact]
    public void ScriptEndReachesTheBox() => Ui.Run(async () =>
    {
        // Needs a MySQL server on local port 3306 with this account; the random database name
        // keeps runs apart.
        const string server = "Server=127.0.0.1;Port=3306;User ID=backend;Password=backend";
        string db = "t002_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        Directory.CreateDirectory(dir);
        string ok = Path.Combine(dir, "ok.sql"), bad = Path.Combine(dir, "bad.sql");
        File.WriteAllText(ok, $"CREATE DATABASE {db};\nSET @v := 7;\nCREATE TABLE {db}.t AS SELECT @v AS v;\n");
        // The second script drops the database, then selects from its table, so its second
        // statement fails.
        File.WriteAllText(bad, $"DROP DATABASE {db};\nSELECT * FROM {db}.t;\n");
        var con = new MySqlCon();
        Assert.True(await con.RunMySqlScriptAsync(server, ok, lp.IncProgress));
        Assert.Equal(100, pb.Value);
        Assert.False(await con.RunMySqlScriptAsync(server, bad, lp.IncProgress));
        // The success line of the first run is followed directly by the second run's exception
        // line, and the line naming the failing script file is yellow.
        Assert.Contains(ok + " Completed\nException: ", rtb.Text.Replace("\r", ""));
        Assert.Equal(Color.Yellow, ColorOf("In Script File: " + bad));
    });
}
