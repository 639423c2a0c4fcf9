using System.Reflection;
using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OBSController.Tests;

/// <summary>
/// One UI thread for the whole run, with a message loop: test bodies run on it, and the modal
/// dialogs the program opens are answered from it by the handler the test gives.
/// </summary>
public static class Ui
{
    private static Control host;
    private static Thread thread;
    private static Func<Form, bool> answer;
    public static readonly List<string> Seen = new List<string>();
    private static Exception handlerError;

    private static void EnsureThread()
    {
        if (host != null && !host.IsDisposed && thread.IsAlive) return;
        // The program runs from the stand-ins' run folder, as stubs/start.sh runs it
        Directory.CreateDirectory(Path.Combine(Stubs.State, "run"));
        Environment.CurrentDirectory = Path.Combine(Stubs.State, "run");
        var ready = new ManualResetEvent(false);
        thread = new Thread(() =>
        {
            // not a form: Application.Exit (the update job) closes the program's forms and ends
            // the loop, which starts again on this same thread
            host = new Control();
            host.CreateControl();
            var timer = new System.Windows.Forms.Timer { Interval = 150 };
            timer.Tick += (s, e) => AnswerDialogs();
            timer.Start();
            ready.Set();
            while (true)
                Application.Run();
        });
        thread.IsBackground = true;
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.WaitOne();
    }

    /// <summary>Runs the body on the UI thread; dialogs it opens go to onDialog (true = handled).</summary>
    public static T Run<T>(Func<Task<T>> body, Func<Form, bool> onDialog = null, int timeoutSeconds = 240)
    {
        EnsureThread();
        Seen.Clear();
        handlerError = null;
        answer = onDialog;
        var done = new TaskCompletionSource<T>();
        host.BeginInvoke(new Action(async () =>
        {
            try { done.SetResult(await body()); }
            catch (Exception ex) { done.SetException(ex); }
        }));
        try
        {
            if (!done.Task.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                // unwind the dialogs left open, so that the next tests start clean
                host.Invoke(new Action(() =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                        form.DialogResult = DialogResult.Cancel;
                }));
                throw new TimeoutException("UI step did not end; dialogs seen: " + string.Join(" | ", Seen));
            }
            if (handlerError != null) ExceptionDispatchInfo.Capture(handlerError).Throw();
            return done.Task.Result;
        }
        catch (AggregateException ex)
        {
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
        finally
        {
            answer = null;
        }
    }

    public static void Run(Func<Task> body, Func<Form, bool> onDialog = null, int timeoutSeconds = 240) =>
        Run<bool>(async () => { await body(); return true; }, onDialog, timeoutSeconds);

    public static void Do(Action body, Func<Form, bool> onDialog = null) =>
        Run<bool>(() => { body(); return Task.FromResult(true); }, onDialog);

    /// <summary>Waits on the UI thread (messages keep flowing) until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int timeoutSeconds = 60, string what = "condition")
    {
        var end = DateTime.Now.AddSeconds(timeoutSeconds);
        while (!condition())
        {
            if (DateTime.Now > end) throw new TimeoutException($"{what} not met; dialogs seen: " + string.Join(" | ", Seen));
            await Task.Delay(100);
        }
    }

    private static readonly HashSet<Form> handled = new HashSet<Form>();
    private static readonly HashSet<Form> logged = new HashSet<Form>();

    private static void AnswerDialogs()
    {
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
        {
            if (!form.Modal || handled.Contains(form) || !form.Visible) continue;
            if (logged.Add(form))
                Seen.Add(form.GetType().Name == "MessageBoxForm" ? form.Text + ": " + MessageText(form) : form.GetType().Name);
            handled.Add(form);
            bool done;
            try
            {
                done = answer?.Invoke(form) ?? false;
            }
            catch (Exception ex)
            {
                // the dialog is closed so that the program goes on; the test fails with the error
                handlerError ??= ex;
                form.DialogResult = DialogResult.Cancel;
                done = true;
            }
            if (!done)
                handled.Remove(form);
        }
        handled.RemoveWhere(f => f.IsDisposed || !f.Visible);
        logged.RemoveWhere(f => f.IsDisposed);
    }

    public static bool IsMessage(Form form, string contains) =>
        form.GetType().Name == "MessageBoxForm" && (form.Text + "\n" + MessageText(form)).Contains(contains);

    public static string MessageText(Form form) =>
        form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string ?? "";

    /// <summary>Answers a message box with the given result.</summary>
    public static bool Reply(Form form, DialogResult result)
    {
        form.DialogResult = result;
        return true;
    }
}
