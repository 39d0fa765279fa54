namespace CESelectionListModel;

/// <summary>SVM and BERT scores for one document; both score arrays are aligned with Labels.</summary>
public sealed record BertFusionEvidence(string[] Labels, double[] SvmScores, bool SvmAvailable, string[] BertActiveLabels, double[] BertScores, bool BertAvailable);

/// <summary>Reciprocal-rank fusion recipe: valid when 0 ≤ BertWeight &lt; 1 and RankConstant &gt; 0.</summary>
public sealed record BertFusionRecipe(double BertWeight, int RankConstant)
{
    public void Validate()
    {
        if (!(BertWeight >= 0 && BertWeight < 1) || RankConstant <= 0) throw new InvalidDataException("Invalid fusion recipe.");
    }
}

/// <summary>Fused scores aligned with Labels; Order lists label indices by score descending.</summary>
public sealed record BertFusionRanking(string[] Labels, double[] Scores, int[] Order, bool BertUnknown, string SvmTop, string? BertTop);

public static class BertFusion
{
    /// <summary>
    /// score_i = (1 − w)(k + 1)/(k + svmRank_i) + w(k + 1)/(k + bertRank_i), the BERT part only for
    /// active labels while BERT is available; ranks are 1-based, ties to the lower index. Weight 0
    /// gives the SVM order and scores stay ≤ 1.
    /// </summary>
    public static BertFusionRanking Rank(BertFusionEvidence evidence, BertFusionRecipe recipe)
    {
        ValidateCoverage(evidence.Labels, evidence.BertActiveLabels);
        var n = evidence.Labels.Length;
        if (evidence.SvmScores.Length != n || evidence.BertScores.Length != n) throw new InvalidDataException("Fusion scores must be aligned with the labels.");
        recipe.Validate();
        // OrderByDescending is stable, so equal scores keep the lower index first.
        static int[] Sorted(IEnumerable<int> indices, double[] scores) => indices.OrderByDescending(i => scores[i]).ToArray();
        var svmOrder = Sorted(Enumerable.Range(0, n), evidence.SvmScores);
        var active = evidence.BertActiveLabels.ToHashSet(StringComparer.Ordinal);
        var bertOrder = Sorted(Enumerable.Range(0, n).Where(i => active.Contains(evidence.Labels[i])), evidence.BertScores);
        double w = recipe.BertWeight, k = recipe.RankConstant;
        var scores = new double[n];
        for (var r = 0; r < n; r++) scores[svmOrder[r]] = (1 - w) * (k + 1) / (k + r + 1);
        if (evidence.BertAvailable) for (var r = 0; r < bertOrder.Length; r++) scores[bertOrder[r]] += w * (k + 1) / (k + r + 1);
        var bertTop = evidence.BertAvailable ? evidence.Labels[Sorted(Enumerable.Range(0, n), evidence.BertScores)[0]] : null;
        return new BertFusionRanking(evidence.Labels, scores, Sorted(Enumerable.Range(0, n), scores), bertTop is null || !active.Contains(bertTop), evidence.Labels[svmOrder[0]], bertTop);
    }

    /// <summary>At least two distinct non-blank labels; active labels non-empty, distinct and among the labels.</summary>
    public static void ValidateCoverage(string[] labels, string[] activeLabels)
    {
        if (labels is not { Length: >= 2 } || labels.Any(string.IsNullOrWhiteSpace) || labels.Distinct(StringComparer.Ordinal).Count() != labels.Length) throw new InvalidDataException("Fusion needs at least two distinct, non-blank labels.");
        if (activeLabels is not { Length: > 0 } || activeLabels.Distinct(StringComparer.Ordinal).Count() != activeLabels.Length || !activeLabels.All(a => labels.Contains(a, StringComparer.Ordinal))) throw new InvalidDataException("BERT active labels must be a non-empty set of distinct pair labels.");
    }
}

/// <summary>An SVM/BERT model pair with its label coverage and chosen recipe.</summary>
public sealed record BertFusionBinding(string PairId, string[] Labels, string[] BertActiveLabels, BertFusionRecipe Recipe, string? DevelopmentDatasetId = null)
{
    /// <summary>PairId must be a plain folder name, the coverage valid and the recipe valid.</summary>
    public void Validate()
    {
        CheckPairId(PairId);
        BertFusion.ValidateCoverage(Labels, BertActiveLabels);
        Recipe.Validate();
    }

    /// <summary>Non-blank, not "." or "..", and no character that a file name may not hold.</summary>
    internal static void CheckPairId(string pairId)
    {
        if (string.IsNullOrWhiteSpace(pairId) || pairId is "." or ".." || pairId.IndexOfAny([.. Path.GetInvalidFileNameChars(), '\\']) >= 0) throw new InvalidDataException("Invalid fusion pair id.");
    }
}

/// <summary>Stored fusion calibration of one model pair (models/fusion/&lt;pairId&gt;).</summary>
public sealed class BertFusionPolicy
{
    public BertFusionBinding Binding { get; set; } = null!;
    public string? VersionId { get; set; }
    public string? CalibrationDatasetId { get; set; }
    public string? TestDatasetId { get; set; }
    public string[] DevelopmentIds { get; set; } = [];
    public string[] CalibrationIds { get; set; } = [];
    public string[] UsedGroups { get; set; } = [];
    public string[] BertDocumentHashes { get; set; } = [];
    public FusionDevelopmentEvidence? DevelopmentEvidence { get; set; }
    public AcceptancePolicy Acceptance { get; set; } = new();
    public bool ProposalsOnly { get; set; }

    /// <summary>A new policy for the binding that only proposes.</summary>
    public static BertFusionPolicy Suggestions(BertFusionBinding binding) => new() { Binding = binding, ProposalsOnly = true };

    public static string Folder(string root, string pairId)
    {
        BertFusionBinding.CheckPairId(pairId);
        return Path.Combine(root, "models", "fusion", pairId);
    }

    /// <summary>Refuses a policy of another pair (PairId, Labels, BertActiveLabels; the recipe may differ) or an invalid own binding.</summary>
    public void Validate(BertFusionBinding binding)
    {
        if (Binding.PairId != binding.PairId || !Binding.Labels.SequenceEqual(binding.Labels, StringComparer.Ordinal) || !Binding.BertActiveLabels.SequenceEqual(binding.BertActiveLabels, StringComparer.Ordinal)) throw new InvalidDataException("The fusion policy belongs to another model pair.");
        Binding.Validate();
    }
}

public sealed record FusionDevelopmentComparison(int Rows, int Groups, int BaseCorrect, int CombinedCorrect, int Improved, int Worsened, double BaseMacroF1, double CombinedMacroF1, double GroupBalancedGain);

public sealed record FusionDevelopmentEvidence(FusionDevelopmentComparison Development, FusionDevelopmentComparison Confirmation, bool Approved, string Reason);
