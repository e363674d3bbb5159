namespace CydeLia.Core.ALDEREL.Bundles;

/// <summary>One asset bundle the server's mods ship to the client; Path is its download path on the server.</summary>
public class BundleInfo
{
    public string Key { get; set; } = "";
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Hash { get; set; } = "";
}

/// <summary>What GameHelper.AcquireBundles reports while it fetches the bundles.</summary>
public class BundleProgress
{
    public int Current { get; set; }
    public int Total { get; set; }
    public double Percentage { get; set; }
    public bool IsDownloading { get; set; }
    public string BundleName { get; set; } = "";
    public string DownloadSpeed { get; set; } = "";
    public string FileSizeInfo { get; set; } = "";
}
