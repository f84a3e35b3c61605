using Microsoft.Extensions.Options;
using ZennoZo.Adapters.ChestnyZnak;
using ZennoZo.Application.Abstractions;
using ZennoZo.Application.Regulation;

namespace ZennoZo.Agent.Regulation;

/// <summary>
/// Настройки Честного ЗНАКа, которые видит адаптер: сохранённые с панели поверх секции
/// <c>ChestnyZnak</c>, либо только секция, если <c>ChestnyZnak:SettingsSource = File</c>.
/// </summary>
public sealed class ChestnyZnakSettingsService(
    IChestnyZnakSettingsRepository repository,
    IOptionsMonitor<ChestnyZnakOptions> file,
    IConfiguration configuration,
    IClock clock) : IChestnyZnakOptionsSource
{
    /// <summary>Изменение с панели; null — оставить значение из файла.</summary>
    public sealed record Update(bool? Enabled, string? Environment, string? Inn, string? CertificateThumbprint,
        string? SignerMode, IReadOnlyList<string>? ProductGroups, string? BaseUrl);

    /// <summary>Сохранённое с панели; null — ещё не сохраняли.</summary>
    public StoredChestnyZnakSettings? Stored { get; private set; }

    /// <summary>Берутся ли сохранённые с панели настройки (иначе — только файл).</summary>
    public bool UsesStoredSettings =>
        !string.Equals(configuration["ChestnyZnak:SettingsSource"], "File", StringComparison.OrdinalIgnoreCase);

    public ChestnyZnakOptions Current =>
        UsesStoredSettings && Stored is { } s ? Apply(s, file.CurrentValue) : file.CurrentValue.Copy();

    /// <summary>Читает сохранённое (при старте агента).</summary>
    public async Task LoadAsync(CancellationToken ct = default) => Stored = await repository.GetAsync(ct);

    public async Task<IReadOnlyList<string>> SaveAsync(Update update, string actor, CancellationToken ct)
    {
        var problems = new List<string>();
        if (!string.IsNullOrWhiteSpace(update.Environment)
            && !Enum.TryParse<ChestnyZnakEnvironment>(update.Environment.Trim(), true, out _))
            problems.Add("ChestnyZnak:Environment must be Sandbox or Production");
        var stored = new StoredChestnyZnakSettings(update.Enabled, update.Environment?.Trim() ?? "",
            Blank(update.Inn), Blank(update.CertificateThumbprint), update.SignerMode?.Trim() ?? "",
            update.ProductGroups?.Select(g => g.Trim()).Where(g => g.Length > 0).ToList() ?? [],
            clock.UtcNow, actor, Blank(update.BaseUrl));
        if (problems.Count == 0)
        {
            // Выключенная интеграция сохраняется как есть; включённая — только пригодной.
            var candidate = Apply(stored, file.CurrentValue);
            if (candidate.Enabled) problems.AddRange(candidate.Problems());
        }
        if (problems.Count > 0) return problems;

        await repository.SaveAsync(stored, ct);
        Stored = stored;
        return problems;
    }

    private static ChestnyZnakOptions Apply(StoredChestnyZnakSettings s, ChestnyZnakOptions fromFile)
    {
        var o = fromFile.Copy();
        if (s.Enabled is { } enabled) o.Enabled = enabled;
        if (Enum.TryParse<ChestnyZnakEnvironment>(s.Environment, true, out var environment)) o.Environment = environment;
        o.Inn = s.Inn ?? o.Inn;
        o.CertificateThumbprint = s.CertificateThumbprint ?? o.CertificateThumbprint;
        if (!string.IsNullOrWhiteSpace(s.SignerMode)) o.SignerMode = s.SignerMode;
        if (s.ProductGroups is { Count: > 0 } groups) o.ProductGroupCodes = [.. groups];
        o.BaseUrl = s.BaseUrl ?? o.BaseUrl;
        return o;
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
