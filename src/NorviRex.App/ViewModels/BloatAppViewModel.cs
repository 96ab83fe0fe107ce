/*
 * Wraps one debloat catalog entry as a selectable list row, starting its checkbox from the entry's
 * default selection and exposing its name and description.
 */
using NorviRex.App.Mvvm;
using NorviRex.Core.Debloat;

namespace NorviRex.App.ViewModels;

public sealed class BloatAppViewModel : ObservableObject
{
    private bool _isSelected;

    public BloatAppViewModel(BloatApp app)
    {
        _isSelected = app.SelectedByDefault;
        App = app;
    }

    public BloatApp App { get; }
    public string Name => App.DisplayName;
    public string Description => App.Description;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }
}
