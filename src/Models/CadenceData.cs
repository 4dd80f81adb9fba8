/*
 * Carries one reading of wheel and crank revolution counters with their event times, each of which
 * may be absent, plus a cadence value; ToString reports any missing part instead of failing on
 * nulls.
 */
namespace QuaroRia.Models;

public sealed class CadenceData
{
    public uint? CumulativeWheelRevolutions { get; init; }

    public ushort? LastWheelEventTime { get; init; }

    public ushort? CumulativeCrankRevolutions { get; init; }

    public ushort? LastCrankEventTime { get; init; }

    /// <summary>
    /// Unlike the counters, this has a setter, so a cadence worked out later can be attached; while
    /// null it prints as calculating.
    /// </summary>
    public double? CadenceRpm { get; set; }

    public override string ToString()
    {
        var wheel = CumulativeWheelRevolutions.HasValue
            ? $"Wheel revs: {CumulativeWheelRevolutions}, event time: {LastWheelEventTime}"
            : "Wheel: not present";

        var crank = CumulativeCrankRevolutions.HasValue
            ? $"Crank revs: {CumulativeCrankRevolutions}, event time: {LastCrankEventTime}"
            : "Crank: not present";

        var cadence = CadenceRpm.HasValue ? $"Cadence RPM: {CadenceRpm:F1}" : "Cadence RPM: calculating";

        return $"{wheel}; {crank}; {cadence}";
    }
}
