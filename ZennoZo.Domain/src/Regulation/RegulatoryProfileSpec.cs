using System;
using System.Collections.Generic;

namespace ZennoZo.Domain.Regulation;

/// <summary>
/// Параметры одной <b>версии</b> регуляторного профиля — то, что оператор
/// указывает в форме сохранения.
///
/// <para><c>Null</c> на любом из
/// <see cref="ValidFrom"/>/<see cref="ValidTo"/> означает «всегда»
/// (открыто вперёд/назад).</para>
///
/// <para>Привязка к товару — через <c>ProductId</c> и/или GTIN.</para>
/// </summary>
public sealed record RegulatoryProfileSpec(
    Guid? ProductId,
    string Gtin,
    DateTimeOffset? ValidFrom,
    DateTimeOffset? ValidTo,
    bool ChestnyZnakRequired,
    string ChestnyZnakGroup,
    ChestnyZnakMode ChestnyZnakMode,
    bool MercuryRequired,
    bool EtrnRequired,
    IReadOnlyCollection<RegulatedOperation>? Operations = null,
    string? Note = null);
