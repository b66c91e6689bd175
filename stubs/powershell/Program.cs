// Stand-in for Windows PowerShell (powershell.exe; powershell.sh starts it) as the program uses it:
// `-File <script> [args]` on its driver scripts. It interprets no PowerShell; it recognises the
// script and does in plain C# what that script does, through pnputil.exe on PATH (the same driver
// store the program reads):
//  - the install script DriverInstaller generates: removes the UNISOC packages older than its
//    $minVersion, adds each .inf of its $drivers list, writes its log where Set-Content names;
//  - Force-Clean-Drivers.ps1 -ReportRoot <dir> (-AuditOnly | -Reinstall -DriversRoot <dir>): lists
//    (and for -Reinstall removes, then reinstalls) the UNISOC packages, writes a .txt/.json report;
//  - Check-DevCon.ps1: says whether devcon.exe is beside the script or on PATH, exit 0 when it is.
// $minVersion and $keywords are read from the script text.
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PowerShellStub;

internal static class Program
{
    private sealed record Package(string Inf, Version Version);

    private static int Main(string[] args)
    {
        var fileIndex = Array.FindIndex(args, arg => arg.Equals("-File", StringComparison.OrdinalIgnoreCase)) + 1;
        if (fileIndex == 0 || fileIndex >= args.Length || !File.Exists(args[fileIndex]))
        {
            Console.Error.WriteLine("The argument to the -File parameter does not exist. Provide the path to an existing '.ps1' file.");
            return 1;
        }

        var script = args[fileIndex];
        var scriptArgs = args.Skip(fileIndex + 1).ToArray();
        var text = File.ReadAllText(script);
        // Picks the behaviour from the script's file name alone and runs none of its statements,
        // unlike PowerShell, which executes whatever the script contains; the script's text is
        // read only for the values the regexes below pull out of it.
        switch (Path.GetFileName(script).ToLowerInvariant())
        {
            case "check-devcon.ps1":
                return CheckDevCon(script);
            case "force-clean-drivers.ps1":
                return ForceClean(text, scriptArgs);
            default:
                // Every other script is handled as the generated install script, whatever it
                // holds, where PowerShell would run its own commands.
                return RunInstallScript(text);
        }
    }

    private static int RunInstallScript(string text)
    {
        // The log path and driver list are found by pattern in the text rather than by running the
        // script, so a script laid out differently ends here with exit 1 even though PowerShell
        // could run it.
        var logPath = Regex.Match(text, @"Set-Content -Path '((?:[^']|'')*)'");
        var list = Regex.Match(text, @"\$drivers = @\((.*?)\n\)", RegexOptions.Singleline);
        if (!logPath.Success || !list.Success)
        {
            Console.Error.WriteLine("Script non reconnu par le stand-in powershell.exe.");
            return 1;
        }

        var (minVersion, keywords) = ReadSettings(text);
        var log = new List<string> { "--- Pre-scan: pnputil /enum-drivers ---" };
        var obsolete = ListPackages(keywords).Where(p => p.Version < minVersion).ToList();
        log.AddRange(obsolete.Select(p => $"OBSOLETE: {p.Inf} v{p.Version}"));
        if (obsolete.Count == 0)
            log.Add("  Aucun driver UNISOC obsolete dans le store");

        log.Add("--- Etape 1: Suppression du store ---");
        foreach (var package in obsolete)
        {
            log.Add($"SUPPR: {package.Inf} v{package.Version}...");
            var ec = PnpUtil($"/delete-driver \"{package.Inf}\" /uninstall /force");
            log.Add(ec is 0 or 259 ? $"  OK (exit={ec})" : $"  exit={ec}");
        }

        var fail = 0;
        foreach (Match entry in Regex.Matches(list.Groups[1].Value, @"'((?:[^']|'')*)'"))
        {
            var inf = entry.Groups[1].Value.Replace("''", "'");
            var ec = PnpUtil($"/add-driver \"{inf}\" /install");
            var ok = ec is 0 or 259;
            log.Add($"INSTALL: {Path.GetFileName(inf)} {(ok ? "OK" : "ECHEC")} (exit={ec})");
            if (!ok) fail++;
        }

        File.WriteAllLines(logPath.Groups[1].Value.Replace("''", "'"), log, new UTF8Encoding(true));
        return fail > 0 ? 1 : 0;
    }

