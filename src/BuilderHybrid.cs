/*
 * Sets up and checks training of a hybrid model that adds catalog matching evidence, and optional
 * additional signals, to an SVM. Recipe builds an identity string for the training settings by
 * chaining hashes. Prepare copies the matching catalog and any signals into an iteration folder,
 * matches every dataset row and writes the evidence JSON. BuilderRefit recovers the source
 * version's original training rows and checks that a refreshed manifest kept its SVM and cleared
 * acceptance. BuilderState holds the builder's mutable version and dataset pointers.
 */
using System.Text;
using System.Text.Json;
using CESelectionListModel;

namespace CESelectionListBuilder;

/// <summary>
/// Paths returned by Prepare; AdditionalSignalsPath is null when no signals are used, and
/// ParityPath is only combined here, not written.
/// </summary>
internal sealed record HybridInput(string MatchingCatalogPath, string EvidencePath, string ParityPath, string? AdditionalSignalsPath);

internal static class BuilderHybrid
{
    public const string GroupingAlgorithm = "training-word3-5-tfidf-complete-link-v1";

    /// <summary>
    /// A relative catalog path is resolved against root, and GetFullPath normalizes both cases.
    /// </summary>
    public static string CatalogPath(string root, BuilderSettings settings) =>
        Path.IsPathRooted(settings.MatchingCatalogPath) ? Path.GetFullPath(settings.MatchingCatalogPath) : Path.GetFullPath(Path.Combine(root, settings.MatchingCatalogPath));

    /// <summary>
    /// Each enabled option hashes the previous stage plus a tag, so any change to any stage gives a
    /// new recipe. For example, regularization 1 gives "svm-v1" and 0.5 gives "svm-v1:0.5". When
    /// TrainHybrid is false, signals and grouping are skipped even if set, and only
    /// ImportTextProfile can still wrap the plain string.
    /// </summary>
    public static string Recipe(string root, BuilderSettings settings)
    {
        var regularization = settings.Regularization == 1d
            ? "svm-v1"
            : "svm-v1:" + settings.Regularization.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        // The catalog's byte hash is folded in, so editing the catalog file changes the recipe;
        // the file must exist when TrainHybrid is set.
        var scoring = !settings.TrainHybrid ? regularization : ModelJson.Hash(regularization + "\ncatalog-svm-top8-logistic-v1\nbrateria-catalog-content-v1\n" +
            ModelJson.Hash(File.ReadAllBytes(CatalogPath(root, settings))));
        if (settings.TrainHybrid && settings.UseAdditionalSignals)
            scoring = ModelJson.Hash(scoring + "\nlocal-nfkc-signals-v1\n" + ModelJson.Hash(BuilderSignals.Read(root, settings)));
        var grouped = settings.TrainHybrid && settings.AutomaticTrainingGroups ? ModelJson.Hash(scoring + "\n" + GroupingAlgorithm + "\n" +
            settings.GroupingSimilarity.ToString("R", System.Globalization.CultureInfo.InvariantCulture)) : scoring;
        return settings.ImportTextProfile is null ? grouped : ModelJson.Hash(grouped + "\n" + settings.ImportTextProfile);
    }

