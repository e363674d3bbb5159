using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace AlderelCoop.Core
{
    /// The framework's own serializer, for the manifest, install.json and the server's config files.
    public static class Json
    {
        public static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// A JSON object file as a tree of Dictionary&lt;string, object&gt; (arrays come back as object[]).
        public static Dictionary<string, object> ReadObject(string path)
        {
            return (Dictionary<string, object>)Serializer.DeserializeObject(File.ReadAllText(path, Encoding.UTF8));
        }

        public static void WriteObject(string path, object obj)
        {
            File.WriteAllText(path, Serializer.Serialize(obj), new UTF8Encoding(false));
        }
    }
}
