/*
 * Holds a document's type, format and raw bytes; record equality compares Body by array reference,
 * not contents.
 */
using Microsoft.Extensions.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ZennoZo.Adapters.ChestnyZnak;
public sealed record ChestnyZnakDocument(string Type, string Format, byte[] Body);
