/*
 * Turns a recorded shout into text through a local whisper.cpp HTTP server. EnsureStartedAsync
 * first accepts any server already answering /health at the configured URL. Otherwise it launches
 * whisper-server from a runtime folder and polls it until it is healthy. TranscribeAsync wraps raw
 * 16 kHz mono 16-bit PCM in a WAV file and posts it to /inference. Starting is serialised by a
 * semaphore and leaves Ready, LastError and the child process as shared state, and Dispose kills
 * any process tree it launched.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BotVoices.Shared;

namespace BotVoices.Server;

/// <summary>
/// Speech to text, via one long-lived whisper.cpp server.
///
/// Spawned on first use rather than at boot. If it never starts, shouts are
/// simply not understood.
/// </summary>
public sealed class WhisperStt : IDisposable
{
    private readonly string _modDir;
    private readonly Action<string> _info;
    private readonly Action<string> _warn;
    private readonly HttpClient _http;
    /// <summary>
    /// Admits one starter at a time, so concurrent first shouts cannot launch two servers.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    private Process _proc;
    public bool Ready { get; private set; }
    public string LastError { get; private set; }

    public WhisperStt(string modDir, Action<string> info, Action<string> warn)
    {
        _modDir = modDir;
        _info = info;
        _warn = warn;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    private static string Exe(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;

    public async Task<bool> EnsureStartedAsync(SttConfig cfg, string runtimeDir, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // Fast path taken when the server is already ready and either was found running
            // externally, with no process of our own, or the launched process is still alive.
            if (Ready && (_proc == null || !_proc.HasExited))
            {
                return true;
            }

            if (await Health(cfg.Url, ct))
            {
                return Ready = true;
            }

            if (!cfg.AutoStart)
            {
                LastError = "no whisper-server and stt.autoStart is off";
                return false;
            }

            var model = Path.Combine(_modDir, "models", cfg.Model);
            var candidates = new[]
            {
                runtimeDir,
                Path.Combine(_modDir, "runtime", "cpu"),
            }.Where(d => d != null).Distinct();
            // The explicit runtimeDir is tried before the bundled cpu build, a null runtimeDir is
            // dropped, and duplicate folders collapse into one.
            var runtime = candidates.FirstOrDefault(d => File.Exists(Path.Combine(d, Exe("whisper-server"))));

            if (runtime == null || !File.Exists(model))
            {
                LastError = "speech-to-text not installed (need runtime/*/whisper-server and models/" + cfg.Model + ")";
                return false;
            }

            var uri = new Uri(cfg.Url);
            var psi = new ProcessStartInfo(Path.Combine(runtime, Exe("whisper-server")))
            {
                WorkingDirectory = runtime,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The server binds only to loopback on the port taken from cfg.Url, so health checks
            // and transcription must use that same URL, and the thread count is clamped to at
            // least 1.
            foreach (var a in new[]
            {
                "-m", model,
                "--host", "127.0.0.1", "--port", uri.Port.ToString(),
                "-t", Math.Max(1, cfg.Threads).ToString(),
                "-l", "en", "-nt",
            })
            {
                psi.ArgumentList.Add(a);
            }

            _proc = Process.Start(psi);
            // The redirected output is drained into empty handlers so the child never stalls on a
            // full pipe.
            _proc.OutputDataReceived += (_, _) => { };
            _proc.ErrorDataReceived += (_, _) => { };
            _proc.BeginOutputReadLine();
            _proc.BeginErrorReadLine();

            // First start pays for model load - allow a minute.
            for (var i = 0; i < 120 && !_proc.HasExited; i++)
            {
                // Polls up to 120 times with 500 ms gaps, which is about a minute plus up to 2 s
                // per health probe, and stops early if the process exits.
                if (await Health(cfg.Url, ct))
                {
                    _info("speech-to-text ready (" + Path.GetFileName(runtime) + ", " + cfg.Model + ")");
                    return Ready = true;
                }

                await Task.Delay(500, ct);
            }

            try
            {
                // A server that never became healthy is killed so that a later call can start
                // fresh, and any error from killing it is ignored.
                if (!_proc.HasExited)
                {
                    _proc.Kill(entireProcessTree: true);
                }
            }
            catch
            {
            }

            LastError = "whisper-server did not start";
            _warn(LastError);
            return false;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<bool> Health(string url, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each probe gives up after 2 s, and any failure, including a refused connection,
            // reads as not healthy.
            cts.CancelAfter(2000);
            var response = await _http.GetAsync(url.TrimEnd('/') + "/health", cts.Token);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<string> TranscribeAsync(string url, byte[] pcm16, CancellationToken ct)
    {
        using var wav = new MemoryStream();
        using (var bw = new BinaryWriter(wav, Encoding.ASCII, leaveOpen: true))
        {
            bw.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The header describes 16 kHz mono 16-bit PCM, with a RIFF size of 36 plus the data
            // length, a byte rate of 32000 and a block align of 2, so one second of audio (32000
            // bytes) gives a RIFF size of 32036.
            bw.Write(36 + pcm16.Length);
            bw.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            bw.Write(16);
            bw.Write((short)1);
            bw.Write((short)1);
            bw.Write(16000);
            bw.Write(16000 * 2);
            bw.Write((short)2);
            bw.Write((short)16);
            bw.Write(Encoding.ASCII.GetBytes("data"));
            bw.Write(pcm16.Length);
            bw.Write(pcm16);
        }

        using var form = new MultipartFormDataContent();
        var audio = new ByteArrayContent(wav.ToArray());
        audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(audio, "file", "clip.wav");
        // Requests a JSON response, whose text field is read below, at temperature 0.0.
        form.Add(new StringContent("json"), "response_format");
        form.Add(new StringContent("0.0"), "temperature");

        using var resp = await _http.PostAsync(url.TrimEnd('/') + "/inference", form, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            // A non-success status throws with the status code and body instead of returning empty
            // text.
            throw new InvalidOperationException($"whisper {(int)resp.StatusCode}: {body}");
        }

        using var doc = JsonDocument.Parse(body);
        // A missing or null text field returns an empty string.
        return doc.RootElement.TryGetProperty("text", out var txt) ? txt.GetString()?.Trim() ?? "" : "";
    }

    public void Dispose()
    {
        try
        {
            // Only a process this instance launched is killed, and an externally run server is
            // left running.
            if (_proc != null && !_proc.HasExited)
            {
                _proc.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }

        _http.Dispose();
    }
}
