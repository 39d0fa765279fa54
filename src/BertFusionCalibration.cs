/*
 * Fits, tests, activates and rolls back a blend of a base (SVM) ranking with a BERT ranking for
 * one model pair, with the result kept as JSON files in the pair's folder. Fit splits labelled
 * observations by group into a development half and a calibration half, picks a BERT weight on one
 * half, checks it on the other, and sets score and margin thresholds. SaveValidation then tests
 * the candidate on rows that share no id, BERT text or group with the fitting data. Activate and
 * ActivateSuggestions promote that candidate to active.json, and Rollback restores previous.json.
 * Every operation that writes holds the root ".operation" lock and reserves rows through Reserve
 * before using them.
 */
using CESelectionListModel;

namespace CESelectionListBuilder;

public static class BertFusionCalibration
{
    public static BertFusionPolicy Fit(BertFusionBinding pair, IReadOnlyList<FusionObservation> observations)
    {
        ValidateRows(pair, observations);
        // Groups are sorted by the hash of their key, not the key itself, so the split between
        // halves is fixed for a given input yet not tied to alphabetical order. All rows of one
        // group land in the same half.
        var groups = observations.GroupBy(Group).OrderBy(g => ModelJson.Hash(g.Key), StringComparer.Ordinal).ToArray();
        if (groups.Length < 4) throw new InvalidDataException("Fusion calibration requires at least four independent groups, and preferably a representative larger set.");
        // Even-indexed groups go to development and odd-indexed ones to fit. With four groups,
        // groups 0 and 2 choose the weight, and groups 1 and 3 confirm it and set the thresholds.
        var development = groups.Where((_, i) => i % 2 == 0).SelectMany(g => g).ToArray();
        var fit = groups.Where((_, i) => i % 2 != 0).SelectMany(g => g).ToArray();
        // Candidate BERT weights are 0.0, 0.1, …, 0.9, each scored on the development half against
        // the weight-0 base ranking.
        var candidates = Enumerable.Range(0, 10).Select(i => new BertFusionRecipe(i / 10.0, 60)).Select(r => (Recipe: r, Comparison: Compare(development, r, pair.Labels))).ToArray();
        // Weight 0 always passes the filter, so First never runs on an empty sequence. A nonzero
        // weight must gain correct answers, keep macro-F1, and show a positive per-group gain.
        // Ties go to the smaller weight.
        var selected = candidates.Where(c => c.Recipe.BertWeight == 0 || (c.Comparison.CombinedCorrect > c.Comparison.BaseCorrect && c.Comparison.CombinedMacroF1 + 1e-12 >= c.Comparison.BaseMacroF1 && c.Comparison.GroupBalancedGain > 1e-12))
            .OrderByDescending(c => c.Comparison.CombinedCorrect).ThenByDescending(c => c.Comparison.CombinedMacroF1).ThenBy(c => c.Recipe.BertWeight).First();
        var comparison = Compare(fit, selected.Recipe, pair.Labels);
        // The confirmation on the fit half is looser than selection: it allows ties in accuracy
        // and F1 and only requires that the group gain not be negative. A vetoed or zero weight
        // falls back to the base recipe.
        var approved = selected.Recipe.BertWeight > 0 && comparison.CombinedCorrect >= comparison.BaseCorrect && comparison.CombinedMacroF1 + 1e-12 >= comparison.BaseMacroF1 && comparison.GroupBalancedGain >= -1e-12;
        var recipe = approved ? selected.Recipe : new BertFusionRecipe(0, 60);
        var final = pair with { Recipe = recipe, DevelopmentDatasetId = DatasetId(development) };
        var policy = BertFusionPolicy.Suggestions(final);
        policy.VersionId = Guid.NewGuid().ToString("N");
        policy.CalibrationDatasetId = DatasetId(fit);
        policy.DevelopmentIds = development.Select(o => o.Id).ToArray();
        policy.CalibrationIds = fit.Select(o => o.Id).ToArray();
        // UsedGroups and BertDocumentHashes cover both halves. Validate uses them, together with
        // the two id lists, to reject test rows that overlap.
        policy.UsedGroups = observations.Where(o => !string.IsNullOrWhiteSpace(o.GroupId)).Select(o => o.GroupId!).Distinct().ToArray();
        policy.BertDocumentHashes = observations.Where(o => !string.IsNullOrEmpty(o.BertTextHash)).Select(o => o.BertTextHash).Distinct().ToArray();
        policy.DevelopmentEvidence = new FusionDevelopmentEvidence(selected.Comparison, comparison, approved, approved ? "DEVELOPMENT_NET_GAIN_CONFIRMED" : selected.Recipe.BertWeight == 0 ? "NO_DEVELOPMENT_NET_GAIN" : "CONFIRMATION_VETO");
        var ranked = fit.Select(o => (Observation: o, Ranking: BertFusion.Rank(o.Evidence, recipe))).ToArray();
        // Candidate thresholds: all distinct values when there are at most 32, otherwise 32 spread
        // positions including min and max. With 63 values, i=1 picks index 62/31=2 and i=31 picks
        // index 62.
        static double[] Quantiles(IEnumerable<double> values)
        {
            var sorted = values.Distinct().Order().ToArray();
            return sorted.Length <= 32 ? sorted : Enumerable.Range(0, 32).Select(i => sorted[i * (sorted.Length - 1) / 31]).Distinct().ToArray();
        }
        // The 2.0 values are only kept when no threshold pair gives an error-free eligible set,
        // and bestCount then stays 0.
        var bestScore = 2.0; var bestMargin = 2.0; var bestCount = 0;
        // Searches every score/margin pair for the largest eligible set in which every row is
        // correct. The strict greater-than keeps the first pair found, and because quantiles
        // ascend, that is the lowest thresholds reaching that count.
        foreach (var score in Quantiles(ranked.Select(r => Score(r.Ranking)))) foreach (var margin in Quantiles(ranked.Select(r => Margin(r.Ranking)))) { var eligible = ranked.Where(r => Eligible(r.Observation, r.Ranking, score, margin)).ToArray(); if (eligible.Length > bestCount && eligible.All(r => Correct(r.Observation, r.Ranking))) { bestCount = eligible.Length; bestScore = score; bestMargin = margin; } }
        policy.Acceptance.Calibrated = true;
        policy.Acceptance.CalibrationDatasetId = policy.CalibrationDatasetId;
        policy.Acceptance.MinimumScore = bestScore;
        policy.Acceptance.MinimumMargin = bestMargin;
        // Fit never certifies. Certification is only set later by SaveValidation on fresh rows.
        policy.Acceptance.Reason = bestCount == 0 ? "NO_SAFE_CALIBRATION_COVERAGE" : "FUSION_REQUIRES_INDEPENDENT_TEST";
        policy.Validate(final);
        return policy;
    }

