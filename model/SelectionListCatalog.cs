using System.Text.Json;

namespace CESelectionListModel.CatalogMatching;

/// <summary>The process catalog: catalog.json, or a matching catalog whose processes add signal phrases.</summary>
public sealed class SelectionListCatalog
{
    public List<CatalogProcess> Processes { get; set; } = [];

    /// <summary>
    /// Deserialize returns null for the JSON literal null, so that input throws here instead of
    /// yielding no catalog.
    /// </summary>
    public static SelectionListCatalog Parse(byte[] bytes) =>
        JsonSerializer.Deserialize<SelectionListCatalog>(bytes, ModelJson.Options) ?? throw new InvalidDataException("Empty process catalog.");
}

public sealed class CatalogProcess
{
    public string ProcessKey { get; set; } = "";
    public string Name { get; set; } = "";
    public List<CatalogSubprocess> Subprocesses { get; set; } = [];
    /// <summary>
    /// Each phrase counts as evidence next to the process name. A process without signals is
    /// matched on its name alone.
    /// </summary>
    public List<string> Signals { get; set; } = [];
}

public sealed class CatalogSubprocess
{
    public string SubprocessKey { get; set; } = "";
    public string Name { get; set; } = "";
}