    private static int ForceClean(string text, string[] args)
    {
        var reportRoot = ArgValue(args, "-ReportRoot");
        var reinstall = args.Any(arg => arg.Equals("-Reinstall", StringComparison.OrdinalIgnoreCase));
        var audit = args.Any(arg => arg.Equals("-AuditOnly", StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(reportRoot) || audit == reinstall)
        {
            Console.Error.WriteLine("Force-Clean-Drivers.ps1: -ReportRoot <dossier> et -AuditOnly ou -Reinstall attendus.");
            return 1;
        }

        var (minVersion, keywords) = ReadSettings(text);
        var before = ListPackages(keywords);
        var lines = new List<string> { $"{(audit ? "Audit" : "Nettoyage complet")} drivers UNISOC - {DateTime.Now:yyyy-MM-dd HH:mm:ss}" };
        lines.AddRange(before.Select(p => $"PRESENT: {p.Inf} v{p.Version} {(p.Version < minVersion ? "OBSOLETE" : "OK")}"));
        if (before.Count == 0)
            lines.Add("Aucun driver UNISOC dans le store");

        var failures = 0;
        if (reinstall)
        {
            foreach (var package in before)
            {
                var ec = PnpUtil($"/delete-driver \"{package.Inf}\" /uninstall /force");
                lines.Add($"SUPPR: {package.Inf} (exit={ec})");
                if (ec != 0) failures++;
            }

            var driversRoot = ArgValue(args, "-DriversRoot");
            var infs = Directory.Exists(driversRoot)
                ? Directory.GetFiles(driversRoot, "*.inf", SearchOption.AllDirectories)
                : Array.Empty<string>();
            if (infs.Length == 0)
            {
                lines.Add($"Aucun .inf dans {driversRoot}");
                failures++;
            }

            foreach (var inf in infs)
            {
                var ec = PnpUtil($"/add-driver \"{inf}\" /install");
                lines.Add($"INSTALL: {Path.GetFileName(inf)} (exit={ec})");
                if (ec is not (0 or 259)) failures++;
            }

            lines.AddRange(ListPackages(keywords).Select(p => $"APRES: {p.Inf} v{p.Version}"));
        }

        var obsoleteLeft = ListPackages(keywords).Count(p => p.Version < minVersion);
        var exitCode = failures > 0 || obsoleteLeft > 0 ? 1 : 0;
        lines.Add($"Resultat: {(exitCode == 0 ? "OK" : "traces obsoletes ou echecs")} (exit={exitCode})");

        Directory.CreateDirectory(reportRoot);
        var stem = Path.Combine(reportRoot, $"driver_{(audit ? "audit" : "clean")}_{DateTime.Now:yyyyMMdd_HHmmss}");
        File.WriteAllLines(stem + ".txt", lines);
        File.WriteAllText(stem + ".json", JsonSerializer.Serialize(new
        {
            mode = audit ? "audit" : "reinstall",
            minimumVersion = minVersion.ToString(),
            before = before.Select(p => new { inf = p.Inf, version = p.Version.ToString() }),
            after = ListPackages(keywords).Select(p => new { inf = p.Inf, version = p.Version.ToString() }),
            exitCode
        }, new JsonSerializerOptions { WriteIndented = true }));
        lines.ForEach(Console.WriteLine);
        return exitCode;
    }

    private static int CheckDevCon(string script)
    {
        var dirs = new[] { Path.GetDirectoryName(Path.GetFullPath(script)) }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator));
        var devcon = dirs.Where(dir => !string.IsNullOrWhiteSpace(dir))
            .Select(dir => Path.Combine(dir!, "devcon.exe"))
            .FirstOrDefault(File.Exists);
        Console.WriteLine(devcon is null
            ? "DevCon introuvable: aucun devcon.exe dans tools\\ ni sur le PATH."
            : "DevCon disponible: " + devcon);
        return devcon is null ? 1 : 0;
    }

    /// <summary>UNISOC packages in the driver store, read from pnputil /enum-drivers blocks.</summary>
    private static List<Package> ListPackages(string[] keywords)
    {
        var packages = new List<Package>();
        foreach (var block in Regex.Split(RunPnpUtil("/enum-drivers").Output, @"(?:\r?\n){2,}"))
        {
            var name = Regex.Match(block, @"\boem\d+\.inf\b", RegexOptions.IgnoreCase);
            var version = Regex.Match(block, @"\d{2}/\d{2}/\d{4}\s+(\d+\.\d+\.\d+\.\d+)");
            if (name.Success && version.Success && keywords.Any(k => block.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                packages.Add(new Package(name.Value, Version.Parse(version.Groups[1].Value)));
        }
        return packages;
    }

    private static (Version MinVersion, string[] Keywords) ReadSettings(string text)
    {
        var min = Regex.Match(text, @"\$minVersion\s*=\s*\[Version\]'([\d.]+)'");
        var keywords = Regex.Match(text, @"\$keywords\s*=\s*@\(([^)]*)\)");
        // When either assignment is absent from the text, the stub throws and the process ends
        // with an unhandled exception, whereas in PowerShell a variable that was never assigned
        // reads as $null unless strict mode is on.
        if (!min.Success || !keywords.Success)
            throw new InvalidOperationException("$minVersion / $keywords absents du script.");
        return (Version.Parse(min.Groups[1].Value),
            Regex.Matches(keywords.Groups[1].Value, "'([^']*)'").Cast<Match>().Select(m => m.Groups[1].Value).ToArray());
    }

    private static int PnpUtil(string arguments) => RunPnpUtil(arguments).ExitCode;

    private static (int ExitCode, string Output) RunPnpUtil(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("pnputil.exe", arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private static string ArgValue(string[] args, string name)
    {
        var index = Array.FindIndex(args, arg => arg.Equals(name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : string.Empty;
    }
}
