using System.Text.Json;

namespace ZennoZo.Application.External;

/// <summary>
/// Как подписывать этот вызов.
/// </summary>

public enum SignatureKind { None, Cms, Delegated }
