/*
 * Bodies for logging in by username and registering a username under an edition.
 */
namespace CydeLia.Core.ALDEREL.Requests;

public class ALDERELLoginRequest
{
    public string Username { get; set; } = "";
}

public class ALDERELRegisterRequest
{
    public string Edition { get; set; } = "";
    public string Username { get; set; } = "";
}
