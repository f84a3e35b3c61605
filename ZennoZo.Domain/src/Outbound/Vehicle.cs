/*
 * Vehicle record that checks whether a scanned code matches its Id or Plate, ignoring spaces,
 * hyphens and case.
 */
using System;

namespace ZennoZo.Domain.Outbound;

public sealed record Vehicle(
  string  Id,
  string  Plate,
  string? Description  = null,
  string? TrailerPlate = null)
{
  public bool Matches(string scanned)
  {
    var target = Normalize(scanned);
    // Blank or hyphen-only scans normalize to empty and never match.
    return target.Length > 0 && (target == Normalize(Id) || target == Normalize(Plate));
  }

  /// <summary>
  /// Null becomes empty, so "ab-12 3" and plate "AB123" compare equal.
  /// </summary>
  private static string Normalize(string? v) =>
    string.Concat(System.Linq.Enumerable.Where(v ?? "", c => !char.IsWhiteSpace(c) && c != '-')).ToUpperInvariant();
}
