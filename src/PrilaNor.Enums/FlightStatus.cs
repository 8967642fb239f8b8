/*
 * Flight stages for status tracking; Unknown is pinned to 0 so a default value reads as Unknown.
 */
namespace PrilaNor.Enums
{
    public enum FlightStatus
    {
        Unknown = 0,
        Preflight,
        Boarding,
        Pushback,
        SafetyBriefing,
        Taxi,
        Takeoff,
        InitialClimb,
        Cruise,
        TopOfDescent,
        Approach,
        FinalApproach,
        Landing,
        Shutdown,
        Disembark
    }
}
