namespace CESelectionListModel;

/// <summary>manifest.json of a model folder; every other file of the folder is listed in Files with its hash.</summary>
public sealed class ModelManifest
{
    public int Schema { get; set; }
    public string ModelId { get; set; } = "";
    public string VersionId { get; set; } = "";
    public string? SvmModelId { get; set; }
    public string? SourceVersionId { get; set; }
    public string? SourceManifestSha256 { get; set; }
    public string TrainingDatasetId { get; set; } = "";
    public List<string> TrainingHashes { get; set; } = [];
    public double Regularization { get; set; }
    public string TextProfile { get; set; } = "";
    public string? CalibrationDatasetId { get; set; }
    public string? TestDatasetId { get; set; }
    public Dictionary<string, string> Files { get; set; } = [];
    /// <summary>
    /// System.Text.Json writes a byte array as a base64 string. The publication test decodes it as
    /// a JSON manifest that carries its own allowAutomaticAcceptance.
    /// </summary>
    public byte[]? WorkProcessMainManifest { get; set; }
    public bool AllowAutomaticAcceptance { get; set; }
    public AcceptancePolicy Acceptance { get; set; } = new();
}

public enum PredictionMethod { Svm, Ocsvm }
