/*
 * Holds fixed licensing thresholds in days and hours, plus the evaluation caps, and maps each
 * license status to an upper-case name.
 */
using System;

namespace ZennoZo.Licensing;

public static class LicensePolicy
{
    public const int EvaluationDays = 30;

    public const int GraceDays = 7;

    public const int WarningDays = 30;

    public const int ProminentDays = 7;

    public static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(24);

    /// <summary>
    /// Evaluation caps: at most 3 warehouses and 5 mobile devices.
    /// </summary>
    public static readonly LicenseLimits EvaluationLimits = new(Warehouses: 3, MobileDevices: 5);

    /// <summary>
    /// Any value without its own arm, including an undefined integer cast to LicenseStatus, becomes
    /// NOT_LICENSED rather than throwing.
    /// </summary>
    public static string Name(LicenseStatus s) => s switch
    {
        LicenseStatus.Active => "ACTIVE",
        LicenseStatus.ExpiringSoon => "EXPIRING_SOON",
        LicenseStatus.Grace => "GRACE",
        LicenseStatus.Expired => "EXPIRED",
        LicenseStatus.Invalid => "INVALID",
        LicenseStatus.ClockRollback => "CLOCK_ROLLBACK",
        LicenseStatus.MachineMismatch => "MACHINE_MISMATCH",
        _ => "NOT_LICENSED",
    };
}
