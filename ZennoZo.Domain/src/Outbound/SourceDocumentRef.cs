/*
 * Immutable reference to a source document by kind and id, with optional number and date.
 */
using System;

namespace ZennoZo.Domain.Outbound;

public sealed record SourceDocumentRef(
  string          Kind,
  string          Id,
  string?         Number = null,
  DateOnly?       Date   = null);
