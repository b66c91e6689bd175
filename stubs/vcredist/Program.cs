// Stand-in for the Microsoft Visual C++ Redistributable x86 installers the program bundles in
// vcredist/: vc_redist.x86.exe (2015-2022, "/install /quiet /norestart") and vcredist2010_x86.exe
// (2010, "/passive /norestart"). One build under both names; the file name it runs as picks the
// runtime. Installing a runtime here means writing the registry values its installer leaves in
// HKLM (Installed=1, Version), the values the program checks.
using System.Reflection;
using Microsoft.Win32;

namespace VcRedistStub;

internal static class Program
{
    private static int Main(string[] args)
    {
        var name = Path.GetFileName(Assembly.GetEntryAssembly()!.Location);
        var is2010 = name.Contains("2010");
        var key = is2010 ? @"SOFTWARE\Microsoft\VisualStudio\10.0\VC\VCRedist\x86" : @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\X86";
        var version = is2010 ? "v10.0.40219.325" : "v14.38.33135.00";

        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using var runtime = hklm.CreateSubKey(key);
        runtime.SetValue("Installed", 1, RegistryValueKind.DWord);
        runtime.SetValue("Version", version);
        Console.WriteLine($"{name}: runtime {version} installé ({key}).");
        return 0;
    }
}
