/*
 * Tests the dataset store: imports per role with counts of new and duplicate documents, refusal of
 * bad input, snapshot ids that follow row changes, and detection of stored texts edited after
 * import. Each test works on a fresh temporary root and builds its documents with the TestRoot
 * helpers. The last test checks the additional-signals file against the catalog of the root.
 */
using System.Text;
using CESelectionListBuilder;

namespace CESelectionListBuilder.Tests;

public class DatasetTests
{
    [Fact]
    public void ImportCountsNewDocumentsAndDuplicatesPerRole()
    {
        var root = Path.Combine(Path.GetTempPath(), "cesl-" + Guid.NewGuid().ToString("N"));
        // This first import goes through the locator entry point with text profile "text-v1",
        // which the last assertion expects to find recorded as the import profile in settings.
        var first = DatasetStore.ImportFromLocator(root, TestRoot.Catalog, "text-v1", "training", TestRoot.Docs(0, 12));
        Assert.Equal((12, 0), (first.Imported, first.Duplicates));
        // Of these two documents one is expected to be new and one a duplicate of the twelve
        // already imported, although the grant text is given here in its own spacing and casing
        // and without pages.
        var again = DatasetStore.Import(root, "training", [TestRoot.Doc("grant", 0) with { Text = "SUBSIDIE  aanvraag dossier 0 gemeente. regeling bijdrage kenmerk grant0", Pages = null }, TestRoot.Doc("appeal", 40)]);
        Assert.Equal((1, 1), (again.Imported, again.Duplicates));
        DatasetStore.Import(root, "calibration", TestRoot.Docs(100, 3));
        // Twelve from the first import plus the one new document; the calibration import lands in
        // its own role and does not change this count.
        Assert.Equal(13, DatasetStore.Snapshot(root, "training").Rows.Count);
        Assert.Equal(3, DatasetStore.Snapshot(root, "calibration").Rows.Count);
        Assert.Equal("text-v1", DatasetStore.LoadSettings(root).ImportTextProfile);
    }

    [Fact]
    public void ImportRefusesEmptyTextPagesThatDifferAndGroupOfAnotherRole()
    {
        var root = TestRoot.New();
        DatasetStore.Import(root, "training", [TestRoot.Doc("grant", 1, group: "g1")]);
        // Text that is only whitespace counts as empty.
        Assert.Contains("Empty import document", Assert.Throws<InvalidDataException>(() => DatasetStore.Import(root, "training", [new ImportDocument(" ", "grant")])).Message);
        Assert.Contains("pages do not match", Assert.Throws<InvalidDataException>(() => DatasetStore.Import(root, "training",
            [TestRoot.Doc("grant", 2) with { Pages = new Dictionary<int, string> { [1] = "other" } }])).Message);
        // Group g1 already belongs to the training role, so putting a document of that group into
        // the test role is refused; the failed imports leave the single training row.
        Assert.Contains("another dataset role", Assert.Throws<InvalidDataException>(() => DatasetStore.Import(root, "test", [TestRoot.Doc("invoice", 3, group: "g1")])).Message);
        Assert.Single(DatasetStore.Snapshot(root, "training").Rows);
    }

    [Fact]
    public void DuplicateThatAddsPageLengthsChangesTheSnapshotId()
    {
        var root = TestRoot.New();
        var doc = TestRoot.Doc("invoice", 4);
        DatasetStore.Import(root, "training", [doc with { Pages = null }]);
        var before = DatasetStore.Snapshot(root, "training");
        // The same document again, now with pages, counts as a duplicate, yet it is expected to
        // add page lengths to the stored row and so change the snapshot id.
        Assert.Equal(1, DatasetStore.Import(root, "training", [doc]).Duplicates);
        var after = DatasetStore.Snapshot(root, "training");
        Assert.NotEqual(before.DatasetId, after.DatasetId);
        Assert.Equal(doc.Pages, after.Rows[0].ReadPages(doc.Text));
    }

    [Fact]
    public void SnapshotRefusesATextEditedAfterImport()
    {
        var root = TestRoot.New();
        DatasetStore.Import(root, "test", TestRoot.Docs(0, 2));
        // Appending to the stored text file changes its content after import, which the next
        // snapshot is expected to refuse.
        File.AppendAllText(DatasetStore.Snapshot(root, "test").Rows[1].TextPath, " edited");
        Assert.Contains("changed after import", Assert.Throws<InvalidDataException>(() => DatasetStore.Snapshot(root, "test")).Message);
    }

    [Fact]
    public void SignalsValidateAgainstTheRootCatalog()
    {
        var root = TestRoot.New();
        var settings = DatasetStore.LoadSettings(root);
        // No signals file exists yet at the path from settings, so validation refuses.
        Assert.Contains("Select an additional-signals.json", Assert.Throws<InvalidDataException>(() => BuilderSignals.Validate(root, settings)).Message);
        var json = """{"mode":"boost","rules":[{"ref":"r1","processKey":"grant","phrases":["subsidie"],"weight":1},{"ref":"r2","processKey":"appeal","phrases":["bezwaar"],"weight":0.5}]}""";
        File.WriteAllText(Path.Combine(root, "additional-signals.json"), json);
        var message = BuilderSignals.Validate(root, settings);
        // The message reports the rule count, the mode and the SHA-256 of the exact file bytes.
        Assert.Contains("2 rules, mode boost, SHA-256 " + CESelectionListModel.ModelJson.Hash(Encoding.UTF8.GetBytes(json)), message);
        File.WriteAllText(Path.Combine(root, "additional-signals.json"), json.Replace("appeal", "permit"));
        Assert.Contains("outside the catalog: permit", Assert.Throws<InvalidDataException>(() => BuilderSignals.Validate(root, settings)).Message);
    }
}
