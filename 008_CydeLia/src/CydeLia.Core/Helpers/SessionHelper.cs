using System.Runtime.CompilerServices;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.ALDEREL.Requests;
using CydeLia.Core.ALDEREL.Responses;
using CydeLia.Core.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

[assembly: InternalsVisibleTo("CydeLia.Core.Tests")]

namespace CydeLia.Core.Helpers;

/// <summary>
/// The launcher's session with a game server: connecting (ping, verify, server info, profiles),
/// logging in, and the profile requests. Each request gives up after RequestTimeout. A failure,
/// a time-out or the caller's cancel comes back as a failed result, never as an exception.
/// </summary>
public class SessionHelper
{
    private readonly StateHelper _state;
    private readonly HttpHelper _http;
    private readonly ConfigHelper _config;
    private readonly ILogger<SessionHelper> _logger;

    public SessionHelper(StateHelper state, HttpHelper http, ConfigHelper config, ILogger<SessionHelper>? logger = null)
    {
        _state = state;
        _http = http;
        _config = config;
        _logger = logger ?? NullLogger<SessionHelper>.Instance;
    }

    internal TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Connects in four steps, reporting each. On success the server becomes the selected one and
    /// its editions, mod pages and profiles are in StateHelper; on failure the state is untouched.
    /// </summary>
    public async Task<ConnectResult> ConnectToServerAsync(Server server, IProgress<ConnectStep>? progress = null, CancellationToken token = default)
    {
        ConnectStep step = ConnectStep.Connecting;
        try
        {
            progress?.Report(step);
            ALDERELPingResponse? ping = await Request(t => _http.GetAsync<ALDERELPingResponse>(server.IpAddress, "/launcher/v2/ping", t), token);

            // Anything answered at that address; only a game server answers the ping with pong.
            step = ConnectStep.Verifying;
            progress?.Report(step);
            if (ping?.Response != "pong")
            {
                return Failed(step);
            }

            step = ConnectStep.LoadingInfo;
            progress?.Report(step);
            ServerInfo? info = (await Request(t => _http.GetAsync<ALDERELInfoResponse>(server.IpAddress, "/launcher/v2/info", t), token))?.Response;
            if (info is null)
            {
                return Failed(step);
            }

            step = ConnectStep.FetchingProfiles;
            progress?.Report(step);
            ALDERELProfilesResponse? profiles = await Request(t => _http.GetAsync<ALDERELProfilesResponse>(server.IpAddress, "/launcher/v2/profiles", t), token);
            if (profiles is null)
            {
                return Failed(step);
            }

            _state.ProfileTypes = info.Editions;
            _state.ModPages = info.ModPages;
            _state.ProfileList = profiles.Response;
            _state.SetSelectedServer(server);
            return new ConnectResult { Success = true };
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            _logger.LogWarning("Connecting to {Address} timed out at {Step}", server.IpAddress, step);
            return new ConnectResult { TimedOut = true, FailedStep = step };
        }
        catch (Exception e)
        {
            _logger.LogWarning("Connecting to {Address} failed at {Step}: {Error}", server.IpAddress, step, e.Message);
            return Failed(step);
        }

        static ConnectResult Failed(ConnectStep step) => new() { FailedStep = step };
    }

    /// <summary>Logs in to a listed profile; on success it becomes the selected profile.</summary>
    public async Task<bool> LoginToProfileAsync(MiniProfile profile, CancellationToken token = default) =>
        await LoginWithDetailsAsync(profile.Username, token) is not null;

    /// <summary>Logs in by username; returns the server's profile (now selected) or null.</summary>
    public async Task<MiniProfile?> LoginWithDetailsAsync(string username, CancellationToken token = default)
    {
        try
        {
            MiniProfile? profile = (await Request(t => _http.GameServerPut<ALDERELProfileResponse>(
                "/launcher/v2/login", new ALDERELLoginRequest { Username = username }, t), token))?.Response;

            if (profile is not null)
            {
                _state.SetSelectedProfile(profile);
            }

            return profile;
        }
        catch (Exception e)
        {
            _logger.LogWarning("Login of {Username} failed: {Error}", username, e.Message);
            return null;
        }
    }

    public Task<ProfileRequestResult> CreateProfileAsync(string username, string edition) =>
        ProfileRequest<ALDERELRegisterResponse>("/launcher/v2/register", new ALDERELRegisterRequest { Edition = edition, Username = username },
            r => (r.Response, r.Profiles));

