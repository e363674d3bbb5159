/*
 * Runs a single in-window dialog slot. ShowDialog renders a backdrop, puts the control into
 * DialogHost and shows DialogLayer; CloseDialog hides the layer and empties the host. The async
 * wrappers await the dialog's result task and close the dialog in finally. Because there is one
 * slot, showing a dialog replaces whatever was there. When the client size changes, the page
 * background is rebuilt, and the dialog backdrop is rebuilt as well if a dialog is open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CydeLia.Launcher.Controls;

namespace CydeLia.Launcher;

public partial class MainWindow
{
    public async Task<T> ShowDialogAsync<T>(Control dialog, Task<T> result)
    {
        // The backdrop snapshot is taken inside ShowDialog before DialogLayer becomes visible.
        ShowDialog(dialog);

        try
        {
            return await result;
        }
        finally
        {
            CloseDialog();
        }
    }

    private async Task ShowDialogAsync(Control dialog, Task result)
    {
        ShowDialog(dialog);

        try
        {
            await result;
        }
        finally
        {
            CloseDialog();
        }
    }

    private void ShowDialog(Control dialog)
    {
        RefreshDialogBackdrop();
        DialogHost.Content = dialog;
        DialogLayer.IsVisible = true;
    }

    private void CloseDialog()
    {
        DialogLayer.IsVisible = false;
        DialogHost.Content = null;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // The null check covers property changes that arrive before the named controls are
        // assigned during construction.
        if (change.Property == ClientSizeProperty && PageBackground is not null)
        {
            RebuildBackdrop();
        }
    }

    private void RebuildBackdrop()
    {
        Backdrop.RebuildPage(ClientSize, RenderScaling, _config.GetConfig().UseBackground);
        PageBackground.Source = Backdrop.Page;

        if (DialogLayer.IsVisible)
        {
            RefreshDialogBackdrop();
        }
    }

    private void RefreshDialogBackdrop()
    {
        double scale = RenderScaling;
        PixelSize pixelSize = PixelSize.FromSize(PageLayer.Bounds.Size, scale);
        // Bounds are zero before layout, and RenderTargetBitmap needs a positive size, so the
        // refresh is skipped then.
        if (pixelSize.Width <= 0 || pixelSize.Height <= 0)
        {
            return;
        }

        // DPI of 96 times the scale renders at device pixels: with scale 1.5, bounds of 1280x720
        // give a 1920x1080 bitmap at 144 DPI. The bitmap is disposed when this method returns.
        using var target = new RenderTargetBitmap(pixelSize, new Vector(96 * scale, 96 * scale));
        target.Render(PageLayer);

        Backdrop.RebuildDialog(target, scale);
        DialogBackdrop.Source = Backdrop.DialogPage;
    }
}
