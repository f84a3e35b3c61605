/*
 * Turns one warehouse event into an ordered list of planned actions for external systems, each
 * with a Russian explanation. For every consignment line, IsRelevant picks the candidate systems,
 * and the rules that are valid at the event time and match the event, consignment and line compete
 * by priority. The winning rules, or a "needs configuration" entry when nothing matches or top
 * rules disagree, feed keyed Builder instances that merge lines sharing a system, rule and scope.
 * After all lines are processed, the builders are sorted by system order and key and then rendered
 * into PlannedExternalAction records.
 */
using System.Globalization;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Domain.Regulation.Planning;

/// <summary>
/// Правила предметной области: какая внешняя система требует обработки когда и по какой операции.
/// Правила с источником и версией каждого правила берутся из <see cref="RegulatoryRuleSet"/>.
/// </summary>
public sealed class RegulatoryOperationPlanner
{
    /// <summary>
    /// Called once per Plan and on every Rules read, so a caller can supply a different rule set
    /// between calls without rebuilding the planner.
    /// </summary>
    private readonly Func<RegulatoryRuleSet> _rules;

    /// <summary>
    /// Wraps the fixed set in a lambda so both constructors go through the same delegate.
    /// </summary>
    public RegulatoryOperationPlanner(RegulatoryRuleSet rules)
        : this(() => rules) { }

    public RegulatoryOperationPlanner(Func<RegulatoryRuleSet> rules)
    {
        _rules = rules;
    }

    /// <summary>Правила, которыми сейчас считается план.</summary>
    public RegulatoryRuleSet Rules => _rules();

    /// <summary>Системы, которые в целом могут затрагивать событие такого типа и груза.</summary>
    public static readonly IReadOnlyList<ExternalSystem> Systems =
    [
        ExternalSystem.OneC,
        ExternalSystem.Edo,
        ExternalSystem.ChestnyZnak,
        ExternalSystem.Etrn,
        ExternalSystem.Mercury,
    ];

    /// <summary>В общих чертах: система затрагивается событием (<see cref="Plan"/> уточняет строками и правилами).</summary>
    public static bool IsRelevant(ExternalSystem system, WarehouseEvent e, PlanningLine line)
        => e.Type == WarehouseEventType.ShipmentReadyToDispatch
            ? system == ExternalSystem.Mercury && line.MercuryRequired
            : system switch
            {
                ExternalSystem.OneC => true,
                ExternalSystem.ChestnyZnak or ExternalSystem.Edo => line.ChestnyZnakRequired,
                ExternalSystem.Mercury => line.MercuryRequired,
                ExternalSystem.Etrn => line.EtrnRequired || (e.Transport == TransportMode.Road
                    && e.Type is WarehouseEventType.ReceiptAccepted or WarehouseEventType.ShipmentDispatched or WarehouseEventType.StopDelivered or WarehouseEventType.ReturnReceived),
                _ => false,
            };

