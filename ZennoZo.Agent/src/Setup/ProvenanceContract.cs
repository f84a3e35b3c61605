namespace ZennoZo.Agent.Setup;

/// <summary>
/// Как отметка сборки пакета 1С называет своё исходное состояние: <c>source_status</c>
/// (<c>clean</c> / <c>dirty</c>), хэш дерева исходников и признак <c>source_dirty</c>.
/// </summary>
public static class ProvenanceContract
{
    public const string Clean = "clean";
    public const string Dirty = "dirty";

    /// <summary>
    /// Согласует три поля отметки: хэш дерева, «собрано из изменённых исходников»
    /// (явный признак, иначе из статуса), статус и причину, если поля противоречат друг другу.
    /// </summary>
    public static (string? Tree, bool? Dirty, string? Status, string? Diagnostic) ResolveMarkerIdentity(
        string? sourceStatus, string? sourceTreeHash, bool? sourceDirty)
    {
        var status = string.IsNullOrWhiteSpace(sourceStatus) ? null : sourceStatus.Trim().ToLowerInvariant();
        var tree = string.IsNullOrWhiteSpace(sourceTreeHash) ? null : sourceTreeHash.Trim();
        bool? fromStatus = status switch { Clean => false, Dirty => true, _ => null };
        var dirty = sourceDirty ?? fromStatus;

        string? diagnostic = null;
        if (status is not null && fromStatus is null)
            diagnostic = $"source_status «{sourceStatus}» is neither clean nor dirty";
        else if (sourceDirty is { } d && fromStatus is { } s && d != s)
            diagnostic = $"source_dirty={d.ToString().ToLowerInvariant()} contradicts source_status={status}";
        else if (tree is null && dirty == false)
            diagnostic = "a clean build names no source_tree_hash";
        return (tree, dirty, status, diagnostic);
    }
}
