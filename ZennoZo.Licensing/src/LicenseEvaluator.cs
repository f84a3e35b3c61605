/*
 * Computes a LicenseSnapshot saying what the system may do at a given moment, from the stored
 * licences, the machine anchor and the current time. Evaluate first takes the highest time ever
 * observed and checks it for a clock rollback, then looks at the newest stored entry: an
 * unverified or wrongly bound one returns Invalid or MachineMismatch at once. Otherwise the newest
 * verified, bound, unreleased licence already in force goes through ForLicence, and without one
 * the evaluation-period rules in ForEvaluation apply. A detected rollback then overrides that
 * outcome and blocks new work. DaysUntil, Date and Days format the day counts and dates used in
 * the messages.
 */
namespace ZennoZo.Licensing;

/// <summary>Turns the stored licences plus the machine state into what the system may do *now*.</summary>
public static class LicenseEvaluator
{
    public static LicenseSnapshot Evaluate(IReadOnlyList<LoadedLicense> licences, LicenseAnchor? anchor, DateTimeOffset now)
    {
        // Every known feature is used only in evaluation mode, where all modules are open.
        var all = LicenseFeatures.All.ToHashSet();
        // Only licences whose signature verified add their issue time, so a file that failed
        // verification cannot move the observed time.
        var seenTimes = licences.Where(l => l.Verified is not null).Select(l => l.Verified!.Document.IssuedAt);
        // Appending the anchor's time, or MinValue without an anchor, keeps the sequence
        // non-empty, so Max never throws on an empty list.
        var highest = seenTimes.Concat(new[] { anchor?.HighestObservedUtc ?? DateTimeOffset.MinValue }).Max();
        // Computed up front but applied only at the end, so the Invalid and MachineMismatch
        // returns below do not report a rollback.
        var rollback = ClockRollbackDetector.Check(now, highest, LicensePolicy.ClockTolerance);

        // The newest stored entry by Seq, whether or not it verified; null when there are no
        // licences, and then neither early branch matches.
        var current = licences.OrderBy(l => l.Stored.Seq).LastOrDefault();
        // Candidates that may grant rights must have verified, match this machine and not be
        // released.
        var verified = licences.Where(l => l.Verified is not null && l.BindingProblem is null && !l.Released)
            .Select(l => l.Verified!).ToList();
        // Among candidates already in force, the latest issued wins, so a reissued licence
        // supersedes an older one even while both are in their dates; null when none is in force.
        var effective = verified.Where(l => l.Document.ValidFrom <= now).ToList()
            .MaxBy(l => l.Document.IssuedAt);
        // The soonest future licence is only reported as Upcoming and grants nothing yet.
        var upcoming = verified.Where(l => l.Document.ValidFrom > now).MinBy(l => l.Document.ValidFrom);
        // A release counts only on the newest stored entry; an older released entry does not.
        var releasedId = current is { Released: true } ? current.Verified?.LicenseId : null;

        // Fields shared by every outcome; each branch extends this with a with-expression.
        var skeleton = new LicenseSnapshot {
            EvaluatedAt = now, HighestObservedUtc = highest,
            Upcoming = upcoming, ReleasedLicenseId = releasedId, Rollback = anchor?.LastRollback
        };

        // Matches only a non-null newest entry whose verification failed; without a stored error
        // code the bad-signature message is used.
        if (current is { Verified: null })
        {
            // A signature, key or schema failure risks nothing existing, but no new work may rest on it.
            return skeleton with {
                Status = LicenseStatus.Invalid, InvalidLicenseId = current.Stored.LicenseId,
                Severity = LicenseSeverity.Critical, Label = "Недействительна",
                Problem = LicenseMessages.For(current.ErrorCode ?? "license.bad_signature") + " Новые задания недоступны; данные, отчёты и резервные копии доступны.",
                Banner = "Лицензия СкладСкан недействительна — новые задания недоступны. Установите действующую лицензию («Настройка → Лицензия»)."
            };
        }

        // Matches a verified newest entry with a binding problem; the licence's features and
        // limits stay in the snapshot, and only the problem wording depends on the code.
        if (current is { Verified: { } v, BindingProblem: { } binding })
        {
            // Any binding code other than this one gets the "other computer" wording.
            var other = binding == "license.other_installation";
            return skeleton with {
                Status = LicenseStatus.MachineMismatch, License = v,
                Features = v.Document.KnownFeatures.ToHashSet(), Limits = v.Document.Limits,
                ValidUntil = v.Document.ValidUntil,
                Severity = LicenseSeverity.Critical, Label = "Лицензия для другого компьютера",
                Problem = (other
                    ? "Установленная лицензия выписана для другой установки СкладСкан (данные перенесены или восстановлены из копии)."
                    : "Установленная лицензия выписана для другого компьютера (данные перенесены или восстановлены из копии на другом компьютере).")
                    + " Создайте запрос на активацию на этом компьютере и отправьте его нам — мы выпишем лицензию для переноса. До этого новые задания недоступны; данные и начатая работа доступны.",
                Banner = "Лицензия СкладСкан выписана для другого компьютера — новые задания недоступны. «Настройка → Лицензия → Создать запрос на активацию»."
            };
        }

        // The last argument is the newest verified licence by issue time, regardless of binding or
        // release, so a released licence can still be shown.
        LicenseSnapshot result = effective is not null
            ? ForLicence(skeleton, effective, now)
            : ForEvaluation(skeleton, anchor, now, releasedId, upcoming, all,
                licences.Where(l => l.Verified is not null).Select(l => l.Verified!).MaxBy(l => l.Document.IssuedAt));

        // A rollback keeps the licence, features and limits of the result but replaces status and
        // messages, and clears LapsedAt.
        if (rollback.RolledBack)
            return result with {
                Status = LicenseStatus.ClockRollback, NewWorkAllowed = false, LapsedAt = null,
                Severity = LicenseSeverity.Critical, Label = "Обнаружен перевод часов назад",
                Problem = ClockRollbackDetector.Describe(now, highest)
                    + " Установите правильные дату и время Windows — СкладСкан продолжит работу сам. Если часы верны, обратитесь в поддержку (нужен запрос на активацию).",
                Banner = "Обнаружен перевод часов назад — новые задания недоступны. Проверьте дату и время Windows."
            };

        return result;
    }

