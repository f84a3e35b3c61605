namespace ZennoZo.Updates;

/// <summary>Состояние подписи пакета обновления.</summary>
public enum SignatureStatus
{
    /// <summary>На файле нет подписи Authenticode.</summary>
    NotSigned,

    /// <summary>Подпись действительна.</summary>
    Valid,

    /// <summary>Подпись есть, но недействительна.</summary>
    Invalid,
}

/// <summary>Результат проверки подписи Authenticode.</summary>
public readonly record struct SignatureCheck(
    SignatureStatus Status,
    string? Subject = null,
    string? Thumbprint = null,
    string? Detail = null);
