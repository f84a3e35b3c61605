namespace ZennoZo.Domain.Regulation;

public enum RegulatedOperation { Receiving, Shipping, Transfer, Return, Inventory }

/// <summary>
/// Numbered by position; append new sources at the end to keep stored values.
/// </summary>
public enum ProfileSource { OneC, ChestnyZnak, Manual }

public enum ChestnyZnakMode { None, Quantity, Individual, Aggregate }
