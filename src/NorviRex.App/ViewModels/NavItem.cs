/*
 * Describes one navigation entry and creates its page lazily on first access, then reuses it, so
 * page state such as loaded or scanned flags survives navigation.
 */
using System;
using NorviRex.App.Mvvm;

namespace NorviRex.App.ViewModels;

public sealed class NavItem : ObservableObject
{
    private readonly Func<IPage> _factory;
    private bool _isSelected;
    private IPage? _page;

    public NavItem(string key, string title, string glyph, Func<IPage> factory)
    {
        _factory = factory;
        Key = key;
        Title = title;
        Glyph = glyph;
    }

    public string Key { get; }
    public string Title { get; }
    public string Glyph { get; }
    public IPage Page => _page ??= _factory();

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
