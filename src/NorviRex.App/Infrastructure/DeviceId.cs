using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace NorviRex.App.Infrastructure;

/// <summary>A stable id of this PC for the licence's device lock: a hash of Windows' MachineGuid.</summary>
public static class DeviceId
{
    public static string Current { get; } = Compute();

    private static string Compute()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machineGuid = key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("NorviRex:" + machineGuid)));
    }
}
