// Stand-in for the UNISOC command-line flashing engine CmdDloader.exe, started by CmdDloaderRunner
// as `CmdDloader.exe -Pac <file> -Port <n|0> -Timeout <ms>`. It reads the .pac in chunks, looks for
// the phone on COMn (0 = any) in the registry the program reads (ComPortSource; the phone stand-in
// writes it), prints the lines the program parses and ends with "Download Result = Passed" (exit 0)
// or "Download Result = Failed; Error Message = <reason>" (exit 1). -Timeout is accepted only: the
// runner enforces it by killing the process. As the engine does, it keeps each run's lines in a
// log under Log/<yyyy_MM_dd>/ beside it (Bin/Log, which the diagnostic export collects).
// A .pac whose text holds STARTUP-FAIL makes it crash at startup as the real engine does on a broken
// PC (old driver, missing VC++ runtime): it prints "Startup Fail" and exits with 0xC0000005.
using FlashTool;
using Microsoft.Win32;

namespace CmdDloader;

internal static class Program
{
    private const int Packets = 4;
    private const int ChunksPerPacket = 4;

    private static int Main(string[] args)
    {
        var logDir = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Log", DateTime.Now.ToString("yyyy_MM_dd")));
        using var log = new StreamWriter(Path.Combine(logDir.FullName, $"CmdDloader_{DateTime.Now:HHmmss_fff}.log")) { AutoFlush = true };
        Console.SetOut(new Tee(Console.Out, log));

        var pac = Arg(args, "-Pac");
        int.TryParse(Arg(args, "-Port"), out var portNumber);

        FileStream file;
        try
        {
            file = File.OpenRead(pac);
        }
        catch (Exception ex)
        {
            return Fail("Bad header: packet cannot be opened (" + ex.GetType().Name + ")");
        }

        using (file)
        {
            if (file.Length == 0)
                return Fail("Bad header: packet is empty");
            if (File.ReadAllText(pac).Contains("STARTUP-FAIL"))
            {
                Console.WriteLine("Startup Fail");
                return unchecked((int)0xC0000005);
            }

            // The engine waits a little for the phone to show up, as after a replug.
            var phone = FindPhone(portNumber);
            for (var i = 0; phone == null && i < 12; i++)
            {
                Thread.Sleep(250);
                phone = FindPhone(portNumber);
            }
            if (phone == null)
                return Fail(portNumber > 0 ? $"No phone found on COM{portNumber}" : "No phone found");

            var (port, imei) = phone.Value;
            Console.WriteLine("Insert Device: " + port);
            Console.WriteLine("Start loading packet");
            Console.WriteLine("Start Downloading");

            var chunkSize = (int)Math.Max(1, (file.Length + Packets * ChunksPerPacket - 1) / (Packets * ChunksPerPacket));
            var buffer = new byte[chunkSize];
            long done = 0;
            for (var chunk = 1; chunk <= Packets * ChunksPerPacket; chunk++)
            {
                Thread.Sleep(250);
                if (!ComPortSource.GetComPortsWithNames().ContainsKey(port))
                    return Fail($"Uart send error: {port} went away during download");
                try
                {
                    done += file.Read(buffer, 0, chunkSize);
                }
                catch (IOException ex)
                {
                    return Fail("Bad header: packet cannot be read (" + ex.GetType().Name + ")");
                }
                var packet = (chunk - 1) / ChunksPerPacket + 1;
                var percent = ((chunk - 1) % ChunksPerPacket + 1) * 100 / ChunksPerPacket;
                Console.WriteLine($"No.{packet} {done}/{file.Length} bytes Progress: {percent}%");
            }

            Console.WriteLine("Downloading Finished");
            Console.WriteLine("IMEI: " + imei);
            Console.WriteLine("PORT: " + port);
            Console.WriteLine("Download Result = Passed");
            return 0;
        }
    }

    private static string? Arg(string[] args, string name)
    {
        var i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    /// <summary>
    /// The first published port (the given one when portNumber > 0) whose device instance holds an
    /// IMEI, i.e. a phone that answers.
    /// </summary>
    private static (string Port, string Imei)? FindPhone(int portNumber)
    {
        foreach (var entry in ComPortSource.GetComPortsWithNames())
        {
            if (portNumber > 0 && !string.Equals(entry.Key, "COM" + portNumber, StringComparison.OrdinalIgnoreCase))
                continue;

            // "COMn | <bus>\<device>\<instance> | ID=... | Serial=..."
            var info = ComPortSource.GetUsbDeviceInfo(entry.Value)?.Split(new[] { " | " }, StringSplitOptions.None);
            if (info == null || info.Length < 2)
                continue;
            using var device = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + info[1]);
            if (device?.GetValue("IMEI") is string imei && imei.Length > 0)
                return (entry.Key, imei);
        }

        return null;
    }

    private sealed class Tee(TextWriter console, TextWriter log) : TextWriter
    {
        public override System.Text.Encoding Encoding => console.Encoding;
        public override void Write(char value) { console.Write(value); log.Write(value); }
    }

    private static int Fail(string reason)
    {
        Console.WriteLine("Download Result = Failed; Error Message = " + reason);
        return 1;
    }
}