    public static FusionValidationReport Validate(BertFusionPolicy policy, IReadOnlyList<FusionObservation> observations)
    {
        // Checks the stored policy against its own binding, then the rows against that binding.
        policy.Validate(policy.Binding);
        ValidateRows(policy.Binding, observations);
        if (!policy.Acceptance.Calibrated) throw new InvalidOperationException("Calibrate this model pair first.");
        var used = policy.DevelopmentIds.Concat(policy.CalibrationIds).ToHashSet(StringComparer.Ordinal);
        // Rejects any test row that reuses an id, a BERT text hash or a group seen during fitting.
        if (observations.Any(o => used.Contains(o.Id) || policy.BertDocumentHashes.Contains(o.BertTextHash) || (!string.IsNullOrWhiteSpace(o.GroupId) && policy.UsedGroups.Contains(o.GroupId!)))) throw new InvalidDataException("Fusion validation overlaps development/calibration documents or groups.");
        var rankings = observations.Select(o => (Observation: o, Ranking: BertFusion.Rank(o.Evidence, policy.Binding.Recipe))).ToArray();
        // Keeps one row per group, the one with the ordinally smallest Id, so the binomial bound
        // counts each group once.
        var groupedTest = rankings.GroupBy(r => Group(r.Observation)).Select(g => g.OrderBy(r => r.Observation.Id, StringComparer.Ordinal).First()).ToArray();
        // The `!.Value` calls rely on the Calibrated check above, since Fit always sets both
        // thresholds.
        var eligible = groupedTest.Where(r => Eligible(r.Observation, r.Ranking, policy.Acceptance.MinimumScore!.Value, policy.Acceptance.MinimumMargin!.Value)).ToArray();
        var errors = eligible.Count(r => !Correct(r.Observation, r.Ranking));
        var bound = AcceptancePolicy.BinomialErrorUpperBound(errors, eligible.Length, policy.Acceptance.ConfidenceLevel);
        // An empty eligible set is never certified, whatever the bound.
        var certified = eligible.Length > 0 && bound <= policy.Acceptance.MaximumErrorRate;
        // The correctness counts cover every ranked row, not just the one-per-group test sample.
        return new FusionValidationReport(observations.Count, groupedTest.Length, eligible.Length, errors, bound, certified, rankings.Count(r => BaseCorrect(r)), rankings.Count(r => BertCorrect(r)), rankings.Count(r => Correct(r.Observation, r.Ranking)), rankings.Count(r => !BaseCorrect(r) && Correct(r.Observation, r.Ranking)), rankings.Count(r => BaseCorrect(r) && !Correct(r.Observation, r.Ranking)));
    }

