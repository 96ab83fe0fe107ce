using System.Windows;
using System.Windows.Media;

namespace NorviRex.App.Controls;

/// <summary>
/// Attached behavior: marks a control as a step of the guided tour.
/// </summary>
public static class Tour
{
    /// <summary>Key of the tour step. Null = not tourable.</summary>
    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.RegisterAttached("Key", typeof(string), typeof(Tour));

    /// <summary>
    /// Null or an unset key means the element is not a tour step.
    /// </summary>
    public static string? GetKey(DependencyObject d) => (string?)d.GetValue(KeyProperty);
    public static void SetKey(DependencyObject d, string? value) => d.SetValue(KeyProperty, value);

    /// <summary>
    /// First visible element under <paramref name="root"/> satisfying <paramref name="match"/>,
    /// breadth-first. Visibility is checked so a tour never spotlights a hidden element.
    /// </summary>
    public static FrameworkElement? Find(DependencyObject root, Func<FrameworkElement, bool> match)
    {
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);

        while (queue.Count > 0)
        {
            var node = queue.Dequeue();

            // Match runs only on visible elements. IsVisible is also false under a hidden
            // ancestor, so a hidden subtree's descendants are walked but never returned.
            if (node is FrameworkElement el && el.IsVisible && match(el))
                return el;

            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; i++)
                queue.Enqueue(VisualTreeHelper.GetChild(node, i));
        }

        // Null when no visible element matches, including when the root itself is hidden.
        return null;
    }
}
