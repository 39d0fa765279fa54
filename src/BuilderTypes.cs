/*
 * Defines the data kept under a model root: the builder settings with their checks, the rows and
 * manifest of an imported dataset batch, and small records that carry import input, import counts
 * and a dataset snapshot. A DatasetRow stores page lengths, not page texts, so ReadPages rebuilds
 * the pages by cutting the stored document text in ascending page number order. Settings are
 * mutable and start from defaults, and Validate is the only place in these types where their
 * ranges are checked.
 */
namespace CESelectionListBuilder;

/// <summary>settings.json of a model root.</summary>
public sealed class BuilderSettings
{
    public string TextProfile { get; set; } = "";
    public string? ImportTextProfile { get; set; }
    public double Regularization { get; set; } = 1;
    public bool TrainHybrid { get; set; }
    public bool UseAdditionalSignals { get; set; }
    public string AdditionalSignalsPath { get; set; } = "additional-signals.json";
    public string MatchingCatalogPath { get; set; } = "matching-catalog.json";
    public bool AutomaticTrainingGroups { get; set; }
    public double GroupingSimilarity { get; set; } = 0.8;
    public int MinimumTrainingDocuments { get; set; } = 4;
    public int MinimumLabels { get; set; } = 2;
    public int MinimumNewDocuments { get; set; } = 1;
    public int MaximumOperationSeconds { get; set; } = 3600;
    public double MaximumErrorRate { get; set; } = 0.05;
    public double ConfidenceLevel { get; set; } = 0.95;
    public bool AutomaticTraining { get; set; }
    public bool AutomaticActivation { get; set; }
    public string? WorkProcessRulesPath { get; set; }

    /// <summary>A text profile, a positive regularization and time limit, and rates and levels strictly between 0 and 1.</summary>
    public void Validate()
    {
        // The default TextProfile is empty, so settings with defaults fail until a profile is set.
        // GroupingSimilarity may equal 1, but the error rate and confidence level may not, and
        // MinimumNewDocuments may be 0 while MinimumLabels needs at least 2.
        if (string.IsNullOrWhiteSpace(TextProfile) || !double.IsFinite(Regularization) || Regularization <= 0 ||
            GroupingSimilarity is <= 0 or > 1 || MinimumTrainingDocuments < 1 || MinimumLabels < 2 || MinimumNewDocuments < 0 ||
            MaximumOperationSeconds <= 0 || MaximumErrorRate is <= 0 or >= 1 || ConfidenceLevel is <= 0 or >= 1)
            throw new InvalidDataException("Invalid builder settings.");
    }
}

/// <summary>One imported document of a dataset batch.</summary>
public sealed class DatasetRow
{
    public string Id { get; set; } = "";
    public string TextPath { get; set; } = "";
    public string TextHash { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string Label { get; set; } = "";
    public string Role { get; set; } = "";
    public string? Source { get; set; }
    public string? GroupId { get; set; }
    public string? WorkProcessKey { get; set; }
    /// <summary>
    /// Maps page number to the character count of that page; the counts together cover the whole
    /// text.
    /// </summary>
    public Dictionary<int, int>? PageLengths { get; set; }
    public string? ExtractionProfile { get; set; }

    /// <summary>Splits the text by the page lengths in page order; without them the whole text is page 1.</summary>
    public Dictionary<int, string> ReadPages(string text)
    {
        if (PageLengths is null) return new() { [1] = text };
        // A page split has to cover the text exactly, so any gap or overlap is refused instead of
        // producing shifted pages.
        if (PageLengths.Values.Sum() != text.Length) throw new InvalidDataException("Page lengths do not match the document text.");
        var pages = new Dictionary<int, string>(); var start = 0;
        // Pages are cut by ascending key, not insertion order: lengths {2:3, 1:5} on an
        // 8-character text give page 1 = characters 0 to 4 and page 2 = characters 5 to 7.
        foreach (var (page, length) in PageLengths.OrderBy(p => p.Key)) { pages[page] = text.Substring(start, length); start += length; }
        return pages;
    }
}

/// <summary>manifest.json of a dataset batch folder.</summary>
public sealed class DatasetBatch
{
    public int Schema { get; set; } = 1;
    public string Id { get; set; } = "";
    public string TextProfile { get; set; } = "";
    public string? ExtractionProfile { get; set; }
    public string CatalogHash { get; set; } = "";
    public List<DatasetRow> Rows { get; set; } = [];
    public Dictionary<string, string> LabelFolders { get; set; } = [];
}

public sealed record DatasetSnapshot(string DatasetId, IReadOnlyList<DatasetRow> Rows);

public sealed record ImportDocument(string Text, string Label, string? Source = null, string? GroupId = null, string? WorkProcessKey = null, IReadOnlyDictionary<int, string>? Pages = null);

public sealed record ImportResult(int Imported, int Duplicates, string? BatchId);
