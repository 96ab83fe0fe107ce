/*
 * Pins down RegistrySnapshot.AreEqual, which compares a current registry value and kind with an
 * expected value and kind.
 */
using Microsoft.Win32;
using NorviRex.Core.Tweaks.Actions;

namespace NorviRex.Tests.Core;

public sealed class RegistrySnapshotTests
{
    [Fact]
    public void AreEqual_matches_kinds_strings_and_arrays_the_way_IsApplied_needs()
    {
        Assert.True(RegistrySnapshot.AreEqual(1, RegistryValueKind.DWord, 1, RegistryValueKind.DWord));
        // A null current value, a different value type, or a different numeric kind all count as
        // unequal, even when the number itself matches.
        Assert.False(RegistrySnapshot.AreEqual(null, RegistryValueKind.Unknown, 1, RegistryValueKind.DWord));
        Assert.False(RegistrySnapshot.AreEqual("1", RegistryValueKind.String, 1, RegistryValueKind.DWord));
        Assert.False(RegistrySnapshot.AreEqual(1, RegistryValueKind.QWord, 1, RegistryValueKind.DWord));

        // String and ExpandString are expected to match each other and to compare without case, so
        // %SystemRoot%\X equals %systemroot%\x.
        Assert.True(RegistrySnapshot.AreEqual("%SystemRoot%\\X", RegistryValueKind.ExpandString, "%systemroot%\\x", RegistryValueKind.String));
        Assert.False(RegistrySnapshot.AreEqual("0", RegistryValueKind.String, "1", RegistryValueKind.String));

        // Byte and string arrays compare element by element, so both the contents and the length
        // must match.
        Assert.True(RegistrySnapshot.AreEqual(new byte[] { 2, 0 }, RegistryValueKind.Binary, new byte[] { 2, 0 }, RegistryValueKind.Binary));
        Assert.False(RegistrySnapshot.AreEqual(new byte[] { 3, 0 }, RegistryValueKind.Binary, new byte[] { 2, 0 }, RegistryValueKind.Binary));
        Assert.True(RegistrySnapshot.AreEqual(new[] { "a", "b" }, RegistryValueKind.MultiString, new[] { "a", "b" }, RegistryValueKind.MultiString));
        Assert.False(RegistrySnapshot.AreEqual(new[] { "a" }, RegistryValueKind.MultiString, new[] { "a", "b" }, RegistryValueKind.MultiString));
    }
}
