/*
 * Distinguishes the two kinds of entitlement: a trial or a license.
 */
namespace QuaroRia.Services;

public enum EntitlementKind
{
    Trial,
    License,
}
