using System;

namespace FlashTool.Services;

/// <summary>
/// Canonical driver state published by DriverService (single source of truth).
/// </summary>
public sealed record DriverState(
    DriverStatus Status,
    string? Details,
    DateTimeOffset TimestampUtc);
