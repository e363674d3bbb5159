/*
 * Serves bot voice lines. It reads tts.json, turns the sample files in the voices folder into
 * cleaned references and speaker prompts, and has TtsRuntime generate phrase audio into a wav
 * cache on disk. Start creates the folders, loads the config, scans the voices, installs file
 * watchers and runs BootAsync in the background; BootAsync starts the runtime and the workers,
 * then prepares prompts and queues pre-warm lines. GetLineAsync, TalkAsync and QueuePrewarm all go
 * through Enqueue, which dedups by cache key into a live and a pre-warm queue; WorkerAsync drains
 * them, live first. Config and the voice table are replaced whole under _lock, and the queue
 * bookkeeping is guarded by _queueLock.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using BotVoices.Shared;

namespace BotVoices.Server;

public sealed class BotVoicesService : IDisposable
{
    public string ModDir { get; }
    public string ConfigPath => Path.Combine(ModDir, "tts.json");
    public string VoicesDir => Path.Combine(ModDir, "voices");
    public string CacheDir => Path.Combine(ModDir, "cache");
    /// <summary>
    /// A normalized default until LoadConfig replaces it; many readers take this reference without
    /// locking, while ScanVoices writes AvailableVoices into the current instance in place.
    /// </summary>
    public BotVoicesConfig Config { get; private set; } = new BotVoicesConfig().Normalize();
    public TtsRuntime Runtime { get; }
    public string? Ffmpeg { get; private set; }
    /// <summary>
    /// Client-facing config JSON; it stays "{}" until the first RebuildClientConfig.
    /// </summary>
    public string ClientConfigJson { get; private set; } = "{}";
    /// <summary>
    /// Counts queue entries, which can include superseded jobs that workers later skip.
    /// </summary>
    public int PrewarmPending => _prewarm.Count;
    public int LivePending => _live.Count;

    /// <summary>
    /// Keyed case-insensitively by file name without extension; ScanVoices swaps in a whole new
    /// dictionary under _lock instead of editing this one.
    /// </summary>
    private Dictionary<string, VoiceEntry> _voices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Exact (ordinal) texts of every configured phrase; GetLineAsync refuses any other text.
    /// </summary>
    private HashSet<string> _allowedLines = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _cts = new();
    private readonly object _lock = new();
    private readonly object _queueLock = new();
    /// <summary>
    /// Jobs waiting in a queue, by cache key, with the completion source their callers await; a
    /// worker only runs a dequeued job if it is still the object stored here.
    /// </summary>
    private readonly Dictionary<string, (Job Job, TaskCompletionSource<byte[]> Task)> _pending = new();
    /// <summary>
    /// Task per key from queueing until the worker finishes, so repeat requests and
    /// DialogueAudioAsync can wait on the same generation instead of starting another.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<byte[]>> _inflight = new();
    private readonly ConcurrentQueue<Job> _live = new();
    private readonly ConcurrentQueue<Job> _prewarm = new();
    /// <summary>
    /// One Release per queue entry, so each WaitAsync matches at most one dequeue.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, int.MaxValue);
    private readonly Action<string> _info, _warn, _error;
    private readonly List<FileSystemWatcher> _watchers = new();
    private System.Threading.Timer? _reloadTimer;
    /// <summary>
    /// _prewarmGeneration goes up on each QueuePrewarm, and pre-warm jobs from older generations
    /// are dropped; _workersStarted is a 0/1 flag set by Interlocked.Exchange.
    /// </summary>
    private int _prewarmGeneration, _writesSinceTrim, _workersStarted;

    // bot conversations
    private readonly ConcurrentDictionary<string, List<string>> _botLines = new();
    /// <summary>
    /// Time of the last reply per speaker profile id, for the dialogue cooldown; requests without
    /// an id share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _lastReplyTo = new();
    public IReplyGenerator? ReplyGenerator { get; set; }
    public WhisperStt? Stt { get; private set; }
    private CloudReplyGenerator? _cloud;
    /// <summary>
    /// Public counters updated with Interlocked; the double totals below are updated under _lock
    /// instead.
    /// </summary>
    public long CacheHits, CacheMisses, Generated, Failed, Talks, Replies;
    public double GenSecondsTotal, AudioSecondsTotal, SttMsTotal, LlmMsTotal;

    /// <summary>
    /// Lenient parsing for the hand-edited tts.json: comments, trailing commas and any property
    /// name casing.
    /// </summary>
    public static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true
    };

    /// <summary>
    /// camelCase with nulls left out, so the sections RebuildClientConfig sets to null do not
    /// appear in the client JSON at all.
    /// </summary>
    public static readonly JsonSerializerOptions WireOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Only stores the arguments; nothing touches disk until Start.
    /// </summary>
    public BotVoicesService(string modDir, Action<string> info, Action<string> warn, Action<string> error)
    {
        ModDir = modDir;
        _info = info;
        _warn = warn;
        _error = error;
        Runtime = new TtsRuntime(modDir, info, warn);
    }

    /// <summary>
    /// Order matters: the folders must exist before the watchers are attached to them, and
    /// LoadConfig runs before ScanVoices because each voice's settings are read from Config.
    /// </summary>
    public void Start()
    {
        Directory.CreateDirectory(VoicesDir);
        const string Readme = "Put voice samples here: one file per voice, the file name (without extension) is the voice name.\n" +
            "wav, mp3, ogg, flac, m4a (non-wav needs ffmpeg). 5-20 s of one person speaking clearly works best.\n" +
            "Silence is trimmed and the level normalized automatically. Use the names in ../tts.json \"rules\".\n";
        var readme = Path.Combine(VoicesDir, "README.txt");
        // Written only when missing, so an edited readme is kept.
        if (!File.Exists(readme)) File.WriteAllText(readme, Readme);
        Directory.CreateDirectory(Path.Combine(CacheDir, "voices"));
        Directory.CreateDirectory(Path.Combine(CacheDir, "lines"));

        Ffmpeg = AudioUtil.FindFfmpeg(ModDir);
        if (Ffmpeg is null) _warn("ffmpeg not found: only .wav voices can be used (put ffmpeg on PATH or in runtime/)");

        LoadConfig();
        ScanVoices();
        // stop the runtime processes when the host exits
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Dispose();
        Watch(ModDir, "tts.json", subdirs: false);
        // Includes subfolders, although ScanVoices reads only the top level, so changes below it
        // just trigger a reload.
        Watch(VoicesDir, "*", subdirs: true);
        // Start returns before the runtime is up; everything from here on is asynchronous.
        _ = Task.Run(() => BootAsync(_cts.Token));
    }

    /// <summary>
    /// Runs at start and again from Reload when the service is newly enabled or the runtime is
    /// down; any error ends this boot and only gets logged.
    /// </summary>
    private async Task BootAsync(CancellationToken ct)
    {
        try
        {
            // When disabled, neither the runtime nor the workers are started.
            if (!Config.Enabled) { _info("BotVoices disabled in tts.json"); return; }
            if (!await Runtime.EnsureStartedAsync(Config.Runtime, ct))
            {
                // Returns without workers; GetLineAsync still serves files already in the cache,
                // because cache hits never touch the runtime.
                _error("BotVoices: TTS runtime not available: " + Runtime.LastError + ". Lines already in cache still play.");
                return;
            }
            // Rebuilt after the runtime start, so the client's Enabled (cfg.Enabled &&
            // Runtime.Ready) is computed afresh.
            RebuildClientConfig();
            // Exchange returns the old value, so only the first boot to reach this point spawns
            // workers; the count comes from Runtime.Batch at that moment (at least 1), and later
            // boots reuse the same workers.
            if (Interlocked.Exchange(ref _workersStarted, 1) == 0)
            {
                for (int i = 0; i < Math.Max(1, Config.Runtime.Batch); i++)
                    _ = Task.Run(() => WorkerAsync(ct));
            }
            // Prompts come before pre-warm because preparing a voice can mark it "error", and
            // QueuePrewarm skips such voices.
            await PrepareVoicesAsync(ct);
            QueuePrewarm();
            TrimCache();
        }
        catch (OperationCanceledException) { }
        catch (Exception x) { _error($"BotVoices boot failed: {x}"); }
    }

    /// <summary>
    /// A missing file switches the service off; a file that fails to parse keeps the previous
    /// config and whitelist.
    /// </summary>
    private void LoadConfig()
    {
        if (!File.Exists(ConfigPath))
        {
            _warn(ConfigPath + " missing; BotVoices stays off until it exists");
            Config = new BotVoicesConfig { Enabled = false }.Normalize();
            return;
        }
        try
        {
            var cfg = JsonSerializer.Deserialize<BotVoicesConfig>(File.ReadAllText(ConfigPath), ReadOptions)?.Normalize()
                ?? throw new InvalidDataException("empty");
            // Collects every non-blank line of every pool, which forms the whitelist GetLineAsync
            // checks against.
            var lines = new HashSet<string>(StringComparer.Ordinal);
            foreach (var pool in cfg.Phrases.Values)
                foreach (var list in pool.Values)
                    foreach (var l in list ?? []) if (!string.IsNullOrWhiteSpace(l)) lines.Add(l);
            // Both swapped together, so a locked reader never pairs a new config with an old
            // whitelist.
            lock (_lock) { Config = cfg; _allowedLines = lines; }
            _info($"tts.json loaded: {cfg.Rules.Count} rules, {cfg.Events.Count} events, {lines.Count} lines");
        }
        catch (Exception x)
        {
            _error("tts.json has an error, keeping the previous config: " + x.Message);
        }
    }

    private void Watch(string dir, string filter, bool subdirs)
    {
        // File name, size and write-time changes are enough to catch added, replaced and renamed
        // samples.
        var w = new FileSystemWatcher(dir, filter) { IncludeSubdirectories = subdirs, NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
        // The event details are ignored; any change just schedules a full reload, and Renamed
        // needs its own lambda because it uses a different delegate type.
        FileSystemEventHandler h = (_, _) => ScheduleReload();
        w.Changed += h; w.Created += h; w.Deleted += h;
        w.Renamed += (_, _) => ScheduleReload();
        w.EnableRaisingEvents = true;
        _watchers.Add(w);
    }

    /// <summary>
    /// Debounce: each event pushes the one-shot timer back to 1000 ms, so a burst of events (a file
    /// being copied) triggers one Reload one second after the last event.
    /// </summary>
    private void ScheduleReload()
    {
        lock (_lock)
        {
            _reloadTimer ??= new System.Threading.Timer(_ => Reload());
            _reloadTimer.Change(1000, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Also callable directly; it re-reads the config and voices, then either stops everything or
    /// brings the runtime and prompts up to date.
    /// </summary>
    public void Reload()
    {
        bool wasEnabled = Config.Enabled;
        LoadConfig();
        ScanVoices();
        // Turning off stops the runtime and speech-to-text processes; the worker loops keep
        // running, waiting on the semaphore.
        if (!Config.Enabled)
        {
            if (wasEnabled) _info("BotVoices disabled: stopping the TTS runtime");
            Runtime.StopProcess();
            Stt?.Dispose();
            Stt = null;
            return;
        }
        // && binds tighter than ||, and Enabled is already true here, so this means "newly enabled
        // or runtime not ready": a full boot; otherwise only voices that lack prompts get them,
        // and pre-warm is queued again under a new generation.
        if (Config.Enabled && !wasEnabled || !Runtime.Ready) _ = Task.Run(() => BootAsync(_cts.Token));
        else _ = Task.Run(async () =>
        {
            try { await PrepareVoicesAsync(_cts.Token); QueuePrewarm(); } catch (Exception x) { _error("reload: " + x.Message); }
        });
    }

    private void RebuildClientConfig()
    {
        lock (_lock)
        {
            var cfg = Config;
            // A copy that shares the config's collections but leaves out runtime, cache and
            // provider settings; Enabled also needs a ready runtime.
            var wire = new BotVoicesConfig
            {
                Enabled = cfg.Enabled && Runtime.Ready,
                Audio = cfg.Audio,
                Defaults = cfg.Defaults,
                Voices = cfg.Voices,
                Events = cfg.Events,
                Phrases = cfg.Phrases,
                Rules = cfg.Rules,
                Personas = cfg.Personas,
                PersonaRules = cfg.PersonaRules,
                // only what the client needs: no provider settings, runtime or cache settings in the client response
                Dialogue = new DialogueConfig
                {
                    Enabled = cfg.Dialogue.Enabled, HearingRadius = cfg.Dialogue.HearingRadius, EngagedRadius = cfg.Dialogue.EngagedRadius,
                    CooldownSeconds = cfg.Dialogue.CooldownSeconds, MaxClipSeconds = cfg.Dialogue.MaxClipSeconds,
                    FallbackAfterMs = cfg.Dialogue.FallbackAfterMs, NotConfiguredLine = null, CannedReplies = null, Stt = null, Llm = null
                },
                AvailableVoices = _voices.Values.Where(v => v.State != "error").Select(v => v.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList(),
                Runtime = null,
                Cache = null
            };
            // The revision is the first 12 hex chars of the SHA-256 of the JSON serialized before
            // Revision is set, so it changes only when the wire content does; the second
            // serialization carries it.
            var unstamped = JsonSerializer.Serialize(wire, WireOptions);
            wire.Revision = Sha(unstamped)[..12];
            ClientConfigJson = JsonSerializer.Serialize(wire, WireOptions);
        }
    }

    private void ScanVoices()
    {
        var found = new Dictionary<string, VoiceEntry>(StringComparer.OrdinalIgnoreCase);
        // Sorted so duplicates resolve the same way on every scan: for "Bob.wav" and "bob.mp3" the
        // comparison finds "m" before "w", so bob.mp3 wins and Bob.wav is ignored.
        foreach (var file in Directory.EnumerateFiles(VoicesDir, "*", SearchOption.TopDirectoryOnly)
                     .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            // Lowercased first, so "X.WAV" counts as a wav.
            if (!AudioUtil.Extensions.Contains(Path.GetExtension(file).ToLowerInvariant())) continue;
            string name = Path.GetFileNameWithoutExtension(file).Trim();
            if (found.ContainsKey(name)) { _warn($"voice '{name}' exists twice; using {found[name].Source}, ignoring {file}"); continue; }
            found[name] = new VoiceEntry { Name = name, Source = file };
        }

        foreach (var v in found.Values)
        {
            var settings = PickerSettings(v.Name);
            double maxReferenceSeconds = settings.MaxReferenceSeconds ?? 20;
            string mode = (settings.SpeakerMode ?? "embedding").ToLowerInvariant();
            string referenceHash;
            // Hashes the whole sample; an IOException (for example a file still being copied)
            // marks the voice "error", and the watcher event at the end of the copy rescans it.
            try { referenceHash = Sha(File.ReadAllBytes(v.Source)); }
            catch (IOException) { v.State = "error"; v.Error = "file busy (still copying?)"; continue; }
            v.Mode = mode;
            // The fingerprint covers the sample bytes and the reference length, so changing either
            // gives new cache names; the speaker mode is not part of it.
            v.Fingerprint = Sha($"{referenceHash}|{maxReferenceSeconds}").Substring(0, 16);
            // The fingerprint is in the file name, so a changed sample never reuses the old
            // cleaned reference.
            v.CleanNpy = Path.Combine(CacheDir, "voices", v.Name + "." + v.Fingerprint + ".pcm.npy");

            // Unchanged and healthy: the old entry stays, with its state and computed prompts, and
            // only the mode is updated; NeedsPrompt then catches a switch that needs a different
            // prompt.
            lock (_lock)
                if (_voices.TryGetValue(v.Name, out var old) && old.Fingerprint == v.Fingerprint && old.State != "error")
                {
                    found[v.Name] = old; old.Mode = v.Mode; continue; // nothing changed, keep decoded/ready state
                }

            try
            {
                // Decoding and cleaning happen only when no cleaned reference exists yet for this
                // fingerprint.
                if (!File.Exists(v.CleanNpy))
                {
                    var mono = AudioUtil.DecodeToMono44k(v.Source, Ffmpeg, out var reason)
                        ?? throw new InvalidDataException(reason);
                    var clean = AudioUtil.CleanReference(mono, maxReferenceSeconds);
                    // Anything shorter than one second of samples at the model rate is rejected.
                    if (clean.Length < AudioUtil.ModelRate) throw new InvalidDataException($"only {clean.Length / (double)AudioUtil.ModelRate:F1} s of sound after trimming silence (need at least 1 s, 5-20 s is best)");
                    AudioUtil.WriteNpyF32(v.CleanNpy, clean);
                    // A wav copy with the same base name, next to the npy.
                    AudioUtil.WriteWav16(Path.ChangeExtension(v.CleanNpy, null) + ".wav", clean, AudioUtil.ModelRate);
                    v.Seconds = clean.Length / (double)AudioUtil.ModelRate;
                    _info($"voice '{v.Name}': {Path.GetFileName(v.Source)} -> {v.Seconds:F1} s clean reference");
                }
                else v.Seconds = (new FileInfo(v.CleanNpy).Length - 128) / 4.0 / AudioUtil.ModelRate;
                // "decoded" means the reference is on disk but no speaker prompt has been built
                // yet.
                v.State = "decoded";
            }
            catch (Exception x)
            {
                v.State = "error"; v.Error = x.Message;
                _warn($"voice '{v.Name}' skipped: " + x.Message);
            }
        }

        // Voices whose files are gone simply drop out with the swap; the list of names is also
        // written into the live Config.
        lock (_lock)
        {
            _voices = found;
            Config.AvailableVoices = found.Values.Where(v => v.State != "error").Select(v => v.Name)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }
        RebuildClientConfig();
    }

    private VoiceSettings PickerSettings(string voice) => VoicePicker.SettingsFor(Config, voice);

    /// <summary>
    /// The candidates are copied under the lock and then worked on one at a time outside it; a
    /// failing voice is marked "error" and the rest go on, and cancellation ends the loop.
    /// </summary>
    private async Task PrepareVoicesAsync(CancellationToken ct)
    {
        List<VoiceEntry> todo;
        lock (_lock) todo = _voices.Values.Where(v => v.State == "decoded" || (v.State == "ready" && NeedsPrompt(v))).ToList();
        foreach (var v in todo)
        {
            try { await EnsurePromptAsync(v, ct); v.State = "ready"; }
            catch (Exception x) when (x is not OperationCanceledException) { v.State = "error"; v.Error = x.Message; _warn($"voice '{v.Name}': {x.Message}"); }
        }
    }

    /// <summary>
    /// Which prompt counts depends on the mode: token codes for "reference", a speaker embedding
    /// otherwise.
    /// </summary>
    private bool NeedsPrompt(VoiceEntry v) => v.Mode == "reference" ? v.ReferenceCodes is null : v.EmbeddingNpy is null;

    /// <summary>
    /// Each prompt is cached on disk next to the cleaned reference and read back when present; in
    /// reference mode without the encoder models the voice falls back to embedding mode and the
    /// code continues below.
    /// </summary>
    private async Task EnsurePromptAsync(VoiceEntry v, CancellationToken ct)
    {
        if (v.Mode == "reference")
        {
            if (v.ReferenceCodes is not null) return;
            if (!Runtime.HasReferenceEncoders)
            {
                _warn($"voice '{v.Name}': speakerMode 'reference' needs models/zac-encoder.gguf + ssl-teacher.gguf; using 'embedding'");
                v.Mode = "embedding";
            }
            else
            {
                // Same base name as the cleaned reference, so the codes are bound to its
                // fingerprint.
                var codes = Path.ChangeExtension(v.CleanNpy, null) + ".codes.npy";
                var sw = System.Diagnostics.Stopwatch.StartNew();
                v.ReferenceCodes = File.Exists(codes) ? TtsRuntime.ReadNpyInt2D(await File.ReadAllBytesAsync(codes, ct))
                                                      : await Runtime.EncodeReferenceAsync(v.CleanNpy, codes, ct);
                _info($"voice '{v.Name}': reference codes {v.ReferenceCodes.Length} frames ({sw.ElapsedMilliseconds} ms)");
                return;
            }
        }
        // Embedding mode, including the fallback from reference mode above.
        if (v.EmbeddingNpy is not null) return;
        var npy = Path.ChangeExtension(v.CleanNpy, null) + ".embedding.npy";
        var sw2 = System.Diagnostics.Stopwatch.StartNew();
        v.EmbeddingNpy = File.Exists(npy) ? await File.ReadAllBytesAsync(npy, ct)
                                          : await Runtime.EncodeEmbeddingAsync(v.CleanNpy, npy, ct);
        _info($"voice '{v.Name}': speaker embedding ready ({sw2.ElapsedMilliseconds} ms)");
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate it while a scan swaps the table.
    /// </summary>
    public IReadOnlyCollection<VoiceEntry> VoiceList() { lock (_lock) return _voices.Values.ToList(); }

    /// <summary>Every quality setting, in a fixed order, so the cache key changes when any of them does.</summary>
    private string AudioSettingsJson(VoiceSettings s) => JsonSerializer.Serialize(new
    {
        s.Language, s.Temperature, s.CfgScale, s.SpeakingRate, s.Loudness, s.Seed,
        controls = s.Controls?.OrderBy(k => k.Key).ToList()
    });

    /// <summary>
    /// The cache key covers the model, the voice fingerprint, the mode, the text, the variant,
    /// every quality setting and the output rate, so changing any of them gives new file names; it
    /// keeps 32 of the 64 hex chars. Files under old keys stay until TrimCache removes them.
    /// </summary>
    public string KeyFor(VoiceEntry v, string text, int variant)
        => Sha($"{Runtime.ModelId}|{v.Fingerprint}|{v.Mode}|{text}|{variant}|{AudioSettingsJson(PickerSettings(v.Name))}|{Config.Audio.SampleRate}").Substring(0, 32);

    /// <summary>
    /// One folder per voice, with characters that are invalid in file names replaced by '_'.
    /// </summary>
    private string LinePath(string voice, string key) => Path.Combine(CacheDir, "lines", Safe(voice), key + ".wav");
    private static string Safe(string s) { foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_'); return s; }

    /// <summary>
    /// Answers "ok" with audio, "pending" with a retry delay, or "error"; a miss queues a live job
    /// and waits briefly for it.
    /// </summary>
    public async Task<LineResponse> GetLineAsync(LineRequest req, CancellationToken ct)
    {
        if (!Config.Enabled) return new LineResponse { Status = "error", Message = "disabled" };
        if (req is null || string.IsNullOrWhiteSpace(req.Voice) || string.IsNullOrWhiteSpace(req.Text))
            return new LineResponse { Status = "error", Message = "voice and text are required" };
        VoiceEntry? v;
        lock (_lock)
        {
            // Only whitelisted texts are accepted, so arbitrary text cannot be synthesized through
            // this path.
            if (!_allowedLines.Contains(req.Text)) return new LineResponse { Status = "error", Message = "text is not in any phrase pool of tts.json" };
            _voices.TryGetValue(req.Voice, out v);
        }
        if (v is null || v.State == "error") return new LineResponse { Status = "error", Message = "unknown voice '" + req.Voice + "'" };
        // Clamped to 0..Variants-1: with Variants 3, a request for 5 becomes 2 and −1 becomes 0;
        // with Variants null or 0 only variant 0 exists.
        int variant = Math.Clamp(req.Variant, 0, Math.Max(1, PickerSettings(v.Name).Variants ?? 1) - 1);
        var key = KeyFor(v, req.Text, variant);
        var path = LinePath(v.Name, key);
        if (File.Exists(path)) { Interlocked.Increment(ref CacheHits); return Ok(path); }
        Interlocked.Increment(ref CacheMisses);
        // A live job carries the current generation, so a pre-warm job with the same key that it
        // replaces will not be dropped as stale.
        var task = Enqueue(new Job(key, v.Name, req.Text, variant, Live: true, _prewarmGeneration));
        // Waits at most 1.2 s; the worker's result is empty, so success is judged by the file on
        // disk. Cancelling ct only ends the wait early.
        if (await Task.WhenAny(task, Task.Delay(1200, ct)) == task && task.IsCompletedSuccessfully && File.Exists(path)) return Ok(path);
        if (task.IsFaulted) return new LineResponse { Status = "error", Message = task.Exception?.GetBaseException().Message };
        // Either still generating or the wait was too short; the client calls again and either
        // hits the cache or joins the same task through Enqueue.
        return new LineResponse { Status = "pending", RetryMs = 600 };
    }

    /// <summary>
    /// Bumps the last-access time, because TrimCache deletes the least recently accessed files
    /// first; failures there are ignored.
    /// </summary>
    private LineResponse Ok(string path)
    {
        try { File.SetLastAccessTimeUtc(path, DateTime.UtcNow); } catch { }
        var audio = AudioUtil.TryReadWav(File.ReadAllBytes(path), out int rate, out string err);
        if (audio is null) return new LineResponse { Status = "error", Message = err };
        return new LineResponse { Status = "ok", SampleRate = rate, Pcm16 = Convert.ToBase64String(AudioUtil.ToPcm16(audio)) };
    }

    /// <summary>
    /// Dedup by key: at most one queued job and one completion source per key, shared by every
    /// caller asking for it.
    /// </summary>
    private Task<byte[]> Enqueue(Job job)
    {
        lock (_queueLock)
        {
            if (_pending.TryGetValue(job.Key, out var p))
            {
                // a live request upgrades a pre-warm job and runs under the current pool, a pre-warm re-queues after a reload, everything else dedups
                if (job.Live && !p.Job.Live || !job.Live && !p.Job.Live && job.Generation != p.Job.Generation)
                {
                    // The same completion source is kept, so earlier waiters get this run's
                    // result; the older queue entry stays in its queue but the worker skips it
                    // because it is no longer the job stored in _pending. Live over pre-warm moves
                    // the work into the live queue, and a newer pre-warm generation saves the job
                    // from being dropped as stale.
                    _pending[job.Key] = (job, p.Task);
                    (job.Live ? _live : _prewarm).Enqueue(job);
                    _signal.Release();
                }
                return p.Task.Task;
            }
            // A worker already took this key, so the caller joins that run instead of generating
            // twice.
            if (_inflight.TryGetValue(job.Key, out var inflight)) return inflight;
            // Continuations run asynchronously, so awaiting callers do not run inline on the
            // worker thread inside TrySetResult.
            var tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[job.Key] = (job, tcs);
            // _pending loses the key when a worker takes the job, _inflight when the worker
            // finishes.
            _inflight[job.Key] = tcs.Task;
            (job.Live ? _live : _prewarm).Enqueue(job);
            _signal.Release();
            return tcs.Task;
        }
    }

    /// <summary>
    /// Each worker takes one signal per entry and prefers the live queue; cancellation makes
    /// WaitAsync throw, which ends the loop.
    /// </summary>
    private async Task WorkerAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await _signal.WaitAsync(ct);
            Job? job;
            if (!_live.TryDequeue(out job) && !_prewarm.TryDequeue(out job)) continue; // another worker took it
            (Job Job, TaskCompletionSource<byte[]> Task) entry;
            lock (_queueLock)
            {
                // Skips superseded entries: the key was already handled, or a newer Job object
                // replaced this one in Enqueue.
                if (!_pending.TryGetValue(job.Key, out entry) || !ReferenceEquals(entry.Job, job)) continue;
                _pending.Remove(job.Key);
                // Pre-warm jobs from an older generation are dropped and their waiters see a
                // cancelled task; live jobs are never dropped here.
                if (!job.Live && job.Generation != _prewarmGeneration)
                {
                    _inflight.TryRemove(job.Key, out _);
                    entry.Task.TrySetCanceled();
                    continue;
                }
            }
            try
            {
                // The result is an empty array; callers check the cache file instead.
                var wav = await GenerateAsync(job, ct);
                entry.Task.TrySetResult(wav);
            }
            catch (Exception x) when (x is not OperationCanceledException)
            {
                Interlocked.Increment(ref Failed);
                _warn($"line '{job.Text}' ({job.Voice}) failed: {x.Message}");
                entry.Task.TrySetException(x);
                // If the runtime is down, a restart is attempted in the background; this job stays
                // failed.
                if (!Runtime.Ready) _ = Task.Run(() => Runtime.EnsureStartedAsync(Config.Runtime, ct), ct); // retry the boot
            }
            finally { _inflight.TryRemove(job.Key, out _); }
        }
    }

    /// <summary>
    /// Generates one line and atomically publishes it as the cache file named by the job key; the
    /// return value carries no audio.
    /// </summary>
    private async Task<byte[]> GenerateAsync(Job job, CancellationToken ct)
    {
        VoiceEntry? v;
        lock (_lock) _voices.TryGetValue(job.Voice, out v);
        // The voice may have been removed by a rescan after the job was queued.
        if (v is null) throw new InvalidOperationException("voice removed");
        // Builds the prompt lazily if the voice has not been prepared yet.
        if (v.State != "ready") await EnsurePromptAsync(v, ct);
        var s = PickerSettings(v.Name);
        // Each variant shifts the seed by 7919: with the default seed 1, variant 2 uses 1 + 2 ×
        // 7919 = 15839, so the same key always gets the same seed.
        var seed = (s.Seed ?? 1) + job.Variant * 7919L;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Exactly one kind of prompt is sent, depending on the mode.
        var audio = await Runtime.GenerateAsync(Config.Runtime.Url, job.Text, s, seed,
            reference: v.Mode == "reference" ? null : v.EmbeddingNpy,
            referenceCodes: v.Mode == "reference" ? v.ReferenceCodes : null, ct);
        var genSeconds = sw.Elapsed.TotalSeconds;
        var outSr = Config.Audio.SampleRate;
        var wire = AudioUtil.ForWire(audio, outSr);
        // At or above the model rate the wav stays at ModelRate; below it, ModelRate is divided by
        // the whole-number factor ModelRate / outSr: an outSr of a third of ModelRate gives factor
        // 3 and exactly that rate, while 0.4 × ModelRate gives factor 2 and ModelRate / 2. Max(1,
        // …) prevents division by zero when outSr is 0.
        int wireRate = outSr >= AudioUtil.ModelRate ? AudioUtil.ModelRate : AudioUtil.ModelRate / (AudioUtil.ModelRate / Math.Max(1, outSr));
        var path = LinePath(v.Name, job.Key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        AudioUtil.WriteWav16(tmp, wire, wireRate);
        File.Move(tmp, path, true); // the client polls for this file, it must never read a half written one
        // Duration of the model output at ModelRate, before the wire conversion.
        var sec = audio.Length / (double)AudioUtil.ModelRate;
        Interlocked.Increment(ref Generated);
        lock (_lock) { GenSecondsTotal += genSeconds; AudioSecondsTotal += sec; }
        // Every live line is logged, but pre-warm only when the shared Generated count is a
        // multiple of 25.
        if (job.Live || Generated % 25 == 0)
            _info($"{(job.Live ? "live" : "prewarm")} '{job.Text}' ({job.Voice}): {sec:F1} s audio in {genSeconds:F2} s (RTF {genSeconds / Math.Max(0.01, sec):F2}); {PrewarmPending} queued");
        // A cache trim runs after every 50 written lines.
        if (Interlocked.Increment(ref _writesSinceTrim) >= 50) { _writesSinceTrim = 0; TrimCache(); }
        return [];
    }

    /// <summary>
    /// Increments the generation before any early return, so workers drop old pre-warm jobs even
    /// when pre-warm is now off.
    /// </summary>
    private void QueuePrewarm()
    {
        int generation = Interlocked.Increment(ref _prewarmGeneration);
        var cfg = Config;
        if (!cfg.Enabled || !cfg.Cache.Prewarm) return;
        int queued = 0;
        var seen = new HashSet<string>(); // phrase pools are shared between rules, do each line of each voice once
        foreach (var rule in cfg.Rules)
            foreach (var name in VoicePicker.RuleVoices(cfg, rule))
            {
                VoiceEntry? voice;
                lock (_lock) _voices.TryGetValue(name, out voice);
                if (voice is null || voice.State == "error") continue;
                int variants = Math.Max(1, PickerSettings(name).Variants ?? 1);
                foreach (var ev in cfg.Events.Keys)
                {
                    // skip events the rule switched off
                    if (rule.EventChance.TryGetValue(ev, out var chance) && chance <= 0) continue;
                    // The pool comes from the rule's phrase set for this event; events without one
                    // are skipped.
                    var pool = VoicePicker.Lines(cfg, rule.Phrases, ev);
                    if (pool is null) continue;
                    foreach (var text in pool)
                        for (int variant = 0; variant < variants; variant++)
                        {
                            var key = KeyFor(voice, text, variant);
                            // Keys already queued in this pass or already on disk are skipped.
                            if (!seen.Add(key) || File.Exists(LinePath(name, key))) continue;
                            // Enqueue also dedups against live jobs already queued or running
                            // under the same key.
                            Enqueue(new Job(key, name, text, variant, Live: false, generation));
                            queued++;
                        }
                }
            }
        if (queued > 0) _info($"prewarm: {queued} lines queued");
    }

    /// <summary>
    /// Sums every cached wav; above the limit (at least 16 MB) it deletes the least recently
    /// accessed files until the total is at most 90% of the limit: with 100 MB allowed and 130 MB
    /// used, deletion stops at 90 MB or less.
    /// </summary>
    private void TrimCache()
    {
        try
        {
            var linesDir = new DirectoryInfo(Path.Combine(CacheDir, "lines"));
            var files = linesDir.EnumerateFiles("*.wav", SearchOption.AllDirectories).ToList();
            long size = files.Sum(f => f.Length);
            long limit = Math.Max(16, Config.Cache.MaxSizeMB) * 1048576L;
            if (size <= limit) return;
            foreach (var f in files.OrderBy(f => f.LastAccessTimeUtc))
            {
                if (size <= limit * 9 / 10) break;
                size -= f.Length; f.Delete();
            }
            _info($"cache trimmed to {size / 1048576} MB");
        }
        catch (Exception x) { _warn("cache trim: " + x.Message); }
    }

    // ---------------- bot conversations ----------------

    /// <summary>One clip heard: pick a responder and its voice, transcribe, generate a reply, queue the line.</summary>
    public async Task<TalkResponse> TalkAsync(TalkRequest req, CancellationToken ct)
    {
        // A local copy, so one turn uses one config even if a reload happens meanwhile.
        var cfg = Config;
        if (!cfg.Enabled || !cfg.Dialogue.Enabled) return new TalkResponse { Status = "none", Message = "dialogue disabled" };
        if (req is null || string.IsNullOrEmpty(req.UtteranceId)) return new TalkResponse { Status = "error", Message = "utteranceId required" };
        Interlocked.Increment(ref Talks);

        // Cooldown is per speaker: with CooldownSeconds 10, a second clip from the same speaker 4
        // s after a reply gets "none".
        var speaker = req.SpeakerProfileId ?? "";
        if (_lastReplyTo.TryGetValue(speaker, out var last) && (DateTime.UtcNow - last).TotalSeconds < cfg.Dialogue.CooldownSeconds)
            return new TalkResponse { Status = "none", Message = "cooldown" };

        // The responder is chosen from the bots in the request, seeded by the utterance id.
        var (bot, persona) = VoicePicker.PickResponder(cfg, req.Bots, req.UtteranceId);
        if (bot is null) return new TalkResponse { Status = "none", Message = "nobody wants to answer" };
        var voice = VoicePicker.DialogueVoice(cfg, bot.ProfileId, bot.Role, bot.Side, persona);
        if (voice is null) return new TalkResponse { Status = "error", Message = "no voices in the voices folder" };
        // Stamped before transcription and generation, so a turn that later stays silent still
        // starts the cooldown.
        _lastReplyTo[speaker] = DateTime.UtcNow;

        var transcript = req.Text ?? "";
        var sw = System.Diagnostics.Stopwatch.StartNew();
        if (string.IsNullOrEmpty(transcript) && string.Equals(cfg.Dialogue.Stt.Provider, "stub", StringComparison.OrdinalIgnoreCase))
        {
            // deterministic, for tests: pick from the config, chosen by the utterance id
            var stubs = cfg.Dialogue.Stt.TestTranscripts;
            // The index is the utterance-id hash modulo the count, so the same id always picks the
            // same transcript; an empty list gives "".
            transcript = stubs.Count == 0 ? "" : stubs[(int)(VoicePicker.Hash(req.UtteranceId + "|stt") % (ulong)stubs.Count)];
        }
        else if (string.IsNullOrEmpty(transcript) && !string.IsNullOrEmpty(req.Pcm16))
        {
            try
            {
                // Created on the first clip that needs it; Reload disposes it and sets it to null
                // when the service is disabled.
                Stt ??= new WhisperStt(ModDir, _info, _warn);
                if (await Stt.EnsureStartedAsync(cfg.Dialogue.Stt, Runtime.RuntimeDir, ct))
                    transcript = await Stt.TranscribeAsync(cfg.Dialogue.Stt.Url, Convert.FromBase64String(req.Pcm16), ct);
                else _warn("speech-to-text unavailable: " + Stt.LastError);
            }
            catch (Exception x) when (x is not OperationCanceledException) { _warn("speech-to-text failed: " + x.Message); }
        }
        int sttMs = (int)sw.ElapsedMilliseconds;

        // A persona missing from the config leaves p null, which falls back to an empty style and
        // 18 words.
        cfg.Personas.TryGetValue(persona, out var p);
        var memory = _botLines.GetOrAdd(bot.ProfileId, _ => new List<string>());
        var ctx = new DialogueContext
        {
            Persona = persona, PersonaStyle = p?.Style ?? "", MaxWords = p?.MaxWords ?? 18,
            BotName = string.IsNullOrEmpty(bot.Name) ? "a bot" : bot.Name, BotRole = bot.Role, BotEngaged = bot.Engaged, DistanceMetres = bot.Distance,
            Map = req.Map ?? "unknown", SpeakerName = req.SpeakerName ?? "someone", SpeakerSide = req.SpeakerSide ?? "", Transcript = transcript
        };
        // Each bot's list is shared by concurrent turns, so it is read and written under its own
        // lock.
        lock (memory) ctx.PreviousLines.AddRange(memory.TakeLast(2));

        sw.Restart();
        string? text;
        // An assigned ReplyGenerator wins; otherwise a cloud generator is created once and reads
        // the current Config through the lambda.
        try { text = await (ReplyGenerator ?? (_cloud ??= new CloudReplyGenerator(ModDir, () => Config, _warn))).ReplyAsync(ctx, ct); }
        catch (Exception x) when (x is not OperationCanceledException) { _warn("reply generator failed: " + x.Message); text = null; }
        int llmMs = (int)sw.ElapsedMilliseconds;
        text = CleanReply(text, ctx.MaxWords);
        if (string.IsNullOrEmpty(text)) return new TalkResponse { Status = "none", Message = "generator stayed silent", Transcript = transcript };
        // Only the last two replies per bot are kept as context.
        lock (memory) { memory.Add(text); if (memory.Count > 2) memory.RemoveRange(0, memory.Count - 2); }

        VoiceEntry? v;
        lock (_lock) _voices.TryGetValue(voice, out v);
        if (v is null) return new TalkResponse { Status = "error", Message = "voice '" + voice + "' not ready" };
        // Dialogue lines use variant 0 and skip the phrase whitelist, since they go straight to
        // Enqueue.
        var key = KeyFor(v, text, 0);
        // Queued live without waiting; the client fetches the audio later through
        // DialogueAudioAsync with the returned LineId.
        if (!File.Exists(LinePath(voice, key))) Enqueue(new Job(key, voice, text, 0, Live: true, _prewarmGeneration));
        Interlocked.Increment(ref Replies);
        lock (_lock) { SttMsTotal += sttMs; LlmMsTotal += llmMs; }
        _info($"talk: {req.SpeakerName} \"{transcript}\" -> {bot.Name} ({persona}, {voice}): \"{text}\" [stt {sttMs} ms, text {llmMs} ms]");
        // LineId is "voice:key", which DialogueAudioAsync splits again.
        return new TalkResponse
        {
            Status = "ok", LineId = voice + ":" + key, BotProfileId = bot.ProfileId,
            Persona = persona, Voice = voice, Transcript = transcript, Text = text, SttMs = sttMs, LlmMs = llmMs
        };
    }

    /// <summary>One clean display line: single spaced, without quote marks or emphasis markers.</summary>
    private static string? CleanReply(string? s, int maxWords)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Line breaks become spaces and '*' is removed, then surrounding quotes and spaces are
        // trimmed.
        s = s.Replace("\r", " ").Replace("\n", " ").Replace("*", "").Trim().Trim('"', '\'', ' ');
        var words = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // With maxWords 18, at most 24 words are kept.
        if (words.Length > maxWords + 6) s = string.Join(' ', words.Take(maxWords + 6)); // hard cap, a generator ignoring its max words
        // A second cap of 300 characters.
        return s.Length <= 300 ? s : s[..300];
    }

    /// <summary>Dialogue line download from the same disk cache as the regular lines; the talk turn queued its generation.</summary>
    public async Task<LineResponse> DialogueAudioAsync(string lineId, CancellationToken ct)
    {
        var parts = (lineId ?? "").Split(':');
        // The key must be 32 hex chars, the length KeyFor produces, which also keeps path
        // separators out of the file path.
        if (parts.Length != 2 || parts[1].Length != 32 || !parts[1].All(Uri.IsHexDigit)) return new LineResponse { Status = "error", Message = "bad line id" };
        lock (_lock) if (!_voices.ContainsKey(parts[0])) return new LineResponse { Status = "error", Message = "unknown voice" };
        var path = LinePath(parts[0], parts[1]);
        if (File.Exists(path)) return Ok(path);
        // Waits up to 1.5 s on a running generation; when the line is neither on disk nor in
        // flight (never queued, or finished with a failure) the answer is "no such line".
        if (_inflight.TryGetValue(parts[1], out var gen))
        {
            await Task.WhenAny(gen, Task.Delay(1500, ct));
            if (File.Exists(path)) return Ok(path);
            if (gen.IsFaulted) return new LineResponse { Status = "error", Message = gen.Exception?.GetBaseException().Message };
            return new LineResponse { Status = "pending", RetryMs = 150 }; // generation slower than the wait, client polls again
        }
        return new LineResponse { Status = "error", Message = "no such line" };
    }

    /// <summary>
    /// A snapshot for diagnostics; it also creates the cloud generator if none exists yet, to
    /// report its name.
    /// </summary>
    public object Status()
    {
        double rtf;
        // Real-time factor: 30 s of generating for 60 s of audio gives 0.5.
        lock (_lock) rtf = AudioSecondsTotal > 0 ? GenSecondsTotal / AudioSecondsTotal : 0;
        bool enabled = Config.Enabled;
        var runtime = new { ready = Runtime.Ready, device = Runtime.Device, error = Runtime.LastError, url = Config.Runtime.Url };
        var ffmpeg = Ffmpeg;
        var voices = VoiceList().Select(v => new { v.Name, v.State, v.Error, v.Mode, seconds = Math.Round(v.Seconds, 1), source = Path.GetFileName(v.Source) });
        var queue = new { live = LivePending, prewarm = PrewarmPending };
        var dialogue = new
        {
            generator = (ReplyGenerator ?? (_cloud ??= new CloudReplyGenerator(ModDir, () => Config, _warn))).Name,
            stt = Stt is null ? "not started" : (Stt.Ready ? "ready" : Stt.LastError),
            talks = Talks, replies = Replies,
            avgSttMs = Replies > 0 ? Math.Round(SttMsTotal / Replies) : 0,
            avgLlmMs = Replies > 0 ? Math.Round(LlmMsTotal / Replies) : 0
        };
        var totals = new { cacheHits = CacheHits, cacheMisses = CacheMisses, generated = Generated, failed = Failed,
                           audioSeconds = Math.Round(AudioSecondsTotal, 1), generatingSeconds = Math.Round(GenSecondsTotal, 1), realtimeFactor = Math.Round(rtf, 3) };
        // The revision is read back from the client JSON rather than stored separately.
        using var doc = JsonDocument.Parse(ClientConfigJson);
        return new { enabled, runtime, ffmpeg, voices, queue, dialogue, totals, revision = doc.RootElement.TryGetProperty("revision", out var r) ? r.GetString() : null };
    }

    public static string Sha(string s) => Sha(System.Text.Encoding.UTF8.GetBytes(s));
    /// <summary>
    /// Lowercase hex SHA-256, 64 chars; fingerprints and keys keep prefixes of it.
    /// </summary>
    public static string Sha(byte[] b) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(b)).ToLowerInvariant();

    /// <summary>
    /// Cancels the workers and boots, then releases the watchers, speech-to-text and runtime; it is
    /// hooked to process exit in Start.
    /// </summary>
    public void Dispose()
    {
        try { _cts.Cancel(); } catch { }
        foreach (var w in _watchers) w.Dispose();
        Stt?.Dispose();
        Runtime.Dispose();
    }

    /// <summary>
    /// Records compare by value, so WorkerAsync uses ReferenceEquals to tell a replaced job apart
    /// from one with identical fields.
    /// </summary>
    private sealed record Job(string Key, string Voice, string Text, int Variant, bool Live, int Generation);
}
