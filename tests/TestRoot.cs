/*
 * Creates throwaway dataset roots for tests: New initializes a fresh temp directory with a
 * three-process catalog, Configure rewrites that root's settings.json by loading, changing and
 * writing it back, and Doc and Docs produce deterministic two-page documents from per-label word
 * lists. Filled imports training, calibration and test sets into a new root, and Hybrid adds
 * matching-catalog and signal files to a root and switches on the related settings. Configure and
 * Hybrid need a root that New or Filled already initialized, because they read its settings.
 */
using System.Text;
using CESelectionListBuilder;

namespace CESelectionListBuilder.Tests;

/// <summary>Model roots with a three-process catalog and small generated documents.</summary>
internal static class TestRoot
{
    public static readonly byte[] Catalog = Encoding.UTF8.GetBytes("""
        {"processes":[
          {"processKey":"grant","name":"Subsidie","subprocesses":[{"subprocessKey":"grant-new","name":"Aanvraag"},{"subprocessKey":"grant-final","name":"Vaststelling"}]},
          {"processKey":"invoice","name":"Factuur","subprocesses":[{"subprocessKey":"invoice-pay","name":"Betaling"}]},
          {"processKey":"appeal","name":"Bezwaar","subprocesses":[{"subprocessKey":"appeal-new","name":"Indiening"}]}]}
        """);

    public static readonly string[] Labels = ["grant", "invoice", "appeal"];

    private static readonly Dictionary<string, string[]> Words = new()
    {
        ["grant"] = ["subsidie", "aanvraag", "gemeente", "regeling", "bijdrage", "vaststelling"],
        ["invoice"] = ["factuur", "betaling", "bedrag", "termijn", "rekening", "btw"],
        ["appeal"] = ["bezwaar", "besluit", "beroep", "termijn", "hoorzitting", "uitspraak"]
    };

    public static string Python => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/python-worker"));

    public static string New(Action<BuilderSettings>? settings = null)
    {
        // The "N" GUID format gives 32 hex digits without hyphens, so each call gets its own
        // directory; nothing here deletes it.
        var root = Path.Combine(Path.GetTempPath(), "cesl-" + Guid.NewGuid().ToString("N"));
        DatasetStore.Initialize(root, Catalog, "text-v1");
        // Settings are applied only after Initialize, since Configure loads settings.json from the
        // root.
        if (settings is not null) Configure(root, settings);
        return root;
    }

    public static void Configure(string root, Action<BuilderSettings> change)
    {
        var s = DatasetStore.LoadSettings(root);
        change(s);
        BuilderPaths.AtomicWrite(Path.Combine(root, "settings.json"), s);
    }

    /// <summary>Document <paramref name="n"/> of a label: its own words, a number and two pages.</summary>
    public static ImportDocument Doc(string label, int n, string? group = null, string? work = null)
    {
        var w = Words[label];
        // Indexes rotate modulo 6 through the label's six words; for grant, n=4 gives first
        // "bijdrage vaststelling dossier 4 subsidie. ", second "aanvraag gemeente kenmerk grant4",
        // and id "doc-grant4".
        var first = $"{w[n % 6]} {w[(n + 1) % 6]} dossier {n} {w[(n + 2) % 6]}. ";
        var second = $"{w[(n + 3) % 6]} {w[(n + 4) % 6]} kenmerk {label}{n}";
        return new(first + second, label, "doc-" + label + n, group, work, new Dictionary<int, string> { [1] = first, [2] = second });
    }

    public static IEnumerable<ImportDocument> Docs(int from, int count) =>
        Enumerable.Range(from, count).Select(i => Doc(Labels[i % 3], i));

    /// <summary>A root with 18 training, 6 calibration and 6 test documents; the test documents carry work processes.</summary>
    public static string Filled(Action<BuilderSettings>? settings = null)
    {
        var root = New(settings);
        DatasetStore.Import(root, "training", Docs(0, 18));
        DatasetStore.Import(root, "calibration", Docs(100, 6));
        // The with-expression copies each record and sets its work process to the subprocess
        // mapped from its label.
        DatasetStore.Import(root, "test", Docs(200, 6).Select(d => d with { WorkProcessKey = Work[d.Label] }));
        return root;
    }

    private static readonly Dictionary<string, string> Work = new() { ["grant"] = "grant-final", ["invoice"] = "invoice-pay", ["appeal"] = "appeal-new" };

    /// <summary>Settings for a hybrid with a matching catalog, additional signals and automatic groups.</summary>
    public static void Hybrid(string root)
    {
        // Replace inserts signals only where the exact name text matches, so only the grant and
        // invoice entries get signals.
        File.WriteAllText(Path.Combine(root, "matching-catalog.json"), Encoding.UTF8.GetString(Catalog)
            .Replace("\"name\":\"Subsidie\",", "\"name\":\"Subsidie\",\"signals\":[\"regeling\"],")
            .Replace("\"name\":\"Factuur\",", "\"name\":\"Factuur\",\"signals\":[\"btw\",\"rekening\"],"));
        File.WriteAllText(Path.Combine(root, "additional-signals.json"), """{"mode":"boost","rules":[{"ref":"r1","processKey":"appeal","phrases":["hoorzitting"],"weight":1}]}""");
        // Settings change last, after both files exist in the root.
        Configure(root, s => { s.TrainHybrid = true; s.UseAdditionalSignals = true; s.AutomaticTrainingGroups = true; });
    }
}
