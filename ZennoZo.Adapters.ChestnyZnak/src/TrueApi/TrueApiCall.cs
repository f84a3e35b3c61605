using System.Collections.Generic;
using System.Net.Http;

namespace ZennoZo.Adapters.ChestnyZnak.TrueApi;

/// <summary>Один вызов True API: операция, метод, путь (+ необязательный JSON-тело).</summary>
internal sealed record TrueApiCall(
    string Operation,
    HttpMethod Method,
    string Path,
    string? JsonBody = null,
    bool Authenticated = true,
    bool Idempotent = true,
    IReadOnlySet<int>? AlsoAccept = null,
    string? Summary = null);

/// <summary>Ответ True API: код и тело.</summary>
internal sealed record TrueApiResponse(int Status, string Body);