    public static void SaveCalibration(string root, BertFusionBinding pair, IReadOnlyList<FusionObservation> rows)
    {
        using var _ = BuilderPaths.Lock(root, ".operation");
        // Reserve runs before Fit, so the rows are recorded as used even if Fit then throws.
        Reserve(root, rows, "calibration");
        var policy = Fit(pair, rows);
        BuilderPaths.AtomicWrite(Path.Combine(BertFusionPolicy.Folder(root, pair.PairId), "candidate.json"), policy);
    }

    public static FusionValidationReport SaveValidation(string root, BertFusionBinding pair, IReadOnlyList<FusionObservation> rows)
    {
        using var _ = BuilderPaths.Lock(root, ".operation");
        var folder = BertFusionPolicy.Folder(root, pair.PairId);
        var policy = ModelJson.Read<BertFusionPolicy>(Path.Combine(folder, "candidate.json"));
        // The candidate must still match the pair passed in before any test rows are spent on it.
        policy.Validate(pair);
        Reserve(root, rows, "test");
        var report = Validate(policy, rows);
        policy.TestDatasetId = DatasetId(rows);
        policy.Acceptance.TestDatasetId = policy.TestDatasetId;
        policy.Acceptance.FreshTest = true;
        policy.Acceptance.Accepted = report.Accepted;
        policy.Acceptance.Errors = report.Errors;
        policy.Acceptance.ErrorUpperBound = report.ErrorUpperBound;
        policy.Acceptance.Certified = report.Certified;
        policy.Acceptance.Reason = report.Certified ? "CERTIFIED_FUSION_MATCH" : "FUSION_TEST_NOT_CERTIFIED";
        // A new VersionId also names the validation report, so each test run writes its own report
        // file.
        policy.VersionId = Guid.NewGuid().ToString("N");
        policy.Validate(pair);
        BuilderPaths.AtomicWrite(Path.Combine(folder, "candidate.json"), policy);
        BuilderPaths.AtomicWrite(Path.Combine(folder, "validation-" + policy.VersionId + ".json"), report);
        return report;
    }

