namespace ZennoZo.Domain.Regulation.Planning;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Определение типа сделки из данных проекта. Тип задаётся явно; иначе выводится от страны
/// контрагента, его ИНН и направления партии.
/// </summary>
public static class BusinessTransactions
{
    /// <summary>Страны-партнёры ЕАЭС по ISO-2 (без России).</summary>
    public static readonly IReadOnlyList<string> EaeuPartners = ["AM", "BY", "KZ", "KG"];

    /// <summary>
    /// Если тип сделки задан явно — возвращается он; иначе — выводится из страны контрагента
    /// и его ИНН (совпадение с нашим ИНН означает внутреннее перемещение).
    /// <paramref name="inbound"/> — направление самой партии: поступление даёт ввоз,
    /// отгрузка — вывоз.
    /// </summary>
    public static (BusinessTransaction Type, string SourceLabel) Derive(
        BusinessTransaction stated,
        string statedBy,
        PlanningParty counterparty,
        bool inbound,
        string ourInn)
    {
        // Явно заданный тип побеждает вывод.
        if (stated != BusinessTransaction.Unknown)
        {
            // The label quotes statedBy as given; it is not checked for null or blank.
            return (stated, $"тип сделки задан: {statedBy}");
        }

        // ИНН контрагента и наш ИНН сравниваются после обрезки пробелов.
        string counterpartyInn = counterparty?.Inn?.Trim();
        // A blank tax number on either side never counts as ours, so two empty values cannot
        // produce an internal transfer.
        bool ownInn = !string.IsNullOrEmpty(counterpartyInn)
            && !string.IsNullOrWhiteSpace(ourInn)
            && counterpartyInn == ourInn.Trim();

        /*
         * Сначала — страна контрагента: ИНН есть только у российских юрлиц, поэтому он не
         * может перевесить иностранного контрагента, у которого ИНН оказался занесён в справочник.
         */
        string country = counterparty?.Country?.Trim().ToUpperInvariant();
        if (!string.IsNullOrEmpty(country))
        {
            // Only Russia can yield an internal transfer; a foreign counterparty sharing our tax
            // number stays import or export.
            if (country == "RU")
            {
                // Российский контрагент с нашим ИНН — внутреннее перемещение своих запасов.
                return ownInn
                    ? (BusinessTransaction.InternalTransfer, "контрагент — наша организация (тот же ИНН)")
                    : (BusinessTransaction.Domestic, "контрагент в России");
            }

            // The list holds upper-case codes and country was upper-cased above, so "kz " still
            // matches; Russia is handled before this check.
            if (EaeuPartners.Contains(country))
            {
                return inbound
                    ? (BusinessTransaction.EaeuImport, $"отправитель из страны ЕАЭС ({country})")
                    : (BusinessTransaction.EaeuExport, $"получатель в стране ЕАЭС ({country})");
            }

            // Any non-blank code outside Russia and the partner list lands here, including
            // unrecognised or mistyped codes.
            return inbound
                ? (BusinessTransaction.Import, $"отправитель вне ЕАЭС ({country})")
                : (BusinessTransaction.Export, $"получатель вне ЕАЭС ({country})");
        }

        // Без страны: ИНН из 10 или 12 цифр указывает на российское юрлицо.
        bool innLooksRussian = !string.IsNullOrEmpty(counterpartyInn)
            && counterpartyInn.All(char.IsAsciiDigit)
            && (counterpartyInn.Length == 10 || counterpartyInn.Length == 12);

        if (innLooksRussian)
        {
            // A tax number equal to ours always passes the 10/12-digit check only if ours has that
            // form; otherwise this branch is not reached.
            return ownInn
                ? (BusinessTransaction.InternalTransfer, $"контрагент — наша организация (тот же ИНН)")
                : (BusinessTransaction.Domestic, $"российский ИНН контрагента {counterpartyInn}");
        }

        // Reached only when the country is blank and the tax number is missing or not 10 or 12
        // ASCII digits; callers get Unknown rather than a guess.
        return (BusinessTransaction.Unknown,
            "тип сделки не определён: нет ИНН/страны контрагента и не задан в настройках (RegulatoryPlanner)");
    }
}
