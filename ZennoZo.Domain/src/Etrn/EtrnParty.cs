namespace ZennoZo.Domain.Etrn;

/// <summary>
/// Грузоотправитель/грузополучатель (<c>СвГрузОтпр</c>/<c>СвГрузПолуч</c>) Документа-1115131.
/// Извлекается из каталогов (поля <c>НаимГР</c>/<c>ИнфЮЛ@ИНН</c>/<c>ИнфЮЛ@ОГРН</c>/
/// <c>Адрес@адрТекст</c>/<c>ИдХоз</c>) и опционально обогащается <c>OneCId</c>.
/// </summary>
public sealed record EtrnParty(
    string Name,                              // ОБЯЗАТЕЛЬНО: <НаимГР>
    string? Inn = null,                       // <ИнфЮЛ@ИНН>
    string? Kpp = null,                       // КПП (если есть; ЕГАИС-грузоотправитель — ОГРН, не КПП)
    string? Address = null,                   // <АдрТекст>
    string? ParticipantId = null,             // ИдХоз/ЕГАИС (если есть)
    string? OneCId = null);                   // идентификатор в 1С; null = не сопоставлено
