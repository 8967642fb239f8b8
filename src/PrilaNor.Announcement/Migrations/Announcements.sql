CREATE TABLE IF NOT EXISTS Announcements (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Announcement TEXT NOT NULL,
    FlightPhase TEXT,
    FmcPhase TEXT,
    SoundFile TEXT,
    Device TEXT,
    Volume INTEGER NOT NULL DEFAULT 100,
    Loop INTEGER NOT NULL DEFAULT 0,
    Delay INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS AnnouncementDataRefs (
    AnnouncementId INTEGER NOT NULL REFERENCES Announcements(Id),
    DataRef TEXT NOT NULL,
    Operator TEXT,
    Value TEXT
);
CREATE TABLE IF NOT EXISTS AnnouncementConditions (
    AnnouncementId INTEGER NOT NULL REFERENCES Announcements(Id),
    Condition TEXT NOT NULL,
    Operator TEXT,
    Value TEXT
);
