using CESelectionListModel;

namespace CESelectionListBuilder;

/// <summary>Paths, locks and atomic writes under a model root.</summary>
public static class BuilderPaths
{
    public static string RequiredRoot(string root) =>
        string.IsNullOrWhiteSpace(root) ? throw new ArgumentException("Select a model root folder.") : Path.GetFullPath(root);

    /// <summary>
    /// Holds the lock file exclusively until disposed, so a second operation on the same root fails
    /// instead of running beside the first. The root is created when it does not exist yet.
    /// </summary>
    public static IDisposable Lock(string root, string name)
    {
        Directory.CreateDirectory(root);
        try { return new FileStream(Path.Combine(root, name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException error) { throw new IOException("Another builder operation is using this model root.", error); }
    }

    /// <summary>Writes the JSON beside the target and renames it over the target, so readers never see half a file.</summary>
    public static void AtomicWrite(string path, object value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        ModelJson.Write(temporary, value);
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>A relative path that must stay inside the folder.</summary>
    public static string Inside(string folder, string relative)
    {
        var baseFolder = Path.GetFullPath(folder);
        var full = Path.GetFullPath(Path.Combine(baseFolder, relative));
        if (!full.StartsWith(Path.TrimEndingDirectorySeparator(baseFolder) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException("Path leaves its folder: " + relative);
        return full;
    }

    public static void MoveDirectory(string from, string to)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(to))!);
        Directory.Move(from, to);
    }

    public static string Version(string root, string versionId) => Inside(Path.Combine(root, "models", "versions"), versionId);
}
