/*
 * Reads a registry string value as semicolon-separated options and checks or sets one of them.
 * Each option is a bare flag or a key=value pair, and keys are matched ignoring case. The other
 * options keep their order. Capture and Restore hand the whole value to RegistrySnapshot, not just
 * the one option.
 */
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace NorviRex.Core.Tweaks.Actions;

/// <summary>Edits one semicolon-delimited option inside a REG_SZ string value.</summary>
public sealed class RegistryOptionStringAction : ITweakAction
{
    private readonly RegistryHive _hive;
    private readonly string _keyPath;
    /// <summary>
    /// The value name is evaluated again on every call, so each method uses the current name.
    /// </summary>
    private readonly Func<string> _valueName;
    private readonly string _option;
    private readonly string _optionValue;

    public RegistryOptionStringAction(RegistryHive hive, string keyPath, Func<string> valueName,
        string option, string optionValue)
    {
        _hive = hive;
        _keyPath = keyPath;
        _valueName = valueName;
        _option = option;
        _optionValue = optionValue;
    }

    public string Describe() => $"{RegistrySnapshot.HiveName(_hive)}\\{_keyPath}  →  {_valueName()} : {_option}={_optionValue}";

    public bool IsApplied()
    {
        var raw = RegistrySnapshot.Read(_hive, _keyPath, _valueName()).Value as string;
        return raw is not null && Parse(raw).TryGetValue(_option, out string? value) && value == _optionValue;
    }

    public JsonNode Capture() => RegistrySnapshot.Capture(_hive, _keyPath, _valueName());

    public void Apply()
    {
        // A missing or non-string value parses as empty, so Apply then writes only this option.
        var opts = Parse(RegistrySnapshot.Read(_hive, _keyPath, _valueName()).Value as string ?? "");
        // An existing key keeps its position and a new key is appended.
        opts[_option] = _optionValue;
        // Example: "a;b=1" with b=2 becomes "a;b=2;", where flags stay without '=' and every entry
        // ends with ';'.
        string rebuilt = string.Concat(opts.Select(kv => kv.Key + (kv.Value is null ? "" : "=" + kv.Value) + ";"));
        RegistrySnapshot.Write(_hive, _keyPath, _valueName(), rebuilt, RegistryValueKind.String);
    }

    public void Restore(JsonNode snapshot) => RegistrySnapshot.Restore(_hive, _keyPath, _valueName(), snapshot);

    private static OrderedDictionary<string, string?> Parse(string raw)
    {
        var result = new OrderedDictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (string part in raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int eq = part.IndexOf('=');
            // Only the first '=' splits, so "k=a=b" stores the value "a=b". A leading '=' makes
            // the whole part a flag. Among duplicate keys the later entry wins.
            if (eq > 0)
                result[part[..eq]] = part[(eq + 1)..];
            else
                result[part] = null;
        }
        return result;
    }
}
