/*
 * Manages named presets from a Blazor page: lists them, opens one into an editable bundle, and
 * saves, creates, duplicates or deletes presets through the injected edit service. The page state
 * is shared by all handlers: the list, the selected name, the opened preset with its bundle, and a
 * dirty flag. The flag is set by edits and cleared whenever a preset is opened, saved or deleted.
 * Presets changed in other tabs arrive as an event subscribed in OnInitialized and removed in
 * Dispose, which rebuilds the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using SAIN.Preset.Shared.Preset;
using SAINServerMod.Web.Services;

namespace SAINServerMod.Web.Pages;

/// <summary>
/// Code-behind for <c>/sain/presets</c>. Master: a list of named presets (defaults first,
/// then customs); detail: the edited preset's full model via the shared
/// <c>PresetEditorBody</c>.
/// </summary>
public partial class SainPresetsPage : IDisposable
{
    [Inject] private ISnackbar Snackbar { get; set; }
    [Inject] private SAINServerMod.Services.PresetService PresetService { get; set; }
    [Inject] private SainPresetEditService Presets { get; set; }

    /// <summary>
    /// Starts empty so the markup can enumerate it before the first Reload.
    /// </summary>
    private IReadOnlyList<PresetListItem> _items = Array.Empty<PresetListItem>();
    private string _selectedName;
    private OpenedPreset _opened;
    private SAINPresetBundle _bundle;
    private bool _dirty;
    private string _newName = string.Empty;
    private string _baseName = string.Empty;
    private bool _showAdvanced;
    private bool _showDeveloper;
    /// <summary>
    /// Cleared by both SelectAsync and DeleteAsync, so a pending delete never outlives a selection
    /// change.
    /// </summary>
    private string _pendingDelete;

    protected override void OnInitialized()
    {
        Reload();
        // Keep the list in step with presets created/removed by other admin tabs.
        PresetService.CustomPresetsChanged += OnPresetsChangedExternally;
    }

    public void Dispose()
    {
        PresetService.CustomPresetsChanged -= OnPresetsChangedExternally;
    }

    /// <summary>
    /// The event can fire outside this component's render context, so InvokeAsync marshals the
    /// reload and re-render onto it.
    /// </summary>
    private void OnPresetsChangedExternally() => InvokeAsync(() =>
    {
        Reload();
        StateHasChanged();
    });

    private void Reload()
    {
        _items = Presets.ListAll();
        // Only an empty base name is filled in, so a user's choice survives reloads; with no
        // default presets it stays empty and CreateAsync warns.
        if (string.IsNullOrEmpty(_baseName))
        {
            var firstDefault = _items.FirstOrDefault(i => !i.IsCustom);
            _baseName = firstDefault?.Name ?? string.Empty;
        }
    }

    private async System.Threading.Tasks.Task SelectAsync(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        // Switching presets drops unsaved edits without asking; the snackbar only reports it.
        if (_dirty)
        {
            Snackbar.Add("Discarded unsaved changes.", Severity.Info);
        }

        _selectedName = name;
        _opened = await Presets.OpenAsync(name);
        // If OpenAsync returns null, the bundle is null too and SaveAsync does nothing.
        _bundle = _opened?.Bundle;
        _dirty = false;
        _pendingDelete = null;
    }

    private void MarkDirty() => _dirty = true;

    private async System.Threading.Tasks.Task SaveAsync()
    {
        if (_bundle == null || _opened == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_bundle.Info.Name))
        {
            Snackbar.Add("Preset needs a name.", Severity.Warning);
            return;
        }

        // A duplicated default keeps the default's name until edited; give it a suffix
        // on first save so it doesn't silently shadow the default.
        if (_opened.IsNewCustom && string.Equals(_bundle.Info.Name, _opened.OriginalName, StringComparison.Ordinal))
        {
            // For example, a new custom copied from "Default" and still named "Default" is saved
            // as "Default [Modified]".
            _bundle.Info.Name = _opened.OriginalName + " [Modified]";
        }

        // Save under the name the preset had when opened; Info.Name changes are a rename.
        var originalName = _opened.IsNewCustom ? null : _opened.OriginalName;
        var savedName = _bundle.Info.Name;

        await Presets.SaveAsync(_bundle, originalName);
        Snackbar.Add($"Saved '{savedName}'. Connected game clients will reload it.", Severity.Success);
        Reload();
        // Cleared before SelectAsync so reopening the saved preset shows no "Discarded unsaved
        // changes" message.
        _dirty = false;
        // Reopens by the saved name, which may differ from the name it was opened under.
        await SelectAsync(savedName);
        _dirty = false;
    }

    private async System.Threading.Tasks.Task CreateAsync()
    {
        if (string.IsNullOrWhiteSpace(_newName) || string.IsNullOrWhiteSpace(_baseName))
        {
            Snackbar.Add("Enter a name and a base preset.", Severity.Warning);
            return;
        }

        if (Presets.CustomExists(_newName))
        {
            Snackbar.Add($"A custom preset named '{_newName}' already exists.", Severity.Warning);
            return;
        }

        var created = await Presets.DuplicateAsync(_baseName, _newName.Trim());
        if (created != null)
        {
            _newName = string.Empty;
            Reload();
            // Opens the name the service returned rather than the typed text.
            await SelectAsync(created);
            Snackbar.Add($"Created '{created}'.", Severity.Success);
        }
    }

    private async System.Threading.Tasks.Task DuplicateAsync(string source)
    {
        // Picks the first free name, e.g. "Default Copy", then "Default Copy 2", "Default Copy 3".
        var suggested = source + " Copy";
        var i = 2;
        while (Presets.CustomExists(suggested))
        {
            suggested = $"{source} Copy {i++}";
        }

        var created = await Presets.DuplicateAsync(source, suggested);
        if (created != null)
        {
            Reload();
            await SelectAsync(created);
            Snackbar.Add($"Duplicated to '{created}'.", Severity.Success);
        }
    }

    private async System.Threading.Tasks.Task DeleteAsync(string name)
    {
        // Reset before the call, so a failed delete also clears the pending state.
        _pendingDelete = null;
        if (await Presets.DeleteAsync(name))
        {
            // The detail pane is cleared only when the deleted preset is the one open.
            if (string.Equals(_selectedName, name, StringComparison.Ordinal))
            {
                _selectedName = null;
                _bundle = null;
                _opened = null;
                _dirty = false;
            }

            Reload();
            Snackbar.Add($"Deleted '{name}'.", Severity.Success);
        }
    }
}