    /// <summary>
    /// Moves through three stages by time: before ValidUntil the licence is Active or ExpiringSoon,
    /// for seven days after that it is in Grace, and afterwards it is Expired.
    /// </summary>
    private static LicenseSnapshot ForLicence(LicenseSnapshot s, VerifiedLicense l, DateTimeOffset now)
    {
        var doc = l.Document;
        // Grace ends exactly seven days after ValidUntil, at the same time of day.
        var graceEnds = doc.ValidUntil.AddDays(7);
        s = s with {
            License = l, Features = doc.KnownFeatures.ToHashSet(), Limits = doc.Limits,
            ValidUntil = doc.ValidUntil, GraceEndsAt = graceEnds
        };
        var endDate = Date(doc.ValidUntil);

        if (now < doc.ValidUntil)
        {
            var days = DaysUntil(now, doc.ValidUntil);
            // More than 30 days left (31 or more after rounding up) is plain Active with no
            // message.
            if (days > 30)
                return s with { Status = LicenseStatus.Active, NewWorkAllowed = true, DaysLeft = days,
                    Severity = LicenseSeverity.None, Label = "Активна" };
            // With 7 days or fewer, severity rises to Warning and a banner appears; with 8 to 30
            // days it stays Advisory without a banner. For example, 4.25 days before the end,
            // DaysUntil gives 5, so this is Warning.
            var last = days <= 7;
            return s with {
                Status = LicenseStatus.ExpiringSoon, NewWorkAllowed = true, DaysLeft = days,
                Severity = last ? LicenseSeverity.Warning : LicenseSeverity.Advisory, Label = "Скоро истекает",
                Problem = $"Лицензия действует до {endDate} — осталось {Days(days)}. Продлите её заранее: новую лицензию можно установить в любой момент, переустановка не нужна.",
                Banner = last
                    ? $"Лицензия СкладСкан истекает через {Days(days)} ({endDate}). Продлите её: «Настройка → Лицензия»."
                    : null
            };
        }

        // During grace new work is still allowed, but severity is already Critical.
        if (now < graceEnds)
        {
            // Counts down to the end of grace, not to ValidUntil: 2.1 days after expiry leaves 4.9
            // days, shown as 5.
            var left = DaysUntil(now, graceEnds);
            return s with {
                Status = LicenseStatus.Grace, NewWorkAllowed = true, DaysLeft = left,
                Severity = LicenseSeverity.Critical, Label = "Льготный период",
                Problem = $"Срок лицензии закончился {endDate}. Льготный период до {Date(graceEnds)}: склад работает как обычно. Установите новую лицензию, иначе новые задания станут недоступны.",
                Banner = $"Срок лицензии СкладСкан закончился {endDate}. Льготный период — ещё {Days(left)}: установите новую лицензию."
            };
        }

        // Past grace, LapsedAt is the end of grace, not ValidUntil.
        return s with {
            Status = LicenseStatus.Expired, NewWorkAllowed = false, DaysLeft = 0,
            LapsedAt = graceEnds, Severity = LicenseSeverity.Critical, Label = "Истекла",
            Problem = $"Лицензия истекла {endDate} (льготный период закончился {Date(graceEnds)}). " +
                      "Новые приёмки, отгрузки и задания из 1С недоступны. " +
                      "Начатую работу можно завершить; данные, отчёты, резервные копии и выгрузка доступны. Установите новую лицензию — переустановка не нужна.",
            Banner = "Лицензия СкладСкан истекла — новые задания недоступны. Начатую работу можно завершить. Установите новую лицензию («Настройка → Лицензия»)."
        };
    }

