#nullable enable
using System;

namespace ZennoZo.Domain.Mercury;

/// <summary>
/// Результат дерева решений по одному ВСД; <c>null</c> в <c>Type</c> означает отсутствие
/// транзакции — это нормальный исход, не ошибка разбора.
/// </summary>
public sealed record MercuryTransactionDecision(MercuryTransactionType? Type, string Reason)
{
    /// <summary>Истина, если тип транзакции определён.</summary>
    public bool Decided => Type != null;
}
