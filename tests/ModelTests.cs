/*
 * Tests the catalog matcher, the additional signals and the ranked work-process matcher, each
 * given page texts keyed by page number.
 */
using System.Text;
using CESelectionListModel;

namespace CESelectionListBuilder.Tests;

public class ModelTests
{
    /// <summary>
    /// Page 2 is inserted before page 1 to show that the matchers read pages by number, not by
    /// insertion order.
    /// </summary>
    private static readonly Dictionary<int, string> Pages = new() { [2] = "Zie ook de HOORZITTING.", [1] = "Bezwaar   tegen  de\nrekening; " };

    [Fact]
    public void CatalogEvidenceCountsNameAndSignalPhrasesAndSignalHitsPerPage()
    {
        var catalog = Encoding.UTF8.GetBytes("""{"processes":[{"processKey":"invoice","name":"Factuur","signals":["tegen de rekening","btw"],"subprocesses":[]},{"processKey":"appeal","name":"Bezwaar","subprocesses":[]}]}""");
        Assert.Equal("Bezwaar   tegen  de\nrekening; Zie ook de HOORZITTING.", ModelCatalogMatcher.Text(Pages));
        var evidence = new ModelCatalogMatcher(catalog).Match(Pages);
        // Invoice has three phrases, its name and two signals, and only "tegen de rekening"
        // matches across the extra spaces and newline, giving 1/3; appeal's only phrase, its name,
        // matches, giving 1.0.
        Assert.Equal(1 / 3.0, evidence.Scores["invoice"], 12);
        Assert.Equal(1.0, evidence.Scores["appeal"]);
        var signals = new AdditionalSignals(Encoding.UTF8.GetBytes("""{"mode":"boost","rules":[{"ref":"r1","processKey":"appeal","phrases":["hoorzitting"],"weight":2}]}"""), catalog);
        // The uppercase phrase on page 2 still hits, and the hit carries the rule's weight 2.
        Assert.Equal([new SignalHit("r1", "appeal", 2, 2)], signals.Match(Pages).Hits);
    }

    [Fact]
    public void WorkProcessesResolveOnlyAClearBest()
    {
        var rules = new RankedWorkProcessMatcher(Encoding.UTF8.GetBytes("""{"version":"1","rules":[{"processKey":"grant","workProcessKey":"grant-new","phrases":["aanvraag"]},{"processKey":"grant","workProcessKey":"grant-final","phrases":["vaststelling","definitieve"]}]}"""), TestRoot.Catalog);
        // Both rules hit, but grant-final matches two phrases against one, so it is the single
        // candidate.
        Assert.Equal("grant-final", rules.Recognize("grant", new Dictionary<int, string> { [1] = "Aanvraag: definitieve VASTSTELLING" }).Candidates.Single().Key);
        var tie = rules.Recognize("grant", new Dictionary<int, string> { [1] = "aanvraag vaststelling" });
        Assert.Equal(("Ambiguous", 2), (tie.Status, tie.Candidates.Count));
        // Invoice has no rules, and below grant meets no phrase; both stay unresolved.
        Assert.Equal("Unresolved", rules.Recognize("invoice", new Dictionary<int, string> { [1] = "aanvraag" }).Status);
        Assert.Equal("Unresolved", rules.Recognize("grant", new Dictionary<int, string> { [1] = "factuur" }).Status);
    }
}