    /// <summary>
    /// The trial window is 30 days from the anchor's first-seen time; without an anchor, firstSeen
    /// is now and the full 30 days remain.
    /// </summary>
    private static LicenseSnapshot ForEvaluation(LicenseSnapshot s, LicenseAnchor? anchor, DateTimeOffset now,
        string? released, VerifiedLicense? upcoming, IReadOnlySet<LicenseFeature> all, VerifiedLicense? last)
    {
        var firstSeen = anchor?.FirstSeenUtc ?? now;
        var ends = firstSeen.AddDays(30);
        // A release ends the trial as well, even inside the 30 days.
        var inWindow = now < ends && released is null;
        var left = inWindow ? DaysUntil(now, ends) : 0;
        // Appended to every message below, so an installed future licence is mentioned in each
        // case.
        var pending = upcoming is { } u ? $" Установлена лицензия, которая начнёт действовать {Date(u.Document.ValidFrom)}." : "";
        // License is filled only for a released licence; otherwise evaluation mode shows no
        // licence.
        s = s with {
            Status = LicenseStatus.NotLicensed, Features = all, Limits = LicensePolicy.EvaluationLimits,
            License = released is not null ? last : null,
            Evaluation = new EvaluationInfo(firstSeen, ends, left, inWindow)
        };

        // A release is checked before the window, so it always blocks new work.
        if (released is not null)
            return s with {
                NewWorkAllowed = false, LapsedAt = now, Severity = LicenseSeverity.Critical, Label = "Лицензия перенесена",
                Problem = $"Лицензия {released} перенесена на другой компьютер и здесь больше не действует. Новые задания недоступны; данные и отчёты доступны." + pending,
                Banner = "Лицензия СкладСкан перенесена на другой компьютер — новые задания здесь недоступны."
            };

        // In the last 7 days severity is Advisory and a banner appears; earlier it is Attention
        // with no banner.
        if (inWindow)
            return s with {
                NewWorkAllowed = true, Severity = left <= 7 ? LicenseSeverity.Advisory : LicenseSeverity.Attention,
                Label = "Пробный период: осталось " + Days(left),
                Problem = $"Лицензия не установлена. Пробный период до {Date(ends)}: все модули доступны. Создайте запрос на активацию и отправьте его нам." + pending,
                Banner = left <= 7
                    ? $"Пробный период СкладСкан заканчивается через {Days(left)}. Установите лицензию: «Настройка → Лицензия»."
                    : null
            };

        // After the window, LapsedAt is the window's end.
        return s with {
            NewWorkAllowed = false, LapsedAt = ends, Severity = LicenseSeverity.Critical, Label = "Пробный период закончился",
            Problem = $"Пробный период закончился {Date(ends)}. Новые приёмки, отгрузки и задания из 1С недоступны; начатую работу можно завершить, данные и резервные копии доступны. " +
                      "Создайте запрос на активацию и установите лицензию." + pending,
            Banner = "Пробный период СкладСкан закончился — новые задания недоступны. Установите лицензию («Настройка → Лицензия»)."
        };
    }

    /// <summary>
    /// Rounds up, so any part of a day counts as a full day (0.2 days gives 1), and a past end is
    /// clamped to 0.
    /// </summary>
    public static int DaysUntil(DateTimeOffset now, DateTimeOffset end)
        => Math.Max(0, (int)Math.Ceiling((end - now).TotalDays));

    /// <summary>For banners and messages: the licensee reads the days, not the time of day.</summary>
    public static string Date(DateTimeOffset t) =>
        t.ToLocalTime().ToString("dd.MM.yyyy", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));

    /// <summary>
    /// Chooses the Russian plural form: numbers ending in 11–14 take the "дней" form; otherwise a
    /// last digit of 1 takes "день" and 2–4 take "дня". For example, 21 gives "21 день", 12 gives
    /// "12 дней" and 23 gives "23 дня".
    /// </summary>
    public static string Days(int n) =>
        (n % 100) switch { >= 11 and <= 14 => $"{n} дней", _ =>
            (n % 10) switch { 1 => $"{n} день", >= 2 and <= 4 => $"{n} дня", _ => $"{n} дней" } };
}
