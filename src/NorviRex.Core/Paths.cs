/*
 * Resolves the per-user data locations under the local application data folder. Root, Logs and
 * Backups create their folder each time they are read. The file-path properties go through Root,
 * so they create only the root folder, never the file itself.
 */
namespace NorviRex.Core;

/// <summary>Where NorviRex keeps its files: %LOCALAPPDATA%\NorviRex. Folders are created on use.</summary>
public static class Paths
{
    public static string Root => Folder(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorviRex"));

    public static string Logs => Folder(Path.Combine(Root, "Logs"));
    public static string Backups => Folder(Path.Combine(Root, "Backups"));
    public static string LicenseFile => Path.Combine(Root, "license.dat");
    public static string SessionFile => Path.Combine(Root, "session.dat");
    public static string SettingsFile => Path.Combine(Root, "settings.json");

    private static string Folder(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }
}
