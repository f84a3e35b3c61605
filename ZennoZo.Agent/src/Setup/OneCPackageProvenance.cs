/*
 * Builds a package provenance record from a JSON marker document, plus a hash and integrity flag
 * supplied by the caller rather than read from the marker. Marker fields are read leniently, so a
 * missing or wrongly typed value becomes null. The source tree hash and dirty flag are resolved
 * through ProvenanceContract.ResolveMarkerIdentity, which may also yield a diagnostic.
 */
namespace ZennoZo.Agent.Setup;

using System;
using System.Text.Json;

public sealed record OneCPackageProvenance(
    string Package, string Version,
    string Commit, string ShortCommit,
    bool? SourceDirty,
    string SourceTreeHash,
    string Platform,
    string BuiltAt, string BuiltBy,
    string Sha256, bool? Intact,
    string Error)
{
    // Returns null for a null document.
    public static OneCPackageProvenance ConvertMarker(JsonElement? root, string sha256, bool? intact,
                                                      string error = null)
    {
        if (root is null) return null;
        var marker = root.Value;
        // Yields null unless the key holds a JSON string, so a numeric "package_version" such as 5
        // reads as null.
        string Str(string key) => marker.TryGetProperty(key, out var p)
            && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
        // Accepts only JSON true or false, so a string "true" reads as null.
        bool? Bool(string key) => marker.TryGetProperty(key, out var p)
            && p.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? p.GetBoolean() : null;

        // The dirty flag may be a JSON boolean or a string that bool.TryParse accepts, such as
        // "False". Any other value is passed on as null.
        var (tree, dirty, _, diagnostic) = ProvenanceContract.ResolveMarkerIdentity(
            Str("source_status"),
            marker.TryGetProperty("source_tree_hash", out var treeHash)
                && treeHash.ValueKind == JsonValueKind.String ? treeHash.GetString() : null,
            marker.TryGetProperty("source_dirty", out var dirtyFlag)
                && dirtyFlag.ValueKind is JsonValueKind.True or JsonValueKind.False ? dirtyFlag.GetBoolean()
                : marker.TryGetProperty("source_dirty", out var dirtyText)
                    && dirtyText.ValueKind == JsonValueKind.String
                    && bool.TryParse(dirtyText.GetString(), out var parsedDirty) ? parsedDirty : null);

        // A caller-supplied error takes precedence over the resolver's diagnostic.
        return new OneCPackageProvenance(
            Package:        Str("package"),
            Version:        Str("package_version"),
            Commit:         Str("source_commit"),
            ShortCommit:    Str("source_short_commit"),
            SourceDirty:    dirty,
            SourceTreeHash: tree,
            Platform:       Str("platform"),
            BuiltAt:        Str("built_at"),
            BuiltBy:        Str("built_by"),
            Sha256:         sha256,
            Intact:         intact,
            Error:          error ?? diagnostic);
    }
}
