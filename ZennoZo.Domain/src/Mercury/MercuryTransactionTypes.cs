/*
 * Classifies a movement from consignor to consignee as a Mercury operation type using two facts
 * about the parties, same owner and same site, plus whether the goods travel. It returns the type
 * with a Russian explanation, or a null type with the reason. Title gives the display label for a
 * type.
 */
namespace ZennoZo.Domain.Mercury;

public static class MercuryTransactionTypes
{
    /// <summary>
    /// Вид операции по смене владельца, смене площадки и перевозке, либо <c>null</c> с пояснением,
    /// если решить нельзя, есть противоречие или это не операция Меркурия.
    /// </summary>
    public static MercuryTransactionDecision Derive(MercuryParty consignor, MercuryParty consignee, bool goodsTravel)
    {
        var owner = consignor.SameOwner(consignee);
        var site = consignor.SameSite(consignee);
        // An unknown owner is checked before an unknown site, so when both are unknown only the
        // owner message is returned.
        if (owner is null) return new(null, "Не известно, меняется ли владелец: у получателя нет GUID хозяйствующего субъекта Меркурия и ИНН.");
        if (site is null) return new(null, "Не известна площадка получателя (GUID предприятия Меркурия) — укажите её у получателя.");
        // The six patterns cover all eight combinations. For example, a different owner on the
        // same site with goods travelling is a contradiction, while the same owner on the same
        // site is never a Mercury operation, whatever goodsTravel is.
        return (owner.Value, site.Value, goodsTravel) switch
        {
            (false, false, true) => new(MercuryTransactionType.TransportWithOwnerChange, "Перевозка со сменой владельца: получатель — другой хозяйствующий субъект на другой площадке, товар везут."),
            (true, false, true) => new(MercuryTransactionType.TransportWithoutOwnerChange, "Перевозка без смены владельца: наша же организация, другая площадка, товар везут."),
            (false, true, false) => new(MercuryTransactionType.OwnerChangeWithoutTransport, "Смена владельца без перевозки: продан другому владельцу, товар остаётся на той же площадке."),
            (true, true, _) => new(null, "Отправитель и получатель — одна организация и одна площадка: это не операция Меркурия (перемещение внутри склада)."),
            (false, true, true) => new(null, "Противоречие: владелец меняется на той же площадке, но указана перевозка — нужна проверка человеком."),
            (_, false, false) => new(null, "Противоречие: другая площадка, но перевозки нет — нужна проверка человеком.")
        };
    }

    /// <summary>
    /// Values other than the three operation types fall back to the enum name.
    /// </summary>
    public static string Title(MercuryTransactionType t) => t switch
    {
        MercuryTransactionType.TransportWithOwnerChange => "перевозка со сменой владельца",
        MercuryTransactionType.TransportWithoutOwnerChange => "перевозка без смены владельца",
        MercuryTransactionType.OwnerChangeWithoutTransport => "смена владельца без перевозки",
        _ => t.ToString()
    };
}
