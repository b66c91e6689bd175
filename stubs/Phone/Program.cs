// Stand-in for a phone plugged into USB in flash (download) mode, as Windows publishes it: the
// serial port under HKLM\HARDWARE\DEVICEMAP\SERIALCOMM and its PnP device instance under
// HKLM\SYSTEM\CurrentControlSet\Enum\USB\VID_1782&PID_4D00\<instance> (FriendlyName,
// Device Parameters\PortName). The instance also carries the phone's IMEI, which the engine
// stand-in (CmdDloader) reads back. Under Mono set MONO_REGISTRY_PATH to share HKLM with the app.
//   phone plug <COMn> "<friendly name>" <imei>
//   phone unplug <COMn>
using Microsoft.Win32;

namespace Phone;

internal static class Program
{
    private const string SerialCommKey = @"HARDWARE\DEVICEMAP\SERIALCOMM";
    private const string DeviceKey = @"SYSTEM\CurrentControlSet\Enum\USB\VID_1782&PID_4D00";

    private static int Main(string[] args)
    {
        if (args.Length == 4 && args[0] == "plug")
        {
            var port = args[1].ToUpperInvariant();
            using (var instance = Registry.LocalMachine.CreateSubKey(DeviceKey + @"\" + port))
            {
                instance.SetValue("FriendlyName", args[2]);
                instance.SetValue("IMEI", args[3]);
                using var parameters = instance.CreateSubKey("Device Parameters");
                parameters.SetValue("PortName", port);
            }
            using (var serialComm = Registry.LocalMachine.CreateSubKey(SerialCommKey))
                serialComm.SetValue(@"\Device\SprdVCom" + port.Substring(3), port);
            Console.WriteLine($"plugged {port}: {args[2]} (IMEI {args[3]})");
            return 0;
        }

        if (args.Length == 2 && args[0] == "unplug")
        {
            var port = args[1].ToUpperInvariant();
            using (var serialComm = Registry.LocalMachine.OpenSubKey(SerialCommKey, true))
            {
                foreach (var name in serialComm?.GetValueNames() ?? new string[0])
                {
                    if (string.Equals(serialComm!.GetValue(name) as string, port, StringComparison.OrdinalIgnoreCase))
                        serialComm.DeleteValue(name);
                }
            }
            Registry.LocalMachine.DeleteSubKeyTree(DeviceKey + @"\" + port, false);
            Console.WriteLine($"unplugged {port}");
            return 0;
        }

        Console.Error.WriteLine("usage: phone plug <COMn> \"<friendly name>\" <imei> | phone unplug <COMn>");
        return 2;
    }
}
