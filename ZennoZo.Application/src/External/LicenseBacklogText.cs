using ZennoZo.Licensing;

namespace ZennoZo.Application.External;

/// <summary>Подписи для ленты «Документы периода без лицензии» («Настройка → Лицензия → Документы периода без лицензии»): причины, статусы и подсказка.</summary>
public static class LicenseBacklogText
{
    /// <summary>Почему документ оказался в ленте.</summary>
    public static string Reason(LicenseBacklogReason r) => r switch
    {
        LicenseBacklogReason.PlannedUnlicensed => "сформирован, когда модуля не было в лицензии",
        LicenseBacklogReason.EventUnlicensed   => "операция на складе была в период без лицензии на модуль",
        LicenseBacklogReason.HeldUnlicensed    => "ждал отправки, когда модуля не было в лицензии",
        _ => r.ToString(),
    };

    /// <summary>
    /// Maps a backlog document's status to its caption. An unknown value falls back to the enum
    /// name, so a newly added status shows a raw identifier until a caption is written for it here.
    /// </summary>
    public static string Status(LicenseBacklogStatus s) => s switch
    {
        LicenseBacklogStatus.Held      => "ждёт решения администратора",
        LicenseBacklogStatus.Released  => "разрешён к отправке",
        LicenseBacklogStatus.Dismissed => "не будет отправлен",
        _ => s.ToString(),
    };

    /// <summary>Подсказка к документу ленты: что администратор решает по нему для модуля.</summary>
    public static string Note(LicenseFeature module) =>
        $"Документ периода, когда модуля «{LicenseFeatures.Title(module)}» не было в лицензии: сам не отправляется — администратор разрешает или отклоняет его («Настройка → Лицензия → Документы периода без лицензии»).";
}
