/*
 * Copies a PasswordBox's text into a string property of its DataContext, naming that property
 * through the PropertyName attached property. Setting the name hooks PasswordChanged, and each
 * change then finds the property by reflection on the current DataContext. Values flow only from
 * the box to the view model.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace NorviRex.App.Controls;

/// <summary>
/// Attached property that binds PasswordBox.Password to the view model.
/// PasswordBox.Password is intentionally not a DependencyProperty (security), so it
/// cannot be data-bound directly.
/// </summary>
public static class PasswordBinding
{
    public static readonly DependencyProperty PropertyNameProperty =
        DependencyProperty.RegisterAttached("PropertyName", typeof(string), typeof(PasswordBinding),
            new PropertyMetadata(null, OnAttach));

    public static string? GetPropertyName(DependencyObject d) => (string?)d.GetValue(PropertyNameProperty);
    public static void SetPropertyName(DependencyObject d, string? value) => d.SetValue(PropertyNameProperty, value);

    private static void OnAttach(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box) return;

        // Removing the handler first means setting the name again never adds a second one.
        box.PasswordChanged -= OnPasswordChanged;
        box.PasswordChanged += OnPasswordChanged;
    }

    private static void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        var box = (PasswordBox)sender;
        var vm = box.DataContext;
        if (vm is null) return;

        // The name is read on every change, so a rename takes effect without rehooking.
        string? propertyName = GetPropertyName(box);
        if (propertyName is null) return;

        PropertyInfo? prop = vm.GetType().GetProperty(propertyName);
        // A missing, read-only or non-string property is ignored without error.
        if (prop is not null && prop.CanWrite && prop.PropertyType == typeof(string))
            prop.SetValue(vm, box.Password);
    }
}
