namespace ZennoZo.Licensing;

/// <summary>
/// Что система может делать сейчас: результат <see cref="LicenseEvaluator.Evaluate"/>.
/// </summary>
public sealed record LicenseSnapshot
{
    public DateTimeOffset EvaluatedAt { get; init; }

    /// <summary>Наибольшее время, которое программа уже видела (с учётом выдачи лицензий).</summary>
    public DateTimeOffset HighestObservedUtc { get; init; }

    public LicenseStatus Status { get; init; }

    /// <summary>Имя состояния для UI и журнала.</summary>
    public string StatusName => LicensePolicy.Name(Status);

    /// <summary>Можно ли начинать новую работу. Начатую можно завершить в любом состоянии.</summary>
    public bool NewWorkAllowed { get; init; }

    public LicenseSeverity Severity { get; init; }

    public string Label { get; init; } = "";

    public string? Problem { get; init; }

    public string? Banner { get; init; }

    /// <summary>Действующая лицензия (или перенесённая — для показа).</summary>
    public VerifiedLicense? License { get; init; }

    /// <summary>Номер текущей лицензии, которая не прошла проверку.</summary>
    public string? InvalidLicenseId { get; init; }

    /// <summary>Установленная лицензия, срок которой ещё не начался.</summary>
    public VerifiedLicense? Upcoming { get; init; }

    public string? ReleasedLicenseId { get; init; }

    public ClockRollbackRecord? Rollback { get; init; }

    public IReadOnlySet<LicenseFeature> Features { get; init; } = new HashSet<LicenseFeature>();

    /// <summary>
    /// Состояния без лицензии и пробного периода (недействительная лицензия) лимитов не задают:
    /// тогда новых складов и телефонов нет.
    /// </summary>
    public LicenseLimits Limits { get; init; } = new(Warehouses: 0, MobileDevices: 0);

    public DateTimeOffset? ValidUntil { get; init; }

    public DateTimeOffset? GraceEndsAt { get; init; }

    public int? DaysLeft { get; init; }

    /// <summary>Когда закончилось право на новую работу (конец льготного или пробного периода).</summary>
    public DateTimeOffset? LapsedAt { get; init; }

    public EvaluationInfo? Evaluation { get; init; }

    /// <summary>Входит ли модуль в текущее состояние.</summary>
    public bool Has(LicenseFeature feature) => Features.Contains(feature);
}
