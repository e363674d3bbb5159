/*
 * Turns reference audio into mono float samples at 44100 Hz, then trims and normalises it, writes
 * it as .npy or 16-bit WAV, and decimates generated audio to a lower output rate. WAV input is
 * parsed in process and resampled if its rate differs; anything else, or a WAV the parser rejects,
 * is piped through the ffmpeg path that FindFfmpeg returns. Resample and ForWire both run LowPass
 * before lowering the rate, so content above the new Nyquist limit is attenuated. CleanReference
 * assumes its input is already at ModelRate, as DecodeToMono44k returns it.
 */
using System.Buffers.Binary;
using System.Diagnostics;

namespace BotVoices.Server;

/// <summary>
/// Reference audio handling for the voice profile server: decoding any input format to
/// 44.1 kHz mono float for the cloner, writing .npy and RIFF/WAV files,
/// and band-limited resamples for the thin wire stream.
/// </summary>
public static class AudioUtil
{
    // The model's native rate. Inputs at other rates are resampled to this.
    public const int ModelRate = 44100;

    public static readonly string[] Extensions =
        { ".wav", ".mp3", ".ogg", ".flac", ".m4a", ".aac", ".opus", ".wma", ".webm" };

    /// <summary>
    /// Decode any supported audio file to mono 44.1 kHz float samples in [-1,1].
    /// </summary>
    public static float[]? DecodeToMono44k(string path, string? ffmpeg, out string error)
    {
        error = null;

        // A .wav file that TryReadWav rejects falls through to ffmpeg, and ffmpeg's error message
        // replaces the parser's.
        if (path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
        {
            var wav = TryReadWav(File.ReadAllBytes(path), out var rate, out error);
            // For example, a 48000 Hz WAV goes through Resample to 44100 Hz and is low-passed
            // first because the rate drops.
            if (wav != null) return rate == ModelRate ? wav : Resample(wav, rate, ModelRate);
        }

        return DecodeWithFfmpeg(path, ffmpeg, out error);
    }

    /// <summary>
    /// Decode with ffmpeg: mono 44.1 kHz float32 PCM (f32le) on stdout, no temp files.
    /// </summary>
    private static float[]? DecodeWithFfmpeg(string path, string? ffmpeg, out string error)
    {
        if (ffmpeg == null)
        {
            error = "ffmpeg not found (needed for non-WAV voices; install it or convert the file to WAV)";
            return null;
        }

        // ArgumentList passes each argument separately, so a path that contains spaces needs no
        // quoting.
        var psi = new ProcessStartInfo(ffmpeg)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        // -nostdin stops ffmpeg from reading the console, -vn drops video, -ac 1 downmixes, and
        // "-" sends raw f32le samples to stdout.
        foreach (var arg in new[] { "-nostdin", "-v", "error", "-i", path, "-vn", "-ac", "1",
                                    "-ar", ModelRate.ToString(), "-f", "f32le", "-" })
            psi.ArgumentList.Add(arg);

        using var proc = Process.Start(psi)!;
        // Stderr is drained asynchronously while stdout is copied on this thread, so ffmpeg cannot
        // stall on a full pipe.
        var stderrTask = proc.StandardError.ReadToEndAsync();
        using var ms = new MemoryStream();
        proc.StandardOutput.BaseStream.CopyTo(ms);
        proc.WaitForExit();

        // Fewer than 4 bytes is not even one sample, so an exit code of 0 with no output is still
        // treated as a failure.
        if (proc.ExitCode != 0 || ms.Length < 4)
        {
            error = $"ffmpeg failed ({proc.ExitCode}): {stderrTask.Result.Trim()}";
            return null;
        }

        var bytes = ms.ToArray();
        // Trailing bytes beyond a multiple of 4 are dropped, and BlockCopy reinterprets the bytes
        // as floats in host byte order.
        var data = new float[bytes.Length / 4];
        Buffer.BlockCopy(bytes, 0, data, 0, data.Length * 4);
        error = null;
        return data;
    }

    /// <summary>
    /// Parse a RIFF WAV (PCM int16, or IEEE float) into mono samples. Handles WAVE_FORMAT_EXTENSIBLE.
    /// </summary>
    public static float[]? TryReadWav(byte[] b, out int rate, out string? error)
    {
        rate = 0; error = null;
        // 44 bytes is the size of the smallest canonical WAV header.
        if (b.Length < 44 || System.Text.Encoding.ASCII.GetString(b, 0, 4) != "RIFF"
            || System.Text.Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
        { error = "not a RIFF/WAVE file"; return null; }

        int format = 0, channels = 0, bits = 0;
        // Chunks start after the 12-byte RIFF header: "RIFF", the file size and "WAVE".
        int pos = 12;
        while (pos + 8 <= b.Length)
        {
            var id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
            int size = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(pos + 4));
            int body = pos + 8;
            // A negative or oversized chunk length is clamped to the rest of the buffer, so a
            // truncated data chunk yields what is present.
            if (size < 0 || body + size > b.Length) size = b.Length - body;

            if (id == "fmt ")
            {
                // The fmt fields sit at offsets 0 (format tag), 2 (channels), 4 (rate) and 14
                // (bits); byte rate and block align are skipped.
                format = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 2));
                rate = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(body + 4));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 14));
                // For WAVE_FORMAT_EXTENSIBLE, the first two bytes of the SubFormat GUID at offset
                // 24 give the real tag, so extensible PCM becomes 1 and extensible float becomes
                // 3.
                if (format == 0xFFFE && size >= 26)
                    format = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(body + 24));
            }
            else if (id == "data")
            {
                // A data chunk that comes before any fmt chunk leaves channels at 0, so it is
                // reported as unsupported format 0.
                if (channels <= 0 || rate <= 0 || (format != 1 && format != 3))
                { error = $"unsupported WAV format {format}"; return null; }

                int bps = bits / 8;
                if (bps <= 0 || (format == 3 && bps != 4 && bps != 8))
                { error = $"unsupported WAV sample size {bits}"; return null; }

                // A partial final frame is ignored. For example, 1000 bytes of 16-bit stereo gives
                // 1000 / 4 = 250 frames.
                int frames = size / (bps * channels);
                var outp = new float[frames];
                for (int i = 0; i < frames; i++)
                {
                    double v = 0;
                    for (int c = 0; c < channels; c++)
                    {
                        int at = body + (i * channels + c) * bps;
                        // Integer PCM is divided by 2^(bits-1), so the most negative value maps to
                        // -1.0. 8-bit data is unsigned and centred on 128, and 24-bit data is
                        // sign-extended through the sbyte top byte.
                        v += format == 3
                            ? (bps == 4 ? BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(at)) : BinaryPrimitives.ReadDoubleLittleEndian(b.AsSpan(at)))
                            : (bps switch
                            {
                                1 => (b[at] - 128) / 128.0,
                                2 => BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(at)) / 32768.0,
                                3 => ((b[at] | (b[at + 1] << 8) | (sbyte)b[at + 2] << 16)) / 8388608.0,
                                4 => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at)) / 2147483648.0,
                                _ => 0.0,
                            });
                    }
                    // Channels are averaged to mono; for example, L=0.5 and R=-0.1 give 0.2.
                    outp[i] = (float)(v / channels);
                }
                return outp;
            }

            // RIFF chunks are padded to an even length, so an odd size skips one pad byte.
            pos = body + size + (size & 1);
        }

        error = "WAV has no data chunk";
        return null;
    }

    /// <summary>
    /// Linear resample, low-passed first when downsampling.
    /// </summary>
    public static float[] Resample(float[] x, int from, int to)
    {
        if (from == to || x.Length == 0) return x;

        // The cutoff is in cycles per input sample. For 48000 to 44100 it is 0.45 * 0.91875 ≈
        // 0.413, which is about 19.8 kHz.
        if (to < from)
            x = LowPass(x, 0.45 * to / from, 63);

        // The product is computed in long to avoid overflow; for example, 48000 samples at 48000
        // Hz become 44100.
        int n = (int)((long)x.Length * to / from);
        var outp = new float[n];
        double scale = (double)from / to;
        for (int i = 0; i < n; i++)
        {
            double pos = i * scale;
            int k = (int)pos;
            double t = pos - k;

            // Indices are clamped at the last sample, so the output tail repeats the final input
            // value.
            float x0 = x[Math.Min(k, x.Length - 1)];
            float x1 = x[Math.Min(k + 1, x.Length - 1)];
            outp[i] = (float)(x0 + (x1 - x0) * t);
        }

        return outp;
    }

    /// <summary>
    /// This is a windowed-sinc FIR filter with a Blackman window. The cutoff is a fraction of the
    /// sample rate, and the kernel is centred so it adds no delay. An odd tap count keeps it
    /// symmetric about tap m.
    /// </summary>
    public static float[] LowPass(float[] x, double cutoff, int taps = 63)
    {
        var h = new double[taps];
        int m = taps / 2;
        double sum = 0;
        for (int i = 0; i < taps; i++)
        {
            int k = i - m;
            // 2 * cutoff is the limit of the sinc term at k = 0, which avoids dividing by zero.
            double sinc = k == 0 ? 2 * cutoff : Math.Sin(2 * Math.PI * cutoff * k) / (Math.PI * k);
            double win = 0.42 - 0.5 * Math.Cos(2 * Math.PI * i / (taps - 1)) + 0.08 * Math.Cos(4 * Math.PI * i / (taps - 1));
            h[i] = sinc * win;
            sum += h[i];
        }

        // Normalising by the tap sum gives unity gain at DC.
        for (int i = 0; i < taps; i++) h[i] /= sum;

        var outp = new float[x.Length];
        for (int n = 0; n < x.Length; n++)
        {
            double acc = 0;
            for (int i = 0; i < taps; i++)
            {
                // Samples outside the buffer count as zero, so the first and last m outputs are
                // attenuated.
                int j = n + i - m;
                if (j >= 0 && j < x.Length) acc += h[i] * x[j];
            }

            outp[n] = (float)acc;
        }

        return outp;
    }

    /// <summary>
    /// Trim the reference to speech: drop leading/trailing silence, measuring ~20 ms RMS frames.
    /// </summary>
    public static float[] CleanReference(float[] x, double maxSeconds)
    {
        if (x.Length == 0) return x;

        double mean = 0;
        foreach (var v in x) mean += v;
        mean /= x.Length;

        // 44100 / 50 = 882 samples, or 20 ms per frame. Trailing samples short of a whole frame
        // are never kept.
        int frame = ModelRate / 50;
        int frames = x.Length / frame;
        // Input shorter than one frame is returned untouched, without DC removal, normalisation or
        // fades.
        if (frames == 0) return x;

        var rms = new double[frames];
        double peak = 0;
        for (int f = 0; f < frames; f++)
        {
            double acc = 0;
            for (int i = f * frame; i < (f + 1) * frame; i++)
            {
                double d = x[i] - mean;
                acc += d * d;
            }
            rms[f] = Math.Sqrt(acc / frame);
            peak = Math.Max(peak, rms[f]);
        }

        // The gate is 3% of the loudest frame's RMS, with a floor of 0.0001; for example, a peak
        // of 0.2 gives a gate of 0.006.
        double gate = Math.Max(peak * 0.03, 0.0001);
        int first = 0;
        while (first < frames && rms[first] < gate) first++;
        int last = frames - 1;
        while (last > first && rms[last] < gate) last--;

        // This can only happen when even the loudest frame is below the 0.0001 floor, so
        // near-silent input yields an empty array.
        if (first >= frames)
            return Array.Empty<float>();

        var spans = new List<float>(x.Length);
        const int pad = 5;
        const int maxSilence = 20;
        int run = 0;
        // Five frames (100 ms) of margin are kept on each side of the speech.
        for (int f = Math.Max(0, first - pad); f <= Math.Min(frames - 1, last + pad); f++)
        {
            bool silent = rms[f] < gate;
            run = silent ? run + 1 : 0;
            // Inside a silent run, frames after the 20th (400 ms) are dropped, so long pauses
            // shrink to 400 ms.
            if (silent && run > maxSilence) continue;

            for (int i = f * frame; i < (f + 1) * frame; i++) spans.Add((float)(x[i] - mean));
            // The cap is checked after a whole frame is added, so the output can exceed maxSeconds
            // by up to 882 samples.
            if (spans.Count >= maxSeconds * ModelRate) break;
        }

        var outp = spans.ToArray();

        float max = 0;
        foreach (var v in outp) max = Math.Max(max, Math.Abs(v));
        if (max > 1e-6f)
        {
            // Scaling the absolute peak to 0.707 also amplifies quiet recordings. Near-zero output
            // (at most 1e-6) is left as it is.
            float gainNorm = 0.707f / max; // about -3 dBFS
            for (int i = 0; i < outp.Length; i++) outp[i] *= gainNorm;
        }

        // The fades are linear 441-sample (10 ms) ramps, capped at half the length. Sample 0 and
        // the last sample become zero.
        int fade = Math.Min(ModelRate / 100, outp.Length / 2);
        for (int i = 0; i < fade; i++)
        {
            float w = i / (float)fade;
            outp[i] *= w;
            outp[outp.Length - 1 - i] *= w;
        }

        return outp;
    }

    /// <summary>
    /// Write samples as little-endian float32 .npy with a shape-(N,) header.
    /// </summary>
    public static void WriteNpyF32(string path, float[] data)
    {
        var header = $"{{'descr': '<f4', 'fortran_order': False, 'shape': ({data.Length},), }}";
        // 10 covers the 6-byte magic, the 2-byte version and the 2-byte length field, and 1 covers
        // the trailing newline.
        int unpadded = 10 + header.Length + 1;
        // The header is padded with spaces so that the total preamble is a multiple of 64; for
        // example, an unpadded 70 gets 58 spaces, for 128.
        header = header.PadRight(header.Length + ((64 - unpadded % 64) % 64)) + "\n";

        using var fs = File.Create(path);
        // Format version 1.0 stores the header length as a 16-bit value.
        fs.Write(new byte[] { 0x93, (byte)'N', (byte)'U', (byte)'M', (byte)'P', (byte)'Y', 1, 0 });

        var len = new byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(len, (ushort)header.Length);
        fs.Write(len);
        fs.Write(System.Text.Encoding.ASCII.GetBytes(header));
        
        var bytes = new byte[data.Length * 4];
        Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
        fs.Write(bytes);
    }

    /// <summary>
    /// Write float samples as 16-bit mono PCM RIFF/WAV with a plain 44-byte header.
    /// </summary>
    public static void WriteWav16(string path, float[] x, int rate)
    {
        var pcm = ToPcm16(x);

        using var fs = File.Create(path);
        using var bw = new BinaryWriter(fs);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size is the file size minus 8: the 36 header bytes after it plus the PCM bytes.
        bw.Write(36 + pcm.Length);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
        // The fmt chunk is 16 bytes, with tag 1 (PCM) and one channel.
        bw.Write(16);
        bw.Write((short)1);
        bw.Write((short)1);
        bw.Write(rate);
        // For mono 16-bit audio, the byte rate is rate * 2 and the block align is 2.
        bw.Write(rate * 2);
        bw.Write((short)2);
        bw.Write((short)16);
        bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
        bw.Write(pcm.Length);
        bw.Write(pcm);
    }

    public static byte[] ToPcm16(float[] x)
    {
        var bytes = new byte[x.Length * 2];
        for (int i = 0; i < x.Length; i++)
        {
            // Math.Round rounds midpoints to even by default. Out-of-range values clamp, so 1.2
            // becomes 32767, while -1.0 becomes -32767, not -32768.
            short s = (short)Math.Clamp(Math.Round(x[i] * 32767.0), -32768, 32767);
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), s);
        }
        return bytes;
    }

    /// <summary>
    /// Server side anti-aliased downsample of generated audio to the wire rate.
    /// </summary>
    public static float[] ForWire(float[] x, int rate)
    {
        if (rate >= ModelRate) return x;

        // Integer division makes the output rate 44100 / factor. For example, 11025 gives factor 4
        // and 11025 Hz, 16000 gives factor 2 and 22050 Hz, and 24000 gives factor 1, so the input
        // is returned unchanged.
        int factor = ModelRate / Math.Max(1, rate);
        if (factor < 2) return x;
        
        // 95 taps give a sharper transition than the 63 used in Resample.
        float[] filt = LowPass(x, 0.45 / factor, 95);
        var outp = new float[filt.Length / factor];
        // Keeping every factor-th filtered sample drops a trailing partial group.
        for (int i = 0; i < outp.Length; i++) outp[i] = filt[i * factor];

        return outp;
    }

    /// <summary>
    /// Find the ffmpeg decoder: BOTVOICES_FFMPEG env var, the bundled runtime/, then PATH.
    /// </summary>
    public static string? FindFfmpeg(string modDir)
    {
        var exe = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        
        var env = Environment.GetEnvironmentVariable("BOTVOICES_FFMPEG");
        // The environment variable is used only if it names a file that exists; otherwise the
        // search continues.
        if (!string.IsNullOrEmpty(env) && File.Exists(env)) return env;

        var bundled = Path.Combine(modDir, "runtime", exe);
        if (File.Exists(bundled)) return bundled;

        // An empty PATH entry combines to the bare file name, which File.Exists checks against the
        // working directory.
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
        foreach (var d in dirs)
        {
            // An exception from a malformed entry skips only that entry.
            try { var p = Path.Combine(d.Trim('"'), exe); if (File.Exists(p)) return p; } catch { /* bad PATH entry */ }
        }

        return null;
    }
}
