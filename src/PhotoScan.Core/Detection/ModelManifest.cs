/*
 * Pins each detection model file and the bundled ffmpeg folder to a SHA-256 hash, and builds the
 * model keys stored with results from short prefixes of those hashes. FindModelsFolder locates the
 * models folder, then Verify, VerifyPhone or VerifyFfmpeg compare files against the pins and
 * return a message, or null on a match. ObjectDetector.Load runs the folder search and Verify
 * before opening any model, so a missing or changed file stops loading. Each source has its own
 * key: ModelKey for trail cameras, PhoneModelKey for phones, and VideoKey extends ModelKey with
 * the ffmpeg hash.
 */
namespace PhotoScan.Core.Detection;

/// <summary>
/// Where the detection models live, and how to tell that a file is the one that was
/// approved rather than one that merely arrived without an error.
///
/// Two model sets are in use:
///
///   Trail camera (DataSource "TrailCam"): MegaDetector and YOLOX-x. A photo becomes
///   Truck, Person, Animal or Other — see Labels.cs.
///
///   Phone / iPad / camera (DataSource "Phone"): YOLOX-s and a Places365 scene model.
///   Its tags are listed in PhoneTags.
/// </summary>
public static class ModelManifest
{
    /// <summary>
    /// These names are joined to the models folder by VerifyFile and by ObjectDetector.Load, so a
    /// renamed file on disk is reported as missing.
    /// </summary>
    public const string MegaDetectorFile    = "md_v5a_1280x768.onnx";
    public const string VehicleFile         = "yolox_x.onnx";
    public const string PersonFile          = "yolox_s.onnx";
    public const string SceneFile           = "places365_resnet18.onnx";

    /// <summary>
    /// Each pin is compared exactly with a lowercase hex digest, so it must be the full 64
    /// lowercase characters; its first eight characters also appear in the model keys.
    /// </summary>
    public const string PersonSha256        = "c5c2d13e59ae883e6af3b45daea64af4833a4951c92d116ec270d9ddbe998063";
    public const string MegaDetectorSha256  = "efe352c8443b563151b3935bedbc5aa155370404ca35e6795b80857b81464dc7";
    public const string VehicleSha256       = "c892d7aaf1c4746d8a4d675bec669a4db4f434b4ee1efb654bc9b353379c7c55";
    public const string SceneSha256         = "d0608db86ae400f121190392e20e862f9281a8a00afdcfceff7b2d4d23741214";

    /// <summary>
    /// Hash of the bundled video tool folder as a whole, as computed by FfmpegRunner.HashFolder.
    /// Pinned here rather than recomputed on each machine so that a changed build cannot pass
    /// silently.
    /// </summary>
    public const string FfmpegSetSha256     = "00958f862ebe29fccbecd517fc4be0c278c08b027faad9904fcf1e081d64ff0d";

    // MegaDetector v5a takes a 1280x768 input and the vehicle model a 640 square. Keeping these
    // as named constants rather than literals so the ObjectDetector and VehicleClassifier don't
    // each carry their own copy to get out of sync.
    public const int MegaDetectorInputWidth = 1280;
    public const int MegaDetectorInputHeight = 768;
    public const int VehicleInputSize = 640;

    /// <summary>
    /// Recorded next to every detection so that results computed against one set of detection rules and
    /// one set of model files are never silently mixed with another. Changing any element — a file, a
    /// cut-off, a changed tag rule — must change this string.
    /// </summary>
    public static string ModelKey =>
        $"md_v5a_1280x768:{Short(MegaDetectorSha256)}+yolox_x:{Short(VehicleSha256)}+rules3";

    /// <summary>Phone/iPad/camera model key, distinct from <see cref="ModelKey"/> (trail camera) so the two
    /// photo-source corpora coexist in one catalog without stale-detection reruns clashing.</summary>
    public static string PhoneModelKey =>
        $"yolox_s:{Short(PersonSha256)}+places365:{Short(SceneSha256)}+phone1";

