/*
 * Names the five kinds of warehouse operation the regulation model tells apart.
 */
namespace ZennoZo.Domain.Regulation;

public enum RegulatedOperation { Receiving, Shipping, Transfer, Return, Inventory }
