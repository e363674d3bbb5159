/*
 * Asks the user to confirm a profile wipe: Confirm closes the dialog with a true result, Cancel
 * dismisses it, and neither performs the wipe itself.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using CydeLia.Core.Helpers;
using CydeLia.Core.ALDEREL;

namespace CydeLia.Launcher.Dialogs.Profile;

public partial class ProfileWipeDialog
{
    [Inject] private LocaleHelper LocaleHelper { get; set; }

    [Parameter] public MiniProfile MiniProfile { get; set; }

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }

    private void Confirm()
    {
        MudDialog.Close(DialogResult.Ok(true));
    }

    private void Cancel()
    {
        MudDialog.Cancel();
    }
}
