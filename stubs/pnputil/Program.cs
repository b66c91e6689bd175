// Stand-in for Windows' pnputil.exe (PnP Utility), for the verbs the program and its driver scripts
// use. The driver store is the INF/ folder of the current directory (oemN.inf files), which is where
// the program's own INF scan looks under Mono ("%WINDIR%\INF" with an empty WINDIR).
//   /enum-drivers                          lists each oemN.inf as a pnputil block (from its [Version])
//   /add-driver <file.inf> [/install]      publishes the INF as the next oemN.inf (same content: reused)
//   /delete-driver <oemN.inf> [/uninstall] [/force]   removes that package
using System.Text.RegularExpressions;

namespace PnpUtilStub;

internal static class Program
{
    private const string Store = "INF";

    private static int Main(string[] args)
    {
        Console.WriteLine("Microsoft PnP Utility");
        Console.WriteLine();
        var verb = args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty;
        if (verb == "/enum-drivers")
            return EnumDrivers();
        // The /install flag is ignored here: the INF is only copied into the store, whereas the
        // real pnputil also installs the package on matching devices.
        if (verb == "/add-driver" && args.Length > 1)
            return AddDriver(args[1]);
        // /uninstall and /force are ignored and the file is simply deleted, while the real pnputil
        // removes the driver from devices only with /uninstall and refuses to delete a package
        // still in use unless /force is given.
        if (verb == "/delete-driver" && args.Length > 1)
            return DeleteDriver(args[1]);

        Console.WriteLine("Usage: pnputil /enum-drivers | /add-driver <inf> [/install] | /delete-driver <oem#.inf> [/uninstall] [/force]");
        return 87; // ERROR_INVALID_PARAMETER
    }

    private static int EnumDrivers()
    {
        foreach (var path in Published())
        {
            var version = ReadVersionSection(File.ReadAllLines(path));
            var driverVer = Field(version, "DriverVer").Split(',');
            // Blocks here lack the Original Name and Signer Name lines that the real tool prints
            // for each package.
            Console.WriteLine($"Published Name:     {Path.GetFileName(path)}");
            Console.WriteLine($"Provider Name:      {Field(version, "Provider")}");
            Console.WriteLine($"Class Name:         {Field(version, "Class")}");
            Console.WriteLine($"Class GUID:         {Field(version, "ClassGuid")}");
            Console.WriteLine($"Driver Version:     {driverVer[0].Trim()} {(driverVer.Length > 1 ? driverVer[1].Trim() : string.Empty)}");
            Console.WriteLine();
        }
        return 0;
    }

    private static int AddDriver(string infPath)
    {
        Console.WriteLine($"Adding driver package:  {Path.GetFileName(infPath)}");
        if (!File.Exists(infPath))
        {
            Console.WriteLine("Failed to add driver package: The system cannot find the file specified.");
            return 2; // ERROR_FILE_NOT_FOUND
        }

        var content = File.ReadAllBytes(infPath);
        var existing = Published().FirstOrDefault(path => File.ReadAllBytes(path).SequenceEqual(content));
        if (existing is not null)
        {
            Console.WriteLine("Driver package is up-to-date.");
            Console.WriteLine($"Published Name:         {Path.GetFileName(existing)}");
            return 0;
        }

        Directory.CreateDirectory(Store);
        var next = Published().Select(Number).DefaultIfEmpty(-1).Max() + 1;
        var published = $"oem{next}.inf";
        File.WriteAllBytes(Path.Combine(Store, published), content);
        Console.WriteLine("Driver package added successfully.");
        Console.WriteLine($"Published Name:         {published}");
        return 0;
    }

    private static int DeleteDriver(string publishedName)
    {
        var path = Path.Combine(Store, Path.GetFileName(publishedName));
        if (!Regex.IsMatch(Path.GetFileName(publishedName), @"^oem\d+\.inf$", RegexOptions.IgnoreCase) || !File.Exists(path))
        {
            Console.WriteLine("Failed to delete driver package: The system cannot find the file specified.");
            return 2;
        }

        File.Delete(path);
        Console.WriteLine("Driver package deleted successfully.");
        return 0;
    }

    private static IEnumerable<string> Published() =>
        Directory.Exists(Store)
            ? Directory.GetFiles(Store, "oem*.inf").Where(path => Number(path) >= 0).OrderBy(Number)
            : Enumerable.Empty<string>();

    private static int Number(string path) =>
        Regex.Match(Path.GetFileName(path), @"^oem(\d+)\.inf$", RegexOptions.IgnoreCase) is { Success: true } m
            ? int.Parse(m.Groups[1].Value)
            : -1;

    /// <summary>[Version] entries with %token% values resolved from [Strings].</summary>
    private static Dictionary<string, string> ReadVersionSection(string[] lines)
    {
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in lines)
        {
            var line = raw.Split(';')[0].Trim();
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                sections[line.Trim('[', ']')] = current;
            }
            else if (line.Contains('='))
            {
                var parts = line.Split(new[] { '=' }, 2);
                current[parts[0].Trim()] = parts[1].Trim().Trim('"');
            }
        }

        var strings = sections.TryGetValue("Strings", out var s) ? s : new Dictionary<string, string>();
        var version = sections.TryGetValue("Version", out var v) ? v : new Dictionary<string, string>();
        return version.ToDictionary(
            pair => pair.Key,
            pair => Regex.Replace(pair.Value, "%([^%]+)%", m => strings.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value),
            StringComparer.OrdinalIgnoreCase);
    }

    private static string Field(Dictionary<string, string> section, string key) =>
        section.TryGetValue(key, out var value) ? value : string.Empty;
}
