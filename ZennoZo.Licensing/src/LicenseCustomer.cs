namespace ZennoZo.Licensing;

/// <summary>Организация-лицензиат: название и ИНН.</summary>
public sealed record LicenseCustomer(string Name, string? Inn);
