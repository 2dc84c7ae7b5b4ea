-- The Runtime database's users (each caller is added on first use), comment types and comments on process values.
CREATE TABLE IF NOT EXISTS UserDetail (
    UserKey INTEGER PRIMARY KEY,
    UserName NVARCHAR(256) NOT NULL UNIQUE COLLATE NOCASE
);
CREATE TABLE IF NOT EXISTS CommentsType (
    CommentsTypeKey INT PRIMARY KEY,
    Name NVARCHAR(64) NOT NULL UNIQUE COLLATE NOCASE
);
INSERT OR IGNORE INTO CommentsType (CommentsTypeKey, Name) VALUES (1, 'ProcessValue');
CREATE TABLE IF NOT EXISTS Comments (
    CommentsKey INTEGER PRIMARY KEY,
    CommentsTypeKey INT NOT NULL REFERENCES CommentsType (CommentsTypeKey),
    FQN NVARCHAR(512) COLLATE NOCASE,
    DateTime DATETIME2,
    DateTimeUtc DATETIME2,
    Content NVARCHAR(4000),
    CommentsShareMode INT NOT NULL DEFAULT 0,
    CommentsOwnerKey INT NOT NULL REFERENCES UserDetail (UserKey),
    CreationDateTimeUtc DATETIME2 NOT NULL,
    ModifiedDateTimeUtc DATETIME2 NOT NULL,
    LastSharedDateTime DATETIME2,
    LastSharedDateTimeUtc DATETIME2
);
CREATE INDEX IF NOT EXISTS IX_Comments_FQN_DateTimeUtc ON Comments (FQN, DateTimeUtc);
