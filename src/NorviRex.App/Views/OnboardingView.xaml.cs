using System.Windows.Controls;

namespace NorviRex.App.Views;

public partial class OnboardingView : UserControl
{
    public OnboardingView()
    {
        // Only loads the XAML-defined content. This file adds no behaviour of its own.
        InitializeComponent();
    }
}
