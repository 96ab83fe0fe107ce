/*
 * Reads, writes, deletes and snapshots single registry values in the 64-bit view so a change can
 * be undone. Capture turns a value into a JSON object holding whether it exists, its kind and a
 * kind-specific JSON form. Restore takes that object back and either rewrites the value with its
 * original kind or deletes it if it was absent. AreEqual lets callers test whether a live value
 * already matches a target.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace NorviRex.Core.Tweaks.Actions;

internal static class RegistrySnapshot
{
    /// <summary>
    /// The 64-bit view keeps a 32-bit process from being redirected to WOW6432Node; callers dispose
    /// the returned key.
    /// </summary>
    public static RegistryKey OpenRoot(RegistryHive hive) =>
        RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);

    /// <summary>
    /// Short prefixes for messages; other hives fall back to the enum name.
    /// </summary>
    public static string HiveName(RegistryHive hive) => hive switch
    {
        RegistryHive.CurrentUser => "HKCU",
        RegistryHive.LocalMachine => "HKLM",
        RegistryHive.ClassesRoot => "HKCR",
        RegistryHive.Users => "HKU",
        _ => hive.ToString(),
    };

    /// <summary>Reads a value and its exact kind where the platform exposes one.</summary>
    public static (object? Value, RegistryValueKind Kind) Read(RegistryHive hive, string keyPath, string valueName)
    {
        using var root = OpenRoot(hive);
        using var key = root.OpenSubKey(keyPath);
        if (key is null)
        {
            // A missing key is reported the same way as a missing value.
            return (null, RegistryValueKind.Unknown);
        }

        // Read the stored text, not the expanded %SystemRoot%.
        var value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        return value is null ? (null, RegistryValueKind.Unknown) : (value, key.GetValueKind(valueName));
    }

    public static void Write(RegistryHive hive, string keyPath, string valueName, object value, RegistryValueKind kind)
    {
        using var root = OpenRoot(hive);
        // CreateSubKey builds any missing keys along the path and opens it writable; a null result
        // throws.
        using var key = root.CreateSubKey(keyPath, true) ?? throw new InvalidOperationException($"Cannot open {HiveName(hive)}\\{keyPath}");
        key.SetValue(valueName, value, kind);
    }

    public static void Delete(RegistryHive hive, string keyPath, string valueName)
    {
        using var root = OpenRoot(hive);
        using var key = root.OpenSubKey(keyPath, true);
        // A missing key or value is ignored, so deleting twice does no harm.
        key?.DeleteValue(valueName, throwOnMissingValue: false);
    }

    public static JsonNode Capture(RegistryHive hive, string keyPath, string valueName)
    {
        var (value, kind) = Read(hive, keyPath, valueName);
        if (value is null)
        {
            // Recording absence lets Restore delete a value that did not exist before the change.
            return new JsonObject { ["exists"] = false };
        }

        return new JsonObject
        {
            ["exists"] = true,
            ["kind"] = kind.ToString(),
            ["value"] = ToJson(value, kind),
        };
    }

    public static void Restore(RegistryHive hive, string keyPath, string valueName, JsonNode snapshot)
    {
        // A missing or false "exists" means the value was absent, so it is removed.
        if (snapshot["exists"]?.GetValue<bool>() != true)
        {
            Delete(hive, keyPath, valueName);
            return;
        }

        // The kind was stored by enum name, e.g. "DWord", and is parsed back here.
        var kind = Enum.Parse<RegistryValueKind>(snapshot["kind"]!.GetValue<string>());
        Write(hive, keyPath, valueName, FromJson(snapshot["value"]!, kind), kind);
    }

    /// <summary>Compares the stored value to the desired one, independently of .NET's type rendering.</summary>
    public static bool AreEqual(object? current, RegistryValueKind currentKind, object expected, RegistryValueKind expectedKind)
    {
        static bool IsString(RegistryValueKind k) =>
            k is RegistryValueKind.String or RegistryValueKind.ExpandString;

        if (current is null)
        {
            return false;
        }

        // A null current value never matches. REG_SZ and REG_EXPAND_SZ are treated as
        // interchangeable, so only the text decides for them.
        if (currentKind != expectedKind && !(IsString(currentKind) && IsString(expectedKind)))
        {
            return false;
        }
        // Arrays compare element by element; Equals on them would only compare references.
        if (current is byte[] currentBytes && expected is byte[] expectedBytes)
        {
            return currentBytes.AsSpan().SequenceEqual(expectedBytes);
        }
        if (current is string[] currentStrings && expected is string[] expectedStrings)
        {
            return currentStrings.SequenceEqual(expectedStrings);
        }
        if (current is string currentString && expected is string expectedString)
        {
            // Text compares without case, so "True" matches "true".
            return string.Equals(currentString, expectedString, StringComparison.OrdinalIgnoreCase);
        }
        // Boxed numbers compare by value, but only within the same type: an int 1 does not equal a
        // long 1.
        return current.Equals(expected);
    }

    /// <summary>
    /// Kinds not listed, such as Binary, are stored as Base64. A value that is not a byte array
    /// becomes an empty string.
    /// </summary>
    private static JsonNode ToJson(object value, RegistryValueKind kind) => kind switch
    {
        // REG_DWORD round-trips as Int32, which is the whole point of knowing the kind.
        RegistryValueKind.DWord => JsonValue.Create((int)value),
        RegistryValueKind.QWord => JsonValue.Create((long)value),
        RegistryValueKind.String or RegistryValueKind.ExpandString => JsonValue.Create((string)value),
        RegistryValueKind.MultiString => new JsonArray(((string[])value).Select(s => JsonValue.Create(s)).ToArray()),
        _ => JsonValue.Create(Convert.ToBase64String(value as byte[] ?? [])),
    };

    /// <summary>
    /// This is the inverse of ToJson, so a captured value is written back with the same .NET type.
    /// </summary>
    private static object FromJson(JsonNode node, RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.DWord => node.GetValue<int>(),
        RegistryValueKind.QWord => node.GetValue<long>(),
        RegistryValueKind.String or RegistryValueKind.ExpandString => node.GetValue<string>(),
        RegistryValueKind.MultiString => node.AsArray().Select(n => n!.GetValue<string>()).ToArray(),
        _ => Convert.FromBase64String(node.GetValue<string>()),
    };
}
