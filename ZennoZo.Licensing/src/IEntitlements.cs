using System.Collections.Generic;

namespace ZennoZo.Licensing
{
    /// <summary>
    /// Обёртка над текущим снимком, удобная там, где нужен ответ на конкретный вопрос. Все проверки —
    /// по последнему снимку оценщика.
    /// </summary>
    public interface IEntitlements
    {
        LicenseStatus State { get; }

        LicenseSnapshot Snapshot { get; }

        bool CanStartNewWork { get; }

        bool HasFeature(LicenseFeature feature);

        /// <summary>
        /// The keys must include soft-deleted ones, as EnsureWarehouse requires, so that removed
        /// rows still count toward the warehouse limit.
        /// </summary>
        bool CanUseWarehouse(string warehouseKey, IReadOnlyCollection<string> existingWarehouseKeys);

        /// <summary>Актуальная оценка с инвентаризацией устройств. Вызывается при выдаче кода привязки.</summary>
        bool CanPairAnotherDevice(IReadOnlyCollection<DeviceSlot> devices);

        /// <summary>
        /// Enforcing counterpart of CanStartNewWork for a specific gated operation; it judges by
        /// the same latest snapshot.
        /// </summary>
        void EnsureNewWork(LicenseGate gate);

        /// <summary>
        /// <paramref name="existingWarehouseKeys"/> — каждый ключ, уже зафиксированный хотя бы на
        /// одной строке, ВКЛЮЧАЯ soft‑deleted, а не только видимые в данный момент.
        /// </summary>
        void EnsureWarehouse(string warehouseKey, IReadOnlyCollection<string> existingWarehouseKeys);

        /// <summary>Инвентаризация активных устройств во всей БД; см. <see cref="CanPairAnotherDevice"/>.</summary>
        void EnsureCanPairDevice(IReadOnlyCollection<DeviceSlot> devices);
    }
}
