using System.Windows.Controls;

namespace NorviRex.App.Views.Pages;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        // Only loads the XAML-defined content. This file adds no behaviour of its own.
        InitializeComponent();
    }
}
