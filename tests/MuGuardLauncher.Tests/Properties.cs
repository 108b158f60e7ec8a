// Mono's Windows Forms is not safe with windows on several threads at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MuGuard.Launcher.Tests;

/// <summary>
/// Mono's Windows Forms posts every awaited continuation to the thread that made its first control,
/// so every window test runs on this one thread, whose message loop runs as the launcher's does.
/// </summary>
internal static class UiThread
{
    private static readonly Control Invoker = Start();

    public static Task RunAsync(Func<Task> test)
    {
        var done = new TaskCompletionSource<bool>();
        Invoker.BeginInvoke(new Action(async () =>
        {
            try
            {
                await test();
                done.SetResult(true);
            }
            catch (Exception exception)
            {
                done.SetException(exception);
            }
        }));
        return done.Task;
    }

    private static Control Start()
    {
        var ready = new TaskCompletionSource<Control>();
        var thread = new Thread(() =>
        {
            var control = new Control();
            control.CreateControl();
            ready.SetResult(control);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    }
}
