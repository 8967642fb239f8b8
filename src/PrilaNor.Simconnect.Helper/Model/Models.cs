/*
 * Plain data carriers between the SimConnect wrapper and the rest of the program. They hold
 * received object data, assigned object ids, definition variables and a creation position. They
 * also hold tracked AI aircraft and the body of a parked-aircraft request.
 */
using PrilaNor.Simconnect.Helper.Enum;

namespace PrilaNor.Simconnect.Helper.Model
{
    public class SimObjectDataEventArgs
    {
        public RequestsEnum Request { get; set; }
        public uint ObjectID { get; set; }

        /// <summary>The struct registered for the request's data definition.</summary>
        public object[] Data { get; set; }
    }

    public class AssignedObjectIdEventArgs
    {
        public uint RequestId { get; set; }
        public uint ObjectId { get; set; }
    }

    public class DataDefinitionVariable
    {
        public string Name { get; set; }
        public string Unit { get; set; }
        public SimDataType DataType { get; set; }
        public float Epsilon { get; set; }
    }

    /// <summary>Where a created object starts.</summary>
    public struct SIMCONNECT_INITPOSITION
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public double Pitch;
        public double Bank;
        public double Heading;
        /// <summary>
        /// A uint flag rather than a bool, as in SimConnect's own structure: nonzero means on the
        /// ground.
        /// </summary>
        public uint OnGround;
        public uint Airspeed;
    }

    /// <summary>An AI aircraft asked of the simulator, with the object id it was given.</summary>
    public class TrackedAircraft
    {
        public uint RequestId { get; set; }
        public string Title { get; set; }
        public string TailNumber { get; set; }
        public int FlightNumber { get; set; }
        public string Plan { get; set; }
        public bool TouchAndGo { get; set; }
        /// <summary>
        /// Stored as float while AICreateEnrouteATCAircraft takes a double; widening float to
        /// double is exact.
        /// </summary>
        public float FlightPlanPosition { get; set; }
        public string AirportId { get; set; }
        public uint ObjectId { get; set; }
    }

    /// <summary>The body of POST /traffic/parked.</summary>
    public class AtcParkedAircraft
    {
        /// <summary>
        /// Matches the title, tail number and airport arguments of CreateParkedAtcAircraft.
        /// </summary>
        public string Title { get; set; }
        public string TailNumber { get; set; }
        public string AirportId { get; set; }
    }
}
