/*
 * Immutable route plan with a required vehicle and planned date, plus optional driver, route id
 * and carrier.
 */
using System;

namespace ZennoZo.Domain.Outbound;

public sealed record RouteInfo(
  Vehicle         Vehicle,
  DateOnly        PlannedDate,
  Driver?         Driver    = null,
  string?         RouteId   = null,
  Party?          Carrier   = null);
