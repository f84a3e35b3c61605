namespace ZennoZo.Licensing;

/// <summary>
/// Сохранённая лицензия после повторной проверки: <see cref="Verified"/> — null, если не прошла
/// (код в <see cref="ErrorCode"/>); <see cref="BindingProblem"/> — код привязки к другой установке или
/// компьютеру; <see cref="Released"/> — лицензия отпущена для переноса.
/// </summary>
public sealed record LoadedLicense(
    StoredLicense Stored,
    VerifiedLicense? Verified,
    string? ErrorCode,
    string? BindingProblem,
    bool Released);
