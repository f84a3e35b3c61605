namespace ZennoZo.Domain.Regulation;

/// <summary>
/// Provenance сохранения профиля: <see cref="ChangedBy"/> — идентификатор
/// актора; <see cref="Reason"/> — необязательное обоснование изменения;
/// <see cref="UntilRevoked"/> — признак бессрочного действия.
/// </summary>
public sealed record ProfileProvenance(
    string ChangedBy,
    string? Reason = null,
    bool UntilRevoked = false);