    public static void Activate(string root, BertFusionBinding pair)
    {
        using var _ = BuilderPaths.Lock(root, ".operation");
        var folder = BertFusionPolicy.Folder(root, pair.PairId);
        var active = Path.Combine(folder, "active.json");
        var policy = ModelJson.Read<BertFusionPolicy>(Path.Combine(folder, "candidate.json"));
        policy.Validate(pair);
        // Full activation needs a certified test result, not just calibration.
        if (!policy.Acceptance.Certified) throw new InvalidOperationException("Independent validation has not certified this combination.");
        policy.ProposalsOnly = false;
        // The current active policy, if any, is copied to previous.json before being replaced, so
        // Rollback can restore one step back.
        if (File.Exists(active)) BuilderPaths.AtomicWrite(Path.Combine(folder, "previous.json"), ModelJson.Read<BertFusionPolicy>(active));
        BuilderPaths.AtomicWrite(active, policy);
    }

    public static void ActivateSuggestions(string root, BertFusionBinding pair)
    {
        using var _ = BuilderPaths.Lock(root, ".operation");
        var folder = BertFusionPolicy.Folder(root, pair.PairId);
        var active = Path.Combine(folder, "active.json");
        var policy = ModelJson.Read<BertFusionPolicy>(Path.Combine(folder, "candidate.json"));
        policy.Validate(pair);
        // Suggestions-only activation needs a nonzero BERT weight that the development/fit
        // comparison approved, but no test certification.
        if (!policy.Acceptance.Calibrated || policy.Binding.Recipe.BertWeight <= 0 || policy.DevelopmentEvidence?.Approved != true) throw new InvalidOperationException("The independent development comparison did not confirm a net improvement. Keep the base model ranking.");
        policy.ProposalsOnly = true;
        if (File.Exists(active)) BuilderPaths.AtomicWrite(Path.Combine(folder, "previous.json"), ModelJson.Read<BertFusionPolicy>(active));
        BuilderPaths.AtomicWrite(active, policy);
    }

    /// <summary>
    /// previous.json is copied, not moved, so repeated rollbacks restore the same policy. Reading
    /// it fails if no activation has written it yet.
    /// </summary>
    public static void Rollback(string root, BertFusionBinding pair)
    {
        using var _ = BuilderPaths.Lock(root, ".operation");
        var folder = BertFusionPolicy.Folder(root, pair.PairId);
        var previous = ModelJson.Read<BertFusionPolicy>(Path.Combine(folder, "previous.json"));
        previous.Validate(pair);
        BuilderPaths.AtomicWrite(Path.Combine(folder, "active.json"), previous);
    }

