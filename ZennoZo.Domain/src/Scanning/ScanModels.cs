/*
 * Enumerations for scanned code kind and reconciliation mode; CodeKind defaults to Invalid.
 */
namespace ZennoZo.Domain.Scanning;

public enum CodeKind { Invalid, Gtin, MarkingCode, Sscc, Manual }

public enum ReconciliationMode { Quantity, Individual, Aggregate }
