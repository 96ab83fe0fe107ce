using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;

namespace NorviRex.App.Services;

/// <summary>
/// One transient notification. <see cref="Kind"/> picks the accent colour and
/// glyph; the service removes it from <see cref="ToastService.Items"/> when its
/// display time elapses.
/// </summary>
public sealed record Toast(string Message, ToastKind Kind)
{
    public string Glyph => Kind switch
    {
        ToastKind.Success => "\uE73E", // CheckMark
        ToastKind.Warning => "\uE7BA", // Warning
        ToastKind.Error   => "\uEA39", // StatusErrorFull
        _                 => "\uE946"  // Info
    };
}

/// <summary>Small, transient notifications shown over the window.</summary>
public sealed class ToastService
{
    public ObservableCollection<Toast> Items { get; } = new();

    public void Success(string message) => Show(message, ToastKind.Success);
    public void Info(string message) => Show(message, ToastKind.Info);
    public void Warning(string message) => Show(message, ToastKind.Warning);
    public void Error(string message) => Show(message, ToastKind.Error);

    public void Show(string message, ToastKind kind)
    {
        // Toasts are raised from background continuations, but the collection
        // they land in is bound to the UI, so the hop belongs here rather than
        // at every call site.
        var dispatcher = Application.Current?.Dispatcher;
        // Without a running Application there is no dispatcher, so the message is dropped, not
        // queued.
        if (dispatcher is null) return;

        dispatcher.BeginInvoke(new Action(() =>
        {
            var toast = new Toast(message, kind);
            Items.Add(toast);

            // A toast storm shouldn't fill the window.
            while (Items.Count > 4) Items.RemoveAt(0);

            // Errors stay six seconds and everything else 3.5. Each toast gets its own timer.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(kind == ToastKind.Error ? 6 : 3.5) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                // Records compare by value, so this removes the first toast with the same message
                // and kind. That may be an equal earlier one.
                Items.Remove(toast);
            };
            timer.Start();
        }));
    }
}
