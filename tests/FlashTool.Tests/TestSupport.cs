using System.Reflection;
using System.Runtime.CompilerServices;

namespace FlashTool.Tests;

/// <summary>
/// Runs the program's own forms in this process: a private Mono registry, reflection on the
/// form's fields, a message pump, and an auto-answer for the modal dialogs the program opens.
/// </summary>
internal static class TestSupport
{
    public static readonly string Registry = Path.Combine(Path.GetTempPath(), "flashtool-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void UsePrivateRegistry()
    {
        // Mono reads this once, at the first registry access of the process.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
    }

    public static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(target)!;

    public static void Set(object target, string field, object? value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);

    public static object? Call(object target, string method, params object?[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(target, args);

    public static void PumpUntil(Func<bool> done, int timeoutMs = 15000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!done() && DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(done(), "condition not reached in time");
    }

    /// <summary>
    /// Writes the manifest beside the test assembly (the program's exe folder here) and starts
    /// MainForm as Program does, with the current directory (where the INF scan looks) at a fresh
    /// folder.
    /// </summary>
    public static MainForm StartMainForm(string? manifestJson)
    {
        var config = Path.Combine(AppContext.BaseDirectory, "Config");
        Directory.CreateDirectory(config);
        var manifest = Path.Combine(config, "targets.json");
        if (manifestJson == null) File.Delete(manifest); else File.WriteAllText(manifest, manifestJson);

        Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Registry, "cwd-" + Guid.NewGuid().ToString("N"))).FullName;
        DriverDetector.InvalidateCache();
        // Mono's WinForms context posts every await continuation to the thread of one static
        // control, the process's first: tests run on several threads, so this one takes it over.
        var invoker = new Control();
        _ = invoker.Handle;
        typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, invoker);
        var form = new MainForm();
        form.Show();
        return form;
    }

    /// <summary>
    /// While in use, answers every modal window the program opens: clicks the button with the
    /// given text when the window has one, else closes it. Each window's title is recorded.
    /// </summary>
    public sealed class DialogAnswerer : IDisposable
    {
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 100 };
        public List<string> Seen { get; } = new();

        public DialogAnswerer(string? click = null)
        {
            _timer.Tick += (_, _) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    Seen.Add(form.Text);
                    var button = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == click);
                    if (button != null) button.PerformClick(); else form.Close();
                }
            };
            _timer.Start();
        }

        public void Dispose() => _timer.Dispose();
    }
}
