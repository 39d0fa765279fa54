/*
 * Locates and loads the additional-signals configuration for the builder, resolving a relative
 * path against the root folder, then checks it by constructing AdditionalSignals together with the
 * root's catalog.json and reporting its summary.
 */
using CESelectionListModel;

namespace CESelectionListBuilder;

/// <summary>Builder-phase validation for additional signals.</summary>
public static class BuilderSignals {
    public static byte[] Read(string root, BuilderSettings settings) {
        string path = Path.IsPathRooted(settings.AdditionalSignalsPath)
            ? settings.AdditionalSignalsPath : Path.Combine(root, settings.AdditionalSignalsPath);
        if (!File.Exists(path)) throw new InvalidDataException(
            "Select an additional-signals.json configuration before training with additional signals.");
        // The size is checked before reading, so a file over 8 MiB (8,388,608 bytes) is rejected
        // without being loaded into memory.
        if (new FileInfo(path).Length > 8L * 1024 * 1024)
            throw new InvalidDataException("Additional signals configuration exceeds 8 MB.");
        return File.ReadAllBytes(path);
    }

    public static string Validate(string root, BuilderSettings settings) {
        var additional = new AdditionalSignals(Read(root, settings), File.ReadAllBytes(Path.Combine(root, "catalog.json")));
        return $"Valid additional signals: {additional.RuleCount} rules, mode {additional.Mode}, SHA-256 {
            additional.ConfigurationHash}. Changes take effect only in a newly trained or refreshed version.";
    }
}
