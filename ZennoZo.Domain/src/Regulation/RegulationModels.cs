/*
 * Enumerations for a profile's source and the ChestnyZnak mode.
 */
namespace ZennoZo.Domain.Regulation;

public enum ProfileSource { OneC, ChestnyZnak, Manual }

public enum ChestnyZnakMode { None, Quantity, Individual, Aggregate }
