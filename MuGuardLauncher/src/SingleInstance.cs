using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace MuGuard.Launcher;

/// <summary>
/// Makes sure a second player launch brings the running launcher forward instead of looking
/// like nothing happened.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    public const string AfterUpdateArgument = "--after-update";
    private static readonly TimeSpan AfterUpdateWait = TimeSpan.FromSeconds(30);
    private const int AsfwAny = -1;

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _show;
    private readonly bool _owned;
    private Thread? _listener;
    private volatile bool _disposed;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);

    private SingleInstance(Mutex mutex, EventWaitHandle show, bool owned)
    {
        _mutex = mutex;
        _show = show;
        _owned = owned;
    }

    /// <summary>
    /// null when another launcher already runs and was asked to come to the front. An
    /// after-update launch waits a little longer for the previous copy to exit.
    /// </summary>
    public static SingleInstance? TryAcquire(string gameRoot, bool afterUpdate)
    {
        // The upper-cased full path means two launchers in the same folder share a lock, whatever
        // casing or relative path was used, while separate installs don't block each other. Eight
        // hash bytes give a sixteen-character hex name.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(gameRoot).ToUpperInvariant())), 0, 8);
        var mutex = new Mutex(false, @"Local\MuLauncher-" + id);
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\MuLauncher-" + id + "-show");

        bool owned;
        try
        {
            // An ordinary start doesn't wait at all; only the restart after a self-update waits up
            // to thirty seconds for the old copy to exit.
            owned = mutex.WaitOne(afterUpdate ? AfterUpdateWait : TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // A mutex left by a copy that ended without releasing it is owned by this one now.
            owned = true;
        }

        if (!owned)
        {
            // Lets the running copy take the focus when it is woken.
            AllowSetForegroundWindow(AsfwAny);
            show.Set();
            show.Dispose();
            mutex.Dispose();
            return null;
        }
        return new SingleInstance(mutex, show, owned);
    }

    public void ListenForShow(Form form)
    {
        _listener = new Thread(() =>
        {
            while (!_disposed)
            {
                try
                {
                    // The half-second timeout lets the loop notice disposal without needing a
                    // signal.
                    if (!_show.WaitOne(500) || _disposed || form.IsDisposed)
                    {
                        continue;
                    }
                    // The form is changed on its own UI thread; this thread only waits for the
                    // signal.
                    form.BeginInvoke(new Action(() => BringToFront(form)));
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (InvalidOperationException)
                {
                    // The window handle is not there yet or already gone.
                }
            }
        }) { IsBackground = true, Name = "Launcher single instance" };
        _listener.Start();
    }

    public void Dispose()
    {
        _disposed = true;
        // The wait is limited to one second, which covers the listener's half-second timeout.
        _listener?.Join(1000);
        if (_owned)
        {
            // Only released when acquired, since releasing a mutex this thread doesn't own throws.
            _mutex.ReleaseMutex();
        }
        _mutex.Dispose();
        _show.Dispose();
    }

    private static void BringToFront(Form form)
    {
        if (form.WindowState == FormWindowState.Minimized)
        {
            form.WindowState = FormWindowState.Normal;
        }
        form.Show();
        form.Activate();
        form.BringToFront();
    }
}
