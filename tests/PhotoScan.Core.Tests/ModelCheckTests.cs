/*
 * Checks that loading the detectors reports model files by name, as missing or as not the approved
 * version, before any model runs. The test uses a models folder under a TempFolder: first empty,
 * then filled with text files in place of the models.
 */
using PhotoScan.Core.Detection;

namespace PhotoScan.Core.Tests;

/// The model check the Settings page and the first scan run: ModelManifest speaks before ONNX Runtime does.
public class ModelCheckTests
{
    [Fact]
    public void Load_ReportsMissingAndChangedModels_ByName()
    {
        using var t = new TempFolder();
        var models = Directory.CreateDirectory(Path.Combine(t.Root, "models")).FullName;

        // Without a folder argument Load searches for a models folder and finds none. In the empty
        // folder, ObjectDetector names the MegaDetector file as missing and PhoneDetector names
        // the person file.
        Assert.StartsWith("The model files were not found.", Assert.Throws<InvalidOperationException>(() => ObjectDetector.Load()).Message);
        Assert.StartsWith($"The model file {ModelManifest.MegaDetectorFile} is missing",
            Assert.Throws<InvalidOperationException>(() => ObjectDetector.Load(models)).Message);
        Assert.StartsWith($"The model file {ModelManifest.PersonFile} is missing",
            Assert.Throws<InvalidOperationException>(() => PhoneDetector.Load(models)).Message);

        // All four files now exist but hold plain text, so each detector names its file as not
        // matching the approved version.
        foreach (var file in new[] { ModelManifest.MegaDetectorFile, ModelManifest.VehicleFile, ModelManifest.PersonFile, ModelManifest.SceneFile })
            File.WriteAllText(Path.Combine(models, file), "not the approved model");

        Assert.Contains($"{ModelManifest.MegaDetectorFile} does not match the approved version",
            Assert.Throws<InvalidOperationException>(() => ObjectDetector.Load(models)).Message);
        Assert.Contains($"{ModelManifest.PersonFile} does not match the approved version",
            Assert.Throws<InvalidOperationException>(() => PhoneDetector.Load(models)).Message);
    }
}
