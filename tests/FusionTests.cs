/*
 * Tests the fusion of SVM and BERT rankings: calibrating a BERT weight on held-out rows,
 * validating and certifying it on fresh rows, activating and rolling back the fusion policy, and
 * the ranking and binomial error bound that acceptance relies on. Synthetic rows make the SVM
 * wrong on every fourth row, and a flag decides whether BERT then points at the right label or
 * agrees with the wrong one, so a test can choose whether a positive BERT weight should help. Rows
 * once used are recorded under models, so calibration and validation must each use rows not seen
 * before.
 */
using CESelectionListBuilder;
using CESelectionListModel;

namespace CESelectionListBuilder.Tests;

public class FusionTests
{
    private static readonly string[] Labels = TestRoot.Labels;
    /// <summary>
    /// The binding starts with a BERT weight of 0, which calibration replaces with the weight it
    /// chooses.
    /// </summary>
    private static readonly BertFusionBinding Pair = new("svm-bert", Labels, Labels, new BertFusionRecipe(0, 60));

    /// <summary>Every fourth row the SVM ranks the expected label last and BERT ranks it first, unless BERT agrees with a wrong SVM.</summary>
    private static FusionObservation Row(string set, int i, bool bertHelps = true)
    {
        // The three label indices sum to 3, so 3 - expected - wrong is the remaining label. Row 0:
        // expected 0, wrong 1, SVM wrong, giving SVM scores [0, 2, 0.5] and BERT 0.9 on label 0.
        var expected = i % 3; var wrong = (i + 1) % 3; var svmWrong = i % 4 == 0;
        var svm = new double[3]; svm[expected] = svmWrong ? 0.0 : 2.0; svm[wrong] = svmWrong ? 2.0 : 1.0; svm[3 - expected - wrong] = 0.5;
        // With bertHelps false, BERT backs the wrong label exactly where the SVM is wrong and the
        // expected label elsewhere, so it always agrees with the SVM's top label.
        var bert = new double[3]; bert[bertHelps ? expected : svmWrong ? wrong : expected] = 0.9;
        // Ids, BERT ids and groups come from set name and index, so the same set and index always
        // give the same row identity.
        return new(set + i, "bert-" + set + i, "group-" + set + i, Labels[expected], new BertFusionEvidence(Labels, svm, true, Labels, bert, true));
    }

    private static FusionObservation[] Rows(string set, int count, bool bertHelps = true) => Enumerable.Range(0, count).Select(i => Row(set, i, bertHelps)).ToArray();

    private static BertFusionPolicy Candidate(string root) => ModelJson.Read<BertFusionPolicy>(Path.Combine(BertFusionPolicy.Folder(root, "svm-bert"), "candidate.json"));

    [Fact]
    public void CalibrationChoosesABertWeightAndUsesItsRowsOnce()
    {
        var root = TestRoot.New();
        var rows = Rows("cal", 40);
        BertFusionCalibration.SaveCalibration(root, Pair, rows);
        var policy = Candidate(root);
        Assert.True(policy.Binding.Recipe.BertWeight > 0);
        Assert.True(policy.DevelopmentEvidence!.Approved);
        Assert.True(policy.Acceptance.Calibrated);
        Assert.Equal("FUSION_REQUIRES_INDEPENDENT_TEST", policy.Acceptance.Reason);
        Assert.Contains("cal7", File.ReadAllText(Path.Combine(root, "models", "used-test-documents.json")));
        // Saving the same rows again is refused because their ids are already recorded as used.
        Assert.Throws<InvalidDataException>(() => BertFusionCalibration.SaveCalibration(root, Pair, rows));
    }

    [Fact]
    public void CalibrationRefusesFewGroupsAndRowsOfAnotherRole()
    {
        var root = TestRoot.New();
        // Three rows give only three groups.
        Assert.Contains("four independent groups", Assert.Throws<InvalidDataException>(() => BertFusionCalibration.SaveCalibration(root, Pair, Rows("few", 3))).Message);
        DatasetStore.Import(root, "training", [TestRoot.Doc("grant", 0)]);
        var training = DatasetStore.Snapshot(root, "training").Rows[0].Fingerprint;
        // One row takes the fingerprint of a training document as its id, which is refused as an
        // overlap with training.
        var overlapping = Rows("x", 8).Select((r, i) => i == 0 ? r with { Id = training } : r).ToArray();
        Assert.Contains("overlaps training", Assert.Throws<InvalidDataException>(() => BertFusionCalibration.SaveCalibration(root, Pair, overlapping)).Message);
    }

