using System.Collections.Generic;

namespace ZennoZo.Domain.Edo;

/// <summary>Строка УПД, фиксируемая при приемке: отдельно принятое, поврежденное и отказанное.</summary>
/// <param name="LineNo">Номер строки.</param>
/// <param name="Gtin">GTIN товара.</param>
/// <param name="Name">Наименование товара.</param>
/// <param name="Accepted">Количество единиц, принятых.</param>
/// <param name="Damaged">Количество единиц, принятых с повреждением.</param>
/// <param name="Rejected">Количество единиц, отказанных.</param>
/// <param name="TakenCodes">Коды принятых единиц.</param>
/// <param name="DamagedCodes">Коды принятых, но поврежденных единиц.</param>
/// <param name="RejectedCodes">Коды отказанных единиц.</param>
public sealed record ReceivedLine(int LineNo, string Gtin, string Name, decimal Accepted, decimal Damaged,
    decimal Rejected, IReadOnlyList<string> TakenCodes, IReadOnlyList<string> DamagedCodes,
    IReadOnlyList<string> RejectedCodes);
