/*
 * Runs the bundled ffmpeg as a process: feeds it an H.264 Annex B stream on stdin and reads the
 * decoded frames back from stdout as raw RGBA, width × height × 4 bytes each. FindFolder locates
 * the tool folder the way ModelManifest.FindModelsFolder locates the models, and HashFolder gives
 * the folder's hash as a whole, which ModelManifest.FfmpegSetSha256 pins.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PhotoScan.Core.Video;

public sealed class FfmpegRunner(string folder)
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    private static string ExeName => OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

    /// <summary>The "ffmpeg" folder in the application's folder or one of up to eight parents, or null.</summary>
    public static string? FindFolder()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        for (var up = 0; up < 9 && dir is not null; up++, dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "ffmpeg");
            if (File.Exists(Path.Combine(candidate, ExeName))) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Lowercase SHA-256 hex over one line per file, "hash relative/path", in ordinal order of the
    /// paths, so a changed, added, removed or renamed file changes the result.
    /// </summary>
    public static string HashFolder(string folder)
    {
        var lines = new StringBuilder();
        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                     .Select(f => (Full: f, Rel: Path.GetRelativePath(folder, f).Replace('\\', '/')))
                     .OrderBy(f => f.Rel, StringComparer.Ordinal))
        {
            using var stream = File.OpenRead(file.Full);
            lines.Append(Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant())
                 .Append(' ').Append(file.Rel).Append('\n');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(lines.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// Decodes every <paramref name="step"/>-th frame (the first, then each step-th after it),
    /// scaled to width × height, as RGBA byte arrays.
    /// </summary>
    public List<byte[]> Frames(byte[] annexB, double fps, int step, int width, int height)
    {
        var info = new ProcessStartInfo(Path.Combine(folder, ExeName))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var arg in new[]
        {
            "-hide_banner", "-loglevel", "error",
            "-f", "h264", "-framerate", fps.ToString(CultureInfo.InvariantCulture), "-i", "pipe:0",
            "-vf", $"select=not(mod(n\\,{Math.Max(1, step)})),scale={width}:{height}",
            "-fps_mode", "passthrough", "-pix_fmt", "rgba", "-f", "rawvideo", "pipe:1",
        })
            info.ArgumentList.Add(arg);

        using var process = Process.Start(info) ?? throw new InvalidOperationException("ffmpeg did not start.");
        var errors = process.StandardError.ReadToEndAsync();
        var feed = Task.Run(() =>
        {
            try { process.StandardInput.BaseStream.Write(annexB); }
            catch (IOException) { } // ffmpeg stopped reading; its exit code tells why
            finally { process.StandardInput.Close(); }
        });
        var read = Task.Run(() =>
        {
            var frames = new List<byte[]>();
            var output = process.StandardOutput.BaseStream;
            while (true)
            {
                var frame = new byte[width * height * 4];
                var filled = 0;
                for (int n; filled < frame.Length && (n = output.Read(frame, filled, frame.Length - filled)) > 0;)
                    filled += n;
                if (filled < frame.Length) return frames;
                frames.Add(frame);
            }
        });

        if (!read.Wait(Timeout) || !process.WaitForExit(Timeout))
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException($"ffmpeg did not finish within {Timeout.TotalMinutes} minutes.");
        }
        feed.Wait();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"ffmpeg failed ({process.ExitCode}): {errors.Result.Trim()}");
        return read.Result;
    }
}
