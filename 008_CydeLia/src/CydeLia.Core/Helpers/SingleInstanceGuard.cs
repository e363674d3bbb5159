using CydeLia.Core.ALDEREL;

namespace CydeLia.Core.Helpers;

/// <summary>
/// Lets one launcher run per user: the first holds Paths.LockFile open without sharing; a second
/// can't open it and is told it isn't the primary. The lock goes with the process, even on a crash.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private FileStream? _lock;

    public bool TryClaimPrimary()
    {
        if (_lock is not null)
        {
            return true;
        }

        try
        {
            Directory.CreateDirectory(Paths.ConfigFolder);
            _lock = new FileStream(Paths.LockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _lock?.Dispose();
        _lock = null;
    }
}
