using System;

namespace QuaroRia.Services;

/// <summary>
/// ExpiresAt is measured against the current UTC time to show remaining access.
/// </summary>
public sealed record EntitlementInfo(
    EntitlementKind Kind,
    string Identifier,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    bool IsOffline);

public sealed record ActivationResult(
    bool Success,
    string Message,
    EntitlementInfo? Entitlement = null);
