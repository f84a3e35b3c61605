/*
 * Immutable driver details with record value equality; only the name is required.
 */
namespace ZennoZo.Domain.Outbound;

public sealed record Driver(
  string  Name,
  string? LicenseNumber = null,
  string? Phone         = null,
  string? ExternalId    = null);
