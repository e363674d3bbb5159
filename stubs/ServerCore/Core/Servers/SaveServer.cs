// Stand-in for CydeLia.Server.Core's SaveServer (called members only): keeps the profiles
// in memory and as one JSON file each in <data folder>/profiles/<profile id>.json.
using CydeLia.Common.Models.Logging;
using CydeLia.DI.Annotations;
using CydeLia.Server.Core.DI;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Models.Eft.Profile;
using CydeLia.Server.Core.Utils;
using CydeLia.Server.StandIn;

namespace CydeLia.Server.Core.Servers
{
    [Injectable]
    public partial class SaveServer(ServerSettings settings, JsonUtil jsonUtil, IAlderelLogger<SaveServer> logger)
    {
        private readonly Dictionary<MongoId, AlderelProfile> _profiles = [];
        private readonly SemaphoreSlim _fileLock = new(1, 1);

        public string ProfilesDirectory => Path.Combine(settings.DataDirectory, "profiles");

        public Dictionary<MongoId, AlderelProfile> GetProfiles() => _profiles;

        public AlderelProfile? GetProfile(MongoId sessionId) => _profiles.GetValueOrDefault(sessionId);

        public AlderelProfile CreateProfile(Info profileInfo)
        {
            var id = profileInfo.ProfileId ?? throw new ArgumentException("The profile info has no id", nameof(profileInfo));
            if (_profiles.ContainsKey(id))
            {
                throw new InvalidOperationException($"Profile {id} already exists");
            }

            var profile = new AlderelProfile { ProfileInfo = profileInfo, CharacterData = new Characters(), DialogueRecords = [] };
            _profiles[id] = profile;
            return profile;
        }

        /// <summary>Reads every profile file of the profiles folder.</summary>
        public async Task LoadAsync()
        {
            if (!Directory.Exists(ProfilesDirectory))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(ProfilesDirectory, "*.json"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                if (MongoId.IsValidMongoId(name))
                {
                    await LoadProfileAsync(new MongoId(name));
                }
            }

            logger.Info($"Loaded {_profiles.Count} profile(s) from {ProfilesDirectory}");
        }

        /// <summary>(Re)reads one profile from its file; a profile with no file yet stays as it is.</summary>
        public async Task LoadProfileAsync(MongoId sessionId)
        {
            var file = ProfilePath(sessionId);
            if (!File.Exists(file))
            {
                return;
            }

            var profile = jsonUtil.Deserialize<AlderelProfile>(await File.ReadAllTextAsync(file));
            if (profile != null)
            {
                _profiles[sessionId] = profile;
            }
        }

        public async Task SaveProfileAsync(MongoId sessionId)
        {
            if (!_profiles.TryGetValue(sessionId, out var profile))
            {
                return;
            }

            var json = jsonUtil.Serialize(profile, true);
            await _fileLock.WaitAsync();
            try
            {
                Directory.CreateDirectory(ProfilesDirectory);
                await File.WriteAllTextAsync(ProfilePath(sessionId), json);
            }
            finally
            {
                _fileLock.Release();
            }
        }

        public async Task SaveAsync()
        {
            foreach (var id in _profiles.Keys.ToList())
            {
                await SaveProfileAsync(id);
            }
        }

        /// <summary>Drops the profile and deletes its file.</summary>
        public bool RemoveProfile(MongoId sessionId)
        {
            var removed = _profiles.Remove(sessionId);
            var file = ProfilePath(sessionId);
            if (File.Exists(file))
            {
                File.Delete(file);
                removed = true;
            }

            return removed;
        }

        private string ProfilePath(MongoId id) => Path.Combine(ProfilesDirectory, id + ".json");
    }

    /// <summary>Reads the saved profiles at start, before the mods' load hooks.</summary>
    [Injectable(TypePriority = 0)]
    public partial class SaveLoad(SaveServer saveServer) : IOnLoad
    {
        public Task OnLoadAsync(CancellationToken cancellationToken) => saveServer.LoadAsync();
    }
}
