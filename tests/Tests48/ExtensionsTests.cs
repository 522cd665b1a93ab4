/*
 * Checks on the shared UI thread that InvokeIfRequired moves a call from a pool thread back onto
 * the control's thread, and how the ProgressBar extensions Reset, Inc and Set move Value for each
 * State.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Extensions;
using xLab.Enums;
using Xunit;

// 005 InvokeIfRequired and the ProgressBar extensions
[Collection("WinForms")]
public class ExtensionsTests
{
    [Fact]
    public void InvokeIfRequiredRunsOnTheControlsThread() => Ui.Run(async () =>
    {
        var pb = new ProgressBar();
        Ui.Form.Controls.Add(pb);
        int uiThread = Thread.CurrentThread.ManagedThreadId, actThread = 0;
        // Task.Run puts the call on a pool thread, so the lambda reaches the UI thread only if
        // InvokeIfRequired marshals it there.
        await Task.Run(() => pb.InvokeIfRequired(p => { actThread = Thread.CurrentThread.ManagedThreadId; p.Value = 7; }));
        Assert.Equal(uiThread, actThread);
        Assert.Equal(7, pb.Value);
        Ui.Form.Controls.Remove(pb);
    });

    [Fact]
    public void ResetIncSet() => Ui.Run(() =>
    {
        var pb = new ProgressBar { Value = 30 };
        pb.Reset(50);
        Assert.Equal((0, 0, 50), (pb.Minimum, pb.Value, pb.Maximum));
        pb.Inc(State.going, "", 12, 6);    // 50 == Maximum: left to complete
        Assert.Equal(0, pb.Value);
        pb.Inc(State.going, "", 0, 1);
        Assert.Equal(0, pb.Value);
        pb.Set(49);
        pb.Inc();
        pb.Inc();
        Assert.Equal(50, pb.Value);
        // With the bar at Maximum 50, Set(10) leaves Value at 50.
        pb.Set(10);
        Assert.Equal(50, pb.Value);
        // State.none drops the bar to 0 and State.complete fills it to Maximum, whatever the
        // counts.
        pb.Inc(State.none, "", 1, 1);
        Assert.Equal(0, pb.Value);
        pb.Inc(State.complete, "", 1, 1);
        Assert.Equal(50, pb.Value);
    });
}
