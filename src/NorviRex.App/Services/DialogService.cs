using NorviRex.App.Mvvm;

namespace NorviRex.App.Services;

/// <summary>A question or notice shown over the window; answering it completes the caller's task.</summary>
public sealed class DialogViewModel
{
    public DialogViewModel(string title, string message, string confirmText, string? cancelText, bool destructive, Action<bool> answer)
    {
        Title = title;
        Message = message;
        ConfirmText = confirmText;
        CancelText = cancelText;
        IsDestructive = destructive;
        ConfirmCommand = new RelayCommand(() => answer(true));
        CancelCommand = new RelayCommand(() => answer(false));
    }

    public string Title { get; }
    public string Message { get; }
    public string ConfirmText { get; }
    public string? CancelText { get; }
    public bool HasCancel => CancelText is not null;
    public bool IsDestructive { get; }
    public RelayCommand ConfirmCommand { get; }
    public RelayCommand CancelCommand { get; }
}

/// <summary>In-window dialogs: the shell shows <see cref="CurrentChanged"/>'s dialog over everything else.</summary>
public sealed class DialogService
{
    public event Action<DialogViewModel?>? CurrentChanged;

    public Task<bool> ConfirmAsync(string title, string message, string confirmText, bool destructive = false, string cancelText = "Cancel") =>
        Show(title, message, confirmText, cancelText, destructive);

    public Task AlertAsync(string title, string message) => Show(title, message, "OK", null, false);

    private Task<bool> Show(string title, string message, string confirmText, string? cancelText, bool destructive)
    {
        var answered = new TaskCompletionSource<bool>();
        CurrentChanged?.Invoke(new DialogViewModel(title, message, confirmText, cancelText, destructive, answer =>
        {
            CurrentChanged?.Invoke(null);
            answered.TrySetResult(answer);
        }));
        return answered.Task;
    }
}
