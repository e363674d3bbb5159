namespace CydeLia.Core.ALDEREL;

/// <summary>The steps of SessionHelper.ConnectToServerAsync, in order.</summary>
public enum ConnectStep
{
    Connecting,
    Verifying,
    LoadingInfo,
    FetchingProfiles
}

public class ConnectResult
{
    public bool Success { get; init; }
    /// <summary>The server stopped answering within the time-out (not a user's cancel).</summary>
    public bool TimedOut { get; init; }
    /// <summary>The step that failed; Connecting when the server could not be reached.</summary>
    public ConnectStep FailedStep { get; init; }
}

public enum AutoConnectResult
{
    /// <summary>Auto-connect is off, already tried, or no profile is preferred.</summary>
    NotAttempted,
    Success,
    ServerUnavailable,
    ProfileMissing,
    ConnectionFailed,
    LoginFailed
}

public enum ProfileRequestResult
{
    Success,
    /// <summary>The server answered and refused (e.g. the username is taken).</summary>
    Rejected,
    /// <summary>No usable answer: unreachable, timed out or malformed.</summary>
    Failed
}

public enum TroubleshootResult
{
    Cleaned,
    /// <summary>A file is held by a running program or access was refused.</summary>
    InUse,
    NotFound,
    Failed
}
