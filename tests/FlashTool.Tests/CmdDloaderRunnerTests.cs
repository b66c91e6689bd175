using System.Diagnostics;
using Xunit;

namespace FlashTool.Tests;

/// <summary>
/// CmdDloaderRunner against the engine stand-in built into dist/ (found as the program finds it,
/// through AppPaths), with a phone plugged by the phone stand-in into a temporary Mono registry.
/// </summary>
public sealed class CmdDloaderRunnerTests : IDisposable
{
    /// <summary>
    /// Resolved once by walking up from the test binaries to the first folder that holds dist/app.
    /// If none does, Parent eventually becomes null and FindDist throws NullReferenceException.
    /// </summary>
    private static readonly string Dist = FindDist();
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cdl-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Captured before the constructor overwrites the variable, so Dispose puts back the value the
    /// process had, null included.
    /// </summary>
    private readonly string? _savedRegistry = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");

    public CmdDloaderRunnerTests() => Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", _dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", _savedRegistry);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Pass_GivesThePluggedPhonesImeiAndCom()
    {
        Run(Path.Combine(Dist, "phone.exe"), "plug", "COM5", "SPRD U2S Diag (COM5)", "356938035643809");
        var (result, _) = await FlashAsync(Pac(4096), 60, 0);
        Assert.True(result.Success);
        Assert.Equal("356938035643809", result.Imei);
        Assert.Equal("COM5", result.Com);
    }

    [Fact]
    public async Task EmptyPac_FailsAsBadHeaderWithoutRetry()
    {
        Run(Path.Combine(Dist, "phone.exe"), "plug", "COM5", "SPRD U2S Diag (COM5)", "356938035643809");
        // One retry is allowed, yet an empty package must not use it: the result has to come back
        // marked non-retryable, with no [RETRY] line relayed.
        var (result, lines) = await FlashAsync(Pac(0), 60, 1);
        Assert.False(result.Success);
        Assert.False(result.Retryable);
        Assert.Contains("En-tête PAC invalide", result.Summary);
        Assert.DoesNotContain(lines, l => l.StartsWith("[RETRY]"));
    }

    [Fact]
    public async Task NoPhone_IsRetriedOnceThenFails()
    {
        var (result, lines) = await FlashAsync(Pac(4096), 60, 1);
        Assert.False(result.Success);
        Assert.Contains("Téléphone non trouvé", result.Summary);
        Assert.Single(lines, l => l.StartsWith("[RETRY]"));
    }

    [Fact]
    public async Task EngineStuckPastTheTimeout_IsKilledAndReportedAsTimeout()
    {
        var pac = Path.Combine(_dir, "stuck.pac");
        Run("mkfifo", pac); // a pipe nobody writes: the engine blocks reading it
        // The timeout is 0 s and there are no retries. The assertions expect the kill to be
        // reported as a summary starting with Timeout and int.MinValue in place of an exit code.
        var (result, _) = await FlashAsync(pac, 0, 0);
        Assert.False(result.Success);
        Assert.StartsWith("Timeout", result.Summary);
        Assert.Equal(int.MinValue, result.ExitCode);
    }

    [Fact]
    public async Task OutputOnBothStreamsAtOnce_IsKeptWhole()
    {
        var engine = Path.Combine(_dir, "engine.exe");
        // A background subshell writes 20000 lines to stdout while the foreground writes 20000 to
        // stderr, so both pipes fill at the same time. If either pipe were left unread, the script
        // would block once its buffer filled. The final Passed line lets Success be checked as
        // well.
        File.WriteAllText(engine, "#!/bin/sh\n(i=0; while [ $i -lt 20000 ]; do echo out $i; i=$((i+1)); done) &\n"
            + "i=0; while [ $i -lt 20000 ]; do echo err $i >&2; i=$((i+1)); done\nwait\necho 'Download Result = Passed'\n");
        Run("chmod", "+x", engine);
        using var runner = new CmdDloaderRunner();

        await runner.RunAsync(engine, Pac(16), "5", 60, 0);

        // Lines are split on \n and stripped of \r, so the counts hold whichever line ending
        // RawOutput keeps.
        var lines = runner.LastExecution!.RawOutput.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        Assert.Equal((20000, 20000), (lines.Count(l => l.StartsWith("out ")), lines.Count(l => l.StartsWith("err "))));
        Assert.True(runner.LastExecution.Success);
    }

    private async Task<(CmdDloaderRunner.ExecutionInfo Result, List<string> Lines)> FlashAsync(string pac, int timeoutSec, int retries)
    {
        var lines = new List<string>();
        using var runner = new CmdDloaderRunner();
        // A slow subscriber holds the reader back, so the engine exits before its last lines are read.
        runner.OnOutput += l => { lock (lines) lines.Add(l); Thread.Sleep(100); };
        await runner.RunAsync(AppPaths.FromRoot(Path.Combine(Dist, "app")).CmdDloaderExe, pac, "5", timeoutSec, retries);
        return (runner.LastExecution!, lines);
    }

    private string Pac(int size)
    {
        var path = Path.Combine(_dir, "fw.pac");
        // Every call rewrites the same fw.pac, so a test works with one package file at a time.
        File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    private static void Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var process = Process.Start(psi)!;
        // Waits for the helper so its registry write or mode change is in place before the test
        // goes on. The exit code is not looked at.
        process.WaitForExit();
    }

    private static string FindDist()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "dist", "app")))
            dir = dir.Parent!;
        return Path.Combine(dir.FullName, "dist");
    }
}
