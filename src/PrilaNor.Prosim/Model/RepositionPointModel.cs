/*
 * Maps one saved aircraft reposition point to a row of the RepositionPoints table through LinqToDB
 * attributes. A row holds an airport and a name for listing, the position and attitude values to
 * apply, and optional autopilot and radio settings. Fields marked CanBeNull = false must be
 * supplied on insert, and the Length values set the string column sizes.
 */
using System;
using LinqToDB.Mapping;

namespace PrilaNor.Prosim.Model
{
    [Table("RepositionPoints")]
    public class RepositionPointModel
    {
        /// <summary>
        /// The database generates Id on insert, so a new object keeps the default zero until it is
        /// saved.
        /// </summary>
        [PrimaryKey, Identity]
        public int Id { get; set; }

        [Column(CanBeNull = true, Length = 10)]
        public string AirportCode { get; set; }

        [Column(CanBeNull = true, Length = 500)]
        public string AirportName { get; set; }

        [Column(CanBeNull = false, Length = 200)]
        public string PositionName { get; set; }

        
        /// <summary>
        /// No Length is given, so the mapping puts no size cap on Description.
        /// </summary>
        [Column(CanBeNull = true)]
        public string Description { get; set; }

        [Column(CanBeNull = true, Length = 50)]
        public string GroupName { get; set; }

        [Column(CanBeNull = false)]
        public double Latitude { get; set; }

        [Column(CanBeNull = false)]
        public double Longitude { get; set; }

        [Column(CanBeNull = false)]
        public double Altitude { get; set; }

        [Column(CanBeNull = false)]
        public double HeadingMagnetic { get; set; }

        [Column(CanBeNull = false)]
        public double Pitch { get; set; }

        [Column(CanBeNull = false)]
        public double Bank { get; set; }

        [Column(CanBeNull = false)]
        public double Ias { get; set; }

        [Column(CanBeNull = false)]
        public bool OnGround { get; set; }

        /// <summary>
        /// Nullable, so a point can be stored without any last reposition time.
        /// </summary>
        [Column(CanBeNull = true)]
        public DateTime? LastRepositioned { get; set; }

        // Optional simulator flags / radios
        [Column(CanBeNull = true)]
        public bool TuneIls { get; set; }

        [Column(CanBeNull = true)]
        public bool TuneCourse { get; set; }

        [Column(CanBeNull = true)]
        public bool VNav { get; set; }

        [Column(CanBeNull = true)]
        public bool LNav { get; set; }

        /// <summary>
        /// Seven characters hold a text value such as 118.000 with no room to spare.
        /// </summary>
        [Column(CanBeNull = true, Length = 7)]
        public string Com1Active { get; set; }

        [Column(CanBeNull = true, Length = 7)]
        public string Com1Standby { get; set; }

        [Column(CanBeNull = true, Length = 7)]
        public string Com2Active { get; set; }

        [Column(CanBeNull = true, Length = 7)]
        public string Com2Standby { get; set; }
    }
}
