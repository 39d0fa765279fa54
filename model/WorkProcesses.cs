using System.Text.Json;
using CESelectionListModel.CatalogMatching;

namespace CESelectionListModel;

public sealed record WorkProcessCandidate(string Key, int Hits);

/// <summary>"Resolved" with one candidate, "Ambiguous" with the tied ones, or "Unresolved" with none.</summary>
public sealed record WorkProcessRecognition(string Status, IReadOnlyList<WorkProcessCandidate> Candidates);

/// <summary>Recognizes the work process (a subprocess of the catalog) of a document by rule phrases.</summary>
public sealed class RankedWorkProcessMatcher
{
    private sealed record Rule(string ProcessKey, string WorkProcessKey, string[] Phrases);
    private sealed record Configuration(string? Version, List<Rule>? Rules);
    private readonly List<Rule> rules;

    /// <summary>Every rule's work process must be a subprocess of its process in the catalog.</summary>
    public RankedWorkProcessMatcher(byte[] rulesBytes, byte[] catalogBytes)
    {
        var configuration = JsonSerializer.Deserialize<Configuration>(rulesBytes, ModelJson.Options) ?? throw new InvalidDataException("Empty work process rules.");
        var processes = SelectionListCatalog.Parse(catalogBytes).Processes.ToDictionary(p => p.ProcessKey, p => p.Subprocesses.Select(s => s.SubprocessKey).ToHashSet(StringComparer.Ordinal), StringComparer.Ordinal);
        rules = configuration.Rules ?? [];
        foreach (var rule in rules)
            if (!processes.TryGetValue(rule.ProcessKey, out var keys) || !keys.Contains(rule.WorkProcessKey))
                throw new InvalidDataException("Work process " + rule.WorkProcessKey + " is not a subprocess of " + rule.ProcessKey + ".");
        Version = configuration.Version ?? "";
        ConfigurationHash = ModelJson.Hash(rulesBytes);
    }

    public string Version { get; }
    public int RuleCount => rules.Count;
    public string ConfigurationHash { get; }

    /// <summary>
    /// Counts the phrases found per work process of the given process; the work processes with the
    /// most hits are the candidates. No hit, or a process without rules, leaves it unresolved.
    /// </summary>
    public WorkProcessRecognition Recognize(string processKey, IReadOnlyDictionary<int, string> pages)
    {
        var text = ModelCatalogMatcher.Normalize(ModelCatalogMatcher.Text(pages));
        var hits = rules.Where(r => r.ProcessKey == processKey).GroupBy(r => r.WorkProcessKey)
            .Select(g => new WorkProcessCandidate(g.Key, g.SelectMany(r => r.Phrases).Select(ModelCatalogMatcher.Normalize).Count(s => s.Length > 0 && text.Contains(s, StringComparison.Ordinal))))
            .Where(c => c.Hits > 0).ToList();
        if (hits.Count == 0) return new("Unresolved", []);
        var best = hits.Where(c => c.Hits == hits.Max(h => h.Hits)).ToList();
        return new(best.Count == 1 ? "Resolved" : "Ambiguous", best);
    }
}

public sealed record WorkProcessComparison(bool ProcessCorrect, string Status, string? Predicted, bool Correct);

/// <summary>Work-process recognition measured against the expected work process of labelled documents.</summary>
public static class WorkProcessEvaluation
{
    /// <summary>Recognition runs under the predicted process; it is correct only when that process is the expected one too.</summary>
    public static WorkProcessComparison Compare(ModelSnapshot model, string predictedProcess, string expectedProcess, string expectedWorkProcess, IReadOnlyDictionary<int, string> pages)
    {
        var recognition = model.WorkProcesses.Recognize(predictedProcess, pages);
        var predicted = recognition.Status == "Resolved" ? recognition.Candidates[0].Key : null;
        return new(predictedProcess == expectedProcess, recognition.Status, predicted, predictedProcess == expectedProcess && predicted == expectedWorkProcess);
    }

    public static object Summary(IReadOnlyList<WorkProcessComparison> rows) => new
    {
        rows = rows.Count,
        processCorrect = rows.Count(r => r.ProcessCorrect),
        resolved = rows.Count(r => r.Status == "Resolved"),
        ambiguous = rows.Count(r => r.Status == "Ambiguous"),
        correct = rows.Count(r => r.Correct),
        accuracy = rows.Count == 0 ? 0 : rows.Count(r => r.Correct) / (double)rows.Count
    };
}