    /// <summary>
    /// Builds the plan in two passes: first it fills builders keyed by system, operation, rule and
    /// scope, then it sorts them and renders each one into an action.
    /// </summary>
    public RegulatoryPlan Plan(WarehouseEvent e)
    {
        // The rules are read once per call, so the matching, the Version and the PackSha256 placed
        // in the result all come from the same rule set.
        var rules = _rules();
        // Only rules valid at the event's OccurredAt take part; rules outside their validity
        // window are never reported, not even as overridden.
        var applicable = rules.Rules.Where(r => r.IsValidAt(e.OccurredAt)).ToList();
        var builders = new List<Builder>();
        // Finds a builder by exact key or appends a new one, so repeated keys from different lines
        // or consignments merge into a single action. Insertion order does not matter because the
        // final list is re-sorted.
        Builder Get(string key, Func<Builder> create)
        {
            var b = builders.FirstOrDefault(x => x.Key == key);
            if (b is null) { builders.Add(b = create()); }
            return b;
        }

        foreach (var c in e.Consignments)
        {
            foreach (var line in c.Lines)
            {
                foreach (var system in Systems.Where(s => IsRelevant(s, e, line)))
                {
                    var matching = applicable.Where(r => r.System == system && r.Matches(e, c, line)).ToList();
                    // With no matching rule, the key uses "?" for operation and rule, so all
                    // unmatched lines of one system and consignment collapse into one action, for
                    // example "Mercury|?|?|K1".
                    if (matching.Count == 0)
                    {
                        Get($"{system}|?|?|{c.Key}", () => new Builder($"{system}|?|?|{c.Key}", system, null, c.Key, null))
                            .Add(c, line, Array.Empty<RegulatoryRule>(), null);
                        continue;
                    }
                    // Example: priorities 10, 10 and 5 give top = 10, both 10-priority rules in
                    // best, and the 5-priority rule in overridden, which is later listed under
                    // "Вместо".
                    var top = matching.Max(r => r.Priority);
                    var best = matching.Where(r => r.Priority == top).ToList();
                    var overridden = matching.Where(r => r.Priority < top).ToList();
                    // Several top-priority rules with the same outcome are all applied, each as
                    // its own action. Only differing outcomes count as a conflict.
                    if (best.Select(r => r.Outcome).Distinct().Count() > 1)
                    {
                        // Одинаковый приоритет, разный смысл: план не выбирает сам.
                        var conflict = $"Правила {string.Join(", ", best.Select(w => $"{w.Id} v{w.Version}"))} противоречат друг другу (одинаковый приоритет {top}).";
                        // Uses the same key as the no-match case, so the conflict text becomes a
                        // hint on that same unresolved action instead of a separate one.
                        Get($"{system}|?|?|{c.Key}", () => new Builder($"{system}|?|?|{c.Key}", system, null, c.Key, null))
                            .Add(c, line, Array.Empty<RegulatoryRule>(), conflict);
                        continue;
                    }
                    foreach (var rule in best)
                    {
                        // Event granularity merges lines across all consignments. Consignment
                        // granularity gives one action per consignment. Any other granularity
                        // splits further by product group, and a missing group is keyed as "-".
                        var (consignment, group) = rule.Granularity switch
                        {
                            ActionGranularity.Event => ((string?)null, (string?)null),
                            ActionGranularity.Consignment => (c.Key, null),
                            _ => (c.Key, line.ProductGroup ?? "-"),
                        };
                        // Example: system Edo, operation Send, rule R1, consignment K1 and group
                        // milk give "Edo|Send|R1|K1/milk". With Event granularity the key is
                        // "Edo|Send|R1|*".
                        var key = $"{system}|{rule.Operation}|{rule.Id}|{consignment ?? "*"}{(group is null ? "" : "/" + group)}";
                        Get(key, () => new Builder(key, system, rule, consignment, group))
                            .Add(c, line, overridden, null);
                    }
                }
            }
        }

        // Primary order is each system's position in Systems. The ordinal key comparison then
        // makes the output order deterministic within a system.
        var actions = builders
            .OrderBy(b => Systems.ToList().IndexOf(b.System))
            .ThenBy(b => b.Key, StringComparer.Ordinal)
            .Select(b => b.Build(e)).ToList();

        // The plan records the rule set version and pack hash so the result can be tied to the
        // exact rules it was computed from.
        return new RegulatoryPlan(e, rules.Version, actions, rules.PackSha256);
    }

    /// <summary>
    /// Accumulates the lines, overridden rules and hints for one action key, and renders them into
    /// a PlannedExternalAction once all lines are in.
    /// </summary>
    private sealed class Builder
    {
        /// <summary>
        /// Holds each consignment and line pair at most once, identified by consignment key plus
        /// line number.
        /// </summary>
        private readonly List<(PlanningConsignment Consignment, PlanningLine Line)> _lines = new();
        /// <summary>
        /// Sorted ordinal sets keep the overridden and hint texts unique and in a stable order,
        /// regardless of the order in which lines arrived.
        /// </summary>
        private readonly SortedSet<string> _overridden = new(StringComparer.Ordinal);
        private readonly SortedSet<string> _hints = new(StringComparer.Ordinal);

        public Builder(string key, ExternalSystem system, RegulatoryRule? rule, string? consignment, string? group)
        {
            Key = key;
            System = system;
            Rule = rule;
            Consignment = consignment;
            GroupName = group;
        }

        public string Key { get; }
        public ExternalSystem System { get; }
        private RegulatoryRule? Rule { get; }
        private string? Consignment { get; }
        private string? GroupName { get; }

        public void Add(PlanningConsignment c, PlanningLine line, IEnumerable<RegulatoryRule> overridden, string? hint)
        {
            // Repeated Add calls for the same line do not duplicate it, but their overridden rules
            // and hint are still merged in.
            if (!_lines.Any(x => x.Consignment.Key == c.Key && x.Line.LineNo == line.LineNo))
            {
                _lines.Add((c, line));
            }
            foreach (var r in overridden) { _overridden.Add($"{r.Id} v{r.Version} (приоритет {r.Priority}: {Outcome(r.Outcome)} {r.Operation})"); }
            if (hint is not null) { _hints.Add(hint); }
        }

