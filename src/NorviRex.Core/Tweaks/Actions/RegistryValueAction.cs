/*
 * Sets one registry value to a fixed DWORD or string as a tweak action. It hands every read,
 * write, snapshot and restore to RegistrySnapshot with its stored hive, key and name. Capture
 * records the prior state before Apply, IsApplied compares the live value with the target, and
 * Restore puts the recorded state back.
 */
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace NorviRex.Core.Tweaks.Actions;

public sealed class RegistryValueAction : ITweakAction
{
    private readonly RegistryHive _hive;
    private readonly string _keyPath;
    private readonly string _valueName;
    private readonly object _value;
    private readonly RegistryValueKind _kind;

    /// <summary>
    /// The constructor is private, so only the two factories create instances; this keeps _value an
    /// int for DWord and a string otherwise, which Describe relies on.
    /// </summary>
    private RegistryValueAction(RegistryHive hive, string keyPath, string valueName, object value, RegistryValueKind kind)
    {
        _hive = hive;
        _keyPath = keyPath;
        _valueName = valueName;
        _value = value;
        _kind = kind;
    }

    /// <summary>
    /// The unsigned value is stored by its bit pattern as int, as .NET reads REG_DWORD, e.g.
    /// 0xFFFFFFFF becomes -1.
    /// </summary>
    public static RegistryValueAction DWord(RegistryHive hive, string keyPath, string name, uint value)
        => new(hive, keyPath, name, unchecked((int)value), RegistryValueKind.DWord);

    public static RegistryValueAction String(RegistryHive hive, string keyPath, string name, string value)
        => new(hive, keyPath, name, value, RegistryValueKind.String);

    public string Describe()
    {
        // Casting back to uint displays -1 as "0xFFFFFFFF (4294967295)".
        var shown = _kind == RegistryValueKind.DWord ? $"0x{(uint)(int)_value:X} ({(uint)(int)_value})" : $"\"{_value}\"";
        return $"{RegistrySnapshot.HiveName(_hive)}\\{_keyPath}  →  {_valueName} = {shown}";
    }

    public bool IsApplied()
    {
        var (current, kind) = RegistrySnapshot.Read(_hive, _keyPath, _valueName);
        return RegistrySnapshot.AreEqual(current, kind, _value, _kind);
    }

    public JsonNode Capture() => RegistrySnapshot.Capture(_hive, _keyPath, _valueName);

    public void Apply() => RegistrySnapshot.Write(_hive, _keyPath, _valueName, _value, _kind);

    public void Restore(JsonNode snapshot) => RegistrySnapshot.Restore(_hive, _keyPath, _valueName, snapshot);
}
