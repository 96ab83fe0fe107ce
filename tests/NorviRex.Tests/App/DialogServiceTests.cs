/*
 * Checks that DialogService publishes a view model through CurrentChanged when a confirm or alert
 * is requested. The returned task stays pending until one of the view model's commands runs, and
 * then null is published.
 */
using NorviRex.App.Services;

namespace NorviRex.Tests.App;

public sealed class DialogServiceTests
{
    [Fact]
    public async Task Answering_a_dialog_completes_the_callers_task_and_clears_it()
    {
        var dialogs = new DialogService();
        var shown = new List<DialogViewModel?>();
        dialogs.CurrentChanged += shown.Add;

        var confirm = dialogs.ConfirmAsync("Empty Recycle Bin?", "Files are deleted for good.", "Empty", destructive: true);
        var dialog = Assert.Single(shown)!;
        Assert.Equal(("Empty", "Cancel", true), (dialog.ConfirmText, dialog.CancelText, dialog.IsDestructive));
        Assert.False(confirm.IsCompleted);

        dialog.CancelCommand.Execute(null);
        Assert.False(await confirm);
        Assert.Null(shown[^1]);

        // An alert has no cancel option and is answered through ConfirmCommand.
        var alert = dialogs.AlertAsync("Restart recommended", "Restart when convenient.");
        Assert.False(shown[^1]!.HasCancel);
        shown[^1]!.ConfirmCommand.Execute(null);
        await alert;
        Assert.Null(shown[^1]);
    }
}
