namespace AlderelCoop.Core
{
    public enum PlayMode { Solo, Host, Join }

    /// State of one row of the game check.
    public enum CheckState { Pending, Running, Ok, Warn, Fail }

    /// What TlsTrust.Check found for a server's certificate fingerprint.
    public enum TrustState { Trusted, Changed, FirstConnection }
}
