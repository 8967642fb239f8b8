/*
 * Announcement cues for each flight stage plus Custom; Preflight is 0 here but 1 in FlightStatus.
 */
namespace PrilaNor.Enums
{
    public enum FlightAnnouncement
    {
        Preflight,
        Boarding,
        Pushback,
        SafetyBriefing,
        Taxi,
        Takeoff,
        InitialClimb,
        Cruise,
        TopOfDescent,
        FinalApproach,
        Landing,
        Shutdown,
        Disembark,
        Custom
    }
}