    public Task<ProfileRequestResult> RemoveProfileAsync(string username) =>
        ProfileRequest<ALDERELRemoveResponse>("/launcher/v2/remove", new ALDERELLoginRequest { Username = username },
            r => (r.Response, r.Profiles));

    /// <summary>Wipes the profile, keeping its username and edition.</summary>
    public Task<ProfileRequestResult> WipeProfileAsync(MiniProfile profile) =>
        ProfileRequest<ALDERELWipeResponse>("/launcher/v2/wipe", new ALDERELRegisterRequest { Edition = profile.Edition, Username = profile.Username },
            r => (r.Response, r.Profiles));

    /// <summary>
    /// Fetches the selected profile again: from the profile list when it is still there, else by
    /// its username. False when neither gives it.
    /// </summary>
    public async Task<bool> RefreshSelectedProfileAsync()
    {
        if (_state.SelectedProfile is not { } selected)
        {
            return false;
        }

        try
        {
            List<MiniProfile>? list = (await Request(t => _http.GameServerGet<ALDERELProfilesResponse>("/launcher/v2/profiles", t), default))?.Response;
            if (list is not null)
            {
                _state.ProfileList = list;
            }

            MiniProfile? profile = list?.FirstOrDefault(p => p.ProfileId == selected.ProfileId) ??
                                   (await Request(t => _http.GameServerPut<ALDERELProfileResponse>(
                                       "/launcher/v2/profile", new ALDERELLoginRequest { Username = selected.Username }, t), default))?.Response;
            if (profile is null)
            {
                return false;
            }

            _state.SetSelectedProfile(profile);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogWarning("Refreshing profile {Username} failed: {Error}", selected.Username, e.Message);
            return false;
        }
    }

    /// <summary>
    /// Connects to the preferred profile's server and logs in to it, once per launcher start, when
    /// auto-connect is on. A preference whose server or profile is gone is dropped; one that is
    /// only unreachable now is kept.
    /// </summary>
    public async Task<AutoConnectResult> TryAutoConnectAsync()
    {
        LauncherSettings settings = _config.GetConfig();
        if (_state.AutoConnectAttempted || !settings.AutoConnectLastProfile || settings.PreferredProfile is not { } preferred)
        {
            return AutoConnectResult.NotAttempted;
        }

        _state.AutoConnectAttempted = true;

        Server? server = _config.GetServers().FirstOrDefault(s => s.ServerId == preferred.ServerId);
        if (server is null)
        {
            _config.ClearPreferredProfile();
            return AutoConnectResult.ServerUnavailable;
        }

        if (!(await ConnectToServerAsync(server)).Success)
        {
            _state.LogoutAndDispose();
            return AutoConnectResult.ConnectionFailed;
        }

        MiniProfile? profile = _state.ProfileList.FirstOrDefault(p => p.ProfileId == preferred.ProfileId);
        if (profile is null || profile.InvalidOrUnloadableProfile)
        {
            if (profile is null)
            {
                _config.ClearPreferredProfile();
            }

            _state.LogoutAndDispose();
            return AutoConnectResult.ProfileMissing;
        }

        if (!await LoginToProfileAsync(profile))
        {
            _state.LogoutAndDispose();
            return AutoConnectResult.LoginFailed;
        }

        _state.SetAllowServerPage(true);
        return AutoConnectResult.Success;
    }

    private async Task<ProfileRequestResult> ProfileRequest<T>(string path, object body, Func<T, (bool Accepted, List<MiniProfile> Profiles)> read)
    {
        try
        {
            T? response = await Request(t => _http.GameServerPut<T>(path, body, t), default);
            if (response is null)
            {
                return ProfileRequestResult.Failed;
            }

            (bool accepted, List<MiniProfile> profiles) = read(response);
            // The server's list is taken even when it refused, so the launcher shows what it has.
            _state.ProfileList = profiles;
            return accepted ? ProfileRequestResult.Success : ProfileRequestResult.Rejected;
        }
        catch (Exception e)
        {
            _logger.LogWarning("{Path} failed: {Error}", path, e.Message);
            return ProfileRequestResult.Failed;
        }
    }

    /// <summary>Runs one request under the caller's token and RequestTimeout.</summary>
    private async Task<T?> Request<T>(Func<CancellationToken, Task<T?>> send, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(RequestTimeout);
        return await send(timeout.Token);
    }
}