    public static HybridInput Prepare(string root, BuilderSettings settings, DatasetSnapshot snapshot, string? source, string iteration, Action<string>? progress, CancellationToken ct)
    {
        // A non-null source reuses the catalog stored in an existing model folder instead of the
        // configured one.
        var input = source is null ? CatalogPath(root, settings) : Path.Combine(source, "matching-catalog.json");
        if (!File.Exists(input)) throw new InvalidDataException("Select a matching catalog with enriched process signals in SelectionListBuilder before training a hybrid model.");
        var catalogBytes = File.ReadAllBytes(input);
        var matcher = new ModelCatalogMatcher(catalogBytes);
        // With a source folder, signals are loaded only when its manifest schema is 4; otherwise
        // only when UseAdditionalSignals is set.
        var signalBytes = source is null ? settings.UseAdditionalSignals ? BuilderSignals.Read(root, settings) : null : ModelJson.Read<ModelManifest>(Path.Combine(source, "manifest.json")).Schema == 4 ? File.ReadAllBytes(Path.Combine(source, "additional-signals.json")) : null;
        var signals = signalBytes is null ? null : new AdditionalSignals(signalBytes, catalogBytes);
        // Attaches signal matches to the catalog evidence for the same pages; AdditionalSignals is
        // null when there are no signals.
        CatalogEvidence Evidence(IReadOnlyDictionary<int, string> pages) => matcher.Match(pages) with { AdditionalSignals = signals?.Match(pages) };
        using (var catalogDocument = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(root, "catalog.json"))))
        {
            // Property names are matched case-insensitively, and First throws if "processes" or
            // "processKey" is absent.
            var processes = catalogDocument.RootElement.EnumerateObject().First(p => p.Name.Equals("processes", StringComparison.OrdinalIgnoreCase)).Value;
            // SetEquals ignores order and duplicates, so only the distinct keys of both catalogs
            // must agree.
            if (!processes.EnumerateArray().Select(p => p.EnumerateObject().First(v => v.Name.Equals("processKey", StringComparison.OrdinalIgnoreCase)).Value.GetString()!).ToHashSet(StringComparer.Ordinal).SetEquals(matcher.Labels))
                throw new InvalidDataException("The matching catalog must contain exactly the same ProcessKeys as the model root catalog.");
        }
        var matching = Path.Combine(iteration, "matching-catalog.json");
        var evidence = Path.Combine(iteration, "catalog-evidence.json");
        // These copies are written before row matching, so a cancellation or a text hash mismatch
        // later leaves them in the iteration folder.
        File.WriteAllBytes(matching, catalogBytes);
        var signalPath = signals is null ? null : Path.Combine(iteration, "additional-signals.json");
        if (signalPath is not null) File.WriteAllBytes(signalPath, signalBytes!);
        const int schema = 1;
        var examples = new List<object>();
        var samples = new List<object>();
        // Fixed diagnostic texts, including empty and whitespace-only input, are matched as page 1
        // and placed first in samples.
        foreach (var text in new[] { "", "   ", "Subsidie aanvraag gemeente besluit bezwaar", "factuur betaling bedrag", "ÉÉN café İstanbul ΟΣ ΟΣΑ á 𐐀𐐨", "a b! x\tlang\nwoord", "herhaling herhaling herhaling" })
        {
            var diagnosticPages = new Dictionary<int, string> { [1] = text };
            samples.Add(new { text, pages = diagnosticPages, evidence = Evidence(diagnosticPages) });
        }
        var count = 0;
        foreach (var row in snapshot.Rows)
        {
            ct.ThrowIfCancellationRequested();
            var text = Encoding.UTF8.GetString(File.ReadAllBytes(row.TextPath));
            // Rehashing the stored text rejects rows whose file changed after import.
            if (ModelJson.Hash(text) != row.TextHash) throw new InvalidDataException("Dataset text changed after import.");
            var rowPages = row.ReadPages(text);
            var rowEvidence = Evidence(rowPages);
            examples.Add(new { exampleId = row.Id, textHash = row.TextHash, evidence = rowEvidence });
            // Only the first 16 rows are kept as samples, so samples holds at most 7 + 16 = 23
            // entries.
            if (count < 16) samples.Add(new { text, pages = rowPages, evidence = rowEvidence });
            // Progress is reported every 50 rows: with 120 rows it reports 50/120 and 100/120, but
            // not 120/120.
            if (++count % 50 == 0) progress?.Invoke("Catalog matching: " + count + "/" + snapshot.Rows.Count);
        }
        ct.ThrowIfCancellationRequested();
        ModelJson.Write(evidence, new { schema, textNormalization = "brateria-catalog-content-v1", catalogHash = matcher.CatalogHash, additionalSignalConfigurationHash = signals?.ConfigurationHash, additionalSignalMode = signals?.Mode, examples, samples });
        if (signals is { })
        {
            // The anonymous example objects are serialized back to JSON so their evidence can be
            // read; the lookups expect the names evidence, additionalSignals, hits and ruleRef in
            // that output.
            var rowSignals = examples.Select(row => JsonSerializer.SerializeToElement(row, ModelJson.Options))
                .Select(row => row.GetProperty("evidence").GetProperty("additionalSignals")).ToArray();
            // activeRules counts, for each rule, the rows with at least one hit on it, so a rule
            // hit twice in one row counts once.
            ModelJson.Write(Path.Combine(iteration, "additional-signals-summary.json"), new
            {
                source = "local-nfkc-signals-v1",
                signalConfigurationHash = signals.ConfigurationHash,
                mode = signals.Mode,
                ruleCount = signals.RuleCount,
                rowCount = rowSignals.Length,
                matchedRows = rowSignals.Count(row => row.GetProperty("hits").GetArrayLength() > 0),
                activeRules = rowSignals.SelectMany(row => row.GetProperty("hits").EnumerateArray()).GroupBy(h => h.GetProperty("ruleRef").GetString()).Select(g => new { ruleRef = g.Key, rows = rowSignals.Count(row => row.GetProperty("hits").EnumerateArray().Any(h => h.GetProperty("ruleRef").GetString() == g.Key)) })
            });
            // Substring(0, 12) needs a configuration hash of at least 12 characters.
            progress?.Invoke($"Additional signals: {signals.RuleCount} rules, mode {signals.Mode}; snapshot {signals.ConfigurationHash.Substring(0, 12)}.");
        }
        return new(matching, evidence, Path.Combine(iteration, "hybrid-parity.json"), signalPath);
    }
}

