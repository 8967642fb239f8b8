CREATE TABLE IF NOT EXISTS ProsimDefinitions (
    Name TEXT PRIMARY KEY,
    Description TEXT,
    DataType TEXT,
    DataUnit TEXT,
    CanRead INTEGER NOT NULL DEFAULT 1,
    CanWrite INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Configuration (
    ConfigName TEXT PRIMARY KEY,
    ConfigValue TEXT
);
