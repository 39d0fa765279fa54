/*
 * Tests publishing versions into models/active: full acceptance needs a certified version,
 * rollback returns to the earlier version and mode, an interrupted publication is undone by the
 * next operation, and work-process rules make a new version while keeping the main prediction
 * files. Each test awaits train, calibrate and test runs of a runner built with TestRoot.Python,
 * then reads state.json and the active manifest to check the outcome.
 */
using System.Text.Json.Nodes;
using CESelectionListBuilder;
using CESelectionListModel;

namespace CESelectionListBuilder.Tests;

public class PublicationTests
{
    private static readonly BuilderRunner Runner = new(TestRoot.Python);

    private static JsonObject ActiveManifest(string root) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(root, "models", "active", "manifest.json")))!.AsObject();

    private static string ActivePrediction(string root)
    {
        using var active = new ModelSnapshot(Path.Combine(root, "models", "active"));
        return active.Predict(TestRoot.Doc("invoice", 100).Text).DecisionStatus;
    }

    [Fact]
    public async Task ActivationNeedsACertificateForAutomaticAcceptanceAndRollsBack()
    {
        // An error rate limit of 0.5 lets the small test set of the filled root certify.
        var root = TestRoot.Filled(s => s.MaximumErrorRate = 0.5);
        Assert.Contains("No previous active version", Assert.Throws<InvalidOperationException>(() => BuilderRunner.Rollback(root)).Message);
        var trained = await Runner.RunAsync(root, "train");
        Assert.Contains("independent statistical certificate", Assert.Throws<InvalidOperationException>(() => BuilderRunner.Activate(root, trained, proposalsOnly: false)).Message);
        // Activation defaults to proposals only, which the manifest shows as no automatic
        // acceptance.
        BuilderRunner.Activate(root, trained);
        Assert.False(ActiveManifest(root)["allowAutomaticAcceptance"]!.GetValue<bool>());
        // Calibrating and then testing the trained version yields a further, certified version id.
        var certified = await Runner.RunAsync(root, "test", await Runner.RunAsync(root, "calibrate", trained));
        BuilderRunner.Activate(root, certified, proposalsOnly: false);
        Assert.True(ActiveManifest(root)["allowAutomaticAcceptance"]!.GetValue<bool>());
        Assert.Equal("Accepted", ActivePrediction(root));
        var state = BuilderRunner.ReadState(root);
        // State keeps the previous version together with the mode it was active in.
        Assert.Equal((certified, trained, false, true), (state.ActiveVersion, state.PreviousActiveVersion, state.ActiveProposalsOnly, state.PreviousProposalsOnly));
        BuilderRunner.Rollback(root);
        Assert.Equal((trained, true), (BuilderRunner.ReadState(root).ActiveVersion, BuilderRunner.ReadState(root).ActiveProposalsOnly));
        Assert.Equal(trained, ActiveManifest(root)["versionId"]!.GetValue<string>());
        // Even a certified version only proposes when activated in the default mode.
        BuilderRunner.Activate(root, certified);
        Assert.Equal("Proposal", ActivePrediction(root));
    }

    [Fact]
    public async Task AnInterruptedPublicationIsUndoneByTheNextOperation()
    {
        var root = TestRoot.Filled();
        var trained = await Runner.RunAsync(root, "train");
        using (BuilderPaths.Lock(root, ".operation"))
            Assert.Throws<IOException>(() => BuilderRunner.Activate(root, trained));
        BuilderRunner.Activate(root, trained);
        var models = Path.Combine(root, "models");
        var state = BuilderRunner.ReadState(root);
        // The publication stopped after moving the active folder aside and half-copying the next one.
        Directory.Move(Path.Combine(models, "active"), Path.Combine(models, "previous-1"));
        Directory.CreateDirectory(Path.Combine(models, "active"));
        // The journal names a staging folder that does not exist and the moved-aside backup,
        // together with the state to return to.
        BuilderPaths.AtomicWrite(Path.Combine(models, "publication.json"), new { version = "other", staging = "publish-1", backup = "previous-1", previousState = state });
        BuilderPaths.AtomicWrite(Path.Combine(models, "state.json"), new BuilderState { ActiveVersion = "other" });
        // The next activation is expected to undo the half publication from the journal before
        // publishing trained.
        BuilderRunner.Activate(root, trained);
        Assert.False(File.Exists(Path.Combine(models, "publication.json")));
        Assert.Equal(trained, BuilderRunner.ReadState(root).ActiveVersion);
        using var active = new ModelSnapshot(Path.Combine(models, "active"));
        Assert.Equal(trained, active.Manifest.VersionId);
    }

    [Fact]
    public async Task WorkProcessRulesMakeANewVersionThatResolvesWorkProcesses()
    {
        var root = TestRoot.Filled(s => { s.WorkProcessRulesPath = "rules.json"; s.MaximumErrorRate = 0.5; });
        var trained = await Runner.RunAsync(root, "train");
        File.WriteAllText(Path.Combine(root, "rules.json"), """{"version":"1","rules":[{"processKey":"grant","workProcessKey":"grant-final","phrases":["subsidie","aanvraag"]},{"processKey":"invoice","workProcessKey":"invoice-pay","phrases":["factuur","betaling"]},{"processKey":"appeal","workProcessKey":"appeal-new","phrases":["bezwaar","besluit"]}]}""");
        // The rules file is written after training, so updating rules on the trained version makes
        // a new version id.
        var ruled = await Runner.UpdateWorkProcessRulesAsync(root, trained);
        using (var source = new ModelSnapshot(BuilderPaths.Version(root, trained)))
        using (var model = new ModelSnapshot(BuilderPaths.Version(root, ruled)))
        {
            Assert.Equal(source.MainPredictionManifestHash, model.MainPredictionManifestHash);
            Assert.Equal(3, model.WorkProcesses.RuleCount);
            // Every file listed in the source manifest is byte-identical in the new version.
            foreach (var file in source.Manifest.Files.Keys)
                Assert.Equal(File.ReadAllBytes(Path.Combine(BuilderPaths.Version(root, trained), file)), File.ReadAllBytes(Path.Combine(BuilderPaths.Version(root, ruled), file)));
        }
        Assert.True(File.Exists(Path.Combine(root, "data", "iterations", ruled, "report.json")));
        var tested = await Runner.RunAsync(root, "test", await Runner.RunAsync(root, "calibrate", ruled));
        var work = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "data", "iterations", tested, "report.json")))!["hierarchyComparison"]!["methods"]!["svm"]!["workProcess"]!;
        // Every test document resolves to a work process under the SVM method.
        Assert.Equal(1.0, work["workResolution"]!.GetValue<double>());
        BuilderRunner.Activate(root, tested, proposalsOnly: false);
        // The active manifest embeds the work-process main manifest as base64 JSON, which carries
        // the acceptance flag.
        var embedded = JsonNode.Parse(Convert.FromBase64String(ActiveManifest(root)["workProcessMainManifest"]!.GetValue<string>()))!;
        Assert.True(embedded["allowAutomaticAcceptance"]!.GetValue<bool>());
        File.WriteAllText(Path.Combine(root, "rules.json"), """{"version":"2","rules":[{"processKey":"grant","workProcessKey":"invoice-pay","phrases":["subsidie"]}]}""");
        // Grant is mapped to invoice-pay, a work process that is not a subprocess of grant, so the
        // update is refused.
        Assert.Contains("not a subprocess", (await Assert.ThrowsAsync<InvalidDataException>(() => Runner.UpdateWorkProcessRulesAsync(root, trained))).Message);
    }
}
