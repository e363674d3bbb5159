/*
 * An administrator-only Blazor page for managing the player profiles held by SaveServer. From it
 * an administrator can list, create, save, reload and delete profiles, clear their messages, edit
 * character data and grant prestige. BuildRenderTree assembles the child panels by hand, and each
 * panel raises EventCallbacks that lead back into the action methods here. Most actions run inside
 * RunProfileAction, which sets the busy flag, shows any exception in the snackbar and then
 * rebuilds the summary list. Details for the selected profile are built on a worker thread and
 * cached by id. A request counter throws away stale builds, and edits or prestige grants drop the
 * cached entry and rebuild it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CydeLia.Server.Core.Extensions;
using CydeLia.Server.Core.Helpers.Bots;
using CydeLia.Server.Core.Helpers.Commerce;
using CydeLia.Server.Core.Helpers.Profile;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Models.Eft.Common;
using CydeLia.Server.Core.Models.Eft.Common.Tables;
using CydeLia.Server.Core.Models.Eft.Hideout;
using CydeLia.Server.Core.Models.Eft.Profile;
using CydeLia.Server.Core.Models.Enums;
using CydeLia.Server.Core.Models.Enums.Hideout;
using CydeLia.Server.Core.Models.Alderel.Tables;
using CydeLia.Server.Core.Servers;
using CydeLia.Server.Core.Services.Profile;
using CydeLia.Server.Core.Utils;
using CydeLia.Server.Core.Utils.Cloners;
using CydeLia.Server.Web.Components.Database;
using CydeLia.Server.Web.Components.Profiles;
using CydeLia.Server.Web.Layout;
using CydeLia.Server.Web.Models.Database;
using CydeLia.Server.Web.Models.Profiles;
using CydeLia.Server.Web.Services;
using CydeLia.Server.Web.Utils;

namespace CydeLia.Server.Web.Pages;

[Authorize(Policy = "Administrator")]
[Layout(typeof(BaseMudBlazorLayout))]
[Route("/profiles")]
public partial class ProfileControlPage : ComponentBase
{
    /// <summary>
    /// GetTemplateSide compares against this value without regard to case, and any other side
    /// string selects the Usec template.
    /// </summary>
    private const string BearSide = "Bear";
    private const string UsecSide = "Usec";
    /// <summary>
    /// Filled from scratch by RefreshProfiles and sorted by username. Selection is held separately
    /// as an id string, so it survives a refresh only while that id is still in this list.
    /// </summary>
    private readonly List<ProfileSummary> _profiles = [];
    private readonly List<string> _editions = [];
    /// <summary>
    /// Keyed by the profile id string. InvalidateProfileDetails empties it completely, while edits
    /// and prestige grants remove only the entry for the profile they changed.
    /// </summary>
    private readonly Dictionary<string, ProfileDetails> _profileDetailsCache = new();

    /// <summary>
    /// Must match the selected profile's username exactly, after trimming, before deletion is
    /// allowed. It is reset whenever the selection changes or a profile is created.
    /// </summary>
    private string _deleteConfirmation = string.Empty;
    private string _detailsLoadingMessage = string.Empty;
    private string _newEdition = string.Empty;
    private string _newUsername = string.Empty;
    /// <summary>
    /// Passed to every child panel as IsBusy. Each action sets it to true and resets it in a
    /// finally block, so a failed action never leaves the page locked.
    /// </summary>
    private bool _isBusy;
    private bool _isDetailsOpen;
    private bool _isDetailsLoading;
    /// <summary>
    /// Rises on every details request and on every invalidation. A background details build that
    /// finishes after the counter has moved on sees the mismatch and discards its result.
    /// </summary>
    private int _profileDetailsRequestId;
    private ProfileDetails? _selectedProfileDetails;
    private string? _selectedProfileId;

    [Inject]
    private WebLocalizationService WebLocalizationService { get; set; } = null!;

    [Inject]
    private SaveServer SaveServer { get; set; } = null!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private JsonUtil JsonUtil { get; set; } = null!;

    [Inject]
    private HashUtil HashUtil { get; set; } = null!;

    [Inject]
    private ICloner Cloner { get; set; } = null!;

    [Inject]
    private RewardHelper RewardHelper { get; set; } = null!;

    [Inject]
    private PrestigeHelper PrestigeHelper { get; set; } = null!;

    [Inject]
    private ProfileHelper ProfileHelper { get; set; } = null!;

    [Inject]
    private TradersTable TradersTable { get; set; } = null!;

    [Inject]
    private TemplateTable TemplateTable { get; set; } = null!;

    [Inject]
    private HideoutTable HideoutTable { get; set; } = null!;

    [Inject]
    private GlobalTable GlobalTable { get; set; } = null!;

    [Inject]
    private CreateProfileService CreateProfileService { get; set; } = null!;

    /// <summary>
    /// Searches the list on every access. It returns null when nothing is selected or when the
    /// selected id is no longer present after a refresh.
    /// </summary>
    private ProfileSummary? SelectedProfile => _profiles.FirstOrDefault(profile => profile.Id == _selectedProfileId);

    /// <summary>
    /// The comparison is ordinal and the input is trimmed. For a username "alice", typing "alice "
    /// enables delete, but typing "Alice" does not.
    /// </summary>
    private bool CanDeleteSelectedProfile => SelectedProfile != null
        && !string.IsNullOrWhiteSpace(_deleteConfirmation)
        && string.Equals(_deleteConfirmation.Trim(), SelectedProfile.Username, StringComparison.Ordinal);

    /// <summary>
    /// The render tree is written out by hand, so the sequence numbers are fixed for each call
    /// site. The loading overlay sits outside the container so that it covers the whole page while
    /// details are being built.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(0, L("profiles-page-title"))));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "profiles-page alderel-page");

        builder.OpenComponent<DatabaseLoadingOverlay>(4);
        // The overlay follows _isDetailsLoading, and its message is rewritten with the profile's
        // name each time an uncached profile is opened.
        builder.AddComponentParameter(5, "Visible", _isDetailsLoading);
        builder.AddComponentParameter(6, "LoadingTitle", L("profiles-loading-details"));
        builder.AddComponentParameter(7, "LoadingMessage", _detailsLoadingMessage);
        builder.CloseComponent();

        builder.OpenComponent<MudContainer>(8);
        builder.AddComponentParameter(9, "MaxWidth", MaxWidth.False);
        builder.AddComponentParameter(10, "Class", "profiles-page-container pa-6");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)RenderPageContent);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Lays out the header, then a grid with the sidebar and the table, and then the details modal.
    /// The modal is always rendered, and its Open parameter alone decides whether it shows.
    /// </summary>
    private void RenderPageContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 4);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(stackBuilder =>
        {
            stackBuilder.OpenComponent<ProfileControlHeader>(0);
            stackBuilder.AddComponentParameter(1, "Profiles", (IReadOnlyList<ProfileSummary>)_profiles);
            stackBuilder.CloseComponent();

            stackBuilder.OpenElement(2, "div");
            stackBuilder.AddAttribute(3, "class", "profiles-grid");
            RenderSidebar(stackBuilder);
            RenderProfileTable(stackBuilder);
            stackBuilder.CloseElement();

            RenderDetailsModal(stackBuilder);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The create panel binds username and edition two ways through the Changed callbacks, which
    /// write straight into the fields. The selected panel binds the delete confirmation the same
    /// way.
    /// </summary>
    private void RenderSidebar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "profiles-sidebar alderel-panel pa-4");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(paperBuilder =>
        {
            paperBuilder.OpenComponent<MudStack>(0);
            paperBuilder.AddComponentParameter(1, "Spacing", 4);
            paperBuilder.AddAttribute(2, "ChildContent", (RenderFragment)(sidebarBuilder =>
            {
                sidebarBuilder.OpenComponent<ProfileCreatePanel>(0);
                sidebarBuilder.AddComponentParameter(1, "Editions", (IReadOnlyList<string>)_editions);
                sidebarBuilder.AddComponentParameter(2, "Username", _newUsername);
                // Each callback uses this page as its receiver, so the page re-renders after every
                // keystroke. That re-render is what recalculates CanDeleteSelectedProfile and
                // passes the new value to the selected panel.
                sidebarBuilder.AddComponentParameter(3, "UsernameChanged", EventCallback.Factory.Create<string>(this, value => _newUsername = value));
                sidebarBuilder.AddComponentParameter(4, "Edition", _newEdition);
                sidebarBuilder.AddComponentParameter(5, "EditionChanged", EventCallback.Factory.Create<string>(this, value => _newEdition = value));
                sidebarBuilder.AddComponentParameter(6, "IsBusy", _isBusy);
                sidebarBuilder.AddComponentParameter(7, "OnCreate", EventCallback.Factory.Create(this, CreateProfile));
                sidebarBuilder.CloseComponent();

                sidebarBuilder.OpenComponent<MudDivider>(8);
                sidebarBuilder.CloseComponent();

                sidebarBuilder.OpenComponent<ProfileSelectedPanel>(9);
                sidebarBuilder.AddComponentParameter(10, "Profile", SelectedProfile);
                sidebarBuilder.AddComponentParameter(11, "DeleteConfirmation", _deleteConfirmation);
                sidebarBuilder.AddComponentParameter(12, "DeleteConfirmationChanged", EventCallback.Factory.Create<string>(this, value => _deleteConfirmation = value));
                sidebarBuilder.AddComponentParameter(13, "CanDelete", CanDeleteSelectedProfile);
                sidebarBuilder.AddComponentParameter(14, "OnDelete", EventCallback.Factory.Create(this, DeleteSelectedProfile));
                sidebarBuilder.CloseComponent();
            }));
            paperBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Refresh passes true, which clears the details cache. The row actions receive the clicked
    /// ProfileSummary rather than reading the current selection.
    /// </summary>
    private void RenderProfileTable(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ProfileTable>(0);
        builder.AddComponentParameter(1, "Profiles", (IReadOnlyList<ProfileSummary>)_profiles);
        builder.AddComponentParameter(2, "SelectedProfileId", _selectedProfileId);
        builder.AddComponentParameter(3, "IsBusy", _isBusy);
        builder.AddComponentParameter(4, "OnRefresh", EventCallback.Factory.Create(this, () => RefreshProfiles(true)));
        builder.AddComponentParameter(5, "OnSaveAll", EventCallback.Factory.Create(this, SaveAllProfiles));
        builder.AddComponentParameter(6, "OnClearMessages", EventCallback.Factory.Create<ProfileSummary>(this, ClearMessages));
        builder.AddComponentParameter(7, "OnSaveProfile", EventCallback.Factory.Create<ProfileSummary>(this, SaveProfile));
        builder.AddComponentParameter(8, "OnReloadProfile", EventCallback.Factory.Create<ProfileSummary>(this, ReloadProfile));
        builder.AddComponentParameter(9, "SelectedProfileChanged", EventCallback.Factory.Create<ProfileSummary>(this, SelectProfile));
        builder.CloseComponent();
    }

    /// <summary>
    /// Details may be null until a profile has been opened. Saving edits and granting prestige lead
    /// to SaveProfileEdits and GrantPrestige, both of which keep the modal open afterwards.
    /// </summary>
    private void RenderDetailsModal(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ProfileRecordDetailsModal>(0);
        builder.AddComponentParameter(1, "Details", _selectedProfileDetails);
        builder.AddComponentParameter(2, "Open", _isDetailsOpen);
        builder.AddComponentParameter(3, "IsBusy", _isBusy);
        builder.AddComponentParameter(4, "OnSaveEdit", EventCallback.Factory.Create<ProfileEditModel>(this, SaveProfileEdits));
        builder.AddComponentParameter(5, "OnGrantPrestige", EventCallback.Factory.Create<ProfilePrestigeGrantRequest>(this, GrantPrestige));
        builder.AddComponentParameter(6, "OnClose", EventCallback.Factory.Create(this, CloseDetails));
        builder.CloseComponent();
    }

    /// <summary>
    /// The edition list holds the keys of TemplateTable.Profiles, sorted, with the first one
    /// preselected. If there are no templates the edition stays empty, and ValidateCreateForm then
    /// rejects any attempt to create a profile.
    /// </summary>
    protected override void OnInitialized()
    {
        _detailsLoadingMessage = L("profiles-preparing-profile-properties");
        _editions.AddRange(TemplateTable.Profiles.Keys.OrderBy(edition => edition));
        _newEdition = _editions.FirstOrDefault() ?? string.Empty;
        RefreshProfiles();
    }

    /// <summary>
    /// Rebuilds every summary from SaveServer. The default, true, also drops all cached details and
    /// closes the modal. Passing false keeps the cache for profiles whose data did not change.
    /// </summary>
    private void RefreshProfiles(bool invalidateDetails = true)
    {
        if (invalidateDetails)
        {
            InvalidateProfileDetails();
        }

        _profiles.Clear();
        // Profiles without ProfileInfo have a null username, so they sort ahead of all named
        // profiles.
        _profiles.AddRange(SaveServer.GetProfiles()
            .OrderBy(profile => profile.Value.ProfileInfo?.Username)
            .Select(profile => BuildProfileSummary(profile.Key, profile.Value)));

        // The early return skips the modal check below, because ClearSelectedProfile has already
        // closed the modal through InvalidateProfileDetails.
        if (_selectedProfileId != null && _profiles.All(profile => profile.Id != _selectedProfileId))
        {
            ClearSelectedProfile();
            return;
        }

        // This point is reached with a null SelectedProfile only when nothing is selected, so an
        // open modal with no selection gets closed here.
        if (_isDetailsOpen && SelectedProfile == null)
        {
            CloseDetails();
        }
    }

    /// <summary>
    /// Validation runs before RunProfileAction, so a rejected form neither sets the busy flag nor
    /// triggers a refresh. On success the finally block's refresh brings the new profile into the
    /// list, and the selection set here then finds it.
    /// </summary>
    private async Task CreateProfile()
    {
        if (!ValidateCreateForm())
        {
            return;
        }

        await RunProfileAction(async () =>
        {
            // The profile and scav ids are both new MongoIds, and the account id comes from
            // HashUtil. The profile starts flagged as wiped with the chosen edition.
            var profileId = new MongoId();
            var profileInfo = new CydeLia.Server.Core.Models.Eft.Profile.Info
            {
                ProfileId = profileId,
                ScavengerId = new MongoId(),
                Aid = HashUtil.GenerateAccountId(),
                Username = _newUsername.Trim(),
                IsWiped = true,
                Edition = _newEdition
            };

            // The profile is registered, loaded and then saved, in that order, before the
            // selection moves to it.
            SaveServer.CreateProfile(profileInfo);
            await SaveServer.LoadProfileAsync(profileId);
            await SaveServer.SaveProfileAsync(profileId);

            // Stored as a string so that it matches ProfileSummary.Id, which BuildProfileSummary
            // also takes from ToString.
            _selectedProfileId = profileId.ToString();
            _deleteConfirmation = string.Empty;
            _newUsername = string.Empty;
            Snackbar.Add(L("profiles-created"), Severity.Success);
        });
    }

    /// <summary>
    /// Saves every profile in one call. The shared wrapper then refreshes the list and drops any
    /// cached details.
    /// </summary>
    private async Task SaveAllProfiles()
    {
        await RunProfileAction(async () =>
        {
            await SaveServer.SaveAsync();
            Snackbar.Add(L("profiles-all-saved"), Severity.Success);
        });
    }

    /// <summary>
    /// RemoveAllDialoguesFromProfile returns a tuple. The profile is saved only when its changed
    /// flag is set, and dialogID is passed to the success message as its second format argument.
    /// </summary>
    private async Task ClearMessages(ProfileSummary profile)
    {
        await RunProfileAction(async () =>
        {
            var removeResult = ProfileHelper.RemoveAllDialoguesFromProfile(profile.Id);
            if (removeResult.changed)
            {
                await SaveServer.SaveProfileAsync(new MongoId(profile.Id));
                Snackbar.Add(string.Format(L("profiles-clear-messages"), profile.Username, removeResult.dialogID), Severity.Success);
            }
            else
            {
                Snackbar.Add(string.Format(L("profiles-no-messages"), profile.Username), Severity.Warning);
            }
        });
    }

    /// <summary>
    /// Saves a single profile by rebuilding its MongoId from the summary's id string.
    /// </summary>
    private async Task SaveProfile(ProfileSummary profile)
    {
        await RunProfileAction(async () =>
        {
            await SaveServer.SaveProfileAsync(new MongoId(profile.Id));
            Snackbar.Add(string.Format(L("profiles-saved"), profile.Username), Severity.Success);
        });
    }

    /// <summary>
    /// This method does not use RunProfileAction, because that wrapper's full refresh would clear
    /// every cached detail and close the modal. Doing the steps here keeps the modal open on
    /// freshly rebuilt data.
    /// </summary>
    private async Task SaveProfileEdits(ProfileEditModel editModel)
    {
        if (!ValidateEditForm(editModel))
        {
            return;
        }

        _isBusy = true;

        try
        {
            var profileId = new MongoId(editModel.Id);
            var profile = SaveServer.GetProfile(profileId);
            ApplyProfileEdits(profile, editModel);

            await SaveServer.SaveProfileAsync(profileId);
            // Only this profile's cache entry is dropped. The list is then refreshed without
            // invalidation, and the selected details are rebuilt so the modal shows the values
            // that were just saved. If an exception occurs, the earlier details stay in place.
            _profileDetailsCache.Remove(editModel.Id);
            RefreshProfiles(false);
            RebuildSelectedProfileDetails();
            Snackbar.Add(string.Format(L("profiles-edits-saved"), editModel.Username.Trim()), Severity.Success);
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when one exists, and the outer message is
            // used otherwise.
            Snackbar.Add(ex.InnerException?.Message ?? ex.Message, Severity.Error);
        }
        finally
        {
            _isBusy = false;
            // Marshals the re-render onto the renderer's context after the awaited save, so that
            // the busy flag and snackbar changes appear.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// The current level is the PMC's "pve" prestige level, and the maximum is the number of
    /// prestige elements in the template table. With a current level of 1 and four elements,
    /// targets 2 to 4 are accepted, while 1 and 5 are refused. A missing profile gets the same
    /// warning.
    /// </summary>
    private async Task GrantPrestige(ProfilePrestigeGrantRequest request)
    {
        if (!MongoId.IsValidMongoId(request.ProfileId))
        {
            Snackbar.Add(L("profiles-selected-profile-missing"), Severity.Error);
            return;
        }

        var profileId = new MongoId(request.ProfileId);
        var profile = SaveServer.GetProfile(profileId);
        var currentLevel = profile?.CharacterData?.PmcData?.Info?.GetPrestigeLevel("pve") ?? 0;
        var maxLevel = TemplateTable.Prestige?.Elements?.Count ?? 0;

        if (profile == null || request.TargetLevel <= currentLevel || request.TargetLevel > maxLevel)
        {
            Snackbar.Add(L("profiles-prestige-level-must-increase"), Severity.Warning);
            return;
        }

        _isBusy = true;

        try
        {
            // A full wipe does not process the prestige now. It records a pending prestige with
            // the target level and flags the account as wiped, but tiers and achievements are
            // still marked at once.
            if (request.FullWipe)
            {
                profile.AlderelData.PendingPrestige = new PendingPrestige
                {
                    PrestigeLevel = request.TargetLevel
                };
                profile.ProfileInfo.IsWiped = true;
                MarkPrestigeTiersAchieved(profile.CharacterData.PmcData, request.TargetLevel);
                GrantPrestigeAchievements(profile, request.TargetLevel);
                await SaveServer.SaveProfileAsync(profileId);
            }
            else
            {
                // Without a wipe, the prestige is processed immediately. AlderelData is given its
                // default object first if it is missing.
                profile.AlderelData ??= ProfileHelper.GetDefaultAlderelDataObject();

                // The clone is taken before the Prestige dictionary is created and before
                // processing. ProcessPendingPrestige therefore receives the earlier state as
                // oldProfile and the live profile as the one it changes.
                var oldProfile = Cloner.Clone(profile);
                profile.CharacterData.PmcData.Prestige ??= new Dictionary<string, long>();
                var pendingPrestige = new PendingPrestige
                {
                    PrestigeLevel = request.TargetLevel
                };

                PrestigeHelper.ProcessPendingPrestige(oldProfile, profile, pendingPrestige);

                // These run after ProcessPendingPrestige, so tier timestamps and achievements are
                // added on top of whatever the helper has written.
                MarkPrestigeTiersAchieved(profile.CharacterData.PmcData, request.TargetLevel);
                GrantPrestigeAchievements(profile, request.TargetLevel);
                await SaveServer.SaveProfileAsync(profileId);
            }

            // Follows the same refresh pattern as SaveProfileEdits: drop one cache entry, refresh
            // without invalidation, then rebuild so the modal stays open.
            _profileDetailsCache.Remove(request.ProfileId);
            RefreshProfiles(false);
            RebuildSelectedProfileDetails();
            Snackbar.Add(string.Format(L("profiles-prestige-granted"), request.TargetLevel), Severity.Success);
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.InnerException?.Message ?? ex.Message, Severity.Error);
        }
        finally
        {
            _isBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Stamps the first min(targetLevel, element count) prestige element ids with the current Unix
    /// seconds. TryAdd keeps any timestamp already present. With a target of 3 and five elements,
    /// only the first three ids are added. BuildPrestigeInfo counts a timestamp above zero as
    /// achieved.
    /// </summary>
    private void MarkPrestigeTiersAchieved(PmcData pmc, int targetLevel)
    {
        var elements = TemplateTable.Prestige?.Elements;
        if (elements == null || elements.Count == 0)
        {
            return;
        }

        pmc.Prestige ??= new Dictionary<string, long>();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        foreach (var element in elements.Take(Math.Min(targetLevel, elements.Count)))
        {
            pmc.Prestige.TryAdd(element.Id, now);
        }
    }

    /// <summary>
    /// Takes the first min(targetLevel, element count) ids from
    /// PrestigeHelper.PrestigeLevelAchievements, and only those the PMC does not already have in
    /// Achievements are added. Take stops early if the achievement list is shorter than that bound.
    /// </summary>
    private void GrantPrestigeAchievements(AlderelProfile profile, int targetLevel)
    {
        var elements = TemplateTable.Prestige?.Elements;
        if (elements == null || elements.Count == 0)
        {
            return;
        }

        foreach (var achievementId in PrestigeHelper.PrestigeLevelAchievements.Take(Math.Min(targetLevel, elements.Count)))
        {
            if (!profile.CharacterData.PmcData.Achievements.ContainsKey(achievementId))
            {
                RewardHelper.AddAchievementToProfile(profile, achievementId);
            }
        }
    }

    /// <summary>
    /// Loads the profile again by id. The wrapper's refresh then clears the details cache, so the
    /// next time it is opened the reloaded data is shown.
    /// </summary>
    private async Task ReloadProfile(ProfileSummary profile)
    {
        await RunProfileAction(async () =>
        {
            await SaveServer.LoadProfileAsync(new MongoId(profile.Id));
            Snackbar.Add(string.Format(L("profiles-reloaded"), profile.Username), Severity.Info);
        });
    }

    /// <summary>
    /// The guard repeats the check the panel uses for CanDelete. The summary is captured in a local
    /// before the action runs, because ClearSelectedProfile inside the action clears the selection.
    /// </summary>
    private async Task DeleteSelectedProfile()
    {
        if (SelectedProfile == null || !CanDeleteSelectedProfile)
        {
            return;
        }

        var profile = SelectedProfile;

        await RunProfileAction(() =>
        {
            var removed = SaveServer.RemoveProfile(new MongoId(profile.Id));
            // RemoveProfile returns whether removal succeeded, and that result picks both the
            // message and its severity. The selection is cleared whatever the outcome.
            Snackbar.Add(string.Format(removed ? L("profiles-deleted") : L("profiles-delete-failed"), profile.Username), removed ? Severity.Success : Severity.Error);
            ClearSelectedProfile();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Shared wrapper for the list-level actions. Exceptions never reach the caller; their message
    /// is shown instead. The finally block always performs a full refresh, even after a failure, so
    /// the list matches what the store holds after any partial change.
    /// </summary>
    private async Task RunProfileAction(Func<Task> action)
    {
        _isBusy = true;

        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.InnerException?.Message ?? ex.Message, Severity.Error);
        }
        finally
        {
            RefreshProfiles();
            _isBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Checks run in order, and the first one that fails shows its warning and returns false. A
    /// name that differs only in case from an existing one, such as "Alice" against "alice", is
    /// refused. Profiles without ProfileInfo compare as null and never match.
    /// </summary>
    private bool ValidateCreateForm()
    {
        var username = _newUsername.Trim();

        if (string.IsNullOrWhiteSpace(username))
        {
            Snackbar.Add(L("profiles-username-required"), Severity.Warning);
            return false;
        }

        if (string.IsNullOrWhiteSpace(_newEdition) || !TemplateTable.Profiles.ContainsKey(_newEdition))
        {
            Snackbar.Add(L("profiles-valid-edition-required"), Severity.Warning);
            return false;
        }

        var usernameExists = SaveServer.GetProfiles()
            .Values
            .Any(profile => string.Equals(profile.ProfileInfo?.Username, username, StringComparison.OrdinalIgnoreCase));

        if (usernameExists)
        {
            Snackbar.Add(L("profiles-username-exists"), Severity.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks run in order, and the first one that fails shows its message and stops the save. The
    /// uniqueness check leaves out the profile being edited by comparing its key string with
    /// editModel.Id, so keeping the current username passes.
    /// </summary>
    private bool ValidateEditForm(ProfileEditModel editModel)
    {
        if (string.IsNullOrWhiteSpace(editModel.Id) || !MongoId.IsValidMongoId(editModel.Id))
        {
            Snackbar.Add(L("profiles-selected-profile-missing"), Severity.Error);
            return false;
        }

        var username = editModel.Username.Trim();

        if (string.IsNullOrWhiteSpace(username))
        {
            Snackbar.Add(L("profiles-username-required"), Severity.Warning);
            return false;
        }

        var usernameExists = SaveServer.GetProfiles()
            .Any(profile => profile.Key.ToString() != editModel.Id
                && string.Equals(profile.Value.ProfileInfo?.Username, username, StringComparison.OrdinalIgnoreCase));

        if (usernameExists)
        {
            Snackbar.Add(L("profiles-username-exists"), Severity.Warning);
            return false;
        }

        if (editModel.PmcLevel == null || editModel.ScavLevel == null)
        {
            Snackbar.Add(L("profiles-character-level-required"), Severity.Warning);
            return false;
        }

        // The number of entries in the experience table is the highest level allowed. Both
        // character levels must fall between 1 and that count, inclusive.
        var maxLevel = GlobalTable.Configuration.Exp.Level.ExperienceTable.Length;

        if (editModel.PmcLevel < 1 || editModel.PmcLevel > maxLevel || editModel.ScavLevel < 1 || editModel.ScavLevel > maxLevel)
        {
            Snackbar.Add(string.Format(L("profiles-character-level-range"), maxLevel), Severity.Warning);
            return false;
        }

        // Each experience value must map back to the level entered through
        // ProfileHelper.GetLevelFromExperience. A level change therefore needs a matching
        // experience change, and the other way round.
        if (ProfileHelper.GetLevelFromExperience(editModel.PmcExperience!.Value) != editModel.PmcLevel.Value
            || ProfileHelper.GetLevelFromExperience(editModel.ScavExperience!.Value) != editModel.ScavLevel.Value)
        {
            Snackbar.Add(L("profiles-experience-mismatch-level"), Severity.Warning);
            return false;
        }

        if ((editModel.PmcExperience.HasValue && editModel.PmcExperience.Value < 0)
            || (editModel.ScavExperience.HasValue && editModel.ScavExperience.Value < 0))
        {
            Snackbar.Add(L("profiles-experience-not-negative"), Severity.Warning);
            return false;
        }

        // A skill level must be between 0 and MaxSkillLevel inclusive, and the progress within a
        // level must be at least 0 and below 100. BuildProfileEditModel caps that progress at
        // 99.99 so that unedited values pass.
        if (editModel.Skills.Any(skill => skill.Level is < 0 or > ProfileRecordDetails.MaxSkillLevel || skill.ProgressInLevel is < 0 or >= 100))
        {
            Snackbar.Add(L("profiles-skill-range"), Severity.Warning);
            return false;
        }

        // MaxLevel comes from BuildHideoutAreaEditModels, which never sets it below the area's
        // current level.
        if (editModel.HideoutAreas.Any(area => area.Level < 0 || area.Level > area.MaxLevel))
        {
            Snackbar.Add(L("profiles-hideout-level-range"), Severity.Warning);
            return false;
        }

        // ApplyQuestEdits applies entries one after another, so a repeated quest id would receive
        // more than one action. Each id is therefore allowed only once.
        var duplicateQuests = editModel.Quests
            .GroupBy(quest => quest.Id)
            .Any(group => group.Count() > 1);

        if (duplicateQuests)
        {
            Snackbar.Add(L("profiles-quest-queued-once"), Severity.Warning);
            return false;
        }

        // Loyalty must lie between 1 and the trader's MaxLoyaltyLevel. Standing is not
        // range-checked here; it is only rounded when applied.
        var invalidTrader = editModel.Traders.Any(trader => trader.LoyaltyLevel is < 1 || trader.LoyaltyLevel > trader.MaxLoyaltyLevel);
        if (invalidTrader)
        {
            Snackbar.Add(L("profiles-trader-loyalty-range"), Severity.Warning);
            return false;
        }

        var invalidTraderValues = editModel.Traders.Any(trader => trader.SalesSum < 0 || trader.NextResupply < 0);
        if (invalidTraderValues)
        {
            Snackbar.Add(L("profiles-trader-values-not-negative"), Severity.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Writes the edit model straight into the live profile object, skipping each part whose target
    /// is null. LowerNickname is taken from the trimmed nickname. Skills are matched by an ordinal
    /// comparison of id strings, so edits for skills the PMC lacks are ignored, and each matched
    /// skill's Progress is set to the edit's TotalProgress.
    /// </summary>
    private static void ApplyProfileEdits(AlderelProfile profile, ProfileEditModel editModel)
    {
        if (profile.ProfileInfo != null)
        {
            profile.ProfileInfo.Username = editModel.Username.Trim();
        }

        var pmc = profile.CharacterData?.PmcData;
        if (pmc?.Info != null)
        {
            pmc.Info.Nickname = editModel.PmcNickname.Trim();
            pmc.Info.LowerNickname = pmc.Info.Nickname.ToLowerInvariant();
            pmc.Info.Level = editModel.PmcLevel;
            pmc.Info.Experience = editModel.PmcExperience;
        }

        var scav = profile.CharacterData?.ScavData?.Info;
        if (scav != null)
        {
            scav.Level = editModel.ScavLevel;
            scav.Experience = editModel.ScavExperience;
        }

        var pmcSkills = pmc?.Skills?.Common?.ToList();
        if (pmc?.Skills != null && pmcSkills != null)
        {
            foreach (var skillEdit in editModel.Skills)
            {
                var skill = pmcSkills.FirstOrDefault(skill => string.Equals(skill.Id.ToString(), skillEdit.Id, StringComparison.Ordinal));
                if (skill != null)
                {
                    skill.Progress = skillEdit.TotalProgress;
                }
            }
        }

        ApplyHideoutAreaEdits(profile, editModel);
        ApplyQuestEdits(profile, editModel);
        ApplyTraderEdits(profile, editModel);
    }

    /// <summary>
    /// Area type strings are parsed back into HideoutAreas. Unknown types and areas the profile
    /// does not have are skipped, and the level is clamped again into the range 0 to MaxLevel.
    /// </summary>
    private static void ApplyHideoutAreaEdits(AlderelProfile profile, ProfileEditModel editModel)
    {
        var areas = profile.CharacterData?.PmcData?.Hideout?.Areas;
        if (areas == null)
        {
            return;
        }

        foreach (var areaEdit in editModel.HideoutAreas)
        {
            if (!Enum.TryParse(areaEdit.Type, out HideoutAreas parsedType))
            {
                continue;
            }

            var area = areas.FirstOrDefault(area => area.Type == parsedType);
            if (area == null)
            {
                continue;
            }

            area.Level = Math.Clamp(areaEdit.Level, 0, areaEdit.MaxLevel);
            area.Active = areaEdit.Active;
            area.PassiveBonusesEnabled = areaEdit.PassiveBonusesEnabled;

            // CompleteConstruction wins over the Constructing flag: it always ends construction
            // and zeroes CompleteTime.
            if (areaEdit.CompleteConstruction)
            {
                area.Constructing = false;
                area.CompleteTime = 0;
                continue;
            }

            // Otherwise the Constructing flag is copied. CompleteTime is zeroed only when
            // construction is switched off, so a running timer keeps its end time.
            area.Constructing = areaEdit.Constructing;
            if (!areaEdit.Constructing)
            {
                area.CompleteTime = 0;
            }
        }
    }

    /// <summary>
    /// Every quest changed in one save shares a single timestamp. Invalid ids are skipped. A quest
    /// the profile lacks is added in the Started state only when it is marked IsNew; otherwise that
    /// edit is ignored.
    /// </summary>
    private static void ApplyQuestEdits(AlderelProfile profile, ProfileEditModel editModel)
    {
        var pmc = profile.CharacterData?.PmcData;
        if (pmc == null)
        {
            return;
        }

        pmc.Quests ??= [];
        var quests = pmc.Quests;
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        foreach (var questEdit in editModel.Quests)
        {
            MongoId questId;
            if (!MongoId.IsValidMongoId(questEdit.Id))
            {
                continue;
            }

            questId = new MongoId(questEdit.Id);

            var quest = quests.FirstOrDefault(quest => quest.QId == questId);
            if (quest == null)
            {
                if (!questEdit.IsNew)
                {
                    continue;
                }

                quest = CreateStartedQuestStatus(questId, timestamp);
                quests.Add(quest);
            }

            // An existing quest with no pending action is left as it is. A new quest with no
            // pending action goes through RestartQuestStatus, which only sets again the start
            // values it was created with and clears its conditions.
            switch (questEdit.PendingAction)
            {
                case ProfileQuestEditAction.AvailableForFinish:
                    AvailableForFinishQuestStatus(quest, timestamp);
                    break;
                case ProfileQuestEditAction.Restart:
                    RestartQuestStatus(quest, timestamp);
                    break;
                case ProfileQuestEditAction.None:
                    if (questEdit.IsNew)
                    {
                        RestartQuestStatus(quest, timestamp);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// The status timers start with just the Started time, and the list of completed conditions
    /// starts empty.
    /// </summary>
    private static QuestStatus CreateStartedQuestStatus(MongoId questId, long timestamp)
    {
        return new QuestStatus
        {
            QId = questId,
            StartTime = timestamp,
            Status = QuestStatusEnum.Started,
            StatusTimers = new Dictionary<QuestStatusEnum, double>
            {
                [QuestStatusEnum.Started] = timestamp
            },
            CompletedConditions = []
        };
    }

    /// <summary>
    /// Clears AvailableAfter and records the time of this status, while leaving the other timers
    /// and the completed conditions untouched.
    /// </summary>
    private static void AvailableForFinishQuestStatus(QuestStatus quest, long timestamp)
    {
        quest.Status = QuestStatusEnum.AvailableForFinish;
        quest.AvailableAfter = null;
        quest.StatusTimers ??= new Dictionary<QuestStatusEnum, double>();
        quest.StatusTimers[QuestStatusEnum.AvailableForFinish] = timestamp;
    }

    /// <summary>
    /// Resets the quest to Started at the given time. Timers for statuses whose enum value is
    /// greater than Started are removed, so {Started, AvailableForFinish, Success} becomes
    /// {Started} with the new time. Completed conditions are cleared as well.
    /// </summary>
    private static void RestartQuestStatus(QuestStatus quest, long timestamp)
    {
        quest.Status = QuestStatusEnum.Started;
        quest.StartTime = timestamp;
        quest.AvailableAfter = null;
        quest.StatusTimers ??= new Dictionary<QuestStatusEnum, double>();
        quest.StatusTimers[QuestStatusEnum.Started] = timestamp;

        // The keys are copied to a list first, because removing entries from a dictionary while
        // enumerating its Keys throws.
        foreach (var inactiveStatus in quest.StatusTimers.Keys.Where(status => status > QuestStatusEnum.Started).ToList())
        {
            quest.StatusTimers.Remove(inactiveStatus);
        }

        quest.CompletedConditions = [];
    }

    /// <summary>
    /// Traders are matched by MongoId in TradersInfo, and invalid or unknown ids are skipped.
    /// Loyalty is clamped into the range 1 to max, and standing is rounded to two decimals. Sales
    /// sum and next resupply are floored at zero and rounded to whole numbers, so a sales sum of
    /// 1234.6 becomes 1235 and -5 becomes 0.
    /// </summary>
    private static void ApplyTraderEdits(AlderelProfile profile, ProfileEditModel editModel)
    {
        var traders = profile.CharacterData?.PmcData?.TradersInfo;
        if (traders == null)
        {
            return;
        }

        foreach (var traderEdit in editModel.Traders)
        {
            if (!MongoId.IsValidMongoId(traderEdit.Id))
            {
                continue;
            }

            var traderId = new MongoId(traderEdit.Id);
            if (!traders.TryGetValue(traderId, out var trader))
            {
                continue;
            }

            trader.LoyaltyLevel = Math.Clamp(traderEdit.LoyaltyLevel, 1, traderEdit.MaxLoyaltyLevel);
            trader.Standing = Math.Round(traderEdit.Standing, 2);
            trader.SalesSum = (long)Math.Round(Math.Max(0, traderEdit.SalesSum));
            trader.NextResupply = (long)Math.Round(Math.Max(0, traderEdit.NextResupply));
            trader.Unlocked = traderEdit.Unlocked;
        }
    }

    /// <summary>
    /// Throws when the edition is not in TemplateTable.Profiles, or when the side that was picked
    /// has no template. Any side other than Bear, whatever its case, picks Usec.
    /// </summary>
    private TemplateSide GetTemplateSide(string edition, string side)
    {
        if (!TemplateTable.Profiles.TryGetValue(edition, out var profileSides))
        {
            throw new InvalidOperationException($"Profile edition not found: {edition}");
        }

        return string.Equals(side, BearSide, StringComparison.OrdinalIgnoreCase)
            ? profileSides.Bear ?? throw new InvalidOperationException($"BEAR template not found for {edition}.")
            : profileSides.Usec ?? throw new InvalidOperationException($"USEC template not found for {edition}.");
    }

    /// <summary>
    /// When parentId equals the one fixed id compared here, the template's Head is used; otherwise
    /// its Voice is used. If the template has no value, the first customization item with that
    /// parent whose Side list contains the side, ignoring case, is used. It throws if there is no
    /// such item.
    /// </summary>
    private MongoId GetDefaultCustomizationId(TemplateSide templateSide, string side, string parentId)
    {
        var templateCustomization = parentId == "5cc085e214c02e000c6bea67"
            ? templateSide.Character?.Customization?.Head
            : templateSide.Character?.Customization?.Voice;

        if (templateCustomization != null)
        {
            return templateCustomization.Value;
        }

        var customizationItem = TemplateTable.Customization.Values.FirstOrDefault(item => item.Parent == parentId
            && item.Properties?.Side?.Any(value => string.Equals(value, side, StringComparison.OrdinalIgnoreCase)) == true);

        if (customizationItem == null)
        {
            throw new InvalidOperationException($"No default customization found for {side}.");
        }

        return customizationItem.Id;
    }

    /// <summary>
    /// Clears the delete confirmation, so text typed for one profile cannot enable deleting
    /// another.
    /// </summary>
    private async Task SelectProfile(ProfileSummary profile)
    {
        _selectedProfileId = profile.Id;
        _deleteConfirmation = string.Empty;
        await OpenProfileDetails(profile);
    }

    /// <summary>
    /// A cached entry opens straight away without the overlay. It still takes a new request id,
    /// which makes any build already running for another profile discard its result when it
    /// finishes.
    /// </summary>
    private async Task OpenProfileDetails(ProfileSummary profile)
    {
        var requestId = ++_profileDetailsRequestId;

        if (_profileDetailsCache.TryGetValue(profile.Id, out var cachedDetails))
        {
            _selectedProfileDetails = cachedDetails;
            _isDetailsOpen = true;
            return;
        }

        _isDetailsLoading = true;
        _detailsLoadingMessage = string.Format(L("profiles-preparing-named-profile-properties"), profile.Username);
        // Renders the overlay, and Task.Yield returns control before the build starts so the
        // browser can draw it. The build itself then runs on the thread pool through Task.Run.
        await InvokeAsync(StateHasChanged);
        await Task.Yield();

        try
        {
            var details = await Task.Run(() =>
            {
                var profileObject = SaveServer.GetProfile(new MongoId(profile.Id));
                return BuildProfileDetails(profile, profileObject);
            });

            // The result is thrown away if a newer request or an invalidation has moved the
            // counter on, or if the selection has moved to another profile while the build ran.
            if (requestId != _profileDetailsRequestId || _selectedProfileId != profile.Id)
            {
                return;
            }

            _profileDetailsCache[profile.Id] = details;
            _selectedProfileDetails = details;
            _isDetailsOpen = true;
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.InnerException?.Message ?? ex.Message, Severity.Error);
        }
        finally
        {
            // Only the latest request clears the loading flag, so a stale build finishing late
            // cannot hide the overlay of a newer request.
            if (requestId == _profileDetailsRequestId)
            {
                _isDetailsLoading = false;
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Only hides the modal. The details and the cache are kept, so reopening the same profile
    /// shows its cached entry at once.
    /// </summary>
    private void CloseDetails()
    {
        _isDetailsOpen = false;
    }

    private void ClearSelectedProfile()
    {
        _selectedProfileId = null;
        InvalidateProfileDetails();
        _deleteConfirmation = string.Empty;
    }

    /// <summary>
    /// Besides clearing the cache and the modal state, it raises the request counter so that any
    /// build still running is discarded when it completes.
    /// </summary>
    private void InvalidateProfileDetails()
    {
        _profileDetailsCache.Clear();
        _selectedProfileDetails = null;
        _isDetailsOpen = false;
        _isDetailsLoading = false;
        _profileDetailsRequestId++;
    }

    /// <summary>
    /// Builds the details synchronously on the calling thread, stores them in the cache and reopens
    /// the modal. If the selected id has dropped out of the refreshed list, the modal is closed
    /// instead.
    /// </summary>
    private void RebuildSelectedProfileDetails()
    {
        if (_selectedProfileId == null)
        {
            return;
        }

        var selectedProfile = SelectedProfile;
        if (selectedProfile == null)
        {
            CloseDetails();
            return;
        }

        var profileObject = SaveServer.GetProfile(new MongoId(selectedProfile.Id));
        var details = BuildProfileDetails(selectedProfile, profileObject);
        _profileDetailsCache[selectedProfile.Id] = details;
        _selectedProfileDetails = details;
        _isDetailsOpen = true;
    }

    /// <summary>
    /// Status follows a fixed order of precedence: invalid, then wiped, then ready when the PMC
    /// nickname is not blank, otherwise account only. A wiped profile that still has a nickname
    /// shows as wiped. Missing text fields fall back to "n/a", or to the localized unknown label
    /// for the username.
    /// </summary>
    private ProfileSummary BuildProfileSummary(MongoId id, AlderelProfile profile)
    {
        var info = profile.ProfileInfo;
        var pmc = profile.CharacterData?.PmcData;
        var pmcInfo = pmc?.Info;
        var hasCharacter = !string.IsNullOrWhiteSpace(pmcInfo?.Nickname);
        var isInvalid = info?.InvalidOrUnloadableProfile == true;
        var isWiped = info?.IsWiped == true;

        var status = isInvalid
            ? L("profiles-status-invalid")
            : isWiped
                ? L("profiles-status-wiped")
                : hasCharacter
                    ? L("profiles-status-ready")
                    : L("profiles-status-account");

        return new ProfileSummary(id.ToString(),
            GetNonEmptyValue(info?.Username, L("common-unknown")),
            GetNonEmptyValue(pmcInfo?.Nickname, "n/a"),
            GetNonEmptyValue(pmcInfo?.Side, "n/a"),
            GetNonEmptyValue(info?.Edition, "n/a"),
            pmcInfo?.Level,
            pmcInfo?.Experience,
            pmc?.Inventory?.Items?.Count ?? 0,
            profile.CharacterData?.ScavData?.Info?.Level,
            hasCharacter,
            isInvalid,
            isWiped,
            status);
    }

    /// <summary>
    /// The whole profile is serialized and flattened into a property list for the raw view. Account
    /// and Character sections always appear. The hideout, quest and skill sections are added only
    /// when their builders return a section.
    /// </summary>
    private ProfileDetails BuildProfileDetails(ProfileSummary summary, AlderelProfile profile)
    {
        var info = profile.ProfileInfo;
        var pmc = profile.CharacterData?.PmcData;
        // When serialization returns null, an empty JSON object is used so the flattener still
        // gets valid input.
        var profileJson = JsonUtil.Serialize(profile, true) ?? "{}";
        var properties = JsonPropertyFlattener.BuildProperties(profileJson);
        var sections = new List<DatabaseDetailSection>
        {
            new("Account",
            [
                new DatabaseDetailValue("Username", summary.Username, false),
                new DatabaseDetailValue("Profile ID", summary.Id, true),
                new DatabaseDetailValue("Scav ID", GetNonEmptyValue(info?.ScavengerId.ToString(), "n/a"), true),
                new DatabaseDetailValue("Account ID", GetAccountIdLabel(info?.Aid), true),
                new DatabaseDetailValue("Edition", summary.Edition, false),
                new DatabaseDetailValue("Status", summary.Status, false)
            ]),
            new("Character",
            [
                new DatabaseDetailValue("PMC nickname", summary.Nickname, false),
                new DatabaseDetailValue("Side", summary.Side, false),
                new DatabaseDetailValue("PMC level", GetNumberLabel(summary.Level), false),
                new DatabaseDetailValue("PMC experience", GetNumberLabel(summary.Experience), false),
                new DatabaseDetailValue("Scav level", GetNumberLabel(summary.ScavLevel), false),
                new DatabaseDetailValue("Inventory items", GetNumberLabel(summary.ItemCount), false)
            ])
        };

        var hideoutSection = BuildHideoutTimerSection(pmc);
        if (hideoutSection != null)
        {
            sections.Add(hideoutSection);
        }

        var questSection = BuildQuestSection(pmc);
        if (questSection != null)
        {
            sections.Add(questSection);
        }

        var skillSection = BuildSkillSection(pmc);
        if (skillSection != null)
        {
            sections.Add(skillSection);
        }

        return new ProfileDetails(
            summary,
            BuildProfileEditModel(summary, profile),
            sections,
            properties,
            profileJson,
            BuildPrestigeInfo(pmc));
    }

    /// <summary>
    /// The skill level is floor(progress / 100) within the allowed range. Progress within the level
    /// is the remainder, held between 0 and 99.99 and rounded to two places, and it is zero at the
    /// top level. A progress of 1234.567 gives level 12 with 34.57 in the level.
    /// </summary>
    private ProfileEditModel BuildProfileEditModel(ProfileSummary summary, AlderelProfile profile)
    {
        var info = profile.ProfileInfo;
        var pmc = profile.CharacterData?.PmcData;
        var pmcInfo = pmc?.Info;
        var scavInfo = profile.CharacterData?.ScavData?.Info;
        var skills = pmc?.Skills?.Common?
                         .Select(skill =>
                         {
                             var level = GetSkillLevel(skill.Progress);

                             return new ProfileSkillEditModel
                             {
                                 Id = skill.Id.ToString(),
                                 Label = FormatSkillName(skill.Id.ToString()),
                                 Level = level,
                                 ProgressInLevel = level >= ProfileRecordDetails.MaxSkillLevel
                                     ? 0
                                     : Math.Round(Math.Clamp(skill.Progress - (level * 100d), 0, 99.99), 2)
                             };
                         })
                         .OrderBy(skill => skill.Label)
                         .ToList() ?? [];

        return new ProfileEditModel
        {
            Id = summary.Id,
            Username = GetNonEmptyValue(info?.Username, summary.Username),
            PmcNickname = GetNonEmptyValue(pmcInfo?.Nickname, summary.Nickname),
            PmcLevel = pmcInfo?.Level,
            PmcExperience = pmcInfo?.Experience,
            ScavLevel = scavInfo?.Level,
            ScavExperience = scavInfo?.Experience,
            HasCharacter = pmcInfo != null,
            Skills = skills,
            HideoutAreas = BuildHideoutAreaEditModels(pmc),
            Quests = BuildQuestEditModels(pmc),
            MissingQuests = BuildMissingQuestOptions(pmc),
            Traders = BuildTraderEditModels(pmc)
        };
    }

    /// <summary>
    /// One model is made per prestige element, numbered from 1 in template order. An element counts
    /// as achieved when the PMC's stored timestamp for its id is above zero. The current level is
    /// read from the "pve" prestige, and the total is the element count.
    /// </summary>
    private ProfilePrestigeInfo BuildPrestigeInfo(PmcData? pmc)
    {
        var elements = TemplateTable.Prestige?.Elements ?? [];
        var achieved = pmc?.Prestige ?? new Dictionary<string, long>();
        var editModels = elements.Select((element, index) =>
        {
            var achievedAt = achieved.GetValueOrDefault(element.Id, 0L);
            return new ProfilePrestigeEditModel
            {
                Id = element.Id,
                Label = $"Prestige {index + 1}",
                Level = index + 1,
                Achieved = achievedAt > 0,
                AchievedAt = achievedAt
            };
        }).ToList();

        return new ProfilePrestigeInfo(pmc?.Info?.GetPrestigeLevel("pve") ?? 0, elements.Count, editModels);
    }

    /// <summary>
    /// Areas are sorted by their display label, with the level floored at zero and
    /// CompleteConstruction starting false. An area without a stored level counts as level 0.
    /// </summary>
    private List<ProfileHideoutAreaEditModel> BuildHideoutAreaEditModels(PmcData? pmc)
    {
        var areas = pmc?.Hideout?.Areas;
        if (areas == null || areas.Count == 0)
        {
            return [];
        }

        return areas
            .OrderBy(area => FormatSkillName(area.Type.ToString()))
            .Select(area => new ProfileHideoutAreaEditModel
            {
                Type = area.Type.ToString(),
                Label = FormatSkillName(area.Type.ToString()),
                Level = Math.Max(0, area.Level ?? 0),
                MaxLevel = GetHideoutAreaMaxLevel(area.Type, area.Level ?? 0),
                Active = area.Active ?? false,
                PassiveBonusesEnabled = area.PassiveBonusesEnabled ?? false,
                Constructing = area.Constructing ?? false,
                CompleteConstruction = false,
                CompleteTime = area.CompleteTime
            })
            .ToList();
    }

    /// <summary>
    /// Searches the standard areas and then the custom ones, using the first definition with a
    /// matching type. Without stages the result is max(current, 1). Otherwise it is the highest
    /// numeric stage key, with non-numeric keys counted as 0, but never lower than the current
    /// level. Stages "0" to "3" give 3 for a current level of 1, and 5 for a current level of 5.
    /// </summary>
    private int GetHideoutAreaMaxLevel(HideoutAreas areaType, int currentLevel)
    {
        var areaDefinition = HideoutTable.Areas
            .Concat(HideoutTable.CustomAreas ?? [])
            .FirstOrDefault(area => area.Type == areaType);

        if (areaDefinition?.Stages == null || areaDefinition.Stages.Count == 0)
        {
            return Math.Max(currentLevel, 1);
        }

        var stageMaxLevel = areaDefinition.Stages.Keys
            .Select(stage => int.TryParse(stage, out var level) ? level : 0)
            .DefaultIfEmpty(0)
            .Max();

        return Math.Max(currentLevel, stageMaxLevel);
    }

    /// <summary>
    /// Covers only quests already in the profile. Each is labelled with its quest table name when
    /// one exists, otherwise with a short id.
    /// </summary>
    private List<ProfileQuestEditModel> BuildQuestEditModels(PmcData? pmc)
    {
        var quests = pmc?.Quests;
        if (quests == null || quests.Count == 0)
        {
            return [];
        }

        return quests
            .Select(quest => new ProfileQuestEditModel
            {
                Id = quest.QId.ToString(),
                Label = GetQuestLabel(quest, TemplateTable.Quests),
                Status = quest.Status
            })
            .OrderBy(quest => quest.Label)
            .ToList();
    }

    /// <summary>
    /// Lists every quest in the template table that the profile does not yet have. These are the
    /// candidates the modal offers for adding as new quests.
    /// </summary>
    private List<ProfileQuestOptionModel> BuildMissingQuestOptions(PmcData? pmc)
    {
        var profileQuestIds = pmc?.Quests?.Select(quest => quest.QId).ToHashSet() ?? [];

        return TemplateTable.Quests
            .Where(quest => !profileQuestIds.Contains(quest.Key))
            .Select(quest => new ProfileQuestOptionModel
            {
                Id = quest.Key.ToString(),
                Label = GetQuestDbLabel(quest.Key, quest.Value)
            })
            .OrderBy(quest => quest.Label)
            .ToList();
    }

    /// <summary>
    /// A missing loyalty level counts as 1 and is clamped to the trader's maximum. Standing is
    /// rounded to two decimals, and a negative sales sum or resupply value shows as zero.
    /// </summary>
    private List<ProfileTraderEditModel> BuildTraderEditModels(PmcData? pmc)
    {
        if (pmc?.TradersInfo == null || pmc.TradersInfo.Count == 0)
        {
            return [];
        }

        return pmc.TradersInfo
            .Select(trader =>
            {
                var maxLoyaltyLevel = GetTraderMaxLoyaltyLevel(trader.Key);
                return new ProfileTraderEditModel
                {
                    Id = trader.Key.ToString(),
                    Label = GetTraderLabel(trader.Key),
                    LoyaltyLevel = Math.Clamp(trader.Value.LoyaltyLevel ?? 1, 1, maxLoyaltyLevel),
                    MaxLoyaltyLevel = maxLoyaltyLevel,
                    Standing = Math.Round(trader.Value.Standing ?? 0, 2),
                    SalesSum = Math.Max(0, trader.Value.SalesSum ?? 0),
                    NextResupply = Math.Max(0, trader.Value.NextResupply ?? 0),
                    Unlocked = trader.Value.Unlocked ?? false
                };
            })
            .OrderBy(trader => trader.Label)
            .ToList();
    }

    /// <summary>
    /// Uses the number of loyalty levels in the trader's base data. An unknown trader, or one
    /// without that list, gives 1, and the result is never below 1.
    /// </summary>
    private int GetTraderMaxLoyaltyLevel(MongoId traderId)
    {
        var loyaltyLevels = TradersTable.GetTrader(traderId)?.Base?.LoyaltyLevels?.Count ?? 1;
        return Math.Max(1, loyaltyLevels);
    }

    /// <summary>
    /// Prefers the nickname, then the name, then the full id. A trader missing from TradersTable
    /// shows only the short form of its id.
    /// </summary>
    private string GetTraderLabel(MongoId traderId)
    {
        var trader = TradersTable.GetTrader(traderId);
        if (trader == null)
        {
            return GetShortId(traderId.ToString());
        }

        return GetNonEmptyValue(trader.Base.Nickname, GetNonEmptyValue(trader.Base.Name, traderId.ToString()));
    }

    /// <summary>
    /// Counts crafts and construction that are ready or still running, and lists up to three
    /// running timers of each kind, soonest first. Construction covers both hideout areas and
    /// improvements. No section is returned when the PMC has no hideout.
    /// </summary>
    private static DatabaseDetailSection? BuildHideoutTimerSection(PmcData? pmc)
    {
        if (pmc?.Hideout == null)
        {
            return null;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var readyCrafts = 0;
        var readyConstruction = 0;
        var activeCraftTimers = new List<(string Label, double RemainingSeconds)>();
        var activeConstructionTimers = new List<(string Label, double RemainingSeconds)>();

        if (pmc.Hideout.Production != null)
        {
            foreach (var productionEntry in pmc.Hideout.Production)
            {
                var production = productionEntry.Value;
                if (production == null)
                {
                    continue;
                }

                // Finished crafts count as ready without any timing maths, and interrupted crafts
                // are left out of every count.
                if (production.AvailableForFinish == true || production.AlderelIsComplete == true)
                {
                    readyCrafts++;
                    continue;
                }

                if (production.Interrupted == true)
                {
                    continue;
                }

                // A null result means the craft has no usable timing, so it is neither counted nor
                // listed.
                var remainingSeconds = GetProductionRemainingSeconds(production, now);
                if (remainingSeconds == null)
                {
                    continue;
                }

                if (remainingSeconds <= 0)
                {
                    readyCrafts++;
                }
                else
                {
                    activeCraftTimers.Add((GetProductionLabel(production), remainingSeconds.Value));
                }
            }
        }

        if (pmc.Hideout.Areas != null)
        {
            foreach (var area in pmc.Hideout.Areas)
            {
                // Only areas marked as constructing and holding a positive CompleteTime are
                // considered, and CompleteTime is compared with the current Unix seconds.
                if (area.Constructing != true || area.CompleteTime == null || area.CompleteTime.Value <= 0)
                {
                    continue;
                }

                var remainingSeconds = area.CompleteTime.Value - now;

                if (remainingSeconds <= 0)
                {
                    readyConstruction++;
                }
                else
                {
                    activeConstructionTimers.Add((GetHideoutAreaLabel(area), remainingSeconds));
                }
            }
        }

        if (pmc.Hideout.Improvements != null)
        {
            foreach (var improvement in pmc.Hideout.Improvements)
            {
                var improvementInfo = improvement.Value;
                // Improvements that are already completed, or that have no positive completion
                // timestamp, are skipped.
                if (improvementInfo == null || improvementInfo.Completed == true)
                {
                    continue;
                }

                if (improvementInfo.ImproveCompleteTimestamp == null || improvementInfo.ImproveCompleteTimestamp.Value <= 0)
                {
                    continue;
                }

                var remainingSeconds = improvementInfo.ImproveCompleteTimestamp.Value - now;
                if (remainingSeconds <= 0)
                {
                    readyConstruction++;
                }
                else
                {
                    activeConstructionTimers.Add((GetImprovementLabel(improvement.Key.ToString()), remainingSeconds));
                }
            }
        }

        // Sorted in ascending order so that AddTimerValues, which keeps only the first three,
        // shows the timers closest to finishing.
        activeCraftTimers.Sort((left, right) => left.RemainingSeconds.CompareTo(right.RemainingSeconds));
        activeConstructionTimers.Sort((left, right) => left.RemainingSeconds.CompareTo(right.RemainingSeconds));

        var values = new List<DatabaseDetailValue>
        {
            new("Crafts active", activeCraftTimers.Count.ToString("N0"), false),
            new("Crafts ready", readyCrafts.ToString("N0"), false),
            new("Construction active", activeConstructionTimers.Count.ToString("N0"), false),
            new("Construction ready", readyConstruction.ToString("N0"), false)
        };

        AddTimerValues(values, "Craft", activeCraftTimers);
        AddTimerValues(values, "Build", activeConstructionTimers);

        // When nothing is running, a summary line reports either the number of ready items or
        // "None active".
        if (activeCraftTimers.Count == 0)
        {
            values.Add(new DatabaseDetailValue("Craft timers", readyCrafts > 0 ? $"{readyCrafts:N0} ready" : "None active", false));
        }

        if (activeConstructionTimers.Count == 0)
        {
            values.Add(new DatabaseDetailValue("Construction timers", readyConstruction > 0 ? $"{readyConstruction:N0} ready" : "None active", false));
        }

        return new DatabaseDetailSection("Hideout Timers", values);
    }

    /// <summary>
    /// Skills are ordered by progress, highest first, so the first one is the top skill. The
    /// average uses the computed levels rather than raw progress. After the summary lines, a fixed
    /// set of skills is listed where the PMC has them.
    /// </summary>
    private static DatabaseDetailSection? BuildSkillSection(PmcData? pmc)
    {
        var skills = pmc?.Skills?.Common?.ToList();
        if (skills == null || skills.Count == 0)
        {
            return null;
        }

        var progressSkills = skills
            .OrderByDescending(skill => skill.Progress)
            .Select(skill => (Skill: skill, Level: GetSkillLevel(skill.Progress)))
            .ToList();
        var highestSkill = progressSkills.First();
        var averageLevel = progressSkills.Average(skill => skill.Level);
        var eliteCount = progressSkills.Count(skill => skill.Level >= ProfileRecordDetails.MaxSkillLevel);

        var values = new List<DatabaseDetailValue>
        {
            new("Highest skill", $"{FormatSkillName(highestSkill.Skill.Id.ToString())} level {highestSkill.Level}", false),
            new("Average level", averageLevel.ToString("0.#"), false),
            new("Elite skills", eliteCount.ToString("N0"), false),
            new("Total skill points", GetNumberLabel(pmc?.Skills?.Points), false)
        };

        AddSkillValue(values, skills, "Crafting");
        AddSkillValue(values, skills, "HideoutManagement");
        AddSkillValue(values, skills, "Endurance");
        AddSkillValue(values, skills, "Strength");
        AddSkillValue(values, skills, "Health");
        AddSkillValue(values, skills, "Metabolism");
        AddSkillValue(values, skills, "Attention");
        AddSkillValue(values, skills, "Intellect");

        return new DatabaseDetailSection("Skills", values);
    }

    /// <summary>
    /// Adds at most three lines, labelled with the prefix and a number from 1, such as "Craft 1" or
    /// "Build 2".
    /// </summary>
    private static void AddTimerValues(
        List<DatabaseDetailValue> values,
        string labelPrefix,
        IReadOnlyList<(string Label, double RemainingSeconds)> timers)
    {
        for (var index = 0; index < Math.Min(timers.Count, 3); index++)
        {
            var timer = timers[index];
            values.Add(new DatabaseDetailValue($"{labelPrefix} {index + 1}", $"{timer.Label}: {FormatTimerValue(timer.RemainingSeconds)}", false));
        }
    }

    /// <summary>
    /// The skill id is matched with an ordinal comparison of strings. A skill the PMC does not have
    /// adds nothing.
    /// </summary>
    private static void AddSkillValue(List<DatabaseDetailValue> values, IReadOnlyList<CommonSkill> skills, string skillId)
    {
        var skill = skills.FirstOrDefault(skill => string.Equals(skill.Id.ToString(), skillId, StringComparison.Ordinal));
        if (skill == null)
        {
            return;
        }

        values.Add(new DatabaseDetailValue(FormatSkillName(skillId), FormatSkillLevel(skill), false));
    }

    /// <summary>
    /// Counts the quests whose status is any one of the given statuses.
    /// </summary>
    private static int CountQuestStatus(IReadOnlyList<QuestStatus> quests, params QuestStatusEnum[] statuses)
    {
        return quests.Count(quest => statuses.Contains(quest.Status));
    }

    /// <summary>
    /// Takes the three most recent quests with the given status. Recency comes from that status's
    /// timer when it exists, and from the start time otherwise.
    /// </summary>
    private static void AddQuestValues(
        List<DatabaseDetailValue> values,
        string labelPrefix,
        IReadOnlyList<QuestStatus> quests,
        IReadOnlyDictionary<MongoId, Quest> questDb,
        QuestStatusEnum status)
    {
        var matchingQuests = quests
            .Where(quest => quest.Status == status)
            .OrderByDescending(quest => quest.StatusTimers.TryGetValue(status, out var statusTime) ? statusTime : quest.StartTime)
            .Take(3)
            .ToList();

        for (var index = 0; index < matchingQuests.Count; index++)
        {
            values.Add(new DatabaseDetailValue($"{labelPrefix} {index + 1}", GetQuestLabel(matchingQuests[index], questDb), false));
        }
    }

    /// <summary>
    /// Uses the quest table's name when the id is found there, and the first eight characters of
    /// the id otherwise.
    /// </summary>
    private static string GetQuestLabel(QuestStatus questStatus, IReadOnlyDictionary<MongoId, Quest> questDb)
    {
        return questDb.TryGetValue(questStatus.QId, out var quest)
            ? GetQuestDbLabel(questStatus.QId, quest)
            : GetShortId(questStatus.QId.ToString());
    }

    private static string GetQuestDbLabel(MongoId questId, Quest quest)
    {
        return GetNonEmptyValue(quest.Name, GetShortId(questId.ToString()));
    }

    /// <summary>
    /// Returns null when the production time is missing or not positive, or when the craft is
    /// neither in progress nor has a positive start time. Progress is the larger of the stored
    /// progress and the time elapsed since the start, plus any skipped time. With a time of 3600,
    /// progress 600, start 1000 s ago and 200 skipped: 3600 - (1000 + 200) = 2400 remaining.
    /// </summary>
    private static double? GetProductionRemainingSeconds(Production production, long now)
    {
        var productionTime = production.ProductionTime;
        if (productionTime == null || productionTime <= 0 || (production.InProgress != true && production.StartTimestamp is null or <= 0))
        {
            return null;
        }

        var serverProgress = Math.Max(0, production.Progress ?? 0);
        var clientProgress = production.StartTimestamp is > 0
            ? Math.Max(0d, (double)(now - production.StartTimestamp.Value))
            : 0d;
        var skipSeconds = Math.Max(0d, production.SkipTime ?? 0);
        var progress = Math.Max(serverProgress, clientProgress) + skipSeconds;

        return Math.Max(0, productionTime.Value - progress);
    }

    /// <summary>
    /// The scav case and cultist circle flags take priority over the plain recipe label. A blank
    /// recipe id gives just "Recipe".
    /// </summary>
    private static string GetProductionLabel(Production production)
    {
        var recipeId = production.RecipeId.ToString();
        var recipeLabel = string.IsNullOrWhiteSpace(recipeId) ? "Recipe" : "Recipe " + GetShortId(recipeId);

        if (production.AlderelIsScavCase == true)
        {
            return "Scav case " + GetShortId(recipeId);
        }

        if (production.AlderelIsCultistCircle == true)
        {
            return "Cultist circle " + GetShortId(recipeId);
        }

        return recipeLabel;
    }

    /// <summary>
    /// Adds the level to the formatted area name when the area has one.
    /// </summary>
    private static string GetHideoutAreaLabel(BotHideoutArea area)
    {
        var label = FormatSkillName(area.Type.ToString());
        if (area.Level.HasValue)
        {
            return $"{label} level {area.Level.Value}";
        }

        return label;
    }

    private static string GetImprovementLabel(string improvementId)
    {
        return "Improvement " + GetShortId(improvementId);
    }

    /// <summary>
    /// Keeps at most the first eight characters, so "abcdef0123" becomes "abcdef01" and shorter
    /// values come back unchanged.
    /// </summary>
    private static string GetShortId(string value)
    {
        return value.Length <= 8 ? value : value[..8];
    }

    private static string FormatTimerValue(double remainingSeconds)
    {
        return remainingSeconds <= 0
            ? "Ready"
            : FormatDuration(remainingSeconds) + " remaining";
    }

    /// <summary>
    /// Rounds up to whole seconds first. Anything under a minute shows as "&lt;1m", 59.2 rounds up
    /// to 60 and shows as "1m", 3725 shows as "1h 2m", and 90061 shows as "1d 1h".
    /// </summary>
    private static string FormatDuration(double totalSeconds)
    {
        var duration = TimeSpan.FromSeconds(Math.Ceiling(Math.Max(0, totalSeconds)));

        if (duration.TotalMinutes < 1)
        {
            return "<1m";
        }

        if (duration.TotalDays >= 1)
        {
            return $"{(int)duration.TotalDays}d {duration.Hours}h";
        }

        if (duration.TotalHours >= 1)
        {
            return $"{(int)duration.TotalHours}h {duration.Minutes}m";
        }

        return $"{duration.Minutes}m";
    }

    /// <summary>
    /// Progress within a level is shown with at most one decimal, so progress 1234.5 reads "Level
    /// 12 - 34.5/100". A skill at the top level gets the fixed elite text instead.
    /// </summary>
    private static string FormatSkillLevel(CommonSkill skill)
    {
        var level = GetSkillLevel(skill.Progress);
        if (level >= ProfileRecordDetails.MaxSkillLevel)
        {
            return "Level 51 - elite";
        }

        var progressInLevel = Math.Clamp(skill.Progress - (level * 100d), 0, 100);
        return $"Level {level} - {progressInLevel:0.#}/100";
    }

    /// <summary>
    /// Negative progress counts as zero, and each level spans 100 progress points, so 250 gives
    /// level 2. The result is capped at MaxSkillLevel.
    /// </summary>
    private static int GetSkillLevel(double progress)
    {
        return Math.Clamp((int)Math.Floor(Math.Max(0, progress) / 100), 0, ProfileRecordDetails.MaxSkillLevel);
    }

    /// <summary>
    /// Also formats hideout area enum names. Acronyms and a few skill ids have fixed labels, and
    /// every other value is split at its case changes.
    /// </summary>
    private static string FormatSkillName(string value)
    {
        return value switch
        {
            "DMR" => "DMR",
            "HMG" => "HMG",
            "LMG" => "LMG",
            "SMG" => "SMG",
            "MagDrills" => "Magazine Drills",
            "HideoutManagement" => "Hideout Management",
            "RecoilControl" => "Recoil Control",
            "StressResistance" => "Stress Resistance",
            "WeaponTreatment" => "Weapon Maintenance",
            "TroubleShooting" => "Troubleshooting",
            _ => SplitPascalCase(value)
        };
    }

    /// <summary>
    /// A space goes before each capital that follows a non-capital, so runs of capitals stay
    /// together: "HideoutManagement" becomes "Hideout Management", while "ABCDef" stays "ABCDef". A
    /// blank input gives "n/a".
    /// </summary>
    private static string SplitPascalCase(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "n/a";
        }

        var result = value[0].ToString();
        for (var index = 1; index < value.Length; index++)
        {
            if (char.IsUpper(value[index]) && !char.IsUpper(value[index - 1]))
            {
                result += " ";
            }

            result += value[index];
        }

        return result;
    }

    /// <summary>
    /// A value made only of whitespace counts as missing, just like null or an empty string.
    /// </summary>
    private static string GetNonEmptyValue(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    /// <summary>
    /// Uses N0, which groups the digits in the current culture's style and shows missing values as
    /// "n/a".
    /// </summary>
    private static string GetNumberLabel(int? value)
    {
        return value.HasValue ? value.Value.ToString("N0") : "n/a";
    }

    /// <summary>
    /// Formats without digit grouping, so the account id reads as an identifier rather than a
    /// quantity.
    /// </summary>
    private static string GetAccountIdLabel(int? value)
    {
        return value.HasValue ? value.Value.ToString() : "n/a";
    }

    /// <summary>
    /// Uses N0 as well, which rounds experience to a whole number for display.
    /// </summary>
    private static string GetNumberLabel(double? value)
    {
        return value.HasValue ? value.Value.ToString("N0") : "n/a";
    }

    /// <summary>
    /// Looks up localized text by key. The detail section titles and field labels built above are
    /// fixed English strings and do not pass through here.
    /// </summary>
    private string L(string key)
    {
        return WebLocalizationService.GetText(key);
    }
}
