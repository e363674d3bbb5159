/*
 * Keeps one text-to-speech HTTP server reachable and wraps its endpoints. EnsureStartedAsync,
 * serialized by a one-slot semaphore, probes /health first. Otherwise it kills any process it
 * owns, picks the first runtime folder holding the server executable, launches it on the URL's
 * port and polls until it answers. Health fills Device, ModelId and RuntimeDir from the reply. The
 * encode and generate calls go through Post, which clears Ready when a request fails in transport
 * so the next EnsureStartedAsync starts the server again. ReadNpyInt2D parses the codes array that
 * /encode returns.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BotVoices.Shared;

namespace BotVoices.Server;

/// <summary>
/// The text-to-speech runtime: one long-lived local HTTP server (runtime/&lt;device&gt;/tts-server
/// with the models/ folder), used if it already answers at runtime.url, started otherwise.
///
/// GET /health -> {"device","model"}; POST /embed and /encode take a clean reference as
/// float32 .npy and return the speaker embedding (.npy) or the reference codes (int .npy);
/// POST /generate takes the text and settings as JSON and returns a WAV.
/// </summary>
public sealed class TtsRuntime : IDisposable
{
    private readonly string _modDir;
    private readonly Action<string> _info;
    private readonly Action<string> _warn;
    private readonly HttpClient _http;
    /// <summary>
    /// One slot only, so a single caller at a time checks or starts the server; others wait in
    /// EnsureStartedAsync.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// The process this instance launched; null when an already running server is used or after
    /// StopProcess.
    /// </summary>
    private Process? _proc;
    /// <summary>
    /// Starts as RuntimeConfig's default URL and is replaced, without a trailing slash, by each
    /// EnsureStartedAsync or GenerateAsync call.
    /// </summary>
    private string _url = new RuntimeConfig().Url;

    public bool Ready { get; private set; }
    /// <summary>
    /// The newest failure text: a stderr line of the server, a request error or the start failure;
    /// a good health reply clears it.
    /// </summary>
    public string? LastError { get; private set; }
    public string? Device { get; private set; }
    /// <summary>part of every cache key, so a new model regenerates the lines</summary>
    public string ModelId { get; private set; } = "";
    /// <summary>runtime/&lt;device&gt;: other runtime programs (whisper-server) are looked for here too</summary>
    public string? RuntimeDir { get; private set; }
    public string ModelsDir => Path.Combine(_modDir, "models");
    public bool HasReferenceEncoders => File.Exists(Path.Combine(ModelsDir, "zac-encoder.gguf"))
                                        && File.Exists(Path.Combine(ModelsDir, "ssl-teacher.gguf"));

    public TtsRuntime(string modDir, Action<string> info, Action<string> warn)
    {
        _modDir = modDir;
        _info = info;
        _warn = warn;
        // The two-minute limit covers slow /generate calls; health probes cut their own wait to
        // two seconds.
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
    }

    /// <summary>
    /// Adds .exe on Windows only, so the same runtime folder layout works elsewhere.
    /// </summary>
    private static string Exe(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;

    public async Task<bool> EnsureStartedAsync(RuntimeConfig cfg, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            _url = cfg.Url.TrimEnd('/');
            // A server that already answers is used as is, whoever started it, and nothing is
            // launched.
            if (await Health(ct))
            {
                return Ready = true;
            }

            Ready = false;
            // Kills a process started earlier by this instance that is running but no longer
            // answering.
            StopProcess();
            // Preference order is cuda, vulkan, cpu: the first folder that contains the server
            // executable wins.
            var runtime = new[] { "cuda", "vulkan", "cpu" }
                .Select(d => Path.Combine(_modDir, "runtime", d))
                .FirstOrDefault(d => File.Exists(Path.Combine(d, Exe("tts-server"))));
            if (runtime == null)
            {
                LastError = "nothing answers at " + _url + " and no runtime/<cuda|vulkan|cpu>/tts-server to start";
                return false;
            }

            var psi = new ProcessStartInfo(Path.Combine(runtime, Exe("tts-server")))
            {
                WorkingDirectory = runtime,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in new[] { "--host", "127.0.0.1", "--port", new Uri(_url).Port.ToString(), "--models", ModelsDir })
            {
                psi.ArgumentList.Add(a);
            }

            _proc = Process.Start(psi)!;
            // Both streams are drained so the pipes can't fill; stdout is discarded and the latest
            // non-blank stderr line becomes LastError.
            _proc.OutputDataReceived += (_, _) => { };
            _proc.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) LastError = e.Data; };
            _proc.BeginOutputReadLine();
            _proc.BeginErrorReadLine();

            // the first start loads the models
            for (var i = 0; i < 240 && !_proc.HasExited; i++)
            {
                // Up to 240 polls half a second apart, about two minutes, ending early if the
                // process exits.
                if (await Health(ct))
                {
                    // Set here when this instance launched the server; for a reused server, Health
                    // derives it from the reported device.
                    RuntimeDir = runtime;
                    _info($"TTS runtime ready ({Device}, {ModelId})");
                    return Ready = true;
                }

                await Task.Delay(500, ct);
            }

            // Reached on timeout or early exit; the last stderr line, if any, is appended.
            LastError = "tts-server did not start" + (LastError != null ? ": " + LastError : "");
            _warn(LastError);
            return false;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<bool> Health(CancellationToken ct)
    {
        try
        {
            // The linked token caps each probe at two seconds while still following the caller's
            // cancellation.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(2000);
            using var response = await _http.GetAsync(_url + "/health", cts.Token);
            if (!response.IsSuccessStatusCode) return false;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cts.Token));
            // A reply without device counts as cpu; one without model leaves ModelId empty.
            Device = doc.RootElement.TryGetProperty("device", out var d) ? d.GetString() : "cpu";
            ModelId = doc.RootElement.TryGetProperty("model", out var m) ? m.GetString() ?? "" : "";
            // Fills RuntimeDir only when nothing set it yet, as runtime/<device>.
            RuntimeDir ??= Path.Combine(_modDir, "runtime", Device ?? "cpu");
            LastError = null;
            return true;
        }
        catch (Exception x) when (x is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // Any failure, the two-second cutoff included, means not healthy; only the caller's
            // own cancellation propagates.
            return false;
        }
    }

    public void StopProcess()
    {
        Ready = false;
        try
        {
            if (_proc != null && !_proc.HasExited)
            {
                // Kills the whole tree so children of the server go too; errors such as an already
                // exited process are ignored.
                _proc.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }

        _proc = null;
    }

    private async Task<byte[]> Post(string path, HttpContent body, CancellationToken ct)
    {
        try
        {
            using var resp = await _http.PostAsync(_url + path, body, ct);
            // The body is read before the status check so an error reply's text can go into the
            // exception.
            var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                // An error status leaves Ready as it is; only the transport failures caught below
                // mark the runtime as gone.
                throw new InvalidOperationException($"tts {path} {(int)resp.StatusCode}: {Encoding.UTF8.GetString(bytes)}");
            }

            return bytes;
        }
        catch (HttpRequestException x)
        {
            Ready = false; // the runtime went away; the caller's retry starts it again
            LastError = x.Message;
            throw;
        }
    }

    private static ByteArrayContent Npy(byte[] b)
    {
        var c = new ByteArrayContent(b);
        c.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return c;
    }

    /// <summary>Speaker embedding of a clean reference (.npy in, .npy out, saved to <paramref name="npyPath"/>).</summary>
    public async Task<byte[]> EncodeEmbeddingAsync(string cleanNpy, string npyPath, CancellationToken ct)
    {
        var npy = await Post("/embed", Npy(await File.ReadAllBytesAsync(cleanNpy, ct)), ct);
        // The bytes returned are the same ones written to npyPath.
        await File.WriteAllBytesAsync(npyPath, npy, ct);
        return npy;
    }

    /// <summary>Reference codes (frames x codebooks) of a clean reference, saved to <paramref name="codesPath"/>.</summary>
    public async Task<int[][]> EncodeReferenceAsync(string cleanNpy, string codesPath, CancellationToken ct)
    {
        var npy = await Post("/encode", Npy(await File.ReadAllBytesAsync(cleanNpy, ct)), ct);
        // Parsing comes before the write, so a malformed reply throws and leaves codesPath
        // unwritten.
        var codes = ReadNpyInt2D(npy);
        await File.WriteAllBytesAsync(codesPath, npy, ct);
        return codes;
    }

    /// <summary>A 2-D little-endian int32 or int64 .npy array.</summary>
    public static int[][] ReadNpyInt2D(byte[] b)
    {
        // A .npy file starts with byte 0x93 and "NUMPY", then the format version at offset 6 and
        // the header length at offset 8.
        if (b.Length < 12 || b[0] != 0x93 || Encoding.ASCII.GetString(b, 1, 5) != "NUMPY")
        {
            throw new InvalidDataException("not a .npy file");
        }

        // Version 1 stores the header length in two bytes and data starts at 10 + headerLen; later
        // versions use four bytes and 12. Example: version 1 with headerLen 118 puts data at 128.
        int headerLen = b[6] == 1 ? BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(8)) : (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(8));
        int data = (b[6] == 1 ? 10 : 12) + headerLen;
        var header = Encoding.ASCII.GetString(b, data - headerLen, headerLen);
        // Only little-endian signed 32- or 64-bit ints are accepted, and 64-bit values are
        // narrowed to int.
        int size = header.Contains("<i8") ? 8 : header.Contains("<i4") ? 4 : throw new InvalidDataException("codes must be <i4 or <i8: " + header.Trim());
        // Takes the numbers inside the parentheses after 'shape', so "(250, 9)" gives dims [250,
        // 9].
        var shape = header[(header.IndexOf("'shape'", StringComparison.Ordinal) + 7)..];
        var dims = shape[(shape.IndexOf('(') + 1)..shape.IndexOf(')')]
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToArray();
        if (dims.Length != 2)
        {
            throw new InvalidDataException("codes must be 2-D: " + header.Trim());
        }

        // Values are read row by row in stored order, each one size bytes after the last.
        var rows = new int[dims[0]][];
        for (int r = 0, at = data; r < dims[0]; r++)
        {
            rows[r] = new int[dims[1]];
            for (int c = 0; c < dims[1]; c++, at += size)
            {
                rows[r][c] = size == 4 ? BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at)) : (int)BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(at));
            }
        }

        return rows;
    }

    /// <summary>One line of speech in the given voice, as mono float samples at 44.1 kHz.</summary>
    public async Task<float[]> GenerateAsync(string url, string text, VoiceSettings settings, long seed,
        byte[]? reference, int[][]? referenceCodes, CancellationToken ct)
    {
        // Replaces the shared URL like EnsureStartedAsync does, so later health and post calls
        // also go here.
        _url = url.TrimEnd('/');
        // The reference bytes go as base64 under speaker and the codes as a nested array; either
        // is null when absent.
        var body = JsonSerializer.Serialize(new
        {
            text, settings.Language, settings.Temperature, settings.CfgScale, settings.SpeakingRate, settings.Loudness,
            seed, settings.Controls,
            speaker = reference == null ? null : Convert.ToBase64String(reference),
            codes = referenceCodes
        }, BotVoicesService.WireOptions);
        var wav = await Post("/generate", new StringContent(body, Encoding.UTF8, "application/json"), ct);
        // An unreadable WAV throws with the reader's error; a rate other than ModelRate is
        // resampled, and a matching rate is returned unchanged.
        var audio = AudioUtil.TryReadWav(wav, out var rate, out var error) ?? throw new InvalidDataException("tts /generate: " + error);
        return rate == AudioUtil.ModelRate ? audio : AudioUtil.Resample(audio, rate, AudioUtil.ModelRate);
    }

    public void Dispose()
    {
        // Stops only a process this instance launched, then disposes the HTTP client, so the
        // instance can't send requests afterwards.
        StopProcess();
        _http.Dispose();
    }
}
