CREATE TABLE settings (
    groupName TEXT PRIMARY KEY NOT NULL,
    value TEXT NOT NULL
);