internal static class BuilderRefit
{
    /// <summary>
    /// These files must keep the same manifest entries across a hybrid refresh, as checked in
    /// Verify.
    /// </summary>
    public static readonly string[] PreservedFiles = ["model.onnx", "tfidf.json", "weights.npz", "catalog.json"];

    /// <summary>
    /// Rebuilds the source version's training snapshot from the currently available rows matched by
    /// text hash.
    /// </summary>
    public static DatasetSnapshot OriginalTraining(DatasetSnapshot available, ModelSnapshot source, string textProfile)
    {
        if (source.Manifest.TextProfile != textProfile) throw new InvalidDataException("The selected version uses a different text extraction profile. Run a full training.");
        var hashes = source.Manifest.TrainingHashes.ToHashSet(StringComparer.Ordinal);
        var rows = available.Rows.Where(row => hashes.Contains(row.TextHash)).ToList();
        // Fails when any training hash is missing or matched by more than one row, when fewer than
        // 4 rows remain, or when the rebuilt identity differs; for example, 10 hashes matching 9
        // rows throws.
        if (hashes.Count == 0 || rows.Count != hashes.Count || rows.Count < 4 || DatasetStore.SnapshotIdentity(rows) != source.Manifest.TrainingDatasetId)
            throw new InvalidDataException("The original training snapshot is unavailable or its labels, groups or pages changed. Restore the original imports or run a full training.");
        if (!double.IsFinite(source.Manifest.Regularization) || source.Manifest.Regularization <= 0d) throw new InvalidDataException("Invalid source SVM training settings.");
        return new(source.Manifest.TrainingDatasetId, rows);
    }

    /// <summary>
    /// Opens the refreshed folder and requires a new ModelId, identity fields copied from the
    /// source, and a reset acceptance policy.
    /// </summary>
    public static void Verify(string folder, ModelManifest source, string sourceManifestHash)
    {
        using var model = new ModelSnapshot(folder);
        var manifest = model.Manifest;
        var svmSchema = manifest.Schema is 3 or 4;
        // The expected SvmModelId is the source's SvmModelId for schema 3 or 4 sources, and
        // otherwise the source's own ModelId.
        if (!svmSchema || manifest.ModelId == source.ModelId || manifest.SourceVersionId != source.VersionId ||
            manifest.SourceManifestSha256 != sourceManifestHash || manifest.SvmModelId != (source.Schema is 3 or 4 ? source.SvmModelId : source.ModelId) ||
            manifest.TrainingDatasetId != source.TrainingDatasetId || !manifest.TrainingHashes.SequenceEqual(source.TrainingHashes) ||
            manifest.Regularization != source.Regularization || manifest.TextProfile != source.TextProfile ||
            PreservedFiles.Any(name => manifest.Files[name] != source.Files[name]) ||
            model.Acceptance.Calibrated || model.Acceptance.Certified || model.Acceptance.MinimumScore is not null || model.Acceptance.MinimumMargin is not null ||
            manifest.CalibrationDatasetId != null || manifest.TestDatasetId != null)
            throw new InvalidDataException("Hybrid refresh did not preserve the selected SVM or reset its acceptance policy. Nothing was published.");
    }
}

/// <summary>
/// Mutable builder state; both proposals-only flags default to true.
/// </summary>
public sealed class BuilderState
{
    public string? LastTrainingDatasetId { get; set; }
    public string? LastAutomaticAttemptDatasetId { get; set; }
    public string? LastTrainingRecipeId { get; set; }
    public string? LastAutomaticAttemptRecipeId { get; set; }
    public string? LastVersion { get; set; }
    public string? ActiveVersion { get; set; }
    public string? PreviousActiveVersion { get; set; }
    public List<string> AppliedTrainingHashes { get; set; } = [];
    public bool ActiveProposalsOnly { get; set; } = true;
    public bool PreviousProposalsOnly { get; set; } = true;
}
