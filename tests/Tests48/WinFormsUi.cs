using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// One UI thread with a message loop and a shown form for the WinForms tests (002, 004, 005): each
// test body runs on it, as a caller's code runs on its form's thread.
static class Ui
{
    public static readonly Form Form = Start();

    static Form Start()
    {
        var ready = new TaskCompletionSource<Form>();
        var t = new Thread(() => { var f = new Form(); f.Shown += (s, e) => ready.SetResult(f); Application.Run(f); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return ready.Task.Result;
    }

    public static void Run(Func<Task> body)
    {
        Task task = null;
        Form.Invoke(new Action(() => task = body()));
        Assert.True(task.Wait(60000), "UI test timed out");
        task.GetAwaiter().GetResult();
    }

    public static void Run(Action body) => Run(() => { body(); return Task.CompletedTask; });
}
