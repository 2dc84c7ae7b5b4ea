-- The tags' earlier versions: a change of a tag's definition gives it a new TagId (in Tag); the ids it had before stay here, oldest first.
CREATE TABLE IF NOT EXISTS TagVersion (
    VersionKey INTEGER PRIMARY KEY,
    TagName NVARCHAR(256) NOT NULL COLLATE NOCASE,
    TagId NVARCHAR(36) NOT NULL UNIQUE COLLATE NOCASE
);