        public PlannedExternalAction Build(WarehouseEvent e)
        {
            // Lines from different consignments can share a number, so the numbers are
            // deduplicated and sorted ascending, for example 3, 1, 3 becomes 1, 3.
            var lines = _lines.Select(x => x.Line.LineNo).Distinct().Order().ToList();
            // Codes keep the order of first appearance, with ordinal duplicates removed.
            var codes = _lines.SelectMany(x => x.Line.Codes).Distinct(StringComparer.Ordinal).ToList();
            var facts = Facts(e);
            string reason;
            // A null Rule means either no rule matched or the top rules conflicted, and any
            // conflict texts are already in _hints.
            if (Rule is null)
            {
                var problems = _hints.ToList();
                // An unknown transaction type is reported for every system except 1C, since
                // IsRelevant always includes 1C for non-ready events.
                if (_lines.Any(x => x.Consignment.Transaction == BusinessTransaction.Unknown) && System != ExternalSystem.OneC)
                {
                    problems.Add("Тип сделки не определён: укажите ИНН и страну контрагента или задайте тип сделки в настройках (RegulatoryPlanner).");
                }
                if (System == ExternalSystem.Etrn && e.Transport == TransportMode.Unknown)
                {
                    problems.Add("Вид транспорта не указан (RegulatoryPlanner:ReceiptTransport).");
                }
                // When there is no conflict and no known cause, a generic request to add a rule or
                // refine the data is given instead.
                if (problems.Count == 0) { problems.Add("Добавьте правило в таблицу правил или уточните данные."); }
                reason = $"Не определено — нужна настройка. {SystemName(System)}: нет подходящего правила для: {facts}. {string.Join(" ", problems)}";
            }
            else
            {
                reason = $"{Rule.Explanation} Основание: {facts}. Правило {Rule.Id} v{Rule.Version} (приоритет {Rule.Priority}); источник: {Rule.Source}.";
                // The overridden texts come from lower-priority matches on all merged lines,
                // joined with "; ".
                if (_overridden.Count > 0) { reason += " Вместо: " + string.Join("; ", _overridden) + "."; }
                if (!string.IsNullOrEmpty(Rule.Note)) { reason += " Уточнить: " + Rule.Note; }
            }
            // Without a rule, the operation is "?", the outcome is NeedsConfiguration, and the
            // title is built from the system name. The "-" group placeholder from the key is
            // turned back into null.
            return new PlannedExternalAction(
                Key, System, Rule?.Operation ?? "?", Rule?.Outcome ?? PlannedActionOutcome.NeedsConfiguration,
                Rule?.Title ?? $"{SystemName(System)}: не определено — нужна настройка",
                Consignment, GroupName == "-" ? null : GroupName, Rule?.Id, Rule?.Version, Rule?.Source,
                lines, codes, reason);
        }

        /// <summary>Какие факты документов встали за действием.</summary>
        private string Facts(WarehouseEvent e)
        {
            // The date is formatted invariantly as dd.MM.yyyy, so the text does not depend on the
            // thread culture.
            var parts = new List<string> { "событие «" + EventName(e.Type) + "» " + e.OccurredAt.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) };
            // Gives one entry per consignment, in the order its first line was added to this
            // builder.
            foreach (var c in _lines.Select(x => x.Consignment).DistinctBy(c => c.Key))
            {
                var party = c.Counterparty;
                // Joins only the non-blank parts among name, "ИНН" plus the INN, and country. When
                // no counterparty is set, the parentheses are omitted entirely.
                var who = party is null ? "" : string.Join(", ", new[] { party.Name, party.Inn is null ? null : "ИНН " + party.Inn, party.Country }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
                parts.Add($"{c.Label}{(who.Length > 0 ? " (" + who + ")" : "")} — {TransactionName(c.Transaction)} ({c.TransactionReason})");
            }
            parts.Add("наша роль: " + (e.OurRoles.Count == 0 ? "не указана" : string.Join(" и ", e.OurRoles.Select(RoleName))));
            // The transport mode is listed only for ЭТрН, the one system where IsRelevant looks at
            // it.
            if (System == ExternalSystem.Etrn)
            {
                parts.Add("транспорт: " + TransportName(e.Transport));
            }
            // Lines with the same group, mode and Mercury and ЭТрН flags are summarised together,
            // for example "товарная группа milk, поштучно, Меркурий (строки 1, 4)".
            var marking = _lines.Select(x => x.Line).GroupBy(l => (l.ProductGroup, l.Mode, l.MercuryRequired, l.EtrnRequired))
                .Select(g =>
                {
                    var mode = g.Key.Mode == ChestnyZnakMode.None ? "без маркировки" : "товарная группа " + (g.Key.ProductGroup ?? "не указана") + ", " + ModeName(g.Key.Mode);
                    var svc = (g.Key.MercuryRequired ? ", Меркурий" : "") + (g.Key.EtrnRequired ? ", ЭТрН" : "");
                    return $"{mode}{svc} (строки {string.Join(", ", g.Select(l => l.LineNo).Distinct().Order())})";
                });
            parts.Add(string.Join("; ", marking));
            return string.Join("; ", parts);
        }

