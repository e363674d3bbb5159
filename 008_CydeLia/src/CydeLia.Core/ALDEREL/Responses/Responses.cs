/*
 * Typed replies for the launcher's server routes, one class per route, ranging from a single
 * profile or server info to bundle lists; list results start empty, so a reply that leaves them
 * out still gives a usable list.
 */
using CydeLia.Core.ALDEREL.Bundles;

namespace CydeLia.Core.ALDEREL.Responses;

// Every launcher route answers a JSON object whose "Response" holds the result.

public class ALDERELProfileResponse
{
    public MiniProfile? Response { get; set; }
}

public class ALDERELProfilesResponse
{
    public List<MiniProfile> Response { get; set; } = new();
}

/// <summary>
/// Wipe, remove and register return a success flag in Response and carry the profile list beside
/// it, not inside Response.
/// </summary>
public class ALDERELWipeResponse
{
    public bool Response { get; set; }
    public List<MiniProfile> Profiles { get; set; } = new();
}

public class ALDERELRemoveResponse
{
    public bool Response { get; set; }
    public List<MiniProfile> Profiles { get; set; } = new();
}

public class ALDERELRegisterResponse
{
    public bool Response { get; set; }
    public List<MiniProfile> Profiles { get; set; } = new();
}

public class ALDERELPingResponse
{
    public string Response { get; set; } = "";
}

public class ALDERELInfoResponse
{
    public ServerInfo? Response { get; set; }
}

public class ALDERELBundlesResponse
{
    public List<BundleInfo> Response { get; set; } = new();
}
