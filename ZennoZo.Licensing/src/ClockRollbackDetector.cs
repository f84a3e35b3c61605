using System;
using System.Globalization;

namespace ZennoZo.Licensing;

/// <summary>Детектор отката системного времени.</summary>
/// <remarks>
/// <para>Диагностика для UI дополнительно отдаётся через <see cref="Describe"/>.</para>
/// </remarks>
public static class ClockRollbackDetector
{
    /// <summary><c>true</c>, если часы откатились назад относительно того, что видела программа. Фактическая диагностика для UI.</summary>
    public sealed record Result(bool RolledBack, TimeSpan Behind);

    /// <summary>Сравнивает текущее время с наибольшим подтверждённо наблюдавшимся и бросает флаг, если последнее опережает больше чем на <paramref name="tolerance"/>.</summary>
    public static Result Check(DateTimeOffset now, DateTimeOffset highestObserved, TimeSpan tolerance)
    {
        TimeSpan behind = highestObserved - now;
        // Strictly greater: a lag of exactly the tolerance (24 h by policy) is not flagged, so
        // small clock corrections pass.
        bool rolled = behind > tolerance;
        // Behind is clamped at zero, so a clock running ahead of anything seen reports no lag
        // rather than a negative one.
        return new Result(rolled, behind > TimeSpan.Zero ? behind : TimeSpan.Zero);
    }

    /// <summary>Короткое однострочное сообщение для UI (в локальном времени).</summary>
    public static string Describe(DateTimeOffset now, DateTimeOffset highest)
    {
        string local = Local(now);
        string last = Local(highest);
        return $"Часы компьютера показывают {local}, а СкладСкан уже видел время {last} " +
               $"(на {Hours(highest - now)} позже). Похоже, часы переведены назад.";
    }

    /// <summary>Время по-русски, с локальной зоной.</summary>
    internal static string Local(DateTimeOffset t) =>
        t.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("ru-RU"));

    private static string Hours(TimeSpan span)
    {
        // Lags under two days show whole hours, longer ones whole days: 30.5 h gives "30 ч", 50 h
        // gives "2 дн.".
        if (span.TotalHours < 48)
        {
            return $"{Math.Floor(span.TotalHours)} ч";
        }

        return $"{Math.Floor(span.TotalDays)} дн.";
    }
}
