using System.Text;
using CESelectionListBuilder;
using CESelectionListModel;

// Usage: dotnet run --project examples/Example -- <model root> <python worker folder>
// Initializes a model root, imports documents it writes itself, trains, calibrates, tests and
// activates a version, and prints each version id and the final state.
if (args.Length != 2) { Console.Error.WriteLine("Usage: Example <model root> <python worker folder>"); return 1; }
var (root, python) = (args[0], args[1]);
var catalog = Encoding.UTF8.GetBytes("""
    {"processes":[{"processKey":"grant","name":"Grant","subprocesses":[]},
      {"processKey":"invoice","name":"Invoice","subprocesses":[]},
      {"processKey":"appeal","name":"Appeal","subprocesses":[]}]}
    """);
var words = new Dictionary<string, string[]>
{
    ["grant"] = ["grant", "application", "municipality", "scheme", "contribution"],
    ["invoice"] = ["invoice", "payment", "amount", "account", "tax"],
    ["appeal"] = ["appeal", "decision", "objection", "hearing", "ruling"]
};
IEnumerable<ImportDocument> Documents(int from, int count) => Enumerable.Range(from, count).Select(i =>
{
    var (label, w) = words.ElementAt(i % 3);
    return new ImportDocument($"{w[i % 5]} {w[(i + 1) % 5]} file {i} {w[(i + 2) % 5]} {w[(i + 3) % 5]}", label, "example-" + i);
});
DatasetStore.Initialize(root, catalog, "plain-text-v1");
DatasetStore.Import(root, "training", Documents(0, 30));
DatasetStore.Import(root, "calibration", Documents(100, 10));
DatasetStore.Import(root, "test", Documents(200, 10));
var runner = new BuilderRunner(python);
runner.Progress += message => Console.WriteLine("  " + message);
var trained = await runner.RunAsync(root, "train");
Console.WriteLine("trained: " + trained);
var calibrated = await runner.RunAsync(root, "calibrate", trained);
Console.WriteLine("calibrated: " + calibrated);
var tested = await runner.RunAsync(root, "test", calibrated);
bool certified;
using (var model = new ModelSnapshot(BuilderPaths.Version(root, tested)))
    certified = model.Acceptance.Certified;
Console.WriteLine($"tested: {tested} (certified: {certified})");
// Automatic acceptance needs a certified version; any version may be activated for proposals only.
BuilderRunner.Activate(root, tested, proposalsOnly: !certified);
var state = BuilderRunner.ReadState(root);
Console.WriteLine($"active: {state.ActiveVersion}, proposals only: {state.ActiveProposalsOnly}, last: {state.LastVersion}");
return 0;
