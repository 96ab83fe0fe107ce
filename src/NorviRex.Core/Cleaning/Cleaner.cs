using System.Runtime.InteropServices;
using NorviRex.Core.Logging;
using NorviRex.Core.Native;

namespace NorviRex.Core.Cleaning;

/// <summary>A kind of junk the cleaner can remove, and the folders it lives in.</summary>
public sealed class CleanTarget
{
    public required string Title { get; init; }
    public required string Description { get; init; }
    public bool SelectedByDefault { get; init; }

    /// <summary>Emptied through the shell rather than by deleting files in folders.</summary>
    public bool IsRecycleBin { get; init; }

    /// <summary>
    /// Left empty for the Recycle Bin, which is handled through the shell instead.
    /// </summary>
    public IReadOnlyList<string> Folders { get; init; } = [];
}

public sealed record CleanResult(long Bytes, int Files);

/// <summary>Finds and deletes junk files. Files that are in use are skipped and not counted as freed.</summary>
public static class Cleaner
{
    private static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string Windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    public static IReadOnlyList<CleanTarget> Targets { get; } =
    [
        new CleanTarget
        {
            Title = "Temporary files",
            Description = "Files apps left behind in your temp folder.",
            SelectedByDefault = true,
            Folders = [Path.GetTempPath()],
        },
        new CleanTarget
        {
            Title = "Windows temporary files",
            Description = "Leftovers from installers and Windows itself.",
            SelectedByDefault = true,
            Folders = [Path.Combine(Windows, "Temp")],
        },
        new CleanTarget
        {
            Title = "DirectX shader cache",
            Description = "Compiled shaders. They are rebuilt as you play, so the first match after cleaning may stutter.",
            Folders = [Path.Combine(LocalAppData, "D3DSCache"), Path.Combine(LocalAppData, "NVIDIA", "DXCache"), Path.Combine(LocalAppData, "AMD", "DxCache")],
        },
        new CleanTarget
        {
            Title = "Fortnite logs",
            Description = "Log files Fortnite writes every session.",
            SelectedByDefault = true,
            Folders = [Path.Combine(LocalAppData, "FortniteGame", "Saved", "Logs")],
        },
        new CleanTarget
        {
            Title = "Windows Update cache",
            Description = "Update files Windows already downloaded and installed.",
            SelectedByDefault = true,
            Folders = [Path.Combine(Windows, "SoftwareDistribution", "Download")],
        },
        new CleanTarget
        {
            Title = "Recycle Bin",
            Description = "Files you deleted. Emptying it removes them for good.",
            IsRecycleBin = true,
        },
    ];

    /// <summary>
    /// Scan and Clean share one walk, so a scan reports exactly what a clean would count if every
    /// file could be deleted.
    /// </summary>
    public static CleanResult Scan(CleanTarget target) => target.IsRecycleBin ? QueryRecycleBin() : Walk(target, delete: false);

    public static CleanResult Clean(CleanTarget target)
    {
        if (!target.IsRecycleBin)
        {
            return Walk(target, delete: true);
        }
        // The contents are measured before emptying, since afterwards the bin reports nothing.
        // They count as freed only when the empty call returns 0.
        var contents = QueryRecycleBin();
        // Empties every drive's bin with no confirmation dialog, no progress window and no sound.
        int hr = NativeMethods.SHEmptyRecycleBin(0, null,
            NativeMethods.SHERB_NOCONFIRMATION | NativeMethods.SHERB_NOPROGRESSUI | NativeMethods.SHERB_NOSOUND);
        return hr == 0 ? contents : new CleanResult(0, 0);
    }

    private static CleanResult Walk(CleanTarget target, bool delete)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        long bytes = 0;
        int files = 0;
        // Folders that do not exist are skipped, so a target with several cache locations works
        // with any subset present.
        foreach (var folder in target.Folders.Where(Directory.Exists))
        {
            foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", options))
            {
                try
                {
                    // The length is read before deleting. A file whose delete throws is added to
                    // neither total, and only files are removed, never folders.
                    long length = file.Length;
                    if (delete)
                    {
                        file.Delete();
                    }
                    bytes += length;
                    files++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // In use or protected: skipped.
                }
            }
        }
        if (delete)
        {
            // Logged only for a real clean, not for a scan.
            Log.Info($"Cleaned {target.Title}: {files} files, {bytes} bytes");
        }
        return new CleanResult(bytes, files);
    }

    private static CleanResult QueryRecycleBin()
    {
        var info = new NativeMethods.SHQUERYRBINFO { cbSize = Marshal.SizeOf<NativeMethods.SHQUERYRBINFO>() };
        // A failed query reports zero bytes and zero items rather than throwing.
        return NativeMethods.SHQueryRecycleBin(null, ref info) == 0
            ? new CleanResult(info.i64Size, (int)info.i64NumItems)
            : new CleanResult(0, 0);
    }
}