    /// <summary>
    /// The video detector is keyed separately from <see cref="ModelKey"/>, and the ffmpeg set's
    /// hash is part of the key exactly like the models', so video results from a different tool
    /// build are never mixed with these.
    /// </summary>
    public static string VideoKeySuffix =>
        $"video1+ffmpeg{Short(FfmpegSetSha256)}";

    /// <summary>
    /// Because VideoKey starts with ModelKey, any change to the trail-camera models or rules also
    /// changes the video key.
    /// </summary>
    public static string VideoKey => ModelKey + "+" + VideoKeySuffix;

    /// <summary>
    /// A 64-character hash gives its first eight characters; a hash shorter than eight, including
    /// an empty pin, gives "unpinned", so the keys can still be built.
    /// </summary>
    private static string Short(string hash) => hash.Length >= 8 ? hash[..8] : "unpinned";

    /// <summary>
    /// Searches upward from the application's folder rather than relying on the current directory,
    /// because the two are often different.
    /// </summary>
    public static string? FindModelsFolder()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Checks the application folder and then up to eight parents, nine folders at most, and
        // stops early at the filesystem root when Parent becomes null.
        for (var up = 0; up < 9 && dir is not null; up++, dir = dir.Parent)
        {
            // Only the MegaDetector file decides which folder is chosen; the other files are
            // checked later by Verify or VerifyPhone.
            var candidate = Path.Combine(dir.FullName, "models");
            if (File.Exists(Path.Combine(candidate, MegaDetectorFile))) return candidate;
        }
        // ObjectDetector.Load turns this null into an exception telling the user to run the
        // preparation script.
        return null;
    }

    /// <summary>Returns null when everything is in place, otherwise a sentence that says what is wrong and what to do.</summary>
    public static string? Verify(string modelsFolder)
        => VerifyFile(modelsFolder, MegaDetectorFile, MegaDetectorSha256)
        ?? VerifyFile(modelsFolder, VehicleFile,      VehicleSha256);

    /// <summary>
    /// As in Verify, the ?? chain stops at the first failing file, so only one problem is reported
    /// at a time.
    /// </summary>
    public static string? VerifyPhone(string modelsFolder)
        => VerifyFile(modelsFolder, PersonFile, PersonSha256)
        ?? VerifyFile(modelsFolder, SceneFile,  SceneSha256);

    /// <summary>
    /// Checks the video tool folder as a whole against its pinned hash.
    /// </summary>
    public static string? VerifyFfmpeg(string folder)
    {
        var actual = PhotoScan.Core.Video.FfmpegRunner.HashFolder(folder);
        // A null result means the folder hash matches the pin.
        return actual == FfmpegSetSha256 ? null
            : $"The video tool (ffmpeg) in {folder} does not match the approved version (expected {FfmpegSetSha256[..8]}..., found {actual[..8]}...). Run tools\\prepare-models.ps1 to rebuild it.";
    }

    private static string? VerifyFile(string folder, string file, string expected)
    {
        var path = Path.Combine(folder, file);
        if (!File.Exists(path))
            return $"The model file {file} is missing from {folder}. Run tools\\prepare-models.ps1 to build it.";

        // Hashing an empty pin would pass for any file at all, so a missing pin is reported
        // rather than treated as a match.
        if (expected.Length == 0)
            return $"The model {file} has no pinned SHA-256 in ModelManifest.cs yet.";

        using var f = File.OpenRead(path);
        // SHA256.HashData reads the whole stream, and Convert.ToHexString returns uppercase hex,
        // so the digest is lowercased to match the pins.
        var actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(f)).ToLowerInvariant();
        return actual == expected ? null
            : $"The model file {file} does not match the approved version (expected {expected[..8]}..., found {actual[..8]}...). Rebuild it with tools\\prepare-models.ps1.";
    }
}
