namespace CESelectionListModel;

/// <summary>When a model's top prediction may be accepted without review, and the evidence for it.</summary>
public sealed class AcceptancePolicy
{
    public bool Calibrated { get; set; }
    public string? CalibrationDatasetId { get; set; }
    public double? MinimumScore { get; set; }
    public double? MinimumMargin { get; set; }
    public string? Reason { get; set; }
    public string? TestDatasetId { get; set; }
    public bool FreshTest { get; set; }
    public int Accepted { get; set; }
    public int Errors { get; set; }
    public double? ErrorUpperBound { get; set; }
    public bool Certified { get; set; }
    public double ConfidenceLevel { get; set; } = 0.95;
    public double MaximumErrorRate { get; set; } = 0.05;

    /// <summary>
    /// One-sided Clopper–Pearson upper bound of the error rate after <paramref name="errors"/> in
    /// <paramref name="n"/> trials: the rate p at which P(X ≤ errors) = 1 − confidence. No trials,
    /// or every trial an error, gives 1.
    /// </summary>
    public static double BinomialErrorUpperBound(int errors, int n, double confidence)
    {
        if (n <= 0 || errors >= n) return 1.0;
        double low = errors / (double)n, high = 1.0;
        for (int i = 0; i < 100; ++i)
        {
            var mid = (low + high) / 2;
            if (BinomialCdf(errors, n, mid) > 1 - confidence) low = mid; else high = mid;
        }
        return high;
    }

    private static double BinomialCdf(int k, int n, double p)
    {
        // Terms are summed in log space so large n does not overflow.
        double sum = 0, logTerm = n * Math.Log(1 - p);
        for (int i = 0; i <= k; ++i)
        {
            sum += Math.Exp(logTerm);
            logTerm += Math.Log((n - i) / (i + 1.0)) + Math.Log(p / (1 - p));
        }
        return sum;
    }
}
