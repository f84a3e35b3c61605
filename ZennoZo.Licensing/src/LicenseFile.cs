using System.Text.Json;

namespace ZennoZo.Licensing;

/// <summary>
/// Файл лицензии ZennoZo.lic (формат zennozo.license-file.v1): подписанный документ в base64,
/// подпись и неподписанная справка для человека.
/// </summary>
public sealed record LicenseFile(string Format, LicenseAbout About, string Document, LicenseSignature? Signature)
{
    /// <summary>Справка, которая строится из документа; в файле она должна быть именно такой.</summary>
    public static LicenseAbout AboutFor(LicenseDocument document) => new(
        document.LicenseId,
        document.Customer.Name,
        document.Customer.Inn,
        document.Plan,
        document.ValidFrom,
        document.ValidUntil,
        document.KnownFeatures.Select(LicenseFeatures.Title).ToList());

    /// <summary>Каноническая запись файла: ровно эти байты выпускает издатель.</summary>
    public static byte[] Serialize(LicenseFile file) => JsonSerializer.SerializeToUtf8Bytes(file, LicenseJson.Options);
}

/// <summary>Неподписанная справка в файле лицензии: кому, что и на какой срок. Никогда не читается как право.</summary>
public sealed record LicenseAbout(
    string LicenseId,
    string Customer,
    string? Inn,
    string? Plan,
    DateTimeOffset ValidFrom,
    DateTimeOffset ValidUntil,
    IReadOnlyList<string> Modules);
