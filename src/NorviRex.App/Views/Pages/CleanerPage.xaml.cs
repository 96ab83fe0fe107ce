using System.Windows.Controls;

namespace NorviRex.App.Views.Pages;

public partial class CleanerPage : UserControl
{
    public CleanerPage()
    {
        // Only loads the XAML-defined content. This file adds no behaviour of its own.
        InitializeComponent();
    }
}
