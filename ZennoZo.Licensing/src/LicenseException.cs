namespace ZennoZo.Licensing;

/// <summary>
/// A licence operation failed. The code says why it failed, as a stable error code.
/// </summary>
public sealed class LicenseException : Exception
{
    /// <summary>
    /// The message is technical English; users are shown PlainMessage, chosen by code alone.
    /// </summary>
    public LicenseException(string code, string message) : base(message) => Code = code;

    public string Code { get; }

    /// <summary>What the warehousekeeper reads — the plain-language sentence for the code.</summary>
    public string PlainMessage => LicenseMessages.For(Code);
}

/// <summary>Plain Russian for every licence error code: what happened and what the user can do about it.</summary>
public static class LicenseMessages
{
    /// <summary>
    /// Codes are matched exactly; any unknown or misspelt code falls to the generic support
    /// message, so new codes need a case here.
    /// </summary>
    public static string For(string code) => code switch
    {
        "license.malformed" or "license.too_large" or "license.format" or "license.unsigned" =>
            "Это не файл лицензии СкладСкан, или он повреждён. Выберите файл ZennoZo.lic, полученный от нас, без изменений.",
        "license.algorithm" or "license.schema" or "license.bad_signature" or "license.dates" =>
            "Файл лицензии повреждён или изменён. Используйте файл, полученный от СкладСкан, без изменений — или запросите его снова.",
        "license.unknown_key" =>
            "Лицензия выписана не для этой версии СкладСкан. Обновите СкладСкан или обратитесь в поддержку.",
        "license.key_revoked" =>
            "Ключ, которым подписана лицензия, больше не действует. Запросите новую лицензию.",
        "license.other_installation" =>
            "Эта лицензия выписана для другой установки СкладСкан. Создайте запрос на активацию на этом компьютере и отправьте его нам.",
        "license.other_machine" =>
            "Эта лицензия выписана для другого компьютера. Для переноса создайте запрос на активацию на этом компьютере и отправьте его нам.",
        "license.not_newer" =>
            "Уже установлена более новая лицензия. Этот файл не нужен.",
        "license.expired" =>
            "Срок этой лицензии уже закончился. Установите новую лицензию.",
        "license.released" =>
            "Эта лицензия перенесена на другой компьютер и здесь больше не действует.",
        "license.none" =>
            "Лицензия не установлена.",
        "license.request_malformed" =>
            "Это не запрос на активацию СкладСкан, или он повреждён.",
        _ => "Лицензию установить не удалось. Обратитесь в поддержку СкладСкан.",
    };
}
