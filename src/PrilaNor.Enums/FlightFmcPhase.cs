/*
 * FMC-reported flight phases, each tagged with a DescriptionAttribute label; Unknown comes first,
 * so it is 0 and the default.
 */
using System.ComponentModel;

namespace PrilaNor.Enums
{
    public enum FlightFmcPhase
    {
        [Description("Unknown")]
        Unknown,

        [Description("At Origin")]
        AtOrigin,

        [Description("Departure")]
        Departure,

        [Description("Enroute")]
        Enroute,

        [Description("Arrival")]
        Arrival,

        [Description("Approach")]
        Approach
    }
}
