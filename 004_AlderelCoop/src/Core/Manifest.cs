/*
 * Describes the installer payload as classes filled from manifest.json: the pinned game build with
 * its per-file hashes and skip list, and the optional packs with their zip names, hashes and
 * sizes. Load first checks that the file exists and that its SHA-256 matches the checksum compiled
 * in. If either check fails, it returns null and puts a user-facing message in error; only after
 * both pass does it deserialize the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace AlderelCoop.Core
{
    /// <summary>
    /// One installable pack. Its Sha256 is checked against the zip before extraction, and
    /// UnpackedBytes weights the extraction progress bar.
    /// </summary>
    public class ComponentInfo
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool Required { get; set; }
        public bool Default { get; set; }
        public string Zip { get; set; }
        public string Sha256 { get; set; }
        public long ZipBytes { get; set; }
        public int Files { get; set; }
        public long UnpackedBytes { get; set; }
    }

    /// <summary>
    /// Expected hash and size of one game file; Size also weights the verification progress.
    /// </summary>
    public class PinFile
    {
        public string Sha256 { get; set; }
        public long Size { get; set; }
    }

    public class EftPin
    {
        public string ProductVersion { get; set; }
        public string Display { get; set; }
        /// <summary>
        /// Keyed by forward-slash paths relative to the game folder.
        /// </summary>
        public Dictionary<string, PinFile> Files { get; set; }
        public List<string> Skip { get; set; }       // game-folder paths deliberately left out of the install
        public long Bytes { get; set; }
    }

    public class Manifest
    {
        const string ManifestSha256 = "5267f884b32331541e3173aadc86fce65643d6b38e7d8a78035b9fe8cd597560";

        public string Product { get; set; }
        public string Version { get; set; }
        public string Built { get; set; }
        public string Alderel { get; set; }
        public string Fika { get; set; }
        public string DefaultServer { get; set; }
        public EftPin Eft { get; set; }
        public List<ComponentInfo> Components { get; set; }

        /// <summary>
        /// Reads payload\manifest.json with the framework's own serializer, after checking the file
        /// against the checksum built into the installer.
        /// </summary>
        public static Manifest Load(string payloadDir, out string error)
        {
            error = null;
            var path = Path.Combine(payloadDir, "manifest.json");
            if (!File.Exists(path)) { error = "The installer files are incomplete: payload\\manifest.json is missing. Extract the whole download, not just Setup.exe."; return null; }
            // The compare ignores case, so a digest in upper- or lower-case hex matches either
            // way.
            if (!string.Equals(Hash.Sha256File(path), ManifestSha256, StringComparison.OrdinalIgnoreCase))
            { error = "The installer files were modified after this installer was built (manifest checksum mismatch). Download the pack again."; return null; }

            return Json.Serializer.Deserialize<Manifest>(File.ReadAllText(path, Encoding.UTF8));
        }
    }
}
