/*
 * Tests the builder runner's operations on a filled root: train, group, calibrate, test,
 * refit-hybrid and the automatic cycle. Each run returns an iteration id; versions that carry
 * model files sit under models/versions, and reports and status files sit under data/iterations.
 * The tests check that version files are hash-checked when opened, that a test certifies only with
 * test documents not used before, that a calibration without coverage accepts nothing, and that a
 * hybrid refit keeps its preserved files byte for byte.
 */
using System.Text.Json.Nodes;
using CESelectionListBuilder;
using CESelectionListModel;

namespace CESelectionListBuilder.Tests;

public class RunnerTests
{
    private static readonly BuilderRunner Runner = new(TestRoot.Python);

    private static ModelSnapshot Open(string root, string version) => new(BuilderPaths.Version(root, version));

    private static JsonObject Iteration(string root, string version, string file) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(root, "data", "iterations", version, file)))!.AsObject();

    [Fact]
    public async Task TrainPublishesAVersionThatPassedParity()
    {
        var root = TestRoot.Filled();
        // A training document with a leading byte order mark and non-Latin text is added before
        // training.
        DatasetStore.Import(root, "training", [new("\uFEFFΦΟΡΟΣ ΠΡΟΣΤΙΜΟΥ factuur bedrag", "invoice")]);
        var version = await Runner.RunAsync(root, "train");
        using var model = Open(root, version);
        // Plain training gives schema 3 and no hybrid part; the hybrid test below expects schema
        // 4.
        Assert.Equal(3, model.Manifest.Schema);
        Assert.Null(model.Hybrid);
        Assert.Equal(DatasetStore.Snapshot(root, "training").DatasetId, model.Manifest.TrainingDatasetId);
        Assert.Equal("passed", Iteration(root, version, "status.json")["parity"]!.GetValue<string>());
        Assert.Equal(version, BuilderRunner.ReadState(root).LastVersion);
        // Without calibration and certification, even a correct top label only becomes a proposal.
        Assert.Equal(("Proposal", "grant"), (model.Predict(TestRoot.Doc("grant", 50).Text).DecisionStatus, model.Predict(TestRoot.Doc("grant", 50).Text).TopThree[0]));
        Assert.Equal("Unmatched", model.Predict("onbekend woord", "text-v1").DecisionStatus);
        // The model was trained for text-v1, so a text of another profile is refused.
        Assert.Throws<InvalidDataException>(() => model.Predict("subsidie", "ocr-v2"));
        model.Dispose();
        File.AppendAllText(Path.Combine(BuilderPaths.Version(root, version), "tfidf.json"), " ");
        // One appended space in tfidf.json makes opening fail, and the message names the file.
        Assert.Contains("tfidf.json", Assert.Throws<InvalidDataException>(() => Open(root, version)).Message);
    }

    [Fact]
    public async Task GroupWritesTheAnalysisWithoutAVersion()
    {
        var root = TestRoot.Filled();
        var version = await Runner.RunAsync(root, "group");
        // Grouping writes an iteration report but no version folder and leaves the last version
        // unset.
        Assert.False(Directory.Exists(BuilderPaths.Version(root, version)));
        Assert.Equal(18, Iteration(root, version, "report.json")["assignments"]!.AsArray().Count);
        Assert.Null(BuilderRunner.ReadState(root).LastVersion);
    }

    [Fact]
    public async Task CalibrateAndTestCertifyOnceAndTestNeedsACalibration()
    {
        var root = TestRoot.Filled(s => s.MaximumErrorRate = 0.5);
        var trained = await Runner.RunAsync(root, "train");
        var calibrated = await Runner.RunAsync(root, "calibrate", trained);
        using (var model = Open(root, calibrated))
            Assert.True(model.Acceptance.Calibrated && model.Acceptance.MinimumScore is not null && model.Acceptance.MinimumMargin is not null);
        var tested = await Runner.RunAsync(root, "test", calibrated);
        using (var model = Open(root, tested))
            Assert.True(model.Acceptance is { Certified: true, FreshTest: true, Errors: 0 } && model.Acceptance.ErrorUpperBound <= 0.5);
        Assert.NotNull(Iteration(root, tested, "report.json")["hierarchyComparison"]!["methods"]!["svm"]);
        Assert.Contains(DatasetStore.Snapshot(root, "test").Rows[0].Fingerprint, File.ReadAllText(Path.Combine(root, "models", "used-test-documents.json")));
        // Testing the same calibrated version again reuses test documents already recorded, so the
        // result is neither fresh nor certified.
        var again = await Runner.RunAsync(root, "test", calibrated);
        using (var model = Open(root, again))
            Assert.False(model.Acceptance.Certified || model.Acceptance.FreshTest);
        // The trained version was never calibrated, so a test on it is refused.
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => Runner.RunAsync(root, "test", trained));
        Assert.Contains("Calibrate this version", failure.Message);
        // The failed run is taken as the greatest iteration name, so the test relies on iteration
        // ids sorting in creation order.
        var failed = Directory.GetDirectories(Path.Combine(root, "data", "iterations")).Select(Path.GetFileName).Max()!;
        Assert.Equal("failed", Iteration(root, failed, "status.json")["state"]!.GetValue<string>());
    }

    [Fact]
    public async Task ACalibrationWithoutCoverageCertifiesNothing()
    {
        var root = TestRoot.New(s => s.MaximumErrorRate = 0.5);
        DatasetStore.Import(root, "training", TestRoot.Docs(0, 18));
        // The calibration texts are words the model does not match, so calibration finds no
        // coverage to set thresholds from.
        DatasetStore.Import(root, "calibration", [new("onbekend woord", "grant"), new("ander woord", "invoice")]);
        // Each test text is its own words repeated twice, with labels taken by position from
        // TestRoot.Labels.
        DatasetStore.Import(root, "test", new[] { "factuur betaling bedrag rekening btw", "subsidie aanvraag gemeente regeling bijdrage", "bezwaar besluit beroep hoorzitting uitspraak" }.Select((text, i) => new ImportDocument(text + " " + text, TestRoot.Labels[i])));
        var tested = await Runner.RunAsync(root, "test", await Runner.RunAsync(root, "calibrate", await Runner.RunAsync(root, "train")));
        using var model = Open(root, tested);
        Assert.Equal((0, false), (model.Acceptance.Accepted, model.Acceptance.Certified));
    }

    [Fact]
    public async Task HybridWithSignalsAndGroupsTrainsTestsAndRefits()
    {
        var root = TestRoot.Filled(s => s.MaximumErrorRate = 0.5);
        TestRoot.Hybrid(root);
        // A text that starts with a byte order mark is read back as it was imported.
        var marked = TestRoot.Doc("appeal", 300, work: "appeal-new");
        DatasetStore.Import(root, "test", [marked with { Text = "\uFEFF" + marked.Text, Pages = new Dictionary<int, string> { [1] = "\uFEFF" + marked.Pages![1], [2] = marked.Pages[2] } }]);
        var trained = await Runner.RunAsync(root, "train");
        using var model = Open(root, trained);
        Assert.Equal(4, model.Manifest.Schema);
        // The signals hash is the SHA-256 of the exact bytes of the signals file.
        Assert.Equal(ModelJson.Hash(File.ReadAllBytes(Path.Combine(root, "additional-signals.json"))), model.Hybrid!.Signals!.ConfigurationHash);
        Assert.Contains("trainingGrouping", File.ReadAllText(Path.Combine(BuilderPaths.Version(root, trained), "hybrid.json")));
        var tested = await Runner.RunAsync(root, "test", await Runner.RunAsync(root, "calibrate", trained));
        Assert.NotNull(Iteration(root, tested, "report.json")["hierarchyComparison"]!["methods"]!["ocsvm"]);
        BuilderRunner.Activate(root, tested, proposalsOnly: false);
        using (var active = new ModelSnapshot(Path.Combine(root, "models", "active")))
        {
            // The thresholds belong to the hybrid ranking, so only that ranking is accepted.
            var calibration = TestRoot.Doc("invoice", 100);
            // The calibration document is accepted by the hybrid ranking with its pages, while the
            // default method only proposes.
            Assert.Equal(("Accepted", "Proposal"), (active.Predict(calibration.Text, method: PredictionMethod.Ocsvm, pageTexts: calibration.Pages).DecisionStatus, active.Predict(calibration.Text).DecisionStatus));
        }
        var refit = await Runner.RunAsync(root, "refit-hybrid", trained);
        using var refitted = Open(root, refit);
        // A refit keeps the SVM model id and points back to the trained version as its source.
        Assert.Equal((trained, model.Manifest.SvmModelId), (refitted.Manifest.SourceVersionId, refitted.Manifest.SvmModelId));
        foreach (var file in BuilderRefit.PreservedFiles)
            Assert.Equal(File.ReadAllBytes(Path.Combine(BuilderPaths.Version(root, trained), file)), File.ReadAllBytes(Path.Combine(BuilderPaths.Version(root, refit), file)));
    }

    [Fact]
    public async Task AutomaticCycleActivatesACertifiedVersionAndThenWaitsForNewDocuments()
    {
        var root = TestRoot.Filled(s => { s.AutomaticTraining = true; s.AutomaticActivation = true; s.MaximumErrorRate = 0.5; });
        // With automatic training and activation on, the first cycle trains, certifies and
        // activates with full acceptance.
        await Runner.RunAutomaticAsync(root, default);
        var state = BuilderRunner.ReadState(root);
        Assert.NotNull(state.ActiveVersion);
        Assert.False(state.ActiveProposalsOnly);
        await Runner.RunAutomaticAsync(root, default);
        // The second cycle finds no new documents since the last version and leaves it unchanged.
        Assert.Equal(state.LastVersion, BuilderRunner.ReadState(root).LastVersion);
    }
}
