CREATE TABLE IF NOT EXISTS ActiveUsers (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    UserType TEXT NOT NULL,
    UserKey TEXT NOT NULL,
    Username TEXT,
    DisplayName TEXT,
    FirstName TEXT,
    LastName TEXT,
    WindowsName TEXT,
    Email TEXT,
    PasswordMd5Hash TEXT,
    Token TEXT,
    CookieSecret TEXT,
    LockSecret TEXT,
    PasswordResetSecret TEXT,
    PasswordResetDate TEXT,
    AuthenticationError TEXT,
    PrimaryTeamId INTEGER,
    Active INTEGER NOT NULL DEFAULT 1,
    Archived INTEGER NOT NULL DEFAULT 0,
    Deleted INTEGER NOT NULL DEFAULT 0,
    SecurityStamp TEXT,
    Version INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS GlobalAppSettings (
    Scope TEXT NOT NULL,
    RootKey TEXT NOT NULL,
    Value TEXT NOT NULL,
    PRIMARY KEY (Scope, RootKey)
);

CREATE TABLE IF NOT EXISTS ServerRoleDatabase (
    RoleName TEXT NOT NULL,
    UserId INTEGER NOT NULL,
    PRIMARY KEY (RoleName, UserId)
);

CREATE TABLE IF NOT EXISTS SecureStringXmlRepository (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    FriendlyName TEXT,
    Xml BLOB NOT NULL
);

CREATE TABLE IF NOT EXISTS TimelineGroups (
    TimelineKey TEXT PRIMARY KEY,
    UserId INTEGER NOT NULL,
    SchemaName TEXT NOT NULL,
    DeviceName TEXT
);

CREATE TABLE IF NOT EXISTS TimelineTags (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    TimelineKey TEXT NOT NULL,
    StartTime TEXT NOT NULL,
    EndTime TEXT NOT NULL,
    Tag TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS TeamDatabase (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS TeamMembers (
    TeamId INTEGER NOT NULL,
    UserId INTEGER NOT NULL,
    IsManager INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (TeamId, UserId)
);