    /// <summary>
    /// Records rows in two ledgers: a fusion ledger (ids, BERT hashes, groups) and a shared test
    /// ledger (ids, groups). The whole batch is checked first, so one conflicting row rejects all
    /// of them and nothing is written.
    /// </summary>
    private static void Reserve(string root, IReadOnlyList<FusionObservation> rows, string role)
    {
        if (rows.Count == 0) throw new InvalidOperationException("Select labelled evaluation documents.");
        var path = Path.Combine(root, "models", "fusion", "used-documents.json");
        var ledger = File.Exists(path) ? ModelJson.Read<Ledger>(path) : new Ledger();
        var finalPath = Path.Combine(root, "models", "used-test-documents.json");
        var finalLedger = File.Exists(finalPath) ? ModelJson.Read<Ledger>(finalPath) : new Ledger();
        var stored = DatasetStore.ReadAll(root);
        // A row conflicts if its id, BERT hash or group was reserved before, or if a stored
        // dataset item with the same fingerprint or group has a role other than this one.
        foreach (var row in rows)
        if (ledger.Fingerprints.Contains(row.Id) || ledger.BertHashes.Contains(row.BertTextHash) || finalLedger.Fingerprints.Contains(row.Id) || ((!string.IsNullOrWhiteSpace(row.GroupId)) && (ledger.Groups.Contains(row.GroupId!) || finalLedger.Groups.Contains(row.GroupId!))) || stored.Any(i => (i.Fingerprint == row.Id || (!string.IsNullOrWhiteSpace(row.GroupId) && i.GroupId == row.GroupId)) && i.Role != role)) throw new InvalidDataException("Evaluation data overlaps training, previous evaluation, or another dataset role. Select a fresh, independent set.");
        ledger.Fingerprints.UnionWith(rows.Select(r => r.Id));
        ledger.BertHashes.UnionWith(rows.Select(r => r.BertTextHash).Where(s => !string.IsNullOrEmpty(s)));
        ledger.Groups.UnionWith(rows.Select(r => r.GroupId).Where(s => !string.IsNullOrWhiteSpace(s))!);
        BuilderPaths.AtomicWrite(path, ledger);
        finalLedger.Fingerprints.UnionWith(rows.Select(r => r.Id));
        finalLedger.Groups.UnionWith(rows.Select(r => r.GroupId).Where(s => !string.IsNullOrWhiteSpace(s))!);
        BuilderPaths.AtomicWrite(finalPath, finalLedger);
    }
    /// <summary>
    /// Sets start empty, so a missing ledger file reads as no reservations.
    /// </summary>
    private sealed class Ledger { public HashSet<string> Fingerprints { get; set; } = []; public HashSet<string> Groups { get; set; } = []; public HashSet<string> BertHashes { get; set; } = []; }
    /// <summary>
    /// Rows are sorted by Id before hashing, so the same rows in any order give the same id. Any
    /// change to a row's hash, expected label or group changes it.
    /// </summary>
    public static string DatasetId(IEnumerable<FusionObservation> rows) => ModelJson.Hash(string.Join("\n", rows.OrderBy(o => o.Id, StringComparer.Ordinal).Select(o => o.Id + "|" + o.BertTextHash + "|" + o.Expected + "|" + o.GroupId)));
    /// <summary>
    /// The prefixes keep a document Id from matching a group of the same text. GroupId "7" gives
    /// "group:7", while an ungrouped row with Id "7" gives "document:7".
    /// </summary>
    private static string Group(FusionObservation row) => string.IsNullOrWhiteSpace(row.GroupId) ? "document:" + row.Id : "group:" + row.GroupId;
    private static double Score(BertFusionRanking r) => r.Scores[r.Order[0]];
    /// <summary>
    /// Needs at least two labels in Order. A zero margin means a tie at the top.
    /// </summary>
    private static double Margin(BertFusionRanking r) => r.Scores[r.Order[0]] - r.Scores[r.Order[1]];
    /// <summary>
    /// Without SVM evidence the prediction counts as the unknown label, so such a row is correct
    /// only when Expected is that label.
    /// </summary>
    private static bool Correct(FusionObservation o, BertFusionRanking r) => (o.Evidence.SvmAvailable ? r.Labels[r.Order[0]] : DatasetStore.UnknownLabel) == o.Expected;
    private static FusionDevelopmentComparison Compare(IReadOnlyList<FusionObservation> rows, BertFusionRecipe recipe, string[] labels)
    {
        var predictions = rows.Select(o => (Observation: o, Base: BertFusion.Rank(o.Evidence, new BertFusionRecipe(0, 60)), Combined: BertFusion.Rank(o.Evidence, recipe))).ToArray();
        var correct = predictions.Count(p => Correct(p.Observation, p.Base));
        var combinedCorrect = predictions.Count(p => Correct(p.Observation, p.Combined));
        // Averages per-label F1 = 2tp/(2tp+fp+fn) over the pair's labels, with 0 for a label never
        // predicted or expected. For example, tp=3, fp=1, fn=2 gives 6/9 ≈ 0.667.
        double MacroF1(bool combined)
        {
            return labels.Average(label =>
            {
                var tp = 0; var fp = 0; var fn = 0;
                foreach (var p in predictions)
                {
                    var r = combined ? p.Combined : p.Base;
                    var predicted = p.Observation.Evidence.SvmAvailable ? r.Labels[r.Order[0]] : DatasetStore.UnknownLabel;
                    var actual = p.Observation.Expected == label;
                    if (predicted == label) { if (actual) tp++; else fp++; }
                    else if (actual) fn++;
                }
                return 2 * tp + fp + fn == 0 ? 0 : 2.0 * tp / (2 * tp + fp + fn);
            });
        }
        // Averages within each group first, then across groups, so large groups do not dominate. A
        // group of 4 with one gain (+0.25) and a single-row group with one loss (−1) average to
        // −0.375.
        var gainByGroup = predictions.GroupBy(p => Group(p.Observation)).Select(g => g.Average(p => (Correct(p.Observation, p.Combined) ? 1.0 : 0.0) - (Correct(p.Observation, p.Base) ? 1.0 : 0.0)));
        return new FusionDevelopmentComparison(rows.Count, rows.Select(Group).Distinct(StringComparer.Ordinal).Count(), correct, combinedCorrect, predictions.Count(p => !Correct(p.Observation, p.Base) && Correct(p.Observation, p.Combined)), predictions.Count(p => Correct(p.Observation, p.Base) && !Correct(p.Observation, p.Combined)), MacroF1(false), MacroF1(true), gainByGroup.Average());
    }
    /// <summary>
    /// Requires both models' evidence, a known BERT result, and a strictly positive margin, on top
    /// of the two thresholds.
    /// </summary>
    private static bool Eligible(FusionObservation o, BertFusionRanking r, double score, double margin) => o.Evidence.SvmAvailable && o.Evidence.BertAvailable && !r.BertUnknown && Margin(r) > 0 && Score(r) >= score && Margin(r) >= margin;
    /// <summary>
    /// Every row must share the pair's active-label set and label order, have a unique non-blank
    /// Id, and an Expected label from the pair or the unknown label. Non-empty BERT text hashes
    /// must also be unique.
    /// </summary>
    private static void ValidateRows(BertFusionBinding pair, IReadOnlyList<FusionObservation> rows) { pair.Validate(); foreach (var row in rows) { BertFusion.ValidateCoverage(row.Evidence.Labels, row.Evidence.BertActiveLabels); if (!pair.BertActiveLabels.ToHashSet(StringComparer.Ordinal).SetEquals(row.Evidence.BertActiveLabels)) throw new InvalidDataException("Fusion development observations have inconsistent active-label coverage."); } if (rows.Count == 0 || rows.Select(o => o.Id).Distinct().Count() != rows.Count || rows.Any(o => string.IsNullOrWhiteSpace(o.Id) || string.IsNullOrWhiteSpace(o.Expected) || (!pair.Labels.Contains(o.Expected, StringComparer.Ordinal) && o.Expected != DatasetStore.UnknownLabel) || !o.Evidence.Labels.SequenceEqual(pair.Labels))) throw new InvalidDataException("Invalid or duplicate fusion evaluation observations."); var hashes = rows.Select(o => o.BertTextHash).Where(s => !string.IsNullOrEmpty(s)).ToArray(); if (hashes.Distinct().Count() != hashes.Length) throw new InvalidDataException("Duplicate BERT input in evaluation set."); }
    /// <summary>
    /// Uses the ranking's SvmTop rather than the fused order, giving the base-only accuracy for the
    /// report.
    /// </summary>
    private static bool BaseCorrect((FusionObservation Observation, BertFusionRanking Ranking) r) => (r.Observation.Evidence.SvmAvailable ? r.Ranking.SvmTop : DatasetStore.UnknownLabel) == r.Observation.Expected;
    private static bool BertCorrect((FusionObservation Observation, BertFusionRanking Ranking) r) => (r.Observation.Evidence.BertAvailable && !r.Ranking.BertUnknown ? r.Ranking.BertTop : DatasetStore.UnknownLabel) == r.Observation.Expected;
}
