using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace FlashTool;

/// <summary>
/// Lists the serial ports Windows publishes in the registry: the port names from
/// HARDWARE\DEVICEMAP\SERIALCOMM, and for each its PnP friendly name, e.g. "SPRD U2S Diag (COM5)",
/// from the device instance under SYSTEM\CurrentControlSet\Enum whose Device Parameters\PortName
/// is that port. Runs on the UI timer, so it never throws.
/// </summary>
public static class ComPortSource
{
    private const string SerialCommKey = @"HARDWARE\DEVICEMAP\SERIALCOMM";
    private const string EnumKey = @"SYSTEM\CurrentControlSet\Enum";

    /// <summary>
    /// "COMn" -> friendly name (the port name itself when the device has none); empty when no
    /// port is published or the registry cannot be read.
    /// </summary>
    public static Dictionary<string, string> GetComPortsWithNames()
    {
        var ports = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using (var serialComm = Registry.LocalMachine.OpenSubKey(SerialCommKey))
            {
                if (serialComm == null)
                    return ports;

                foreach (var valueName in serialComm.GetValueNames())
                {
                    if (serialComm.GetValue(valueName) is string port && !string.IsNullOrWhiteSpace(port))
                        ports[port.Trim()] = port.Trim();
                }
            }

            // The device tree is walked only until every published port has its name: this runs
            // twice a second, and Enum holds thousands of keys on a real machine.
            var unnamed = new HashSet<string>(ports.Keys, StringComparer.OrdinalIgnoreCase);
            if (unnamed.Count > 0)
            {
                foreach (var device in EnumerateDevices())
                {
                    if (!string.IsNullOrWhiteSpace(device.FriendlyName) && unnamed.Remove(device.Port))
                        ports[device.Port] = device.FriendlyName;
                    if (unnamed.Count == 0)
                        break;
                }
            }
        }
        catch
        {
            ports.Clear();
        }

        return ports;
    }

    /// <summary>
    /// Describes the device whose friendly name is given: its enumerator path, VID/PID and
    /// instance (serial); null when no such device is registered.
    /// </summary>
    public static string? GetUsbDeviceInfo(string friendlyName)
    {
        try
        {
            foreach (var device in EnumerateDevices())
            {
                if (!string.Equals(device.FriendlyName, friendlyName, StringComparison.OrdinalIgnoreCase))
                    continue;

                var parts = device.InstancePath.Split('\\');
                string hardwareId = parts.Length > 1 ? parts[1] : "";
                string serial = parts.Length > 2 ? parts[2] : "";
                return $"{device.Port} | {device.InstancePath} | ID={hardwareId} | Serial={serial}";
            }
        }
        catch
        {
        }

        return null;
    }

    private static IEnumerable<(string Port, string FriendlyName, string InstancePath)> EnumerateDevices()
    {
        using var enumRoot = Registry.LocalMachine.OpenSubKey(EnumKey);
        if (enumRoot == null)
            yield break;

        foreach (var bus in enumRoot.GetSubKeyNames())
        {
            using var busKey = enumRoot.OpenSubKey(bus);
            if (busKey == null)
                continue;

            foreach (var deviceId in busKey.GetSubKeyNames())
            {
                using var deviceKey = busKey.OpenSubKey(deviceId);
                if (deviceKey == null)
                    continue;

                foreach (var instanceId in deviceKey.GetSubKeyNames())
                {
                    using var instanceKey = deviceKey.OpenSubKey(instanceId);
                    using var parameters = instanceKey?.OpenSubKey("Device Parameters");
                    if (parameters?.GetValue("PortName") is string port && !string.IsNullOrWhiteSpace(port))
                    {
                        yield return (port.Trim(), instanceKey!.GetValue("FriendlyName") as string ?? "",
                            $@"{bus}\{deviceId}\{instanceId}");
                    }
                }
            }
        }
    }
}

public sealed partial class DiagnosticsExporter
{
    private static Dictionary<string, string> GetComPorts() => ComPortSource.GetComPortsWithNames();
}