    [Fact]
    public void ValidationCertifiesAndActivationKeepsThePreviousPolicy()
    {
        var root = TestRoot.New();
        // Before any activation there is nothing to roll back to.
        Assert.ThrowsAny<IOException>(() => BertFusionCalibration.Rollback(root, Pair));
        BertFusionCalibration.SaveCalibration(root, Pair, Rows("cal", 40));
        // Only the Id is new; the BERT id and group still equal those of calibration row 5, and
        // the save is refused.
        Assert.Throws<InvalidDataException>(() => BertFusionCalibration.SaveValidation(root, Pair, [Row("cal", 5) with { Id = "fresh" }]));
        var small = BertFusionCalibration.SaveValidation(root, Pair, Rows("small", 20));
        // Twenty fresh rows without errors are not enough to certify; by the bound tested below,
        // zero errors in 20 rows at 0.95 gives 1 − 0.05^(1/20), about 0.139.
        Assert.Equal((20, 0, false), (small.Accepted, small.Errors, small.Certified));
        Assert.Contains("not certified", Assert.Throws<InvalidOperationException>(() => BertFusionCalibration.Activate(root, Pair)).Message);
        // Suggestions can be activated from an approved but uncertified candidate, while full
        // activation above needs certification.
        BertFusionCalibration.ActivateSuggestions(root, Pair);
        var report = BertFusionCalibration.SaveValidation(root, Pair, Rows("test", 70));
        Assert.True(report.Certified);
        Assert.True(report.Improved > 0 && report.CombinedCorrect > report.BaseCorrect);
        Assert.True(File.Exists(Path.Combine(BertFusionPolicy.Folder(root, "svm-bert"), "validation-" + Candidate(root).VersionId + ".json")));
        BertFusionCalibration.Activate(root, Pair);
        var folder = BertFusionPolicy.Folder(root, "svm-bert");
        Assert.False(ModelJson.Read<BertFusionPolicy>(Path.Combine(folder, "active.json")).ProposalsOnly);
        BertFusionCalibration.Rollback(root, Pair);
        // Rollback restores the policy that was active before, here the suggestions-only one.
        Assert.True(ModelJson.Read<BertFusionPolicy>(Path.Combine(folder, "active.json")).ProposalsOnly);
    }

    [Fact]
    public void SuggestionsNeedAnApprovedWeight()
    {
        var root = TestRoot.New();
        BertFusionCalibration.SaveCalibration(root, Pair, Rows("cal", 40, bertHelps: false));
        // Because BERT never disagrees with the SVM's top label, calibration keeps the weight at
        // 0.
        Assert.Equal(0, Candidate(root).Binding.Recipe.BertWeight);
        Assert.Contains("did not confirm", Assert.Throws<InvalidOperationException>(() => BertFusionCalibration.ActivateSuggestions(root, Pair)).Message);
    }

    [Fact]
    public void RankingAndErrorBoundFollowTheirRules()
    {
        var ranking = BertFusion.Rank(Row("r", 0).Evidence, new BertFusionRecipe(0, 60));
        // Weight 0 leaves the SVM order of row 0: label 1 (score 2), label 2 (0.5), label 0 (0).
        Assert.Equal([1, 2, 0], ranking.Order);
        Assert.Equal(0, BertFusion.Rank(Row("r", 0).Evidence, new BertFusionRecipe(0.9, 60)).Order[0]);
        // With no errors the bound is 1 − (1 − confidence)^(1/n): 59 rows give about 0.0495 and 58
        // rows about 0.0503, so 59 is the smallest count under 0.05.
        Assert.True(AcceptancePolicy.BinomialErrorUpperBound(0, 59, 0.95) <= 0.05);
        Assert.True(AcceptancePolicy.BinomialErrorUpperBound(0, 58, 0.95) > 0.05);
        // One error in two rows at 0.75 solves 1 − p² = 0.25, so p = √0.75.
        Assert.Equal(Math.Sqrt(0.75), AcceptancePolicy.BinomialErrorUpperBound(1, 2, 0.75), 6);
        Assert.Equal(1.0, AcceptancePolicy.BinomialErrorUpperBound(0, 0, 0.95));
    }
}
