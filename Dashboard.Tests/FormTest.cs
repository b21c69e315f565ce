using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Dashboard;
using Dashboard.Interop;
using Dashboard.Services;
using Xunit;

/// <summary>
/// A Form1 as the program starts it, in a fresh game folder (the current directory), with the
/// dashboard server pointed at a closed port here and the page's console kept in Page.
/// </summary>
public abstract class FormTest : IDisposable
{
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "dashboard-test-" + Guid.NewGuid().ToString("N"));
    protected readonly StringWriter Page = new StringWriter();
    protected readonly Form1 Form;
    protected readonly DashboardJsBridge Bridge;
    private readonly string _previousFolder = Environment.CurrentDirectory;
    private readonly TextWriter _previousOut = Console.Out;

    static FormTest()
    {
        // Under Mono, an analytics sample that is waiting on Invoke when its form closes keeps its
        // pool thread; enough threads keep later tests' timers and requests from queueing behind.
        ThreadPool.SetMinThreads(64, 64);
    }

    protected FormTest()
    {
        Directory.CreateDirectory(Folder);
        Environment.CurrentDirectory = Folder;
        Environment.SetEnvironmentVariable("DASHBOARD_URL", "http://127.0.0.1:9/");
        Console.SetOut(TextWriter.Synchronized(Page));
        Form = new Form1();
        Bridge = new DashboardJsBridge(Form);
        // With no sound device, Mono's system sound keeps its pool thread for good and delays the
        // timers of later tests, so the toasts here play none.
        Bridge.exeFunctionAwesomium(20, false);
    }

    protected void Start()
    {
        Form.Show();
        Pump(300);
    }

    protected static void Pump(int milliseconds) => WaitFor(() => false, milliseconds);

    /// <summary>
    /// Runs the UI's events until the condition holds or the time is up.
    /// </summary>
    protected static bool WaitFor(Func<bool> condition, int milliseconds)
    {
        var until = DateTime.Now.AddMilliseconds(milliseconds);
        while (!condition())
        {
            if (DateTime.Now > until) return false;
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    protected static T[] Open<T>() where T : Form => Application.OpenForms.OfType<T>().ToArray();

    public virtual void Dispose()
    {
        foreach (var toast in Open<ToastNotificationForm>()) toast.Close();
        if (!Form.IsDisposed) Form.Close();
        Pump(50);
        Console.SetOut(_previousOut);
        Environment.CurrentDirectory = _previousFolder;
        Directory.Delete(Folder, true);
    }
}
