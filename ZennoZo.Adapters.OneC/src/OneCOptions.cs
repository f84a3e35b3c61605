/*
 * Settings for the HTTP connection to 1C under section name "OneC": base URL, optional
 * credentials, a 30-second default timeout and an adapter id defaulting to Generic1C.
 */
namespace ZennoZo.Adapters.OneC;

/// <summary>Подключение к 1С по HTTP.</summary>
public sealed class OneCOptions
{
    public const string Section = "OneC";

    public string BaseUrl { get; set; } = "";
    public string? Username { get; set; }
    public string? Password { get; set; }
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>Адаптер публикации.</summary>
    public string Adapter { get; set; } = "Generic1C";
}
