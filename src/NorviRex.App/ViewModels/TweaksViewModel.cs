/*
 * Backs the tweaks page by wrapping each registered tweak in an item view model and showing them
 * through a filtered collection view. The filter combines the selected category with a
 * case-insensitive search over title and description, and changing either one re-runs it. The
 * profile commands apply a preset through ProfileFlow and then refresh every item's state, which
 * also happens on navigation to the page.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using NorviRex.App.Mvvm;
using NorviRex.App.Services;
using NorviRex.Core.Tweaks;

namespace NorviRex.App.ViewModels;

/// <summary>A selectable category entry in the filter list.</summary>
public sealed record CategoryFilter(string Title, TweakCategory? Category);

public sealed class TweaksViewModel : ObservableObject, IPage
{
    private CategoryFilter _selected;
    private string _search = "";

    public TweaksViewModel()
    {
        // The "All" entry has a null Category, so Matches skips the category test; putting it
        // first makes it the default selection below.
        var filters = new List<CategoryFilter> { new("All", null) };
        filters.AddRange(Enum.GetValues<TweakCategory>().Select(c => new CategoryFilter(CategoryTitle(c), c)));
        Categories = new ReadOnlyCollection<CategoryFilter>(filters);
        _selected = Categories[0];

        // Items is filled once here; the filter only hides entries and never adds or removes them.
        Items = [.. AppServices.Tweaks.All.Select(t => new TweakItemViewModel(t))];
        View = CollectionViewSource.GetDefaultView(Items);
        View.Filter = o => o is TweakItemViewModel item && Matches(item);

        ApplyEssentialCommand = new AsyncCommand(async () =>
        {
            await ProfileFlow.RunAsync(TweakProfile.Essential);
            await RefreshAllAsync();
        });
        ApplyCompetitiveCommand = new AsyncCommand(async () =>
        {
            await ProfileFlow.RunAsync(TweakProfile.Competitive);
            await RefreshAllAsync();
        });
        SelectCategoryCommand = new RelayCommand(p =>
        {
            if (p is CategoryFilter filter)
            {
                SelectedCategory = filter;
            }
        });
    }

    public ObservableCollection<TweakItemViewModel> Items { get; }
    public ICollectionView View { get; }
    public IReadOnlyList<CategoryFilter> Categories { get; }

    public CategoryFilter SelectedCategory
    {
        get => _selected;
        // SetProperty returns true only on a real change, so the view is refreshed only then.
        set { if (SetProperty(ref _selected, value)) View.Refresh(); }
    }

    public string Search
    {
        get => _search;
        set { if (SetProperty(ref _search, value)) View.Refresh(); }
    }

    public AsyncCommand ApplyEssentialCommand { get; }
    public AsyncCommand ApplyCompetitiveCommand { get; }
    public RelayCommand SelectCategoryCommand { get; }

    /// <summary>
    /// The refresh is not awaited, so navigation returns before the items finish updating.
    /// </summary>
    public void OnNavigatedTo() => _ = RefreshAllAsync();

    private async Task RefreshAllAsync()
    {
        // Items refresh one at a time, each awaited before the next starts.
        foreach (var item in Items)
        {
            await item.RefreshAsync();
        }
    }

    private bool Matches(TweakItemViewModel item)
    {
        // A specific category must match first; e.g. with Network selected and an empty search,
        // only Network tweaks pass.
        if (SelectedCategory.Category is { } category && item.Tweak.Category != category)
        {
            return false;
        }

        return string.IsNullOrWhiteSpace(Search)
            || item.Title.Contains(Search, StringComparison.OrdinalIgnoreCase)
            || item.Description.Contains(Search, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Categories without a title here fall back to their enum name.
    /// </summary>
    public static string CategoryTitle(TweakCategory category) => category switch
    {
        TweakCategory.Gaming => "Gaming",
        TweakCategory.InputLatency => "Input & Latency",
        TweakCategory.Performance => "Performance",
        TweakCategory.Network => "Network",
        TweakCategory.BackgroundBloat => "Background & Bloat",
        TweakCategory.Privacy => "Privacy",
        _ => category.ToString()
    };
}
