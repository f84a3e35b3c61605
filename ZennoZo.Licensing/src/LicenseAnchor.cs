namespace ZennoZo.Licensing;

/// <summary>
/// Защищённое состояние лицензии на этом компьютере: начало пробного периода, наибольшее
/// наблюдавшееся время, отпущенные лицензии. Хранится в нескольких копиях (<see cref="ILicenseAnchorStore"/>).
/// </summary>
public sealed record LicenseAnchor
{
    public string MachineKey { get; init; } = "";

    /// <summary>Первый запуск: от него считается пробный период.</summary>
    public DateTimeOffset FirstSeenUtc { get; init; }

    public DateTimeOffset HighestObservedUtc { get; init; }

    public DateTimeOffset? LastStartUtc { get; init; }

    public DateTimeOffset? LastShutdownUtc { get; init; }

    public DateTimeOffset? LastLicenseValidationUtc { get; init; }

    public ClockRollbackRecord? LastRollback { get; init; }

    /// <summary>Лицензии, отпущенные для переноса: здесь их больше не установить.</summary>
    public IReadOnlyList<string> ReleasedLicenseIds { get; init; } = [];

    /// <summary>Эпоха часов: растёт при подписанном сбросе часов.</summary>
    public int ClockEpoch { get; init; }

    /// <summary>
    /// Сводит копии в одну; null — ни одной пригодной. Время берётся только из копий последней
    /// эпохи часов (иначе старая копия отменила бы сброс часов); начало пробного периода — самое
    /// раннее, отпущенные лицензии — из всех копий.
    /// </summary>
    public static LicenseAnchor? Merge(IEnumerable<LicenseAnchor?> replicas)
    {
        var all = replicas.OfType<LicenseAnchor>().ToList();
        if (all.Count == 0) return null;
        var epoch = all.Max(a => a.ClockEpoch);
        var current = all.Where(a => a.ClockEpoch == epoch).ToList();
        return current.MaxBy(a => a.HighestObservedUtc)! with
        {
            FirstSeenUtc = all.Min(a => a.FirstSeenUtc),
            LastStartUtc = current.Max(a => a.LastStartUtc),
            LastShutdownUtc = current.Max(a => a.LastShutdownUtc),
            LastLicenseValidationUtc = current.Max(a => a.LastLicenseValidationUtc),
            LastRollback = current.Select(a => a.LastRollback).OfType<ClockRollbackRecord>().MaxBy(r => r.DetectedAtUtc),
            ReleasedLicenseIds = all.SelectMany(a => a.ReleasedLicenseIds).Distinct(StringComparer.Ordinal).ToList(),
        };
    }
}
