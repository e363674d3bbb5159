/*
 * Records what an install put in place as install.json in the install folder. TryLoad reads it
 * back and Save writes it, both through the shared serializer in Json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace AlderelCoop.Core
{
    /// <summary>
    /// install.json in the install folder: what was installed, for the launcher and the uninstaller.
    /// </summary>
    public class InstallInfo
    {
        public string PackVersion { get; set; }
        public string EftVersion { get; set; }
        public string Mode { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
        public List<string> Components { get; set; }
        public string InstalledAt { get; set; }
        public string SourceGame { get; set; }
        public Dictionary<string, PinFile> Pins { get; set; }

        /// <summary>
        /// Left out of the JSON, so only the Mode string is stored and PlayMode is derived from it
        /// on each read.
        /// </summary>
        [ScriptIgnore]
        public PlayMode PlayMode
        {
            // Parsing ignores case, so "host" gives Host; a null or unknown Mode reads as Solo.
            get { return Enum.TryParse(Mode, true, out PlayMode m) ? m : PlayMode.Solo; }
        }

        /// Null when the folder holds no install.json.
        public static InstallInfo TryLoad(string dir)
        {
            var path = Path.Combine(dir, "install.json");
            // A missing file gives null rather than an empty record, so callers can tell that no
            // install was recorded.
            if (!File.Exists(path)) return null;
            return Json.Serializer.Deserialize<InstallInfo>(File.ReadAllText(path, Encoding.UTF8));
        }

        public void Save(string dir)
        {
            Json.WriteObject(Path.Combine(dir, "install.json"), this);
        }
    }
}
