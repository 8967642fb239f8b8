/*
 * Maps an announcement and its trigger rows to three linq2db tables. An Announcements row is keyed
 * by its identity Id and owns rows in AnnouncementDataRefs and AnnouncementConditions through
 * their AnnouncementId column. The two association lists stay null unless a query loads them. The
 * NotColumn members hold run-time state that is never stored.
 */
using System.Collections.Generic;
using LinqToDB.Mapping;
using PrilaNor.Sound;

namespace PrilaNor.Announcement.Model
{
    /// <summary>
    /// A cabin or crew announcement: its sound, where it plays, and when.
    /// </summary>
    [Table("Announcements")]
    public class AnnouncementModel
    {
        /// <summary>
        /// Generated by the database on insert; the data ref and condition rows point back to this
        /// value.
        /// </summary>
        [PrimaryKey, Identity]
        public int Id { get; set; }

        /// <summary>
        /// Mapped as not nullable, unlike the other string columns here.
        /// </summary>
        [Column(CanBeNull = false)]
        public string Announcement { get; set; }

        [Column]
        public string FlightPhase { get; set; }

        [Column]
        public string FmcPhase { get; set; }

        [Column]
        public string SoundFile { get; set; }

        [Column]
        public string Device { get; set; }

        /// <summary>0 to 100.</summary>
        [Column]
        public int Volume { get; set; }

        [Column]
        public bool Loop { get; set; }

        /// <summary>Seconds between the conditions holding and the sound starting.</summary>
        [Column]
        public int Delay { get; set; }

        /// <summary>
        /// Joins child rows whose AnnouncementId equals this Id; the property has no initializer,
        /// so it is null unless the query loads the association.
        /// </summary>
        [Association(ThisKey = nameof(Id), OtherKey = nameof(AnnouncementDataModel.AnnouncementId))]
        public List<AnnouncementDataModel> DataRefs { get; set; }

        [Association(ThisKey = nameof(Id), OtherKey = nameof(AnnuncementConditionModel.AnnouncementId))]
        public List<AnnuncementConditionModel> Conditions { get; set; }

        /// <summary>
        /// Run-time state only, excluded from the table, so it is false on every freshly loaded
        /// row.
        /// </summary>
        [NotColumn]
        public bool HasPlayed { get; set; }

        /// <summary>
        /// Not stored, so it is null on a freshly loaded row until a player is assigned.
        /// </summary>
        [NotColumn]
        public AudioPlayer AudioPlayer { get; set; }
    }

    /// <summary>A data ref's value compared with Value.</summary>
    [Table("AnnouncementDataRefs")]
    public class AnnouncementDataModel
    {
        /// <summary>
        /// Links the row to AnnouncementModel.Id; this mapping gives the table no primary key of
        /// its own.
        /// </summary>
        [Column]
        public int AnnouncementId { get; set; }

        [Column]
        public string DataRef { get; set; }

        [Column]
        public string Operator { get; set; }

        [Column]
        public string Value { get; set; }
    }

    /// <summary>A flight condition compared with Value.</summary>
    [Table("AnnouncementConditions")]
    public class AnnuncementConditionModel
    {
        /// <summary>
        /// Links the row to AnnouncementModel.Id in the same way as the data ref rows.
        /// </summary>
        [Column]
        public int AnnouncementId { get; set; }

        [Column]
        public string Condition { get; set; }

        [Column]
        public string Operator { get; set; }

        [Column]
        public string Value { get; set; }
    }
}
