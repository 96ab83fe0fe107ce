using System.Text.Json.Nodes;
using Microsoft.Win32;
using NorviRex.Core.Util;

namespace NorviRex.Core.Tweaks.Actions;

/// <summary>Reads and writes a service's startup type (<c>Services\&lt;name&gt;\Start</c>).</summary>
public sealed class ServiceStartupAction : ITweakAction
{
    private readonly string _serviceName;
    private readonly ServiceStartType _startType;

    public ServiceStartupAction(string serviceName, ServiceStartType startType)
    {
        _serviceName = serviceName;
        _startType = startType;
    }

    private string KeyPath => @"SYSTEM\CurrentControlSet\Services\" + _serviceName;

    public bool Exists()
    {
        using var root = RegistrySnapshot.OpenRoot(RegistryHive.LocalMachine);
        using var key = root.OpenSubKey(KeyPath);
        return key is not null;
    }

    public string Describe() => $"Service \"{_serviceName}\"  →  startup type {_startType}";

    public bool IsApplied()
    {
        var (value, _) = RegistrySnapshot.Read(RegistryHive.LocalMachine, KeyPath, "Start");
        // Start is read back as an Int32. A missing value or one of any other type counts as not
        // applied.
        return value is int start && start == (int)_startType;
    }

    public JsonNode Capture() => RegistrySnapshot.Capture(RegistryHive.LocalMachine, KeyPath, "Start");

    public void Apply()
    {
        // Without this check, Write would create a Services key for a service that is not
        // installed.
        if (!Exists())
        {
            return; // not installed on this machine — nothing to do, not an error
        }
        RegistrySnapshot.Write(RegistryHive.LocalMachine, KeyPath, "Start", (int)_startType, RegistryValueKind.DWord);

        // Changing the startup type does not stop a running service, so stop it now.
        if (_startType == ServiceStartType.Disabled)
        {
            ProcessRunner.Run("sc.exe", $"stop \"{_serviceName}\"", TimeSpan.FromSeconds(20));
        }
    }

    public void Restore(JsonNode snapshot)
    {
        // Same guard as Apply, so a restore does not create a key for a service that no longer
        // exists.
        if (!Exists())
        {
            return;
        }
        // The startup type is restored before sc start, because a service still marked Disabled
        // will not start.
        RegistrySnapshot.Restore(RegistryHive.LocalMachine, KeyPath, "Start", snapshot);

        // Only Automatic services are worth starting back up; Manual ones start on demand.
        if (snapshot["value"]?.GetValue<int>() == (int)ServiceStartType.Automatic)
        {
            ProcessRunner.Run("sc.exe", $"start \"{_serviceName}\"", TimeSpan.FromSeconds(20));
        }
    }
}
