using System.Windows;
using System.Windows.Controls;
using NorviRex.App.ViewModels;

namespace NorviRex.App.Views.Pages;

public partial class TweaksPage : UserControl
{
    public TweaksPage()
    {
        InitializeComponent();
    }

    // Keep a category chip's visual state in sync with the selected category.
    private void Chip_Loaded(object sender, RoutedEventArgs e)
    {
        // Chips that are not bound to a CategoryFilter are ignored.
        if (sender is not RadioButton button || button.DataContext is not CategoryFilter filter)
            return;

        // On load a chip is checked only if its filter equals the currently selected category.
        if (DataContext is TweaksViewModel vm)
            button.IsChecked = vm.SelectedCategory == filter;
    }
}
