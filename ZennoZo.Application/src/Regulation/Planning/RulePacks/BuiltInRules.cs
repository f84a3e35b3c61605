/*
 * Defines the rule set shipped with the application. Each rule names an external system, an
 * operation name, an outcome, the warehouse events it applies to, and whether it yields one action
 * per event or one per consignment. Optional filters narrow a rule by business transaction, our
 * role and transport mode, and the Rule helper turns every omitted filter into an empty list. No
 * pack hash is set here; the pack service and the planner treat a set without a pack hash as
 * built-in.
 */
using ZennoZo.Domain.Regulation.Planning;
using ZennoZo.Domain.Sync;

namespace ZennoZo.Application.Regulation.Planning.RulePacks;

/// <summary>
/// Правила, поставляемые с программой: действуют, пока не установлен подписанный пакет новее.
/// Покрывают внутрироссийские сделки; прочие случаи планировщик показывает как «нужна настройка».
/// Имена операций — те, что ищут исполнители (ЭДО, Меркурий, ЭТрН).
/// </summary>
public static class BuiltInRules
{
    /// <summary>
    /// Used as the rule set version and shown as the version of the built-in entry in the pack
    /// list.
    /// </summary>
    public const string Version = "0.1";

    /// <summary>
    /// Shared event list for rules that apply to both supplier receipts and customer returns.
    /// </summary>
    private static readonly WarehouseEventType[] Receipts =
        [WarehouseEventType.ReceiptAccepted, WarehouseEventType.ReturnReceived];

    /// <summary>
    /// Each call returns a new set, so callers never share list instances. The operation names
    /// "ACCEPTANCE", "UPD_BUYER_TITLE", "UPD_SELLER_TITLE", "VSD_INCOMING", "VSD_OUTGOING" and
    /// "INVENTORY" are the ones the planning service maps to operation kinds. Честный ЗНАК and ЭТрН
    /// are matched by system only, so "T1" and "T3" do not affect linking. The Честный ЗНАК and ЭДО
    /// rules are limited to Domestic transactions, and the ЭТрН rules additionally to our role and
    /// road transport. onec.outbound is the only rule whose outcome is NotRequired.
    /// </summary>
    public static RegulatoryRuleSet Create() => new(Version,
    [
        Rule("onec.receipt", ExternalSystem.OneC, "ACCEPTANCE", PlannedActionOutcome.Required,
            [.. Receipts, WarehouseEventType.ReceiptPlaced], ActionGranularity.Event,
            "1С: итоги приёмки и размещения", "Приёмка и размещение записываются в 1С документом поступления.",
            "учётная политика организации"),
        Rule("onec.outbound", ExternalSystem.OneC, "NONE", PlannedActionOutcome.NotRequired,
            [WarehouseEventType.ShipmentDispatched, WarehouseEventType.StopDelivered, WarehouseEventType.WriteOff, WarehouseEventType.RetailSale],
            ActionGranularity.Event, "1С: не требуется", "Отгрузку и списание 1С оформляет сама по своему заказу.",
            "учётная политика организации"),
        Rule("chestnyznak.acceptance", ExternalSystem.ChestnyZnak, "ACCEPTANCE", PlannedActionOutcome.Required,
            Receipts, ActionGranularity.Consignment, "Честный ЗНАК: приёмка кодов",
            "Получатель маркированного товара подтверждает приёмку кодов по УПД.",
            "постановление Правительства РФ № 1956", [BusinessTransaction.Domestic]),
        Rule("edo.buyer", ExternalSystem.Edo, "UPD_BUYER_TITLE", PlannedActionOutcome.Required,
            Receipts, ActionGranularity.Consignment, "ЭДО: титул покупателя УПД",
            "Маркированный товар принимается по электронному УПД; получатель подписывает титул покупателя.",
            "постановление Правительства РФ № 1956", [BusinessTransaction.Domestic]),
        Rule("edo.seller", ExternalSystem.Edo, "UPD_SELLER_TITLE", PlannedActionOutcome.Required,
            [WarehouseEventType.ShipmentDispatched], ActionGranularity.Consignment, "ЭДО: УПД продавца",
            "Маркированный товар передаётся по электронному УПД, по одному на точку доставки.",
            "постановление Правительства РФ № 1956", [BusinessTransaction.Domestic]),
        Rule("mercury.incoming", ExternalSystem.Mercury, "VSD_INCOMING", PlannedActionOutcome.Required,
            Receipts, ActionGranularity.Consignment, "Меркурий: гашение входящих ВСД",
            "Поднадзорный груз принимается гашением ветеринарных сопроводительных документов.",
            "приказ Минсельхоза России № 589"),
        Rule("mercury.outgoing", ExternalSystem.Mercury, "VSD_OUTGOING", PlannedActionOutcome.Required,
            [WarehouseEventType.ShipmentReadyToDispatch], ActionGranularity.Consignment, "Меркурий: оформление ВСД на отгрузку",
            "Перемещение поднадзорного груза сопровождается ВСД, оформленным до отправки.",
            "приказ Минсельхоза России № 589"),
        Rule("mercury.inventory", ExternalSystem.Mercury, "INVENTORY", PlannedActionOutcome.Required,
            [WarehouseEventType.WriteOff, WarehouseEventType.RetailSale], ActionGranularity.Event, "Меркурий: списание со складского журнала",
            "Выбытие поднадзорной продукции вне отгрузки отражается инвентаризацией в журнале Меркурия.",
            "приказ Минсельхоза России № 589"),
        Rule("etrn.shipper", ExternalSystem.Etrn, "T1", PlannedActionOutcome.Required,
            [WarehouseEventType.ShipmentDispatched], ActionGranularity.Consignment, "ЭТрН: титул грузоотправителя",
            "Автомобильная перевозка оформляется электронной транспортной накладной.",
            "постановление Правительства РФ № 2200", Roles: [OurRole.Sender], Transport: [TransportMode.Road]),
        Rule("etrn.consignee", ExternalSystem.Etrn, "T3", PlannedActionOutcome.Required,
            Receipts, ActionGranularity.Consignment, "ЭТрН: титул грузополучателя",
            "Грузополучатель подписывает в ЭТрН приём груза.",
            "постановление Правительства РФ № 2200", Roles: [OurRole.Recipient], Transport: [TransportMode.Road]),
    ], "Встроенные правила СкладСкан")
    {
        // Origin label of the set; for an installed pack the pack list shows that pack's own
        // PackSource instead.
        PackSource = "встроенные",
    };

    /// <summary>
    /// The capitalised parameter names are used as named arguments by the ЭТрН rules. Omitted
    /// filters become empty lists, never null.
    /// </summary>
    private static RegulatoryRule Rule(
        string id, ExternalSystem system, string operation, PlannedActionOutcome outcome,
        IReadOnlyList<WarehouseEventType> events, ActionGranularity granularity,
        string title, string explanation, string source,
        IReadOnlyList<BusinessTransaction>? Transactions = null,
        IReadOnlyList<OurRole>? Roles = null, IReadOnlyList<TransportMode>? Transport = null) => new()
    {
        Id = id, System = system, Operation = operation, Outcome = outcome, Events = events,
        Granularity = granularity, Title = title, Explanation = explanation, Source = source,
        Transactions = Transactions ?? [], Roles = Roles ?? [], Transport = Transport ?? [],
    };
}
