// 002 LogProg with 004 and 005: a form with a RichTextBox and a ProgressBar; a worker thread extracts
// a zip of 12 files and reports each step through InvokeIfRequired; LogProg writes the box, the log
// file and the bar. The form closes by itself (run under xvfb-run -a without a display).
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows.Forms;
using Extensions;
using LoggingAndProgress;
using ManagerTextStyle;
using xLab.Enums;

static class Example002
{
    public static int Run()
    {
        string dir = Path.Combine(Path.GetTempPath(), "t002_example");
        // Removes the previous run's folder, so the zip, the output and the logs start empty and
        // the read at the end finds this run's log.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        string zip = Path.Combine(dir, "results.zip"), outDir = Path.Combine(dir, "out");
        Directory.CreateDirectory(dir);
        // Builds a zip with 12 entries, result01.txt to result12.txt; entry 3, for example, holds
        // "sample 3: GLU 83 mg/dL".
        using (var a = ZipFile.Open(zip, ZipArchiveMode.Create))
            for (int i = 1; i <= 12; i++)
                using (var w = new StreamWriter(a.CreateEntry($"result{i:00}.txt").Open())) w.WriteLine($"sample {i}: GLU {80 + i} mg/dL");

        var form = new Form { Text = "002 example", Width = 600, Height = 400 };
        var rtb = new RichTextBox { Dock = DockStyle.Fill };
        var pb = new ProgressBar { Dock = DockStyle.Bottom };
        form.Controls.Add(rtb);
        form.Controls.Add(pb);
        // LogProg writes to this box and bar and keeps its log file under dir/logs.
        var lp = new LogProg { rtb_Progress = rtb, Pb = pb, m_LogFilePath = Path.Combine(dir, "logs") };
        // The work starts once the form is on screen, so the box and bar already exist when the
        // worker invokes onto them.
        form.Shown += async (s, e) =>
        {
            lp.createLogFile("Extract");
            // Extraction runs on a worker thread, and each control update goes back through
            // InvokeIfRequired.
            await Task.Run(() =>
            {
                using (var a = ZipFile.OpenRead(zip))
                {
                    int total = a.Entries.Count, done = 0;
                    // The first report carries the total of 12 entries and 0 done.
                    pb.InvokeIfRequired(p => lp.IncProgress(State.Opening, "Opening " + zip, total, 0));
                    foreach (var entry in a.Entries)
                    {
                        // Creating a directory that already exists does nothing, so repeating this
                        // for each entry has no effect after the first.
                        Directory.CreateDirectory(outDir);
                        entry.ExtractToFile(Path.Combine(outDir, entry.Name), true);
                        done++;
                        pb.InvokeIfRequired(p => lp.IncProgress(State.Extracting, $"{entry.Name} ({done}/{total})", total, done));
                    }
                    pb.InvokeIfRequired(p => lp.IncProgress(State.Completed, $"Extracted {done} files to {outDir}", total, done));
                }
            });
            // After the await, the handler is back on the UI thread, so it reads pb directly and
            // logs its value and maximum in the success style.
            lp.rtbAdd($"Bar at {pb.Value} of {pb.Maximum}", new TextStyleManager(rtb).Success);
            await Task.Delay(500);
            // Closing the form ends the Application.Run call below.
            form.Close();
        };
        Application.Run(form);
        // Prints the first file found in the logs folder.
        Console.Write("log file " + Directory.GetFiles(Path.Combine(dir, "logs"))[0] + ":\n" + File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "logs"))[0]));
        // The exit code is 0 only when the bar reached its maximum.
        return pb.Value == pb.Maximum ? 0 : 1;
    }
}
