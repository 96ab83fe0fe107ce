/*
 * Holds one cleanup category row: whether it is selected (defaulting to the target's own setting)
 * and, after a scan, its size and file count. A null Bytes means the category has not been
 * scanned. Format.Bytes renders byte counts in 1024-based units.
 */
using NorviRex.App.Mvvm;
using NorviRex.App.Services;
using NorviRex.App.ViewModels;
using NorviRex.Core.Cleaning;

namespace NorviRex.App.ViewModels;

// One category row.
public sealed class CleanTargetViewModel : ObservableObject
{
    private bool _isSelected;
    private long? _bytes;
    private int _files;

    public CleanTargetViewModel(CleanTarget target)
    {
        _isSelected = target.SelectedByDefault;
        Target = target;
    }

    public CleanTarget Target { get; }
    public string Title => Target.Title;
    public string Description => Target.Description;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public long? Bytes
    {
        get => _bytes;
        // SizeText depends on both Bytes and Files, so a change to either also re-announces it.
        set { if (SetProperty(ref _bytes, value)) OnPropertyChanged(nameof(SizeText)); }
    }

    public int Files
    {
        get => _files;
        set { if (SetProperty(ref _files, value)) OnPropertyChanged(nameof(SizeText)); }
    }

    public string SizeText => Bytes is long bytes ? $"{Format.Bytes(bytes)} · {Files:N0} files" : "Not scanned";
}

public static class Format
{
    public static string Bytes(long bytes)
    {
        const double kb = 1024, mb = kb * 1024, gb = mb * 1024;
        // Picks the largest unit the value reaches. 1023 gives "1023 B", 1024 gives "1 KB", and
        // 5,242,880 gives "5.0 MB". GB shows two decimals, MB one, and KB none.
        return bytes switch
        {
            >= (long)gb => $"{bytes / gb:0.00} GB",
            >= (long)mb => $"{bytes / mb:0.0} MB",
            >= (long)kb => $"{bytes / kb:0} KB",
            _ => $"{bytes} B"
        };
    }
}
