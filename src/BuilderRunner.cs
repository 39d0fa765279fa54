/*
 * Runs builder operations against a dataset root and publishes their results as model versions.
 * RunAsync snapshots imported documents, writes a JSON request, and runs a bundled Python worker.
 * It then recomputes the worker's numbers in C# before moving the new model into an immutable
 * version folder. Activation copies a version into a staging folder and sets its acceptance flag.
 * It swaps that copy into models/active under a publication.json journal, so RecoverPublication
 * can undo an interrupted swap. RunAsync, Activate, Rollback and the rules update each take the
 * ".operation" lock and call RecoverPublication before reading models/state.json.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CESelectionListModel;

namespace CESelectionListBuilder;

public sealed class BuilderRunner
{
    private readonly string pythonFolder;
    /// <summary>
    /// The folder is resolved to a full path once, so the interpreter path and working directory
    /// used later do not depend on the process's current directory at that time.
    /// </summary>
    public BuilderRunner(string pythonFolder) => this.pythonFolder = Path.GetFullPath(pythonFolder);
    /// <summary>
    /// Handlers are called synchronously, and the event is also handed to BuilderHybrid.Prepare,
    /// which runs on a thread-pool thread, so a handler may run off the caller's thread.
    /// </summary>
    public event Action<string>? Progress;
    /// <summary>
    /// A missing state file yields a fresh default state; callers change the returned object and
    /// write it back whole with AtomicWrite.
    /// </summary>
    public static BuilderState ReadState(string root) =>
        File.Exists(StatePath(root)) ? ModelJson.Read<BuilderState>(StatePath(root)) : new();
    private static string StatePath(string root) => Path.Combine(root, "models", "state.json");
    /// <summary>
    /// Returns the new version id, or an empty string when an automatic run finds this dataset and
    /// recipe already attempted or trained.
    /// </summary>
    public async Task<string> RunAsync(string root, string command, string? sourceVersion = null,
        CancellationToken ct = default, bool automatic = false)
    {
        root = BuilderPaths.RequiredRoot(root);
        using var operation = BuilderPaths.Lock(root, ".operation");
        // Recovery runs under the lock and before settings or state are read, so an activation cut
        // short earlier is rolled back before this operation sees the state file.
        RecoverPublication(root);
        var settings = DatasetStore.LoadSettings(root);
        // The import profile wins over the general one; when a source version is used, its
        // manifest's profile replaces this value further down.
        var textProfile = settings.ImportTextProfile ?? settings.TextProfile;
        var refit = command == "refit-hybrid";
        if (automatic && command != "train") throw new ArgumentException(
            "Automatic operations must use full training.");
        // Reads as train, or refit with hybrid training enabled; every other command gets an empty
        // recipe, which is only compared or stored on those two paths.
        var expectedRecipe = command is "train" ||
            refit && settings.TrainHybrid ? BuilderHybrid.Recipe(root, settings) : "";
        // Refit reads the training split like train and group; an unknown command throws here,
        // before any folder or state is written.
        var split = command switch { "train" or "group" or "refit-hybrid" => "training",
            "calibrate" => "calibration", "test" => "test",
            _ => throw new ArgumentException("Unknown operation.") };
        var snapshot = DatasetStore.Snapshot(root, split);
        // Kept before a refit replaces the snapshot with its filtered rows, so the state update
        // can tell whether the refit still covered the whole imported dataset.
        var importedDatasetId = snapshot.DatasetId;
        if (snapshot.Rows.Count == 0) throw new InvalidOperationException($"No {split} documents have been imported.");
        // Only full training enforces the minimum document and distinct-label counts; the other
        // commands need just one row in their split.
        if (command == "train" && (snapshot.Rows.Count < settings.MinimumTrainingDocuments ||
            snapshot.Rows.Select(r => r.Label).Distinct().Count() < settings.MinimumLabels))
            throw new InvalidOperationException("Insufficient training documents or process labels.");
        if (automatic)
        {
            var state = ReadState(root);
            // The same dataset and recipe are skipped if they were either attempted automatically
            // or already trained. The attempt is recorded before training starts, so a failing
            // dataset is not retried on every automatic cycle. State written before
            // recipes were tracked has no recipe id and counts as "svm-v1".
            if (state.LastAutomaticAttemptDatasetId == snapshot.DatasetId &&
                (state.LastAutomaticAttemptRecipeId ?? "svm-v1") == expectedRecipe ||
                state.LastTrainingDatasetId == snapshot.DatasetId &&
                (state.LastTrainingRecipeId ?? "svm-v1") == expectedRecipe) return "";
            state.LastAutomaticAttemptDatasetId = snapshot.DatasetId;
            state.LastAutomaticAttemptRecipeId = expectedRecipe;
            BuilderPaths.AtomicWrite(StatePath(root), state);
        }
        // Train and group start from nothing; every other command must name a source version, and
        // a null one throws while this argument is evaluated.
        var source = command is "train" or "group" ? null : BuilderPaths.Version(root,
            sourceVersion ?? throw new ArgumentException("Select a source version."));
        var hybridEligible = command == "train" && settings.TrainHybrid;
        ModelManifest? sourceManifest = null; string? sourceHash = null;
        if (source is not null)
        {
            // The snapshot is disposed at the end of this block, so only the manifest, its hash
            // and the text profile are carried out of it.
            using var sourceSnapshot = new ModelSnapshot(source);
            sourceManifest = sourceSnapshot.Manifest; sourceHash = sourceSnapshot.ManifestHash;
            textProfile = sourceManifest.TextProfile;
            // Calibration and test rows must have been extracted with the source model's profile;
            // refit is exempt because OriginalTraining rebuilds its rows with that profile.
            if ((command is "calibrate" or "test") &&
                snapshot.Rows.Any(row => row.ExtractionProfile != textProfile))
                throw new InvalidDataException(
                    "Evaluation documents use a different text extraction setup than the selected model. " +
                    "Re-export calibration/test documents with the model's settings, or fully train a version for the current setup. " +
                    "Imported documents and existing models have been preserved.");
            // Once a source exists, hybrid preparation follows the source rather than settings, so
            // calibrating or testing a hybrid version also prepares hybrid inputs.
            hybridEligible = refit || sourceSnapshot.Hybrid is not null;
            if (refit)
            {
                var before = snapshot.Rows.Count;
                snapshot = BuilderRefit.OriginalTraining(snapshot, sourceSnapshot, textProfile);
                Progress?.Invoke($"Reusing SVM from {sourceManifest.VersionId}; {snapshot.Rows.Count} original training documents; " +
                    $"{before - snapshot.Rows.Count} newer documents excluded. Temporary fold models use source C={sourceManifest.Regularization}.");
            }
        }
        // A UTC timestamp down to milliseconds makes ids sort by creation time as strings; the
        // eight GUID characters keep ids apart when two start in the same millisecond.
        var version = $"{DateTime.UtcNow:yyyyMMddTHHmmssfff}-{Guid.NewGuid().ToString("N")[..8]}";
        var iteration = Path.Combine(root, "data", "iterations", version); Directory.CreateDirectory(iteration);
        bool filteredKnownTestDocuments = false;
        // A row is dropped if its fingerprint was used by an earlier test. A grouped row is kept
        // only if its group is new, and only the first row of that group counts, because Add
        // returns false after that. For rows A and B in group g1 plus ungrouped C, with nothing
        // used, A and C are kept.
        if (command == "test")
        {
            var usedPath = Path.Combine(root, "models", "used-test-documents.json");
            var used = File.Exists(usedPath) ? ModelJson.Read<UsedTestData>(usedPath) : new UsedTestData();
            var seenGroups = new HashSet<string>(used.Groups, StringComparer.Ordinal);
            var unused = snapshot.Rows.Where(r => !used.Fingerprints.Contains(r.Fingerprint) &&
                (string.IsNullOrWhiteSpace(r.GroupId) || seenGroups.Add(r.GroupId))).ToList();
            // If every row was already used, the full snapshot is tested again and the filtered
            // flag stays false.
            if (unused.Count > 0)
            {
                snapshot = new(DatasetStore.SnapshotIdentity(unused), unused);
                filteredKnownTestDocuments = true;
                used.Fingerprints.UnionWith(unused.Select(r => r.Fingerprint));
                used.Groups.UnionWith(unused.Where(r => !string.IsNullOrWhiteSpace(r.GroupId)).Select(r => r.GroupId));
                // The used list is saved before the worker runs, so these documents count as used
                // even if this test fails later.
                BuilderPaths.AtomicWrite(usedPath, used);
            }
        }
        var output = Path.Combine(iteration, "model"); var report = Path.Combine(iteration, "report.json");
        var parityPath = Path.Combine(iteration, "parity.json"); var requestPath = Path.Combine(iteration, "request.json");
        // Failures before the try block below leave no status file, while this running status is
        // always replaced by completed, failed or cancelled once the try is entered.
        BuilderPaths.AtomicWrite(Path.Combine(iteration, "status.json"), new { state = "running", operation = command, versionId = version, startedUtc = DateTime.UtcNow });
        // The linked token fires on the caller's cancellation or after MaximumOperationSeconds;
        // the same token bounds hybrid preparation, the worker and the hierarchy evaluation.
        using var maximumTime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        maximumTime.CancelAfter(TimeSpan.FromSeconds(settings.MaximumOperationSeconds));
        try
        {
            Progress?.Invoke($"{command}: {snapshot.Rows.Count} documents, version {version}");
            // A refit passes no source, so its hybrid parts are prepared fresh from the filtered
            // rows; calibrate and test on a hybrid version pass the source.
            var hybrid = hybridEligible
                ? await Task.Run(() => BuilderHybrid.Prepare(root, settings, snapshot,
                    refit ? null : source, iteration, Progress, maximumTime.Token), maximumTime.Token)
                : null;
            // The request file is the worker's only input; output, report and parityPath name
            // where the worker writes the results that are checked below.
            ModelJson.Write(requestPath, new
            {
                operation = command,
                versionId = version,
                output,
                report,
                parityPath,
                rows = snapshot.Rows,
                datasetId = snapshot.DatasetId,
                textProfile,
                sourceModel = source,
                catalog = Path.Combine(root, "catalog.json"),
                regularization = refit ? sourceManifest!.Regularization : settings.Regularization,
                sourceManifestHash = sourceHash,
                maximumErrorRate = settings.MaximumErrorRate,
                confidenceLevel = settings.ConfidenceLevel,
                filteredKnownTestDocuments,
                generateGrouping = (command == "train" || refit) && hybridEligible &&
                    settings.AutomaticTrainingGroups,
                groupingSimilarity = settings.GroupingSimilarity,
                trainHybrid = hybridEligible,
                matchingCatalogPath = hybrid?.MatchingCatalogPath,
                evidencePath = hybrid?.EvidencePath,
                parityHybridPath = hybrid?.ParityPath,
                additionalSignalsPath = hybrid?.AdditionalSignalsPath
            });
            var start = new ProcessStartInfo(Path.Combine(pythonFolder, "runtime", "python.exe"))
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = pythonFolder };
            // Python's -I flag runs in isolated mode, ignoring PYTHON* variables and the user site
            // directory, and -B stops it writing bytecode files.
            foreach (var item in new[] { "-I", "-B", Path.Combine(pythonFolder, "worker.py"), "--request", requestPath }) start.ArgumentList.Add(item);
            start.Environment["PYTHONNOUSERSITE"] = "1";
            // Caps OpenMP-based libraries in the worker at four threads.
            start.Environment["OMP_NUM_THREADS"] = "4";
            using var process = Process.Start(start) ?? throw new InvalidOperationException("Could not start the bundled Python worker.");
            // Both pipes are drained while the worker runs; waiting for exit first could stall a
            // worker blocked on a full output buffer.
            var outputTask = process.StandardOutput.ReadToEndAsync(); var errorTask = process.StandardError.ReadToEndAsync();
            // On cancellation or timeout the whole process tree is killed and awaited without a
            // token before rethrowing, so the worker has exited before the catch below records the
            // status.
            try { await process.WaitForExitAsync(maximumTime.Token); }
            catch (Exception)
            {
                if (!process.HasExited) process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync(CancellationToken.None);
                throw;
            }
            string outputText = await outputTask; var errorText = await errorTask;
            File.WriteAllText(Path.Combine(iteration, "worker-output.jsonl"), outputText);
            File.WriteAllText(Path.Combine(iteration, "worker-errors.txt"), errorText);
            // The message carries standard output, while standard error is only kept in
            // worker-errors.txt.
            if (process.ExitCode != 0) throw new InvalidOperationException("Python worker failed: " + outputText.Trim());
            // A timeout that fired after the worker exited still fails the run, instead of
            // publishing a model built past the time limit.
            maximumTime.Token.ThrowIfCancellationRequested();
            // Group analysis ends here: its output stays inside the iteration folder, no version
            // folder is created, and state is left unchanged.
            if (command == "group")
            {
                BuilderPaths.AtomicWrite(Path.Combine(iteration, "status.json"), new { state = "completed", operation = command, versionId = version, completedUtc = DateTime.UtcNow });
                Progress?.Invoke("Training group analysis completed. No model or imported document was changed.");
                return version;
            }
            // Uses the same condition as generateGrouping in the request, so a grouping report is
            // demanded exactly when the worker was asked for one.
            if ((command == "train" || refit) && hybridEligible && settings.AutomaticTrainingGroups)
                VerifyAutomaticGrouping(output, Path.Combine(iteration, "grouping.json"), snapshot,
                    settings.GroupingSimilarity);
            if (refit) BuilderRefit.Verify(output, sourceManifest!, sourceHash!);
            // The trained version must record the hash of the exact additional-signals file
            // prepared for it; a missing or different hash stops publication.
            if (hybrid?.AdditionalSignalsPath is not null)
            {
                using var materialized = new ModelSnapshot(output);
                if (materialized.Hybrid?.Signals?.ConfigurationHash != ModelJson.Hash(
                    File.ReadAllBytes(hybrid.AdditionalSignalsPath)))
                    throw new InvalidDataException("Additional signals are missing or changed in the trained version. Update Builder and Python together.");
            }
            // All parity checks run while the model is still inside the iteration folder, so a
            // model that fails them never becomes a version.
            VerifyParity(output, parityPath);
            if (hybrid is not null) VerifyHybridParity(output, hybrid.ParityPath);
            if (command == "test") HierarchyEvaluation.Append(output, snapshot, report, maximumTime.Token);
            var destination = BuilderPaths.Version(root, version);
            BuilderPaths.MoveDirectory(output, destination);
            // State is read again here because an automatic run already wrote its attempt fields
            // earlier in this call.
            var updated = ReadState(root); updated.LastVersion = version;
            // Reads as train, or a refit with hybrid training whose rows kept the imported dataset
            // id and whose C and text profile match current settings. Only those cases mark the
            // current dataset and recipe as trained.
            if (command == "train" || refit && settings.TrainHybrid && importedDatasetId == snapshot.DatasetId &&
                settings.Regularization == sourceManifest!.Regularization && textProfile ==
                (settings.ImportTextProfile ?? settings.TextProfile))
            {
                updated.LastTrainingDatasetId = snapshot.DatasetId;
                updated.LastTrainingRecipeId = expectedRecipe;
                // RunAutomaticAsync counts rows missing from this fingerprint list to decide
                // whether enough new documents have arrived.
                updated.AppliedTrainingHashes = snapshot.Rows.Select(r => r.Fingerprint).ToList();
            }
            BuilderPaths.AtomicWrite(StatePath(root), updated);
            BuilderPaths.AtomicWrite(Path.Combine(iteration, "status.json"), new { state = "completed", operation = command, versionId = version, completedUtc = DateTime.UtcNow, parity = "passed" });
            Progress?.Invoke($"Completed {version}; Python/C# parity passed.");
            // ActivateCore is called directly because this method already holds the operation
            // lock; the new version must carry a certificate to be activated for full acceptance.
            if (settings.AutomaticActivation)
            {
                using var createdSnapshot = new ModelSnapshot(destination);
                if (createdSnapshot.Acceptance.Certified)
                    ActivateCore(root, version, proposalsOnly: false);
            }
            return version;
        }
        catch (Exception error)
        {
            // Timeouts from the linked token surface as OperationCanceledException too, so they
            // are recorded as cancelled rather than failed.
            BuilderPaths.AtomicWrite(Path.Combine(iteration, "status.json"), new { state = error is OperationCanceledException ? "cancelled" : "failed", operation = command, versionId = version, error = error.Message, finishedUtc = DateTime.UtcNow });
            throw;
        }
    }
    /// <summary>
    /// Persisted in models/used-test-documents.json; this class only adds fingerprints and groups
    /// and never removes them.
    /// </summary>
    private sealed class UsedTestData
    {
        public HashSet<string> Fingerprints { get; set; } = new();
        public HashSet<string> Groups { get; set; } = new();
    }
    /// <summary>
    /// A cheap pre-check without the lock, using the same skip rules as RunAsync plus the minimum
    /// counts. The new-document threshold applies only when the recipe is unchanged. For example,
    /// with MinimumNewDocuments 5 and three rows missing from AppliedTrainingHashes, nothing runs;
    /// a changed recipe retrains regardless.
    /// </summary>
    public async Task RunAutomaticAsync(string root, CancellationToken ct)
    {
        var settings = DatasetStore.LoadSettings(root);
        if (!settings.AutomaticTraining) return;
        var snapshot = DatasetStore.Snapshot(root, "training"); var state = ReadState(root);
        var recipeId = BuilderHybrid.Recipe(root, settings);
        bool alreadyApplied = recipeId == (state.LastTrainingRecipeId ?? "svm-v1");
        if (alreadyApplied && snapshot.DatasetId == state.LastTrainingDatasetId ||
            snapshot.DatasetId == state.LastAutomaticAttemptDatasetId &&
                recipeId == (state.LastAutomaticAttemptRecipeId ?? "svm-v1") ||
            snapshot.Rows.Count < settings.MinimumTrainingDocuments ||
            snapshot.Rows.Select(r => r.Label).Distinct().Count() < settings.MinimumLabels ||
            alreadyApplied && snapshot.Rows.Count(r => !state.AppliedTrainingHashes.Contains(r.Fingerprint)) <
                settings.MinimumNewDocuments) return;
        // RunAsync repeats the skip check under the lock and may still return an empty string.
        var version = await RunAsync(root, "train", null, ct, automatic: true);
        if (string.IsNullOrEmpty(version)) return;
        // Automatic runs chain calibrate and then test on the new version, and only when those
        // splits have documents. A skipped training run returns an empty string and ends the chain.
        if (settings.AutomaticActivation && DatasetStore.Snapshot(root, "calibration").Rows.Count > 0)
        {
            // The test runs on the version produced by calibration, not on the freshly trained
            // one.
            version = await RunAsync(root, "calibrate", version, ct);
            if (DatasetStore.Snapshot(root, "test").Rows.Count > 0) await RunAsync(root, "test", version, ct);
        }
    }
    /// <summary>
    /// Checks that the worker's grouping report belongs to this snapshot. The report and the
    /// model's hybrid.json must agree on algorithm and analysis id, and the stored report hash must
    /// equal the hash of the exact report bytes. Dataset id and similarity must also match, with
    /// the double compared exactly.
    /// </summary>
    public static void VerifyAutomaticGrouping(string modelFolder, string reportPath,
        DatasetSnapshot snapshot, double similarity)
    {
        if (!File.Exists(reportPath)) throw new InvalidDataException("Automatic grouping report is missing. Update the builder and its Python folder together.");
        var bytes = File.ReadAllBytes(reportPath);
        using var report = JsonDocument.Parse(bytes);
        using var hybrid = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(modelFolder, "hybrid.json")));
        var root = report.RootElement;
        if (!hybrid.RootElement.TryGetProperty(
            "trainingGrouping", out var grouping) ||
            root.GetProperty("algorithm").GetString() != BuilderHybrid.GroupingAlgorithm ||
            grouping.GetProperty("algorithm").GetString() != BuilderHybrid.GroupingAlgorithm ||
            root.GetProperty("datasetId").GetString() != snapshot.DatasetId ||
            root.GetProperty("similarity").GetDouble() != similarity ||
            grouping.GetProperty("analysisId").GetString() != root.GetProperty("analysisId").GetString() ||
            grouping.GetProperty("reportHash").GetString() != ModelJson.Hash(bytes))
            throw new InvalidDataException("Automatic grouping provenance does not match this training snapshot.");
        // ToDictionary throws on a repeated document id; the count check that follows rejects
        // assignments for documents not in the snapshot.
        var assignments = root.GetProperty("assignments").EnumerateArray().ToDictionary(row => row.GetProperty("id").GetString()!);
        // Each row needs an assignment with the same text hash and declared group; a row with a
        // declared group must also keep it as its assigned group, while ungrouped rows may be
        // assigned any group.
        if (assignments.Count != snapshot.Rows.Count || snapshot.Rows.Any(row =>
            !assignments.TryGetValue(row.Id, out var item) || item.GetProperty("textHash").GetString() != row.TextHash ||
            item.GetProperty("declaredGroupId").GetString() != row.GroupId ||
            !string.IsNullOrEmpty(row.GroupId) && item.GetProperty("groupId").GetString() != row.GroupId))
            throw new InvalidDataException("Automatic grouping document assignments do not match the imported training data.");
    }
    /// <summary>
    /// Replays each Python sample in C#: features from the text, then class scores, then the three
    /// best labels, and throws on the first difference. An empty sample list is refused so the
    /// check cannot pass with nothing compared.
    /// </summary>
    public static void VerifyParity(string folder, string parityPath)
    {
        using var model = new ModelSnapshot(folder);
        using var document = JsonDocument.Parse(File.ReadAllBytes(parityPath));
        if (document.RootElement.GetArrayLength() == 0) throw new InvalidDataException("EMPTY_PARITY_TEST");
        void Compare(double[] actual, JsonElement expected)
        {
            var values = expected.EnumerateArray().Select(x => x.GetDouble()).ToArray();
            // The tolerance is relative above 1 and absolute below it: an expected 2000 allows a
            // difference of 2e-7, an expected 0.5 allows 1e-10, and any non-finite C# value fails.
            if (values.Length != actual.Length || values.Where((v, i) =>
                !double.IsFinite(actual[i]) || Math.Abs(v - actual[i]) > 1e-10 * Math.Max(1, Math.Abs(v))).Any())
                throw new InvalidDataException("PYTHON_CSHARP_NUMERIC_MISMATCH");
        }
        foreach (var item in document.RootElement.EnumerateArray())
        {
            var features = model.Features.Transform(item.GetProperty("text").GetString()!);
            Compare(features, item.GetProperty("features"));
            var scores = model.Scores(features);
            Compare(scores, item.GetProperty("scores"));
            // Equal scores are ordered by class index, so the ranking is deterministic and can be
            // compared exactly with Python's list.
            var top3 = Enumerable.Range(0, scores.Length).OrderByDescending(i => scores[i])
                .ThenBy(i => i).Take(3).Select(i => model.Features.Classes[i]);
            if (!top3.SequenceEqual(item.GetProperty("top3").EnumerateArray().Select(x => x.GetString()!)))
                throw new InvalidDataException("PYTHON_CSHARP_LABEL_MISMATCH");
        }
    }
    /// <summary>
    /// Replays the hybrid ranking of each sample from its page texts. The joined text, the labels
    /// and the top three must match exactly, and scores and each candidate's feature vector must
    /// match within the same tolerance as VerifyParity.
    /// </summary>
    public static void VerifyHybridParity(string folder, string parityPath)
    {
        using var model = new ModelSnapshot(folder);
        if (model.Hybrid is null) throw new InvalidDataException("HYBRID_MODEL_REQUIRED");
        using var document = JsonDocument.Parse(File.ReadAllBytes(parityPath));
        if (document.RootElement.GetArrayLength() == 0) throw new InvalidDataException("EMPTY_HYBRID_PARITY_TEST");
        void Compare(double[] actual, JsonElement expected)
        {
            var values = expected.EnumerateArray().Select(x => x.GetDouble()).ToArray();
            if (values.Length != actual.Length || values.Where((v, i) =>
                !double.IsFinite(actual[i]) || Math.Abs(v - actual[i]) >
                    1e-10 * Math.Max(1, Math.Abs(v))).Any()) throw new InvalidDataException("HYBRID_PARITY_NUMERIC_MISMATCH");
        }
        foreach (var item in document.RootElement.EnumerateArray())
        {
            // Page keys are page numbers stored as JSON property names, parsed with the invariant
            // culture so parsing does not depend on the machine's locale.
            var pages = item.GetProperty("pages").EnumerateObject().ToDictionary(
                p => int.Parse(p.Name, CultureInfo.InvariantCulture), p => p.Value.GetString()!);
            var text = ModelCatalogMatcher.Text(pages);
            if (text != item.GetProperty("text").GetString()) throw new InvalidDataException("HYBRID_PARITY_PAGE_MISMATCH");
            var features = model.Features.Transform(text);
            var result = model.Hybrid.Rank(model.Features.Classes, model.Scores(features),
                model.Hybrid.Evidence(pages));
            if (!result.Labels.SequenceEqual(item.GetProperty("labels").EnumerateArray().Select(x => x.GetString()!)) ||
                !result.TopThree.SequenceEqual(item.GetProperty("top3").EnumerateArray().Select(x => x.GetString()!)))
                throw new InvalidDataException("HYBRID_PARITY_LABEL_MISMATCH");
            Compare(result.Scores, item.GetProperty("scores"));
            var expectedFeatures = item.GetProperty("features").EnumerateArray().ToArray();
            // The candidate counts must match before the loop, which indexes result.Features by
            // the expected position.
            if (expectedFeatures.Length != result.Features.Length)
                throw new InvalidDataException("HYBRID_PARITY_CANDIDATE_MISMATCH");
            for (int candidate = 0; candidate < expectedFeatures.Length; ++candidate)
                Compare(result.Features[candidate], expectedFeatures[candidate]);
        }
    }
    /// <summary>
    /// Manual activation defaults to proposals only, which needs no certificate.
    /// </summary>
    public static void Activate(string root, string version, bool proposalsOnly = true)
    {
        using var operation = BuilderPaths.Lock(root, ".operation");
        RecoverPublication(root);
        ActivateCore(root, version, proposalsOnly);
    }
    /// <summary>
    /// The previous version and mode become active again; since activation stores the replaced
    /// version as previous, a second rollback switches back.
    /// </summary>
    public static void Rollback(string root)
    {
        using var operation = BuilderPaths.Lock(root, ".operation");
        RecoverPublication(root);
        var state = ReadState(root);
        ActivateCore(root, state.PreviousActiveVersion ?? throw new InvalidOperationException("No previous active version."),
            state.PreviousProposalsOnly);
    }
    /// <summary>
    /// Callers must hold the operation lock. Only full acceptance needs a certificate, and
    /// activating the version and mode already active does nothing.
    /// </summary>
    private static void ActivateCore(string root, string version, bool proposalsOnly)
    {
        if (version == "active") throw new ArgumentException("Select an immutable version.");
        var source = BuilderPaths.Version(root, version);
        using (var sourceSnapshot = new ModelSnapshot(source))
        {
            if (!proposalsOnly && !sourceSnapshot.Acceptance.Certified) throw new InvalidOperationException(
                "Automatic acceptance requires an independent statistical certificate.");
        }
        var state = ReadState(root);
        if (state.ActiveVersion == version && state.ActiveProposalsOnly == proposalsOnly) return;
        var models = Path.Combine(root, "models"); var active = Path.Combine(models, "active");
        var staging = "publish-" + Guid.NewGuid().ToString("N");
        var backup = "previous-" + Guid.NewGuid().ToString("N");
        var publication = new Publication(version, staging, backup, state);
        Directory.CreateDirectory(Path.Combine(models, staging));
        // Only the version folder's top-level files are copied; the flag is changed in this copy,
        // so the immutable version folder keeps its own manifest.
        foreach (var file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(models, staging, Path.GetFileName(file)));
        var manifestPath = Path.Combine(models, staging, "manifest.json");
        var manifest = JsonNode.Parse(File.ReadAllText(manifestPath))!.AsObject();
        manifest["allowAutomaticAcceptance"] = !proposalsOnly;
        // A manifest from a rules update embeds the main manifest as base64 JSON; its flag is set
        // to the same value so the two manifests agree.
        if (manifest["workProcessMainManifest"] is JsonValue embedded)
        {
            var embeddedManifest = JsonNode.Parse(Convert.FromBase64String(embedded.GetValue<string>()))!.AsObject();
            embeddedManifest["allowAutomaticAcceptance"] = !proposalsOnly;
            manifest["workProcessMainManifest"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                embeddedManifest.ToJsonString(ModelJson.Options)));
        }
        File.WriteAllText(manifestPath, manifest.ToJsonString(ModelJson.Options));
        // Opening and disposing the staged folder as a snapshot means a load failure aborts here,
        // before the journal is written or the active folder is touched.
        using (new ModelSnapshot(Path.Combine(models, staging))) { }
        var publicationPath = Path.Combine(models, "publication.json");
        // The journal, holding the state from before the swap, is written before any folder moves;
        // from here on an interruption is undone by RecoverPublication.
        BuilderPaths.AtomicWrite(publicationPath, publication);
        try
        {
            if (Directory.Exists(active)) MoveWithRetry(active, Path.Combine(models, backup));
            MoveWithRetry(Path.Combine(models, staging), active);
            // Every state field is carried over except the active and previous pairs, which shift
            // by one so that the replaced version becomes the rollback target.
            BuilderPaths.AtomicWrite(StatePath(root), new BuilderState { LastTrainingDatasetId = state.LastTrainingDatasetId,
                LastAutomaticAttemptDatasetId = state.LastAutomaticAttemptDatasetId,
                LastTrainingRecipeId = state.LastTrainingRecipeId,
                LastAutomaticAttemptRecipeId = state.LastAutomaticAttemptRecipeId,
                AppliedTrainingHashes = state.AppliedTrainingHashes, LastVersion = state.LastVersion, ActiveVersion = version,
                PreviousActiveVersion = state.ActiveVersion, ActiveProposalsOnly = proposalsOnly,
                PreviousProposalsOnly = state.ActiveProposalsOnly });
            // Deleting the journal completes the swap; the backup folder is left in models.
            File.Delete(publicationPath);
        }
        catch { RecoverPublication(root); throw; }
    }
    /// <summary>
    /// Up to six attempts: IOExceptions on the first five wait 100, 200, 300, 400 and 500 ms, and a
    /// sixth failure propagates.
    /// </summary>
    private static void MoveWithRetry(string source, string target)
    {
        for (int attempt = 0; ; ++attempt) try { Directory.Move(source, target); break; }
        catch (IOException) when (attempt < 5) { Thread.Sleep(100 * (attempt + 1)); }
    }
    /// <summary>
    /// A journal means a swap was not completed. If the backup exists, any active folder is moved
    /// aside and the backup restored. Without a backup, an active folder is moved aside only when
    /// no version was active before the swap. State is then restored from the journal and the
    /// journal deleted.
    /// </summary>
    public static void RecoverPublication(string root)
    {
        var models = Path.Combine(root, "models"); var journal = Path.Combine(models, "publication.json");
        if (!File.Exists(journal)) return;
        var publication = ModelJson.Read<Publication>(journal);
        var active = Path.Combine(models, "active");
        var backup = BuilderPaths.Inside(models, publication.Backup);
        if (Directory.Exists(backup))
        {
            if (Directory.Exists(active)) Directory.Move(active, Path.Combine(models, "interrupted-" + Guid.NewGuid().ToString("N")));
            Directory.Move(backup, active);
        }
        else if (publication.PreviousState.ActiveVersion is null && Directory.Exists(active))
            Directory.Move(active, Path.Combine(models, "interrupted-" + Guid.NewGuid().ToString("N")));
        BuilderPaths.AtomicWrite(StatePath(root), publication.PreviousState);
        File.Delete(journal);
    }
    /// <summary>
    /// The journal written to publication.json during activation; Staging is stored but not read by
    /// RecoverPublication.
    /// </summary>
    private sealed record Publication(string Version, string Staging, string Backup, BuilderState PreviousState);

    /// <summary>
    /// Builds a new version that keeps every main-model file of the source, hash-checked on copy,
    /// and replaces only work-process-rules.json. The new version is not activated. Work runs on
    /// the thread pool, and a token already cancelled keeps it from starting.
    /// </summary>
    public Task<string> UpdateWorkProcessRulesAsync(string root, string sourceVersion, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            root = BuilderPaths.RequiredRoot(root);
            using var operation = BuilderPaths.Lock(root, ".operation");
            RecoverPublication(root);
            var settings = DatasetStore.LoadSettings(root);
            if (string.IsNullOrWhiteSpace(settings.WorkProcessRulesPath))
                throw new InvalidDataException("Select a work process rules JSON file.");
            // A relative rules path is resolved against the dataset root.
            var rulesPath = Path.IsPathRooted(settings.WorkProcessRulesPath)
                ? settings.WorkProcessRulesPath : Path.Combine(root, settings.WorkProcessRulesPath);
            var rulesBytes = File.ReadAllBytes(rulesPath);
            var source = BuilderPaths.Version(root, sourceVersion);
            using var sourceSnapshot = new ModelSnapshot(source);
            // The matcher is built from the rules and the source catalog before any folder is
            // created, so if it throws nothing is left behind.
            var matcher = new RankedWorkProcessMatcher(rulesBytes, sourceSnapshot.CatalogBytes);
            var version = $"{DateTime.UtcNow:yyyyMMddTHHmmssfff}-{Guid.NewGuid().ToString("N")[..8]}";
            var iteration = Path.Combine(root, "data", "iterations", version);
            var output = Path.Combine(iteration, "model");
            Directory.CreateDirectory(output);
            BuilderPaths.AtomicWrite(Path.Combine(iteration, "status.json"), new
            { state = "running", operation = "update-work-process-rules", versionId = version });
            try
            {
                Progress?.Invoke("Updating work process rules; preserving all main-model components.");
                var manifestText = File.ReadAllText(Path.Combine(source, "manifest.json"));
                var manifest = JsonNode.Parse(manifestText)!.AsObject();
                // Hashing the manifest file again catches a change between loading the snapshot
                // and copying its files.
                if (ModelJson.Hash(File.ReadAllBytes(Path.Combine(source, "manifest.json"))) != sourceSnapshot.ManifestHash)
                    throw new IOException("MODEL_CHANGED_DURING_LOAD");
                foreach (var file in sourceSnapshot.Manifest.Files.Where(f => f.Key != "work-process-rules.json"))
                {
                    ct.ThrowIfCancellationRequested();
                    var bytes = File.ReadAllBytes(Path.Combine(source, file.Key));
                    if (ModelJson.Hash(bytes) != file.Value) throw new IOException("SOURCE_MODEL_CHANGED");
                    File.WriteAllBytes(Path.Combine(output, file.Key), bytes);
                }
                File.WriteAllBytes(Path.Combine(output, "work-process-rules.json"), rulesBytes);
                manifest["versionId"] = version;
                manifest["workProcessSourceVersionId"] = sourceSnapshot.Manifest.VersionId;
                // When the source is itself a rules update, its stored main manifest is carried
                // forward, so the embedded manifest always belongs to the model that made the
                // predictions.
                manifest["workProcessMainManifest"] = Convert.ToBase64String(
                    sourceSnapshot.Manifest.WorkProcessMainManifest ??
                    File.ReadAllBytes(Path.Combine(source, "manifest.json")));
                manifest["workProcessRulesSha256"] = matcher.ConfigurationHash;
                manifest["files"]!["work-process-rules.json"] = matcher.ConfigurationHash;
                ModelJson.Write(Path.Combine(output, "manifest.json"), manifest);
                // The output is reopened and compared with the source on main prediction manifest
                // hash, model id and every non-rules file hash, before it is moved into the
                // versions folder.
                using (var verified = new ModelSnapshot(output))
                    if (verified.MainPredictionManifestHash != sourceSnapshot.MainPredictionManifestHash ||
                        verified.Manifest.ModelId != sourceSnapshot.Manifest.ModelId ||
                        sourceSnapshot.Manifest.Files
                        .Where(f => f.Key != "work-process-rules.json")
                        .Any(f => verified.Manifest.Files[f.Key] != f.Value))
                        throw new InvalidDataException("MAIN_MODEL_CHANGED");
                ct.ThrowIfCancellationRequested();
                ModelJson.Write(Path.Combine(iteration, "report.json"), new
                {
                    operation = "update-work-process-rules",
                    sourceVersionId = sourceSnapshot.Manifest.VersionId,
                    modelManifestHash = sourceSnapshot.ManifestHash,
                    versionId = version,
                    modelId = sourceSnapshot.Manifest.ModelId,
                    allModelComponentsPreserved = true,
                    workProcessRulesPreserved = true,
                    workProcessRulesVersion = matcher.Version,
                    workProcessRuleCount = matcher.RuleCount,
                    workProcessRulesHash = matcher.ConfigurationHash,
                    modelComponentHashes = sourceSnapshot.Manifest.Files
                        .Where(f => f.Key != "work-process-rules.json")
                        .ToDictionary(f => f.Key, f => f.Value)
                });
                // Only LastVersion changes in state; activation stays a separate step, as the
                // progress message says.
                BuilderPaths.MoveDirectory(output, BuilderPaths.Version(root, version));
                var updated = ReadState(root); updated.LastVersion = version;
                BuilderPaths.AtomicWrite(StatePath(root), updated);
                BuilderPaths.AtomicWrite(Path.Combine(iteration, "status.json"), new
                { state = "completed", operation = "update-work-process-rules", versionId = version });
                Progress?.Invoke($"Completed {version}; main model preserved. Select and activate this version for work-process suggestions.");
                return version;
            }
            catch (Exception error)
            {
                // The output folder stays inside the iteration folder, and no version is created
                // on failure or cancellation.
                BuilderPaths.AtomicWrite(Path.Combine(iteration, "status.json"), new
                {
                    state = error is OperationCanceledException ? "cancelled" : "failed",
                    operation = "update-work-process-rules",
                    versionId = version,
                    error = error.Message
                });
                throw;
            }
        }, ct);
}
