/*
 * What the tests share: a temporary folder with a catalog in it, small JPEGs written with
 * SkiaSharp (with an EXIF date when asked), AVI clips made with the installed ffmpeg, and the
 * ffmpeg tool folder that FfmpegRunner.FindFolder looks for.
 */
using System.Diagnostics;
using System.Text;
using PhotoScan.Core.Catalog;
using PhotoScan.Core.Detection;
using SkiaSharp;

namespace PhotoScan.Core.Tests;

public sealed class TempFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("photoscan-").FullName;

    /// <summary>The scanned pictures live under Cards; the catalog, thumbnails and logs under Data.</summary>
    public string Cards => Directory.CreateDirectory(Path.Combine(Root, "Cards")).FullName;

    public string Logs => Path.Combine(Root, "Data", "logs");

    public CatalogRepository Catalog() => new(new CatalogDb(Path.Combine(Root, "Data", "photoscan.db")));

    public string File(string relPath) => Path.Combine(Cards, relPath);

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

public static class TestFiles
{
    public static readonly SKColor Red = new(220, 20, 20), Blue = new(20, 20, 220), Gray = new(128, 128, 128), Green = new(20, 200, 20);

    /// <summary>A 64×48 JPEG of one colour, with the given modified time and, when given, an EXIF DateTimeOriginal.</summary>
    public static string Jpeg(string path, SKColor color, DateTime? modifiedUtc = null, string? exifTaken = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var bitmap = new SKBitmap(64, 48);
        bitmap.Erase(color);
        using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 90);
        var bytes = data.ToArray();
        if (exifTaken != null) bytes = [.. bytes[..2], .. Exif(exifTaken), .. bytes[2..]];
        System.IO.File.WriteAllBytes(path, bytes);
        System.IO.File.SetLastWriteTimeUtc(path, modifiedUtc ?? new DateTime(2024, 5, 1, 6, 0, 0, DateTimeKind.Utc));
        return path;
    }

    // An APP1 segment: a little-endian TIFF whose IFD0 points to an Exif IFD holding DateTimeOriginal.
    private static byte[] Exif(string taken)
    {
        var tiff = new MemoryStream();
        var w = new BinaryWriter(tiff);
        w.Write("II"u8); w.Write((ushort)42); w.Write(8u);
        w.Write((ushort)1); w.Write((ushort)0x8769); w.Write((ushort)4); w.Write(1u); w.Write(26u); w.Write(0u);
        w.Write((ushort)1); w.Write((ushort)0x9003); w.Write((ushort)2); w.Write(20u); w.Write(44u); w.Write(0u);
        w.Write(Encoding.ASCII.GetBytes(taken + "\0"));
        var body = tiff.ToArray();
        var length = 2 + 6 + body.Length;
        return [0xFF, 0xE1, (byte)(length >> 8), (byte)length, .. "Exif\0\0"u8, .. body];
    }

    /// <summary>
    /// A 320×240, 10 fps H.264 clip in AVI, gray throughout, with a red square from
    /// <paramref name="redFrom"/> seconds on when given.
    /// </summary>
    public static string Avi(string path, double seconds = 5, double? redFrom = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var filter = redFrom is { } t ? $"drawbox=x=100:y=60:w=80:h=80:color=red:t=fill:enable='gte(t,{t})'" : "null";
        Run("ffmpeg", "-hide_banner", "-loglevel", "error", "-y", "-f", "lavfi",
            "-i", $"color=c=gray:s=320x240:r=10:d={seconds}", "-vf", filter, "-c:v", "libx264", "-pix_fmt", "yuv420p", path);
        return path;
    }

    /// <summary>
    /// The tool folder FfmpegRunner.FindFolder finds: "ffmpeg" beside the test assembly, holding a
    /// link to the ffmpeg that Debian's package installed.
    /// </summary>
    public static string FfmpegFolder()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "ffmpeg");
        var link = Path.Combine(folder, "ffmpeg");
        if (!System.IO.File.Exists(link))
        {
            Directory.CreateDirectory(folder);
            System.IO.File.CreateSymbolicLink(link, "/usr/bin/ffmpeg");
        }
        return folder;
    }

    private static void Run(string program, params string[] args)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardError = true };
        foreach (var a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info)!;
        var errors = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException(errors);
    }
}

/// <summary>
/// The detection models cannot be had here, so the scans are given this detector of the tests' own:
/// it finds an animal in a red picture, a person in a blue one, and nothing in any other.
/// It answers with ModelManifest's key, as ObjectDetector does, so cleanup sees current scans.
/// </summary>
public sealed class ColourDetector(string modelKey) : IObjectDetector
{
    public ColourDetector() : this(ModelManifest.ModelKey) { }

    public int Calls;

    public Action<int>? OnAnalyze { get; init; }

    public string ModelKey => modelKey;

    public IReadOnlyList<DetectionResult> Analyze(SKBitmap image)
    {
        var call = Interlocked.Increment(ref Calls);
        OnAnalyze?.Invoke(call);
        var c = image.GetPixel(image.Width / 2, image.Height / 2);
        if (c.Red > 180 && c.Green < 80) return [new DetectionResult("Animal", "animal", 0.9f, 0.3f, 0.3f, 0.4f, 0.4f)];
        if (c.Blue > 180 && c.Red < 80) return [new DetectionResult("Person", "person", 0.8f, 0.3f, 0.3f, 0.4f, 0.4f)];
        return [];
    }
}

/// <summary>The phone counterpart: People for blue, Landscape for green, Other for the rest, one verdict per photo.</summary>
public sealed class PhoneColourDetector : IObjectDetector
{
    public string ModelKey => ModelManifest.PhoneModelKey;

    public IReadOnlyList<DetectionResult> Analyze(SKBitmap image)
    {
        var c = image.GetPixel(image.Width / 2, image.Height / 2);
        var person = c.Blue > 180 ? new RawBox(MdClass.Person, 0.9f, 0.2f, 0.2f, 0.5f, 0.5f) : (RawBox?)null;
        return [PhoneRules.Decide(person, c.Green > 180 ? 0.8f : 0.1f)];
    }
}

public static class Scans
{
    public static readonly DateTime Morning = new(2024, 5, 1, 6, 0, 0, DateTimeKind.Utc);

    /// <summary>A scan as AppState starts it, to the end, with a fresh gate and no token.</summary>
    public static Task<Scanning.ScanSummary> Run(CatalogRepository repo, string folder, IObjectDetector detector,
        Video.IVideoFrameSource? video = null, string source = "TrailCam") =>
        new Scanning.ScanService(repo, detector, video, source).RunAsync(folder, null, new Scanning.PauseGate(), 2, CancellationToken.None);
}