        /// <summary>
        /// Any outcome other than Required, including NeedsConfiguration, is shown as "не нужно".
        /// </summary>
        private static string Outcome(PlannedActionOutcome o) => o == PlannedActionOutcome.Required ? "нужно" : "не нужно";
    }

    /// <summary>Короткие русские названия.</summary>
    public static string SystemName(ExternalSystem s) => s switch
    {
        ExternalSystem.OneC => "1С",
        ExternalSystem.ChestnyZnak => "Честный ЗНАК",
        ExternalSystem.Edo => "ЭДО (УПД)",
        ExternalSystem.Mercury => "Меркурий",
        ExternalSystem.Etrn => "ЭТрН",
        _ => s.ToString(),
    };

    /// <summary>
    /// Unlisted event types fall back to the enum name.
    /// </summary>
    public static string EventName(WarehouseEventType t) => t switch
    {
        WarehouseEventType.ReceiptAccepted => "приёмка",
        WarehouseEventType.ReceiptPlaced => "размещение принятого товара",
        WarehouseEventType.ShipmentDispatched => "отгрузка (рейс отправлен)",
        WarehouseEventType.ShipmentReadyToDispatch => "рейс погружен, готов к отправке",
        WarehouseEventType.StopDelivered => "доставка в точку",
        WarehouseEventType.ReturnReceived => "возврат от покупателя",
        WarehouseEventType.WriteOff => "списание",
        WarehouseEventType.RetailSale => "розничная продажа конечному потребителю",
        _ => t.ToString(),
    };

    /// <summary>
    /// Unknown and any unlisted value both read as "тип сделки не определён", matching the hint
    /// text produced in Build.
    /// </summary>
    public static string TransactionName(BusinessTransaction t) => t switch
    {
        BusinessTransaction.Domestic => "сделка по России",
        BusinessTransaction.Import => "импорт",
        BusinessTransaction.EaeuImport => "ввоз из ЕАЭС",
        BusinessTransaction.EaeuExport => "вывоз в ЕАЭС",
        BusinessTransaction.Export => "экспорт",
        BusinessTransaction.Return => "возврат",
        BusinessTransaction.InternalTransfer => "внутреннее перемещение",
        _ => "тип сделки не определён",
    };

    /// <summary>
    /// Unlisted roles fall back to the enum name.
    /// </summary>
    public static string RoleName(OurRole r) => r switch
    {
        OurRole.Recipient => "получатель",
        OurRole.Sender => "отправитель",
        OurRole.Carrier => "перевозчик",
        _ => r.ToString(),
    };

    /// <summary>
    /// TransportMode.Unknown and any unlisted value read as "не указан". None means there is no
    /// transport at all.
    /// </summary>
    public static string TransportName(TransportMode t) => t switch
    {
        TransportMode.Road => "автомобильный",
        TransportMode.Rail => "железнодорожный",
        TransportMode.Air => "воздушный",
        TransportMode.Sea => "морской",
        TransportMode.None => "без перевозки",
        _ => "не указан",
    };

    /// <summary>
    /// Any mode not listed, including None, reads as "без маркировки".
    /// </summary>
    public static string ModeName(ChestnyZnakMode m) => m switch
    {
        ChestnyZnakMode.Quantity => "по количеству",
        ChestnyZnakMode.Individual => "поштучно",
        ChestnyZnakMode.Aggregate => "по кодам упаковок",
        _ => "без маркировки",
    };
}
