using System.Windows.Controls;

namespace NorviRex.App.Views.Pages;

public partial class BoosterPage : UserControl
{
    public BoosterPage()
    {
        // Only loads the XAML-defined content. This file adds no behaviour of its own.
        InitializeComponent();
    }
}
