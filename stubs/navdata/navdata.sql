-- Stand-in for ProSim's Navigraph navdata (ng_jeppesen_prosim.s3db): the five tables and the columns that
-- NavigraphService reads, with a few rows for London Heathrow (EGLL) and Amsterdam Schiphol (EHAM).
-- Build it where NavigraphService opens it (see README):
--   sqlite3 /usr/share/Prosim-AR/Navdata/ng_jeppesen_prosim.s3db < stubs/navdata/navdata.sql

CREATE TABLE IF NOT EXISTS tbl_pa_airports (
    area_code TEXT, icao_code TEXT, airport_identifier TEXT, airport_identifier_3letter TEXT, airport_name TEXT,
    airport_ref_latitude REAL, airport_ref_longitude REAL, elevation INTEGER,
    transition_altitude INTEGER, transition_level INTEGER);
DELETE FROM tbl_pa_airports;
INSERT INTO tbl_pa_airports VALUES
    ('EUR', 'EG', 'EGLL', 'LHR', 'LONDON HEATHROW', 51.4706, -0.461941, 83, 6000, 0),
    ('EUR', 'EH', 'EHAM', 'AMS', 'SCHIPHOL', 52.308601, 4.763889, -11, 3000, 0);

CREATE TABLE IF NOT EXISTS tbl_pv_airport_communication (
    area_code TEXT, icao_code TEXT, airport_identifier TEXT, communication_type TEXT,
    communication_frequency REAL, frequency_units TEXT, service_indicator TEXT, callsign TEXT,
    latitude REAL, longitude REAL);
DELETE FROM tbl_pv_airport_communication;
INSERT INTO tbl_pv_airport_communication VALUES
    ('EUR', 'EG', 'EGLL', 'ATI', 128.075, 'C', 'A', 'HEATHROW INFORMATION', 51.4706, -0.461941),
    ('EUR', 'EG', 'EGLL', 'ATI', 113.750, 'V', 'A', 'HEATHROW INFORMATION', 51.4706, -0.461941),
    ('EUR', 'EG', 'EGLL', 'CLD', 121.980, 'C', 'D', 'HEATHROW DELIVERY', 51.4706, -0.461941),
    ('EUR', 'EG', 'EGLL', 'GND', 121.905, 'C', 'G', 'HEATHROW GROUND', 51.4706, -0.461941),
    ('EUR', 'EG', 'EGLL', 'TWR', 118.505, 'C', 'T', 'HEATHROW TOWER', 51.4706, -0.461941),
    ('EUR', 'EG', 'EGLL', 'APP', 119.730, 'C', 'A', 'HEATHROW DIRECTOR', 51.4706, -0.461941),
    ('EUR', 'EH', 'EHAM', 'ATI', 132.980, 'C', 'A', 'SCHIPHOL ARRIVAL INFORMATION', 52.308601, 4.763889),
    ('EUR', 'EH', 'EHAM', 'CLD', 121.965, 'C', 'D', 'SCHIPHOL DELIVERY', 52.308601, 4.763889),
    ('EUR', 'EH', 'EHAM', 'GND', 121.805, 'C', 'G', 'SCHIPHOL GROUND', 52.308601, 4.763889),
    ('EUR', 'EH', 'EHAM', 'TWR', 118.280, 'C', 'T', 'SCHIPHOL TOWER', 52.308601, 4.763889),
    ('EUR', 'EH', 'EHAM', 'APP', 121.205, 'C', 'A', 'SCHIPHOL APPROACH', 52.308601, 4.763889);

CREATE TABLE IF NOT EXISTS tbl_pg_runways (
    area_code TEXT, icao_code TEXT, airport_identifier TEXT, runway_identifier TEXT,
    runway_latitude REAL, runway_longitude REAL, runway_magnetic_bearing REAL, runway_true_bearing REAL,
    landing_threshold_elevation INTEGER, displaced_threshold_distance INTEGER, runway_length INTEGER, runway_width INTEGER);
DELETE FROM tbl_pg_runways;
INSERT INTO tbl_pg_runways VALUES
    ('EUR', 'EG', 'EGLL', 'RW09L', 51.4775, -0.48495, 90.2, 89.67, 79, 0, 12802, 164),
    ('EUR', 'EG', 'EGLL', 'RW27R', 51.477689, -0.428607, 270.2, 269.67, 78, 0, 12802, 164),
    ('EUR', 'EG', 'EGLL', 'RW09R', 51.4646, -0.4822, 90.2, 89.68, 75, 0, 12008, 164),
    ('EUR', 'EG', 'EGLL', 'RW27L', 51.464772, -0.429367, 270.2, 269.68, 78, 0, 12008, 164),
    ('EUR', 'EH', 'EHAM', 'RW18C', 52.3314, 4.74, 181.0, 183.2, -12, 0, 10827, 148),
    ('EUR', 'EH', 'EHAM', 'RW36C', 52.301768, 4.737291, 1.0, 3.2, -13, 0, 10827, 148),
    ('EUR', 'EH', 'EHAM', 'RW06', 52.2878, 4.7378, 55.7, 57.9, -11, 0, 11483, 148),
    ('EUR', 'EH', 'EHAM', 'RW24', 52.304518, 4.781407, 235.7, 237.9, -11, 0, 11483, 148);

CREATE TABLE IF NOT EXISTS tbl_pd_sids (
    area_code TEXT, airport_identifier TEXT, procedure_identifier TEXT, route_type TEXT, transition_identifier TEXT,
    seqno INTEGER, waypoint_identifier TEXT, waypoint_latitude REAL, waypoint_longitude REAL,
    path_termination TEXT, altitude1 INTEGER, altitude2 INTEGER);
DELETE FROM tbl_pd_sids;
INSERT INTO tbl_pd_sids VALUES
    ('EUR', 'EGLL', 'BPK7G', '5', 'RW27R', 10, NULL, NULL, NULL, 'VA', 1080, NULL),
    ('EUR', 'EGLL', 'BPK7G', '5', 'RW27R', 20, 'LON', 51.486447, -0.466656, 'DF', NULL, NULL),
    ('EUR', 'EGLL', 'BPK7G', '5', 'RW27R', 30, 'BPK', 51.749736, -0.106736, 'TF', 6000, NULL);

CREATE TABLE IF NOT EXISTS tbl_pe_stars (
    area_code TEXT, airport_identifier TEXT, procedure_identifier TEXT, route_type TEXT, transition_identifier TEXT,
    seqno INTEGER, waypoint_identifier TEXT, waypoint_latitude REAL, waypoint_longitude REAL,
    path_termination TEXT, altitude1 INTEGER, altitude2 INTEGER);
DELETE FROM tbl_pe_stars;
INSERT INTO tbl_pe_stars VALUES
    ('EUR', 'EHAM', 'SUGOL1A', '2', 'ALL', 10, 'SUGOL', 52.525833, 3.968056, 'IF', 10000, NULL),
    ('EUR', 'EHAM', 'SUGOL1A', '2', 'ALL', 20, 'SPY', 52.540275, 4.853458, 'TF', 7000, NULL),
    ('EUR', 'EHAM', 'SUGOL1A', '2', 'ALL', 30, 'ARTIP', 52.511389, 5.569722, 'TF', 7000, NULL);
