using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CESelectionListModel.CatalogMatching;

namespace CESelectionListModel;

/// <summary>Catalog scores of one document, with the additional-signal hits when a model has signals.</summary>
public sealed record CatalogEvidence(Dictionary<string, double> Scores, SignalMatch? AdditionalSignals = null);

public sealed record SignalMatch(List<SignalHit> Hits);

public sealed record SignalHit(string RuleRef, string ProcessKey, int Page, double Weight);

/// <summary>Scores each catalog process by the share of its name and signal phrases found in a document.</summary>
public sealed class ModelCatalogMatcher
{
    private readonly List<(string Key, string[] Phrases)> processes;

    public ModelCatalogMatcher(byte[] catalogBytes)
    {
        CatalogHash = ModelJson.Hash(catalogBytes);
        processes = SelectionListCatalog.Parse(catalogBytes).Processes
            .Select(p => (p.ProcessKey, p.Signals.Prepend(p.Name).Select(Normalize).Where(s => s.Length > 0).Distinct().ToArray())).ToList();
    }

    public string CatalogHash { get; }
    public IReadOnlyList<string> Labels => processes.Select(p => p.Key).ToList();

    /// <summary>The document text: the pages joined in page order with nothing between them.</summary>
    public static string Text(IReadOnlyDictionary<int, string> pages) => string.Concat(pages.OrderBy(p => p.Key).Select(p => p.Value));

    /// <summary>NFKC, invariant lower case, and every run of white space as one space.</summary>
    public static string Normalize(string text) => Regex.Replace(text.Normalize(NormalizationForm.FormKC).ToLowerInvariant(), @"\s+", " ").Trim();

    public CatalogEvidence Match(IReadOnlyDictionary<int, string> pages)
    {
        var text = Normalize(Text(pages));
        return new(processes.ToDictionary(p => p.Key, p => p.Phrases.Length == 0 ? 0.0 : p.Phrases.Count(s => text.Contains(s, StringComparison.Ordinal)) / (double)p.Phrases.Length));
    }
}

/// <summary>Additional signal rules: phrases that point a page at a process with a weight.</summary>
public sealed class AdditionalSignals
{
    private sealed record Rule(string Ref, string ProcessKey, string[] Phrases, double Weight);
    private sealed record Configuration(string? Mode, List<Rule>? Rules);
    private readonly List<Rule> rules;

    /// <summary>Every rule must name a process of the catalog.</summary>
    public AdditionalSignals(byte[] signalBytes, byte[] catalogBytes)
    {
        var configuration = JsonSerializer.Deserialize<Configuration>(signalBytes, ModelJson.Options) ?? throw new InvalidDataException("Empty additional signals configuration.");
        var keys = SelectionListCatalog.Parse(catalogBytes).Processes.Select(p => p.ProcessKey).ToHashSet(StringComparer.Ordinal);
        rules = configuration.Rules ?? [];
        foreach (var rule in rules)
            if (!keys.Contains(rule.ProcessKey)) throw new InvalidDataException("Additional signal rule " + rule.Ref + " names a process outside the catalog: " + rule.ProcessKey);
        Mode = configuration.Mode ?? "";
        ConfigurationHash = ModelJson.Hash(signalBytes);
    }

    public string Mode { get; }
    public int RuleCount => rules.Count;
    public string ConfigurationHash { get; }

    /// <summary>One hit per rule and page where any of the rule's phrases occurs in the normalized page.</summary>
    public SignalMatch Match(IReadOnlyDictionary<int, string> pages) =>
        new(pages.OrderBy(p => p.Key).SelectMany(page =>
        {
            var text = ModelCatalogMatcher.Normalize(page.Value);
            return rules.Where(r => r.Phrases.Select(ModelCatalogMatcher.Normalize).Any(s => s.Length > 0 && text.Contains(s, StringComparison.Ordinal)))
                .Select(r => new SignalHit(r.Ref, r.ProcessKey, page.Key, r.Weight));
        }).ToList());
}
