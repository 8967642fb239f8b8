/*
 * Flight stages from shutdown through taxi, takeoff, climb, cruise, approach and landing to
 * shutdown at destination, each carrying a DescriptionAttribute display label. Values are implicit
 * in declaration order, so ShutdownAtDestination is 16.
 */
using System.ComponentModel;

namespace PrilaNor.Enums
{
    public enum FlightPhase
    {
        /// <summary>
        /// Common is 0, so an unassigned FlightPhase reads as Common, not Unknown.
        /// </summary>
        [Description("Common")]
        Common,

        [Description("Unknown")]
        Unknown,

        [Description("Shutdown")]
        Shutdown,

        [Description("Startup")]
        Startup,

        [Description("Ready for Taxi")]
        ReadyForTaxi,

        [Description("Taxi (Out)")]
        Taxiing,

        [Description("On runway")]
        OnRunway,

        [Description("Take-Off")]
        Takeoff,

        [Description("Climbing")]
        Climbing,

        [Description("Cruising")]
        Cruising,

        [Description("Arrival")]
        Arrival,

        [Description("Approach")]
        Approach,

        [Description("Approach (Final)")]
        FinalApproach,

        [Description("Landed")]
        Landed,

        [Description("Taxi (In)")]
        TaxiIn,

        [Description("Parked (Dest)")]
        ParkedAtDestination,

        [Description("Shutdown (Dest")]
        ShutdownAtDestination,
    }
}
